/*
 * A WPF control for a blueprint conversation built on a shared BlueprintService. It mirrors the
 * service's messages into view models and reflects the service's phase and generation state on the
 * input bar. Generated HTML pages appear either as a card wall or one at a time in a WebView2.
 * Service notifications are marshalled to the dispatcher, where ApplyPages rebuilds the gallery
 * and decides whether the cached page screenshots can be kept. An offscreen BlueprintPageRenderer
 * fills _shots and the card thumbnails page by page, and PNG/PDF export waits on that same render
 * task. Subscriptions are attached in Loaded and removed in Unloaded, and the control also drives
 * an image-version overlay and builds history drawer rows for its host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using AIAssistantClient.Helpers;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Views
{
    public partial class BlueprintCenterControl : UserControl
    {
        /// <summary>
        /// Chat column width in pixels once pages exist and the gallery takes the star column;
        /// ChatMinWidthAlone is the chat column's minimum when it fills the whole width. Both are
        /// applied by ApplySplitWidths.
        /// </summary>
        private const double ChatWidthWithGallery = 220;
        private const double ChatMinWidthAlone = 300;
        /// <summary>
        /// Card height divided by width, applied in BuildCards' SizeChanged handler: a card 400
        /// wide becomes 225 tall.
        /// </summary>
        private const double CardAspect = 0.5625; // 卡片 16:9

        /// <summary>
        /// Host callback raised only by ToggleHistory, so the host owns the history drawer's
        /// open/closed state.
        /// </summary>
        public Action? OnHistoryToggled { get; set; }
        /// <summary>
        /// Host callback that asks for a history refresh (normally through GetSessions). It fires
        /// after Loaded, a session switch, a delete, a new session, and every SessionUpdated from
        /// the service.
        /// </summary>
        public Action? OnSessionsChanged { get; set; }
        private readonly BlueprintService _bp;
        /// <summary>
        /// View models mirrored from _bp.Messages by SyncMessages. Only counts are compared, so
        /// entries already wrapped keep their wrapper; code that swaps the whole list (session
        /// restore, reset) clears this collection first.
        /// </summary>
        private readonly ObservableCollection<BpMsgVm> _msgVms = new();
        /// <summary>
        /// Cache of the last list loaded by GetSessions.
        /// </summary>
        private List<BlueprintSessionSummary> _sessions = [];
        /// <summary>
        /// Index into _bp.HtmlPages for the single-page viewer. ApplyPages resets it to 0, and
        /// EnterViewer and ShowCurrentPage clamp it into range.
        /// </summary>
        private int _currentPageIndex;
        /// <summary>
        /// Temp HTML file currently loaded in BpWebView. ShowCurrentPage deletes the previous file
        /// when it switches, and Unloaded deletes the last one.
        /// </summary>
        private string? _currentBpTmpFile;

        // 图片版（nano-bananapro 生成）覆盖层状态。IsGeneratingImageVersion 是权威状态（生成中关闭覆盖层后，
        // 这里如果关了 IsGeneratingImageVersion 判据就会丢）；_imageVersionOverlayClosed 只管"用户关掉了界面，
        // 但不要阻止再触发生成"。
        private bool _imageVersionOverlayClosed;

        // 离屏整页截图（导出用）与卡片缩略图生成状态
        private readonly List<byte[]?> _shots = new();            // 每页高清 PNG（null = 尚未截到）
        /// <summary>
        /// Built by BuildCards so that card i, page i and _shots[i] share an index; SetCardThumb
        /// relies on this to find a card from a page number.
        /// </summary>
        private readonly List<System.Windows.Controls.Button> _cards = new(); // 与页一一对应的缩略图卡片
        /// <summary>
        /// Created on the first StartShots and reused across sessions; disposed and nulled on
        /// Unloaded so the next load builds a fresh one on BpShotHost.
        /// </summary>
        private BlueprintPageRenderer? _renderer;                 // 共享渲染引擎（绑定离屏 host 的 WebView）
        /// <summary>
        /// Cancels the current RunShotsAsync. CancelShots cancels, disposes and nulls it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _renderCts;
        /// <summary>
        /// The running or finished RunShotsAsync, awaited by EnsureShotsAsync; null means a render
        /// must be started before export.
        /// </summary>
        private Task? _renderTask;
        /// <summary>
        /// ApplyPages compares this with _bp.CurrentSessionId; a different session forces every
        /// page to be rendered again.
        /// </summary>
        private Guid _shotsSession;                               // _shots 属于哪个会话（换会话就重截）
        /// <summary>
        /// True while the card wall is shown. ShowImageVersionOverlay uses it to keep the WebView
        /// hidden, and WithExportAsync uses it to restore the right view.
        /// </summary>
        private bool _gridMode;                                   // 当前是卡片墙还是单页查看
        /// <summary>
        /// Re-entrancy guard: while an export runs, another PNG or PDF click returns at once.
        /// </summary>
        private bool _exporting;
        /// <summary>
        /// Created lazily by ShowExportMsg and reused for every later non-sticky message.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _exportMsgTimer;

        /// <summary>
        /// Only the message list binding and WebView2 configuration happen here; event wiring and
        /// WebView initialization wait for Loaded, and Unloaded undoes them.
        /// </summary>
        public BlueprintCenterControl(BlueprintService bp)
        {
            _bp = bp;
            InitializeComponent();
            WebView2SharedEnvironment.Configure(BpWebView);
            BpMsgList.ItemsSource = _msgVms;

            // Loaded can fire again each time the control re-enters the visual tree. The matching
            // removals in Unloaded keep the handlers from stacking.
            Loaded += async (_, _) =>
            {
                _bp.Messages.CollectionChanged += OnBpMessagesChanged;
                _bp.PropertyChanged += OnServiceChanged;
                _bp.SessionUpdated += OnBpSessionUpdated;
                ThemeManager.Shared.PropertyChanged += OnThemeChanged;
                try
                {
                    // If WebView2 setup throws, the error is logged and reported, and the steps
                    // after the catch still run. Chat keeps working; only the page preview is
                    // lost.
                    var env = await WebView2SharedEnvironment.GetAsync(true);
                    await BpWebView.EnsureCoreWebView2Async(env);
                    BpWebView.CoreWebView2.ProcessFailed += OnWebView2ProcessFailed;
                    BpWebView.CoreWebView2.NavigationCompleted += OnBpNavigationCompleted;
                }
                catch (Exception ex)
                {
                    Logger.Error("[Blueprint] WebView2 初始化失败: " + ex.Message);
                    ErrorReporter.Instance.ReportAsync("webview2_init_failed", "Blueprint WebView2: " + ex.Message, ex.StackTrace, null);
                }
                // The host refreshes history first; SyncMessages and ApplyPages then bring the
                // view in line with whatever the service already holds, since changes made while
                // unloaded were not observed.
                OnSessionsChanged?.Invoke();
                SyncMessages();
                ApplyPages();
                // Set directly, without animation, because the theme may have changed while the
                // control was unloaded.
                BpInputBorderBrush.Color = InputBorderRest;
            };

            // Mirrors Loaded. CoreWebView2 may be null if initialization failed, hence the null
            // check before unhooking.
            Unloaded += (_, _) =>
            {
                _bp.Messages.CollectionChanged -= OnBpMessagesChanged;
                _bp.PropertyChanged -= OnServiceChanged;
                _bp.SessionUpdated -= OnBpSessionUpdated;
                ThemeManager.Shared.PropertyChanged -= OnThemeChanged;
                if (BpWebView.CoreWebView2 != null)
                {
                    BpWebView.CoreWebView2.ProcessFailed -= OnWebView2ProcessFailed;
                    BpWebView.CoreWebView2.NavigationCompleted -= OnBpNavigationCompleted;
                }
                // Rendering is stopped before the renderer is disposed, so the running task
                // observes cancellation rather than a disposed engine.
                CancelShots();
                _renderer?.Dispose();
                _renderer = null;
                // Only the file still on display remains at this point; earlier previews were
                // deleted as pages changed. Delete failures are ignored.
                if (_currentBpTmpFile != null && File.Exists(_currentBpTmpFile))
                {
                    try { File.Delete(_currentBpTmpFile); } catch { }
                }
            };
        }

        // ── 主题（跟随系统：只跟 IsDarkMode 浅色/深色联动，忽略强调色）──

        // 输入卡片边框的静息色。
        private Color InputBorderRest => ThemeManager.Shared.IsDarkMode
            ? Color.FromRgb(0x3C, 0x3C, 0x3F)   // SurfaceContainerHigh `#3C3C3F`
            : Color.FromRgb(0xDE, 0xE2, 0xE6);
        // 悬停色：半透明强调色
        private Color InputBorderHover => ThemeManager.Shared.IsDarkMode
            ? Color.FromArgb(0x50, 0x40, 0xA9, 0xFF)
            : Color.FromArgb(0x7F, 0x66, 0x7E, 0xEA);

        /// <summary>
        /// Only logs and reports the crash kind; the WebView is not reloaded here.
        /// </summary>
        private void OnWebView2ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Logger.Error($"[Blueprint] WebView2 进程崩溃: {e.ProcessFailedKind}");
            ErrorReporter.Instance.ReportAsync("webview2_crash", $"Blueprint WebView2 {e.ProcessFailedKind}", null, null);
        }

        // 页面加载完后：过宽时整体缩放到视口宽度，并垂直居中
        private async void OnBpNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations are left untouched.
            if (!e.IsSuccess) return;
            try
            {
                // The script first resets zoom to 1 so the width is measured unscaled, then only
                // shrinks. With a 800 px viewport and a 1200 px body the zoom becomes about 0.667;
                // a 600 px body stays at 1. The html element then becomes a flex column to centre
                // the body vertically. A script error only leaves the page unscaled.
                await BpWebView.CoreWebView2.ExecuteScriptAsync(@"(function(){
    var html = document.documentElement;
    var body = document.body;
    if (!body) return;

    var vw = html.clientWidth;

    // 水平缩放
    body.style.zoom = '1';
    var bw = Math.max(body.scrollWidth, body.offsetWidth);
    var scale = (bw > vw && bw > 0) ? vw / bw : 1;
    body.style.zoom = String(scale);

    // 垂直居中
    html.style.height = '100%';
    html.style.display = 'flex';
    html.style.flexDirection = 'column';
    html.style.justifyContent = 'center';
    html.style.overflow = 'hidden';
    body.style.margin = '0 auto';
    body.style.overflowX = 'hidden';
})();");
            }
            catch { }
        }

        /// <summary>
        /// Service notifications may arrive off the UI thread, so each one is queued to the
        /// dispatcher. Properties are matched by name, and one name can trigger several refreshes:
        /// IsGenerating updates both the input bar and the image-version button.
        /// </summary>
        private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                var name = e.PropertyName;
                if (name == "HtmlPages") ApplyPages();
                if (name is "Phase" or "IsGenerating") UpdateUI();
                if (name is "SelectedImageBytes" or "HasSelectedImage") UpdateImagePreview();
                if (name is "IsGeneratingImageVersion" or "HasImageVersion" or "ImageVersionOssUrl"
                    or "ImageVersionBytes" or "ImageVersionErrorMessage")
                    UpdateImageVersionOverlay();
                if (name is "IsGeneratingImageVersion" or "IsGenerating") UpdateImageVersionButton();
            });
        }

        /// <summary>
        /// Appends wrappers for any new tail messages, then trims surplus from the end. For
        /// example, with 3 view models and 5 messages, two are added; with 5 view models and 2
        /// messages, three are removed.
        /// </summary>
        private void SyncMessages()
        {
            for (int i = _msgVms.Count; i < _bp.Messages.Count; i++)
                _msgVms.Add(new BpMsgVm(_bp.Messages[i]));
            while (_msgVms.Count > _bp.Messages.Count)
                _msgVms.RemoveAt(_msgVms.Count - 1);
            // The empty guide shows only while the service holds no messages.
            BpEmptyGuide.Visibility = _bp.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateUI();
            // Scrolls to the newest message after every sync.
            BpChatScroll.ScrollToEnd();
        }

        private void UpdateUI()
        {
            // hasReply needs at least one assistant message with non-empty text. A plan that has
            // only the user's prompt cannot be confirmed yet.
            bool hasMessages = _bp.Messages.Count > 0;
            bool planning = _bp.Phase == BlueprintPhase.Planning;
            bool generating = _bp.IsGenerating;
            bool hasReply = _bp.Messages.Any(m => m.IsAssistant && !string.IsNullOrEmpty(m.Text));

            // The confirm button needs all four conditions: planning phase, some messages, no
            // generation in progress, and an assistant reply.
            BtnConfirmGen.Visibility = planning && hasMessages && !generating && hasReply
                ? Visibility.Visible : Visibility.Collapsed;
            // While generating, the send button stays enabled because it acts as a stop button;
            // BpSend_Click reads IsGenerating and calls Cancel. Otherwise it needs text or an
            // attached image.
            BpSendBtn.IsEnabled = generating || !string.IsNullOrWhiteSpace(BpInputBox.Text) || _bp.HasSelectedImage;
            BpSendIcon.Text = generating ? "\uE71A" : "\uE768";
            BpSendBtn.Tag = generating ? "stop" : null;
            // Placeholder per phase; any phase not listed falls back to the planning prompt.
            BpPlaceholderTb.Text = _bp.Phase switch
            {
                BlueprintPhase.Planning => "描述主题，或粘贴飞书文档链接…",
                BlueprintPhase.Chatting => "AI 正在回复…",
                BlueprintPhase.Generating => "正在生成蓝图…",
                BlueprintPhase.Done => "继续描述以重新生成…",
                _ => "描述主题，或粘贴飞书文档链接…"
            };
        }

        private void UpdateImagePreview()
        {
            // Builds the thumbnail from the raw bytes. OnLoad decodes everything during EndInit,
            // so the bitmap does not read the stream afterwards.
            if (_bp.SelectedImageBytes != null)
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(_bp.SelectedImageBytes);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    BpImageThumb.Source = bmp;
                }
                catch
                {
                    // Undecodable bytes leave the thumbnail empty, but the name row is still shown
                    // so the user can clear the attachment.
                    BpImageThumb.Source = null;
                }
                BpImageName.Text = string.IsNullOrEmpty(_bp.SelectedImageName) ? "已选择图片" : _bp.SelectedImageName;
                BpImagePreview.Visibility = Visibility.Visible;
            }
            else
            {
                BpImageThumb.Source = null;
                BpImagePreview.Visibility = Visibility.Collapsed;
            }
            // HasSelectedImage affects whether send is enabled, so the input bar is refreshed as
            // well.
            UpdateUI();
        }

        private void ApplySplitWidths()
        {
            // With pages, chat is fixed at 220, the splitter takes 1 px and the gallery takes the
            // rest. Without pages, chat takes all the space with a 300 minimum, and the splitter
            // and gallery collapse to 0.
            if (_bp.HtmlPages.Count > 0)
            {
                BpChatCol.MinWidth = ChatWidthWithGallery;
                BpChatCol.Width = new GridLength(ChatWidthWithGallery);
                BpSplitCol.Width = new GridLength(1);
                GalleryCol.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                BpChatCol.MinWidth = ChatMinWidthAlone;
                BpChatCol.Width = new GridLength(1, GridUnitType.Star);
                BpSplitCol.Width = new GridLength(0);
                GalleryCol.Width = new GridLength(0);
            }
        }

        private void ApplyPages()
        {
            // Called on load, on HtmlPages changes, on new session and on session restore.
            var pages = _bp.HtmlPages;
            // 同一会话、页数一致且每页都已截好：沿用现有截图
            bool shotsReady = _shotsSession == _bp.CurrentSessionId
                              && _shots.Count == pages.Count
                              && pages.Count > 0
                              && _shots.All(s => s != null);
            // Shots are reused only if every check passes. Same session, 3 pages and 3 non-null
            // shots means reuse. Same session with one shot still null, or any other session,
            // means reset to three nulls and render every page again.
            if (!shotsReady)
            {
                // Cancelling before clearing matters: the old run's callback checks its token, so
                // it stops writing into the rebuilt list.
                CancelShots();
                _shots.Clear();
                // Null placeholders keep _shots index-aligned with pages while the render fills
                // them in.
                for (int i = 0; i < pages.Count; i++) _shots.Add(null);
            }

            ApplySplitWidths();

            // No pages: the gallery is hidden and the cards dropped. No render is started, since
            // StartShots would return on an empty list anyway.
            if (pages.Count == 0)
            {
                BpGalleryPanel.Visibility = Visibility.Collapsed;
                _cards.Clear();
                BpCardList.Items.Clear();
                return;
            }

            BpGalleryPanel.Visibility = Visibility.Visible;
            BpGalleryTitle.Text = $"·  {pages.Count} 页";
            // Every rebuild starts from the first page.
            _currentPageIndex = 0;

            // A single page skips the card wall and opens straight in the viewer, without back or
            // page navigation.
            if (pages.Count == 1)
            {
                _cards.Clear();
                BpCardList.Items.Clear();
                EnterViewer(0);
            }
            else
            {
                BuildCards();
                ShowGrid();
            }

            // Starts only after the cards exist, so each rendered page can set its thumbnail as it
            // arrives. BuildCards has already applied any reused shots.
            if (!shotsReady) StartShots();
        }

        public void ToggleHistory()
        {
            OnHistoryToggled?.Invoke();
        }

        private void BtnToggleBpHistory_Click(object sender, RoutedEventArgs e)
        {
            ToggleHistory();
        }

        // 图片版（nano-bananapro 生成）：覆盖层展示加载 / 失败 / 结果三态
        private void UpdateImageVersionButton()
        {
            // Disabled while either an image version or a blueprint is being generated.
            BtnGenerateImageVersion.IsEnabled = !_bp.IsGeneratingImageVersion && !_bp.IsGenerating;
        }

        private void UpdateImageVersionOverlay()
        {
            // 完全空闲（无进度、无结果、无错）=不显示覆盖层。
            if (!_bp.IsGeneratingImageVersion && !_bp.HasImageVersion && _bp.ImageVersionErrorMessage == null)
            {
                _imageVersionOverlayClosed = false;
                ShowImageVersionOverlay(false);
                BpImageVersionImg.Source = null;
                return;
            }
            // 用户关掉了界面，且没在生成/结果阶段（只剩一个遗留的完成/取消状态，不用再自动弹出）=不要重开；
            // 生成中（IsGeneratingImageVersion）不受此限：进度必须可见，否则用户根本不知道任务还在跑。
            if (_imageVersionOverlayClosed && !_bp.IsGeneratingImageVersion) return;
            ShowImageVersionOverlay(true);

            // All result elements are collapsed first; the branches below then show exactly one of
            // loading, error or image.
            BpImgVersionLoading.Visibility = _bp.IsGeneratingImageVersion ? Visibility.Visible : Visibility.Collapsed;
            BpImageVersionImg.Visibility = Visibility.Collapsed;
            BpImgVersionError.Visibility = Visibility.Collapsed;
            BtnSaveImageVersion.Visibility = Visibility.Collapsed;
            BtnCopyImageVersion.Visibility = Visibility.Collapsed;

            // During generation the old bitmap is dropped, so the next result is loaded fresh when
            // HasImageVersion arrives.
            if (_bp.IsGeneratingImageVersion) { BpImageVersionImg.Source = null; return; }

            if (_bp.ImageVersionErrorMessage != null)
            {
                BpImgVersionError.Text = _bp.ImageVersionErrorMessage;
                BpImgVersionError.Visibility = Visibility.Visible;
            }
            else if (_bp.HasImageVersion)
            {
                // The bitmap is loaded only once per result; UpdateImageVersionOverlay clears
                // Source when things go idle or a new run starts, so the next result gets loaded again.
                if (BpImageVersionImg.Source == null) LoadImageVersionBitmap();
                if (BpImageVersionImg.Source != null)
                {
                    BpImageVersionImg.Visibility = Visibility.Visible;
                    BtnSaveImageVersion.Visibility = Visibility.Visible;
                    BtnCopyImageVersion.Visibility = Visibility.Visible;
                }
                else
                {
                    // Reached when neither bytes nor URL produced a bitmap, including when
                    // decoding threw in LoadImageVersionBitmap.
                    BpImgVersionError.Text = "图片加载失败";
                    BpImgVersionError.Visibility = Visibility.Visible;
                }
            }
        }

        private void ShowImageVersionOverlay(bool show)
        {
            // The WebView2 WPF control is drawn in its own window above WPF content, so it is
            // hidden both under the overlay and in grid mode. Otherwise it would cover them.
            BpImageVersionOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // 覆盖层显示时隐藏 WebView…
            BpWebView.Visibility = show || _gridMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Local bytes win over the URL. Any exception leaves Source null, which
        /// UpdateImageVersionOverlay reports as a load failure.
        /// </summary>
        private void LoadImageVersionBitmap()
        {
            try
            {
                if (_bp.ImageVersionBytes != null)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(_bp.ImageVersionBytes);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    BpImageVersionImg.Source = bmp;
                }
                else if (_bp.ImageVersionOssUrl != null)
                {
                    // A URI source downloads in the background. Source is set at once, so the
                    // caller shows the image and buttons straight away, and DownloadFailed may
                    // later revert them.
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(_bp.ImageVersionOssUrl);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // 远程图片下载失败时显示错误提示
                    bmp.DownloadFailed += (_, _) =>
                    {
                        // Undoes what UpdateImageVersionOverlay showed for this bitmap and
                        // replaces it with a network error message.
                        BpImageVersionImg.Source = null;
                        BpImageVersionImg.Visibility = Visibility.Collapsed;
                        BpImgVersionError.Text = "图片加载失败，请检查网络后重试";
                        BpImgVersionError.Visibility = Visibility.Visible;
                        BtnSaveImageVersion.Visibility = Visibility.Collapsed;
                        BtnCopyImageVersion.Visibility = Visibility.Collapsed;
                    };
                    BpImageVersionImg.Source = bmp;
                }
            }
            catch(Exception ex)
            {
                Logger.Error($"[Blueprint] 加载图片版失败: {(ex.Message)}");
                BpImageVersionImg.Source = null;
            }
        }

        /// <summary>
        /// The call is not awaited; progress and the result come back as property changes handled
        /// in OnServiceChanged. The closed flag is cleared first so the new run is visible.
        /// </summary>
        private void BtnGenerateImageVersion_Click(object sender, RoutedEventArgs e)
        {
            _imageVersionOverlayClosed = false;
            _bp.GenerateImageVersionAsync();
        }

        private void BtnCloseImageVersion_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the overlay. The flag stops later non-generating updates from reopening
            // it, but does not cancel a run.
            _imageVersionOverlayClosed = true;
            ShowImageVersionOverlay(false);
        }

        private async void BtnSaveImageVersion_Click(object sender, RoutedEventArgs e)
        {
            // Uses the bytes in memory when present; otherwise downloads from the URL with a 60
            // second timeout. A failed download is reported and nothing is saved.
            byte[]? bytes = _bp.ImageVersionBytes;
            if (bytes == null && _bp.ImageVersionOssUrl != null)
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                    bytes = await http.GetByteArrayAsync(_bp.ImageVersionOssUrl);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("下载图片失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Neither bytes nor URL: nothing to save.
            if (bytes == null) return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存图片版",
                Filter = "PNG 图片|*.png|JPEG 图片|*.jpg",
                FileName = "blueprint_image.png"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The bytes are written exactly as received, whichever filter is chosen.
                await File.WriteAllBytesAsync(dlg.FileName, bytes);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCopyImageVersion_Click(object sender, RoutedEventArgs e)
        {
            // Copies the displayed bitmap, so nothing is copied while the image is missing or
            // still failing to load.
            if (BpImageVersionImg.Source is BitmapSource source)
                ClipboardHelper.TrySetImage(source);
        }

        private void AnimateInputBorder(SolidColorBrush brush, Color to)
        {
            // Each call replaces any running colour animation on the brush. A quick enter then
            // leave therefore eases from the current colour over 180 ms.
            var anim = new ColorAnimation(to, new Duration(TimeSpan.FromMilliseconds(180)))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        private void BpInputCard_MouseEnter(object sender, MouseEventArgs e)
            => AnimateInputBorder(BpInputBorderBrush, InputBorderHover);

        private void BpInputCard_MouseLeave(object sender, MouseEventArgs e)
            => AnimateInputBorder(BpInputBorderBrush, InputBorderRest);

        private void BpInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter发送
            if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;
                SendBpMessage();
                return;
            }
            // 粘贴图片：剪贴板有图则粘图
            if (e.Key == Key.V && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                // Ctrl+V is intercepted only when the clipboard holds an image; text pastes go
                // through normally.
                if (Clipboard.ContainsImage())
                {
                    e.Handled = true;
                    var bmp = Clipboard.GetImage();
                    if (bmp != null)
                    {
                        // The clipboard bitmap is re-encoded as PNG, and the bytes and a fixed
                        // name become the selected image. OnServiceChanged watches these
                        // properties to refresh the preview.
                        using var ms = new MemoryStream();
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                        enc.Save(ms);
                        _bp.SelectedImageBytes = ms.ToArray();
                        _bp.SelectedImageName = "粘贴的图片";
                    }
                }
            }
        }

        private void BpInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While generating, the button is a stop button and must stay enabled, so typing does
            // not touch it.
            if (!_bp.IsGenerating) BpSendBtn.IsEnabled = !string.IsNullOrWhiteSpace(BpInputBox.Text) || _bp.HasSelectedImage;
        }

        private void BpSend_Click(object sender, RoutedEventArgs e)
        {
            // The same button stops a running generation instead of sending.
            if (_bp.IsGenerating) { _bp.Cancel(); return; }
            SendBpMessage();
        }

        // 示例按钮：把 Tag 里的示例文本填入输入框
        private void BpExampleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag do nothing.
            string? example = (sender as Button)?.Tag as string;
            if (example != null)
            {
                BpInputBox.Text = example;
                BpInputBox.Focus();
            }
        }

        private void SendBpMessage()
        {
            // Sending needs trimmed text or an attached image. An image alone is sent with a fixed
            // placeholder text.
            string text = BpInputBox.Text.Trim();
            if (string.IsNullOrEmpty(text) && !_bp.HasSelectedImage) return;
            // This check matters for the Enter key path, which does not go through the button's
            // enabled state.
            if (_bp.IsGenerating) return; // 生成中禁止发送，避免与生成中的蓝图对话冲突
            BpInputBox.Clear();
            _bp.SendMessage(string.IsNullOrEmpty(text) ? "(图片)" : text);
        }

        private void BpImageAttach_Click(object sender, RoutedEventArgs e)
        {
            // File filter for common image types. Read errors are ignored and leave the previous
            // selection in place.
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择图片", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var bytes = File.ReadAllBytes(dlg.FileName);
                _bp.SelectedImageBytes = bytes;
                _bp.SelectedImageName = Path.GetFileName(dlg.FileName);
            }
            catch { }
        }

        private void BpImageClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the bytes is what hides the preview; the name is reset to empty.
            _bp.SelectedImageBytes = null;
            _bp.SelectedImageName = "";
        }

        /// <summary>
        /// Always asks for confirmation. BtnNewSession_Click asks only when messages exist, and it
        /// also notifies OnSessionsChanged.
        /// </summary>
        public void NewChat()
        {
            if (!ConfirmDialog.Show(Window.GetWindow(this), "新建对话", "当前对话将被清空，确定新建吗？", "确定", destructive: false)) return;
            _bp.Reset();
            // The view models are cleared directly instead of waiting for the queued
            // collection-change sync.
            _msgVms.Clear();
            BpEmptyGuide.Visibility = Visibility.Visible;
            ApplyPages();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            NewChat();
        }

        private void BtnConfirmGen_Click(object sender, RoutedEventArgs e)
        {
            // Hidden at once to stop double clicks; UpdateUI shows it again when the phase and
            // messages call for it.
            _bp.ConfirmAndGenerate();
            BtnConfirmGen.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Every collection change queues a full SyncMessages on the dispatcher.
        /// </summary>
        private void OnBpMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => Dispatcher.InvokeAsync(SyncMessages);

        private void OnThemeChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsDarkMode matters here. The hover colour is read fresh on each MouseEnter, so
            // only the resting colour needs pushing.
            if (e.PropertyName != nameof(ThemeManager.IsDarkMode)) return;
            _ = Dispatcher.InvokeAsync(() => BpInputBorderBrush.Color = InputBorderRest);
        }

        // ── 卡片墙：缩略图离屏渲染 → 网格（与聊天平行）──

        private void BuildCards()
        {
            // Cards are always rebuilt from scratch, one per page.
            _cards.Clear();
            BpCardList.Items.Clear();
            int count = _bp.HtmlPages.Count;
            for (int i = 0; i < count; i++)
            {
                // Per-iteration copy so each click handler opens its own page, not the loop's
                // final value.
                int idx = i;
                var thumb = new System.Windows.Controls.Image
                {
                    Stretch = Stretch.UniformToFill,
                    Visibility = Visibility.Collapsed
                };
                var label = new TextBlock
                {
                    Text = $"第 {i + 1} 页",
                    FontSize = 11,
                    FontFamily = App.UiFontFamily,
                    Foreground = (Brush)FindResource("TextTertiaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The label is added first and the thumbnail on top of it. The thumbnail stays
                // collapsed until a PNG arrives, so the page label shows as a placeholder.
                var content = new Grid();
                content.Children.Add(label);
                content.Children.Add(thumb);

                var card = new System.Windows.Controls.Button
                {
                    Style = (Style)FindResource("BpPageCardStyle"),
                    Tag = $"第 {i + 1} / {count} 页",
                    Content = content
                };
                // 高度随宽度保持卡片比例
                card.SizeChanged += (s, args) =>
                {
                    // Only width changes matter, to avoid reacting to its own height updates. For
                    // example, a width of 320 gives a height of 180.
                    if (args.WidthChanged && args.NewSize.Width > 0)
                        ((System.Windows.Controls.Button)s).Height = args.NewSize.Width * CardAspect;
                };
                // Clicking a card opens the single-page viewer at that page.
                card.Click += (_, _) => EnterViewer(idx);

                _cards.Add(card);
                BpCardList.Items.Add(card);
                // Applies shots that are already rendered, for example when ApplyPages reused
                // them.
                if (i < _shots.Count) SetCardThumb(i, _shots[i]);
            }
        }

        private void SetCardThumb(int index, byte[]? png)
        {
            // Ignores out-of-range indexes, pages not rendered yet, and cards whose content is not
            // the Grid built above.
            if (index < 0 || index >= _cards.Count) return;
            if (png == null) return;
            if (_cards[index].Content is not Grid grid) return;
            var thumb = grid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
            if (thumb == null) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(png);
                // Decodes at 640 px wide to keep thumbnail memory small. Height follows the
                // image's aspect because only the width is set.
                bmp.DecodePixelWidth = 640;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                thumb.Source = bmp;
                thumb.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[Blueprint] 第 {index + 1} 页缩略图解码失败: {ex.Message}");
            }
        }

        private void ShowGrid()
        {
            // Hides the WebView and the viewer controls; cards are shown in their place.
            _gridMode = true;
            BpCardScroll.Visibility = Visibility.Visible;
            BpWebView.Visibility = Visibility.Collapsed;
            BtnBackToGrid.Visibility = Visibility.Collapsed;
            BpPageNav.Visibility = Visibility.Collapsed;
        }

        private void EnterViewer(int index)
        {
            var pages = _bp.HtmlPages;
            if (pages.Count == 0) return;
            _gridMode = false;
            // Clamps the requested index; with 5 pages, 7 becomes 4 and -1 becomes 0.
            _currentPageIndex = Math.Clamp(index, 0, pages.Count - 1);
            BpCardScroll.Visibility = Visibility.Collapsed;
            BpWebView.Visibility = Visibility.Visible;
            // Back-to-grid and page navigation only make sense with more than one page.
            bool multiPage = pages.Count > 1;
            BtnBackToGrid.Visibility = multiPage ? Visibility.Visible : Visibility.Collapsed;
            BpPageNav.Visibility = multiPage ? Visibility.Visible : Visibility.Collapsed;
            ShowCurrentPage();
        }

        private void BtnBackToGrid_Click(object sender, RoutedEventArgs e)
        {
            ShowGrid();
        }

        private void ShowCurrentPage()
        {
            var pages = _bp.HtmlPages;
            if (pages.Count == 0) return;
            // Clamps again because the prev/next handlers change the index before calling here.
            _currentPageIndex = Math.Clamp(_currentPageIndex, 0, pages.Count - 1);
            try
            {
                // One file per session and page, for example bp_preview_<session id without
                // dashes>_p2.html. Loading the page from a file avoids the size limit of
                // NavigateToString.
                string tmp = Path.Combine(Path.GetTempPath(), $"bp_preview_{_bp.CurrentSessionId:N}_p{_currentPageIndex}.html");
                // The previous preview file is deleted only when the name changes; the same page
                // is simply overwritten.
                if (_currentBpTmpFile != null && _currentBpTmpFile != tmp && File.Exists(_currentBpTmpFile))
                {
                    try { File.Delete(_currentBpTmpFile); } catch { }
                }
                File.WriteAllText(tmp, pages[_currentPageIndex], System.Text.Encoding.UTF8);
                _currentBpTmpFile = tmp;
                BpWebView.Source = new Uri(tmp);
            }
            catch
            {
                // 临时文件写不了时退回 NavigateToString（有大小上限）
                if (pages[_currentPageIndex].Length < 1000000)
                    BpWebView.NavigateToString(pages[_currentPageIndex]);
                else
                    Logger.Warn("[Blueprint] HTML 过大且临时文件写入失败，跳过预览");
            }
            // For 3 pages at index 2 this shows "3 / 3" and disables Next.
            TbPageNum.Text = $"{_currentPageIndex + 1} / {pages.Count}";
            BtnPrevPage.IsEnabled = _currentPageIndex > 0;
            BtnNextPage.IsEnabled = _currentPageIndex < pages.Count - 1;
        }

        private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // Prev is disabled at index 0, and ShowCurrentPage clamps anyway.
            _currentPageIndex--;
            ShowCurrentPage();
        }

        private void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            // Next is disabled on the last page, and ShowCurrentPage clamps anyway.
            _currentPageIndex++;
            ShowCurrentPage();
        }

        private void CancelShots()
        {
            // Exceptions from Cancel are ignored. The task is not awaited: it keeps running until
            // it observes the token, and its callback then stops writing.
            try { _renderCts?.Cancel(); } catch { }
            _renderCts?.Dispose();
            _renderCts = null;
            _renderTask = null;
        }

        private void StartShots()
        {
            // Works on a snapshot, so later changes to HtmlPages do not affect this run;
            // ApplyPages starts a new one for them.
            var pages = _bp.HtmlPages.ToList();
            if (pages.Count == 0) return;
            var sid = _bp.CurrentSessionId;
            _shotsSession = sid;
            _renderCts = new System.Threading.CancellationTokenSource();
            var ct = _renderCts.Token;
            // Created once and reused. The fallback WebView and the PrepareFallback hook are
            // handed to it on every start.
            _renderer ??= new BlueprintPageRenderer(BpShotHost);
            _renderer.FallbackWebView = BpWebView;
            // Before the renderer borrows the visible WebView, grid mode switches to the viewer so
            // BpWebView is shown. WithExportAsync restores the view afterwards.
            _renderer.PrepareFallback = () =>
            {
                if (_gridMode) EnterViewer(_currentPageIndex);
            };
            _renderTask = RunShotsAsync(pages, sid, ct);
        }

        private async Task RunShotsAsync(List<string> pages, Guid sid, System.Threading.CancellationToken ct)
        {
            try
            {
                // The callback runs once per rendered page. It is ignored after cancellation, and
                // the index check guards against a rebuilt _shots list.
                await _renderer!.RenderAllAsync(pages, sid, (i, png) =>
                {
                    if (ct.IsCancellationRequested) return;
                    if (i < _shots.Count) _shots[i] = png;
                    SetCardThumb(i, png);
                }, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Error("[Blueprint] 缩略图渲染中断: " + ex.Message);
            }
        }

        /// <summary>等待全部页截图完成；有缺页时提示并返回 null</summary>
        private async Task<List<byte[]>?> EnsureShotsAsync()
        {
            // Starts a render when none exists, such as after a failed export cleared _renderTask.
            // Then it waits for the whole run.
            if (_renderTask == null) StartShots();
            if (_renderTask != null) await _renderTask;

            var missing = new List<int>();
            for (int i = 0; i < _shots.Count; i++)
            {
                if (_shots[i] == null) missing.Add(i + 1);
            }

            // Any gap aborts the export. For example, 4 pages with pages 2 and 4 missing gives a
            // message listing "2、4"; zero pages gives the nothing-to-export message.
            if (_shots.Count == 0 || missing.Count > 0)
            {
                string missingText = missing.Count == 0 ? "" : "（第 " + string.Join("、", missing) + " 页）";
                ShowExportMsg(_shots.Count == 0 ? "✕ 没有可导出的页" : $"✕ 有 {missing.Count} 页没能渲出来{missingText}，已取消导出");
                Logger.Error($"[Blueprint] 导出取消：{_shots.Count} 页里缺 {missing.Count} 页 {missingText}");
                // Cleared so the next export starts a fresh render instead of awaiting the
                // finished one again.
                _renderTask = null;
                return null;
            }
            // Every entry was checked non-null above.
            return _shots.Select(s => s!).ToList();
        }

        private async Task WithExportAsync(Func<Task> body)
        {
            // A second export while one runs is dropped; the buttons are disabled as well.
            if (_exporting) return;
            _exporting = true;
            BtnExportPng.IsEnabled = false;
            BtnExportPdf.IsEnabled = false;
            // Captured before the body runs, since PrepareFallback may switch a grid view to the
            // viewer during rendering.
            bool wasGrid = _gridMode;
            try
            {
                await body();
            }
            catch (Exception ex)
            {
                // Errors from the body end up in the log and the status message instead of
                // propagating from the async void click handler.
                Logger.Error("[Blueprint] 导出失败: " + ex.Message);
                ShowExportMsg("✕ 导出失败：" + ex.Message);
            }
            finally
            {
                _exporting = false;
                BtnExportPng.IsEnabled = true;
                BtnExportPdf.IsEnabled = true;
                // 渲染借用了可见 WebView 时，恢复原来的视图
                if (_renderer?.UsedFallback ?? false)
                {
                    if (wasGrid) ShowGrid();
                    else ShowCurrentPage();
                }
            }
        }

        private async void BtnExportPng_Click(object sender, RoutedEventArgs e)
        {
            // No pages: nothing to export, and no status message is shown.
            if (_bp.HtmlPages.Count == 0) return;
            await WithExportAsync(async () =>
            {
                ShowExportMsg("⏳ 正在截图…", true);
                var shots = await EnsureShotsAsync();
                if (shots == null) return;

                // A single page goes through a save dialog. Several pages go to a new folder in
                // the downloads directory without a dialog.
                if (shots.Count == 1)
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "导出蓝图图片",
                        Filter = "PNG 图片|*.png",
                        FileName = "blueprint.png"
                    };
                    if (dlg.ShowDialog() != true)
                    {
                        // Cancelling the dialog clears the sticky progress message.
                        ShowExportMsg("");
                        return;
                    }
                    await File.WriteAllBytesAsync(dlg.FileName, shots[0]);
                    Reveal(dlg.FileName);
                    ShowExportMsg("✓ 已保存");
                    return;
                }

                // The folder is named by Unix seconds, for example Blueprint_1700000000.
                string dir = Path.Combine(DownloadsDir(), $"Blueprint_{DateTimeOffset.Now.ToUnixTimeSeconds()}");
                Directory.CreateDirectory(dir);
                for (int i = 0; i < shots.Count; i++)
                    await File.WriteAllBytesAsync(Path.Combine(dir, $"page_{i + 1:D2}.png"), shots[i]);
                Reveal(dir);
                ShowExportMsg($"✓ {shots.Count} 张已保存");
            });
        }

        private async void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_bp.HtmlPages.Count == 0) return;
            await WithExportAsync(async () =>
            {
                ShowExportMsg("⏳ 正在导出 PDF…", true);
                var shots = await EnsureShotsAsync();
                if (shots == null) return;

                string path = Path.Combine(DownloadsDir(), $"Blueprint_{DateTimeOffset.Now.ToUnixTimeSeconds()}.pdf");
                // The PDF is written on the thread pool so the UI stays responsive; the shots list
                // is not touched again during the write.
                await Task.Run(() => ImagePdfWriter.Write(shots, path));
                Reveal(path);
                ShowExportMsg("✓ PDF 已保存到下载文件夹");
            });
        }

        private static string DownloadsDir()
        {
            // Uses the Downloads folder under the user profile when it exists, otherwise
            // Documents.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) return downloads;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>在资源管理器中定位导出结果</summary>
        private static void Reveal(string path)
        {
            try
            {
                // /select makes Explorer open the parent folder with the item selected. Failures
                // are only logged.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Warn("[Blueprint] 打开资源管理器失败: " + ex.Message);
            }
        }

        /// <summary>导出状态提示；非 sticky 的提示 3 秒后自动清除</summary>
        private void ShowExportMsg(string msg, bool sticky = false)
        {
            // Stops any pending clear, so a new message gets its full 3 seconds. Sticky and empty
            // messages stay until replaced.
            _exportMsgTimer?.Stop();
            BpExportMsg.Text = msg;
            if (sticky || string.IsNullOrEmpty(msg)) return;
            _exportMsgTimer ??= new System.Windows.Threading.DispatcherTimer();
            _exportMsgTimer.Interval = TimeSpan.FromSeconds(3);
            // Removing before adding keeps exactly one Tick handler on the reused timer.
            _exportMsgTimer.Tick -= OnExportMsgTick;
            _exportMsgTimer.Tick += OnExportMsgTick;
            _exportMsgTimer.Start();
        }

        private void OnExportMsgTick(object? sender, EventArgs e)
        {
            // One-shot: the timer stops on its first tick.
            _exportMsgTimer?.Stop();
            BpExportMsg.Text = "";
        }

        /// <summary>蓝图会话变化时通知刷新历史列表</summary>
        private void OnBpSessionUpdated(object? sender, EventArgs e)
        {
            // SessionUpdated may come off the UI thread, so the host callback is queued to the
            // dispatcher.
            _ = Dispatcher.InvokeAsync(() => OnSessionsChanged?.Invoke());
        }

        /// <summary>新建会话：清空当前对话</summary>
        private void BtnNewSession_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when there is something to lose.
            if (_bp.Messages.Count > 0 && !ConfirmDialog.Show(Window.GetWindow(this), "新建对话", "当前对话将被清空，确定新建吗？", "确定", destructive: false)) return;
            _bp.Reset();
            _msgVms.Clear();
            BpEmptyGuide.Visibility = Visibility.Visible;
            ApplyPages();
            // Unlike NewChat, this also asks the host to refresh history.
            OnSessionsChanged?.Invoke();
        }

        /// <summary>获取历史会话列表（填充历史抽屉）</summary>
        public List<BlueprintSessionSummary> GetSessions()
        {
            // Reloaded from the store on every call, then cached.
            _sessions = _bp.GetStore().LoadAll();
            return _sessions;
        }

        /// <summary>当前会话 ID（抽屉高亮用）</summary>
        public Guid CurrentSessionId => _bp.CurrentSessionId;

        /// <summary>蓝图端专属的会话行（与聊天隔离）</summary>
        public UIElement BuildSessionRow(BlueprintSessionSummary session)
        {
            // The current session gets an accent bar, accent title, bold weight and a tinted
            // background.
            var isCurrent = session.Id == _bp.CurrentSessionId;

            // 左侧选中标记
            var bar = new System.Windows.Shapes.Rectangle { Fill = isCurrent ? (Brush)FindResource("AccentBrush") : Brushes.Transparent };

            // 内容区
            var content = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
            var titleColor = isCurrent ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TextPrimaryBrush");
            content.Children.Add(new TextBlock
            {
                Text = session.Title,
                FontSize = 12, FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                FontFamily = App.UiFontFamily,
                Foreground = titleColor,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // For example, a session updated today at 14:05 with 6 pages shows "14:05  ·  6 页";
            // the page count is left out when it is 0.
            var dateText = FormatDate(session.UpdatedAt);
            var subtitle = session.PageCount > 0 ? $"{dateText}  ·  {session.PageCount} 页" : dateText;
            content.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 10, FontFamily = App.UiFontFamily,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
                Margin = new Thickness(0, 2, 0, 0)
            });

            var grid = new Grid();
            // The 3 px first column holds the selection bar; the content fills the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(bar, 0);
            grid.Children.Add(bar);
            Grid.SetColumn(content, 1);
            grid.Children.Add(content);

            // 完整标题用 ToolTip 显示
            var row = new Border
            {
                Background = isCurrent
                    ? new SolidColorBrush(Color.FromArgb(20, 0x66, 0x7E, 0xEA))
                    : Brushes.Transparent,
                ToolTip = session.Title,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 1, 0, 0)
            };
            row.Child = grid;
            // SyncMessages only compares counts, so _msgVms is cleared first to re-wrap every
            // restored message. The new session id makes ApplyPages render thumbnails again.
            row.MouseLeftButtonDown += (_, _) =>
            {
                _bp.RestoreSession(session);
                _msgVms.Clear();
                SyncMessages();
                OnSessionsChanged?.Invoke();
                ApplyPages();
            };
            // Hover colouring applies only to other rows, so it never overwrites the current row's
            // highlight.
            if (!isCurrent)
            {
                row.MouseEnter += (s, _) => ((Border)s).Background = Application.Current.Resources["SurfaceDimBrush"] as SolidColorBrush;
                row.MouseLeave += (s, _) => ((Border)s).Background = Brushes.Transparent;
            }

            // 右键菜单
            var ctx = new ContextMenu();
            var del = new MenuItem { Header = "删除", Foreground = Brushes.Red };
            del.Click += (_, _) =>
            {
                // Deleting the current session resets the service first, then removes the session
                // from the store and asks the host to refresh.
                if (session.Id == _bp.CurrentSessionId) _bp.Reset();
                _bp.GetStore().Delete(session.Id);
                OnSessionsChanged?.Invoke();
            };
            ctx.Items.Add(del);
            row.ContextMenu = ctx;

            return row;
        }

        private static string FormatDate(DateTime dt)
        {
            // Today shows a clock time such as "09:30", yesterday a fixed word, and older dates
            // month and day without the year.
            var today = DateTime.Today;
            if (dt.Date == today) return dt.ToString("HH:mm");
            if (dt.Date == today.AddDays(-1)) return "昨天";
            return dt.ToString("M月d日");
        }
    }
}
