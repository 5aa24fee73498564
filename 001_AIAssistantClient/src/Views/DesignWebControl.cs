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

    public DesignWebControl(ConfigManager config, ServerlessAPIClient api, AppState appState, EmbeddedWebSite site)
    {
        _config = config;
        _api = api;
        _appState = appState;
        _site = site;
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
        _cover.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        var root = new Grid();
        root.Children.Add(_web);
        root.Children.Add(_cover);
        Content = root;
        WebView2SharedEnvironment.Configure(_web);
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>弹窗模式：直接打开给定地址，不走站点初始路径。</summary>
    public void UseAsPopup(string url) => _popupUrl = url;

    /// <summary>把另一个控件（弹窗里的）页面事件转到本控件的订阅者。</summary>
    public void RelayEventsFrom(DesignWebControl other)
    {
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
        _started = true;
        try
        {
            var env = await WebView2SharedEnvironment.GetAsync();
            await _web.EnsureCoreWebView2Async(env);
            if (_torn) return;
            var core = _web.CoreWebView2;
            core.WebMessageReceived += OnWebMessage;
            core.NavigationCompleted += OnNavigationCompleted;
            await core.AddScriptToExecuteOnDocumentCreatedAsync(HostScript());
            var path = _pendingPath ?? LandingPath();
            _pendingPath = null;
            core.Navigate(_popupUrl ?? UrlFor(path));
        }
        catch (Exception ex)
        {
            Logger.Warn($"{_site.LogTag} WebView2 初始化失败: {ex.Message}");
            NavigationFailed?.Invoke("init: " + ex.Message);
        }
    }

    /// <summary>设计站的落点拼成查询串；其他站点用初始路径。</summary>
    private string? LandingPath()
    {
        if (Landing is not { } t) return null;
        var query = string.Join("&", t.ToPayload().Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        return (_site.InitialPath ?? "/") + (query.Length > 0 ? "?" + query : "");
    }

    /// <summary>页面加载前注入宿主信息：平台、租户、令牌与能力表；设计站还写旧版 localStorage 令牌。</summary>
    private string HostScript()
    {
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
        return $"(function(){{ var h = {host}; window.__swork_host = h; {legacy} }})();";
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        _cover.Visibility = Visibility.Collapsed;
        if (e.IsSuccess) { _ready = true; return; }
        Logger.Warn($"{_site.LogTag} 页面加载失败: {e.WebErrorStatus}");
        NavigationFailed?.Invoke(e.WebErrorStatus.ToString());
    }

    /// <summary>导航前盖住旧画面，直到下一次导航完成。</summary>
    public void ArmNavCover() => _cover.Visibility = Visibility.Visible;

    public Task NavigateToAsync(DesignNavTarget target) =>
        PostAsync("design.navigate", JsonSerializer.Serialize(target.ToPayload()));

    public Task NavigateToSessionAsync(string? sessionId) => OpenAssetLibraryPathAsync(WebChatRoute.Path(sessionId));

    public Task NewDocumentChatAsync() => OpenAssetLibraryPathAsync(WebChatRoute.NewChatPath);

    /// <summary>在已打开的页面里换路径（page.open）；页面还没起来时记作首个路径。</summary>
    public Task OpenAssetLibraryPathAsync(string path)
    {
        if (!_ready)
        {
            _pendingPath = path;
            if (_web.CoreWebView2 != null) _web.CoreWebView2.Navigate(UrlFor(path));
            return Task.CompletedTask;
        }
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

    private string NextId() => "h" + (++_seq);

    private Task PostAsync(string type, string payloadJson) =>
        PostRaw(BuildMessage(ContractVersion, NextId(), type, payloadJson));

    /// <summary>宿主报文信封：payload 原样嵌入（必须是合法 JSON）。</summary>
    internal static string BuildMessage(int v, string id, string type, string payloadJson) =>
        $"{{\"v\":{v},\"id\":{JsonSerializer.Serialize(id)},\"type\":{JsonSerializer.Serialize(type)},\"payload\":{payloadJson}}}";

    private Task PostRaw(string? message)
    {
        // 页面还没起来或已拆掉：丢弃，页面打开时会自己拉取。
        if (message == null || _torn || !_ready || _web.CoreWebView2 == null) return Task.CompletedTask;
        try { _web.CoreWebView2.PostWebMessageAsJson(message); }
        catch (Exception ex) { Logger.Warn($"{_site.LogTag} 发往页面失败: {ex.Message}"); }
        return Task.CompletedTask;
    }

    private Task Reply(string requestType, IReadOnlyDictionary<string, string> req, object payload)
    {
        var body = JsonSerializer.SerializeToElement(payload);
        var dict = body.ValueKind == JsonValueKind.Object
            ? body.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value)
            : new Dictionary<string, object?> { ["value"] = body };
        dict["requestId"] = req.TryGetValue("requestId", out var rid) ? rid : "";
        return PostAsync(requestType + ".result", JsonSerializer.Serialize(dict));
    }

    /// <summary>payload 摊平成字符串字典：非字符串值取原始 JSON 文本。</summary>
    internal static IReadOnlyDictionary<string, string> Flatten(JsonElement payload)
    {
        var d = new Dictionary<string, string>();
        if (payload.ValueKind != JsonValueKind.Object) return d;
        foreach (var p in payload.EnumerateObject())
            d[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
        return d;
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 只收本站点来源的报文。
        if (!e.Source.StartsWith(_site.BaseUrlOf(_config).TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            && (_popupUrl == null || !e.Source.StartsWith(new Uri(_popupUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)))
            return;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String) return;
            var type = t.GetString()!;
            var payloadEl = root.TryGetProperty("payload", out var pe) ? pe.Clone() : default;
            await DispatchAsync(type, payloadEl, Flatten(payloadEl));
        }
        catch (Exception ex)
        {
            Logger.Warn($"{_site.LogTag} 处理页面报文失败: {ex.Message}");
        }
    }

    private async Task DispatchAsync(string type, JsonElement payloadEl, IReadOnlyDictionary<string, string> p)
    {
        string Get(string k) => p.TryGetValue(k, out var v) ? v : "";
        var declared = _site.ExtraCapabilities.Contains(type);
        switch (type)
        {
            case "auth.expired": LoginRequested?.Invoke(Get("reason")); return;
            case "notify": NotifyRequested?.Invoke(Get("title"), Get("body")); return;
            case "chat.open": ChatOpenRequested?.Invoke(p.TryGetValue("prefill", out var pf) && pf.Length > 0 ? pf : null); return;
            case "chat.attach": if (AssetBridgeUrls.HttpOrNull(Get("url")) is { } img) ChatAttachRequested?.Invoke(img); return;
            case "persona.badge.changed": PersonaBadgeChanged?.Invoke(); return;
            case "docInbox.badge.changed": DocInboxBadgeChanged?.Invoke(); return;
            case "asset.attach" when declared:
                if (AssetAttachRequest.Parse(p) is { } attach) AssetAttachRequested?.Invoke(attach);
                return;
            case "cloud_doc.open" or "report.open" or "design.open" or "canvas.open" when declared:
                if (AssetNavTarget.Parse(p) is { } nav) AssetNavRequested?.Invoke(nav);
                return;
            case "file.preview" when declared:
                if (AssetFilePreviewRequest.Parse(p) is { } preview) FilePreviewRequested?.Invoke(preview);
                return;
            case "chat.file.open" when declared:
                if (AssetFilePreviewRequest.Parse(p) is { } file && ChatFileOpenRequested is { } open)
                    await open(Get("sessionId"), file);
                return;
            case "chat.context" or "chat.turnContext" when declared:
                if (WebChatContextRequested is not { } ctx) return;
                string json;
                try { json = await ctx(Get("sessionId"), type == "chat.turnContext" ? "turn" : "context"); }
                catch (Exception ex) { await Reply(type, p, new { error = ex.Message }); return; }
                await Reply(type, p, new { context = JsonSerializer.Deserialize<JsonElement>(json) });
                return;
            case WebChatSkillHandoff.RequestType:
                if (ChatSkillIntentRequested is { } skill)
                {
                    var result = skill(p, declared);
                    await PostAsync(WebChatSkillHandoff.ResultType, JsonSerializer.Serialize(result));
                }
                return;
        }
        if (PersonaLocalFolderBridge.IsRequestType(type))
        {
            if (PersonaLocalFolderBridge.Parse(type, p) is { } req) PersonaLocalFolderRequested?.Invoke(req);
            return;
        }
        if (SettingsAdapter is { } settings)
            await settings.HandleAsync(type, payloadEl);
    }

    /// <summary>拆掉 WebView2；之后本控件不再收发。</summary>
    public void Teardown()
    {
        if (_torn) return;
        _torn = true;
        _ready = false;
        try { _web.Dispose(); }
        catch (Exception ex) { Logger.Warn($"{_site.LogTag} 拆除 WebView2 失败: {ex.Message}"); }
    }
}
