/*
 * Hosts one WebView2 in a side panel and runs its lifecycle: core creation under a per-tier
 * isolation plan, one-time wiring of handlers, credential injection and navigation. NavigateAsync
 * is the entry point; its first successful call creates the core and attaches handlers, and later
 * calls only navigate. Credentials reach pages three ways: a device-token cookie, an Authorization
 * header for report pages, or a BFP token written to localStorage by a document-created script
 * whose id is kept so the next navigation can remove it. After every completed navigation a
 * UI-thread callback reports self-navigation, reapplies the dark flag and refreshes the BFP token.
 * Page messages are split by handler into page registration, bridge requests and live-report
 * actions, then forwarded to Deps callbacks or the tab's bridge host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views.SidePanel;

/// <summary>
/// 拖出的那只 tab 的归属信息——有它才会挂桥、管导航。
/// </summary>
internal sealed record PanelContext(
    string TabId,
    PanelOwner Owner,
    SidePanelKind Kind,
    PanelOriginTier Tier,
    SidePanelBridgeHost Bridge,
    Action<string> OnSelfNavigated);

/// <summary>
/// 边栏里的 H5 面板（WebView2）：初始化、凭据注入、导航、深色主题与页面消息都收在这一处，左右边栏共用。
/// 是否登记进 <see cref="WebViewRegistry"/> 由构造参数决定。
/// Tab 隔离：<c>panel</c> 为 null = 旧单 tab 面板；非 null 为可拖出的 H5 tab，挂桥并接管导航。
/// </summary>
internal sealed class H5PanelWebView
{
    /// <summary>
    /// Collaborators supplied by the owner. ReloadOriginUrl may return null, and login recovery
    /// then reloads the current address. OnPageHint is always invoked through the dispatcher, while
    /// the two live callbacks run directly inside the message handler.
    /// </summary>
    internal sealed record Deps(
        ConfigManager Config,
        ServerlessAPIClient Api,
        MenuService Menu,
        Func<string?> ReloadOriginUrl,
        Action<IReadOnlyList<string>> OnLivePublish,
        Action<IReadOnlyList<string>> OnLiveHandoff,
        Action<PageHintBadge> OnPageHint);

    /// <summary>
    /// The full Deps is kept because its callbacks are read later; the three fields below are
    /// shortcuts to its members.
    /// </summary>
    private readonly Deps _deps;
    /// <summary>
    /// Read once, during the first successful NavigateAsync.
    /// </summary>
    private readonly bool _registerInRegistry;
    private readonly ConfigManager _config;
    private readonly ServerlessAPIClient _api;
    private readonly MenuService _menuService;

    /// <summary>
    /// The WPF control passed in. Its CoreWebView2 stays null until EnsureCoreWebView2Async in
    /// NavigateAsync succeeds, which is why most methods check it first.
    /// </summary>
    public WebView2 Web { get; }

    /// <summary>
    /// 最近一次请求导航的目标 URL（导航前记下，而不是 WebView2 实际落地的 Source）。
    /// </summary>
    public string? OriginUrl { get; private set; }

    /// <summary>
    /// 每次导航完成后在 UI 线程上触发。
    /// </summary>
    public event Action? NavigationCompletedUi;
    /// <summary>
    /// Runs on every NavigateAsync call that gets past core creation, after one-time setup and
    /// before any credential handling or Navigate call.
    /// </summary>
    public Action? BeforeNavigate { get; set; }
    /// <summary>
    /// Guards one-time setup. It is set before any await in that setup, so handlers are never
    /// attached twice.
    /// </summary>
    private bool _webViewInitialized;
    /// <summary>
    /// Non-null only between a successful prefill-script add and the next RemoveBfpPrefillScript.
    /// </summary>
    private string? _bfpPrefillScriptId;
    /// <summary>
    /// Set only after the purge script is added, so a failed attempt is tried again on the next
    /// report navigation. It also gates LogReportOriginBfpPurgeAsync.
    /// </summary>
    private bool _reportPurgeScriptAdded;
    /// <summary>
    /// Becomes true when OnLiveReportMessage is attached; it keeps the handler from being attached
    /// twice and tells Dispose to detach it.
    /// </summary>
    private bool _liveBridgeRegistered;
    /// <summary>tab 归属；null 即旧单 tab 面板。</summary>
    public PanelContext? Panel { get; }
    /// <summary>本 webview 对应的隔离档。<see cref="Panel"/> 为 null 即主边栏，沿老行为。</summary>
    private readonly SidePanelBridge.WebViewPlan _plan;

    public H5PanelWebView(WebView2 web, Deps deps, bool registerInRegistry, PanelContext? panel = null)
    {
        Web = web;
        Panel = panel;
        // The plan is fixed for the object's lifetime. Every switch read later comes from this one
        // value: credentials, profile, message channels and host marker.
        _plan = SidePanelBridge.Plan(panel?.Tier);
        _deps = deps;
        _registerInRegistry = registerInRegistry;
        _config = deps.Config;
        _api = deps.Api;
        _menuService = deps.Menu;
    }

    /// <summary>
    /// 把页面提示（sworkRegister 上报的 page_id、标题与工具清单）转成登记用的配置字典。
    /// </summary>
    public static Dictionary<string, object?> RegistryConfigOf(PageHintBadge hint) =>
        new()
        {
            ["registered"] = true,
            ["page_id"] = hint.PageId,
            ["title"] = hint.PageName,
            ["tools"] = hint.Tools.Select(t => new Dictionary<string, string>
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
            }).ToList(),
        };

    /// <summary>
    /// Detaches every handler NavigateAsync may have attached, then disposes the control. Each
    /// stage has its own try, so a failure while detaching still lets the control be released.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // If the core was never created, no handlers were attached, and only the control is
            // disposed.
            if (Web.CoreWebView2 is { } core)
            {
                core.WebMessageReceived -= OnWebViewMessage;
                if (_liveBridgeRegistered)
                    core.WebMessageReceived -= OnLiveReportMessage;
                core.WebMessageReceived -= OnPanelBridgeMessage;
                core.NavigationStarting -= OnPanelNavigationStarting;
                core.NewWindowRequested -= OnPanelNewWindowRequested;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[SidePanel] 摘 webview 事件失败: " + ex.Message);
        }

        try { Web.Dispose(); }
        catch (Exception ex) { Logger.Warn("[SidePanel] 释放 webview 失败: " + ex.Message); }
    }

    /// <summary>
    /// Rewrites the dark parameter inside the hash's query part, not the real query string. Example
    /// with dark on: '#/home?x=1' gives hashPath '#/home' and params 'x=1&amp;dark=1', producing
    /// '#/home?x=1&amp;dark=1'. With dark off, '#/home?dark=1' becomes '#/home'. With no hash and
    /// dark on, the result is '#?dark=1'. The script assigns location.hash only when the value
    /// changes.
    /// </summary>
    public void InjectDarkTheme()
    {
        // NavigationCompleted calls this after every load; before the core exists there is no page
        // to script.
        if (Web.CoreWebView2 is null) return;
        // 游客档不注主题给页面。
        if (!_plan.Credentials) return;

        // 只对自家 H5 应用
        var url = Web.Source?.AbsoluteUri ?? "";
        // Only the two hard-coded own-app domains get the flag, tested as substrings of the full
        // URL.
        if (!url.Contains("quanelio.com") && !url.Contains("lorvetra.com")) return;

        var isDark = ThemeManager.Shared.IsDarkMode;
        var script = $@"(function() {{
    var hash = location.hash || '#';
    var sep = hash.indexOf('?');
    var hashPath = sep >= 0 ? hash.substring(0, sep) : hash;
    var params = new URLSearchParams(sep >= 0 ? hash.substring(sep + 1) : '');
    params.delete('dark');
    if ({(isDark ? "true" : "false")}) {{ params.set('dark', '1'); }}
    var newHash = hashPath + (params.toString() ? '?' + params.toString() : '');
    if (location.hash !== newHash) {{ location.hash = newHash; }}
}})();";

        // Fire-and-forget: the script result and any failure are not observed here.
        _ = Web.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// The order of steps matters. OriginUrl is recorded, the core is created and set up once,
    /// BeforeNavigate runs, and then per-tier credential handling ends in at most one navigation.
    /// Guest tiers return early without credentials. Self-hosted report URLs branch to
    /// NavigateSelfHostedReport. bfpToken is only used for the localStorage prefill of this
    /// navigation.
    /// </summary>
    public async Task NavigateAsync(string url, string? bfpToken = null)
    {
        // Decided from the URL as passed, before the dark rewrite below changes it.
        var isSelfHostedReport = SelfHostedReport.IsReportUrl(url, _config.ApiBaseUrl);

        // 在 EnsureCoreWebView2Async 之前记下目标地址。
        OriginUrl = url;

        // If core creation throws, the method logs and returns without navigating. OriginUrl
        // already holds the new target, and _webViewInitialized stays false, so the next call
        // repeats setup.
        try
        {
            if (Web.CoreWebView2 is null)
            {
                var env = await WebView2SharedEnvironment.GetAsync(true);
                // 隔离档用独立的 profile（可选无痕）；其余走共享环境。
                if (_plan.ProfileName is { } profile)
                {
                    // A named profile keeps cookies and storage apart from the shared
                    // environment's default profile. InPrivate additionally keeps that profile's
                    // browsing data off disk.
                    var controllerOptions = env.CreateCoreWebView2ControllerOptions();
                    controllerOptions.ProfileName = profile;
                    controllerOptions.IsInPrivateModeEnabled = _plan.InPrivate;
                    await Web.EnsureCoreWebView2Async(env, controllerOptions);
                }
                else
                {
                    await Web.EnsureCoreWebView2Async(env);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("[ChatPanel] WebView2 初始化失败: " + ex.Message);
            return;
        }

        // Reached only once core creation has succeeded.
        if (!_webViewInitialized)
        {
            _webViewInitialized = true;

            if (_registerInRegistry)
                WebViewRegistry.Shared.Register(Web);

            var core = Web.CoreWebView2;

            // 不允许页面消息的档位连宿主对象一起关掉。
            if (!_plan.WebMessageEnabled)
            {
                // Disabling web messages stops postMessage traffic both ways. Host objects go too,
                // leaving the page no other channel into the host.
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
            }

            // 页面注册上报：H5 用 swork-dom.js（WebMessageReceived 路径）。
            if (_plan.SynerenDom)
                core.WebMessageReceived += OnWebViewMessage;

            // 面板桥消息。
            if (_plan.PanelBridge)
                core.WebMessageReceived += OnPanelBridgeMessage;

            // 拖出的 tab 由这里判导航与新窗口；越档就取消，改开新的 third_party tab。
            if (Panel is not null)
            {
                // Only detached tabs get these. They consult PanelNavigationPolicy for every
                // navigation and every new-window request.
                core.NavigationStarting += OnPanelNavigationStarting;
                core.NewWindowRequested += OnPanelNewWindowRequested;
            }

            // NavigationCompleted also fires for failed loads. The queued steps run in order:
            // report self-navigation, notify subscribers, reapply dark flag, log the purge count,
            // then the BFP refresh. That refresh can itself navigate again, which fires this
            // handler once more.
            Web.CoreWebView2.NavigationCompleted += (_, _) =>
                _ = Web.Dispatcher.InvokeAsync(async () =>
                {
                    NotePanelSelfNavigation();
                    NavigationCompletedUi?.Invoke();
                    InjectDarkTheme();
                    await LogReportOriginBfpPurgeAsync();
                    await OnNavigationCompletedBfpAsync();
                });

            // 让页面能判断自己跑在边栏面板里。
            if (_plan.HostMarker)
            {
                // Document-created scripts persist across navigations, so adding the marker once
                // covers every later page of this core.
                try
                {
                    // The marker is set only in the top window. Framed documents do not see
                    // __synerenPanelHost.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(SidePanelBridge.HostMarkerScript);
                }
                catch (Exception ex)
                {
                    Logger.Error("[SidePanel] 注入 __synerenPanelHost 标记失败 tab=" + Panel?.TabId + ": " + ex.Message);
                }
            }

            if (_plan.SynerenDom)
            {
                try
                {
                    // swork-dom.js is read from Resources beside the executing assembly. If the
                    // file is missing it is skipped without a log entry, and sworkRegister
                    // messages then never arrive.
                    var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var swpath = Path.Combine(asmDir!, "Resources", "swork-dom.js");
                    if (File.Exists(swpath))
                    {
                        var js = await File.ReadAllTextAsync(swpath);
                        await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(js);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("[ChatPanel] swork-dom.js 注入失败: " + ex.Message);
                }
            }
        }

        // Also runs for guest-tier and report navigations.
        BeforeNavigate?.Invoke();

        // 游客档不带任何凭据，直接导航。
        if (!_plan.Credentials)
        {
            // An empty url navigates nowhere, but setup and BeforeNavigate have already run.
            if (!string.IsNullOrEmpty(url))
                Web.CoreWebView2.Navigate(url);
            return;
        }

        // 上一个目标的 BFP 预填脚本不该带到这次导航。
        RemoveBfpPrefillScript();

        // 自部署报告页
        if (isSelfHostedReport)
        {
            // The purge script is added before navigating, so it is already registered when the
            // report document is created.
            await EnsureReportOriginBfpPurgeScriptAsync();
            NavigateSelfHostedReport(url);
            return;
        }

        // 自家域名的 H5 应用带上设备令牌 Cookie。
        var token = _api.GetCurrentToken();
        // Sets the cookie 'swork_token' for the target host with path '/'. This happens only when
        // a device token exists and the URL is an own-domain app. On failure the error is logged
        // and the navigation proceeds without the cookie.
        if (!string.IsNullOrEmpty(token) && PanelOriginPolicy.IsOwnDomainApp(url))
        {
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    var cookie = Web.CoreWebView2.CookieManager.CreateCookie("swork_token", token, uri.Host, "/");
                    Web.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[ChatPanel] 注入 WebView2 Cookie 失败: " + ex.Message);
            }
        }

        // 用服务端返回的 BFP token 预填 localStorage，让 H5 启动时就拿到有效 token；只对与 url 同源的页面生效（PanelOriginPolicy）。
        var bfpOrigin = PanelOriginPolicy.BfpOriginOf(url);
        // A null bfpOrigin means the URL is not a BFP target, and the prefill is skipped.
        if (!string.IsNullOrEmpty(bfpToken) && bfpOrigin is not null)
        {
            try
            {
                // Backslashes are escaped before quotes, so the backslash added for a quote is not
                // doubled again: a'b becomes a\'b inside the single-quoted JS literal. The script
                // writes every key in KeysJsArray: keys containing 'uthorization' get 'Bearer
                // <token>', all others get the bare token.
                var escapedToken = bfpToken.Replace("\\", "\\\\").Replace("'", "\\'");
                // 在文档创建时注入，早于页面脚本执行；只作用于顶层文档。
                var prefillScript = $@"
(function() {{
    if (window.top !== window.self || location.origin !== '{bfpOrigin}') return;
    var t = '{escapedToken}';
    var bt = 'Bearer ' + t;
    var keys = {BfpLocalStorage.KeysJsArray};
    keys.forEach(function(k) {{
        try {{ localStorage.setItem(k, k.indexOf('uthorization') >= 0 ? bt : t); }} catch(e){{}}
    }});
    console.log('[BFP-inject] atDocumentStart: localStorage pre-filled, token prefix=' + t.substring(0,12));
}})();";
                // 记住 ID，下次导航前摘掉。
                // The id is kept only after AddScriptToExecuteOnDocumentCreatedAsync succeeds. On
                // failure it stays null, and RemoveBfpPrefillScript then has nothing to remove.
                _bfpPrefillScriptId = await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(prefillScript);
            }
            catch (Exception ex)
            {
                Logger.Error("[ChatPanel] 注入 BFP token 失败: " + ex.Message);
            }
        }

        // 自家 H5 在 #hash 的查询串里带 dark 参数
        if (url.Contains("quanelio.com") || url.Contains("lorvetra.com"))
        {
            var isDark = ThemeManager.Shared.IsDarkMode;
            if (url.Contains('#'))
            {
                var hashIdx = url.IndexOf('#');
                var hashPart = url.Substring(hashIdx + 1);
                var qIdx = hashPart.IndexOf('?');
                var hashPath = qIdx >= 0 ? hashPart.Substring(0, qIdx) : hashPart;
                var query = new System.Collections.Specialized.NameValueCollection();
                if (qIdx >= 0)
                {
                    foreach (var pair in hashPart.Substring(qIdx + 1).Split('&'))
                    {
                        // Pairs without '=' or with an empty name (eqIdx <= 0) are dropped, so
                        // '#/p?flag' loses 'flag'. A repeated name keeps its last value.
                        var eqIdx = pair.IndexOf('=');
                        if (eqIdx > 0)
                            query[pair.Substring(0, eqIdx)] = pair.Substring(eqIdx + 1);
                    }
                }
                // NameValueCollection compares keys case-insensitively by default, so 'Dark=0' is
                // removed here as well.
                query.Remove("dark");
                if (isDark) query["dark"] = "1";
                // Keys come out in first-insertion order, with dark last when it is re-added;
                // values are joined back unchanged, not re-encoded.
                var newQuery = string.Join("&", query.AllKeys.Where(k => k != null).Select(k => k + "=" + query[k]));
                url = url.Substring(0, hashIdx + 1) + hashPath + (newQuery.Length > 0 ? "?" + newQuery : "");
            }
        }

        if (!string.IsNullOrEmpty(url))
            Web.CoreWebView2.Navigate(url);
    }

    /// <summary>
    /// 在报告域挂一段文档创建脚本，清掉 localStorage 里残留的 BFP 令牌键；只挂一次。
    /// </summary>
    private async Task EnsureReportOriginBfpPurgeScriptAsync()
    {
        // Document-created scripts outlive navigations, so this is added at most once per core.
        if (_reportPurgeScriptAdded || Web.CoreWebView2 is null) return;
        var script = BfpLocalStorage.ReportOriginPurgeScript(_config.ApiBaseUrl);
        // A null script means ApiBaseUrl has no parsable origin. The flag stays false, so every
        // later report navigation tries again and logs this warning again.
        if (script is null)
        {
            Logger.Warn("[H5Live] ApiBaseUrl 解析不出源，没挂报告域 BFP 残留清理脚本");
            return;
        }

        try
        {
            await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            _reportPurgeScriptAdded = true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[H5Live] 挂报告域 BFP 残留清理脚本失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 读回报告域 localStorage 里清掉的 BFP 令牌键数，写进日志。
    /// </summary>
    private async Task LogReportOriginBfpPurgeAsync()
    {
        // Runs after every completed navigation. It acts only when the purge script was added and
        // the page's origin equals the ApiBaseUrl origin.
        var core = Web?.CoreWebView2;
        if (core is null || !_reportPurgeScriptAdded) return;
        // 只看报告域页面（按源比较）。
        if (BfpLocalStorage.OriginOf(core.Source) != BfpLocalStorage.OriginOf(_config.ApiBaseUrl)) return;

        try
        {
            // '| 0' turns undefined or non-numeric values into 0, so the result is a plain integer
            // string; a count of zero is not logged.
            var json = await core.ExecuteScriptAsync("(window.__sworkBfpPurged | 0)");
            if (int.TryParse(json, out var purged) && purged > 0)
                Logger.Info($"[H5Live] 报告域 localStorage 清掉 BFP 残留 {purged} 个键");
        }
        catch (Exception ex)
        {
            Logger.Warn("[H5Live] 读报告域 BFP 残留清理结果失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 摘掉上一次导航挂上的 BFP 预填脚本。
    /// </summary>
    private void RemoveBfpPrefillScript()
    {
        // The id is cleared before the removal call, so a failed removal is logged once and not
        // attempted again.
        var id = _bfpPrefillScriptId;
        if (id is null || Web.CoreWebView2 is null) return;
        _bfpPrefillScriptId = null;
        try
        {
            Web.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(id);
        }
        catch (Exception ex)
        {
            Logger.Warn("[ChatPanel] 摘除 BFP 预填脚本失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 边栏显示自部署报告页（成品报告 / 实时报告）：按需接上报告页的消息口，
    /// 有设备令牌就带 Authorization（及租户）请求头导航，否则直接导航交给服务端授权页。
    /// </summary>
    private void NavigateSelfHostedReport(string url)
    {
        // The live-report handler is attached on the first report navigation, only if the plan
        // allows it, and stays attached from then on.
        var core = Web.CoreWebView2;
        if (!_liveBridgeRegistered && _plan.LegacyLiveBridge)
        {
            _liveBridgeRegistered = true;
            core.WebMessageReceived += OnLiveReportMessage;
        }

        var token = _api.GetCurrentToken();
        // The page name only feeds the log line below.
        var pageName = SelfHostedReport.IsLiveReportUrl(url, _config.ApiBaseUrl) ? "实时报告页" : "成品报告页";
        string path;
        // The path is for logging only; the log records whether a token exists, never the token
        // itself.
        try { path = new Uri(url).AbsolutePath; }
        catch (UriFormatException) { path = "?"; } // 日志不能因解析失败而抛出。
        Logger.Info($"[H5Live] 加载{pageName} path={path} auth={(string.IsNullOrEmpty(token) ? "无（将走服务端授权页）" : "device_token")}");

        try
        {
            if (string.IsNullOrEmpty(token))
            {
                // 没有设备令牌：直接导航，走服务端授权页。
                Web.CoreWebView2.Navigate(url);
                return;
            }

            // Headers are CRLF-separated lines, as CreateWebResourceRequest expects. Example:
            // 'Authorization: Bearer abc\r\nUser-Tenant-Code: t1'. The tenant line is added only
            // when a tenant code is configured.
            var headers = "Authorization: Bearer " + token;
            var tenant = _config.TenantCode;
            if (!string.IsNullOrEmpty(tenant))
                headers += "\r\nUser-Tenant-Code: " + tenant;
            var request = Web.CoreWebView2.Environment.CreateWebResourceRequest(url, "GET", null, headers);
            Web.CoreWebView2.NavigateWithWebResourceRequest(request);
        }
        catch (Exception ex)
        {
            Logger.Warn("[H5Live] 面板加载报告页失败: " + ex.Message);
        }
    }

    /// <summary>报告页发来的边栏动作消息（publish / handoff）。格式见 <see cref="SelfHostedReport"/>。</summary>
    private void OnLiveReportMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Reading Source or the JSON payload can throw; the message is then logged and dropped.
        string source;
        string body;
        try
        {
            source = e.Source;
            body = e.WebMessageAsJson;
        }
        catch (Exception ex)
        {
            Logger.Warn("[H5Live] 读取页面消息失败: " + ex.Message);
            return;
        }

        // Several handlers share WebMessageReceived, so this one acts only on messages from a
        // live-report URL and ignores all others without logging.
        if (!SelfHostedReport.IsLiveReportUrl(source, _config.ApiBaseUrl)) return;

        // A null action means the payload failed parsing; the body is cut to 200 characters for
        // the log.
        var action = SelfHostedReport.ParseMessage(body);
        if (action is null)
        {
            Logger.Warn("[H5Live] 拒绝 sworkLive 消息：载荷不合法 body=" + body[..Math.Min(200, body.Length)]);
            return;
        }

        // Every parsed kind other than Publish goes to the handoff callback.
        if (action.Kind == SelfHostedReport.LiveActionKind.Publish)
            _deps.OnLivePublish(action.ReportIds);
        else
            _deps.OnLiveHandoff(action.ReportIds);
    }

    /// <summary>
    /// Keeps the BFP token alive on BFP-origin pages. After each completed load it writes
    /// MenuService's current token into localStorage. If the page landed on the login route, it
    /// fetches a fresh token, stores it, writes it and navigates back. Guest tiers, report pages
    /// and non-BFP URLs are skipped.
    /// </summary>
    private async Task OnNavigationCompletedBfpAsync()
    {
        if (Web?.CoreWebView2 is null) return;
        if (!_plan.Credentials) return; // 游客档不补 token
        var currentUrl = Web.CoreWebView2.Source ?? "";
        if (SelfHostedReport.IsReportUrl(currentUrl, _config.ApiBaseUrl)) return;
        var bfpOrigin = PanelOriginPolicy.BfpOriginOf(currentUrl);
        if (bfpOrigin is null) return;

        // The login route is detected by substring in the landed address.
        bool isLoginRedirect = currentUrl.Contains("/#/login");

        // 注入当前 token（正常加载时也注入，防止 reload 后 localStorage 被清空）；只对同源页面生效。
        var token = _menuService.BfpToken;
        // Uses MenuService's token, not the bfpToken given to NavigateAsync. When it is empty, the
        // write is skipped but login recovery below still runs.
        if (!string.IsNullOrEmpty(token))
        {
            var escapedToken = token.Replace("\\", "\\\\").Replace("'", "\\'");
            var script = $@"
(function() {{
    if (location.origin !== '{bfpOrigin}') return;
    var t = '{escapedToken}';
    var bt = 'Bearer ' + t;
    var keys = {BfpLocalStorage.KeysJsArray};
    keys.forEach(function(k) {{
        try {{ localStorage.setItem(k, k.indexOf('uthorization') >= 0 ? bt : t); }} catch(e){{}}
    }});
}})();";
            // Script failures are ignored; the login check below does not depend on this write.
            try { await Web.CoreWebView2.ExecuteScriptAsync(script); } catch { }
        }

        // 跳到登录页时才重新获取 token。
        if (isLoginRedirect)
        {
            Logger.Info("[ChatPanel] BFP 跳转到登录页，重新从服务端获取 token...");
            // If the fetch fails, the page stays on the login route and nothing further happens
            // here.
            var fresh = await _api.FetchBfpTokenAsync();
            if (string.IsNullOrEmpty(fresh))
            {
                Logger.Warn("[ChatPanel] fetchBFPToken 失败，无法自动恢复");
                return;
            }

            // MenuService is updated first, so the write on later completed loads uses the fresh
            // token.
            _menuService.UpdateBfpToken(fresh);
            Logger.Info("[ChatPanel] ✓ token 获取成功，注入 localStorage 并 reload 原始页面");

            var escapedFresh = fresh.Replace("\\", "\\\\").Replace("'", "\\'");
            var injectScript = $@"
(function() {{
    if (location.origin !== '{bfpOrigin}') return;
    var t = '{escapedFresh}';
    var bt = 'Bearer ' + t;
    var keys = {BfpLocalStorage.KeysJsArray};
    keys.forEach(function(k) {{
        try {{ localStorage.setItem(k, k.indexOf('uthorization') >= 0 ? bt : t); }} catch(e){{}}
    }});
}})();";
            try { await Web.CoreWebView2.ExecuteScriptAsync(injectScript); } catch { }

            // 回到原始页面（没有则用当前地址）。
            var reloadTarget = _deps.ReloadOriginUrl() ?? currentUrl;
            if (!string.IsNullOrEmpty(reloadTarget))
            {
                Web.CoreWebView2.Navigate(reloadTarget);
            }
        }
    }

    /// <summary>桥消息入口：形状对的消息交 <see cref="SidePanelBridgeHost"/>。</summary>
    private void OnPanelBridgeMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only detached tabs have a bridge host to dispatch to.
        if (Panel is null) return;
        string source;
        string raw;
        try { source = e.Source; raw = e.WebMessageAsJson; }
        catch (Exception ex)
        {
            Logger.Warn("[SidePanel] 读取页面消息失败 tab=" + Panel.TabId + ": " + ex.Message);
            return;
        }

        // NotOurs messages belong to other handlers and are ignored. Malformed ones are logged
        // with at most 160 characters and dropped. Anything else carries a non-null Request, which
        // is dispatched together with the sender's source.
        var inbound = SidePanelBridge.Classify(raw);
        switch (inbound.Kind)
        {
            case SidePanelBridge.InboundKind.NotOurs: return;
            case SidePanelBridge.InboundKind.Malformed:
                Logger.Warn($"[SidePanel] tab {Panel.TabId} 桥消息形状不对（{inbound.Why}），丢弃 body={raw[..Math.Min(160, raw.Length)]}");
                return;
        }
        Panel.Bridge.Dispatch(inbound.Request!, source, Panel, Web.CoreWebView2);
    }

    /// <summary>导航判定：放行则照常导航；否则取消，交 <see cref="ApplyIsolationVerdict"/> 处理。</summary>
    private void OnPanelNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // An Allow verdict lets the navigation continue. Any other verdict cancels it first, then
        // hands it to ApplyIsolationVerdict.
        if (Panel is null) return;
        string uri;
        try { uri = e.Uri; } catch (Exception ex) { Logger.Warn("[SidePanel] 读导航目标失败: " + ex.Message); return; }
        var d = PanelNavigationPolicy.DecideForTab(Panel.Kind, Panel.Tier, uri, true, _config.ApiBaseUrl);
        if (d.Verdict == PanelNavigationVerdict.Allow) return;
        e.Cancel = true;
        ApplyIsolationVerdict(d, uri, "导航");
    }

    /// <summary>`window.open` / target 跳转：一律不让 WebView2 开游离窗口；放行时在本 tab 里打开，否则交 <see cref="ApplyIsolationVerdict"/>。</summary>
    private void OnPanelNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        if (Panel is null) return;
        string uri;
        // Handled is set right after the Uri is read, so WebView2 never opens its own window. If
        // reading the Uri throws, Handled stays unset.
        try { uri = e.Uri; e.Handled = true; } catch (Exception ex) { Logger.Warn("[SidePanel] 读新窗口目标失败: " + ex.Message); return; }
        var d = PanelNavigationPolicy.DecideForTab(Panel.Kind, Panel.Tier, uri, true, _config.ApiBaseUrl);
        if (d.Verdict == PanelNavigationVerdict.Allow)
        {
            // An allowed http(s) target replaces the current page in this tab; that navigation
            // passes through OnPanelNavigationStarting again.
            if (PanelOriginPolicy.IsNavigableScheme(uri))
                Web.CoreWebView2?.Navigate(uri);
            else
                // 非 http(s) 的新窗口请求直接丢弃。
                Logger.Warn($"[SidePanel] tab {Panel.TabId} 新窗口请求不是 http(s)，丢弃 scheme={uri.Split(':')[0]}");
            return;
        }
        ApplyIsolationVerdict(d, uri, "新窗口");
    }

    /// <summary>被拒的只记日志；要去另一档的则以目标 URL 另开一个隔离的 third_party tab。</summary>
    private void ApplyIsolationVerdict(PanelNavigationDecision d, string uri, string what)
    {
        // Callers return on Allow, so any verdict other than Cancel reaching here means the target
        // belongs to another tier. The URI is scrubbed before logging. OpenIsolated is queued on
        // the UI thread without awaiting, with this tab's id passed along.
        if (Panel is not { } panel) return;
        if (d.Verdict == PanelNavigationVerdict.Cancel)
        {
            Logger.Warn($"[SidePanel] tab {panel.TabId}（{PanelOriginTierInfo.Name(panel.Tier)}）{what}被拒（{d.Reason}）");
            return;
        }
        Logger.Info($"[SidePanel] tab {panel.TabId}（{PanelOriginTierInfo.Name(panel.Tier)}）{what}要去另一档 {SidePanelRouter.Scrub(uri)} → 取消，改开新 third_party tab");
        _ = Web.Dispatcher.InvokeAsync(() => SidePanelRouter.OpenIsolated(panel.Owner, uri, panel.TabId));
    }

    /// <summary>第一方 chat tab 导航完成后，把当前地址回报给 <see cref="PanelContext.OnSelfNavigated"/>。</summary>
    private void NotePanelSelfNavigation()
    {
        // Reports only for Web-kind tabs on the OwnApp tier. The landed address must itself still
        // classify as OwnApp, so redirects off that tier are not reported.
        if (Panel is not { Kind: SidePanelKind.Web, Tier: PanelOriginTier.OwnApp } chat) return;
        var s = Web.CoreWebView2?.Source;
        if (string.IsNullOrEmpty(s) || PanelOriginPolicy.Tier(s, _config.ApiBaseUrl) is not PanelOriginTier.OwnApp) return;
        chat.OnSelfNavigated(s);
    }

    /// <summary>
    /// Handles only 'sworkRegister' messages; other types, non-string messages and unparsable JSON
    /// end silently in the catch. A missing page_id or title becomes an empty string, and tools
    /// without a name are dropped. The badge reaches OnPageHint through the dispatcher.
    /// </summary>
    private void OnWebViewMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.TryGetWebMessageAsString();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeProp)) return;

            if (typeProp.GetString() == "sworkRegister")
            {
                var pageId = root.TryGetProperty("page_id", out var pidProp) ? pidProp.GetString() ?? "" : "";
                var title = root.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? "" : "";

                var tools = new List<PageToolSchema>();
                if (root.TryGetProperty("tools", out var toolsProp) && toolsProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in toolsProp.EnumerateArray())
                    {
                        var toolName = t.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        var toolDesc = t.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(toolName))
                            tools.Add(new PageToolSchema(toolName, toolDesc));
                    }
                }

                var badge = new PageHintBadge(title, pageId, tools);
                _ = Web.Dispatcher.InvokeAsync(() => _deps.OnPageHint(badge));
            }
        }
        catch { }
    }
}
