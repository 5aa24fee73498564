/*
 * Builds the main shell window by storing the injected services and subscribing to their events in
 * the constructor, then laying out the sidebar, side panel, login overlay and update banner. Event
 * handlers almost always hop onto the UI thread through Dispatcher.InvokeAsync before touching
 * controls or tab state. Subscriptions are made before InitializeComponent, but handlers that
 * reach named XAML elements run later through the dispatcher. The sidebar's width and mode live in
 * a shared SidebarLayoutState. Splitter drags, the toggle button and Ctrl+B change that state, and
 * ApplySidebarLayout turns it into column width, splitter look and visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace AIAssistantClient.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A one-slot semaphore, so at most one caller holds it at any time.
    /// </summary>
    private readonly SemaphoreSlim _officeOpenGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Ordinal comparison makes key lookups case-sensitive and independent of culture.
    /// </summary>
    private readonly Dictionary<string, PageHintBadge> _sidePanelHints = new Dictionary<string, PageHintBadge>(StringComparer.Ordinal);
    /// <summary>
    /// Starts as an empty list rather than null, so readers can enumerate it before any teams are
    /// fetched.
    /// </summary>
    private IReadOnlyList<(string tenantCode, string name)> _cachedTeams = new List<(string, string)>();
    /// <summary>
    /// The persona and inbox resume pushes each have their own throttle, so a push on one channel
    /// never uses up the other's window.
    /// </summary>
    private readonly PersonaResumeThrottle _personaResume = new PersonaResumeThrottle(TimeSpan.FromSeconds(2));
    private readonly Dictionary<string, string> _webChatFolders = new Dictionary<string, string>();
    private readonly WebChatSkillHandoff _webChatSkills = new WebChatSkillHandoff();
    private readonly PersonaResumeThrottle _inboxResume = new PersonaResumeThrottle(TimeSpan.FromSeconds(2));
    /// <summary>
    /// The single source of sidebar Mode and Width. Drag handlers and toggles change it, and
    /// ApplySidebarLayout reads it back.
    /// </summary>
    private readonly SidebarLayoutState _sidebarLayout = new SidebarLayoutState();
    private double _sidebarAnimCurrent = 280;
    private string _previewOperationName = string.Empty;
    private bool _loginIsPhoneTab = true;

    /// <summary>
    /// Services are stored and wired here in a fixed order. The sidebar is created only after
    /// InitializeComponent, and SelectTab(Chat) runs near the end, once every handler is attached.
    /// </summary>
    public MainWindow(ChatPanelView chatPanel, DesignService designService,
        MenuService menuService, ConversationService convService, AppState appState,
        ServerlessAPIClient api, UpdateCheckService updateService, ConfigManager config, SwissPptService swissPptService, OAuthManager oauthManager, FeishuQRLoginManager qrManager,
        PhoneLoginManager phoneManager, BlueprintCenterControl blueprintControl, TravelCenterControl travelControl, ExpenseCenterControl expenseControl, ExpensePreviewControl expensePreviewControl, ExpenseInvoiceDetailControl expenseInvoiceDetailControl, ExpenseTransferControl expenseTransferControl,
        SwissPptControl swissControl, WebSocketChatService chat, KnowledgeService knowledgeService,
        AssetLibraryService assetService, IngestService ingestService,
        HealthSnapshotService healthSnapshotService, SupportBundleService supportBundleService,
        DiagnosticUploadService diagnosticUploadService, CanvasService canvasService, WhaleTasksService whaleTasks, ContainerService container, ExpertService expertService, VoiceService voiceService, CliKeyService cliKeyService,
        CloudDocInboxService docInbox, CloudDocAuthService cloudDocAuth, PersonaDelegateService personaDelegate, PersonaFolderSyncer personaFolders)
    {
        _chatPanel = chatPanel;
        _container = container;
        _expertService = expertService;
        _voiceService = voiceService;
        _cliKeyService = cliKeyService;
        _designService = designService;
        _menuService = menuService;
        _convService = convService;
        _appState = appState;
        _api = api;
        _updateService = updateService;
        _config = config;
        // 设置里切 pref ⇒ 侧栏/宿主形态随之切
        _config.WebChatModeChanged += () => _ = Dispatcher.InvokeAsync(() =>
        {
            // A pending skill selection belongs to the old host form, so it is dropped whenever
            // the web-chat mode flips.
            _webChatSkills.CancelSelection();
            // Chat is re-selected only when it is already the active tab, so a mode change never
            // pulls the user away from another tab.
            if (_activeTab == NavTab.Chat) SelectTab(NavTab.Chat);
        });
        OfficeEditorRegistry.Configure(config);
        // Office 编辑壳三通道接线：聊天外链入口 / 回话叙事路由 / 开删清理。
        OfficeEditorRegistry.OpenInChatRequested = OpenOfficeFromLinkAsync;   // 拒绝原因与深链一样弹气泡
        OfficeEditorRegistry.Conversations = convService;
        OfficeEditorRegistry.AppState = appState;
        // An unknown session id is ignored. Otherwise the Chat tab is shown, and
        // SwitchConversation is called only when the target differs from the current session, so
        // the open conversation is not reloaded. The input is focused in every case.
        OfficeEditorRegistry.ActivateConversation = sid =>
        {
            var target = convService.Conversations.FirstOrDefault(c => c.Id == sid);
            if (target == null) return;
            if (_activeTab != NavTab.Chat) SelectTab(NavTab.Chat);
            if (_chat.CurrentSessionId != sid)
                convService.SwitchConversation(target);
            _chatPanel.FocusChatInput();
        };
        // 右侧面板「文件壳」的「关闭」须可否决（Office 必须实际关闭成功才让路）。
        SidePanelRouter.BeforeCloseFile = OfficeEditorRegistry.ClosePathAsync;
        _swissPptService = swissPptService;
        _oauthManager = oauthManager;
        _qrManager = qrManager;
        _phoneManager = phoneManager;

        _blueprintControl = blueprintControl;
        _travelControl = travelControl;
        _expenseControl = expenseControl;
        _expensePreviewControl = expensePreviewControl;
        _expenseInvoiceDetailControl = expenseInvoiceDetailControl;
        _expenseTransferControl = expenseTransferControl;
        _swissControl = swissControl;
        _chat = chat;
        // Every change of CurrentSessionId cancels the skill selection. The embedded web chat
        // follows only in web-chat mode, while Chat is active and the control exists.
        _chat.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(WebSocketChatService.CurrentSessionId))
                _webChatSkills.CancelSelection();
            // web-chat 模式下，内嵌 ai-assistant-web 的当前对话也跟着切（对话切换是独立选择，不复用 NavigateToSessionAsync）
            // 反向同步见 WebSiteChatControl.OnHostSessionChanged
            if (args.PropertyName == nameof(WebSocketChatService.CurrentSessionId)
                && _activeTab == NavTab.Chat && UseWebChat && _webChatControl != null)
                _ = Dispatcher.InvokeAsync(() => _webChatControl.NavigateToSessionAsync(_chat.CurrentSessionId));
        };
        // The web control is told about skill changes without waiting; if the control has not been
        // created yet, the change is not forwarded.
        _webChatSkills.Changed += () => _ = Dispatcher.InvokeAsync(() =>
        {
            if (_webChatControl != null) _ = _webChatControl.PostChatSkillChangedAsync();
        });
        // Two handlers are attached to the tenant change. Clear runs directly on the raising
        // thread, while the settings reload is queued to the UI thread and happens only if Prefs
        // is showing.
        _config.TenantCodeChanged += _webChatSkills.Clear;
        _config.TenantCodeChanged += () => _ = Dispatcher.InvokeAsync(() =>
        {
            if (_settingsWebControl != null && _activeTab == NavTab.Prefs) ReloadSettingsPage();
        });
        // 添加账号（已登录时再登录另一企业）：走团队菜单切换的同一路径重初始化，并按新账号重拉团队菜单。
        _appState.AccountReauthenticated += (_, _) =>
        {
            _webChatSkills.Clear();
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // As the team switch does, the old enterprise's Office editors close first (the login has already switched).
                await OfficeEditorRegistry.CloseAllAsync();
                await ApplyTenantSelectionAsync(_config.TenantCode ?? "", _config.TenantName ?? "", true);
                await RefreshTeamMenuAsync();
            });
        };
        _knowledgeService = knowledgeService;
        _assetService = assetService;
        _ingestService = ingestService;
        // Chat is always selected before the files are handed over, so the message created by the
        // ingest appears in a visible panel.
        _ingestService.SendHandler = async (text, paths) =>
        {
            // 起草根 entry 统一行为：即发(自动发送模式)时切到对话 Tab，让用户看得到自发消息气泡；
            // 仅带附件时无条件切换，保持原行为
            SelectTab(NavTab.Chat);
            await _chatPanel.IngestFilesAsync(text, paths);
        };
        _healthSnapshotService = healthSnapshotService;
        _supportBundleService = supportBundleService;
        _diagnosticUploadService = diagnosticUploadService;
        _canvasService = canvasService;
        _whaleTasks = whaleTasks;
        _whaleTasks.OpenBoardRequested += (_, taskId) => _ = Dispatcher.InvokeAsync(() => OpenWhaleWeb(taskId));
        _whaleTasks.WebChanged += m => _ = Dispatcher.InvokeAsync(() => ForwardTasksChanged(m));
        _docInbox = docInbox;
        _personaDelegate = personaDelegate;
        _personaFolders = personaFolders;
        _personaFolders.Changed += e => _ = Dispatcher.InvokeAsync(() => ForwardPersonaLocalFolderChanged(e));
        // The sidebar is reached with ?. because it is created only further down; a badge event
        // that arrives earlier updates just the taskbar.
        _personaDelegate.BadgeChanged += () => _ = Dispatcher.InvokeAsync(() =>
        {
            _sidebar?.SetPersonaBadge(_personaDelegate.Total);
            UpdateTaskbarBadge();   // app 角标内含委派未读
        });
        _personaDelegate.OpenWebRequested += path => _ = Dispatcher.InvokeAsync(() => OpenPersonaWeb(path));
        _personaDelegate.WebChanged += m => _ = Dispatcher.InvokeAsync(() => ForwardPersonaChanged(m));
        _chat.TodoWebChanged += payload => _ = Dispatcher.InvokeAsync(() => ForwardTodoChanged(payload));
        _cloudDocAuth = cloudDocAuth;
        // 文档 chip 点击 → 独立窗口；副作用在此（消费方），InboxService 保持纯缓存
        _docInbox.OpenDocRequested += (_, t) => _ = Dispatcher.InvokeAsync(() =>
            CloudDocWindow.Open(t.DocId, _config, _cloudDocAuth, null, t.ThreadId, t.BlockId));
        _docInbox.MentionPushed += () => _ = Dispatcher.InvokeAsync(() => ForwardDocInboxChanged("mention"));

        // Named XAML elements such as ExpensePreviewHost and SidebarHost exist only after this
        // call, so host content and sidebar setup must follow it.
        InitializeComponent();

        ExpensePreviewHost.Content = _expensePreviewControl;
        ExpenseInvoiceDetailHost.Content = _expenseInvoiceDetailControl;
        ExpenseTransferHost.Content = _expenseTransferControl;
        // If any of the three expense controls is shown or hidden, the center host's visibility is
        // worked out again.
        _expensePreviewControl.IsVisibleChanged += (_, _) => UpdateCenterHostVisibility();
        _expenseInvoiceDetailControl.IsVisibleChanged += (_, _) => UpdateCenterHostVisibility();
        _expenseTransferControl.IsVisibleChanged += (_, _) => UpdateCenterHostVisibility();

        // Setup sidebar
        _sidebar = new AppSidebarControl(_convService, _container, _appState, _api, _expertService, _config);
        _sidebar.NewNormalConversationRequested += async (_, _) =>
        {
            SelectTab(NavTab.Chat);
            await _convService.CreateConversationAsync();
        };
        _sidebar.CapabilitySelected += (_, cap) => OnSidebarCapability(cap);
        _sidebar.ConversationSelected += (_, conv) => OpenConversationFromSidebar(conv);
        _sidebar.ProjectSelected += (_, proj) => OpenProject(proj);
        _sidebar.ExpertSelected += (_, ex) => OpenExpert(ex);
        _sidebar.UsageRequested += (_, _) => SelectTab(NavTab.Usage);
        _sidebar.SettingsRequested += (_, _) => SelectTab(NavTab.Prefs);
        // When the web settings page exists, it opens its about section. Otherwise the native
        // preferences control jumps to its update area.
        _sidebar.UpgradeRequested += (_, _) =>
        {
            SelectTab(NavTab.Prefs);
            if (_settingsWebControl != null) _ = _settingsWebControl.OpenAssetLibraryPathAsync("/settings?section=about");
            else _prefsControl?.NavigateToUpdate();
        };
        _sidebar.LogoutRequested += (_, _) => OnSidebarLogout();
        _sidebar.TeamSwitchRequested += async (_, t) => await OnSwitchTeamAsync(t.Code, t.Name);
        SidebarHost.Content = _sidebar;
        // Window-level: Ctrl+B 收起/展开侧栏
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        _chatPanel.HideInternalSidebar();

        // Wire expert/project back navigation from chat panel
        _chatPanel.ExpertBackRequested += (_, expertId) => OpenExpertById(expertId);
        _chatPanel.ProjectBackRequested += (_, containerId) => OpenProjectById(containerId);

        // Apply cached FeatureConfig to sidebar at startup
        var cfg = _appState.FeatureConfig;
        // A FeatureConfig cached at startup is applied only when present. Later changes arrive
        // through the PropertyChanged handler below.
        if (cfg != null) _sidebar.ApplyFeatureConfig(cfg);

        WireSidebarRail();
        WireSidePanel();
        UpdateLoginOverlay();

        // Each reaction is queued as a separate InvokeAsync, so they run on the UI thread in the
        // order they are queued. Re-selecting Chat or Experts applies feature gating again; on
        // logout only Prefs is left, for Chat.
        _appState.AuthenticationChanged += (_, authenticated) =>
        {
            Dispatcher.InvokeAsync(UpdateLoginOverlay);
            Dispatcher.InvokeAsync(UpdateUserDisplay);
            if (!authenticated)
                _webChatSkills.Clear();   // 登出清胶囊
            // Re-apply nav feature gating: refreshes App/experts visibility and reroutes if active view is hidden.
            Dispatcher.InvokeAsync(() =>
            {
                if (_activeTab is NavTab.Chat or NavTab.Experts)
                    SelectTab(_activeTab);
            });
            if (authenticated)
                Dispatcher.InvokeAsync(async () => await OnAuthenticatedAsync());
            else
            {
                // Logged out — kick user back to Chat tab (they need a fresh login)
                Dispatcher.InvokeAsync(() =>
                {
                    if (_activeTab == NavTab.Prefs)
                        SelectTab(NavTab.Chat);
                });
            }
        };

        // A QR login state change may arrive on any thread, so it is handed to the UI thread
        // before the overlay is touched.
        _qrManager.StateChanged += () => _ = Dispatcher.InvokeAsync(OnLoginQRStateChanged);

        // 冷启动：登录态恢复产生的寻址检测会在窗口构造「之前」就跑完（AppInitializer），
        // 当时这订阅还不存在，AuthenticationChanged 不会再为「已认证」这一事实补发一次 —— 会话大厅因此永远空着。
        // 构造时若已认证，主动补跑一次认证流程。
        if (_appState.IsAuthenticated)
            _ = Dispatcher.InvokeAsync(async () => await OnAuthenticatedAsync());

        UpdateUserDisplay();

        // Update display labels on login profile change
        _appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.UserName) or nameof(AppState.UserAvatarUrl) or nameof(AppState.TenantName))
                Dispatcher.InvokeAsync(UpdateUserDisplay);
            // 预览可见路径变更 → 同步右侧预览栏（顶兄弟窗口场景下切 tab 不重触发 _previewState 赋值）
            else if (e.PropertyName == nameof(AppState.PreviewVisiblePath))
                Dispatcher.InvokeAsync(() => Dispatcher.InvokeAsync(ApplyFilePreview, DispatcherPriority.Background));
            // 功能开关（启动加载、设置页「拉取最新配置」）写入即应用到界面
            else if (e.PropertyName == nameof(AppState.FeatureConfig))
                Dispatcher.InvokeAsync(() => ApplyFeatureConfig(_appState.FeatureConfig));
        };

        // Only the two update flags refresh the sidebar badge; other property changes of the
        // service are ignored.
        _updateService.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(UpdateCheckService.UpdateAvailable) or nameof(UpdateCheckService.UpdateReady))
                Dispatcher.InvokeAsync(UpdateBadge);
        };
        UpdateBadge();
        // 设置内更新区块（Prefs WebView 手动检查结果经此广播）+ 主窗口顶部横栏（无窗口主体时兜底）
        UpdateBanner.Attach(_updateService, _config);
        // The popup is reconciled whenever the banner refreshes or the window is activated,
        // deactivated, minimized or restored, and moved again whenever the center column resizes.
        UpdateBanner.Refreshed += (_, _) => SyncUpdateBannerPopup();
        CenterColumn.SizeChanged += (_, _) => PositionUpdateBannerPopup();
        Activated += (_, _) => SyncUpdateBannerPopup();
        // 回前台兜底：后台期间 CdnSiteWatcher 推送（staging ready 链路的前半段）若被 WebSocket/进程状态
        // 吞掉，用户又从不打开设置页，深更新横幅就不出现。激活时确定性兜一次 Check；60s 限流防连点。
        Activated += (_, _) => _updateService.CheckIfStale();
        Deactivated += (_, _) => SyncUpdateBannerPopup();
        StateChanged += (_, _) => SyncUpdateBannerPopup();
        SyncUpdateBannerPopup();
        LoginUpdateBanner.Attach(_updateService, _config, loginPageMode: true);

        // Wire navigation handlers
        _appState.NavigateToChatRequested += (_, _) =>
            Dispatcher.InvokeAsync(() => SelectTab(NavTab.Chat));
        _appState.NavigateToOfficeRequested += (_, capId) =>
            Dispatcher.InvokeAsync(() => { SelectTab(NavTab.Office); _officeControl?.NavigateTo(capId); });
        _appState.NavigateToChatWithDraftRequested += (_, draft) =>
            Dispatcher.InvokeAsync(async () =>
            {
                SelectTab(NavTab.Chat);
                await _chatPanel.PrefillDraftAsync(draft);
            });
        // onNavigate(make) → 切到侧栏内嵌的大网页（独立三栏，与原生右栏脱钩）
        _appState.NavigateToDesignWebRequested += (_, target) =>
            Dispatcher.InvokeAsync(() => { OpenDesignWeb(target); BringSelfToFront(); }); // 置前零参
        _appState.OpenAssetLibraryRequested += (_, path) =>
            Dispatcher.InvokeAsync(() => OpenAssetLibraryWeb(path));
        _appState.NavigateToTabRequested += (_, tab) =>
            Dispatcher.InvokeAsync(() =>
            {
                // A null tab becomes "", and names are compared in lower case, so "Tasks" opens
                // the task window. Unknown names, "" included, return before the window is brought
                // forward.
                switch ((tab ?? "").ToLowerInvariant())
                {
                    case "design":
                        // 顶层设计 Tab 即新设计 web，按当前活跃会话交接启动
                        if (!_appState.TryNavigateToDesign(new DesignNavTarget()))
                            SelectTab(NavTab.Design);
                        break;
                    case "designweb": SelectTab(NavTab.DesignWeb); break;    // 独立侧栏设计（后门保留，不在侧栏 pinTabs 暴露）
                    case "chat": SelectTab(NavTab.Chat); break;
                    case "whale": case "tasks": OpenWhaleWeb(null); break;   // 「我的任务」独立窗口
                    case "data": SelectTab(NavTab.Data); break;
                    case "my-todos": SelectTab(NavTab.Projects); _projectsCenter?.SelectMyTodos(); break;
                    case "usage": SelectTab(NavTab.Usage); break;
                    case "office": SelectTab(NavTab.Office); break;
                    case "canvas":
                        // 鲸宝 canvas_analysis 完成确认按钮
                        if (!_appState.TryNavigateToDesign(new DesignNavTarget(Page: "teamSpace")))
                            SelectTab(NavTab.Design);   // teamSpace 经共享设计网页查看（顶层设计 Tab）
                        break;
                    case "prefs":
                    case "settings": SelectTab(NavTab.Prefs); break;
                    default: return; // unknown → no window update
                }
                // Ensure window is visible and in foreground when triggered by voice command
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Show();
                Activate();
                // Setting Topmost on and straight off again raises the window to the top of the
                // Z-order without leaving it pinned there.
                Topmost = true;
                Topmost = false;   // Quick topmost flash to force Z-order bump
            });
        // 同一时刻只弹一个错误对话框，防止对话框叠满。
        _appState.ErrorAlertRequested += (_, msg) =>
            Dispatcher.InvokeAsync(() =>
            {
                // MessageBox.Show is modal and pumps the dispatcher, so alerts queued while it is
                // open run, see the flag and are dropped rather than stacked.
                if (_errorAlertShowing) return;
                _errorAlertShowing = true;
                MessageBox.Show(this, msg, "服务异常", MessageBoxButton.OK, MessageBoxImage.Warning);
                _errorAlertShowing = false;
            });

        SelectTab(NavTab.Chat);

        // Mica needs the window handle, which exists from SourceInitialized onward. The result is
        // kept so that dark-mode changes re-sync the backdrop only when Mica is actually on.
        SourceInitialized += (_, _) => _micaEnabled = WindowBackdrop.TryEnableMica(this, ThemeManager.Shared.IsDarkMode);
        // Refresh highlight colors when dark mode changes (button colors are hardcoded, not DynamicResource)
        ThemeManager.Shared.DarkModeChanged += isDark => Dispatcher.InvokeAsync(() =>
        {
            UpdateNavHighlight();
            // Mica 重绘必须跟随深色开关（配置/OS 主题均可触发）
            if (_micaEnabled)
                WindowBackdrop.SyncDarkMode(this, isDark);
        });

        // Reconcile PENDING design results whenever window regains focus
        Activated += (_, _) => { _ = _designService.ReconcilePendingResultsAsync(); };

        // 窗口激活时若对话列表距上拉已陈旧就重拉 —— 修「长时间运行中本地
        // 重拉终身失效」的失联。激活触发（覆盖「隔夜/长睡后开窗口」）由 ExpertService.ReloadOnActivateIfStale
        // 内部节流（开窗自触发 ~覆盖冷启动未登录拉）；只竖亮信号，视图可见性与重复 Refresh 已在 Service 内把守。
        Activated += (_, _) =>
        {
            if (_appState.IsAuthenticated)
                _expertService.ReloadOnActivateIfStale();
        };

        // 激活 = web-chat「激活资源通知」→ 未读态移除。
        // 推送：扇出给专家「产品文档与通知」根节点 web（活跃网页激活收件/获焦上报 →
        // peek）+ Office 壳（OfficeEditorRegistry）+ 文档 chip 面板；resume 统一走 2s FocusResumeGate，不补抖。
        Activated += (_, _) =>
        {
            // Environment.TickCount64 gives milliseconds since system start, a clock that only
            // moves forward, used as the current time. A false answer skips the inbox resume push
            // entirely.
            if (!_inboxResume.ShouldPush(TimeSpan.FromMilliseconds(Environment.TickCount64))) return;
            ForwardDocInboxChanged("resume");
        };

        // 设委派 web 按需补发 badge/todo/progress：节流放行与 React 3s+visibility 双门禁同口径（节流窗口内被吞）；resume 补发优先接下。
        Activated += (_, _) =>
        {
            if (!_personaResume.ShouldPush(TimeSpan.FromMilliseconds(Environment.TickCount64))) return;
            ForwardPersonaChanged(PersonaChangedMessage.Resume());
            // resume 补发也要重拉角标，idle 闲置后冷度若已超 HOT 5min 则重拉一次
            if (_appState.IsAuthenticated && _appState.FeatureConfig.IsEnabled("tab_self_persona"))
                _personaDelegate.RefreshBadgeAsync();
        };
    }

    /// <summary>
    /// A WPF Popup is its own top-level window, so it is kept open only while the banner is
    /// visible, the window is active and it is not minimized. It is positioned before being opened.
    /// </summary>
    private void SyncUpdateBannerPopup()
    {
        bool shouldOpen = UpdateBanner.Visibility == Visibility.Visible
                          && IsActive
                          && WindowState != WindowState.Minimized;
        if (shouldOpen) PositionUpdateBannerPopup();
        UpdateBannerPopup.IsOpen = shouldOpen;
    }

    private void PositionUpdateBannerPopup()
    {
        // A width of zero or less means the column has not been laid out yet, so no offset is
        // computed.
        double width = CenterColumn.ActualWidth;
        if (width <= 0) return;

        // 顶部横栏按内布局居中，别直接对齐主窗口 X=0。
        double contentWidth = Math.Max(240, Math.Min(620, width - 32));
        UpdateBannerPopupRoot.Width = contentWidth;
        UpdateBannerPopup.HorizontalOffset = (width - (contentWidth + 32)) / 2;
        UpdateBannerPopup.VerticalOffset = 0;
    }

    private void UpdateUserDisplay()
    {
    }

    private void UpdateBadge()
    {
        // The staged version is passed only when an update is ready; otherwise the sidebar gets
        // null.
        _sidebar?.SetUpdateState(_updateService.UpdateAvailable, _updateService.UpdateReady, _updateService.UpdateReady ? _updateService.StagedVersion : null);
    }

    // ── Sidebar Collapse / 收缩（隐藏 ↔ 图标 ↔ 拖拽展开）──
    private bool _sidebarCollapsed => _sidebarLayout.Mode == SidebarMode.Hidden;
    private bool _railMode => _sidebarLayout.Mode == SidebarMode.Icons;
    private double _sidebarRestoreWidth => _sidebarLayout.ExpandedWidth;
    private void SidebarSplitter_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        _sidebarInDrag = true;
        // ActualWidth 在 hover 过渡中会抖动 + 解析这个值在主线程跑，与 MouseMove 干扰会触发 GDI+ HDC 死锁
        // 改用 Mouse.GetPosition(...).X 绝对位置（DragDelta 处理）
        _sidebarLayout.BeginDrag(Mouse.GetPosition(MainSplitGrid).X);
    }
    private void SidebarSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // When the drag crosses into a different mode, the layout is animated. Within the same
        // mode the width is set directly, but only when no animation is running, so the two never
        // fight over the column.
        var beforeMode = _sidebarLayout.Mode;
        _sidebarLayout.DragTo(Mouse.GetPosition(MainSplitGrid).X);
        if (beforeMode != _sidebarLayout.Mode) { ApplySidebarLayout(true); return; }
        if (!_sidebarAnimating) ApplySidebarLayout(false);
    }
    private void SidebarSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _sidebarInDrag = false;
        // A cancelled drag is passed to EndDrag and then animated, so the sidebar moves back from
        // the dragged width to the state's width.
        _sidebarLayout.EndDrag(e.Canceled);
        if (e.Canceled) { ApplySidebarLayout(true); return; }
        if (!_sidebarAnimating) ApplySidebarLayout(false);
    }

    private void ToggleSidebarBtn_Click(object sender, RoutedEventArgs e) => ToggleSidebar();

    private void ToggleSidebar()
    {
        // Both the button and the Ctrl+B handler come here, so the toggle always animates.
        _sidebarLayout.Toggle();
        ApplySidebarLayout(animate: true);
    }

    private void ExpandCompactSidebar()
    {
        _sidebarLayout.Expand();
        ApplySidebarLayout(animate: true);
    }

    private void UpdateSidebarToggleLabel()
    {
        // Only the Expanded mode offers to shrink to icons. Icons and Hidden both offer to expand,
        // and the shortcut is added to the tooltip only.
        var tip = _sidebarLayout.Mode == SidebarMode.Expanded ? "收为图标栏" : "展开侧栏";
        ToggleSidebarBtn.ToolTip = tip + " (Ctrl+B)";
        AutomationProperties.SetName(ToggleSidebarBtn, tip);
    }

    private void ApplySidebarLayout(bool animate)
    {
        // The sidebar control draws its compact form in both rail and hidden modes.
        _sidebar.IsCompact = _railMode || _sidebarCollapsed;
        // The rail pin is reset whenever the layout is applied.
        _sidebar.SetRailPin(false, false);

        // MinWidth is cleared first so that an animation or direct width can go below the usual
        // minimum. It is set again on the direct path below.
        SidebarCol.MinWidth = 0;
        SidebarCol.MaxWidth = 460;
        // When hidden, the splitter is 12 wide, has no margin and uses the rail brush, so it stays
        // visible as a handle to drag. When shown, the 8-wide splitter with margins of −3 and −4
        // takes up 8−3−4 = 1 unit of layout.
        SidebarSplitter.Width = _sidebarCollapsed ? 12 : 8;
        SidebarSplitter.Margin = _sidebarCollapsed
            ? new Thickness(0)
            : new Thickness(-3, 0, -4, 0);
        if (_sidebarCollapsed)
            SidebarSplitter.SetResourceReference(Control.BackgroundProperty, "NavRailBrush");
        else
            SidebarSplitter.Background = Brushes.Transparent;
        UpdateSidebarToggleLabel();

        // Without animation the width is set at once, the host is collapsed only when hidden, and
        // MinWidth becomes 0 for a zero width, 64 in rail mode, or SidebarMinWidth otherwise.
        if (animate) AnimateSidebarTo(_sidebarLayout.Width, _sidebarCollapsed);
        else { SidebarCol.Width = new GridLength(_sidebarLayout.Width); SidebarHost.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible; SidebarCol.MinWidth = _sidebarLayout.Width == 0 ? 0 : (_railMode ? 64 : SidebarMinWidth); }
    }
}
