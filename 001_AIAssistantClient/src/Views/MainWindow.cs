/*
 * Manages the main window's right-hand side panel: which owner it belongs to (a chat session, or
 * the project page's preview folder), how its container, WebView pool and router are wired, and
 * how grid columns and the window's minimum width follow what it shows. WireSidePanel runs once to
 * install callbacks and restore the saved panel width. After that, router changes, session
 * switches, preview-folder changes, center-content swaps, resizes, theme and cloud PC state
 * changes all lead into RefreshSidePanel or ApplySidePanelLayout on the dispatcher.
 * RefreshSidePanel reconciles the WebView pool, lays out, renders, then registers the owner's
 * ready WebView and its page hint. A drag flag stops layout while the splitter moves, and the
 * dragged width is saved to config when the drag ends.
 */
using AIAssistantClient.Services;
using AIAssistantClient.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics; // For Stopwatch
using System.ComponentModel;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Text.Json;
using AIAssistantClient.Views.SidePanel;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Views;

/// <summary>
/// 主窗口。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Config key for the user's dragged panel width, read once in WireSidePanel and written each
    /// time a drag completes.
    /// </summary>
    private const string SidePanelWidthKey = "side_panel_width";
    private SidePanelContainerControl? _sidePanel;
    /// <summary>
    /// Null means the user has not set a width; only a positive saved value is restored.
    /// </summary>
    private double? _sidePanelUserWidth;
    /// <summary>
    /// True while the splitter is being dragged; ApplySidePanelLayout returns early so it does not
    /// overwrite the column mid-drag.
    /// </summary>
    private bool _sidePanelInDrag;
    /// <summary>
    /// Tab id whose WebView is currently registered with WebViewRegistry; the hint callback and
    /// SyncSidePanelRegistry both compare against it.
    /// </summary>
    private string? _sidePanelRegistryTab;
    /// <summary>
    /// Set while a cloud PC refit is queued, so repeated layout passes queue at most one.
    /// </summary>
    private bool _cloudPcRefitPending;

    private readonly ChatPanelView _chatPanel;
    private readonly DesignService _designService;
    private readonly MenuService _menuService;
    private readonly ConversationService _convService;
    private readonly AppState _appState;
    private readonly ServerlessAPIClient _api;
    private readonly UpdateCheckService _updateService;
    private readonly ConfigManager _config;
    private readonly SwissPptService _swissPptService;
    private readonly OAuthManager _oauthManager;
    private readonly FeishuQRLoginManager _qrManager;
    private readonly PhoneLoginManager _phoneManager;
    private bool _tenantPickerInFlight;
    private readonly BlueprintCenterControl _blueprintControl;
    private readonly TravelCenterControl _travelControl;
    private readonly ExpenseCenterControl _expenseControl;
    private readonly ExpensePreviewControl _expensePreviewControl;
    private readonly ExpenseInvoiceDetailControl _expenseInvoiceDetailControl;
    private readonly ExpenseTransferControl _expenseTransferControl;
    private readonly SwissPptControl _swissControl;
    private readonly WebSocketChatService _chat;
    private readonly KnowledgeService _knowledgeService;
    private readonly AssetLibraryService _assetService;
    private readonly IngestService _ingestService;
    private readonly HealthSnapshotService _healthSnapshotService;
    private readonly SupportBundleService _supportBundleService;
    private readonly DiagnosticUploadService _diagnosticUploadService;
    private readonly CanvasService _canvasService;
    private readonly WhaleTasksService _whaleTasks;
    private readonly ContainerService _container;
    private readonly ExpertService _expertService;
    private readonly VoiceService _voiceService;
    private readonly CliKeyService _cliKeyService;
    private readonly CloudDocInboxService _docInbox;
    private readonly PersonaDelegateService _personaDelegate;
    private readonly PersonaFolderSyncer _personaFolders;
    private readonly CloudDocAuthService _cloudDocAuth;
    private bool _errorAlertShowing;
    private AppSidebarControl? _sidebar;
    private string? _openedProjectId;
    private ProjectSessionListControl? _projectListControl;
    private string? _openedExpertId;
    private ExpertSessionListControl? _expertListControl;
    private DataAnalysisCenterControl? _dataControl;
    private UsageCenterControl? _usageControl;
    private DesignCenterControl? _designControl;
    private DesignWebControl? _designWebControl;
    private DesignWebControl? _projectsWebControl;
    private DesignWebControl? _personaWebControl;
    private NotificationManager? _notificationManager;
    private OfficeCenterControl? _officeControl;
    private PreferencesControl? _prefsControl;
    private DesignWebControl? _settingsWebControl;
    private SettingsHostAdapter? _settingsAdapter;
    private bool _settingsUseNative;
    private SettingsPageControl? _settingsPage;
    private DispatcherTimer? _settingsHandshakeTimer;
    private KnowledgeCenterControl? _knowledgeControl;
    private DesignWebControl? _assetsWebControl;
    private DesignWebControl? _webChatControl;
    private VoiceModeController? _webChatVoice;
    private Action? _webChatVoiceCancel;
    private string? _webChatPendingFolder;
    private bool _webChatOnExperts;
    private string? _pendingWebExpertId;
    private SceneHallControl? _sceneHallControl;
    private MyProjectsCenterControl? _projectsCenter;
    private MyExpertsCenterControl? _expertsCenter;
    private NavTab _activeTab;

    private const double SidebarMinWidth = 280;
    private const int SidebarAnimMs = 160;
    private bool _sidebarAnimating;
    private bool _sidebarInDrag;
    private int _sidebarAnimGen;
    private FilePreviewControl? _previewControl;
    private int _previewAnimationGeneration;
    private double _lastPreviewWidth;
    private bool _previewIsOpen;
    private DispatcherTimer? _appToastTimer;
    private int _appToastGeneration;
    private Stopwatch? _previewOperationWatch;

    private DesignNavTarget? _lastDesignWebNav;
    private bool _assetsWebControlShownOnce;

    /// <summary>
    /// PreserveSig keeps the HRESULT as the int return value instead of turning failures into
    /// exceptions.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
    // ── GetDpiForMonitor（Shcore.dll，Windows 8.1+）──
    private const int MDT_EFFECTIVE_DPI = 0;
    /// <summary>
    /// Effective per-monitor DPI, queried with MDT_EFFECTIVE_DPI; the int result is an HRESULT.
    /// </summary>
    [DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(IntPtr hwnd);
    private bool _maxFromValid;
    private WINRECT _maxFromMonitor;
    private WINRECT _maxFromWork;
    private bool _micaEnabled;
    /// <summary>
    /// Win32 flag for MonitorFromWindow that picks the nearest monitor when the window lies on
    /// none.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    // SetWindowPos 标志
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;

    private bool _loginPhoneInProgress; // 手机登录进行中防重复点击
    private DispatcherTimer? _loginCountdownTimer; // 倒计时定时器
    private int _loginCountdownRemaining; // 倒计时剩余秒数

    #region ═══ 右侧面板 ═══

    /// <summary>当前右侧面板的归属者：聊天页按会话，项目页按预览目录；其余为 null。</summary>
    private PanelOwner? CurrentSidePanelOwner()
    {
        // Both the native chat panel and the web chat page are keyed by the current session; with
        // no session id there is no owner, so no panel.
        if (CenterHost.Content == _chatPanel || (_webChatControl != null && CenterHost.Content == _webChatControl))
        {
            if (!string.IsNullOrEmpty(_chat.CurrentSessionId))
                return PanelOwner.Session(_chat.CurrentSessionId);
            return null;
        }
        // The project page owns a panel only while a preview folder is set; standardizing the path
        // gives one owner key for one folder.
        if (_projectsCenter != null && CenterHost.Content == _projectsCenter
            && !string.IsNullOrEmpty(_appState.PreviewContextFolder))
            return PanelOwner.Project(SidePanelPaths.Standardize(_appState.PreviewContextFolder));
        return null;
    }

    /// <summary>接线右侧面板容器：路由、WebView 池、拖拽宽度与各类刷新事件。</summary>
    private void WireSidePanel()
    {
        // Non-file tabs can always be evicted; a file tab can be evicted only while no Office
        // editor holds its URL.
        _convService.SidePanels.CanEvict = tab =>
            tab.Kind != SidePanelKind.File || !OfficeEditorRegistry.IsHeld(tab.Url);
        // The router is configured even with the feature gate closed; everything after the gate
        // check runs only when it is open.
        SidePanelRouter.Configure(_convService.SidePanels,
            new SidePanelHostAdapter(_chat, _appState, CurrentSidePanelOwner));
        if (!SidePanelFeature.IsEnabled) return;

        Logger.Info("[SidePanel] 右侧面板容器：闸开（side_panel_container）");
        // Runs inline when already on the UI thread, otherwise Dispatcher.Invoke blocks the caller
        // until the action finishes.
        SidePanelProtocol.RunOnUi = action =>
        {
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Dispatcher.Invoke(action);
        };
        // Lambdas, so the current token and base URL are read at each call rather than fixed at
        // wiring time.
        SidePanelProtocol.BfpToken = () => _menuService.BfpToken;
        SidePanelProtocol.ApiBaseUrl = () => _config.ApiBaseUrl;

        var pool = SidePanelWebViewPool.Shared;
        pool.Bridge = new SidePanelBridgeHost(_chat, _appState, _config, _api);
        // Bridge events are marshalled onto the dispatcher before the pool pushes them to a tab.
        SidePanelRouter.BridgeEvent += (type, tabId) =>
            Dispatcher.InvokeAsync(() => pool.PushEvent(type, tabId));
        // Each tab's page hint is cached by tab id, but only the tab that is currently registered
        // pushes it into the chat panel, so background tabs cannot replace the visible hint.
        pool.DepsFactory = tabId => _chatPanel.CreateH5Deps(hint =>
        {
            _sidePanelHints[tabId] = hint;
            if (_sidePanelRegistryTab == tabId)
                _chatPanel.ApplyPageHint(hint);
        });
        // Evicted tabs lose their cached hint, keeping the cache in step with the pool.
        pool.Evicting += slot => _sidePanelHints.Remove(slot.TabId);

        _sidePanel = new SidePanelContainerControl(_appState, pool)
        {
            ShowToastRequested = ShowAppToast,
            CloudPc = new CloudPcControlHost(_chat, _appState, _config, CloudPcControlState.Shared),
        };
        // The container takes over PreviewHost, and the column's MaxWidth is lifted so
        // ApplySidePanelLayout alone decides the width.
        PreviewHost.Content = _sidePanel;
        PreviewHost.Visibility = Visibility.Visible;
        PreviewCol.MaxWidth = double.PositiveInfinity;
        // The chat panel's refresh hook now reloads the panel's file view if the file changed.
        _chatPanel._previewControlRefreshHook = () =>
        {
            _sidePanel?.ReloadFileIfChanged();
        };

        // A zero or negative saved width is ignored, leaving the user width null.
        if (_config.Has(SidePanelWidthKey))
        {
            double saved = _config.Get<double>(SidePanelWidthKey);
            if (saved > 0) _sidePanelUserWidth = saved;
        }

        PreviewSplitter.DragStarted += (_, _) => _sidePanelInDrag = PreviewSplitter.IsDragging;
        PreviewSplitter.DragCompleted += (_, e) =>
        {
            _sidePanelInDrag = false;
            // A cancelled drag saves nothing and restores the computed layout.
            if (e.Canceled)
            {
                ApplySidePanelLayout();
                return;
            }
            // Width is stored only while the container is actually showing for the current owner.
            if (!SidePanelRouter.IsContainerShowing(CurrentSidePanelOwner())) return;

            // Takes the column's absolute width if set, else its rendered width, and persists it;
            // dragging also ends enlarged cloud PC mode so the dragged width is used.
            _sidePanelUserWidth = PreviewCol.Width.IsAbsolute ? PreviewCol.Width.Value : PreviewCol.ActualWidth;
            _config.Set(SidePanelWidthKey, _sidePanelUserWidth.Value);
            string? token = EnlargedCloudPcToken();
            if (token != null)
                CloudPcControlState.Shared.SetEnlarged(token, false);
            ApplySidePanelLayout();
        };

        // The router's flag is passed through; true makes RefreshSidePanel empty the pool and
        // cloud PC state first.
        SidePanelRouter.Changed += reset =>
            Dispatcher.InvokeAsync(() => RefreshSidePanel(reset));
        _chat.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WebSocketChatService.CurrentSessionId))
                Dispatcher.InvokeAsync(() => RefreshSidePanel(false));
        };
        _appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.PreviewContextFolder))
                Dispatcher.InvokeAsync(() => RefreshSidePanel(false));
        };
        // Swapping the center page changes the owner, so content changes refresh the panel
        // directly rather than through the dispatcher queue.
        DependencyPropertyDescriptor
            .FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
            .AddValueChanged(CenterHost, (_, _) => RefreshSidePanel(false));
        MainSplitGrid.SizeChanged += (_, _) => ApplySidePanelLayout();
        CloudPcControlState.Shared.Changed += () => Dispatcher.InvokeAsync(ApplySidePanelLayout);
        ThemeManager.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode))
                Dispatcher.InvokeAsync(pool.InjectDarkThemeAll);
        };

        // Initial pass so the panel matches the page shown at wiring time.
        RefreshSidePanel(false);
    }

    /// <summary>按当前归属者刷新右侧面板；resetPool 时先清空 WebView 池与云电脑状态。</summary>
    private void RefreshSidePanel(bool resetPool)
    {
        // Null until WireSidePanel passes the feature gate, so every refresh is a no-op while the
        // gate is closed.
        if (_sidePanel == null) return;

        var pool = SidePanelWebViewPool.Shared;
        if (resetPool)
        {
            pool.RemoveAll();
            CloudPcControlState.Shared.Clear();
        }

        var owner = CurrentSidePanelOwner();
        // The router decides which tabs keep live WebViews and which stay warm; Reconcile brings
        // the shared pool to that plan.
        var (live, warm) = SidePanelRouter.PoolPlan();
        pool.Reconcile(live, warm);
        ApplySidebarRailState();
        ApplySidePanelLayout();
        // Owner is set before Render so the container draws the right owner's tabs.
        _sidePanel.Owner = owner;
        _sidePanel.Render();
        SyncSidePanelRegistry(owner);
        // A second layout pass at Loaded priority runs after this render has been measured, so
        // ActualWidth values are current.
        Dispatcher.InvokeAsync(ApplySidePanelLayout, DispatcherPriority.Loaded);
    }

    /// <summary>把归属者的首个已就绪面板 WebView 登记到 WebViewRegistry，并同步页面提示。</summary>
    private void SyncSidePanelRegistry(PanelOwner? owner)
    {
        string? tabId = null;
        WebView2? web = null;
        // Candidates are tried in order; the first one that already has a pool slot is registered.
        if (owner.HasValue && SidePanelRouter.Store != null)
        {
            foreach (var candidate in SidePanelPoolPlan.RegistryCandidates(SidePanelRouter.Store.State(owner.Value)))
            {
                var slot = SidePanelWebViewPool.Shared.SlotOf(candidate);
                if (slot != null)
                {
                    tabId = candidate;
                    web = slot.Web.Web;
                    break;
                }
            }
        }

        // Same tab and same WebView as last time: nothing is re-registered or logged.
        if (tabId == _sidePanelRegistryTab && WebViewRegistry.Shared.CurrentWebView == web) return;

        Logger.Info($"[SidePanel] WebViewRegistry → {tabId ?? "nil"}（{owner?.StorageKey ?? "无归属者"}）");
        _sidePanelRegistryTab = tabId;
        // With no ready candidate this registers null.
        WebViewRegistry.Shared.Register(web);
        // A cached hint is applied; otherwise the page config and hint are cleared so the previous
        // tab's values do not linger.
        if (tabId != null && _sidePanelHints.TryGetValue(tabId, out var hint))
        {
            _chatPanel.ApplyPageHint(hint);
            return;
        }
        WebViewRegistry.Shared.CurrentPageConfig = null;
        _appState.CurrentPageHint = null;
    }

    /// <summary>按面板显示状态设置窗口最小宽度、分隔条与面板列宽（拖拽中不处理）。</summary>
    private void ApplySidePanelLayout()
    {
        if (_sidePanel == null || _sidePanelInDrag) return;

        var owner = CurrentSidePanelOwner();
        if (SidePanelRouter.IsContainerShowing(owner))
        {
            // If the owner has no active tab, control falls through to the hidden or collapsed
            // layout below.
            var tab = SidePanelRouter.Store?.State(owner.Value).ActiveTab;
            if (tab != null)
            {
                double minW = SidePanelKindInfo.MinWidth(tab.Kind);
                double sideW = SidebarCol.Width.IsAbsolute
                    ? SidebarCol.Width.Value : SidebarCol.ActualWidth;
                // Sidebar width, a 1-pixel splitter, 480 and the panel's minimum, floored at 900;
                // e.g. sidebar 280 and minimum 360 give 280+1+480+360 = 1121.
                double required = Math.Max(900, sideW + 1 + 480 + minW);
                if (MinWidth != required) MinWidth = required;

                // Uses the grid width, capped by the window's width when that is finite and
                // positive.
                double totalW = MainSplitGrid.ActualWidth;
                if (double.IsFinite(ActualWidth) && ActualWidth > 0)
                    totalW = Math.Min(totalW, ActualWidth);
                // Room left after the sidebar and splitter is passed with the user width, the
                // minimum and whether cloud PC is enlarged.
                double panelW = SidePanelLayout.PanelWidth(
                    totalW - sideW - 1,
                    _sidePanelUserWidth, minW, EnlargedCloudPcToken() != null);

                if (PreviewSplitterCol.Width != new GridLength(1)) PreviewSplitterCol.Width = new GridLength(1);
                if (PreviewSplitter.Visibility != Visibility.Visible) PreviewSplitter.Visibility = Visibility.Visible;
                if (PreviewCol.MinWidth != minW) PreviewCol.MinWidth = minW;
                if (PreviewCol.Width     != new GridLength(panelW))     PreviewCol.Width    = new GridLength(panelW);
                // Cloud PC tabs get a refit queued after each layout pass.
                if (tab.Kind == SidePanelKind.CloudPc) QueueCloudPcRefit();
                return;
            }
        }

        // Not showing: minimum width back to 900 and splitter hidden; a collapsed container keeps
        // a 28-pixel strip, otherwise the column is 0.
        if (MinWidth != 900) MinWidth = 900;
        if (PreviewSplitter.Visibility != Visibility.Collapsed) PreviewSplitter.Visibility = Visibility.Collapsed;
        if (PreviewSplitterCol.Width != new GridLength(0)) PreviewSplitterCol.Width = new GridLength(0);
        if (PreviewCol.MinWidth != 0) PreviewCol.MinWidth = 0;
        double collapsedW = SidePanelRouter.IsContainerCollapsed(owner) ? 28 : 0;
        if (PreviewCol.Width != new GridLength(collapsedW)) PreviewCol.Width = new GridLength(collapsedW);
    }

    /// <summary>云电脑面板放大时返回其视图令牌，否则返回 null。</summary>
    private string? EnlargedCloudPcToken()
    {
        // Returns a token only when the panel is showing, its active tab is cloud PC, and that
        // view is enlarged and not closed.
        var owner = CurrentSidePanelOwner();
        if (!SidePanelRouter.IsContainerShowing(owner)) return null;
        var tab = SidePanelRouter.Store?.State(owner.Value).ActiveTab;
        if (tab == null || tab.Kind != SidePanelKind.CloudPc) return null;
        var cs = CloudPcControlState.Shared;
        // The view token is derived from the tab URL and the current API base URL.
        string tok = CloudPcControl.ViewToken(tab.Url, SidePanelProtocol.ApiBaseUrl());
        return cs.IsEnlarged(tok) && !cs.IsClosed(tok) ? tok : null;
    }

    /// <summary>在 Loaded 优先级排队一次云电脑面板整理（已排队时不重复）。</summary>
    private void QueueCloudPcRefit()
    {
        if (_cloudPcRefitPending) return;
        // The flag is set before queueing; RunQueuedCloudPcRefit clears it, or later refits never
        // run.
        _cloudPcRefitPending = true;
        Dispatcher.InvokeAsync(RunQueuedCloudPcRefit, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// True when the router shows the container for the current owner.
    /// </summary>
    private bool IsSidePanelShowing() => SidePanelRouter.IsContainerShowing(CurrentSidePanelOwner());

    /// <summary>
    /// Whether the web chat route is used depends on sign-in state and the native-fallback setting.
    /// </summary>
    private bool UseWebChat => WebChatRoute.IsActive(_appState.IsAuthenticated, _config.WebChatNativeFallback);

    #endregion
}
