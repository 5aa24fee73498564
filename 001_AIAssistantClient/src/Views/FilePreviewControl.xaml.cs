/*
 * Shows one workspace file in a WPF panel, either as an embedded Office editor or as a read-only
 * preview picked by file kind. Opening runs PrepareForOpen and then Load. PrepareForOpen resets
 * the per-file state; Load either sets up the Office editor or calls StartLoad, whose UI-thread
 * continuation stores the read result and hands it to ApplyContent to choose the source, web,
 * image or state view. Each async step captures _generation and drops its result if the number has
 * moved, so late reads, renders and decodes never overwrite a newer file. The Office editor can be
 * borrowed through AdoptOffice or moved into a separate window by BtnZoom_Click, and it must go
 * back or be disposed before ReleaseAfterClose frees the views.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace AIAssistantClient.Views
{
    public partial class FilePreviewControl : UserControl
    {
        #region 状态

        /// <summary>
        /// Shared state that holds the source/rendered mode and the visible path. The control
        /// listens to it only while it is loaded.
        /// </summary>
        private readonly AppState _appState;
        /// <summary>
        /// Base address passed to every Office editor that Load creates.
        /// </summary>
        private readonly string? _officeHostBaseUrl;
        /// <summary>
        /// Office editor currently shown in WebHost. While it is non-null, PrepareForOpen and Load
        /// take the Office switching paths and ReloadIfChanged does nothing.
        /// </summary>
        private OfficeFileEditorControl? _office;
        /// <summary>
        /// Set by AdoptOffice when the editor belongs elsewhere. While it is non-null,
        /// PrepareOfficeCloseAsync approves closing without asking the editor, and
        /// ReleaseAfterClose returns the editor instead of disposing it.
        /// </summary>
        private Action? _returnBorrowedOffice;
        /// <summary>
        /// Stops SwitchOfficeAsync from running twice at once. It also makes Load ignore calls
        /// while the old editor is still deciding whether it may close.
        /// </summary>
        private bool _officeSwitching;
        /// <summary>
        /// Separate window that holds _office after BtnZoom_Click. Its returnToTab callback sets it
        /// back to null.
        /// </summary>
        private FilePreviewWindow? _officeWindow;

        private string _path = string.Empty;
        private FilePreviewKind _kind = FilePreviewKind.Unsupported;
        private string _text = string.Empty;
        private long _size;
        /// <summary>
        /// True when the read returned only the beginning of the file. A truncated file is always
        /// shown as plain text and gets the notice bar with the open-full button.
        /// </summary>
        private bool _truncated;
        /// <summary>
        /// Set by ApplyContent when the text is complete but too long for Markdown layout, so it is
        /// shown unformatted.
        /// </summary>
        private bool _renderSkipped;
        /// <summary>
        /// Last-write time from the last successful read. ReloadIfChanged compares the disk's time
        /// against it; null counts as changed.
        /// </summary>
        private DateTime? _loadedMtime;
        /// <summary>
        /// Counter that advances on every new open, every load start and every release. Async
        /// continuations compare their captured copy with it and quit on a mismatch.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Becomes true after a successful read or once an Office editor is set up. Together with
        /// _isLoading it stops a second read of the same path.
        /// </summary>
        private bool _hasLoadedContent;
        private bool _isLoading;
        /// <summary>
        /// Set by ReleaseAfterClose. A later Load of the same path sees it and rebuilds the views
        /// from the kept _text without reading the disk again.
        /// </summary>
        private bool _visualsReleased;
        private CancellationTokenSource? _loadCts;
        /// <summary>
        /// Cache of the last Markdown HTML, stored with the exact text and dark-mode flag it was
        /// built from. ShowMarkdown reuses it only when both still match, for example when toggling
        /// the mode back.
        /// </summary>
        private string? _markdownHtml;
        private string? _markdownHtmlText;
        private bool? _markdownHtmlDarkMode;
        /// <summary>
        /// Whether the one-time WebView2 settings were applied to _web. It is reset together with
        /// _web on release.
        /// </summary>
        private bool _webConfigured;
        /// <summary>
        /// One WebView2 created on demand and shared by the HTML, PDF and Markdown views.
        /// </summary>
        private WebView2CompositionControl? _web;

        internal OfficeFileEditorControl? OfficeEditor => _office;
        internal string CurrentFilePath => _path;
        internal string? OfficeConversationId { get; set; }
        internal string? OfficeTabId { get; set; }
        internal Action? OfficeActivateRequested { get; set; }

        /// <summary>
        /// Load copies OfficeActivateRequested into the editor only at construction, so a later
        /// change has to be pushed in here.
        /// </summary>
        internal void UpdateOfficeActivation()
        {
            if (_office != null)
                _office.ActivateHost = OfficeActivateRequested;
        }
        internal Action<string, string>? OfficeIdentityChanged { get; set; }
        /// <summary>
        /// Closing may release the control only when the editor is borrowed, absent or already
        /// closed. An open editor owned here blocks ReleaseAfterClose.
        /// </summary>
        internal bool OfficeCanRelease =>
            _returnBorrowedOffice != null || _office == null || _office.IsClosed;

        internal async Task<bool> PrepareOfficeCloseAsync()
        {
            // A borrowed editor is its owner's business, so this control never asks it to confirm
            // closing.
            if (_returnBorrowedOffice != null) return true;
            return _office == null || await _office.PrepareCloseAsync();
        }

        /// <summary>
        /// Shows an editor owned elsewhere inside this panel. The editor's current TitleChanged and
        /// ActivateHost are saved first so the return action can restore them exactly.
        /// </summary>
        internal void AdoptOffice(OfficeFileEditorControl editor, Action returnToSource)
        {
            var oldTitle = editor.TitleChanged;
            var oldActivate = editor.ActivateHost;
            _office = editor;
            _path = editor.FilePath;
            _hasLoadedContent = true;
            HideAll();
            PreviewHeader.Visibility = PreviewHeaderDivider.Visibility = Visibility.Collapsed;
            WebHost.Content = editor;
            WebHost.Visibility = Visibility.Visible;
            // The wrapper still calls the original handler first, then updates _path and reports
            // the new identity, because the title can change together with the file path.
            editor.TitleChanged = title =>
            {
                oldTitle?.Invoke(title);
                _path = editor.FilePath;
                OfficeIdentityChanged?.Invoke(_path, title);
            };
            // The return action detaches the editor from WebHost and clears _office before calling
            // returnToSource, so the editor is never parented in two places. Only an editor that
            // is still open has its native host synchronized afterwards.
            _returnBorrowedOffice = () =>
            {
                WebHost.Content = null;
                _office = null;
                editor.TitleChanged = oldTitle;
                editor.ActivateHost = oldActivate;
                returnToSource();
                if (!editor.IsClosed) editor.SynchronizeNativeHost();
            };
        }

        /// <summary>
        /// Replaces the shown editor with a different path. If the current editor refuses to close,
        /// it stays in place and nothing is loaded.
        /// </summary>
        private async Task SwitchOfficeAsync(string path)
        {
            if (_officeSwitching) return;
            _officeSwitching = true;
            try
            {
                if (_office != null && !await _office.PrepareCloseAsync())
                {
                    // 开关滑出面板后页面仍复用旧 WebView2；不能把仍显示的
                    // 旧文档路径切回 AppState，否则会形成“开→开关失败→再设路径”循环。
                    if (!SidePanelFeature.IsEnabled) _appState.PreviewFilePath = _path;
                    return;
                }
                // _office must be null before PrepareForOpen. Otherwise PrepareForOpen would see
                // an editor on another path, call this method again, hit the guard, and load
                // nothing.
                _office?.Dispose();
                _office = null;
                PrepareForOpen(path);
                Load(path);
            }
            finally { _officeSwitching = false; }
        }

        public Action? OnCloseRequested { get; set; }

        /// <summary>面板卡片被隐藏时，由宿主临时提供当前卡片路径，避免 AppState
        /// 里的开关路径变化误把仍显示的文档当作旧结果刷新。</summary>
        public Func<string?>? VisiblePathOverride { get; set; }

        /// <summary>文件预览面板复用工作台 Toast，不额外弹出气泡窗口。</summary>
        public Action<string, int>? ShowToastRequested { get; set; }

        #endregion

        /// <summary>
        /// The Office host address is stored for every editor that Load creates later.
        /// </summary>
        public FilePreviewControl(AppState appState, string? officeHostBaseUrl = null)
        {
            InitializeComponent();
            _appState = appState;
            _officeHostBaseUrl = officeHostBaseUrl;

            Loaded += (_, _) =>
            {
                // Removing before adding keeps exactly one subscription even if Loaded fires more
                // than once; Unloaded removes it again.
                _appState.PropertyChanged -= OnAppStateChanged;
                _appState.PropertyChanged += OnAppStateChanged;
            };
            Unloaded += (_, _) => _appState.PropertyChanged -= OnAppStateChanged;
        }

        private void OnAppStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Re-renders only when the source/rendered mode changed and this control shows the
            // visible file, using the host's override if one is set. Paths are compared
            // case-insensitively, so "A.md" and "a.md" match.
            if (e.PropertyName == nameof(AppState.PreviewSourceMode) && _hasLoadedContent
                && string.Equals(_path, VisiblePathOverride != null ? VisiblePathOverride()
                    : _appState.PreviewVisiblePath, StringComparison.OrdinalIgnoreCase))
            {
                ApplyContent();
            }
        }

        /// <summary>路径变化就立刻登记 —— 读盘、排版都是 await 之后的事，
        /// 不能等它们结束才登记，否则快速回车两次会把磁盘读两遍。</summary>
        public void PrepareForOpen(string path)
        {
            // Registers the new path right away and clears everything from the previous file. A
            // later Load then sees either loaded content or an empty slot, and never stale data
            // for the new path.
            if (string.IsNullOrWhiteSpace(path)) return;
            // An editor showing a different file must agree to close first, so the switch runs
            // asynchronously and this call ends here.
            if (_office != null && !string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
            {
                // 底层页面常驻时存在这个同步入口；实际异步切换会先确认并同步未保存修改
                _ = SwitchOfficeAsync(path);
                return;
            }
            BtnOfficeChat.Visibility = Visibility.Collapsed;
            BtnOfficeReference.Visibility = BtnOfficeActions.Visibility = Visibility.Collapsed;

            // 已经停在这个文件上 —— 什么也不做。
            // 别在这里因为"模式变了/读过了"就回头重读，那会冲掉正在看的内容。
            if (string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)
                && (_hasLoadedContent || _isLoading))
                return;

            // Cancelling the old read and advancing the generation makes every pending
            // continuation for the previous file discard its result.
            _loadCts?.Cancel();
            _generation++;
            _path = path;
            // The preview kind comes from the path alone, before any bytes are read.
            _kind = FilePreviewContent.KindOf(path);
            _text = string.Empty;
            _size = 0;
            _truncated = false;
            _renderSkipped = false;
            _loadedMtime = null;
            _hasLoadedContent = false;
            _isLoading = false;
            _visualsReleased = false;
            _markdownHtml = null;
            _markdownHtmlText = null;
            _markdownHtmlDarkMode = null;

            FileNameText.Text = Path.GetFileName(path);
            MetaText.Text = "正在读取…";
            UpdateModeSwitch();
            // Copy is offered only for kinds that have plain text. The Office path turns it off
            // again.
            BtnCopy.IsEnabled = FilePreviewContent.HasPlainText(_kind);

            // The old rendered content is dropped and the loading state shows at once, so the
            // previous file never flashes under the new name.
            RenderedHost.Content = null;
            ShowState("\uE9F5", "正在读取…", showAction: false);
        }

        public void Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // While a switch waits for the old editor to confirm closing, any further Load is
            // ignored.
            if (_officeSwitching && _office != null) return;
            // A different path while an editor is open goes through the confirming switch, never
            // straight to a new editor.
            if (_office != null && !string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
            {
                _ = SwitchOfficeAsync(path);
                return;
            }
            // Paths that the Office editor supports are edited in place and not read into _text.
            if (OfficeLocalFile.Supports(path))
            {
                // The path can only be the same here, so an open editor already on it is kept as
                // it is.
                if (_office != null && !_office.IsClosed) return;
                _office?.Dispose();
                _path = path;
                // The header is hidden when a host tab id is set, and shown otherwise.
                PreviewHeader.Visibility = PreviewHeaderDivider.Visibility =
                    OfficeTabId == null ? Visibility.Visible : Visibility.Collapsed;
                FileNameText.Text = Path.GetFileName(path); MetaText.Text = "本地编辑";
                HideAll();
                WebHost.Visibility = Visibility.Visible;
                // The new editor receives the tab and conversation identity.
                // HasDedicatedConversation is true exactly when a conversation id is supplied.
                _office = new OfficeFileEditorControl(path, _officeHostBaseUrl)
                {
                    HostTabId = OfficeTabId,
                    ActivateHost = OfficeActivateRequested,
                    OpenIndependentRequested = () => BtnZoom_Click(this, new RoutedEventArgs()),
                    ConversationId = OfficeConversationId,
                    HasDedicatedConversation = OfficeConversationId != null,
                    ModeChanged = mode => MetaText.Text = mode,
                    TitleChanged = title =>
                    {
                        FileNameText.Text = title;
                        // The title callback can arrive after the editor was cleared, so the path
                        // and identity are updated only while an editor is still set.
                        if (_office != null)
                        {
                            _path = _office.FilePath;
                            OfficeIdentityChanged?.Invoke(_path, title);
                        }
                    }
                };
                BtnOfficeChat.Visibility = Visibility.Visible;
                BtnOfficeReference.Visibility = BtnOfficeActions.Visibility = Visibility.Visible;
                // Records this editor under its conversation id and path.
                OfficeEditorRegistry.SetActive(_office.ConversationId, path);
                ModeSwitch.Visibility = Visibility.Collapsed;
                BtnCopy.IsEnabled = false;
                WebHost.Content = _office;
                // Marking the content as loaded makes a repeated PrepareForOpen for this path
                // return early.
                _hasLoadedContent = true;
                return;
            }
            // Example: Load("a.md") twice in quick succession. The first call starts the read and
            // sets _isLoading. The second finds the same path with no content yet, and the
            // _isLoading check returns.
            var samePath = string.Equals(_path, path, StringComparison.OrdinalIgnoreCase);

            // 已经停在这个文件上、且上一次读成功了。
            // 切换编辑/预览、开关这块区域导致的重复 Load，一律到此为止：
            // 没有内容才重读，文件被改过才重排；改预览模式走的是 ApplyContent。
            // "文件被改过"是主动发现的，不靠监听器 —— 共享文件夹的监听经常漏事件。
            if (samePath && _hasLoadedContent)
            {
                // After a release the text is still in memory, so the views are rebuilt from it
                // first; then the disk time is checked for a newer version.
                if (_visualsReleased) ApplyContent();
                ReloadIfChanged();
                return;
            }

            // A new path resets the state here. The same path without loaded content keeps its
            // state and only needs a read.
            if (!samePath) PrepareForOpen(path);

            // 同一文件的读取已在进行中 —— 别再叠一份。
            if (_isLoading) return;

            // A fresh read replaces the view with the loading state.
            StartLoad(path, keepCurrentContent: false);
        }

        /// <summary>读文件本身不碰界面，可以放后台线程；
        /// 只有"登记结果、显示结果"这两步在界面线程做。</summary>
        private void StartLoad(string path, bool keepCurrentContent)
        {
            // Timing feeds only the performance trace written when the read completes.
            var loadWatch = Stopwatch.StartNew();
            TracePreviewPerf($"load_start {Path.GetFileName(path)}");
            // The previous read is cancelled and its token source disposed. Its continuation then
            // sees a different _loadCts and leaves disposal alone.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            _loadCts = cts;

            _isLoading = true;
            // A refresh of an already shown file changes only the meta line, so the current view
            // stays up until the new text arrives.
            if (keepCurrentContent) MetaText.Text = "正在更新…";
            else ShowState("\uE9F5", "正在读取…", showAction: false);

            // The generation advances again here, so a read that began earlier for this same file
            // is discarded when it finishes.
            var gen = ++_generation;
            // The read runs on the thread pool. The continuation runs on the synchronization
            // context captured by this UI-thread call, so it may touch controls.
            Task.Run(() =>
            {
                // Cancelling with the task's own token ends the task as Canceled, not Faulted,
                // which the continuation treats as a silent stop.
                token.ThrowIfCancellationRequested();
                var r = FilePreviewContent.Load(path);
                token.ThrowIfCancellationRequested();
                return r;
            }, token).ContinueWith(t =>
            {
                // 只有自己还是"当前读取"才收尾。
                if (ReferenceEquals(_loadCts, cts))
                {
                    // Only the read that is still current clears the field and disposes its
                    // source. A newer StartLoad or ReleaseAfterClose already disposed an older
                    // one.
                    _loadCts = null;
                    cts.Dispose();
                }

                // 话题已经变了
                if (gen != _generation) return;
                // _isLoading is cleared only after the generation check, so a stale read can never
                // clear the flag of the read that replaced it.
                _isLoading = false;

                // Cancellations always come with a generation change, so there is nothing left to
                // show.
                if (t.IsCanceled) return;
                if (t.IsFaulted)
                {
                    // Failed reads leave the content not loaded, so the next Load tries the file
                    // again.
                    _hasLoadedContent = false;   // 读失败了就允许下次重试
                    ShowState("\uE7BA", "读取失败：" + t.Exception?.GetBaseException().Message,
                              showAction: true);
                    return;
                }
                var r = t.Result;
                TracePreviewPerf($"load_complete {Path.GetFileName(path)} {loadWatch.ElapsedMilliseconds}ms");

                // The text, size and time are kept even when the result reports failure, so the
                // meta line is still filled in.
                _text = r.Text;
                _size = r.Size;
                _truncated = r.Truncated;
                _loadedMtime = r.Mtime;
                MetaText.Text = BuildMeta(r.Size, r.Mtime);

                // Only a successful result counts as loaded. An error shows the state panel and
                // can be retried.
                _hasLoadedContent = r.Ok;
                if (!r.Ok)
                {
                    ShowState("\uE7BA", r.Error, showAction: true);
                    return;
                }
                ApplyContent();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>关闭预览时把界面内容都放掉 —— 场景能留下几十 MB 的图片。</summary>
        public void ReleaseAfterClose()
        {
            // An open editor owned here must stay alive, so nothing is released.
            if (!OfficeCanRelease) return;
            // The field is cleared before the return runs, so a second release cannot give the
            // editor back twice.
            var returnOffice = _returnBorrowedOffice;
            _returnBorrowedOffice = null;
            if (returnOffice != null) returnOffice();
            // Closes the separate editor window, if any, and then disposes any editor still held
            // here.
            _officeWindow?.Close();
            _office?.Dispose();
            _office = null;
            // 已排队的后台读取和晚到的排版回包都不能再把关闭前的内容摆回来
            _generation++;
            // A read that is cancelled here finds a different generation when it finishes and
            // leaves the views untouched.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = null;
            _isLoading = false;

            // Dropping the text, image and web control lets their memory be reclaimed while the
            // panel is hidden.
            RenderedHost.Content = null;
            SourceBox.Clear();
            ImageView.Source = null;
            // 图片 / HTML 文件最多会把场景整份加载进来；单场能吃掉几十 MB。
            if (_web != null)
            {
                // Errors from disposing the web control are ignored so the rest of the release
                // still runs.
                try { _web.Dispose(); } catch { }
                // A new WebView2 created later needs its one-time settings again.
                _web = null; _webConfigured = false;
            }
            WebHost.Content = null;

            HideAll();
            // Load checks this flag to rebuild the views on the next open of the same path.
            _visualsReleased = true;
            TracePreviewPerf("visual_resources_released");
        }

        /// <summary>磁盘上的文件变了才重读。
        /// 不靠文件监听器 —— 工作区一般在共享文件夹上，监听器会静默漏掉事件。</summary>
        public void ReloadIfChanged()
        {
            // Office editors manage their own file, so they are never reloaded from here.
            if (_office != null) return;
            // Checks only a shown, successfully read file that has no read in progress.
            if (string.IsNullOrEmpty(_path) || _isLoading || !_hasLoadedContent) return;

            // 这一步就是FileInfo读修改时间（远程共享可能慢或锁死），必须后台做。
            var path = _path;
            // The path, time and generation are taken as snapshots, because the fields may change
            // before the background check finishes.
            var known = _loadedMtime;
            var gen = _generation;
            Task.Run(() =>
            {
                try
                {
                    var fi = new FileInfo(path);
                    // A missing file, or any exception, counts as unchanged, so the current
                    // content stays on screen and is not replaced by an error.
                    return fi.Exists && (known == null || fi.LastWriteTime != known);
                }
                catch { return false; }
            }).ContinueWith(t =>
            {
                // The answer is dropped if another file was opened or a new load started in the
                // meantime.
                if (gen != _generation || !string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
                    return;
                // Changed files are read again while the current view stays visible.
                if (t.Result) StartLoad(path, keepCurrentContent: true);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Builds the meta line from the size and the modification time, joined by " · ". If both
        /// parts are empty it returns a single space, never an empty string.
        /// </summary>
        private string BuildMeta(long size, DateTime? mtime)
        {
            var parts = new List<string>();
            var s = ProjectFileItem.FormatSize(size);
            if (!string.IsNullOrEmpty(s)) parts.Add(s);
            if (mtime != null) parts.Add(FormatTime(mtime.Value) + "修改");
            return parts.Count > 0 ? string.Join(" · ", parts) : " ";
        }

        /// <summary>
        /// Relative label for a modification time. A write 30 seconds ago gives "刚刚", one earlier
        /// today gives the clock time such as "09:05", and a write from the previous calendar day
        /// gives "昨天". Older writes in the same year show month and day, and other years add the
        /// year. Any time in the future also gives "刚刚", because the difference is negative.
        /// </summary>
        private static string FormatTime(DateTime t)
        {
            var now = DateTime.Now;
            if ((now - t).TotalSeconds < 60) return "刚刚";
            if (t.Date == now.Date) return t.ToString("HH:mm");
            if (t.Date == now.Date.AddDays(-1)) return "昨天";
            return t.Year == now.Year ? t.ToString("M月d日") : t.ToString("yyyy年M月d日");
        }

        #region 按类型落画

        private void ApplyContent()
        {
            var office = _office;
            // An editor that lives in a separate window is shown by restoring and activating that
            // window, and nothing is drawn here.
            if (office != null && !office.IsClosed
                && Window.GetWindow(office) is FilePreviewWindow editorWindow)
            {
                if (editorWindow.WindowState == WindowState.Minimized)
                    editorWindow.WindowState = WindowState.Normal;
                editorWindow.Activate();
                return;
            }
            // While the separate window is open, this panel draws nothing.
            if (_officeWindow is { IsLoaded: true }) return;
            // An editor that belongs to this panel is simply put back into WebHost.
            if (_office != null && !_office.IsClosed)
            {
                HideAll();
                WebHost.Content = _office;
                WebHost.Visibility = Visibility.Visible;
                return;
            }
            // From here on the views are rebuilt from _text, so the control no longer counts as
            // released.
            _visualsReleased = false;
            HideAll();

            // 单一事实来源是 AppState
            var source = _appState.PreviewSourceMode;
            // The mode comes from AppState, so every panel showing the file stays on the same
            // mode.
            BtnRendered.IsChecked = !source;
            BtnSource.IsChecked   = source;

            // The layout is skipped only for complete text of a Markdown-rendered kind that is
            // over the limit. Truncated text already goes to source, so it is not counted twice.
            _renderSkipped = !_truncated && RendersAsMarkdown(_kind)
                             && FilePreviewContent.ExceedsMarkdownRenderLimit(_text);
            UpdateModeSwitch();

            // 开头取不到（文件被删、锁死）和文件本身是空的，话不一样
            if (FilePreviewContent.HasPlainText(_kind) && string.IsNullOrEmpty(_text))
            {
                // A text kind with empty text gets the empty state and no notice bar.
                ShowEmpty();
                return;
            }
            // The notice bar is set before the view, because the views after it only show their
            // own element and do not hide the bar.
            UpdateNoticeBar(source);

            switch (_kind)
            {
                case FilePreviewKind.Markdown:
                    // Truncated Markdown is always shown as source, because laying out a partial
                    // document could break its structure.
                    if (source || _truncated) ShowSource(_text);
                    else ShowMarkdown(_text);
                    break;

                case FilePreviewKind.Html:
                    // Rendered HTML loads the file itself from disk, so the page is not limited to
                    // the text read into _text.
                    if (source) ShowSource(_text);
                    else ShowWeb(new Uri(_path));
                    break;

                case FilePreviewKind.Text:
                    ShowSource(_text);
                    break;

                case FilePreviewKind.Sheet:
                case FilePreviewKind.Csv:
                    // Sheet and CSV text is always laid out. Over the limit, ShowMarkdown falls
                    // back to source on its own.
                    ShowMarkdown(_text);
                    break;

                case FilePreviewKind.Word:
                case FilePreviewKind.Slides:
                    // A Markdown note is appended to the extracted text. It says this is a
                    // text-only preview that does not keep the layout.
                    ShowMarkdown(_text + "\n\n---\n\n> 这是**文字版预览**（不还原版式）。要看原版式请用系统程序打开。");
                    break;

                case FilePreviewKind.Pdf:
                    // PDF files are always shown by WebView2 from their path.
                    ShowWeb(new Uri(_path));
                    break;

                case FilePreviewKind.Image:
                    ShowImage(_path);
                    break;

                case FilePreviewKind.LegacyOffice:
                    // .docx/.xlsx/.pptx 是 zip，能开出来；97-2003 老格式（xls/doc/ppt）读不了
                    ShowState("\uE8A5",
                        $"这是 97-2003 老格式（{LegacyOfficeLabel(_path)}），swork 内置预览读不了。\n" +
                        "用系统程序打开就能正常查看；也可以另存为新格式（.xlsx / .docx / .pptx）后再回来预览。",
                        showAction: true);
                    break;

                default:
                    ShowState("\uE8A5", "这个格式暂时不支持在 swork 内预览。", showAction: true);
                    break;
            }
        }

        /// <summary>
        /// Collapses every view, the notice bar included. Each caller then shows exactly the one it
        /// needs.
        /// </summary>
        private void HideAll()
        {
            TruncationBar.Visibility = Visibility.Collapsed;
            RenderedScroll.Visibility = Visibility.Collapsed;
            SourceBox.Visibility = Visibility.Collapsed;
            WebHost.Visibility = Visibility.Collapsed;
            ImageScroll.Visibility = Visibility.Collapsed;
            StatePanel.Visibility = Visibility.Collapsed;
        }

        // 老格式报错时要把扩展名翻译成人话 —— 写着 ".xls" 的人未必知道
        // 这是 97-2003 老格式，而那才是能让他回头另存一份的信息
        private static string LegacyOfficeLabel(string path)
        {
            // The extension is lowercased before matching, so ".XLS" matches too. Any other
            // extension is returned as it is.
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".xls" => ".xls，Excel 97-2003",
                ".doc" => ".doc，Word 97-2003",
                ".ppt" => ".ppt，PowerPoint 97-2003",
                var e => e
            };
        }

        /// <summary>走 Markdown 排版的格式 —— 改一次模式，它们都得重排。</summary>
        private static bool RendersAsMarkdown(FilePreviewKind kind) =>
            kind == FilePreviewKind.Markdown || kind == FilePreviewKind.Sheet
            || kind == FilePreviewKind.Csv || kind == FilePreviewKind.Word
            || kind == FilePreviewKind.Slides;

        /// <summary>
        /// The mode switch appears for HTML, and for Markdown only when the full text is laid out.
        /// A truncated or over-limit .md file is plain text in both modes, so the switch would do
        /// nothing.
        /// </summary>
        private void UpdateModeSwitch()
        {
            var show = _kind == FilePreviewKind.Html
                || (_kind == FilePreviewKind.Markdown && !_truncated && !_renderSkipped);
            ModeSwitch.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateNoticeBar(bool source)
        {
            // Rendered HTML never shows the bar, because it displays the file from disk and not
            // the read text.
            var showNotice = !(_kind == FilePreviewKind.Html && !source)
                             && (_truncated || _renderSkipped);
            if (!showNotice)
            {
                TruncationBar.Visibility = Visibility.Collapsed;
                return;
            }

            var size = ProjectFileItem.FormatSize(_size);
            // Truncated text offers the open-full button; layout-skipped text is complete, so it
            // gets no button.
            if (_truncated)
            {
                TruncationText.Text = _kind == FilePreviewKind.Markdown && !source
                    ? $"文件较大（{size}），只显示了开头一段，并按纯文本显示"
                    : $"文件较大（{size}），只显示了开头一段";
                BtnOpenFull.Visibility = Visibility.Visible;
            }
            else
            {
                TruncationText.Text = $"文件较大（{size}），已按纯文本显示（未排版）；正文是完整的";
                BtnOpenFull.Visibility = Visibility.Collapsed;
            }
            TruncationBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Lays out Markdown in WebView2, with a loading state on top until navigation finishes.
        /// Text over the render limit goes to the source view instead.
        /// </summary>
        private async void ShowMarkdown(string md)
        {
            if (FilePreviewContent.ExceedsMarkdownRenderLimit(md))
            {
                ShowSource(md);
                return;
            }

            // The generation and dark-mode flag are captured, so a late result for another file,
            // or for an old theme, is never shown.
            var generation = _generation;
            var darkMode = ThemeManager.Shared.IsDarkMode;
            var renderWatch = Stopwatch.StartNew();
            TracePreviewPerf("markdown_render_start");
            // WebHost becomes visible underneath while the state panel stays in front of it, so
            // the panel covers the page until navigation completes.
            WebHost.Visibility = Visibility.Visible;
            StateGlyph.Text = "\uE9F5";
            StateText.Text = "正在排版…";
            StateAction.Visibility = Visibility.Collapsed;
            StatePanel.Visibility = Visibility.Visible;

            try
            {
                // HTML 生成和 WebView2 的初始化彼此独立，两件事并行做。
                Task<string> htmlTask;
                // The cached HTML is reused only for identical text and the same theme. Anything
                // else is rendered again on the thread pool.
                if (string.Equals(_markdownHtmlText, md, StringComparison.Ordinal)
                    && _markdownHtmlDarkMode == darkMode && _markdownHtml != null)
                    htmlTask = Task.FromResult(_markdownHtml);
                else
                    htmlTask = Task.Run(() => MarkdownHtmlRenderer.RenderDocument(md, darkMode));
                // WebView2 initialization runs at the same time as HTML generation, and both are
                // awaited together.
                var webTask = EnsureWebViewAsync(generation);
                await Task.WhenAll(htmlTask, webTask);
                var web = webTask.Result;
                // A null web control means the generation changed during initialization.
                if (web == null || generation != _generation) return; // 话题已经变了
                TracePreviewPerf($"markdown_html_and_web_ready {renderWatch.ElapsedMilliseconds}ms");
                var html = htmlTask.Result;
                // The cache is filled only after the stale check, so it always matches what is
                // shown.
                _markdownHtml = html;
                _markdownHtmlText = md;
                _markdownHtmlDarkMode = darkMode;

                // The file's folder is mapped to a virtual host name with cross-origin requests
                // denied. The mapping is set up again for every document.
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                    web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "swork-preview.local", dir,
                        CoreWebView2HostResourceAccessKind.DenyCors);

                // The handler removes itself on the first completion. It hides the loading panel
                // only if the same generation and the same web control are still current.
                EventHandler<CoreWebView2NavigationCompletedEventArgs>? completed = null;
                completed = (_, _) =>
                {
                    web.CoreWebView2.NavigationCompleted -= completed;
                    if (generation == _generation && ReferenceEquals(_web, web))
                    {
                        StatePanel.Visibility = Visibility.Collapsed;
                        TracePreviewPerf($"markdown_navigation_complete {renderWatch.ElapsedMilliseconds}ms");
                    }
                };
                // The handler is attached before navigation starts, so the completion event cannot
                // be missed.
                web.CoreWebView2.NavigationCompleted += completed;
                web.NavigateToString(html);
            }
            catch (Exception ex)
            {
                // Failures from rendering or from WebView2 setup show an error only if this file
                // is still current.
                if (generation != _generation) return; // 话题已经变了
                ShowState("\uE7BA", $"文档排版失败：{ex.Message}", showAction: true);
            }
        }

        /// <summary>
        /// The source view is shown with the given text. It does not hide other views; callers rely
        /// on an earlier HideAll.
        /// </summary>
        private void ShowSource(string text)
        {
            SourceBox.Text = text;
            SourceBox.Visibility = Visibility.Visible;
        }

        private void ShowEmpty() => ShowState("\uE8A5", "这个文件是空的", showAction: false);

        /// <summary>HTML 与 PDF 都交给 WebView2 自己的引擎。</summary>
        private async void ShowWeb(Uri uri)
        {
            // Navigates WebView2 to the file URI. A stale generation at any point stops without
            // touching the views.
            var generation = _generation;
            WebHost.Visibility = Visibility.Visible;
            try
            {
                var web = await EnsureWebViewAsync(generation);
                if (web == null || generation != _generation) return;
                web.CoreWebView2.Navigate(uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                if (generation != _generation) return; // 话题已经变了
                WebHost.Visibility = Visibility.Collapsed;
                ShowState("\uE7BA", $"打不开这个文件：{ex.Message}", showAction: true);
            }
        }

        /// <summary>
        /// Returns the shared WebView2, created on first use and set as WebHost's content. It
        /// returns null when the generation or the control changed during initialization, and
        /// callers treat null as "stop".
        /// </summary>
        private async Task<WebView2CompositionControl?> EnsureWebViewAsync(int generation)
        {
            // CoreWebView2 一旦就位，后续切换直接复用，什么都不用再做
            if (_web?.CoreWebView2 != null) { WebHost.Content = _web; return _web; }

            // 已经有控件但 CoreWebView2 还没就绪 —— 几个路径（HTML、PDF、排版）
            // 都走这里，绝不能再造一个控件重入初始化。
            var web = _web ?? new WebView2CompositionControl();
            // The control is stored and placed in WebHost before the first await. A concurrent
            // caller then reuses it and never creates a second one.
            _web = web; WebHost.Content = web;
            // 复用共享环境
            var env = await Helpers.WebView2SharedEnvironment.GetAsync(true);
            await web.EnsureCoreWebView2Async(env);
            // After the awaits, a new file or a release makes this result stale.
            if (generation != _generation || !ReferenceEquals(_web, web)) return null;

            // The settings are applied once per control; ReleaseAfterClose resets the flag
            // together with _web.
            if (!_webConfigured)
            {
                // 标记和代码块会用到这两个字体（随程序一起发的，离线也能显示）
                var fonts = Path.Combine(AppContext.BaseDirectory, "Resources", "Fonts");
                // The font mapping is set up only when the bundled folder exists next to the
                // program.
                if (Directory.Exists(fonts))
                    web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "swork-assets.local", fonts,
                        CoreWebView2HostResourceAccessKind.Allow);

                // 右键菜单不要"前进 / 重新加载 / 保存"这些浏览器味道的项，
                // "检查"更是调试工具 —— 预览窗要的是"复制"
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // 文件内容是不可信的：<script> 一律不执行。
                web.CoreWebView2.Settings.IsScriptEnabled = false;

                // 预览页内不许杀出新窗口；链接一律交给系统默认浏览器
                web.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    // Marking every new-window request as handled keeps the page from opening any
                    // window of its own.
                    e.Handled = true;
                    // Only http, https and mailto links reach the default handler. Every other
                    // scheme is dropped without a message.
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var link)
                        && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps
                            || link.Scheme == Uri.UriSchemeMailto))
                        TryOpenExternal(link.AbsoluteUri);
                };
                _webConfigured = true;
            }
            return web;
        }

        private static void TracePreviewPerf(string message)
        {
            // The log write runs on the thread pool so the UI thread never waits for it. As a
            // result, messages may not appear in call order.
            Task.Run(() => Logger.Info($"[FilePreviewPerf] {message}"));
        }

        /// <summary>
        /// Decodes the image off the UI thread, then shows it only if both the generation and the
        /// path are still current.
        /// </summary>
        private async void ShowImage(string path)
        {
            // The decoding state replaces any earlier view straight away.
            var generation = _generation;
            ShowState("\uE9F5", "正在解码图片…", showAction: false);
            try
            {
                // 解码放到后台并冻结，避免大图阻塞 UI 与动画。
                var bmp = await Task.Run(() =>
                {
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // afterwards.
                    var b = new System.Windows.Media.Imaging.BitmapImage();
                    b.BeginInit();
                    b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    b.UriSource = new Uri(path);
                    b.EndInit();
                    // Freezing makes the bitmap usable on the UI thread even though it was created
                    // on a pool thread.
                    b.Freeze();
                    return b;
                });
                // 解码期间用户可能已经切到了别的文件 —— 旧图别顶掉新的
                if (generation != _generation || !string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)) // 话题已经变了
                    return;
                // Hides the decoding state before the image view is shown.
                HideAll();
                ImageView.Source = bmp;
                ImageScroll.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // A decode error for a file that is no longer current is ignored.
                if (generation != _generation) // 话题已经变了
                    return;
                ShowState("\uE7BA", $"图片读不出来：{ex.Message}", showAction: true);
            }
        }

        /// <summary>
        /// Hides everything and shows only the state panel. The action button appears only when
        /// showAction is true.
        /// </summary>
        private void ShowState(string glyph, string text, bool showAction)
        {
            HideAll();
            StateGlyph.Text = glyph;
            StateText.Text = text;
            StateAction.Visibility = showAction ? Visibility.Visible : Visibility.Collapsed;
            StatePanel.Visibility = Visibility.Visible;
        }

        #endregion

        #region 操作

        /// <summary>
        /// Only the mode in AppState changes here; the re-render follows from OnAppStateChanged
        /// when AppState reports the change.
        /// </summary>
        private void ModeRendered_Click(object sender, RoutedEventArgs e)
            => _appState.PreviewSourceMode = false;

        private void ModeSource_Click(object sender, RoutedEventArgs e)
            => _appState.PreviewSourceMode = true;

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole read text, which for a truncated file is only the part that was
            // read.
            if (string.IsNullOrEmpty(_text)) return;
            // The result is reported as a toast either way, with the error text on failure.
            if (ClipboardHelper.TrySetText(_text, out var error))
                ShowToast("复制成功");
            else ShowToast($"复制失败：{error}");
        }

        /// <summary>
        /// Toasts go through the host's callback; without one nothing is shown.
        /// </summary>
        private void ShowToast(string message, int durationMs = 2000)
            => ShowToastRequested?.Invoke(message, durationMs);

        private void BtnReveal_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                // Opens Explorer with the file selected. The path is quoted so spaces in it are
                // kept.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_path}\"")
                    { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _appState.ShowBubble($"打不开资源管理器：{ex.Message}", BubbleType.Error, 3000);
            }
        }

        private void BtnOpenExternal_Click(object sender, RoutedEventArgs e) => TryOpenExternal(_path);

        /// <summary>
        /// Opens a file or URL with its default shell handler. An empty target is ignored, and
        /// failures are shown as an error bubble.
        /// </summary>
        private void TryOpenExternal(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { _appState.ShowBubble($"打不开：{ex.Message}", BubbleType.Error, 3000); }
        }

        /// <summary>
        /// Opens a bigger view. An Office editor is moved into a separate window, and any other
        /// file gets its own preview window.
        /// </summary>
        private void BtnZoom_Click(object sender, RoutedEventArgs e)
        {
            // 预览器内部已有 Office 编辑器时，二级窗口复用同一控件。
            // 关闭二级窗口会把它归还；主窗口不能再按 PreviewFilePath 重建第二个控件。
            if (_office is { IsClosed: false })
            {
                if (Window.GetWindow(_office) is FilePreviewWindow currentWindow)
                {
                    if (currentWindow.WindowState == WindowState.Minimized)
                        currentWindow.WindowState = WindowState.Normal;
                    currentWindow.Activate();
                    return;
                }
            }
            // An open separate window is brought to the front; a second one is never created.
            if (_officeWindow is { IsLoaded: true } alreadyOpen)
            {
                _officeWindow.Activate();
                return;
            }
            if (_office is { IsClosed: false } host)
            {
                // The editor is detached from WebHost first, because a WPF element can have only
                // one parent.
                WebHost.Content = null;
                try
                {
                    _officeWindow = new FilePreviewWindow(
                        _appState, _path, host,
                        returnToTab: () =>
                        {
                            _officeWindow = null;
                            // The editor goes back into this panel only if the panel was not
                            // released and still holds the same open editor. Otherwise it is
                            // disposed, because nothing here owns it any more.
                            if (!_visualsReleased && _office == host && !host.IsClosed)
                            {
                                WebHost.Content = host;
                                WebHost.Visibility = Visibility.Visible;
                            }
                            else host.Dispose(); // 已离屏窗口没有可归还所有者
                            host.PublishFullscreen();
                        });
                    _officeWindow.Show();
                    host.PublishFullscreen();
                }
                catch
                {
                    // If the window cannot be created, the editor is put back in WebHost and the
                    // exception is rethrown.
                    WebHost.Content = host;
                    _officeWindow = null;
                    throw;
                }
                return;
            }
            // Non-Office files open a new preview window owned by this control's window.
            if (string.IsNullOrEmpty(_path)) return;
            new FilePreviewWindow(_appState, _path, ShowToastRequested)
            {
                Owner = Window.GetWindow(this)
            }.Show();
        }

        private async void BtnOfficeChat_Click(object sender, RoutedEventArgs e)
        {
            if (_office == null) return;
            // The button stays disabled while the request runs, so repeated clicks cannot start a
            // second request.
            BtnOfficeChat.IsEnabled = false;
            try
            {
                // An editor inside a separate window opens that window's chat with toggle enabled;
                // otherwise the editor is attached to a conversation through the registry.
                if (Window.GetWindow(_office) is FilePreviewWindow officeWindow)
                    // 独立任务窗的对话区不靠外层展开状态。打开它只赋予显示权限；
                    // 只有用户明确关闭聊天时才以反向切换语义隐藏。
                    officeWindow.ShowDocumentChat(_office, toggle: true);
                else await OfficeEditorRegistry.AttachConversationAsync(_office);
            }
            catch (Exception ex) { ShowToastRequested?.Invoke(ex.Message, 4000); }
            finally { BtnOfficeChat.IsEnabled = true; }
        }

        private async void BtnOfficeReference_Click(object sender, RoutedEventArgs e)
        {
            // The editor is captured once, so the awaited steps all act on the same instance even
            // if _office changes meanwhile.
            var editor = _office;
            if (editor == null) return;
            BtnOfficeReference.IsEnabled = false;
            try
            {
                // The selection is captured before the chat opens, so the toast can report the
                // updated reference count.
                await editor.CaptureSelectionAsync();
                if (Window.GetWindow(editor) is FilePreviewWindow officeWindow)
                    officeWindow.ShowDocumentChat(editor, toggle: false);
                else await OfficeEditorRegistry.AttachConversationAsync(editor);
                ShowToastRequested?.Invoke($"已加入 {editor.References.Count} 处引用，仅用于下一次发送；修改文档后需重新引用", 4000);
            }
            catch (Exception ex) { ShowToastRequested?.Invoke(ex.Message, 4000); }
            finally { BtnOfficeReference.IsEnabled = true; }
        }

        /// <summary>
        /// Shows the Office action menu below the actions button.
        /// </summary>
        private async void BtnOfficeActions_Click(object sender, RoutedEventArgs e)
            => await ShowOfficeActionsAsync(BtnOfficeActions);

        /// <summary>
        /// Raises Click on the button, so callers run the same handler as a real click.
        /// </summary>
        internal void ReferenceOfficeSelection()
            => BtnOfficeReference.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        internal void ZoomOffice()
            => BtnZoom.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        internal async void ShowCompactOfficeMenu(FrameworkElement anchor)
            => await ShowOfficeActionsAsync(anchor);

        /// <summary>
        /// Builds a new menu on every call, opens it at once, and then fills the task history list
        /// in the background.
        /// </summary>
        private async Task ShowOfficeActionsAsync(FrameworkElement anchor)
        {
            var editor = _office;
            if (editor == null) return;
            // The custom placement puts the menu below the anchor with the right edges lined up.
            // For a 32-wide anchor and a 200-wide menu, the offset is (32 − 200, anchor height) =
            // (−168, height).
            var menu = new System.Windows.Controls.ContextMenu
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                CustomPopupPlacementCallback = (popup, target, _) => new[] {
                    new System.Windows.Controls.Primitives.CustomPopupPlacement(
                        new Point(target.Width - popup.Width, target.Height),
                        System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical) }
            };
            // Every action is wrapped so that its exception becomes a toast, and the menu's click
            // handler never throws.
            void Add(string name, Func<Task> action)
            {
                var item = new MenuItem { Header = name };
                item.Click += async (_, _) =>
                {
                    try { await action(); }
                    catch (Exception ex) { ShowToastRequested?.Invoke(ex.Message, 4000); }
                };
                menu.Items.Add(item);
            }
            // Shown when a separate window exists or the editor is not inside one; clicking it
            // goes through BtnZoom_Click.
            if (_officeWindow != null || Window.GetWindow(editor) is not FilePreviewWindow)
                Add("用新窗口打开", () =>
                {
                    menu.IsOpen = false;
                    BtnZoom_Click(anchor, new RoutedEventArgs());
                    return Task.CompletedTask;
                });
            // Only CSV files get the export to an XLSX copy.
            if (OfficeLocalFile.Format(editor.FilePath) == "csv")
                Add("导出 XLSX 副本…",
                    () => editor.ExportXlsxCopyAsync(message => ShowToast(message, 6000)));
            Add("保存", () => editor.SaveAsync());
            Add("另存为…", () => editor.SaveAsync(saveAs: true));
            Add(editor.IsReadOnly ? "切换到编辑" : "切换到只读", () => editor.SetReadOnlyAsync(!editor.IsReadOnly));
            Add("新建文件任务", () => OfficeEditorRegistry.AttachConversationAsync(editor, true));
            // Disabled until the history loads. It stays disabled when there is no entry or the
            // lookup fails.
            var historyMenu = new MenuItem { Header = "文件历史任务", IsEnabled = false };
            menu.Items.Add(historyMenu);
            Add($"清除选区引用（{editor.References.Count}）", () => { editor.References.Clear(); return Task.CompletedTask; });
            Add("打开 / 新建 / 最近文件…", () =>
            {
                // A tabbed editor outside a separate window opens files through its owning side
                // panel. Otherwise, or if the tab has no owner, the owner passed on is null.
                var openOwner = editor.HostTabId is { } tabId && Window.GetWindow(editor) is not FilePreviewWindow
                    ? SidePanelRouter.OwnerOfTab(tabId) is { } owner ? OfficeFileMenu.SidePanelFileOpener(owner) : null
                    : null;
                OfficeFileMenu.Show(anchor, _appState, openOwner, Path.GetDirectoryName(editor.FilePath));
                return Task.CompletedTask;
            });
            Add("回到关联聊天", () => OfficeEditorRegistry.AttachConversationAsync(editor));
            Add("在资源管理器中显示", () => { BtnReveal_Click(anchor, new RoutedEventArgs()); return Task.CompletedTask; });
            Add("用系统程序打开", () => { BtnOpenExternal_Click(anchor, new RoutedEventArgs()); return Task.CompletedTask; });
            menu.IsOpen = true;
            try
            {
                // Without config, or when the editor's identity is no longer current, the history
                // stays empty and disabled.
                var config = OfficeEditorRegistry.Config;
                if (config == null || !editor.IsCurrentIdentity) return;
                var atPath = editor.FilePath;
                // The key falls back to "local" when there is no tenant and to the OS user name
                // when there is no user id.
                var key = OfficeLocalFile.Key(config.TenantCode ?? "local", config.UserUnionId ?? System.Environment.UserName, atPath);
                // The binding file is read on the thread pool so the open menu stays responsive.
                var ids = await Task.Run(() =>
                    OfficeConversationBindings.History(key, OfficeEditorRegistry.BindingFile));
                // If the editor changed identity, closed or moved to another path during the
                // lookup, the menu closes so no entry points to the wrong file.
                if (!editor.IsCurrentIdentity || editor.IsClosed || editor.FilePath != atPath) { menu.IsOpen = false; return; }
                foreach (var id in ids)
                {
                    var title = OfficeEditorRegistry.Conversations?.Conversations
                        .FirstOrDefault(c => c.Id == id)?.Title ?? "文件任务";
                    // Each entry shows the conversation title plus at most the first 8 characters
                    // of its id. The current conversation is checked.
                    var item = new MenuItem {
                        Header = $"{title} · {id.Substring(0, Math.Min(8, id.Length))}"
                            // WPF 菜单会把单个下划线作为访问键，标题原样显示时必须转义
                            .Replace("_", "__"),
                        IsChecked = editor.ConversationId == id };
                    item.Click += async (_, _) =>
                    {
                        try { await OfficeEditorRegistry.AttachConversationAsync(editor, conversationId: id); }
                        catch (Exception ex) { ShowToastRequested?.Invoke(ex.Message, 4000); }
                    };
                    historyMenu.Items.Add(item);
                }
                // Without any history entry, the submenu stays disabled.
                historyMenu.IsEnabled = ids.Length > 0;
            }
            catch (Exception ex)
            { Logger.Warn($"[OfficeEditor] 文件任务历史不可用：{ex.Message}"); }
        }

        /// <summary>
        /// The editor must agree to close first. The host's callback then takes precedence over
        /// AppState's close.
        /// </summary>
        private async void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (!await PrepareOfficeCloseAsync()) return;
            if (OnCloseRequested != null) OnCloseRequested();
            else _appState.CloseFilePreview();
        }
        #endregion
    }
}
