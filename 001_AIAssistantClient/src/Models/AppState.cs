/*
 * Holds the client's shared, observable state: sign-in and service status, the notification
 * bubble, file and page previews, a recent list of attachment folders, the list of apps allowed to
 * be operated, and navigation requests raised as events. Each setter raises change notifications.
 * The three preview inputs also re-raise the derived PreviewVisiblePath, and the working-folder
 * setter also starts the criteria extractor and folder watcher. When SidePanelFeature is enabled,
 * preview and page-panel calls go to SidePanelRouter instead of changing the properties here. The
 * attachment list and the app list are each guarded by a lock, and the bubble and error-alert
 * calls move themselves onto the WPF dispatcher thread before running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AIAssistantClient.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIAssistantClient.Models
{
    public partial class AppState : ObservableObject
    {
        /// <summary>
        /// The toolkit generates IsAuthenticated from this field, and its change hook
        /// OnIsAuthenticatedChanged below raises AuthenticationChanged with the new value.
        /// </summary>
        [ObservableProperty]
        private bool _isAuthenticated;

        /// <summary>
        /// The setter raises a notification on every assignment, even when the same instance is
        /// assigned again. TryNavigateToDesign reads its flags.
        /// </summary>
        public FeatureConfig FeatureConfig
        {
            get => _featureConfig;
            set { _featureConfig = value; OnPropertyChanged(nameof(FeatureConfig)); }
        }

        [ObservableProperty]
        private string? _deviceId;

        /// <summary>
        /// This is the display name shown until a real user name is assigned.
        /// </summary>
        [ObservableProperty]
        private string _userName = "未登录";

        [ObservableProperty]
        private string? _userUnionId;

        [ObservableProperty]
        private string? _userAvatarUrl;

        [ObservableProperty]
        private string? _tenantName;

        [ObservableProperty]
        private ServiceStatus _localServiceStatus;

        [ObservableProperty]
        private ServiceStatus _remoteServiceStatus;

        [ObservableProperty]
        private bool _isWebSocketConnected;

        [ObservableProperty]
        private bool _feishuAuthorized;

        [ObservableProperty]
        private bool _feishuAuthChecked;

        /// <summary>
        /// Starts true, unlike the other Feishu flags, which start false.
        /// </summary>
        [ObservableProperty]
        private bool _feishuAvailable = true;

        /// <summary>
        /// IsBubbleVisible, BubbleMessage and BubbleType are set together by ShowBubble and cleared
        /// by its timer or by HideBubble.
        /// </summary>
        [ObservableProperty]
        private bool _isBubbleVisible;

        [ObservableProperty]
        private string _bubbleMessage = string.Empty;

        [ObservableProperty]
        private BubbleType _bubbleType = BubbleType.Info;

        [ObservableProperty]
        private bool _isChatWindowOpen;

        [ObservableProperty]
        private TokenUsageStats? _tokenStats;

        /// <summary>
        /// Initialised to an empty collection, so bindings start with a list rather than null.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ApiCallRecord> _todayCalls = new ObservableCollection<ApiCallRecord>();

        /// <summary>
        /// Backing field for FeatureConfig. It starts as FeatureConfig.Default, so IsEnabled can be
        /// called before any config has been assigned.
        /// </summary>
        private FeatureConfig _featureConfig = FeatureConfig.Default;

        [ObservableProperty]
        private bool _forceDetailEnabled;

        [ObservableProperty]
        private int _pointsBalance;

        private ThirdPanelMode _thirdPanelMode;
        private WebPanelInfo? _webPanelInfo;
        /// <summary>
        /// Has no initialiser and stays null until first assigned. PreviewVisiblePath treats null
        /// or empty as "no root".
        /// </summary>
        private string _workingFolderPath;
        // 文件预览的根：HTML 相对引用的文件（图片、CSS）一律相对这个目录解析。
        // 为 null 时回退用 WorkingFolderPath。
        private string? _previewContextFolder;
        private string? _previewFilePath;
        // 预览里是否显示 HTML/Markdown 源码。
        private bool _previewSourceMode;

        /// <summary>
        /// 云端附件登记的目录 MRU（最多保留 8 个），存附件文件的父目录。
        /// </summary>
        private readonly List<string> _attachmentDirs = new List<string>();
        /// <summary>
        /// Every read and write of _attachmentDirs, in Register, Snapshot and IsWithin, takes this
        /// lock.
        /// </summary>
        private readonly object _attachmentDirsLock = new object();
        private const int MaxAttachmentDirs = 8;

        public ThirdPanelMode ThirdPanelMode
        {
            get => _thirdPanelMode;
            set { _thirdPanelMode = value; OnPropertyChanged(nameof(ThirdPanelMode)); }
        }

        public WebPanelInfo? WebPanelInfo
        {
            get => _webPanelInfo;
            set { _webPanelInfo = value; OnPropertyChanged(nameof(WebPanelInfo)); }
        }

        public string WorkingFolderPath
        {
            get => _workingFolderPath;
            set
            {
                // The comparison ignores case, so changing only the casing ("C:\Work" to
                // "c:\work") returns early: no notification and no watcher activation.
                if (string.Equals(_workingFolderPath, value, StringComparison.OrdinalIgnoreCase)) return;
                _workingFolderPath = value;
                OnPropertyChanged(nameof(WorkingFolderPath));
                // PreviewVisiblePath falls back to this folder when no context folder is set, so
                // it must be re-announced here as well.
                OnPropertyChanged(nameof(PreviewVisiblePath));
                // Both services receive the new value after the notifications, even when it is
                // null.
                CriteriaAutoExtract.OnFolderActivated(value);
                CriteriaFolderWatcher.Shared.Activate(value);
            }
        }

        /// <summary>
        /// 预览上下文目录：预览文件里的相对路径（图片、CSS 等）相对这个目录解析。
        /// </summary>
        public string? PreviewContextFolder
        {
            get => _previewContextFolder;
            set
            {
                // Same case-insensitive early return as WorkingFolderPath; the derived
                // PreviewVisiblePath is re-announced only on a real change.
                if (string.Equals(_previewContextFolder, value, StringComparison.OrdinalIgnoreCase)) return;
                _previewContextFolder = value;
                OnPropertyChanged(nameof(PreviewContextFolder));
                OnPropertyChanged(nameof(PreviewVisiblePath));
            }
        }

        /// <summary>
        /// 侧边预览正在显示的文件。
        /// </summary>
        public string? PreviewFilePath
        {
            get => _previewFilePath;
            set
            {
                // Paths differing only in case count as the same file and raise nothing.
                if (string.Equals(_previewFilePath, value, StringComparison.OrdinalIgnoreCase)) return;
                _previewFilePath = value;
                OnPropertyChanged(nameof(PreviewFilePath));
                OnPropertyChanged(nameof(PreviewVisiblePath));
            }
        }

        /// <summary>
        /// 预览里是否显示源码。
        /// </summary>
        public bool PreviewSourceMode
        {
            get => _previewSourceMode;
            set
            {
                // Exact bool comparison, so assigning the current value raises no notification.
                if (_previewSourceMode == value) return;
                _previewSourceMode = value;
                OnPropertyChanged(nameof(PreviewSourceMode));
            }
        }

        /// <summary>
        /// 预览文件落在预览根目录（PreviewContextFolder，为空时回退 WorkingFolderPath）内时
        /// 返回其完整路径，否则为 null。
        /// </summary>
        public string? PreviewVisiblePath
        {
            get
            {
                var file = _previewFilePath;
                // An empty context folder falls back in the same way as null.
                var root = !string.IsNullOrEmpty(_previewContextFolder)
                    ? _previewContextFolder
                    : _workingFolderPath;
                if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(root)) return null;
                try
                {
                    // Trailing separators are trimmed so that exactly one separator is added back.
                    // For example, root "C:\Docs\" becomes "C:\Docs", so "C:\Docs\a\b.html"
                    // matches the prefix "C:\Docs\", while "C:\Docs2\x.html" does not. A file
                    // equal to the root itself also returns null.
                    var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
                    var fullFile = Path.GetFullPath(file);
                    return fullFile.StartsWith(fullRoot + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)
                        ? fullFile
                        : null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// 打开文件预览。侧边面板功能开启时交给 SidePanelRouter，否则直接设置预览文件并退出源码模式。
        /// <paramref name="path"/> 为空时忽略。
        /// </summary>
        public void OpenFilePreview(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // With the side panel enabled, PreviewFilePath and PreviewSourceMode are left
            // untouched here.
            if (SidePanelFeature.IsEnabled)
            {
                SidePanelRouter.OpenFile(path);
                return;
            }
            // The source mode is reset after the file is set, so a newly opened file always starts
            // in rendered view.
            PreviewFilePath = path;
            PreviewSourceMode = false;
        }

        public void CloseFilePreview()
        {
            if (SidePanelFeature.IsEnabled)
            {
                SidePanelRouter.CloseFile(null);
                return;
            }
            PreviewFilePath = null;
            PreviewSourceMode = false;
        }

        /// <summary>
        /// 登记一次成功落盘的云端附件。
        /// <para>
        /// 取 <paramref name="absFilePath"/> 的父目录塞到 MRU 头部，超过 <see cref="MaxAttachmentDirs"/> 截掉。
        /// 大小写不敏感去重。
        /// </para>
        /// </summary>
        public void RegisterAttachmentPath(string absFilePath)
        {
            // Relative paths are rejected before any normalisation.
            if (string.IsNullOrWhiteSpace(absFilePath) || !Path.IsPathRooted(absFilePath)) return;
            string dir;
            try
            {
                // For a root path such as "C:\", GetDirectoryName returns null. The resulting ""
                // makes GetFullPath throw, so the catch drops that call.
                dir = Path.GetFullPath(Path.GetDirectoryName(absFilePath) ?? "");
            }
            catch { return; }
            if (string.IsNullOrEmpty(dir)) return;

            lock (_attachmentDirsLock)
            {
                // 去重 + 头插 + 截尾
                _attachmentDirs.RemoveAll(d => string.Equals(d, dir, StringComparison.OrdinalIgnoreCase));
                // Most recent first. Registering "D:\a" into ["D:\b", "D:\A"] first removes
                // "D:\A", giving ["D:\a", "D:\b"].
                _attachmentDirs.Insert(0, dir);
                // With 8 entries, a new folder makes 9, and RemoveRange(8, 1) drops the oldest.
                if (_attachmentDirs.Count > MaxAttachmentDirs)
                    _attachmentDirs.RemoveRange(MaxAttachmentDirs, _attachmentDirs.Count - MaxAttachmentDirs);
            }
            // Logging happens outside the lock.
            Services.Logger.Info($"[Attachment] 登记附件目录: {dir}");
        }

        /// <summary>返回当前登记的附件目录快照（containment 样本之一）。</summary>
        public IReadOnlyList<string> AttachmentDirsSnapshot
        {
            get
            {
                // ToArray returns a copy, so callers can iterate it without holding the lock while
                // registration continues.
                lock (_attachmentDirsLock) return _attachmentDirs.ToArray();
            }
        }

        /// <summary>路径是否落在某个已登记的附件目录内（大小写不敏感）。</summary>
        public bool IsWithinAttachmentDir(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return false;
            string normalized;
            try
            {
                // The argument is trimmed the same way as stored entries, so "D:\a\" and "D:\a"
                // compare equal.
                normalized = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { return false; }

            lock (_attachmentDirsLock)
            {
                foreach (var dir in _attachmentDirs)
                {
                    var d = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // A path equal to a registered folder counts as inside, unlike
                    // PreviewVisiblePath, which requires a file below the root.
                    if (string.Equals(normalized, d, StringComparison.OrdinalIgnoreCase)) return true;
                    // Adding the separator stops sibling prefixes from matching: with "D:\att"
                    // registered, "D:\attic\x" is rejected.
                    if (normalized.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        private string? _activeContainerId;

        private string? _activeAgentId;

        private string? _excelFilePath;

        private H5PreviewInfo? _h5PreviewPanel;

        private PageHintBadge? _currentPageHint;

        public string? ActiveContainerId
        {
            get => _activeContainerId;
            set { _activeContainerId = value; OnPropertyChanged(nameof(ActiveContainerId)); }
        }

        public string? ActiveAgentId
        {
            get => _activeAgentId;
            set { _activeAgentId = value; OnPropertyChanged(nameof(ActiveAgentId)); }
        }

        public string? ExcelFilePath
        {
            get => _excelFilePath;
            set { _excelFilePath = value; OnPropertyChanged(nameof(ExcelFilePath)); }
        }

        public H5PreviewInfo? H5PreviewPanel
        {
            get => _h5PreviewPanel;
            set { _h5PreviewPanel = value; OnPropertyChanged(nameof(H5PreviewPanel)); }
        }

        /// <summary>
        /// 侧窗栏模式：后端推来的页面面板（open_h5）挂到当前会话的报告标签，null（close_h5）收起
        /// <paramref name="sessionId"/> 的报告（空则为当前会话的）；旧（无侧窗栏）路径下 close_h5 收起右侧的页面预览。
        /// </summary>
        public Task ApplyPagePanelAsync(H5PreviewInfo? info, string? sessionId = null)
        {
            // Three cases. With null info and no side panel, the legacy preview and page hint are
            // cleared. With null info and the side panel on, the report for sessionId is closed.
            // Otherwise the report is placed.
            if (info == null && !SidePanelFeature.IsEnabled)
            {
                // 同用户点关闭：清预览与页面提示
                H5PreviewPanel = null;
                CurrentPageHint = null;
            }
            else if (info == null)
                SidePanelRouter.CloseReport(sessionId);
            else
                SidePanelRouter.PlaceReport(SidePanelRouter.Host?.CurrentSessionId ?? "", info.Url, info.Title, info.BfpToken ?? "");
            return Task.CompletedTask;
        }

        /// <summary>旧（无侧窗栏）路径：页面预览在聊天窗右侧单窗口显示。</summary>
        public void PromoteLegacyWindowH5Preview(H5PreviewInfo info) => H5PreviewPanel = info;

        /// <summary>后端把会话重绑到规范 id 时，侧窗栏的归属先换到新会话。</summary>
        public void ReanchorToCanonical(string sessionId)
        {
            // Does nothing when the side panel is disabled.
            if (SidePanelFeature.IsEnabled) SidePanelRouter.DidSwitchSession(sessionId);
        }

        public PageHintBadge? CurrentPageHint
        {
            get => _currentPageHint;
            set { _currentPageHint = value; OnPropertyChanged(nameof(CurrentPageHint)); }
        }

        // ─── 本地 App 操作授权名单 ───
        //
        // 名单为空 = 全部应用可操作；条目比较大小写不敏感。
        // 读写都在 _authorizedApps 上加锁。
        private readonly HashSet<string> _authorizedApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>当前授权名单（只读视图）。空集合 == 全部应用都可操作。</summary>
        public IReadOnlySet<string> AuthorizedApps => _authorizedApps;

        /// <summary>授权名单变更次数。授权操作会 +1。用来区分「集合实例没变但内容变了」。</summary>
        public long AuthorizedAppsRevision
        {
            // Only the three mutators below change this, each inside the set's lock.
            get;
            private set;
        }

        /// <summary>添加授权记录并通知变更。</summary>
        public void AuthorizeApp(string nameOrId)
        {
            lock (_authorizedApps)
            {
                // Add returns false for a duplicate, leaving the revision unchanged. The
                // notification below is still raised.
                if (_authorizedApps.Add(nameOrId)) AuthorizedAppsRevision++;
            }
            // AuthorizedApps is notified on every call, whether or not the set changed, so
            // listeners can compare AuthorizedAppsRevision.
            OnPropertyChanged(nameof(AuthorizedApps));
        }

        /// <summary>移除授权记录（不在集合里时无变更）。</summary>
        public void RevokeApp(string nameOrId)
        {
            lock (_authorizedApps)
            {
                // Removing an absent name leaves the revision as it was.
                if (_authorizedApps.Remove(nameOrId)) AuthorizedAppsRevision++;
            }
            OnPropertyChanged(nameof(AuthorizedApps));
        }

        /// <summary>清空所有授权记录。</summary>
        public void ClearAuthorizedApps()
        {
            lock (_authorizedApps)
            {
                // The revision advances only when there was something to clear, so clearing an
                // empty list keeps it steady.
                if (_authorizedApps.Count > 0) AuthorizedAppsRevision++;
                _authorizedApps.Clear();
            }
            OnPropertyChanged(nameof(AuthorizedApps));
        }

        /// <summary>按进程名查询某应用授权情况。集合为空时一律 true。</summary>
        public bool IsAppAuthorized(string processName)
        {
            lock (_authorizedApps)
            {
                // An empty list means every process is allowed. Once one app is authorised, all
                // others are refused.
                if (_authorizedApps.Count == 0) return true;
                return _authorizedApps.Contains(processName);
            }
        }
        public event System.EventHandler? NavigateToChatRequested;

        public void RequestNavigateToChat()
            => NavigateToChatRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>请求聊天窗导航到 Chat 并把指定文本作为草稿预填到输入框。</summary>
        public event System.EventHandler<string>? NavigateToChatWithDraftRequested;

        public void RequestChatWithDraft(string draft)
            => NavigateToChatWithDraftRequested?.Invoke(this, draft);

        /// <summary>请求聊天窗导航到 Office（办公室）区域。
        /// capabilityId 指定要落位的能力，null 表示默认列表。</summary>
        public event System.EventHandler<string?>? NavigateToOfficeRequested;

        public void RequestNavigateToOffice(string? capabilityId)
            => NavigateToOfficeRequested?.Invoke(this, capabilityId);

        /// <summary>Data Intelligence 待执行的提问。</summary>
        public string? PendingDataQuestion { get; set; }

        /// <summary>请求切换到指定全屏 Tab（value = "home"/"chat"/"mainui"）。</summary>
        public event System.EventHandler<string>? NavigateToTabRequested;

        public event System.EventHandler<DesignNavTarget>? NavigateToDesignWebRequested;

        public void RequestNavigateToDesignWeb(DesignNavTarget target)
            => NavigateToDesignWebRequested?.Invoke(this, target);

        /// <summary>设计页开关开启时请求导航到设计页并返回 true，否则返回 false。</summary>
        public bool TryNavigateToDesign(DesignNavTarget target)
        {
            // The "tab_design_web" flag gates the request. When it is off, no event is raised.
            if (!FeatureConfig.IsEnabled("tab_design_web")) return false;
            RequestNavigateToDesignWeb(target);
            return true;
        }

        public void RequestNavigateToTab(string tab)
            => NavigateToTabRequested?.Invoke(this, tab);

        /// <summary>请求打开图片素材库。</summary>
        public event System.EventHandler<string>? OpenAssetLibraryRequested;
        public void RequestOpenAssetLibrary(string? path)
        {
            // The null-forgiving operator passes a null path straight to handlers, even though the
            // event is typed as string.
            OpenAssetLibraryRequested?.Invoke(this, path!);
        }

        public event EventHandler<bool>? AuthenticationChanged;

        /// <summary>重新登录后触发。</summary>
        public event EventHandler? AccountReauthenticated;

        public void RaiseAccountReauthenticated()
            => AccountReauthenticated?.Invoke(this, EventArgs.Empty);

        public event EventHandler<string>? ErrorAlertRequested;

        public void RequestErrorAlert(string message)
        {
            // Without a running Application the dispatcher is null, and the event is raised on the
            // calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // Re-enters on the UI thread, so handlers always run there when a dispatcher
                // exists.
                dispatcher.InvokeAsync(() => RequestErrorAlert(message));
                return;
            }

            ErrorAlertRequested?.Invoke(this, message);
        }

        public void ShowBubble(string message, BubbleType type, int durationMs = 3000)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // The whole call, including timer creation, is replayed on the UI thread, because
                // DispatcherTimer must be created there.
                dispatcher.InvokeAsync(() => ShowBubble(message, type, durationMs));
                return;
            }

            BubbleMessage = message;
            BubbleType = type;
            IsBubbleVisible = true;

            // A durationMs of zero or less leaves the bubble shown until HideBubble. With no
            // dispatcher, no timer is created either.
            if (durationMs > 0 && dispatcher != null)
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(durationMs)
                };
                // The timer stops itself on its first tick, so it hides the bubble once, after
                // durationMs, for example 3000 ms by default.
                timer.Tick += (_, _) =>
                {
                    IsBubbleVisible = false;
                    timer.Stop();
                };
                timer.Start();
            }
        }

        public void HideBubble()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // Off the UI thread, the hide is queued asynchronously, so the bubble may still be
                // visible when this method returns.
                dispatcher.InvokeAsync(() => IsBubbleVisible = false);
                return;
            }

            IsBubbleVisible = false;
        }

        /// <summary>
        /// The toolkit calls this hook only after IsAuthenticated actually changes, so assigning
        /// the same value raises nothing.
        /// </summary>
        partial void OnIsAuthenticatedChanged(bool value)
        {
            AuthenticationChanged?.Invoke(this, value);
        }

        /// <summary>
        /// H5 预览面板信息（右侧边栏 WebView 显示）
        /// </summary>
        public record H5PreviewInfo(
            string Url,
            string Title,
            string? BfpToken = null);
    }
}
