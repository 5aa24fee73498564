/*
 * Shows one view as a zoomable, pannable canvas of its folders and files. Loading fetches the node
 * tree from the canvas service, then the leaves of each folder, then any missing pixel sizes.
 * TeamCanvasLayout then builds and packs cards, and each card is drawn as absolutely positioned
 * elements on InfiniteCanvas. One world-to-screen transform (_scale, _offsetX, _offsetY) is shared
 * by wheel, touch and toolbar zoom, panning, hit testing, tooltip placement and thumbnail
 * virtualization, which loads only thumbnails near the viewport through a memory and disk cache.
 * Hover, the context menu, double-click open, image drag-out, search highlighting and folder
 * filtering all work on flat lists and maps that RebuildCanvas clears and refills, so their
 * entries belong to the current build only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;

namespace AIAssistantClient.Views;

public partial class CanvasDetailControl : UserControl
{
    /// <summary>
    /// Holds the node dictionary that every rebuild reads, so FetchTreeAsync and FetchLeavesAsync
    /// must have filled it before RebuildCanvas runs.
    /// </summary>
    private readonly CanvasService _canvas;
    /// <summary>
    /// Supplies the Id used for every fetch and the Name passed to card building.
    /// </summary>
    private readonly CanvasViewModel _view;

    /// <summary>
    /// Screen position of the world origin inside CanvasHost. A world point (wx, wy) is drawn at
    /// (_offsetX + wx * _scale, _offsetY + wy * _scale), and ToWorld applies the inverse.
    /// </summary>
    private double _offsetX;
    private double _offsetY;

    // 平移拖拽状态
    private bool _isPanning;
    /// <summary>
    /// Pointer position and offsets captured when a pan starts. OnPanMove sets the offset to the
    /// start offset plus the pointer delta, so rounding errors never accumulate across move events.
    /// </summary>
    private Point _panStart;
    private double _panStartX, _panStartY;

    // 左键背景拖拽 + 纯拖拽模式
    private bool _leftButtonDown;
    /// <summary>
    /// A left press on the background only arms a pan. The pan starts once the pointer has moved
    /// past a small distance, so plain clicks still reach file blocks.
    /// </summary>
    private Point _leftButtonStart;
    private double _leftPanStartX, _leftPanStartY;
    private const double PanDragThreshold = 5;
    /// <summary>
    /// True while toolbar drag mode is on or Space is held. In that state hover, the context menu,
    /// double-click open and image drag-out are suppressed, and a left drag only pans.
    /// </summary>
    private bool PureDrag => _dragMode || _spaceHeld;

    public event EventHandler? BackRequested;
    /// <summary>
    /// Raised from the context menu with the capability name, the full image URL and the node's
    /// extra parameters.
    /// </summary>
    public event Action<string, string, Dictionary<string, object?>?>? ReeditRequested;
    /// <summary>请求由外部打开文件详情（图片预览 / 视频库）。</summary>
    public event Action<ViewNode>? FileDetailRequested;

    // ---------- 缩放（内置） ----------
    private const double MinScale = 0.2;
    /// <summary>
    /// Every zoom path (wheel, pinch, buttons and fit-to-view) clamps the scale to the range 0.2 to
    /// 5.
    /// </summary>
    private const double MaxScale = 5;
    /// <summary>
    /// Starting zoom; CenterContent replaces it after each build that resets the view.
    /// </summary>
    private double _scale = 0.8;
    /// <summary>
    /// Packed content size in world units, as returned by PackCards. Starting at 1 keeps the fit
    /// computation in CenterContent finite before the first build.
    /// </summary>
    private double _stageW = 1, _stageH = 1;

    // ---------- 悬浮 ----------
    private readonly List<TcLayoutNode> _flatFiles = new();
    /// <summary>
    /// Files in draw order. HitFile scans this list backwards so that a later-drawn block, which
    /// sits on top, wins an overlap.
    /// </summary>
    private readonly List<TcLayoutNode> _flatRegions = new();
    /// <summary>
    /// Region maps keyed by NodeId; only regions whose NodeId is not null are registered, so only
    /// those can highlight or be found by search.
    /// </summary>
    private readonly Dictionary<string, Border> _regionBorderMap = new();
    private readonly Dictionary<string, TcLayoutNode> _regionNodeMap = new();   // NodeId → node
    /// <summary>
    /// Keyed by layout-node reference. A rebuild creates new layout nodes, so a node kept from a
    /// previous build is never found here; this is why RebuildCanvas clears _hoveredFile.
    /// </summary>
    private readonly Dictionary<TcLayoutNode, Border> _fileBorderMap = new();
    private readonly Dictionary<TcLayoutNode, Border> _selectBorderMap = new();
    /// <summary>
    /// Title badge and label for each titled region, recoloured by UpdateSearchVisual when a search
    /// matches the title.
    /// </summary>
    private readonly Dictionary<string, (Border badge, TextBlock label)> _regionHeadMap = new(); // nodeId → 标题 badge
    /// <summary>
    /// File whose hover visuals are on. UpdateHover compares against it so that animations start
    /// only when the hovered file changes.
    /// </summary>
    private TcLayoutNode _hoveredFile;
    /// <summary>
    /// File targeted by the open context menu. CloseFileMenu clears it, so menu handlers read it
    /// into a local before closing the menu.
    /// </summary>
    private TcLayoutNode _ctxFile;

    // 拖出预览态
    private TcLayoutNode _downFile;
    /// <summary>
    /// Position relative to this control where an image block was pressed. MouseMove compares
    /// against it using the system minimum drag distances before starting a drag-out.
    /// </summary>
    private Point _downFilePos;

    // 虚拟化：只解码可见范围内的缩略图，滚动/缩放变化后节流刷新
    private DispatcherTimer _virtualTimer;
    /// <summary>
    /// Virtualization record for one thumbnail. Loaded means a load has been started, not that it
    /// has finished; it is set before the async load so that a later pass does not start a second
    /// one.
    /// </summary>
    private sealed class ThumbEntry
    {
        public TcLayoutNode Node;
        public Image Img;
        public UIElement Placeholder;
        public bool Loaded;
    }

    /// <summary>
    /// Margin in world units added on every side of the viewport, so thumbnails just outside the
    /// view are already loading before they scroll in.
    /// </summary>
    private const double VIRTUAL_MARGIN = 320;
    /// <summary>
    /// One entry per drawn file whose ThumbSrc is non-empty; files without one keep their
    /// placeholder and never appear here.
    /// </summary>
    private readonly List<ThumbEntry> _thumbEls = new();

    // ---------- 搜索 ----------
    private string _searchQuery = "";

    // ---------- 文件夹筛选 ----------
    private readonly HashSet<string> _selectedFolderIds = new();

    // ---------- 收藏记忆（本地 UI 状态，画布不支持收藏字段） ----------
    private readonly HashSet<string> _favoriteIds = new();

    // 双击判定
    private DateTime _lastClickTime = DateTime.MinValue;
    /// <summary>
    /// A second click within 400 ms that lands less than 10 px away on both axes counts as a double
    /// click.
    /// </summary>
    private const int DoubleClickMs = 400;
    private Point _lastClickPos;

    /// <summary>
    /// Only stores the dependencies; loading starts in OnLoaded once the control is in the visual
    /// tree.
    /// </summary>
    public CanvasDetailControl(CanvasService canvas, CanvasViewModel view)
    {
        _canvas = canvas;
        _view = view;
        InitializeComponent();
    }

    // ---------- 生命周期 ----------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Space is watched on the host window through tunnelling Preview events, so it works
        // whichever element inside the window has focus.
        var win = Window.GetWindow(this);
        if (win != null)
        {
            win.PreviewKeyDown += OnKeyDown;
            win.PreviewKeyUp += OnKeyUp;
        }
        // LoadAsync is started without being awaited, so the Loaded handler returns at once and
        // the spinner can show.
        _ = LoadAsync();
    }

    /// <summary>
    /// Removes the window handlers. If the control is loaded again, OnLoaded subscribes again and
    /// reloads the data.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win != null)
        {
            win.PreviewKeyDown -= OnKeyDown;
            win.PreviewKeyUp -= OnKeyUp;
        }
    }

    // [Win32 互操作] 屏幕坐标结构体，用于获取屏幕级鼠标坐标
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }
    /// <summary>
    /// Screen-level cursor position. The drag ghost needs it because GiveFeedback events carry no
    /// coordinates.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    // ---------- 数据加载 ----------

    private async Task LoadAsync()
    {
        // The yield after ShowLoading hands control back to the dispatcher before the network work
        // starts, so the spinner can be rendered first.
        ShowLoading();
        await Task.Yield();

        // Fills _canvas.Nodes, which every later step reads.
        await _canvas.FetchTreeAsync(_view.Id);

        var nodes = _canvas.Nodes;
        // An empty tree shows the empty state and skips the leaf fetches, the size probing and the
        // layout.
        if (nodes.Count == 0) { ShowEmpty(); return; }

        // 只拉取文件夹的资源（并发 ≤6）
        var folderIds = nodes.Values
            .Where(n => n.Type == ViewNodeType.Folder)
            .Select(n => n.Id)
            .ToList();
        // Leaves are fetched per folder with at most six requests in flight, enforced by the
        // semaphore. Task.WhenAll waits for every folder, and any failure surfaces only after all
        // of them have finished.
        if (folderIds.Count > 0)
        {
            var sem = new SemaphoreSlim(6);
            await Task.WhenAll(folderIds.Select(async fid =>
            {
                await sem.WaitAsync();
                try { await _canvas.FetchLeavesAsync(_view.Id, fid); }
                finally { sem.Release(); }
            }));
        }

        // Fills in missing dimensions before layout, so the layout can size blocks from real
        // values instead of zero.
        await PreloadSizesAsync();

        // Layout and drawing create UI elements, so they run on the control's dispatcher thread.
        Dispatcher.Invoke(() => RebuildCanvas());
    }

    /// <summary>缩略图下载共用的 HttpClient（15 秒超时）。</summary>
    static readonly HttpClient _imgHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// 图片像素数获取缓存：内存 + 磁盘（%LocalAppData%/AIAssistantClient/thumbnails）。
    /// 内存级避免同次加载中多个文件共享同一 URL 时，磁盘写的竞态和重复网络请求；
    /// 磁盘级避免每次重启都重新拉图。
    /// URL 含签名+查询串，文件名用 FNV-1a 哈希，扩展名沿用原图后缀便于逐个检查。
    /// </summary>
    static readonly ConcurrentDictionary<string, BitmapSource> _thumbCache = new();
    /// <summary>
    /// Shared disk cache folder; the static constructor creates it once per process.
    /// </summary>
    static readonly string _thumbDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AIAssistantClient", "thumbnails");

    static CanvasDetailControl()
    {
        Directory.CreateDirectory(_thumbDir);
    }

    static string ThumbPath(string url)
    {
        ulong h = 14695981039346656037UL;
        // The multiply relies on ulong wrap-around in C#'s default unchecked context, so long URLs
        // never overflow into an exception.
        foreach (var b in Encoding.UTF8.GetBytes(url)) h = (h ^ b) * 1099511628211UL; // FNV-1a 64
        var ext = ".bin";
        if (Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            var e = System.IO.Path.GetExtension(u.LocalPath);
            if (!string.IsNullOrEmpty(e) && e.Length <= 5) ext = e; // 沿用 .jpg/.png/.webp
        }
        // The file name is the hash in decimal followed by the chosen extension.
        return System.IO.Path.Combine(_thumbDir, $"{h}{ext}");
    }

    /// <summary>
    /// Returns a frozen bitmap so it can be read from any thread and kept in the static cache, or
    /// null when neither decode works. OnLoad reads all pixels before the MemoryStream is disposed.
    /// </summary>
    static BitmapSource? DecodeBitmap(byte[] bytes)
    {
        // 优先按预览尺寸解码降内存；失败再回退原图解码（透明 PNG 等）
        try
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.BeginInit();
            bmp.StreamSource = ms;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes to 400 pixels wide and scales the height to keep the aspect ratio, so
            // PixelWidth and PixelHeight read later describe the decoded bitmap: a 2000×1000
            // source yields 400×200.
            bmp.DecodePixelWidth = 400;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { }
        // Fallback decode at full resolution through BitmapFrame for input the scaled BitmapImage
        // path rejects.
        try
        {
            using var ms = new MemoryStream(bytes);
            var src = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            src.Freeze();
            return src;
        }
        catch { return null; }
    }

    /// <summary>
    /// Looks in the memory cache first, then the disk file, then the network, and caches whatever
    /// decodes. Any failure returns (0, 0), which PreloadSizesAsync treats as unknown and ignores.
    /// </summary>
    private static async Task<(int w, int h)> GetImagePixelSizeAsync(string url)
    {
        if (_thumbCache.TryGetValue(url, out var cached))
            return (cached.PixelWidth, cached.PixelHeight);

        try
        {
            // 磁盘缓存：复用已下载过的缩略图，后续加载免网络
            string? path = null;
            // If the path cannot be built, disk caching is skipped for this URL and the bytes are
            // downloaded instead.
            try { path = ThumbPath(url); } catch { }
            byte[] bytes;
            if (path != null && System.IO.File.Exists(path))
            {
                bytes = await System.IO.File.ReadAllBytesAsync(path);
            }
            else
            {
                bytes = await _imgHttp.GetByteArrayAsync(url);
                // The disk write is not awaited; decoding goes on from the bytes already in
                // memory.
                if (path != null) _ = System.IO.File.WriteAllBytesAsync(path, bytes);
            }
            var bmp = DecodeBitmap(bytes);
            if (bmp == null) return (0, 0);
            // Cached under the same URL key that LoadImageCoreAsync checks, so a later thumbnail
            // load for this URL needs no disk read or download.
            _thumbCache[url] = bmp;
            return (bmp.PixelWidth, bmp.PixelHeight);
        }
        catch { }
        return (0, 0);
    }

    /// <summary>只对缺 Width/Height 或 Width/Height==0 的 File 节点拉像素尺寸（并发≤6，8s 兜底）。</summary>
    private async Task PreloadSizesAsync()
    {
        // Targets only non-folder nodes with a non-positive width or height that also have a
        // thumbnail or full URL to probe.
        var targets = _canvas.Nodes.Values
            .Where(n => n.Type != ViewNodeType.Folder &&
                        (n.Width <= 0 || n.Height <= 0) &&
                        !string.IsNullOrEmpty(n.ThumbnailUrl ?? n.FullUrl))
            .ToList();
        if (targets.Count == 0) return;

        // Same limit of six requests in flight as the leaf fetches.
        var sem = new SemaphoreSlim(6);
        await Task.WhenAll(targets.Select(async node =>
        {
            await sem.WaitAsync();
            try
            {
                var url = node.ThumbnailUrl ?? node.FullUrl;
                var sizeTask = GetImagePixelSizeAsync(url);
                // Races the probe against an 8 second delay. When the delay wins, the node keeps
                // its size, but the probe keeps running and can still fill the memory and disk
                // caches for later.
                var completed = await Task.WhenAny(sizeTask, Task.Delay(8000));
                if (completed == sizeTask)
                {
                    var (w, h) = await sizeTask;
                    // Only positive sizes are written back; otherwise the node keeps its zero or
                    // negative dimensions.
                    if (w > 0 && h > 0) { node.Width = w; node.Height = h; }
                }
            }
            catch { }
            finally { sem.Release(); }
        }));
    }

    // ---------- 画布构建 ----------

    private void RebuildCanvas(bool resetView = true)
    {
        // Rebuilds every element from _canvas.Nodes. Each map and list is cleared first because
        // they point at the elements of the previous build.
        var nodes = _canvas.Nodes;
        if (nodes.Count == 0) { ShowEmpty(); return; }

        InfiniteCanvas.Children.Clear();
        _flatFiles.Clear();
        _flatRegions.Clear();
        _regionBorderMap.Clear();
        _regionNodeMap.Clear();
        _fileBorderMap.Clear();
        _selectBorderMap.Clear();
        _regionHeadMap.Clear();
        _thumbEls.Clear();
        // The old hovered node belongs to the previous layout and would never match a new border.
        _hoveredFile = null;
        // The filter list is built from the unfiltered roots, so every top-level folder stays
        // selectable while a filter hides some of them.
        var roots = TeamCanvasLayout.BuildTreeNodes(nodes);
        BuildFolderFilterList(roots);

        // An empty selection means no filter. Otherwise non-folder roots are always kept and
        // folder roots only when selected.
        if (_selectedFolderIds.Count > 0)
        {
            roots = roots.Where(r =>
                r.Node.Type != ViewNodeType.Folder || _selectedFolderIds.Contains(r.Node.Id)).ToList();
        }

        // Cards are laid out, then packed; the packed extent becomes the stage size used by
        // CenterContent.
        var cards = TeamCanvasLayout.BuildCards(roots, _view.Name ?? "");
        var (sw, sh) = TeamCanvasLayout.PackCards(cards);
        _stageW = sw;
        _stageH = sh;
        foreach (var c in cards) DrawCard(c);

        ShowCanvas();
        // Passing false keeps the current zoom and offset; removal and filter changes use this so
        // the view does not jump.
        if (resetView) CenterContent();
        // The new elements start unhighlighted, so an active search is applied to them again.
        if (_searchQuery.Length > 0) UpdateSearchVisual();
        // Starts thumbnail loads for the current view; with resetView, CenterContent runs again
        // later at Loaded priority once layout is done.
        UpdateVisibleResources();
    }

    /// <summary>
    /// Each top-level card is drawn as a region.
    /// </summary>
    private void DrawCard(TcLayoutNode card) => DrawRegion(card);

    /// <summary>有机递归排版：区域框 + 标题，再逐个绘制子区域 / 文件 / 空位。</summary>
    private void DrawRegion(TcLayoutNode node)
    {
        // Registers the region, draws its highlight box, title row and children, then recurses.
        // The box starts fully transparent and not hit-testable, so it only appears through hover
        // animation and never blocks clicks.
        if (node.NodeId != null) _regionNodeMap[node.NodeId] = node;
        var box = new Border
        {
            Width = node.W,
            Height = node.H,
            Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF7, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x41, 0x76, 0xE6)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Opacity = 0,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(box, node.AbsX);
        Canvas.SetTop(box, node.AbsY);
        // The box is added before the title and children; Canvas paints children in insertion
        // order, so everything inside the region is drawn above its box.
        InfiniteCanvas.Children.Add(box);
        if (node.NodeId != null)
        {
            _regionBorderMap[node.NodeId] = box;
            _flatRegions.Add(node);
        }

        if (node.Title != null)
        {
            // Title styling by depth: level 1 uses 17 pt, level 2 uses 13 pt, deeper levels 12 pt,
            // each with its own colour; UpdateSearchVisual restores the same colours.
            double fs = node.Level == 1 ? 17 : node.Level == 2 ? 13 : 12;
            var color = node.Level == 1 ? Color.FromRgb(0x17, 0x21, 0x3E)
                : node.Level == 2 ? Color.FromRgb(0x2C, 0x35, 0x50)
                : Color.FromRgb(0x6F, 0x77, 0x98);

            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var headText = new TextBlock
            {
                Text = node.Title,
                FontSize = fs,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The negative margin cancels the padding, so the transparent badge does not shift the
            // text. When a search fills the badge, its colour extends 5 px around the title
            // without relayout.
            var headBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(-5, -1, -5, -1),
                Background = Brushes.Transparent,
                Child = headText
            };
            if (node.NodeId != null)
                _regionHeadMap[node.NodeId] = (headBadge, headText);
            head.Children.Add(headBadge);
            // The file-count label is added only when the region holds at least one file.
            if (node.Count > 0)
                head.Children.Add(new TextBlock
                {
                    Text = $"{node.Count}个文件",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xA0, 0xAE)),
                    Margin = new Thickness(7, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            // The title row sits 9 px right of and 7 px below the region's top-left corner.
            Canvas.SetLeft(head, node.AbsX + 9);
            Canvas.SetTop(head, node.AbsY + 7);
            InfiniteCanvas.Children.Add(head);
        }

        // A child is drawn as a region when Kind is "region", as a file when Kind is "file", and
        // as an empty slot for any other Kind.
        foreach (var ch in node.Children)
        {
            if (ch.Kind == "region") DrawRegion(ch);
            else if (ch.Kind == "file") DrawFile(ch);
            else DrawEmpty(ch);
        }
    }

    /// <summary>文件管理器风格文件块（视频用 MediaElement 打开后停在首帧作为海报）。</summary>
    private void DrawFile(TcLayoutNode node)
    {
        // Nodes without a FileNode draw nothing. The Grid stacks background, placeholder, optional
        // video, thumbnail image, video badge and selection ring in that order, so later children
        // paint above earlier ones.
        if (node.FileNode is null) return;
        _flatFiles.Add(node);

        var stack = new Grid { Width = node.W, Height = node.H, ClipToBounds = true };
        stack.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xE9, 0xF2)),
            CornerRadius = new CornerRadius(6)
        });
        // The placeholder glyph differs between videos and other files; it stays visible until a
        // thumbnail or video frame replaces it.
        var placeholder = new TextBlock
        {
            Text = node.FileNode.Type == ViewNodeType.Video ? "\uE768" : "\uEB9F",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 22,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xA0, 0xAE)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(placeholder);
        // 视频：MediaElement 静音播放，打开后停在首帧显示并隐藏占位符
        if (node.FileNode.Type == ViewNodeType.Video &&
            Uri.TryCreate(node.FileNode.FullUrl, UriKind.Absolute, out var videoUri))
        {
            var ph = placeholder;  // capture for lambda
            // With Manual behaviour nothing plays until Play is called. The element stays
            // collapsed so the placeholder shows until the media actually opens.
            var videoEl = new MediaElement
            {
                Stretch = Stretch.UniformToFill,
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Stop,
                IsMuted = true,
                Visibility = Visibility.Collapsed,
            };
            stack.Children.Add(videoEl);
            // 控件加载后再设置 Source 并开始播放
            RoutedEventHandler? onLoaded = null;
            // The handler removes itself, so Source is set and Play is called only on the first
            // Loaded event, not each time the element is loaded again.
            onLoaded = (s, e) =>
            {
                videoEl.Loaded -= onLoaded;
                videoEl.Source = videoUri;
                videoEl.Play();
            };
            videoEl.Loaded += onLoaded;
            // Once the media opens, the video replaces the placeholder and playback is paused 80
            // ms later, leaving an early frame on screen as a still.
            videoEl.MediaOpened += (s, e) =>
            {
                videoEl.Visibility = Visibility.Visible;
                ph.Visibility = Visibility.Collapsed;
                // 加载后停在第一帧：80ms 后暂停
                var stopTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                // The timer stops itself on the first tick, so Pause runs once per open.
                stopTimer.Tick += (ts, te) => { stopTimer.Stop(); videoEl.Pause(); };
                stopTimer.Start();
            };
            videoEl.MediaFailed += (s, e) =>
            {
                // 打开失败 → 保留占位符
            };
        }
        // The thumbnail starts collapsed; UpdateVisibleResources assigns its source once the block
        // is near the viewport.
        var img = new Image { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
        stack.Children.Add(img);
        // Only files with a ThumbSrc are virtualized; the others keep their placeholder or video
        // frame.
        if (!string.IsNullOrEmpty(node.ThumbSrc))
            _thumbEls.Add(new ThumbEntry { Node = node, Img = img, Placeholder = placeholder });

        // 视频标记
        if (node.FileNode.Type == ViewNodeType.Video)
            stack.Children.Add(new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(Color.FromArgb(0xD1, 0x41, 0x76, 0xE6)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "\uE768",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

        // 选中环
        var select = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Opacity = 0,
            IsHitTestVisible = false
        };
        // The ring is the top layer with zero opacity and no hit testing, so clicks go to the file
        // border. Hover and search set its opacity.
        stack.Children.Add(select);
        _selectBorderMap[node] = select;

        // Local copy of the layout node that every handler below captures.
        var fileTag = node;
        // The resting shadow comes from MakeFileShadow(false), matching the values
        // AnimateFileHover returns to when hover ends.
        var fileBorder = new Border
        {
            Width = node.W,
            Height = node.H,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Child = stack,
            Cursor = Cursors.Hand,
            Effect = MakeFileShadow(false),
            Tag = node
        };
        Canvas.SetLeft(fileBorder, node.AbsX);
        Canvas.SetTop(fileBorder, node.AbsY);
        InfiniteCanvas.Children.Add(fileBorder);
        _fileBorderMap[node] = fileBorder;

        // Right-click opens the menu at host coordinates unless pure drag mode is on. It is always
        // marked handled so the canvas host does not also react.
        fileBorder.MouseRightButtonUp += (_, e) =>
        {
            if (!PureDrag) OpenFileMenu(fileTag, e.GetPosition(CanvasHost));
            e.Handled = true;
        };
        // Double-click detection compares this release with the previous one, using time and
        // position shared by all blocks. For example, a release at 300 ms and 4 px from the last
        // one opens the file. A third quick release also counts as a double, because the last time
        // is updated on every release.
        fileBorder.MouseLeftButtonUp += (_, e) =>
        {
            // Clears any pending drag-out so a press released without moving cannot start a drag
            // later.
            _downFile = null;
            if (PureDrag) return; // 纯拖拽模式：画布拖拽由独立处理器负责
            var pos = e.GetPosition(CanvasHost);
            var now = DateTime.UtcNow;
            bool isDouble = (now - _lastClickTime).TotalMilliseconds < DoubleClickMs
                && Math.Abs(pos.X - _lastClickPos.X) < 10 && Math.Abs(pos.Y - _lastClickPos.Y) < 10;
            _lastClickTime = now;
            _lastClickPos = pos;
            if (isDouble) OpenFileUrl(fileTag);
        };
        // 拖出预览态：鼠标左键按住图片拖拽 → DataObject 带图片 URL + 缩略图预览
        if (node.FileNode.Type == ViewNodeType.Image)
        {
            // Drag-out is wired only for image blocks. Pressing one records the block and the
            // point, unless pure drag mode is on.
            fileBorder.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (PureDrag) return;
                _downFile = fileTag;
                _downFilePos = e.GetPosition(this);
            };
            fileBorder.MouseMove += (_, e) =>
            {
                // Reacts only for the block that was pressed, while the left button is still down
                // and pure drag mode is off.
                if (_downFile != fileTag || e.LeftButton != MouseButtonState.Pressed || PureDrag) return;
                var p = e.GetPosition(this);
                // The drag starts only after the pointer has moved at least the system minimum
                // drag distance on one axis.
                if (Math.Abs(p.X - _downFilePos.X) < SystemParameters.MinimumHorizontalDragDistance
                 && Math.Abs(p.Y - _downFilePos.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // Cleared before DoDragDrop so mouse moves that arrive during the drag cannot
                // start a second one.
                _downFile = null;
                // Prefers the full URL over the thumbnail URL and offers it as both Unicode and
                // ANSI text, so drop targets that accept plain text receive the link.
                var url = fileTag.FileNode?.FullUrl ?? fileTag.FileNode?.ThumbnailUrl;
                if (string.IsNullOrEmpty(url)) return;
                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, url);
                data.SetData(DataFormats.Text, url);
                // 拖拽期间用 adorner 显示跟随鼠标的缩略图
                var detach = AttachDragGhost(fileBorder, GetThumbSource(fileTag));
                // DoDragDrop blocks until the drop or cancel; the finally block removes the ghost
                // even if the drag throws.
                try { DragDrop.DoDragDrop(fileBorder, data, DragDropEffects.Copy); }
                finally { detach(); }
            };
        }
    }

    /// <summary>
    /// Draws an inert tile for a layout slot that is neither region nor file. It has no handlers
    /// and is in no map, so hover, search and virtualization ignore it.
    /// </summary>
    private void DrawEmpty(TcLayoutNode node)
    {
        var empty = new Border
        {
            Width = node.W, Height = node.H,
            Background = new SolidColorBrush(Color.FromArgb(0x20, 0xE6, 0xE9, 0xF2)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x50, 0x9B, 0xA0, 0xAE)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new TextBlock
            {
                Text = "\uEB9F",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 30,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9B, 0xA0, 0xAE)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Canvas.SetLeft(empty, node.AbsX);
        Canvas.SetTop(empty, node.AbsY);
        InfiniteCanvas.Children.Add(empty);
    }

    /// <summary>
    /// Two shadow presets, resting and hovered; AnimateFileHover animates between exactly these
    /// values.
    /// </summary>
    private static DropShadowEffect MakeFileShadow(bool hover) => hover
        ? new DropShadowEffect { Color = Color.FromRgb(0x41, 0x76, 0xE6), BlurRadius = 16, ShadowDepth = 6, Opacity = .18, Direction = 270 }
        : new DropShadowEffect { Color = Color.FromRgb(0xD4, 0xD4, 0xD4), BlurRadius = 8, ShadowDepth = 0, Opacity = .25, Direction = 270 };

    /// <summary>
    /// Hover timings shared by all animations: 160 ms for files and 150 ms for region boxes, both
    /// with a cubic ease-out.
    /// </summary>
    private static readonly Duration AnimFile = new(TimeSpan.FromMilliseconds(160));
    private static readonly Duration AnimRegion = new(TimeSpan.FromMilliseconds(150));
    private static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// Animates the file shadow and selection ring to the hover or resting state. Each animation
    /// starts from the current animated value, so leaving halfway through an enter reverses
    /// smoothly. A border whose effect is not a DropShadowEffect first gets a fresh resting shadow.
    /// </summary>
    private static void AnimateFileHover(Border border, Border? select, bool hover)
    {
        if (border.Effect is not DropShadowEffect ds)
        {
            ds = MakeFileShadow(false);
            border.Effect = ds;
        }
        ds.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
            new DoubleAnimation(hover ? 16 : 8, AnimFile) { EasingFunction = Ease });
        ds.BeginAnimation(DropShadowEffect.ShadowDepthProperty,
            new DoubleAnimation(hover ? 6 : 0, AnimFile) { EasingFunction = Ease });
        ds.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation(hover ? 0.18 : 0.25, AnimFile) { EasingFunction = Ease });
        ds.BeginAnimation(DropShadowEffect.ColorProperty,
            new ColorAnimation(hover
                    ? Color.FromRgb(0x41, 0x76, 0xE6)
                    : Color.FromRgb(0xD4, 0xD4, 0xD4),
                AnimFile) { EasingFunction = Ease });
        // A null ring is allowed; then only the shadow changes.
        select?.BeginAnimation(OpacityProperty,
            new DoubleAnimation(hover ? 1 : 0, AnimFile) { EasingFunction = Ease });
    }

    // ---------- 命中测试 ----------

    private (double wx, double wy) ToWorld(Point hostPos) =>
        ((hostPos.X - _offsetX) / _scale, (hostPos.Y - _offsetY) / _scale);

    // ---------- 悬浮 ----------

    private TcLayoutNode? HitFile(double wx, double wy)
    {
        // Backward scan with inclusive edges, so the last-drawn block containing the point is
        // returned.
        for (int i = _flatFiles.Count - 1; i >= 0; i--)
        {
            var f = _flatFiles[i];
            if (wx >= f.AbsX && wx <= f.AbsX + f.W && wy >= f.AbsY && wy <= f.AbsY + f.H)
                return f;
        }
        return null;
    }

    /// <summary>
    /// Picks the smallest-area region containing the point, which is the innermost one when regions
    /// nest. For example, a point inside both a 1000×800 card and a 400×300 folder within it
    /// returns the folder. On equal areas the first one found is kept.
    /// </summary>
    private TcLayoutNode? HitRegion(double wx, double wy)
    {
        TcLayoutNode? best = null;
        double bestArea = double.MaxValue;
        foreach (var r in _flatRegions)
        {
            if (wx >= r.AbsX && wx <= r.AbsX + r.W && wy >= r.AbsY && wy <= r.AbsY + r.H)
            {
                double area = r.W * r.H;
                if (area < bestArea) { bestArea = area; best = r; }
            }
        }
        return best;
    }

    /// <summary>region 向上直到根的 NodeId 链</summary>
    private List<string> GetActiveChain(TcLayoutNode? region)
    {
        // Collects the region's NodeId and those of its ancestors by following ParentNodeId
        // through _regionNodeMap. The walk stops at the first parent that was not drawn, and a
        // null region gives an empty chain, which fades every box.
        var chain = new List<string>();
        var cur = region;
        while (cur != null)
        {
            if (cur.NodeId != null) chain.Add(cur.NodeId);
            var pid = cur.ParentNodeId;
            if (pid == null || !_regionNodeMap.TryGetValue(pid, out cur)) break;
        }
        return chain;
    }

    /// <summary>
    /// 鼠标移动时调用：
    /// 1. 遍历所有 region → 命中有效链上的 → 平滑高亮；不在链上的 → 平滑隐藏
    /// 2. 检查当前命中的文件是否与之前不同 → 切换悬浮状态
    /// 3. 文件悬浮 → 选中环 + 阴影同时变；选中环蓝框仅在文件悬浮时显示
    /// </summary>
    private void UpdateHover(Point hostPos)
    {
        // In pure drag mode any hover is turned off with its reverse animation and the tip is
        // hidden; nothing else is evaluated.
        if (PureDrag)
        {
            // 纯拖拽模式：收起悬浮态
            if (_hoveredFile != null)
            {
                var b = GetFileBorder(_hoveredFile);
                _selectBorderMap.TryGetValue(_hoveredFile, out var sel0);
                if (b != null) AnimateFileHover(b, sel0, false);
                _hoveredFile = null;
                FileTip.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // Converts the pointer to world units once, so file and region hit tests use the same
        // coordinates as the layout.
        var (wx, wy) = ToWorld(hostPos);
        var file = HitFile(wx, wy);
        var region = HitRegion(wx, wy);
        var activeChain = GetActiveChain(region);

        // ---- 1. region 区域高亮（平滑淡入/淡出） ----
        foreach (var (nodeId, box) in _regionBorderMap)
        {
            // The hovered region and all its ancestors are highlighted; every other box fades out.
            bool on = activeChain.Contains(nodeId);
            double target = on ? 1.0 : 0.0;
            // Skips boxes already at their target, so moving the mouse inside a region does not
            // restart the same animation on every event.
            if (Math.Abs(box.Opacity - target) > 0.001)
                box.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(target, AnimRegion) { EasingFunction = Ease });
        }

        // ---- 2. 文件悬浮状态切换（平滑淡入/淡出） ----
        if (file != _hoveredFile)
        {
            // Reverses the hover on the previously hovered file before the new one takes over.
            if (_hoveredFile != null)
            {
                var b = GetFileBorder(_hoveredFile);
                _selectBorderMap.TryGetValue(_hoveredFile, out var sel0);
                if (b != null) AnimateFileHover(b, sel0, false);
            }

            _hoveredFile = file;
            if (file != null)
            {
                var b = GetFileBorder(file);
                _selectBorderMap.TryGetValue(file, out var sel1);
                if (b != null) AnimateFileHover(b, sel1, true);
                ShowFileTip(file);
            }
            else
            {
                FileTip.Visibility = Visibility.Collapsed;
            }
        }
        else if (file != null)
        {
            // Same file as before: only the tip is repositioned, because the view may have zoomed
            // or panned under the pointer.
            PositionFileTip(file);
        }

        // ---- 3. 光标兜底（保险：hover 过程中立即更新） ----
        CanvasHost.Cursor = file != null ? Cursors.Hand : (PureDrag ? Cursors.Hand : Cursors.Arrow);
    }

    private static bool HasNoAnim(Border b)
    {
        return false;
    }

    private Border? GetFileBorder(TcLayoutNode node) =>
        _fileBorderMap.TryGetValue(node, out var b) ? b : null;

    /// <summary>
    /// Fills the tooltip with the title, or a fallback when it is null, plus metadata. Videos show
    /// an aspect ratio and duration, images their pixel size. Sizes appear only when both are
    /// positive and duration only when it is above zero.
    /// </summary>
    private void ShowFileTip(TcLayoutNode node)
    {
        if (node.FileNode is null) return;
        var name = node.FileNode.Title ?? "未命名文件";
        bool isVideo = node.FileNode.Type == ViewNodeType.Video;
        var kind = isVideo ? "视频" : "图片";
        int pw = node.FileNode.Width;
        int ph = node.FileNode.Height;
        var parts = new List<string> { kind };
        if (pw > 0 && ph > 0)
            parts.Add(isVideo
                ? "比例 " + AspectRatio(pw, ph)
                : $"宽高 {pw}×{ph}");
        if (isVideo && node.FileNode.Duration is double dur && dur > 0)
            parts.Add("时长 " + FormatDuration(dur));
        // Joins the non-empty parts with " · "; the meta line is hidden when nothing is left.
        var meta = string.Join(" · ", parts.Where(s => s.Length > 0));

        FileTipName.Text = name;
        FileTipMeta.Text = meta;
        FileTipMeta.Visibility = meta.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FileTip.Visibility = Visibility.Visible;
        PositionFileTip(node);
    }

    /// <summary>
    /// Reduces width and height by their greatest common divisor using Euclid's method: 1920 and
    /// 1080 share 120, giving "16:9". The guard against zero only matters when both inputs are
    /// zero.
    /// </summary>
    private static string AspectRatio(int w, int h)
    {
        int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
        int g = Gcd(w, h);
        if (g == 0) g = 1;
        return $"{w / g}:{h / g}";
    }

    /// <summary>
    /// Rounds to whole seconds and prints minutes:seconds without an hours field: 125.6 s gives
    /// "2:06" and 3700 s gives "61:40".
    /// </summary>
    private static string FormatDuration(double sec)
    {
        int t = (int)System.Math.Round(sec);
        int m = t / 60;
        int s = t % 60;
        return $"{m}:{s:D2}";
    }

    /// <summary>
    /// Places the tip centred above the block's top edge in screen space. Measuring with infinite
    /// space gives a valid DesiredSize even right after the tip became visible. For example, offset
    /// 100, AbsX 200, W 100 and scale 0.5 give sx = 100 + 250 × 0.5 = 225.
    /// </summary>
    private void PositionFileTip(TcLayoutNode node)
    {
        var sx = _offsetX + (node.AbsX + node.W / 2) * _scale;
        var sy = _offsetY + node.AbsY * _scale;
        FileTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var ttw = FileTip.DesiredSize.Width;
        var tth = FileTip.DesiredSize.Height;
        FileTipTranslate.X = sx - ttw / 2;
        FileTipTranslate.Y = sy - tth - 4;
    }

    // ---------- 右键菜单 ----------

    private void OpenFileMenu(TcLayoutNode node, Point hostPos)
    {
        _ctxFile = node;
        var fileNode = node.FileNode;
        // 重新编辑：仅设计任务生成、带能力名和原图地址的产物
        bool canReedit = fileNode?.Capability != null
            && !string.IsNullOrEmpty(fileNode.FullUrl)
            && fileNode.SourceTaskType == "design";
        // Re-edit is offered only for outputs of design tasks that have a capability and a full
        // URL; FileMenuReedit_Click checks the same condition again.
        FileMenuReedit.Visibility = canReedit ? Visibility.Visible : Visibility.Collapsed;
        // The menu is positioned by a translate transform in CanvasHost coordinates, the same
        // space as the right-click position.
        FileMenuTranslate.X = hostPos.X;
        FileMenuTranslate.Y = hostPos.Y;
        FileMenu.Visibility = Visibility.Visible;
    }

    private void FileMenuReedit_Click(object sender, MouseButtonEventArgs e)
    {
        // The node is read before CloseFileMenu clears _ctxFile.
        var node = _ctxFile?.FileNode;
        CloseFileMenu();
        if (node?.Capability == null || string.IsNullOrEmpty(node.FullUrl) ||
            node.SourceTaskType != "design")
            return;
        // The null-forgiving operator is backed by the IsNullOrEmpty check above.
        ReeditRequested?.Invoke(node.Capability, node.FullUrl!, node.ExtraParams);
    }

    private void CloseFileMenu()
    {
        FileMenu.Visibility = Visibility.Collapsed;
        _ctxFile = null;
    }

    /// <summary>
    /// Accepts only absolute http or https URLs; shell-opening is limited to these.
    /// </summary>
    private static bool IsWebUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Picks the full URL, else the thumbnail URL, and closes the menu before any dialog. Videos
    /// are handed to the shell; images go through a format choice and a save dialog.
    /// </summary>
    private void FileMenuDownload_Click(object sender, MouseButtonEventArgs e)
    {
        var node = _ctxFile?.FileNode;
        var url = node?.FullUrl ?? node?.ThumbnailUrl ?? "";
        var isVideo = node?.Type == ViewNodeType.Video;
        CloseFileMenu();
        if (string.IsNullOrEmpty(url)) return;

        if (isVideo)
        {
            // 视频交给系统默认程序打开下载，无需弹保存对话框
            try
            {
                if (IsWebUrl(url))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
            ShowToast("已开始下载");
            return;
        }

        // A null result means the format dialog was cancelled. The chosen format sets both the
        // file filter and the default file name extension.
        var format = DownloadFormatDialog.Show(Window.GetWindow(this));
        if (format == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存图片",
            Filter = format.ToUpper() + " 图片|*." + format,
            FileName = "syneren-result." + format
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var savePath = dlg.FileName;
        ShowToast("已开始下载");
        // The export runs on the thread pool, and its result toast is marshalled back through
        // Dispatcher.Invoke. The log keeps only the part of the URL before '?', so the query
        // string is not written.
        _ = Task.Run(async () =>
        {
            var result = await ImageExport.ExportAsync(url, format, savePath, ImageTranscoder.Convert);
            if (!result.Ok)
                Logger.Warn("[Canvas] 图片导出失败 url=" + url.Split('?')[0] + " reason=" + result.Error);
            Dispatcher.Invoke(() =>
                ShowToast(result.Ok ? "已下载" : result.Error));
        });
    }

    /// <summary>
    /// Favourites live only in this in-memory set; toggling shows a toast and nothing is sent to
    /// the canvas service.
    /// </summary>
    private void FileMenuFavorite_Click(object sender, MouseButtonEventArgs e)
    {
        var id = _ctxFile?.FileNode?.Id;
        CloseFileMenu();
        if (string.IsNullOrEmpty(id)) return;
        var was = _favoriteIds.Contains(id);
        if (was) _favoriteIds.Remove(id); else _favoriteIds.Add(id);
        ShowToast(was ? "已取消收藏" : "已收藏");
    }

    /// <summary>
    /// Copies the full URL, else the thumbnail URL, and the toast reports whether the clipboard
    /// write succeeded. The menu closes afterwards either way.
    /// </summary>
    private void FileMenuCopy_Click(object sender, MouseButtonEventArgs e)
    {
        var node = _ctxFile?.FileNode;
        var url = node?.FullUrl ?? node?.ThumbnailUrl ?? "";
        if (!string.IsNullOrEmpty(url))
        {
            var toast = node?.Type == ViewNodeType.Video ? "视频链接已复制" : "图片链接已复制";
            if (Helpers.ClipboardHelper.TrySetText(url)) ShowToast(toast);
            else ShowToast("复制失败");
        }
        CloseFileMenu();
    }

    /// <summary>
    /// The node is captured before the menu closes. After the await, work goes back through the
    /// dispatcher, and success rebuilds from the current _canvas.Nodes while keeping the viewport.
    /// </summary>
    private async void FileMenuRemove_Click(object sender, MouseButtonEventArgs e)
    {
        var node = _ctxFile;
        CloseFileMenu();
        if (node?.FileNode is null) return;
        var ok = await _canvas.DeleteNodeAsync(node.FileNode.Id);
        Dispatcher.Invoke(() =>
        {
            if (ok)
            {
                // 删除后重建当前画布（不 reset 视图），并提示成功
                RebuildCanvas(false);
                ShowToast("已从团队空间移除");
            }
            else ShowToast("移除失败，请重试");
        });
    }

    // ---------- 打开文件 / 删除后重建 ----------

    private void OpenFileUrl(TcLayoutNode node)
    {
        // When the host handles FileDetailRequested, the file is handed over and nothing opens
        // here; otherwise a web URL is opened with the shell, and any error is ignored.
        if (node.FileNode is null) return;
        if (FileDetailRequested != null)
        {
            FileDetailRequested(node.FileNode);
            return;
        }
        // 兜底：未注册事件时仍按原逻辑打开
        var url = node.FileNode.FullUrl ?? node.FileNode.ThumbnailUrl ?? "";
        if (!string.IsNullOrEmpty(url) && IsWebUrl(url))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch { }
        }
    }

    /// <summary>删除后由宿主调用：重建当前画布不 reset 视图（同右键移除）。</summary>
    public void NotifyFileRemoved()
    {
        // Goes through Dispatcher.Invoke so the host can call it from any thread.
        Dispatcher.Invoke(() =>
        {
            RebuildCanvas(false);
            ShowToast("已从团队空间移除");
        });
    }

    // ---------- 文件菜单 ----------

    private void FileMenuItem_Enter(object sender, MouseEventArgs e)
    {
        // Hover styling for menu rows: the row background and every TextBlock directly inside its
        // StackPanel are recoloured; leave restores them.
        if (sender is Border b)
        {
            b.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xFD));
            if (b.Child is StackPanel sp)
                foreach (var c in sp.Children)
                    if (c is TextBlock tb)
                        tb.Foreground = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6));
        }
    }

    private void FileMenuItem_Leave(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            b.Background = Brushes.Transparent;
            if (b.Child is StackPanel sp)
                foreach (var c in sp.Children)
                    if (c is TextBlock tb)
                        tb.Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x21, 0x3E));
        }
    }

    /// <summary>
    /// Danger rows only change their background, so their text keeps its own colour.
    /// </summary>
    private void FileMenuDangerItem_Enter(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
            b.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xF0));
    }

    private void FileMenuDangerItem_Leave(object sender, MouseEventArgs e)
    {
        if (sender is Border b) b.Background = Brushes.Transparent;
    }

    // ---------- 工具栏 hover ----------

    private void ToolbarBtn_Enter(object sender, MouseEventArgs e)
    {
        // Toolbar buttons whose child is a TextBlock recolour both the background and the text on
        // hover.
        if (sender is Border b)
        {
            b.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF3, 0xFD));
            if (b.Child is TextBlock tb)
                tb.Foreground = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6));
        }
    }

    private void ToolbarBtn_Leave(object sender, MouseEventArgs e)
    {
        if (sender is Border b)
        {
            b.Background = Brushes.Transparent;
            if (b.Child is TextBlock tb)
                tb.Foreground = new SolidColorBrush(Color.FromRgb(0x35, 0x35, 0x35));
        }
    }

    // ---------- 拖拽模式切换 ----------

    private bool _dragMode;
    private bool _spaceHeld;

    /// <summary>
    /// Switching to drag mode clears the hover field, hides the tip and closes the menu; switching
    /// back restores the arrow cursor.
    /// </summary>
    private void SetDragMode(bool on)
    {
        _dragMode = on;
        UpdateModeUI();
        if (on)
        {
            // 进入纯拖拽：收起悬浮态
            _hoveredFile = null;
            FileTip.Visibility = Visibility.Collapsed;
            CloseFileMenu();
            CanvasHost.Cursor = Cursors.Hand;
        }
        else
        {
            CanvasHost.Cursor = Cursors.Arrow;
        }
    }

    /// <summary>
    /// Styles the two segment items so the active mode looks raised with a shadow and an accent
    /// icon, and the other looks flat and grey.
    /// </summary>
    private void UpdateModeUI()
    {
        if (_dragMode)
        {
            ModeCursorItem.Background = Brushes.Transparent;
            ModeCursorItem.Effect = null;
            CursorIconPath.Fill = new SolidColorBrush(Color.FromRgb(0x6F, 0x77, 0x98));
            CursorIconPath.Stroke = new SolidColorBrush(Color.FromRgb(0x6F, 0x77, 0x98));
            ModeDragItem.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            ModeDragItem.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0x17, 0x21, 0x3E), BlurRadius = 3, ShadowDepth = 1, Opacity = .12, Direction = 270
            };
            DragIconPath.Stroke = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6));
        }
        else
        {
            ModeCursorItem.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            ModeCursorItem.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0x17, 0x21, 0x3E), BlurRadius = 3, ShadowDepth = 1, Opacity = .12, Direction = 270
            };
            CursorIconPath.Fill = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6));
            CursorIconPath.Stroke = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6));
            ModeDragItem.Background = Brushes.Transparent;
            ModeDragItem.Effect = null;
            DragIconPath.Stroke = new SolidColorBrush(Color.FromRgb(0x6F, 0x77, 0x98));
        }
    }

    private void ModeCursor_Click(object sender, MouseButtonEventArgs e) => SetDragMode(false);
    private void ModeDrag_Click(object sender, MouseButtonEventArgs e) => SetDragMode(true);

    // ---------- 空格键：按住期间临时进入纯拖拽模式，松开后恢复 ----------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Key repeats are ignored while Space is already held. Space typed in text boxes passes
        // through; any other Space is marked handled so it does not reach other controls.
        if (e.Key != Key.Space) return;
        if (_spaceHeld) return;  // OS repeat

        // 输入框内的空格不拦截
        if (e.OriginalSource is TextBox or RichTextBox) return;

        // 吞掉空格按键
        e.Handled = true;

        _spaceHeld = true;
        // If toolbar drag mode is already on, hover was cleared when it was entered, so nothing
        // more changes.
        if (!_dragMode)
        {
            _hoveredFile = null;
            FileTip.Visibility = Visibility.Collapsed;
            CanvasHost.Cursor = Cursors.Hand;
        }
    }

    /// <summary>
    /// Releasing Space restores the arrow cursor only when toolbar drag mode is off.
    /// </summary>
    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space) return;
        if (!_spaceHeld) return;

        _spaceHeld = false;
        if (!_dragMode) CanvasHost.Cursor = Cursors.Arrow;
    }

    // ---------- 滚轮缩放 / 平移拖拽 ----------

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Zooms around the pointer. One 120-unit wheel notch gives a factor of 0.15, so the scale
        // is multiplied by 1.15 or 0.85. Moving the offset keeps the world point under the pointer
        // in place: at scale 1, offset 0 and pointer x = 100, the new offset is 100 − 100 × 1.15 =
        // −15, and world x = 100 still lands at −15 + 115 = 100.
        if (FileMenu.Visibility == Visibility.Visible) CloseFileMenu();
        var pos = e.GetPosition(CanvasHost);
        var factor = e.Delta * 0.00125;
        var newScale = Math.Max(MinScale, Math.Min(MaxScale, _scale * (1 + factor)));
        _offsetX = pos.X - (pos.X - _offsetX) * (newScale / _scale);
        _offsetY = pos.Y - (pos.Y - _offsetY) * (newScale / _scale);
        _scale = newScale;
        ApplyTransform();
        // Thumbnail visibility is refreshed through the debounce timer, not on every wheel step.
        ScheduleVirtualUpdate();
        e.Handled = true;
    }

    private void OnPanButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While the menu is open, a press inside its bounds is left to the menu items; a press
        // elsewhere closes it and then goes on as a normal press.
        if (FileMenu.Visibility == Visibility.Visible)
        {
            // 菜单覆盖区上的点击不收起菜单，让菜单项事件正常拿到点击；
            // 菜单外的点击照旧收起
            var p = e.GetPosition(FileMenu);
            bool inMenu = p.X >= 0 && p.Y >= 0 && p.X <= FileMenu.ActualWidth && p.Y <= FileMenu.ActualHeight;
            if (inMenu) { e.Handled = true; return; }
            CloseFileMenu();
        }
        // A middle-button press pans right away and captures the mouse, so the pan continues
        // outside the control.
        if (e.ChangedButton == MouseButton.Middle)
        {
            // 中键按下 → 开始平移
            _isPanning = true;
            _panStart = e.GetPosition(CanvasHost);
            _panStartX = _offsetX;
            _panStartY = _offsetY;
            CanvasHost.CaptureMouse();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            // 右键交给文件块的菜单处理
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            // When an image block press is pending as a drag-out, background panning is not armed.
            if (_downFile != null && !PureDrag) return; // 文件块拖出预览态由 MouseMove 接管
            // Only records the press; OnPanMove decides whether it becomes a pan.
            _leftButtonDown = true;
            _leftButtonStart = e.GetPosition(CanvasHost);
            _leftPanStartX = _offsetX;
            _leftPanStartY = _offsetY;
        }
    }

    /// <summary>
    /// A middle release ends a middle pan. A left release ends a left pan if one started, and
    /// otherwise just disarms the pending press.
    /// </summary>
    private void OnPanButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle)
        {
            if (!_isPanning) return;
            _isPanning = false;
            CanvasHost.ReleaseMouseCapture();
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            if (_isPanning) { _isPanning = false; CanvasHost.ReleaseMouseCapture(); }
            _leftButtonDown = false;
        }
    }

    /// <summary>
    /// A left press turns into a pan once |dx| + |dy| exceeds 6; for example, dx = 4 and dy = 3
    /// give 7, which starts it. The pan is anchored at the original press point, so the movement
    /// before the threshold is applied at once instead of the canvas jumping.
    /// </summary>
    private void OnPanMove(object sender, MouseEventArgs e)
    {
        // 左键按住 + 超过阈值 → 转入平移（鼠标左键背景拖拽）
        if (_leftButtonDown && !_isPanning)
        {
            var cur = e.GetPosition(CanvasHost);
            var dx = cur.X - _leftButtonStart.X;
            var dy = cur.Y - _leftButtonStart.Y;
            if (Math.Abs(dx) + Math.Abs(dy) > 6)
            {
                _isPanning = true;
                _panStart = _leftButtonStart;
                _panStartX = _leftPanStartX;
                _panStartY = _leftPanStartY;
                CanvasHost.CaptureMouse();
            }
        }

        // While panning, the offset follows the pointer and hover updates are skipped.
        if (_isPanning)
        {
            var pos = e.GetPosition(CanvasHost);
            _offsetX = _panStartX + (pos.X - _panStart.X);
            _offsetY = _panStartY + (pos.Y - _panStart.Y);
            ApplyTransform();
            ScheduleVirtualUpdate();
            return;
        }

        if (!_isPanning)
            UpdateHover(e.GetPosition(CanvasHost));
    }

    /// <summary>
    /// During a pan, mouse capture keeps events coming, so leaving is ignored. Otherwise region
    /// boxes fade out, and file hover is dropped unless the context menu is open, keeping the
    /// menu's file highlighted.
    /// </summary>
    private void OnPanLeave(object sender, MouseEventArgs e)
    {
        if (_isPanning) return;
        // region 淡出
        foreach (var box in _regionBorderMap.Values)
            if (box.Opacity > 0.001)
                box.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, AnimRegion) { EasingFunction = Ease });

        // 菜单打开时保留悬浮态
        if (FileMenu.Visibility != Visibility.Visible)
        {
            if (_hoveredFile != null)
            {
                var b = GetFileBorder(_hoveredFile);
                _selectBorderMap.TryGetValue(_hoveredFile, out var sel);
                if (b != null) AnimateFileHover(b, sel, false);
                _hoveredFile = null;
            }
            FileTip.Visibility = Visibility.Collapsed;
        }
    }

    // ---------- 触控手势（双指缩放 + 平移） ----------

    private void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
    {
        // Using CanvasHost as the container puts manipulation origins and deltas in the same
        // coordinates as the offsets.
        e.ManipulationContainer = CanvasHost;
        e.Mode = ManipulationModes.All;
        e.Handled = true;
    }

    private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
        // A pinch zooms by the horizontal scale component around the gesture origin, using the
        // same anchoring as the wheel, and then adds the pan translation.
        var origin = e.ManipulationOrigin;
        var delta = e.DeltaManipulation;
        var newScale = Math.Max(MinScale, Math.Min(MaxScale, _scale * delta.Scale.X));
        _offsetX = origin.X - (origin.X - _offsetX) * (newScale / _scale);
        _offsetY = origin.Y - (origin.Y - _offsetY) * (newScale / _scale);
        _scale = newScale;
        _offsetX += delta.Translation.X;
        _offsetY += delta.Translation.Y;
        ApplyTransform();
        ScheduleVirtualUpdate();
        e.Handled = true;
    }

    // ---------- 缩放控件 ----------

    private void ApplyTransform()
    {
        // Pushes the shared transform into the XAML transforms and shows the zoom as a whole
        // percentage; 0.8 shows "80%".
        CanvasScale.ScaleX = _scale;
        CanvasScale.ScaleY = _scale;
        CanvasTranslate.X = _offsetX;
        CanvasTranslate.Y = _offsetY;
        TbZoomPercent.Text = $"{(int)Math.Round(_scale * 100)}%";
    }

    /// <summary>
    /// Zooms by 1.2 around the viewport centre and refreshes thumbnails at once instead of through
    /// the debounce timer.
    /// </summary>
    private void BtnZoomIn_Click(object sender, MouseButtonEventArgs e)
    {
        // 以视口中心为锚点缩放
        var cx = CanvasHost.ActualWidth / 2;
        var cy = CanvasHost.ActualHeight / 2;
        var newScale = Math.Min(MaxScale, _scale * 1.2);
        _offsetX = cx - (cx - _offsetX) * (newScale / _scale);
        _offsetY = cy - (cy - _offsetY) * (newScale / _scale);
        _scale = newScale;
        ApplyTransform();
        UpdateVisibleResources();
    }

    private void BtnZoomOut_Click(object sender, MouseButtonEventArgs e)
    {
        var cx = CanvasHost.ActualWidth / 2;
        var cy = CanvasHost.ActualHeight / 2;
        // Divides by 1.2 around the viewport centre, clamped at the minimum scale.
        var newScale = Math.Max(MinScale, _scale / 1.2);
        _offsetX = cx - (cx - _offsetX) * (newScale / _scale);
        _offsetY = cy - (cy - _offsetY) * (newScale / _scale);
        _scale = newScale;
        ApplyTransform();
        UpdateVisibleResources();
    }

    private void BtnResetZoom_Click(object sender, MouseButtonEventArgs e)
    {
        // Resets the view by refitting the whole stage.
        CenterContent();
    }

    /// <summary>
    /// Runs the same fetch sequence as LoadAsync but has no empty branch of its own; RebuildCanvas
    /// shows the empty state when no nodes come back.
    /// </summary>
    private async void BtnRefresh_Click(object sender, MouseButtonEventArgs e)
    {
        ShowLoading();
        await Task.Yield();
        await _canvas.FetchTreeAsync(_view.Id);
        var folderIds = _canvas.Nodes.Values
            .Where(n => n.Type == ViewNodeType.Folder)
            .Select(n => n.Id)
            .ToList();
        if (folderIds.Count > 0)
        {
            var sem = new SemaphoreSlim(6);
            await Task.WhenAll(folderIds.Select(async fid =>
            {
                await sem.WaitAsync();
                try { await _canvas.FetchLeavesAsync(_view.Id, fid); }
                finally { sem.Release(); }
            }));
        }
        await PreloadSizesAsync();
        Dispatcher.Invoke(() => RebuildCanvas());
    }

    // ---------- 视口虚拟化 ----------

    private void ScheduleVirtualUpdate()
    {
        // Debounce: every call restarts the 80 ms timer, so during continuous panning the refresh
        // runs once, 80 ms after the last move. Removing the handler before adding it keeps a
        // single subscription.
        _virtualTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _virtualTimer.Tick -= VirtualTick;
        _virtualTimer.Tick += VirtualTick;
        _virtualTimer.Stop();
        _virtualTimer.Start();
    }

    private void VirtualTick(object? sender, EventArgs e)
    {
        // The timer is one-shot per burst; the next scheduled update starts it again.
        _virtualTimer?.Stop();
        UpdateVisibleResources();
    }

    /// <summary>
    /// 可见区 = 视口坐标扣掉 offset/scale 再扩缩略图边距；
    /// 进入则加载缩略图，离开则移除图源并恢复占位符。
    /// </summary>
    private void UpdateVisibleResources()
    {
        // Converts the viewport to world units and widens it by the margin. For example, a 900×600
        // host with offset (−200, −100) and scale 0.5 gives left 80, top −120, right 2520 and
        // bottom 1720. The size falls back to 900×600 before the first layout.
        if (_thumbEls.Count == 0) return;
        var hw = CanvasHost.ActualWidth > 0 ? CanvasHost.ActualWidth : 900;
        var hh = CanvasHost.ActualHeight > 0 ? CanvasHost.ActualHeight : 600;
        var left = -_offsetX / _scale - VIRTUAL_MARGIN;
        var top = -_offsetY / _scale - VIRTUAL_MARGIN;
        var right = (hw - _offsetX) / _scale + VIRTUAL_MARGIN;
        var bottom = (hh - _offsetY) / _scale + VIRTUAL_MARGIN;

        foreach (var t in _thumbEls)
        {
            var n = t.Node;
            // Strict overlap test; a block that only touches the widened edge counts as outside.
            bool vis = n.AbsX < right && n.AbsX + n.W > left &&
                       n.AbsY < bottom && n.AbsY + n.H > top;
            if (vis && !t.Loaded)
            {
                t.Loaded = true;
                // Started without awaiting; LoadImageAsync catches its own failures.
                LoadImageAsync(t.Img, t.Placeholder, t.Node.ThumbSrc!);
            }
            else if (!vis && t.Loaded)
            {
                // Leaving the area drops the Image's reference and shows the placeholder again.
                // The bitmap stays in _thumbCache, so coming back is a memory hit.
                t.Loaded = false;
                t.Img.Source = null;
                t.Img.Visibility = Visibility.Collapsed;
                t.Placeholder.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>从缩略图节点取可拖拽的 ImageSource：优先已渲染的图，回落到缓存。</summary>
    private ImageSource? GetThumbSource(TcLayoutNode node) =>
        _thumbEls.FirstOrDefault(t => t.Node == node)?.Img.Source
        ?? (!string.IsNullOrEmpty(node.ThumbSrc) && _thumbCache.TryGetValue(node.ThumbSrc, out var cached) ? cached : null);

    /// <summary>
    /// 在 adorner layer 上叠一张跟随鼠标的半透明缩略图。
    /// GiveFeedback 每帧触发 → 用 Win32 GetCursorPos() 拿屏幕坐标换算为控件坐标摆放 adorner。
    /// 返回 detach，调用方在 DoDragDrop 返回后执行。
    /// </summary>
    private Action AttachDragGhost(UIElement source, ImageSource? image)
    {
        // Without an image or an adorner layer, a no-op detach is returned, so the caller can
        // always invoke the result.
        if (image is null) return () => { };
        var layer = AdornerLayer.GetAdornerLayer(this);
        if (layer is null) return () => { };
        // Ghost size comes from the image's width and height in device-independent units, falling
        // back to 160. A wider image is scaled to 160 wide, keeping its proportions: 400×300
        // becomes 160×120.
        double w = image.Width > 0 ? image.Width : 160;
        double h = image.Height > 0 ? image.Height : 160;
        if (w > 160) { h *= 160 / w; w = 160; }
        var ghost = new DragGhostAdorner(this, image, w, h);
        layer.Add(ghost);
        // GiveFeedback keeps the default drag cursors and moves the ghost to the cursor,
        // converting its screen position to this control's coordinates.
        GiveFeedbackEventHandler fb = (_, fe) =>
        {
            fe.UseDefaultCursors = true;
            fe.Handled = true;
            // GiveFeedback 不传坐标 → 用 Win32 GetCursorPos() 获取精确屏幕坐标再换算
            if (GetCursorPos(out POINT cp))
                try { ghost.UpdatePosition(PointFromScreen(new Point(cp.X, cp.Y))); } catch { }
        };
        source.GiveFeedback += fb;
        // Detach unsubscribes the feedback handler and removes the ghost; an error on removal is
        // ignored.
        return () => { source.GiveFeedback -= fb; try { layer.Remove(ghost); } catch { } };
    }

    /// <summary>
    /// Draws the image semi-transparent, 12 px right of and 8 px below the pointer. It starts far
    /// off-screen until the first feedback event gives it a position.
    /// </summary>
    private sealed class DragGhostAdorner : Adorner
    {
        private readonly ImageSource _image;
        private readonly double _w, _h;
        private Point _pos = new(-9999, -9999);

        public DragGhostAdorner(UIElement adorned, ImageSource image, double w, double h) : base(adorned)
        {
            _image = image; _w = w; _h = h;
            IsHitTestVisible = false;
            Opacity = 0.65;
        }

        public void UpdatePosition(Point p)
        {
            // AdornerLayer.Update re-arranges the adorner and InvalidateVisual forces OnRender to
            // run with the new position.
            _pos = p;
            (Parent as AdornerLayer)?.Update(AdornedElement);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc) =>
            dc.DrawImage(_image, new Rect(_pos.X + 12, _pos.Y + 8, _w, _h));
    }

    /// <summary>
    /// Any download or decode failure is swallowed, leaving the placeholder visible.
    /// </summary>
    private async Task LoadImageAsync(Image img, UIElement placeholder, string url)
    {
        try { await LoadImageCoreAsync(img, placeholder, url); }
        catch { } // 下载/解码偶发失败兜底，保留占位符
    }

    /// <summary>
    /// Loads in three steps: memory cache, then disk file, then network. A memory hit is applied
    /// directly because UpdateVisibleResources calls this on the UI thread. After an await, updates
    /// go through the image's dispatcher.
    /// </summary>
    private async Task LoadImageCoreAsync(Image img, UIElement placeholder, string url)
    {
        // 内存缓存命中（多个文件共享 URL、滚动回访）→ 直接 UI 层显示，免磁盘读+网络下载
        if (_thumbCache.TryGetValue(url, out var cached))
        {
            img.Source = cached;
            img.Visibility = Visibility.Visible;
            placeholder.Visibility = Visibility.Collapsed;
            return;
        }

        // 磁盘缓存：已下载过的缩略图直接读文件，免网络
        string? path = null;
        try { path = ThumbPath(url); } catch { }
        // If the cached file exists but cannot be read or decoded, execution falls through to a
        // fresh download, which overwrites it.
        if (path != null && System.IO.File.Exists(path))
        {
            try
            {
                var cbytes = await System.IO.File.ReadAllBytesAsync(path);
                var cbmp = DecodeBitmap(cbytes);
                if (cbmp != null)
                {
                    _thumbCache[url] = cbmp;
                    await img.Dispatcher.InvokeAsync(() =>
                    {
                        img.Source = cbmp;
                        img.Visibility = Visibility.Visible;
                        placeholder.Visibility = Visibility.Collapsed;
                    });
                    return;
                }
            }
            catch { } // 文件损坏 → 重新下载兜底
        }

        // 网络下载
        var bytes = await _imgHttp.GetByteArrayAsync(url);
        var bitmap = DecodeBitmap(bytes);
        // If the bytes do not decode, nothing is cached or written and the placeholder stays.
        if (bitmap == null) return;

        _thumbCache[url] = bitmap;

        // The disk write is not awaited, so the image appears without waiting for it.
        if (path != null) _ = System.IO.File.WriteAllBytesAsync(path, bytes);

        await img.Dispatcher.InvokeAsync(() =>
        {
            img.Source = bitmap;
            img.Visibility = Visibility.Visible;
            placeholder.Visibility = Visibility.Collapsed;
        });
    }

    // ---------- 状态切换 ----------

    private void ShowLoading()
    {
        // The loading, empty and canvas states each set the same four panels, so exactly one of
        // loading, empty or canvas content is visible after any of them.
        LoadingPanel.Visibility = Visibility.Visible;
        EmptyPanel.Visibility = Visibility.Collapsed;
        InfiniteCanvas.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Collapsed;
        StartSpinner();
    }

    private void ShowEmpty()
    {
        StopSpinner();
        LoadingPanel.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Visible;
        InfiniteCanvas.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Collapsed;
    }

    private void ShowCanvas()
    {
        StopSpinner();
        LoadingPanel.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Collapsed;
        InfiniteCanvas.Visibility = Visibility.Visible;
        Toolbar.Visibility = Visibility.Visible;
    }

    private void StartSpinner()
    {
        // The spinner rotates a full turn each second until StopSpinner clears the animation by
        // passing null.
        var anim = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    private void StopSpinner()
    {
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    // ---------- 视口 ----------

    private void CenterContent()
    {
        // Runs at Loaded priority, so CanvasHost has its actual size when the fit is computed. The
        // stage is fitted to 80% of the tighter axis and centred. For example, a 1000×800 host and
        // a 2000×1000 stage give min(0.5, 0.8) × 0.8 = 0.4, offset x (1000 − 800) / 2 = 100 and
        // offset y (800 − 400) / 2 = 200.
        Dispatcher.InvokeAsync(() =>
        {
            // 内容整体缩放至约占视口 80% 并居中
            var w = CanvasHost.ActualWidth > 0 ? CanvasHost.ActualWidth : 900;
            var h = CanvasHost.ActualHeight > 0 ? CanvasHost.ActualHeight : 600;
            var fit = 0.8 * Math.Min(w / Math.Max(1, _stageW), h / Math.Max(1, _stageH));
            _scale = Math.Max(MinScale, Math.Min(MaxScale, fit));
            _offsetX = Math.Round((w - _stageW * _scale) / 2);
            _offsetY = Math.Round((h - _stageH * _scale) / 2);
            ApplyTransform();
            UpdateVisibleResources();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ---------- 工具栏 Toast ----------

    private DispatcherTimer? _toastTimer;

    /// <summary>
    /// Stops the previous timer before starting a new one, so an older toast cannot hide a newer
    /// message early. Each toast stays for 2 seconds.
    /// </summary>
    private void ShowToast(string message)
    {
        _toastTimer?.Stop();
        CanvasToastText.Text = message;
        CanvasToast.Visibility = Visibility.Visible;
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        _toastTimer.Tick += (_, _) => { CanvasToast.Visibility = Visibility.Collapsed; _toastTimer?.Stop(); };
        _toastTimer.Start();
    }

    // ---------- 搜索 ----------

    /// <summary>由宿主实时调用：匹配文件名的块高亮、其余淡化。</summary>
    public void ApplySearch(string query)
    {
        // Stores the query trimmed and lower-cased; an empty query turns search off and restores
        // every block.
        _searchQuery = (query ?? "").Trim().ToLowerInvariant();
        UpdateSearchVisual();
    }

    /// <summary>
    /// 按当前搜索词刷新文件块与标题框的高亮状态；画布重建后也调用，保持搜索态一致。
    /// </summary>
    private void UpdateSearchVisual()
    {
        // Without a search every block is fully opaque. With one, non-matching blocks drop to 0.14
        // opacity and matches show their ring. Clearing the ring's animation first lets the
        // assigned opacity take effect, and the hovered file keeps its ring either way.
        bool search = _searchQuery.Length > 0;

        // 文件块：淡化非匹配文件的不透明度，匹配文件直接显示选中环
        foreach (var file in _flatFiles)
        {
            if (!_fileBorderMap.TryGetValue(file, out var fb)) continue;
            bool hit = search && (file.FileNode?.Title ?? "").ToLowerInvariant().Contains(_searchQuery);
            fb.Opacity = search && !hit ? .14 : 1;
            if (_selectBorderMap.TryGetValue(file, out var sel))
            {
                sel.BeginAnimation(OpacityProperty, null);
                sel.Opacity = hit ? 1 : (file == _hoveredFile ? 1 : 0);
            }
        }
        // 团队/文件夹/区域标题框：命中实心高亮，文字色反转
        foreach (var (nodeId, pair) in _regionHeadMap)
        {
            // A matching title gets a filled badge and white text; otherwise the depth-based
            // colour from DrawRegion is restored.
            _regionNodeMap.TryGetValue(nodeId, out var node);
            bool hit = search && (node?.Title ?? "").ToLowerInvariant().Contains(_searchQuery);
            pair.badge.Background = hit ? new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6)) : Brushes.Transparent;
            pair.label.Foreground = hit ? Brushes.White : new SolidColorBrush(
                node?.Level == 1 ? Color.FromRgb(0x17, 0x21, 0x3E) :
                node?.Level == 2 ? Color.FromRgb(0x2C, 0x35, 0x50) :
                Color.FromRgb(0x6F, 0x77, 0x98));
        }
    }

    /// <summary>宿主回车：画布定位到第一个匹配文件（无匹配则定位文件夹/区域标题框）。</summary>
    public void FocusFirstHit()
    {
        // Centres on the first file in draw order whose title contains the query, else on a
        // matching region title. The scale is unchanged and only the offsets move.
        if (_searchQuery.Length == 0) return;
        var hit = _flatFiles.FirstOrDefault(f =>
            (f.FileNode?.Title ?? "").ToLowerInvariant().Contains(_searchQuery));
        // 优先定位文件结果；无文件命中则定位文件夹/区域（NodeId 非空）的标题框，
        // 使"查询文件夹名就能定位到该文件夹"（搜索框只匹配标题，无其它过滤字段）
        if (hit == null)
        {
            var regionHitId = _regionHeadMap.Keys.FirstOrDefault(k =>
                _regionNodeMap.TryGetValue(k, out var n) && (n?.Title ?? "").ToLowerInvariant().Contains(_searchQuery));
            if (regionHitId != null && _regionNodeMap.TryGetValue(regionHitId, out var regionNode))
                hit = regionNode;
        }
        if (hit is null) return;
        var w = CanvasHost.ActualWidth > 0 ? CanvasHost.ActualWidth : 900;
        var h = CanvasHost.ActualHeight > 0 ? CanvasHost.ActualHeight : 600;
        // Puts the target's centre at the viewport centre: offset = half viewport − centre ×
        // scale.
        _offsetX = w / 2 - (hit.AbsX + hit.W / 2) * _scale;
        _offsetY = h / 2 - (hit.AbsY + hit.H / 2) * _scale;
        ApplyTransform();
        UpdateVisibleResources();
    }

    // ---------- 文件夹筛选 ----------

    private void BuildFolderFilterList(List<TcTreeNode> roots)
    {
        // Lists only top-level folders. Selections whose folder no longer exists are dropped, and
        // the filter button is hidden when there are no folders.
        FolderFilterList.Children.Clear();
        var folders = roots.Where(r => r.Node.Type == ViewNodeType.Folder).ToList();
        // 清除已消失的选中 id
        _selectedFolderIds.RemoveWhere(id => folders.All(f => f.Node.Id != id));
        FolderFilterBtn.Visibility = folders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var f in folders)
        {
            var cb = new CheckBox
            {
                Content = f.Node.Title ?? "未命名",
                IsChecked = _selectedFolderIds.Contains(f.Node.Id),
                Margin = new Thickness(6, 3, 6, 3),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x21, 0x3E)),
                Tag = f.Node.Id
            };
            // IsChecked is set in the initializer before these handlers are attached, so building
            // the list does not trigger FolderFilterChanged.
            cb.Checked   += FolderFilterChanged;
            cb.Unchecked += FolderFilterChanged;
            FolderFilterList.Children.Add(cb);
        }
        UpdateFolderFilterLabel();
    }

    /// <summary>
    /// Updates the selection and label, then rebuilds with the current view; the rebuild also
    /// recreates these checkboxes from the new selection.
    /// </summary>
    private void FolderFilterChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not string id) return;
        if (cb.IsChecked == true) _selectedFolderIds.Add(id);
        else _selectedFolderIds.Remove(id);
        UpdateFolderFilterLabel();
        RebuildCanvas(false);
    }

    /// <summary>
    /// The label shows the number of selected folders and turns to the accent colour while any
    /// filter is active.
    /// </summary>
    private void UpdateFolderFilterLabel()
    {
        bool hasFilter = _selectedFolderIds.Count > 0;
        FolderFilterLabel.Text = hasFilter ? $"文件夹 · {_selectedFolderIds.Count}" : "文件夹";
        var color = hasFilter
            ? Color.FromRgb(0x41, 0x76, 0xE6)
            : Color.FromRgb(0x35, 0x35, 0x35);
        FolderFilterLabel.Foreground = new SolidColorBrush(color);
        FolderFilterIcon.Foreground = new SolidColorBrush(color);
    }

    private void FolderFilter_Click(object sender, MouseButtonEventArgs e)
    {
        // Each click toggles the popup open or closed.
        FolderFilterPopup.IsOpen = !FolderFilterPopup.IsOpen;
    }
}
