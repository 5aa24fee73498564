/*
 * Hosts a WPF panel that pairs an embedded WebView2 data dashboard with a chat that sends analysis
 * questions to a task API. On the first load, the WebView2 waits briefly for a dashboard token and
 * writes it into cookies and page storage. It also injects a script that reports the page's brand
 * and route back as daContext web messages. OnWebMessage turns those messages into the brand id
 * and page description that SubmitQueryAsync sends with each question; the returned task id is
 * then polled every two seconds by PollStatusAsync until the task reports done or an error code.
 * Messages live in an ObservableCollection bound to the chat list, alongside a role/content
 * history that later questions carry; both are reloaded from and saved to a per-tenant JSON file,
 * and a tenant switch clears them.
 */
namespace AIAssistantClient.Views;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using AIAssistantClient.Services;

/// <summary>
/// 数据分析 Tab：左侧 WebView2 数据看板 + 右侧 Zara 风 Chat
/// </summary>
public partial class DataAnalysisCenterControl : UserControl
{
    /// <summary>
    /// Source of the dashboard token: read on each navigation and load, and updated after a refetch
    /// triggered by a permission message.
    /// </summary>
    private readonly MenuService _menuService;
    /// <summary>
    /// Supplies the bearer token for the task API calls and refetches the dashboard token when the
    /// page reports missing permission.
    /// </summary>
    private readonly ServerlessAPIClient _api;
    private readonly ConfigManager _config;
    /// <summary>
    /// Used here only to receive token-usage deltas computed while polling.
    /// </summary>
    private readonly WebSocketChatService _chat;
    /// <summary>
    /// Carries a question queued elsewhere (PendingDataQuestion), plus error alerts and navigation
    /// requests to the office PPT page.
    /// </summary>
    private readonly Models.AppState _appState;
    /// <summary>
    /// Receives the drafted PPT prompt before navigation is requested.
    /// </summary>
    private readonly SwissPptService _ppt;

    // 数据看板 URL
    private static readonly Uri DashboardUrl = new("https://zdxpro.quanelio.com/#/");

    // 对话持久化路径：%LOCALAPPDATA%\SWork\da_chat_messages_v1_{tenant}.json（无租户时为 da_chat_messages_v1__default.json）
    private string ChatPersistPath
    {
        get
        {
            var dir  = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Recomputed on every access, so after TenantCode changes the next load or save uses
            // the new tenant's file; a blank code gives the suffix _default, which yields a double
            // underscore in the file name.
            var tenantSuffix = string.IsNullOrWhiteSpace(_config.TenantCode)
                ? "_default" : _config.TenantCode;
            // The SWork folder is not created here; SaveMessages creates it, and
            // LoadPersistedMessages simply returns when the file is absent.
            return Path.Combine(dir, "SWork", $"da_chat_messages_v1_{tenantSuffix}.json");
        }
    }

    // 共享 HttpClient（15s 超时）
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // 消息 VM 集合（直接绑到 ChatList ItemsSource）
    private readonly ObservableCollection<DaMsgVm> _messages = new();

    // 查询历史（最近 20 条，user/assistant 交替）
    private readonly List<Dictionary<string, string>> _history = new();

    // 当前品牌上下文（hash 路由解析写入；品牌随登录租户走，见 OnWebMessage）
    private string _currentBrandId = "qpl";
    /// <summary>
    /// Used until a daContext message arrives or SeedBrandFromTenant finds a mapped tenant;
    /// SubmitQueryAsync sends _currentBrandId with every question and the doc export adds it to its
    /// payload.
    /// </summary>
    private string _currentBrandName = "brimelio";

    // 当前页面上下文描述（由页面上报的 daContext 更新）
    private string _contextDescription = "";
    // 最新一次上报的页面 hash（用于 WebView2 初始化时恢复页面）
    private string _lastPageHash = "";

    /// <summary>
    /// True from SendDaMessage until FinishWaiting or a tenant switch; while set, further sends are
    /// ignored and text edits cannot enable the send button.
    /// </summary>
    private bool _isWaiting;
    /// <summary>
    /// Set when the first full initialization starts; later Loaded events only re-run the context
    /// script instead of registering handlers and navigating again.
    /// </summary>
    private bool _webViewInitialized;

    // 页面恢复防漂移：记录当前正在导航回的目标 hash 路径
    private string? _isRestoringTo;
    /// <summary>
    /// Together with _restoredTarget: once the restore target has reported, OnWebMessage accepts
    /// only that path and its sub-paths until this time passes.
    /// </summary>
    private DateTime? _restorationCooldownEnd;
    private string? _restoredTarget;

    // token 刷新重入防护：防止注入 token 后重新导航导致的 NavigationCompleted 递归
    private bool _isRefreshingToken;

    // ── 构造 ────────────────────────────────────────────────────

    public DataAnalysisCenterControl(
        MenuService menuService,
        ServerlessAPIClient api,
        ConfigManager config,
        WebSocketChatService chat,
        Models.AppState appState,
        SwissPptService ppt)
    {
        _menuService = menuService;
        _api         = api;
        _config      = config;
        _chat        = chat;
        _appState    = appState;
        _ppt         = ppt;

        // Only assigns fields, so it can run before InitializeComponent creates the named
        // controls.
        SeedBrandFromTenant();

        // Creates the named XAML elements; every line below that touches DashboardWebView,
        // DaChatList or other controls depends on this having run.
        InitializeComponent();
        // Configured before the control is loaded; the environment itself is fetched later in
        // InitWebViewAsync, before EnsureCoreWebView2Async.
        Helpers.WebView2SharedEnvironment.Configure(DashboardWebView);
        // Needs both _config and DashboardColumn, so it comes after InitializeComponent.
        RestoreDashboardWidth();

        // 绑定消息列表
        DaChatList.ItemsSource = _messages;
        // Toggles the empty-state placeholder whenever messages are added or cleared, including
        // the bulk clear on tenant switch; the visibility change is queued on the Dispatcher.
        _messages.CollectionChanged += (_, _) =>
            Dispatcher.InvokeAsync(() =>
                EmptyState.Visibility = _messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed);

        // 发送按钮启用控制
        DaInputBox.TextChanged += (_, _) =>
            DaSendBtn.IsEnabled = !string.IsNullOrWhiteSpace(DaInputBox.Text) && !_isWaiting;

        // 加载持久化消息（按当前 tenant 读）
        LoadPersistedMessages();

        // tenant 切换时重置内存状态并重新拉取消息
        _config.TenantCodeChanged += OnTenantSwitched;

        // 初始化 WebView2
        Loaded += OnLoaded;

        // Unloaded 时释放轮询计时器
        Unloaded += (_, _) => { _pollTimer?.Dispose(); _pollTimer = null; };
        // Loaded 时恢复未完成任务的轮询
        Loaded += (_, _) =>
        {
            // Restarts polling when the control is loaded again while a task is still pending:
            // Unloaded disposed the timer but left _pollTaskId and _pollVm in place.
            if (_pollTimer == null && _pollTaskId != null && _pollVm != null)
                StartPolling(_pollTaskId, _pollVm);
        };

        // IsVisibleChanged：Tab 切换回来时消费 PendingDataQuestion
        IsVisibleChanged += (_, e) =>
        {
            // On becoming visible, a question queued in app state is placed in the input box (not
            // sent) and cleared so it is consumed once.
            if ((bool)e.NewValue)
            {
                if (!string.IsNullOrEmpty(_appState.PendingDataQuestion))
                {
                    DaInputBox.Text      = _appState.PendingDataQuestion;
                    _appState.PendingDataQuestion = null;
                    DaInputBox.Focus();
                    // Moves the caret to the end so typing continues after the queued question.
                    DaInputBox.CaretIndex = DaInputBox.Text.Length;
                }
                // Background priority lets newly shown content lay out before scrolling to the
                // end.
                Dispatcher.InvokeAsync(() => ChatScroll.ScrollToEnd(),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        // 输入框边条 rest 色随主题变化（光模式柔灰 ↔ 暗模式原 #3C3C3F）
        Loaded += (_, _) => DaInputBorderBrush.Color = InputBorderRest;
        // Only IsDarkMode changes matter; the rest colour is re-read from InputBorderRest so it
        // matches the new mode.
        ThemeManager.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode))
                Dispatcher.InvokeAsync(() => DaInputBorderBrush.Color = InputBorderRest);
        };
    }

    // ── WebView2 初始化（对应 Mac initializeWebMode + injectBFPTokenIfNeeded）

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on every Loaded event; InitWebViewAsync uses _webViewInitialized to tell the first
        // call from later ones.
        await InitWebViewAsync();
        // WebView2 加载完后滚动历史会话到底部
        _ = Dispatcher.InvokeAsync(() => ChatScroll.ScrollToEnd(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Every failure during setup is caught at the end and only logged, leaving the dashboard pane
    /// empty rather than faulting the control.
    /// </summary>
    private async Task InitWebViewAsync()
    {
        try
        {
            // 1. 用共享 WebView2 环境初始化
            var env = await Helpers.WebView2SharedEnvironment.GetAsync(true);
            // Must finish before CoreWebView2 is touched; all later steps use the core object this
            // creates.
            await DashboardWebView.EnsureCoreWebView2Async(env);

            // 关闭 WebView2 自带的横滑前进/后退；旧 Runtime 不支持该属性时会抛，吞掉异常降级
            try
            {
                DashboardWebView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            }
            catch (Exception settingsEx)
            {
                Logger.Warn($"[DataAnalysis] 关闭横滑导航失败(Runtime 可能过旧): {settingsEx.Message}");
            }

            // 若已初始化过，只重新注入上下文
            if (_webViewInitialized)
            {
                // Re-run path: pushes the current token and the tenant's brand into the live page,
                // since the handlers and document-created scripts from the first run stay
                // registered.
                var tokenVal = _menuService.BfpToken ?? "";
                await DashboardWebView.CoreWebView2.ExecuteScriptAsync(BuildContextScript(tokenVal, BrandForTenant(_config?.TenantCode)));
                return;
            }

            // Set before the token wait, so a second Loaded arriving during the awaits below takes
            // the re-run path instead of registering handlers a second time.
            _webViewInitialized = true;

            // 2. 等待 BFP token 就绪（最多 6 × 500ms）
            for (int i = 0; i < 6 && string.IsNullOrEmpty(_menuService.BfpToken); i++)
                await Task.Delay(500);

            // After at most about three seconds (6 × 500 ms) setup continues with whatever token
            // exists, possibly none; InjectBfpToken then logs and skips.
            var bfpToken = _menuService.BfpToken;
            Logger.Info($"[DataAnalysis] BFP token 状态: {(string.IsNullOrEmpty(bfpToken) ? "空/未获取" : $"已获取 len={bfpToken.Length}")}");
            // InjectBfpToken is async void, so this call returns once the cookies are written and
            // does not wait for the read-back check.
            InjectBfpToken(bfpToken ?? "");

            // 3. 导航开始时把 token 写入 cookie
            DashboardWebView.CoreWebView2.NavigationStarting += (_, args) =>
            {
                var url = args.Uri ?? "";
                Logger.Info($"[DataAnalysis] NavigationStarting url={url}");
                // The broader substring test matches every URL the narrower one does, so any URL
                // containing the parent-domain text, the dashboard host included, gets its cookies
                // rewritten with the latest token.
                if (url.Contains("zdxpro.quanelio.com") || url.Contains("quanelio.com"))
                {
                    var currentToken = _menuService.BfpToken;
                    Logger.Info($"[DataAnalysis] NavigationStarting 注入 cookie，token={(string.IsNullOrEmpty(currentToken) ? "空" : $"len={currentToken.Length}")}");
                    if (!string.IsNullOrEmpty(currentToken))
                    {
                        InjectBfpToken(currentToken); // 不阻塞 NavigationStarting
                    }
                }
            };

            // The completion handler runs on the Dispatcher in a fixed order: sync buttons, skip
            // once after a token refresh, re-push context, bounce login pages, check for a
            // permission message, then add the scrollbar style.
            DashboardWebView.NavigationCompleted += (_, _) => _ = Dispatcher.InvokeAsync(async () =>
            {
                // Back/forward buttons are refreshed on every completion, including the one
                // skipped after a refresh.
                SyncNav();
                var url = DashboardWebView.Source?.ToString() ?? "";
                Logger.Info($"[DataAnalysis] NavigationCompleted url={url}");

                // token 刷新触发的导航：跳过一次，避免递归刷新
                if (_isRefreshingToken)
                {
                    // Cleared here so only the single navigation started by a refresh is skipped;
                    // the next completion runs all checks again.
                    _isRefreshingToken = false;
                    return;
                }

                // 重新发品牌 context（token 可能已更新）
                var latestToken = _menuService.BfpToken;
                // Re-running the context script on a loaded dashboard page rewrites page storage
                // with the latest token and brand.
                if (!string.IsNullOrEmpty(latestToken) && url.Contains("zdxpro.quanelio.com"))
                {
                    await DashboardWebView.CoreWebView2.ExecuteScriptAsync(BuildContextScript(latestToken, BrandForTenant(_config?.TenantCode)));
                }

                // 检测跳转到看板登录页：重新注入 token 并导航回 dashboard
                if (!string.IsNullOrEmpty(latestToken) && !url.Contains("feishu.cn") && !url.Contains("larkoffice.com"))
                {
                    // Precedence makes this A || (B && C): any URL with the hash login route, or
                    // any dashboard-host URL containing 'login', is sent back to the dashboard
                    // root; the enclosing check already excluded two external sign-in hosts.
                    if (url.Contains("/#/login") || url.Contains("login") && url.Contains("zdxpro.quanelio.com"))
                    {
                        Logger.Info("[DataAnalysis] 检测到内部登录页跳转，重新注入 token 并导航回 dashboard");
                        // Set before Navigate so the completion of that navigation is skipped; the
                        // flag is consumed at the top of the next completion.
                        _isRefreshingToken = true;
                        InjectBfpToken(latestToken);
                        DashboardWebView.CoreWebView2.Navigate(DashboardUrl.ToString());
                        return;
                    }
                }

                // 权限错误检测：页面提示「没有权限」时重新获取 BFP token 并重载
                try
                {
                    // ExecuteScriptAsync returns its result JSON-encoded, so bodyText is a quoted
                    // string literal; Contains still finds the phrase inside it.
                    var bodyText = await DashboardWebView.CoreWebView2.ExecuteScriptAsync(
                        "document.body ? document.body.innerText : ''");
                    // Logs at most the first 200 characters; a shorter result is logged whole.
                    Logger.Info($"[DataAnalysis] bodyText snippet: {bodyText[..Math.Min(200, bodyText.Length)]}");
                    if (bodyText.Contains("没有权限"))
                    {
                        // Set before the refetch so the reload below is skipped once; the else
                        // branch resets it when the refetch yields nothing, so an empty refetch
                        // does not swallow the next real navigation.
                        _isRefreshingToken = true;
                        Logger.Info("[DataAnalysis] 检测到权限错误，重新获取 BFP token");
                        var refreshedToken = await _api.FetchBfpTokenAsync();
                        Logger.Info($"[DataAnalysis] FetchBfpTokenAsync 结果: {(string.IsNullOrEmpty(refreshedToken) ? "空" : $"len={refreshedToken.Length}")}");
                        if (!string.IsNullOrEmpty(refreshedToken))
                        {
                            // Stored in the menu service first so later NavigationStarting and
                            // NavigationCompleted handlers read the new token.
                            _menuService.UpdateBfpToken(refreshedToken);
                            InjectBfpToken(refreshedToken);
                            await DashboardWebView.CoreWebView2.ExecuteScriptAsync(BuildContextScript(refreshedToken, BrandForTenant(_config?.TenantCode)));
                            DashboardWebView.CoreWebView2.Navigate(DashboardUrl.ToString());
                        }
                        else
                        {
                            _isRefreshingToken = false;
                        }
                        // Returns in both branches, so the scrollbar style is not added on a page
                        // that showed the permission message.
                        return;
                    }
                }
                catch (Exception ex) { Logger.Warn($"[DataAnalysis] NavigationCompleted 权限检测异常: {ex.Message}"); }

                // 注入统一滚动条样式（对齐 Mac injectScrollbarStyle）
                await DashboardWebView.CoreWebView2.ExecuteScriptAsync(@"
(function() {
    var id = '__swork_scrollbar_style__';
    if (document.getElementById(id)) return;
    var s = document.createElement('style');
    s.id = id;
    s.textContent = '::-webkit-scrollbar{width:6px!important;height:6px!important}' +
        '::-webkit-scrollbar-track{background:transparent!important}' +
        '::-webkit-scrollbar-thumb{background:rgba(0,0,0,.2)!important;border-radius:3px!important}' +
        '::-webkit-scrollbar-thumb:hover{background:rgba(0,0,0,.35)!important}' +
        '::-webkit-scrollbar-corner{background:transparent!important}';
    document.head.appendChild(s);
})();");
            });

            // 4. 注册 Web Message 监听（对应 Mac zdxContextHandler）
            DashboardWebView.CoreWebView2.WebMessageReceived += OnWebMessage;

            // 5. 页面加载前预注入品牌 context + scrollbar 样式
            await DashboardWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                BuildContextScript(bfpToken ?? "", BrandForTenant(_config?.TenantCode)));

            // Document-created scripts run in the order added: token and context script, then this
            // style, then the horizontal-wheel guard added next, on every new document.
            await DashboardWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function() {
    var style = document.createElement('style');
    style.textContent = '::-webkit-scrollbar{width:6px!important;height:6px!important}' +
        '::-webkit-scrollbar-track{background:transparent!important}' +
        '::-webkit-scrollbar-thumb{background:rgba(0,0,0,.2)!important;border-radius:3px!important}' +
        '::-webkit-scrollbar-thumb:hover{background:rgba(0,0,0,.35)!important}' +
        '::-webkit-scrollbar-corner{background:transparent!important}';
    (document.head || document.documentElement).appendChild(style);
})();");

            // 横滑手势兜底：横向滚动容器还能往对应方向滚 → 放行内部滚动；
            // 无处可滚（贴边）→ preventDefault，不把越界横滑漏给页面手势。
            await DashboardWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                @"
(function(){
    try {
        var s = document.createElement('style');
        s.textContent = '*{overscroll-behavior-x:none !important;} html{font-size:min(10vw,42px) !important;}';
        (document.head || document.documentElement).appendChild(s);
    } catch(e){}
    window.addEventListener('wheel', function(e){
        if (Math.abs(e.deltaX) <= Math.abs(e.deltaY)) return;  // 纵向为主，放行
        var node = e.target;
        while (node && node.nodeType === 1) {
            var ox = getComputedStyle(node).overflowX;
            if ((ox === 'auto' || ox === 'scroll') && node.scrollWidth > node.clientWidth) {
                var atLeft  = node.scrollLeft <= 0;
                var atRight = node.scrollLeft + node.clientWidth >= node.scrollWidth - 1;
                if ((e.deltaX < 0 && !atLeft) || (e.deltaX > 0 && !atRight)) return; // 还能滚，放行
            }
            node = node.parentElement;
        }
        e.preventDefault();   // 无处可滚 → 会触发前进/后退的越界横滑，拦掉
        e.stopPropagation();
    }, { capture: true, passive: false });
})();");

            // 6. HistoryChanged 更新前进/后退按钮
            DashboardWebView.CoreWebView2.HistoryChanged += (_, _) =>
                Dispatcher.InvokeAsync(SyncNav);

            // 7. 恢复上次退出时的页面：有保存的 hash 则继续该页，否则回到首页
            var targetUrl = string.IsNullOrEmpty(_lastPageHash)
                ? DashboardUrl.ToString()
                : DashboardUrl.GetLeftPart(UriPartial.Path) + _lastPageHash;

            // When a page hash has been reported, it becomes the restore target that OnWebMessage
            // uses to ignore contexts from intermediate pages.
            if (!string.IsNullOrEmpty(_lastPageHash))
            {
                // Strips leading '#' and '/' and drops the query: '#/sales/detail?x=1' becomes
                // 'sales/detail', the same normalisation OnWebMessage applies to incoming hashes.
                var hashPath = _lastPageHash.TrimStart('#').TrimStart('/');
                if (hashPath.Contains('?')) hashPath = hashPath[..hashPath.IndexOf('?')];
                _isRestoringTo = hashPath;
            }

            // Navigates to the dashboard root or to root path plus saved hash; the navigation
            // handlers above then handle cookies, context and login bounces.
            DashboardWebView.CoreWebView2.Navigate(targetUrl);
        }
        catch (Exception ex)
        {
            Logger.Error($"[DataAnalysis] WebView2 初始化失败: {ex.Message}");
        }
    }

    /// <summary>注入 BFP token cookie × 7（对齐 Mac injectBFPTokenIfNeeded），写后回读确认落地</summary>
    private async void InjectBfpToken(string token)
    {
        // Before CoreWebView2 exists there is no cookie manager, so such calls are skipped with a
        // log line rather than queued.
        if (string.IsNullOrEmpty(token) || DashboardWebView.CoreWebView2 == null)
        {
            Logger.Warn($"[DataAnalysis] InjectBfpToken 跳过: token={(string.IsNullOrEmpty(token) ? "空" : "有值")}, CoreWebView2={(DashboardWebView.CoreWebView2 == null ? "null" : "ok")}");
            return;
        }

        var cm = DashboardWebView.CoreWebView2.CookieManager;

        // Seven name/value pairs: the two authorization-style names carry a 'Bearer ' prefix, the
        // other five the raw token.
        var cookieNames = new (string name, string value)[]
        {
            ("Authorization", $"Bearer {token}"),
            ("AUTHORIZATION", $"Bearer {token}"),
            ("access_token",  token),
            ("token",         token),
            ("bfp_token",     token),
            ("userToken",     token),
            ("user_token",    token),
        };

        foreach (var (cookieName, cookieValue) in cookieNames)
        {
            // A leading-dot domain makes each cookie apply to the parent domain and its
            // subdomains, with path '/' covering every route; Secure limits sending to HTTPS.
            var cookie = cm.CreateCookie(cookieName, cookieValue, ".quanelio.com", "/");
            cookie.IsSecure = true;
            // AddOrUpdateCookie replaces an existing cookie with the same name, domain and path,
            // so repeated injections overwrite rather than accumulate.
            cm.AddOrUpdateCookie(cookie);
        }

        Logger.Info($"[DataAnalysis] InjectBfpToken 写入完成: {cookieNames.Length} 个 cookie，token len={token.Length}");

        // 写后回读：确认 cookie 实际落地，缺失的写日志告警
        try
        {
            // Reads back the cookies that would be sent to the dashboard host; this runs after the
            // caller has already continued.
            var actualCookies = await cm.GetCookiesAsync("https://zdxpro.quanelio.com/");
            var landedCookieNames = actualCookies
                .Where(c => cookieNames.Any(n => n.name == c.Name))
                .ToList();
            // Names written but not read back are listed; for example, six of seven found logs
            // '6/7' plus the one missing name.
            var missingCookieNames = cookieNames
                .Select(n => n.name)
                .Except(landedCookieNames.Select(c => c.Name))
                .ToList();
            Logger.Info($"[DataAnalysis] InjectBfpToken 回读: 找到 {landedCookieNames.Count}/{cookieNames.Length} 个，" +
                        $"found=[{string.Join(",", landedCookieNames.Select(c => c.Name))}]" +
                        (missingCookieNames.Any() ? $"，缺失=[{string.Join(",", missingCookieNames)}]" : ""));
        }
        catch (Exception readBackEx)
        {
            Logger.Warn($"[DataAnalysis] InjectBfpToken 回读失败: {readBackEx.Message}");
        }
    }

    // ── 品牌上下文（tenant 权威映射）─────────────────────────────

    /// <summary>
    /// tenant → 数据看板品牌的映射：863011 = brimelio，863013 = 卡尔；
    /// 其余租户返回空串，由调用方按原逻辑回退。
    /// </summary>
    private static string BrandForTenant(string? tenantCode) =>
        (tenantCode ?? "").Trim() switch
        {
            "863013" => "kl",
            "863011" => "qpl",
            _        => "",
        };

    /// <summary>
    /// 生成注入看板页面的「token + 品牌 + 上下文上报」脚本：
    ///   - 有 token 且位于看板域名 → 写入 localStorage/sessionStorage
    ///   - 始终 → 注入租户品牌（window.__SWORK_TENANT_BRAND），并监听路由变化上报 daContext
    /// </summary>
    private static string BuildContextScript(string bfpToken, string? tenantBrand)
    {
        // Omitted when there is no token; in the page it returns unless the host is the parent
        // domain or a subdomain. Only single quotes are escaped before embedding. indexOf is
        // case-sensitive, so only 'Authorization' gets 'Bearer '; 'AUTHORIZATION' and the other
        // seven keys get the raw token, each written to both localStorage and sessionStorage.
        var tokenBlock = string.IsNullOrEmpty(bfpToken) ? "" : $@"
(function() {{
    if (!/(^|\.)quanelio\.com$/.test(location.hostname)) return;
    var t = '{bfpToken.Replace("'", "\\'")}';
    var keys = ['token','access_token','accessToken','Authorization','AUTHORIZATION','bfp_token','userToken','user_token','PSM.token'];
    var ok = [], fail = [];
    keys.forEach(function(k) {{
        var v = k.indexOf('uthorization') >= 0 ? 'Bearer '+t : t;
        try {{ localStorage.setItem(k, v); ok.push('ls:'+k); }} catch(e){{ fail.push('ls:'+k+'('+e.message+')'); }}
        try {{ sessionStorage.setItem(k, v); ok.push('ss:'+k); }} catch(e){{ fail.push('ss:'+k+'('+e.message+')'); }}
    }});
    console.log('[DataAnalysis] BuildContextScript token注入 ok=['+ok.join(',')+'] fail=['+fail.join(',')+'] prefix='+t.slice(0,12)+'…');
}})();";

        // The brand is interpolated into a single-quoted literal and here always comes from
        // BrandForTenant, so it is 'kl', 'qpl' or empty. Empty makes detectBrand match keywords in
        // title, URL and the first 3000 body characters, in BRANDS order, falling back to 'qpl'.
        // sendContext runs 400 ms after each route change or history call (800 ms after load),
        // skips an unchanged hash, and posts brand, title, hash, decoded query parameters and a
        // dated description.
        var brandAndContextBlock = $@"
(function() {{ window.__SWORK_TENANT_BRAND = '{tenantBrand}'; }})();" + @"
(function() {
    var BRANDS = {
        qpl: ['brimelio','QPL','Quanelio','七狼','quanelio'],
        kl:  ['卡尔','KL','Karl','KARL','karl']
    };
    var _curHash = '';

    function detectBrand() {
        // 租户权威优先：登录租户已映射唯一品牌时以租户为准（对齐服务端），
        // 根治卡尔用户(863013)落在默认「brimelio·智多星」页被关键词嗅探成 qpl。
        // 仅无映射租户（如 863020）才回退页面文字嗅探，都不命中兜底 qpl。
        var tb = window.__SWORK_TENANT_BRAND || '';
        if (tb) return tb;
        var src = ((document.title||'') + ' ' + location.href + ' ' +
                   (document.body ? document.body.innerText.slice(0,3000) : '')).toLowerCase();
        for (var bid in BRANDS) {
            for (var i=0; i<BRANDS[bid].length; i++) {
                if (src.indexOf(BRANDS[bid][i].toLowerCase()) >= 0) return bid;
            }
        }
        return 'qpl';
    }

    function sendContext() {
        try {
            var brand_id   = detectBrand();
            var brand_name = brand_id === 'kl' ? '卡尔' : 'brimelio';
            var hash  = location.hash || '';
            var title = document.title || (hash.replace('#/','').split('?')[0]) || '数据看板';

            // 去重：hash 未变则跳过（过滤 SPA 重挂载噪音）
            if (hash === _curHash && _curHash !== '') return;
            _curHash = hash;

            // 解析 hash 查询参数（对齐 Mac detectBrand hash 参数提取）
            var paramStr = hash.indexOf('?') >= 0 ? hash.split('?')[1] : '';
            var params = {};
            if (paramStr) {
                paramStr.split('&').forEach(function(p) {
                    var kv = p.split('=');
                    if (kv.length >= 2) {
                        try { params[decodeURIComponent(kv[0])] = decodeURIComponent(kv.slice(1).join('=')); } catch(e){}
                    }
                });
            }

            // 文案对齐 Mac：『当前所在页：<页名>，日期：<当天日期>』（品牌名走独立标签，不进描述）
            var _d = new Date();
            var _dateStr = _d.getFullYear() + '年' +
                           ('0' + (_d.getMonth() + 1)).slice(-2) + '月' +
                           ('0' + _d.getDate()).slice(-2) + '日';
            var desc = '当前所在页：' + title + '，日期：' + _dateStr;
            var paramKeys = Object.keys(params);
            if (paramKeys.length > 0) {
                desc += '，筛选：' + paramKeys.map(function(k){ return k+'='+params[k]; }).join('，');
            }

            window.chrome.webview.postMessage(JSON.stringify({
                type:       'daContext',
                brand_id:   brand_id,
                brand_name: brand_name,
                page_title: title,
                page_hash:  hash,
                params:     params,
                description: desc
            }));
        } catch(e) {}
    }

    // 监听所有路由变化（对齐 Mac：hashchange + popstate + pushState/replaceState 拦截）
    window.addEventListener('hashchange', function() { setTimeout(sendContext, 400); });
    window.addEventListener('popstate',   function() { setTimeout(sendContext, 400); });

    var _origPush = history.pushState.bind(history);
    history.pushState = function() {
        _origPush.apply(history, arguments);
        setTimeout(sendContext, 400);
    };
    var _origReplace = history.replaceState.bind(history);
    history.replaceState = function() {
        _origReplace.apply(history, arguments);
        setTimeout(sendContext, 400);
    };

    window._daContextSend = sendContext;
    setTimeout(sendContext, 800);
})();";

        // The token block comes first so storage is written before the brand flag and route hooks;
        // the same text is registered for new documents and run directly on loaded pages.
        return tokenBlock + brandAndContextBlock;
    }

    /// <summary>
    /// Any parse error or non-string message lands in the empty catch and the message is dropped
    /// without a log line.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.TryGetWebMessageAsString();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Only daContext messages are handled; that is the only type the injected script
            // posts.
            if (!root.TryGetProperty("type", out var t) || t.GetString() != "daContext") return;

            // 漂移检测：恢复期内收到非目标页的 context，说明 SPA 自然路由导致漂移，忽略
            var incomingPath = (root.TryGetProperty("page_hash", out var php) ? php.GetString() : "") ?? "";
            // Normalised like the restore target: '#/a/b?x=1' becomes 'a/b', so prefix checks
            // compare paths only.
            incomingPath = incomingPath.TrimStart('#').TrimStart('/');
            if (incomingPath.Contains('?')) incomingPath = incomingPath[..incomingPath.IndexOf('?')];

            // 恢复冷却期内只接受目标前缀的 context，屏蔽漂移页
            if (_restorationCooldownEnd.HasValue && DateTime.Now < _restorationCooldownEnd.Value)
            {
                // A path passes if it equals the target or sits under it: with target 'sales',
                // 'sales/detail' passes but 'salesx' is ignored.
                if (_restoredTarget != null &&
                    incomingPath != _restoredTarget &&
                    !incomingPath.StartsWith(_restoredTarget + "/") &&
                    !incomingPath.StartsWith(_restoredTarget + "?"))
                {
                    Logger.Info($"[DataAnalysis] 恢复冷却中，忽略非目标页上下文（当前:{incomingPath} 目标:{_restoredTarget}）");
                    return;
                }
            }
            else if (_isRestoringTo != null)
            {
                // 恢复中途的中间页（如 #/login）在此抛弃
                if (incomingPath != _isRestoringTo &&
                    !incomingPath.StartsWith(_isRestoringTo + "/") &&
                    !incomingPath.StartsWith(_isRestoringTo + "?"))
                {
                    Logger.Info($"[DataAnalysis] 恢复中，忽略非目标页上下文（当前:{incomingPath} 目标:{_isRestoringTo}）");
                    return;
                }
                // 成功匹配目标 → 记录恢复页面，持续 3s 冷却屏蔽后续任何漂移
                _restoredTarget = _isRestoringTo;
                _isRestoringTo = null;
                // The first matching context ends restoration and opens a 3-second window in which
                // only that target and its sub-paths are accepted; after it, nothing is filtered.
                _restorationCooldownEnd = DateTime.Now.AddSeconds(3);
            }

            // Missing fields fall back to qpl or brimelio, the same defaults the page script uses.
            _currentBrandId   = root.TryGetProperty("brand_id",   out var p1) ? p1.GetString() ?? "qpl" : "qpl";
            // The brand name comes from the page message as sent; mapped tenants make the page
            // report their tenant brand, so the label stays consistent with SeedBrandFromTenant.
            _currentBrandName = root.TryGetProperty("brand_name",  out var p2) ? p2.GetString() ?? "brimelio" : "brimelio";
            // Replaced on every message, even with an empty string; SubmitQueryAsync then sends an
            // empty context object.
            _contextDescription = root.TryGetProperty("description", out var p4) ? p4.GetString() ?? "" : "";
            // _lastPageHash keeps the last non-empty hash; a message with an empty hash does not
            // clear it.
            if (root.TryGetProperty("page_hash", out var p5) && !string.IsNullOrEmpty(p5.GetString()))
                _lastPageHash = p5.GetString()!;

            // The queued update reads the fields when it runs, so two quick messages can both
            // display the later values; the banner is only updated, never hidden, here.
            Dispatcher.InvokeAsync(() =>
            {
                TbBrand.Text = _currentBrandName;
                // context banner：有页面上下文时显示，否则保持隐藏
                if (!string.IsNullOrEmpty(_contextDescription))
                {
                    TbContext.Text        = _contextDescription;
                    TbContext.Visibility  = Visibility.Visible;
                    TbContextPlaceholder.Visibility = Visibility.Collapsed;
                    TbContextIcon.Foreground = (Brush)FindResource("AccentBrush");
                }
            });
        }
        catch { }
    }

    // ── WebView2 导航按钮（对应 Mac webHistoryUpdated）────────

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        if (DashboardWebView.CoreWebView2?.CanGoBack == true)
            DashboardWebView.CoreWebView2.GoBack();
    }

    private void BtnForward_Click(object sender, RoutedEventArgs e)
    {
        if (DashboardWebView.CoreWebView2?.CanGoForward == true)
            DashboardWebView.CoreWebView2.GoForward();
    }

    /// <summary>
    /// Called after each navigation completion and history change; does nothing before CoreWebView2
    /// exists.
    /// </summary>
    private void SyncNav()
    {
        var wv = DashboardWebView.CoreWebView2;
        if (wv == null) return;
        BtnBack.IsEnabled    = wv.CanGoBack;
        BtnForward.IsEnabled = wv.CanGoForward;
    }

    /// <summary>
    /// Goes to the dashboard root without setting a restore target, so later contexts are not
    /// filtered by one.
    /// </summary>
    private void BtnHome_Click(object sender, RoutedEventArgs e)
        => DashboardWebView.CoreWebView2?.Navigate(DashboardUrl.ToString());

    private void BtnReload_Click(object sender, RoutedEventArgs e)
        => DashboardWebView.CoreWebView2?.Reload();

    // ── 看板栏宽度（可调 + 持久化） ───────────────────────────

    private const string DashboardWidthKey = "da_dashboard_width";
    /// <summary>
    /// Bounds used both when restoring and when saving: a saved 1500 restores as 1200, and 300 as
    /// 420.
    /// </summary>
    private const double MinDashboardWidth = 420;
    private const double MaxDashboardWidth = 1200;

    private void RestoreDashboardWidth()
    {
        try
        {
            // A missing or non-positive saved value leaves the XAML width in place; read failures
            // are only logged.
            var saved = _config.Get<double?>(DashboardWidthKey);
            if (saved is > 0)
                DashboardColumn.Width = new System.Windows.GridLength(
                    Math.Max(MinDashboardWidth, Math.Min(MaxDashboardWidth, saved.Value)));
        }
        catch (Exception ex) { Logger.Warn($"[DataAnalysis] 恢复看板栏宽度失败: {ex.Message}"); }
    }

    private void DashboardSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        try
        {
            // Takes the width the splitter produced, clamps it, fixes the column at that absolute
            // width and saves it: a drag to 1300 pixels stores 1200.
            var w = Math.Max(MinDashboardWidth, Math.Min(MaxDashboardWidth, DashboardColumn.ActualWidth));
            DashboardColumn.Width = new System.Windows.GridLength(w);
            _config.Set(DashboardWidthKey, w);
        }
        catch (Exception ex) { Logger.Warn($"[DataAnalysis] 保存看板栏宽度失败: {ex.Message}"); }
    }

    /// <summary>输入框边条 rest 色（内部面板用柔灰分层；暗模式保留原 #3C3C3F，让边与输入区融合）</summary>
    private Color InputBorderRest => ThemeManager.Shared.IsDarkMode
        ? Color.FromRgb(60, 60, 63)
        : Color.FromRgb(222, 226, 230);
    /// <summary>
    /// Dark mode uses alpha 80 of 255; light mode uses 0x7F, about half opacity.
    /// </summary>
    private Color InputBorderHover => ThemeManager.Shared.IsDarkMode
        ? Color.FromArgb(80, 64, 169, 255)   // 暗模式：半透明蓝
        : Color.FromArgb(0x7F, 0x00, 0x84, 0xFF);  // 对齐 Mac DA hover Color.accentColor.opacity(0.5)
    /// <summary>
    /// Each call replaces the running animation, starting from the brush's current animated colour,
    /// so quick enter/leave sequences blend instead of jumping.
    /// </summary>
    private void AnimateInputBorder(System.Windows.Media.SolidColorBrush brush, Color to)
    {
        var anim = new System.Windows.Media.Animation.ColorAnimation(
            to, new Duration(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, anim);
    }
    private void DaInputCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        => AnimateInputBorder(DaInputBorderBrush, InputBorderHover);
    private void DaInputCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        => AnimateInputBorder(DaInputBorderBrush, InputBorderRest);

    // ── 发送消息（对齐 Mac submitDAQuery） ─────────────────────

    private void DaInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter without Shift sends; Shift+Enter is left to the text box.
        if (e.Key == Key.Return
            && !Keyboard.IsKeyDown(Key.LeftShift)
            && !Keyboard.IsKeyDown(Key.RightShift))
        {
            // Marked handled so the Enter key itself does not reach the text box after sending.
            e.Handled = true;
            SendDaMessage();
        }
    }

    private void DaSendBtn_Click(object sender, RoutedEventArgs e)
        => SendDaMessage();

    private void SendDaMessage()
    {
        // Trimmed, so whitespace-only input is ignored and the question sent has no surrounding
        // spaces; a send while waiting is also ignored.
        var question = DaInputBox.Text.Trim();
        if (string.IsNullOrEmpty(question) || _isWaiting) return;

        // Clearing raises TextChanged with an empty box, which leaves the button disabled as well.
        DaInputBox.Clear();
        DaSendBtn.IsEnabled = false;
        _isWaiting          = true;
        _lastReportedTokens = (0, 0);   // 新一轮对话，重置 Token 上报游标

        // 追加用户消息
        _messages.Add(new DaMsgVm(question, isUser: true));

        // 追加 loading placeholder（助手消息）
        var assistantVm = new DaMsgVm("", isUser: false) { IsLoading = true };
        // This empty, loading assistant message is the vm that submission and polling fill in;
        // SaveMessages skips it while it is loading.
        _messages.Add(assistantVm);

        ChatScroll.ScrollToEnd();

        // 提交
        _ = SubmitQueryAsync(question, assistantVm);
    }

    private async Task SubmitQueryAsync(string question, DaMsgVm vm)
    {
        var url = $"{_config.TaskApiBaseUrl}?action=da_query";
        var userUnionId = _config.UserUnionId;
        // Body: question, current brand id, the last 20 history entries (all of them when fewer),
        // user id or null, and a context object that is empty without a page description; the
        // current question is not yet in history.
        var body = new
        {
            question  = question,
            brand_id  = _currentBrandId,
            history   = _history.TakeLast(20).ToList(),
            user_id   = string.IsNullOrEmpty(userUnionId) ? null : userUnionId,
            context   = !string.IsNullOrEmpty(_contextDescription) ? new { description = _contextDescription } : (object)new { }
        };

        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    Encoding.UTF8,
                    "application/json")
            };

            // The bearer token and the tenant header are each added only when present.
            var bearerToken = _api.GetCurrentToken();
            if (!string.IsNullOrEmpty(bearerToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            if (!string.IsNullOrEmpty(_config.TenantCode))
                req.Headers.TryAddWithoutValidation("User-Tenant-Code", _config.TenantCode);

            // The body is parsed regardless of HTTP status; a non-JSON body throws into the catch
            // and is reported as a submit failure.
            var resp    = await _http.SendAsync(req);
            using var rootDoc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root    = rootDoc.RootElement;
            // The payload may be wrapped in a 'body' property, otherwise the root is read; a
            // missing code counts as -1, which is treated as failure.
            var dataEl  = root.TryGetProperty("body", out var b) ? b : root;
            var code    = dataEl.TryGetProperty("code", out var c) ? c.GetInt32() : -1;

            if (code == 0 && dataEl.TryGetProperty("data", out var d) &&
                d.TryGetProperty("task_id", out var tidEl))
            {
                // GetString throws when task_id is not a JSON string, which also ends in the catch
                // and the failure message.
                var taskId = tidEl.GetString()!;

                // 将问题压入查询历史
                var questionWithContext = !string.IsNullOrEmpty(_contextDescription)
                    ? $"[页面：{_contextDescription}]\n{question}"
                    : question;
                // The user turn is recorded only once a task is accepted, so a failed submit
                // leaves history unchanged; history stores the page description prefix while the
                // bubble shows the bare question.
                _history.Add(new Dictionary<string, string> { ["role"] = "user", ["content"] = questionWithContext });

                // 开始轮询状态
                StartPolling(taskId, vm);
                // Returns so the failure UI below runs only when no task id was obtained.
                return;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[DataAnalysis] da_query 失败: {ex.Message}");
        }

        // Reached on a non-zero code, missing data or task id, or any exception; the loading
        // bubble gets an error step and FinishWaiting saves the conversation.
        _ = Dispatcher.InvokeAsync(() =>
        {
            vm.Steps.Add(new DAStepVm("error", "error", "提交失败，请重试"));
            vm.IsLoading = false;
            FinishWaiting();
        });
    }

    // ── 轮询状态（对齐 Mac startDAStatusPolling） ──────────────

    // System.Threading.Timer（回调在线程池执行），状态更新必须经 Dispatcher 回到 UI 线程
    private System.Threading.Timer? _pollTimer;
    // 当前轮询中的任务（用于重新加载时恢复轮询、忽略其他任务的回包）
    private string? _pollTaskId;
    private DaMsgVm? _pollVm;
    // 当前查询已上报过的 token 累计（对齐 Mac lastReportedTokens）；
    // 仅把 da_status 返回的「本次查询累计」部分增量上报 AddTokens，绝不能重复上报历史轮总量。
    private (int InTok, int OutTok) _lastReportedTokens;

    private void StartPolling(string taskId, DaMsgVm vm)
    {
        // Only one task is polled at a time: the previous timer is disposed before the new task id
        // and message are recorded.
        _pollTimer?.Dispose();
        _pollTaskId = taskId;
        _pollVm     = vm;
        // The first tick fires immediately, then every 2 seconds; ticks do not wait for each
        // other, and results for a task that is no longer current are dropped on the UI thread.
        _pollTimer = new System.Threading.Timer(_ => _ = PollStatusAsync(taskId, vm),
            null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    private async Task PollStatusAsync(string taskId, DaMsgVm vm)
    {
        try
        {
            var url = $"{_config.TaskApiBaseUrl}?action=da_status&task_id={taskId}";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            var bearerToken = _api.GetCurrentToken();
            if (!string.IsNullOrEmpty(bearerToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            var resp = await _http.SendAsync(req);
            using var rootDoc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root    = rootDoc.RootElement;
            var dataEl  = root.TryGetProperty("body", out var b) ? b : root;
            var code    = dataEl.TryGetProperty("code", out var c) ? c.GetInt32() : -1;

            if (code == 0 && dataEl.TryGetProperty("data", out var d))
            {
                // done counts as false when absent; a non-boolean value throws into the catch.
                var done   = d.TryGetProperty("done", out var doneEl) && doneEl.GetBoolean();
                var inTok  = ReadTokenCount(d, "input_tokens");
                var outTok = ReadTokenCount(d, "output_tokens");

                // Without a steps array this tick changes nothing, not even token reporting, and
                // the timer keeps polling.
                if (!d.TryGetProperty("steps", out var stepsEl)) return;

                var stepList = stepsEl.EnumerateArray().ToList();
                var steps = new List<DAStepVm>();
                var entrySummary = "";

                // 提取最后有效 entry summary：
                // 优先从 planner 轮（content 以 "[" 开头）提取，否则退回最后一条。
                JsonElement? plannerStep = null;
                // Walks steps from the end to find the latest one whose content, ignoring leading
                // whitespace, starts with '[', which marks a JSON plan array.
                for (int i = stepList.Count - 1; i >= 0; i--)
                {
                    var sContent = stepList[i].TryGetProperty("content", out var scEl) ? scEl.GetString() ?? "" : "";
                    if (sContent.TrimStart().StartsWith("["))
                    {
                        plannerStep = stepList[i];
                        break;
                    }
                }
                // Falls back to the last step; if its content is not an array either,
                // plannerParsed stays false and the raw steps are shown.
                JsonElement? targetStep = plannerStep ?? stepList.LastOrDefault();
                var plannerParsed = false;
                if (targetStep.HasValue &&
                    targetStep.Value.TryGetProperty("content", out var tsContent))
                {
                    var tsStr = tsContent.GetString();
                    if (tsStr != null && tsStr.TrimStart().StartsWith("["))
                    {
                        // Once content looks like an array, a parse failure yields an empty step
                        // list rather than falling back to raw steps.
                        plannerParsed = true;
                        // planner 轮：content 是执行计划 JSON 数组，直接解析
                        try
                        {
                            using var doc = JsonDocument.Parse(tsStr);
                            // Each plan item maps name, status and detail to a step, detail
                            // becoming the shown text; missing fields become empty strings.
                            steps = doc.RootElement.EnumerateArray().Select(s =>
                            {
                                var name   = s.TryGetProperty("name",   out var n)  ? n.GetString()  ?? "" : "";
                                var status = s.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                                var detail = s.TryGetProperty("detail", out var dt) ? dt.GetString() ?? "" : "";
                                return new DAStepVm(name, status, detail);
                            }).ToList();
                            // The planner step's own summary becomes the history fallback when no
                            // final text arrives.
                            if (targetStep.Value.TryGetProperty("summary", out var stepSummary))
                                entrySummary = stepSummary.GetString() ?? "";
                        }
                        catch { steps = new(); }
                    }
                }

                // Raw mapping: the 'step' label, status, and summary or else content as shown
                // text; the last step's summary becomes the history fallback.
                if (!plannerParsed)
                {
                    // planner 丢失兜底：用 step/summary 本身（错误、done 帧等）
                    steps = stepList.Select(s =>
                    {
                        var stepLabel = s.TryGetProperty("step",    out var sl) ? sl.GetString() ?? "" : "";
                        var status    = s.TryGetProperty("status",  out var st) ? st.GetString() ?? "" : "";
                        var summary   = s.TryGetProperty("summary", out var sm)
                            ? sm.GetString() ?? ""
                            : (s.TryGetProperty("content", out var sc) ? sc.GetString() ?? "" : "");
                        return new DAStepVm(stepLabel, status, summary);
                    }).ToList();
                    entrySummary = steps.LastOrDefault()?.Summary ?? "";
                }

                // 提取最终分析文本（done 后）
                var finalText = "";
                if (done)
                {
                    // Scans from the end for the last step named done or error; its content is the
                    // final answer, and without one finalText stays empty.
                    foreach (var s in Enumerable.Reverse(stepList))
                    {
                        var stepName = s.TryGetProperty("step", out var sn) ? sn.GetString() ?? "" : "";
                        if (stepName == "done" || stepName == "error")
                        {
                            finalText = s.TryGetProperty("content", out var fc) ? fc.GetString() ?? "" : "";
                            break;
                        }
                    }
                }

                // All shared state and UI changes for this tick happen inside this Dispatcher
                // call, which the tick awaits.
                await Dispatcher.InvokeAsync(() =>
                {
                    // Drops results for a task that is no longer current, such as after a new
                    // query or a tenant switch cleared _pollTaskId.
                    if (taskId != _pollTaskId) return;
                    // Token 上报：da_status 返回的是「本次查询累计」token，只上报自上次上报后新增的部分
                    var deltaIn  = inTok  - _lastReportedTokens.InTok;
                    // Totals are per query: previous report (100, 40), now (150, 40) gives (50, 0)
                    // and the cursor becomes (150, 40); if one count drops while the other rises,
                    // the drop is reported as 0 and the cursor still takes both values.
                    var deltaOut = outTok - _lastReportedTokens.OutTok;
                    if (deltaIn > 0 || deltaOut > 0)
                    {
                        _chat.AddTokens(Math.Max(0, deltaIn), Math.Max(0, deltaOut));
                        _lastReportedTokens = (inTok, outTok);
                    }

                    // The step list is rebuilt from this response each tick instead of merged.
                    vm.Steps.Clear();
                    foreach (var step in steps) vm.Steps.Add(step);
                    vm.IsLoading = !done;
                    if (done)
                    {
                        vm.FinalText = finalText;
                        // Polling stops here, on an error code, or on tenant switch or unload. A task
                        // that never reports done keeps being polled.
                        _pollTimer?.Dispose();
                        // Clearing the task id makes any tick still in flight for this task return
                        // at the id check.
                        _pollTimer = null;
                        _pollTaskId = null;
                        _pollVm = null;

                        // 将最终文本压入查询历史（finalText 为空时退回 entrySummary）
                        var historyContent = !string.IsNullOrEmpty(finalText) ? finalText : entrySummary;
                        // Empty final text falls back to entrySummary; when both are empty no
                        // assistant turn is added.
                        if (!string.IsNullOrEmpty(historyContent))
                            _history.Add(new Dictionary<string, string> { ["role"] = "assistant", ["content"] = historyContent });

                        FinishWaiting();
                    }
                    ChatScroll.ScrollToEnd();
                });
            }
            else if (code != 0)
            {
                // A non-zero code, including -1 for a missing one, stops polling and marks the
                // reply failed; code 0 without data does nothing and polling continues.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (taskId != _pollTaskId) return;
                    _pollTimer?.Dispose();
                    _pollTimer = null;
                    _pollTaskId = null;
                    _pollVm = null;
                    vm.Steps.Add(new DAStepVm("error", "error", "查询失败，请重试"));
                    vm.IsLoading = false;
                    FinishWaiting();
                });
            }
        }
        catch (Exception ex)
        {
            // Network and parse errors are only logged; the timer keeps running and the next tick
            // tries again.
            Logger.Error($"[DataAnalysis] da_status 轮询失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks for a numeric key on data, then under data.usage; absent or non-numeric values count
    /// as 0. Example: {"usage":{"input_tokens":12}} gives 12 for input_tokens.
    /// </summary>
    internal static int ReadTokenCount(JsonElement root, string key)
    {
        if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number)
            return el.GetInt32();
        if (root.TryGetProperty("usage", out var usage) &&
            usage.TryGetProperty(key, out var nested) && nested.ValueKind == JsonValueKind.Number)
            return nested.GetInt32();
        return 0;
    }

    /// <summary>
    /// Re-enables sending only if text was typed meanwhile, and persists the conversation now that
    /// the current reply is no longer loading.
    /// </summary>
    private void FinishWaiting()
    {
        _isWaiting = false;
        DaSendBtn.IsEnabled = !string.IsNullOrWhiteSpace(DaInputBox.Text);
        SaveMessages();
    }

    // ── 生成任务文档（对齐 Mac exportDADocument via da_to_doc） ─────────

    private async void DaGenerateDoc_Click(object sender, RoutedEventArgs e)
    {
        // 按钮的 DataContext 继承自 ItemsControl item，即 DaMsgVm
        if ((sender as FrameworkElement)?.DataContext is not DaMsgVm vm) return;
        var content = vm.FinalText?.Trim();
        // Nothing is exported without final text; IsExportingDoc stops a second export of the same
        // message while one is running.
        if (string.IsNullOrEmpty(content) || vm.IsExportingDoc) return;
        vm.IsExportingDoc = true;
        try
        {
            // The last step that has a summary supplies the document title.
            var title = vm.Steps.LastOrDefault(s => s.HasSummary)?.Summary;
            var payload = new Dictionary<string, object>
            {
                ["content"] = content
            };
            // 标题来自最后一条带摘要的步骤；title 缺失由服务端兜底
            if (!string.IsNullOrWhiteSpace(title))
                payload["title"] = title.Trim();
            // user_id and brand_id are included only when non-empty, like the other optional
            // fields.
            if (!string.IsNullOrEmpty(_config.UserUnionId))
                payload["user_id"] = _config.UserUnionId;
            if (!string.IsNullOrEmpty(_currentBrandId))
                payload["brand_id"] = _currentBrandId;
            var payloadJson = JsonSerializer.Serialize(payload);

            var url = $"{_config.TaskApiBaseUrl}?action=da_to_doc";
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
            };
            var token = _api.GetCurrentToken();
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (!string.IsNullOrEmpty(_config.TenantCode))
                req.Headers.TryAddWithoutValidation("User-Tenant-Code", _config.TenantCode);

            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            using var rootDoc = JsonDocument.Parse(body);
            var root = rootDoc.RootElement;
            // 服务端把业务响应体包在 body 内，客户端解包（对齐 Mac .body）
            var dataEl = root.TryGetProperty("body", out var bodyEl) ? bodyEl : root;
            var code = dataEl.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
            string? docUrl = null;
            if (code == 0 && dataEl.TryGetProperty("data", out var data))
            {
                // Accepts either doc_url or url in data; neither, or a non-zero code, leads to the
                // error alert.
                docUrl = data.TryGetProperty("doc_url", out var u) ? u.GetString()
                       : data.TryGetProperty("url", out var u2) ? u2.GetString()
                       : null;
            }

            if (!string.IsNullOrEmpty(docUrl))
            {
                // Opens the returned link with the shell's default handler.
                Process.Start(new ProcessStartInfo(docUrl) { UseShellExecute = true });
            }
            else
            {
                Logger.Error("[DataAnalysis] 生成云文档失败：响应无 doc_url");
                _appState.RequestErrorAlert("生成云文档失败，请稍后重试");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[DataAnalysis] 生成云文档失败: {ex.Message}");
            _appState.RequestErrorAlert("生成云文档失败，请稍后重试");
        }
        finally
        {
            // Cleared in finally so the message can be exported again after success, failure or
            // exception.
            vm.IsExportingDoc = false;
        }
    }

    // 对齐 Mac handleDASendToPpt：分析文本→PPT 画布起草
    private void DaSendToPpt_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DaMsgVm vm) return;
        var text = vm.FinalText?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        var draft = "请把下面这份数据分析做成一份 PPT，突出关键结论和数据对比：\n\n" + text;
        // The draft is left on the PPT service for the PPT page to pick up; this control only sets
        // it and requests navigation.
        _ppt.PendingInputDraft = draft;
        _appState.RequestNavigateToOffice("swiss_ppt");
    }

    // ── 对话持久化（对齐 Mac savePersistedDAMessages / loadPersistedDAMessages，多租户 v1 格式）

    private void OnTenantSwitched()
    {
        // The tenant event can fire off the UI thread, so the reset runs on the Dispatcher. An
        // in-flight poll for the old task is ignored once it reaches the Dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            // 重置内存状态
            _pollTimer?.Dispose(); _pollTimer = null;
            _pollTaskId = null; _pollVm = null;
            _isWaiting      = false;
            // Both lists are cleared before loading so the new tenant's file replaces rather than
            // appends; token cursor, page context and restore state are kept.
            _history.Clear();
            _messages.Clear();
            SeedBrandFromTenant();   // 重置后先按新 tenant 回种权威品牌
            // 从新 tenant 路径重新读取持久化消息
            LoadPersistedMessages();
        });
    }

    /// 租户直接映射品牌时立即回种（对齐服务端 BrandForTenant）；无映射的租户不触碰。
    private void SeedBrandFromTenant()
    {
        // Unmapped tenants keep the current brand, initially qpl/brimelio or whatever the page
        // last reported.
        var mapped = BrandForTenant(_config?.TenantCode);
        if (string.IsNullOrEmpty(mapped)) return;
        _currentBrandId   = mapped;
        // Only the 'kl' mapping gets its own display name; 'qpl' shows as brimelio, matching the
        // page script's naming.
        _currentBrandName = mapped == "kl" ? "卡尔" : "brimelio";
    }

    private void LoadPersistedMessages()
    {
        try
        {
            // A missing file means no history; a damaged file is swallowed by the empty catch,
            // possibly after some messages were already added.
            if (!File.Exists(ChatPersistPath)) return;
            var list = JsonSerializer.Deserialize<List<DaMsgPersisted>>(
                File.ReadAllText(ChatPersistPath, Encoding.UTF8));
            if (list is null) return;

            // 跳过 isLoading 为真的条目
            foreach (var p in list.Where(p => !p.IsLoading))
            {
                var vm = new DaMsgVm(p.Text, p.IsUser);
                foreach (var s in p.Steps)
                    vm.Steps.Add(new DAStepVm(s.Step, s.Status, s.Summary));
                vm.FinalText = p.FinalText;
                // History is rebuilt from the bare question text, without the page prefix sent at
                // submit time, and assistant turns only where final text exists.
                _messages.Add(vm);

                // 同步恢复查询历史
                if (p.IsUser)
                    _history.Add(new Dictionary<string, string> { ["role"] = "user", ["content"] = p.Text });
                else if (!string.IsNullOrEmpty(p.FinalText))
                    _history.Add(new Dictionary<string, string> { ["role"] = "assistant", ["content"] = p.FinalText! });
            }
            // ScrollToEnd 由 Loaded 事件延后触发（此时 Dispatcher 队列已就绪）
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file from the current messages on each call; every error is ignored.
    /// </summary>
    private void SaveMessages()
    {
        try
        {
            var dir = Path.GetDirectoryName(ChatPersistPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // 只保存非 loading 的完整消息
            var list = _messages
                .Where(m => !m.IsLoading)
                .Select(m => new DaMsgPersisted
                {
                    Text      = m.Text,
                    IsUser    = m.IsUser,
                    FinalText = m.FinalText,
                    Steps     = m.Steps.Select(s => new DaStepPersisted
                    {
                        Step    = s.StepLabel,
                        Status  = s.StatusIcon == "✓" ? "done" : "error",
                        Summary = s.Summary
                    }).ToList()
                })
                .ToList();

            // Step statuses are not stored as received: a step whose StatusIcon is '✓' is saved as
            // 'done', any other as 'error'; the file is written as UTF-8.
            File.WriteAllText(ChatPersistPath, JsonSerializer.Serialize(list), Encoding.UTF8);
        }
        catch { }
    }
}
