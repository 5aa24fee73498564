using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 内嵌站点（设计 / 项目 / 资料库 / 设置 / 文档对话）的 WebView2 宿主与脚本桥。
/// 报文两个方向都是 <c>{ "v": N, "id": "…", "type": "…", "payload": {…} }</c>；
/// 页面的请求在 payload 里带 requestId，宿主以 <c>type + ".result"</c> 回同一个 requestId。
/// </summary>
public sealed class DesignWebControl : UserControl
{
    /// <summary>桥契约版本（写进每条宿主报文的 v）。</summary>
    public const int ContractVersion = 1;

    /// <summary>每个站点都有的基础能力；站点自己的在 <see cref="EmbeddedWebSite.ExtraCapabilities"/>。</summary>
    private static readonly string[] BaseCapabilities =
        ["auth.expired", "notify", "chat.open", "chat.attach", "page.open", "persona.changed", "tasks.changed"];

    private readonly ConfigManager _config;
    private readonly ServerlessAPIClient _api;
    private readonly AppState _appState;
    private readonly EmbeddedWebSite _site;
    private readonly WebView2 _web = new();
    private readonly Border _cover;
    private string? _popupUrl;
    private string? _pendingPath;
    /// <summary>
    /// Only the latest design.navigate id is kept; results for older ids are ignored.
    /// </summary>
    private string? _hostScriptId, _navRequestId;
    /// <summary>
    /// Messages posted before the page can take them, kept in posting order.
    /// </summary>
    private readonly List<string> _queued = new();
    /// <summary>
    /// _ready: the page can receive posts. _torn: after Teardown nothing is sent. _started:
    /// StartAsync runs at most once.
    /// </summary>
    private bool _ready, _torn, _started;
    private int _seq;

    // ── 页面 → 宿主 ──
    public event Func<string, string, Task<string>>? WebChatContextRequested;
    public event Func<string, AssetFilePreviewRequest, Task>? ChatFileOpenRequested;
    public event Func<IReadOnlyDictionary<string, string>, bool, Dictionary<string, string>>? ChatSkillIntentRequested;
    public event Action<string>? LoginRequested;
    public event Action<string, string>? NotifyRequested;
    public event Action<string>? NavigationFailed;
    public event Action<string?>? ChatOpenRequested;
    public event Action? PersonaBadgeChanged;
    public event Action<AssetAttachRequest>? AssetAttachRequested;
    public event Action<AssetNavTarget>? AssetNavRequested;
    public event Action<AssetFilePreviewRequest>? FilePreviewRequested;
    public event Action? DocInboxBadgeChanged;
    public event Action<PersonaLocalFolderRequest>? PersonaLocalFolderRequested;
    public event Action<string>? ChatAttachRequested;

    /// <summary>首次打开设计站时落到的位置。</summary>
    public DesignNavTarget? Landing { get; set; }

    /// <summary>设置页的宿主：settings.* / host.* 等报文交给它处理。</summary>
    public SettingsHostAdapter? SettingsAdapter { get; set; }

    /// <summary>页面的小鲸看板（tasks.*）与文档收件箱（docInbox.*）请求交给这两个服务。</summary>
    public WhaleTasksService? WhaleTasks { get; set; }
    public CloudDocInboxService? DocInbox { get; set; }

    public DesignWebControl(ConfigManager config, ServerlessAPIClient api, AppState appState, EmbeddedWebSite site)
    {
        _config = config;
        _api = api;
        _appState = appState;
        _site = site;
        // Starts visible so the blank web view stays hidden until the first navigation completes.
        _cover = new Border
        {
            Visibility = Visibility.Visible,
            Child = new TextBlock
            {
                Text = site.LoadingText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // A resource reference, so the cover follows theme brush changes.
        _cover.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        var root = new Grid();
        root.Children.Add(_web);
        // Added after the web view, so it is later in the grid's child order.
        root.Children.Add(_cover);
        Content = root;
        WebView2SharedEnvironment.Configure(_web);
        // Loaded can fire again, for example after re-parenting; StartAsync guards against a
        // second start.
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>弹窗模式：直接打开给定地址，不走站点初始路径。</summary>
    public void UseAsPopup(string url) => _popupUrl = url;

    /// <summary>把另一个控件（弹窗里的）页面事件转到本控件的订阅者。</summary>
    public void RelayEventsFrom(DesignWebControl other)
    {
        (other.WhaleTasks, other.DocInbox) = (WhaleTasks, DocInbox);
        // With no subscriber the popup still gets an answer: "{}" context, a completed task, or an
        // empty result.
        other.WebChatContextRequested += (s, a) => WebChatContextRequested?.Invoke(s, a) ?? Task.FromResult("{}");
        other.ChatFileOpenRequested += (s, r) => ChatFileOpenRequested?.Invoke(s, r) ?? Task.CompletedTask;
        other.ChatSkillIntentRequested += (p, d) => ChatSkillIntentRequested?.Invoke(p, d) ?? new Dictionary<string, string>();
        other.LoginRequested += r => LoginRequested?.Invoke(r);
        other.NotifyRequested += (t, b) => NotifyRequested?.Invoke(t, b);
        other.ChatOpenRequested += p => ChatOpenRequested?.Invoke(p);
        other.PersonaBadgeChanged += () => PersonaBadgeChanged?.Invoke();
        other.AssetAttachRequested += r => AssetAttachRequested?.Invoke(r);
        other.AssetNavRequested += t => AssetNavRequested?.Invoke(t);
        other.FilePreviewRequested += r => FilePreviewRequested?.Invoke(r);
        other.DocInboxBadgeChanged += () => DocInboxBadgeChanged?.Invoke();
        other.PersonaLocalFolderRequested += r => PersonaLocalFolderRequested?.Invoke(r);
        other.ChatAttachRequested += u => ChatAttachRequested?.Invoke(u);
    }

    /// <summary>站点基址 + 路径；路径为空时用站点初始路径。</summary>
    private string UrlFor(string? path) => _site.BaseUrlOf(_config).TrimEnd('/') + (path ?? _site.InitialPath ?? "/");

    private async Task StartAsync()
    {
        if (_started || _torn) return;
        // Set before the first await, so a second Loaded during initialisation does nothing.
        _started = true;
        try
        {
            var env = await WebView2SharedEnvironment.GetAsync();
            await _web.EnsureCoreWebView2Async(env);
            // Teardown may run while EnsureCoreWebView2Async is pending; stop before wiring any
            // events.
            if (_torn) return;
            var core = _web.CoreWebView2;
            core.WebMessageReceived += OnWebMessage;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            // Registered before the first Navigate so the first document already sees the host
            // info. The id is kept so the script can be replaced later.
            _hostScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(HostScript());
            _config.TenantCodeChanged += OnIdentityChanged;
            _appState.AuthenticationChanged += OnSignedIn;
            _appState.AccountReauthenticated += OnReauthenticated;
            // A path requested before startup wins over the landing, and is used only once.
            var path = _pendingPath ?? LandingPath();
            _pendingPath = null;
            // A popup URL overrides both.
            core.Navigate(_popupUrl ?? UrlFor(path));
        }
        catch (Exception ex)
        {
            // On failure the cover stays visible.
            Logger.Warn($"{_site.LogTag} WebView2 初始化失败: {ex.Message}");
            NavigationFailed?.Invoke("init: " + ex.Message);
        }
    }

    /// <summary>设计站的落点拼成查询串；其他站点用初始路径。</summary>
    private string? LandingPath()
    {
        if (Landing is not { } t) return null;
        // Only values are escaped. {a: "x y"} becomes "a=x%20y".
        var query = string.Join("&", t.ToPayload().Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        // An empty query adds no '?'.
        return (_site.InitialPath ?? "/") + (query.Length > 0 ? "?" + query : "");
    }

    /// <summary>页面加载前注入宿主信息：平台、租户、令牌与能力表；设计站还写旧版 localStorage 令牌。</summary>
    private string HostScript()
    {
        // A snapshot: token and tenant stay fixed in the page until ReloadWithIdentityAsync
        // registers a new script.
        var host = JsonSerializer.Serialize(new
        {
            platform = "windows",
            v = ContractVersion,
            tenantCode = _config.TenantCode ?? "",
            token = _api.GetCurrentToken() ?? "",
            capabilities = BaseCapabilities.Concat(_site.ExtraCapabilities).ToArray(),
        });
        var legacy = _site.WritesLegacyLocalStorage
            ? "try { if (h.token) localStorage.setItem('token', h.token); } catch (e) {}"
            : "";
        // Serialized as a JSON string literal. Documents from any other origin get no host object
        // and no token.
        var origin = JsonSerializer.Serialize(new Uri(_popupUrl ?? UrlFor(null)).GetLeftPart(UriPartial.Authority));
        // Doubled braces are literal braces in the interpolated string.
        return $"(function(){{ if (location.origin !== {origin}) return; var h = {host}; window.__swork_host = h; {legacy} }})();";
    }

    /// <summary>
    /// Signing out does not reload the page; only signing in does.
    /// </summary>
    private void OnSignedIn(object? sender, bool signedIn) { if (signedIn) OnIdentityChanged(); }
    private void OnReauthenticated(object? sender, EventArgs e) => OnIdentityChanged();
    /// <summary>
    /// Identity events are marshalled to the UI thread before the WebView2 is touched.
    /// </summary>
    private void OnIdentityChanged() => Dispatcher.InvokeAsync(ReloadWithIdentityAsync);

    /// <summary>租户切换或登入后（控件不随之重建）：换上带当前令牌与租户的宿主脚本，重载页面。</summary>
    private async Task ReloadWithIdentityAsync()
    {
        // Before the core exists there is nothing to reload: StartAsync's script reads the current
        // identity.
        if (_torn || _web.CoreWebView2 is not { } core || !_appState.IsAuthenticated) return;
        if (_hostScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(_hostScriptId);
        _hostScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(HostScript());
        // Posts queue until the reloaded page completes or sends a message.
        _ready = false;
        core.Reload();
    }

    /// <summary>站点要开新窗口：本站地址开成弹窗（页面事件转回本控件），外站交给外链出口。</summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Always handled, so WebView2 never opens a window of its own.
        e.Handled = true;
        if (Within(e.Uri, _site.BaseUrlOf(_config)))
            DesignPopupWindow.Open(e.Uri, _config, _api, _appState, this, _site);
        else ExternalLink.Open(e.Uri);
    }

    /// <summary>url 在 root 之下：前缀之后须是边界，免得 https://站点.别家.net 冒充本站。</summary>
    private static bool Within(string url, string root)
    {
        root = root.TrimEnd('/');
        // For root R, the strings R, R + "/x", R + "?q" and R + "#f" pass. R + ".other.net" fails
        // because '.' is not a boundary.
        return url.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (url.Length == root.Length || "/?#".Contains(url[root.Length]));
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // 设计站换位置时，盖板等页面的 design.navigate.result 再撤。
        if (_navRequestId == null || !e.IsSuccess) _cover.Visibility = Visibility.Collapsed;
        // Success flushes messages queued before the page was ready.
        if (e.IsSuccess) { MarkReady(); return; }
        Logger.Warn($"{_site.LogTag} 页面加载失败: {e.WebErrorStatus}");
        NavigationFailed?.Invoke(e.WebErrorStatus.ToString());
    }

    /// <summary>导航前盖住旧画面，直到下一次导航完成（设计站换位置时等页面回 design.navigate.result）。</summary>
    public void ArmNavCover() => _cover.Visibility = Visibility.Visible;

    /// <summary>设计站里换位置：页面以 design.navigate.result 回 ok 或失败原因，20 秒没回按 timeout。</summary>
    public async Task NavigateToAsync(DesignNavTarget target)
    {
        // A newer request replaces the pending id, so the older result and timeout become no-ops.
        var id = _navRequestId = NextId();
        var payload = target.ToPayload();
        payload["requestId"] = id;
        await PostAsync("design.navigate", JsonSerializer.Serialize(payload));
        // Always waits the full 20 s. If the result already arrived, the id was cleared and the
        // timeout is ignored.
        await Task.Delay(TimeSpan.FromSeconds(20));
        OnNavResult(id, "timeout");
    }

    private void OnNavResult(string id, string? failure)
    {
        // Each id resolves at most once; stale and unknown ids are ignored.
        if (id != _navRequestId) return;
        _navRequestId = null;
        _cover.Visibility = Visibility.Collapsed;
        if (failure != null) NavigationFailed?.Invoke(failure);
    }

    public Task NavigateToSessionAsync(string? sessionId) => OpenAssetLibraryPathAsync(WebChatRoute.Path(sessionId));

    public Task NewDocumentChatAsync() => OpenAssetLibraryPathAsync(WebChatRoute.NewChatPath);

    /// <summary>在已打开的页面里换路径（page.open）；页面还没起来时记作首个路径。</summary>
    public Task OpenAssetLibraryPathAsync(string path)
    {
        if (!_ready)
        {
            _pendingPath = path;
            // Before the page is ready it navigates directly. If the core does not exist yet,
            // StartAsync picks up _pendingPath instead.
            if (_web.CoreWebView2 != null) _web.CoreWebView2.Navigate(UrlFor(path));
            return Task.CompletedTask;
        }
        // Once ready, the page routes itself without a reload.
        return PostAsync(AssetLibraryWebRoute.OpenBridgeType, JsonSerializer.Serialize(new { path }));
    }

    public Task OpenPersonaPathAsync(string path) => OpenAssetLibraryPathAsync(path);

    public void OpenPath(string path, bool cover)
    {
        if (cover) ArmNavCover();
        _ = OpenAssetLibraryPathAsync(path);
    }

    public Task PostSettingsAsync(string type, object payload) => PostAsync(type, JsonSerializer.Serialize(payload));
    public Task PostChatSkillChangedAsync() => PostAsync(WebChatSkillHandoff.ChangedType, "{}");
    public Task PostDocInboxChangedAsync(string kind) =>
        PostAsync(AssetLibraryWebRoute.InboxChangedBridgeType, JsonSerializer.Serialize(new { kind }));
    public Task PostPersonaChangedAsync(PersonaChangedMessage m) =>
        PostAsync(PersonaChangedMessage.BridgeType, JsonSerializer.Serialize(m.ToPayload()));
    public Task PostTasksChangedAsync(WhaleTasksChangedMessage m) =>
        PostAsync(WhaleTasksChangedMessage.BridgeType, JsonSerializer.Serialize(m.ToPayload()));
    public Task PostTodoChangedAsync(string payloadJson) =>
        PostRaw(TodoWebChange.BuildBridgeMessage(ContractVersion, NextId(), payloadJson));
    public Task PostPersonaLocalFolderChangedAsync(PersonaLocalFolderEvent e) =>
        PostRaw(PersonaLocalFolderBridge.BuildBridgeMessage(ContractVersion, NextId(), e));

    /// <summary>
    /// Ids run "h1", "h2", …, and are unique only within this control.
    /// </summary>
    private string NextId() => "h" + (++_seq);

    private Task PostAsync(string type, string payloadJson) =>
        PostRaw(DesignWebBridge.Message(ContractVersion, NextId(), type, payloadJson));

    private Task PostRaw(string? message)
    {
        // A null message, meaning a non-object payload, is silently dropped, as is everything
        // after teardown.
        if (message == null || _torn) return Task.CompletedTask;
        // 页面还接不住：先排着，页面起来（加载完成或它先发来报文）时一并送出。
        if (!_ready || _web.CoreWebView2 == null) { _queued.Add(message); return Task.CompletedTask; }
        // A failed post is logged and the message is lost; it is not queued again.
        try { _web.CoreWebView2.PostWebMessageAsJson(message); }
        catch (Exception ex) { Logger.Warn($"{_site.LogTag} 发往页面失败: {ex.Message}"); }
        return Task.CompletedTask;
    }

    private void MarkReady()
    {
        if (_ready) return;
        _ready = true;
        // Copy, then clear, so each queued message is sent exactly once and in its original order.
        var queued = _queued.ToArray();
        _queued.Clear();
        foreach (var m in queued) PostRaw(m);
    }

    private Task Reply(string requestType, IReadOnlyDictionary<string, string> req, object payload) =>
        PostRaw(DesignWebBridge.Reply(ContractVersion, NextId(), requestType, req, payload));

    /// <summary>
    /// An async void handler; everything after the source check is caught and logged rather than
    /// thrown on the UI thread.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 只收本站点来源的报文。
        if (!Within(e.Source, _site.BaseUrlOf(_config))
            && (_popupUrl == null || !Within(e.Source, new Uri(_popupUrl).GetLeftPart(UriPartial.Authority))))
            return;
        // Any message from an accepted source counts as readiness, even one that fails to parse.
        MarkReady();
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String) return;
            var type = t.GetString()!;
            // Clone detaches the payload from doc, which is disposed when the using scope ends. A
            // missing payload stays Undefined, and ServeAsync ignores it.
            var payloadEl = root.TryGetProperty("payload", out var pe) ? pe.Clone() : default;
            await DispatchAsync(type, payloadEl, NativeAPIServer.Flatten(payloadEl));
        }
        catch (Exception ex)
        {
            Logger.Warn($"{_site.LogTag} 处理页面报文失败: {ex.Message}");
        }
    }

    private async Task DispatchAsync(string type, JsonElement payloadEl, IReadOnlyDictionary<string, string> p)
    {
        string Get(string k) => p.TryGetValue(k, out var v) ? v : "";
        // Site-specific types are handled only when the site declares them. Otherwise they fall
        // through to the services and settings below.
        var declared = _site.ExtraCapabilities.Contains(type);
        switch (type)
        {
            case "auth.expired": LoginRequested?.Invoke(Get("reason")); return;
            case "notify": NotifyRequested?.Invoke(Get("title") is { Length: > 0 } title ? title : _site.NoticeTitleFallback, Get("body")); return;
            case "chat.open": ChatOpenRequested?.Invoke(p.TryGetValue("prefill", out var pf) && pf.Length > 0 ? pf : null); return;
            case "chat.attach": if (AssetBridgeUrls.HttpOrNull(Get("url")) is { } img) ChatAttachRequested?.Invoke(img); return;
            case "persona.badge.changed": PersonaBadgeChanged?.Invoke(); return;
            case "docInbox.badge.changed": DocInboxBadgeChanged?.Invoke(); return;
            case "asset.attach" when declared:
                if (AssetAttachRequest.Parse(p) is { } attach) AssetAttachRequested?.Invoke(attach);
                return;
            // "when declared" guards the whole or-pattern.
            case "cloud_doc.open" or "report.open" or "design.open" or "canvas.open" when declared:
                // 跳转目标就是报文类型（cloud_doc.open → cloud_doc）。
                if (AssetNavTarget.Parse(new Dictionary<string, string>(p) { ["target"] = type[..^".open".Length] }) is { } nav)
                    AssetNavRequested?.Invoke(nav);
                else Logger.Warn($"{_site.LogTag} {type} 缺必填字段，未打开");
                return;
            case "file.preview" when declared:
                if (AssetFilePreviewRequest.Parse(p) is { } preview) FilePreviewRequested?.Invoke(preview);
                return;
            case "chat.file.open" when declared:
                // No reply is sent if the request does not parse or nobody is subscribed.
                if (AssetFilePreviewRequest.Parse(p) is not { } file || ChatFileOpenRequested is not { } open) return;
                try { await open(Get("sessionId"), file); }
                catch (Exception ex) { await Reply(type, p, new { ok = false, error = ex.Message }); return; }
                await Reply(type, p, new { ok = true });
                return;
            case "chat.context" or "chat.turnContext" when declared:
                if (WebChatContextRequested is not { } ctx) return;
                string json;
                // Without an explicit action, chat.turnContext asks for "turn" and chat.context
                // asks for "context".
                try { json = await ctx(Get("sessionId"), Get("action") is { Length: > 0 } action ? action : type == "chat.turnContext" ? "turn" : "context"); }
                catch (Exception ex) { await Reply(type, p, new { error = ex.Message }); return; }
                // The subscriber must return valid JSON. A parse error here is only logged by
                // OnWebMessage, and the page gets no reply.
                await Reply(type, p, new { context = JsonSerializer.Deserialize<JsonElement>(json) });
                return;
            case WebChatSkillHandoff.RequestType:
                if (ChatSkillIntentRequested is { } skill)
                {
                    // Handled whether or not the type is declared; the handler receives the flag.
                    var result = skill(p, declared);
                    await PostAsync(WebChatSkillHandoff.ResultType, JsonSerializer.Serialize(result));
                }
                return;
            case "design.navigate.result":
                // ok counts only as the exact string "true"; a failure without a reason is
                // reported as "error".
                OnNavResult(Get("requestId"), Get("ok") == "true" ? null : Get("reason") is { Length: > 0 } r ? r : "error");
                return;
        }
        if (await DesignWebBridge.ServeAsync(type, payloadEl, WhaleTasks, DocInbox) is { } served)
        {
            await Reply(type, p, served);
            return;
        }
        if (PersonaLocalFolderBridge.IsRequestType(type))
        {
            if (PersonaLocalFolderBridge.Parse(type, p) is { } req) PersonaLocalFolderRequested?.Invoke(req);
            return;
        }
        // Whatever is left goes to the settings adapter; without one, it is dropped.
        if (SettingsAdapter is { } settings)
            await settings.HandleAsync(type, payloadEl);
    }

    /// <summary>拆掉 WebView2；之后本控件不再收发。</summary>
    public void Teardown()
    {
        if (_torn) return;
        _torn = true;
        _ready = false;
        // Unsubscribing stops identity changes from reloading a disposed view.
        _config.TenantCodeChanged -= OnIdentityChanged;
        _appState.AuthenticationChanged -= OnSignedIn;
        _appState.AccountReauthenticated -= OnReauthenticated;
        try { _web.Dispose(); }
        catch (Exception ex) { Logger.Warn($"{_site.LogTag} 拆除 WebView2 失败: {ex.Message}"); }
    }
}
