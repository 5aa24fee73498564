/*
 * Lists a folder's files as rows and uses a cached scan result when the scanner has one; otherwise
 * it scans on a worker thread and binds the result back on the UI thread. Every Load call bumps a
 * generation counter, so a scan that finishes after a newer Load is dropped. Clicking a row opens
 * the in-app preview and then notifies the host. A right-click records the row under the pointer,
 * and the context-menu actions (open, reveal, copy path) act on that row.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    // 工作空间文件列表行 VM
    public sealed class ProjectFileRowVm
    {
        /// <summary>
        /// The wrapped item; every other property reads from it, so a row is only as current as the
        /// item it was built from.
        /// </summary>
        public ProjectFileItem Item { get; }

        public ProjectFileRowVm(ProjectFileItem item) { Item = item; }

        public string Name => Item.Name;
        public string Subtitle => Item.Subtitle;
        public string SizeLabel => Item.SizeLabel;
        /// <summary>
        /// Abs is the path handed to the preview and to every context-menu action.
        /// </summary>
        public string Abs => Item.Abs;

        // 只亮已读的文件（有摘要），未读的文件不显示
        public string TrailingSizeLabel => string.IsNullOrWhiteSpace(Item.Summary) ? "" : Item.SizeLabel;

        // 未映射扩展沿用 FolderItemVm 的图标映射
        private FolderItemVm Icon => new(Item.Name, Item.Abs, false);

        // 扩展类型符号：扩展名就够映射；未映射扩展回落系统映射
        public string Glyph => Item.Ext switch
        {
            "xlsx" or "xlsm" or "xls" or "csv" or "tsv" => "\uE9D5",
            "docx" or "doc" or "rtf" => "\uE8A5",
            "pptx" or "ppt" => "\uE7C5",
            "zip" or "rar" or "tar" or "7z" or "gz" => "\uE7B8",
            "mov" or "mp4" or "avi" or "mkv" => "\uE714",
            "flac" or "mp3" or "wav" or "aac" or "m4a" => "\uE8D6",
            "txt" or "md" or "markdown" => "\uE8A5",
            _ => Icon.IconGlyph,
        };

        // 著色：Office 各产品标志色，其余各有一色；未映射扩展回落文件夹著色
        public System.Windows.Media.Brush GlyphBrush => Item.Ext switch
        {
            "xlsx" or "xlsm" or "xls" or "csv" or "tsv" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x21, 0xA3, 0x66)),
            "docx" or "doc" or "rtf" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x18, 0x5A, 0xBD)),
            "pptx" or "ppt" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x32, 0x0A)),
            "zip" or "rar" or "tar" or "7z" or "gz" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8D, 0x6E, 0x63)),
            "mov" or "mp4" or "avi" or "mkv" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE9, 0x1E, 0x63)),
            "flac" or "mp3" or "wav" or "aac" or "m4a" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x89, 0x7B)),
            "txt" or "md" or "markdown" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5A, 0x64, 0x74)),
            _ => Icon.IconBrush,
        };
    }

    // 「近期文件」列表视图：工作空间文件（有缓存直接用，否则后台扫描，结果回来再换上）。
    // 点行=应用内预览；右键菜单可用系统程序打开。
    public partial class ProjectFilesPanel
    {
        private readonly AppState _appState;
        /// <summary>
        /// Incremented on every Load path, so a pending scan continuation can tell whether it is
        /// still the latest request.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Kept so a cached hit that is the very object already bound does not rebuild the rows.
        /// </summary>
        private ProjectFilesScanner.ScanResult _boundResult;
        /// <summary>
        /// Set by the right-button preview handler and read by WithSelected; it stays null when the
        /// click was not on a row, so menu actions then do nothing.
        /// </summary>
        private ProjectFileRowVm _contextRow;

        public ProjectFilesPanel(AppState appState)
        {
            // Must run before BuildContextMenu, which assigns the menu to FileList.
            InitializeComponent();
            _appState = appState;
            BuildContextMenu();
        }

        /// <summary>
        /// Raised after a row opens its preview, deferred to ContextIdle priority.
        /// </summary>
        public Action OnSelected { get; set; }  // 点文件后通知宿主

        private string _folder = string.Empty;

        /// <summary>
        /// force skips the cache lookup and is also passed to the scanner.
        /// </summary>
        public void Load(string folder, bool force = false)
        {
            folder ??= string.Empty;
            _folder = folder;
            if (string.IsNullOrEmpty(folder))
            {
                // Bumping the counter here discards any scan still running for the previous
                // folder.
                ++_generation;
                _boundResult = null;
                FileList.ItemsSource = null;
                SetStates(loading: false, empty: true);
                return;
            }
            if (!force && ProjectFilesScanner.TryGetCached(folder, out var cached))
            {
                ++_generation;
                // Only refresh the visibility states when this cached object is already bound.
                if (!ReferenceEquals(_boundResult, cached)) ApplyResult(cached);
                else SetStates(loading: false, empty: !cached.Items.Any());
                return;
            }
            SetStates(loading: true, empty: false);
            // Example: Load(A) captures gen 3, then Load(B) bumps the counter to 4 before A
            // finishes, so A's continuation sees 3 ≠ 4 and returns without touching the list.
            var gen = ++_generation;
            // The continuation runs on the synchronization context captured here, so Load must be
            // called from the UI thread for the control updates below to be valid.
            Task.Run(() => ProjectFilesScanner.Load(folder, force))
                .ContinueWith(t =>
                {
                    if (gen != _generation) return;
                    // A faulted task would throw on t.Result, so the panel shows the empty state
                    // and an error bubble instead.
                    if (t.IsFaulted)
                    {
                        SetStates(loading: false, empty: true);
                        _appState.ShowBubble("项目文件加载失败", BubbleType.Error, 3000);
                        return;
                    }
                    ApplyResult(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ApplyResult(ProjectFilesScanner.ScanResult result)
        {
            _boundResult = result;
            // A fresh list is built on each apply, so rebinding always replaces all rows.
            var rows = result.Items.Select(i => new ProjectFileRowVm(i)).ToList();
            FileList.ItemsSource = rows;
            CountText.Text = result.Total.ToString();
            // 0 个不显示数量
            CountChip.Visibility = result.Total > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Counts the same "has summary" rows that show a trailing size label.
            var known = result.Items.Count(i => !string.IsNullOrWhiteSpace(i.Summary));
            KnownText.Text = known > 0 ? $"已读懂 {known}" : string.Empty;
            // For example, with Total at 800 and Truncated set, the note shows MaxFiles and 800.
            TruncatedText.Text = result.Truncated
                ? $"文件较多，只列出最近修改的 {ProjectFilesScanner.MaxFiles} 个（共 {result.Total} 个）"
                : string.Empty;
            TruncatedText.Visibility = result.Truncated ? Visibility.Visible : Visibility.Collapsed;
            SetStates(loading: false, empty: rows.Count == 0);
        }

        private void SetStates(bool loading, bool empty)
        {
            LoadingText.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // Loading wins: while it is true, neither the empty text nor the list is visible.
            EmptyText.Visibility = !loading && empty ? Visibility.Visible : Visibility.Collapsed;
            FileList.Visibility = !loading && !empty ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FileList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (FileList.SelectedItem is not ProjectFileRowVm row) return;
            _appState.OpenFilePreview(row.Abs);
            // Clearing the selection raises SelectionChanged again with a null item, which the
            // pattern check above ignores.
            FileList.SelectedItem = null; // 清空选中态，让同一行再点照常触发
            // Deferred so the host is notified after the current selection handling has finished.
            Dispatcher.InvokeAsync(() => OnSelected?.Invoke(), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Forces a rescan of the folder that is currently loaded.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Load(_folder, force: true);

        // 右键菜单
        private void BuildContextMenu()
        {
            var menu = new System.Windows.Controls.ContextMenu();
            var open = new System.Windows.Controls.MenuItem { Header = "用系统程序打开" };
            // UseShellExecute makes the OS open the path with its associated program.
            open.Click += (_, _) => WithSelected(p => Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }));
            var reveal = new System.Windows.Controls.MenuItem { Header = "在资源管理器中显示" };
            // Explorer's /select switch with the quoted path opens the containing folder and
            // highlights the file.
            reveal.Click += (_, _) => WithSelected(p => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{p}\"") { UseShellExecute = true }));
            var copy = new System.Windows.Controls.MenuItem { Header = "复制文件路径" };
            copy.Click += (_, _) => WithSelected(p =>
            {
                // TrySetText reports failure through the error text rather than by throwing.
                if (ClipboardHelper.TrySetText(p, out var error))
                    _appState.ShowBubble("路径已复制", BubbleType.Success, 3000);
                else
                    _appState.ShowBubble("复制失败：" + error, BubbleType.Error, 3000);
            });
            menu.Items.Add(open);
            menu.Items.Add(reveal);
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(copy);
            FileList.ContextMenu = menu;
        }

        /// <summary>
        /// The preview event fires before the menu opens, so the row is known when a menu item is
        /// clicked.
        /// </summary>
        private void FileList_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _contextRow = null;
            // Walks up the visual tree from the hit element to the enclosing ListBoxItem, if there
            // is one.
            DependencyObject dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not System.Windows.Controls.ListBoxItem)
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            if (dep is System.Windows.Controls.ListBoxItem lbi)
                _contextRow = lbi.DataContext as ProjectFileRowVm;
        }

        /// <summary>
        /// Any exception from the action, such as a failed process start, is shown as an error
        /// bubble instead of propagating.
        /// </summary>
        private void WithSelected(Action<string> action)
        {
            var row = _contextRow;
            if (row == null) return;
            try { action(row.Abs); }
            catch (Exception ex) { _appState.ShowBubble("操作失败：" + ex.Message, BubbleType.Error, 3000); }
        }
    }
}
