/*
 * Hosts the cloud-document web app in a WebView2 window per document and limits what that window
 * can reach. Open validates the id, builds the page URL with an optional anchor query, and either
 * reuses a window or creates one, keyed in a static map that the window's Closed event cleans up.
 * On load, InitWebAsync wires the navigation, popup and message handlers, injects a page-side
 * bridge script limited to the configured https origin, and then navigates. Bridge messages are
 * accepted only from that origin and answered through requestCode or openExternal. DeliverAsync
 * sends a reply only if the page is still on that origin, and links whose host is outside the
 * allowed set go to the system browser.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using AIAssistantClient.Helpers;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Core;

namespace AIAssistantClient.Views;

/// <summary>
/// 云文档 WebView。
///
/// 加载 web-docs 网页；<br/>
/// 客户端补一层 JsBridge：<br/>
/// - 登录取码：requestCode 每次都现场向服务端拉码；<br/>
/// - openExternal：把云文档自己的页面交给系统默认浏览器；<br/>
/// - 不在登录/文档流里的链接：一律走系统默认浏览器，不在本 WebView2 内打开。
/// </summary>
public partial class CloudDocWindow : Window
{
    /// <summary>docId → 已打开的窗口，同一份云文档只开一个。</summary>
    private static readonly Dictionary<string, CloudDocWindow> _open = [];

    /// <summary>
    /// The page URL is fixed at construction: InitWebAsync navigates to it and, on failure, opens
    /// it in the system browser. Later anchor changes go through NavigateIfDifferent and do not
    /// update this field.
    /// </summary>
    private readonly string _url;
    private readonly ConfigManager _config;
    private readonly CloudDocAuthService _auth;

    /// <summary>
    /// Private, so windows are created only through Open, which registers them in _open. WebView
    /// setup waits for the Loaded event, so CoreWebView2 stays null until then.
    /// </summary>
    private CloudDocWindow(string url, ConfigManager config, CloudDocAuthService auth)
    {
        InitializeComponent();
        _url = url;
        _config = config;
        _auth = auth;
        Loaded += async (_, _) => await InitWebAsync();
    }

    public static void Open(string docId, ConfigManager config, CloudDocAuthService auth, Window? owner = null,
        string? threadId = null, string? blockId = null)
    {
        // docId 只允许足够平常的文档 id 形状（[A-Za-z0-9_-]）。不是这个形状
        // 就整条忽略 —— 这样后面拼 URL / 拿它当窗口 key 就都是安全的。
        var key = (docId ?? "").Trim();
        // An empty id is let through and opens the home page. A non-empty id must pass
        // IsPlausibleDocId, which also accepts an empty string, so the length test is what
        // separates the two cases. The log shows at most 24 characters of a rejected id.
        if (key.Length > 0 && !IsPlausibleDocId(key))
        {
            Logger.Info($"[CloudDoc] swork://doc 的 id 形状不对，忽略：{key[..Math.Min(24, key.Length)]}");
            return;
        }
        // swork://doc/<id>[?thread=CMT-xxx][&block=HD8ITQ] —— 文档可以空（方案里不带 id）：
        // 就开 web 的首页，窗口以 "__list__" 复用。
        var baseUrl = config.DocWebBaseUrl.TrimEnd('/');
        var url = key.Length == 0
            ? baseUrl + "/"
            : baseUrl + "/d/" + key + AnchorQuery(threadId, blockId);
        var windowKey = key.Length == 0 ? "__list__" : key;
        // 已经打开就把它顶到前面——用户点"导航到云文档"
        // 应该是"看过去"，不是"被告知它刚才打开过"。
        if (_open.TryGetValue(windowKey, out var existing))
        {
            // An entry that is no longer visible is treated as a window that is closing, and it is
            // replaced below rather than reused.
            if (existing.IsVisible)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                // 已经打开的窗口还得把"新的"锚点带过去：thread/block 可能换了，
                // 或者从只带 doc 变成带评论定位。
                existing.NavigateIfDifferent(url);
                Logger.Info($"[CloudDoc] 前置已有云文档窗口 key={windowKey}");
                return;
            }
            _open.Remove(windowKey);   // 窗口在关（Closed 还没派发）：按没打开处理
        }
        // The new window is registered before Show, and its Closed handler removes the key, so the
        // map holds one entry per document id (or the list page) while its window is open.
        var win = new CloudDocWindow(url, config, auth);
        if (owner is not null && !ReferenceEquals(owner, win))
            win.Owner = owner;
        _open[windowKey] = win;
        win.Closed += (_, _) => _open.Remove(windowKey);
        win.Show();
        Logger.Info($"[CloudDoc] 打开云文档窗口 key={windowKey}");
    }

    /// <summary>
    /// URL 里带的锚点查询串；没有锚点就是空串。
    /// 网页侧可以直接读这两个参数滚动/高亮（让网页侧读，客户端不去动它 DOM）。
    /// </summary>
    public static string AnchorQuery(string? threadId, string? blockId)
    {
        // The thread takes precedence: when both ids are given, only the thread parameter is
        // emitted. Values are trimmed and percent-encoded, so "CMT 1" becomes "?thread=CMT%201".
        if (!string.IsNullOrWhiteSpace(threadId))
            return "?thread=" + Uri.EscapeDataString(threadId.Trim());
        if (!string.IsNullOrWhiteSpace(blockId))
            return "?block=" + Uri.EscapeDataString(blockId.Trim());
        return "";
    }

    /// <summary>窗口已开时：只在 URL 不一样才改导航（同一个锚点就别刷新）。</summary>
    private void NavigateIfDifferent(string url)
    {
        try
        {
            // Until InitWebAsync has created the core, CoreWebView2 is null and the call returns,
            // so the window keeps loading the URL it was created with. The comparison is exact and
            // ordinal, so any textual difference from Source triggers a navigation.
            var core = Web.CoreWebView2;
            if (core is null) return;
            if (string.Equals(core.Source, url, StringComparison.Ordinal)) return;
            core.Navigate(url);
            Logger.Info("[CloudDoc] 已有窗口改导航到新的锚点");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudDoc] 已有窗口改导航失败: {ex.Message}");
        }
    }

    /// <summary>
    /// docId 形状：只取字母数字和 `-_`，长度有限。
    /// docId 会拼进 URL，不能放宽到任意字符串。
    /// </summary>
    public static bool IsPlausibleDocId(string s)
        => s.Length <= 64
           && s.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

    /// <summary>
    /// 把云文档的页面地址拆成 docId：<br/>
    /// `{web-docs}/d/{doc_id}`。<br/>
    /// 对不上返回 false —— 调用方拿 `false` 判断"这不是云文档链接"。
    /// </summary>
    public static bool TryParseDocUrl(string? url, ConfigManager config, out string docId)
    {
        docId = "";
        // The origin check runs first, so only https URLs on the configured origin are parsed at
        // all.
        if (!IsOriginAllowed(url, OriginOf(config.DocWebBaseUrl))) return false;   // 🔒 不同源直接不是
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        var segs = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only a path of exactly the two segments "d" and an id is accepted. "/d/abc" yields
        // "abc", while "/d/abc/x", "/x/abc" and "/d/a.b" return false with docId left empty. Empty
        // segments are removed, so "/d/abc/" also parses, and the query and fragment are ignored.
        if (segs.Length != 2 || segs[0] != "d" || !IsPlausibleDocId(segs[1])) return false;
        docId = segs[1];
        return true;
    }

    /// <summary>
    /// 只有**同源**才允许桥脚本装上、只有同源的消息才处理。
    ///
    /// 云文档里可能再嵌第三方内容（图片托管、iframe），那些页面一个字节的
    /// bridge 都不能有——否则就是"任意第三方内容拿到一次性登录码"。WebView2 的脚本
    /// 注入会跑到**每一个** frame，所以同源判断必不可少。
    /// </summary>
    private string ExpectedOrigin => OriginOf(_config.DocWebBaseUrl);

    public static string OriginOf(string? url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        return u.IsDefaultPort
            ? $"{u.Scheme.ToLowerInvariant()}://{u.Host.ToLowerInvariant()}"
            : $"{u.Scheme.ToLowerInvariant()}://{u.Host.ToLowerInvariant()}:{u.Port}";
    }

    /// <summary>
    /// Recomputes the expected origin from configuration on every call through the ExpectedOrigin
    /// property.
    /// </summary>
    private bool IsCloudDocOrigin(string? uri) => IsOriginAllowed(uri, ExpectedOrigin);

    /// <summary>
    /// openExternal 收到的地址也必须同源——壳是拿这个字符串直接拉起浏览器的，
    /// 不查就是任意页面借客户端开任意地址。
    /// </summary>
    public static string? AllowedExternalUrl(string? raw, string expectedOrigin)
        => IsOriginAllowed(raw, expectedOrigin) ? raw : null;

    /// <summary>同源判断的唯一实现：只认 https + 同一个 origin（scheme/host/port）。</summary>
    public static bool IsOriginAllowed(string? uri, string expectedOrigin)
    {
        if (string.IsNullOrEmpty(expectedOrigin)) return false;    // 没配置就什么都不信
        // An input that cannot be parsed gives an empty origin, which never matches. Because of
        // the https prefix test, an http base URL in configuration matches nothing either.
        var origin = OriginOf(uri);
        return origin.StartsWith("https://", StringComparison.Ordinal)
            && origin == expectedOrigin;
    }

    /// <summary>
    /// 用共享的 WebView2 环境（<see cref="WebView2SharedEnvironment"/>）初始化，
    /// 挂上导航/新窗口/桥消息处理，注入桥脚本后导航到云文档。
    /// 初始化失败就改用系统浏览器打开并关窗。
    /// </summary>
    private async Task InitWebAsync()
    {
        try
        {
            // The handlers are attached and the bridge script is registered before the first
            // Navigate. That way the initial load already passes through OnNavigationStarting, and
            // its document gets the script.
            var env = await WebView2SharedEnvironment.GetAsync(true);
            await Web.EnsureCoreWebView2Async(env);
            Web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            Web.CoreWebView2.NavigationStarting += OnNavigationStarting;
            Web.CoreWebView2.WebMessageReceived += OnWebMessageReceived;   // 桥入口
            Web.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                var t = Web.CoreWebView2.DocumentTitle;
                if (!string.IsNullOrWhiteSpace(t)) Title = t;  // 标题交给云文档页面（文档名）
            };

            // 桥脚本只在本 WebView 里注入，每次创建文档都会执行，所以必须幂等
            // （window.__swork_doc_bridge 已在就直接返回）。
            // 调用走 window.chrome.webview.postMessage / WebMessageReceived。
            var bridgeScript = BridgeScriptSource(ExpectedOrigin);
            // The result is null only when no origin is configured. The page then loads without a
            // bridge, and IsCloudDocOrigin would reject any bridge message anyway.
            if (bridgeScript is not null)
                await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);

            Web.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            // Any failure in the try block falls back to the system browser and closes the window.
            // Closed then removes the window's entry from _open.
            Logger.Warn($"[CloudDoc] 云文档窗口初始化失败: {ex.Message}");
            ExternalLink.OpenInSystemBrowser(_url);
            Close();
        }
    }

    /// <summary>
    /// 桥脚本源码：在页面里装 `window.__swork_doc_bridge`（requestCode / openExternal / _deliver）。
    /// 只在云文档源上生效；没有配置源时返回 null，不注入。
    /// </summary>
    public static string? BridgeScriptSource(string expectedOrigin)
    {
        // The origin is JSON-serialized so it lands in the script as a quoted, escaped JavaScript
        // string literal. The $$ raw string keeps single braces literal and uses doubled braces
        // for interpolation.
        if (string.IsNullOrEmpty(expectedOrigin)) return null;
        var origin = JsonSerializer.Serialize(expectedOrigin);
        return $$"""
(function () {
  // 这段脚本会在本 WebView2 之后加载的**每个**页面、每个 frame 上跑。
  // 不是云文档自己的页面，一个字节都不装。
  if (window.location.origin !== {{origin}}) return;
  if (window.__swork_doc_bridge) return;          // 幂等
  var seq = 0, pending = {};
  // 所有桥调用共用这一条：**必定恰好 resolve 一次**——客户端答复，或 20 秒本地超时。
  // 超时兜底写在页面里、不依赖客户端进程还活着；拿不到答复就是拒绝，
  // 绝不让调用方无限等（那会表现成按钮点了没反应，而没有任何一处报错）。
  function call(payload) {
    return new Promise(function (resolve) {
      var id = "r" + (++seq);
      pending[id] = function (r) {
        if (!pending[id]) return;
        delete pending[id];
        resolve(r);
      };
      setTimeout(function () {
        var f = pending[id];
        if (f) f({ error: "timeout", message: "客户端未在 20 秒内应答" });
      }, 20000);
      payload.requestId = id;
      try {
        window.chrome.webview.postMessage(payload);
      } catch (e) {
        var f = pending[id];
        if (f) f({ error: "bridge_unavailable", message: String(e) });
      }
    });
  }
  window.__swork_doc_bridge = {
    platform: "windows",
    // ⚠️ v2 = 有 openExternal。前端**不按版本号分流**（它判的是
    // `typeof openExternal === "function"`），这个数字只进日志——但正因为
    // 只进日志，写错了不报错，排障时会照着一个假版本找原因。
    version: 2,
    // → Promise<{code:"…"} | {error:"…", message:"…"}>
    requestCode: function () { return call({ type: "requestCode" }); },
    // 把地址交给**系统浏览器**（本窗口不导航走）。
    // → Promise<{} | {error:"…", message:"…"}>；前端只看有没有 `error`。
    openExternal: function (url) { return call({ type: "openExternal", url: String(url) }); },
    // 客户端回灌用，页面不要自己调
    _deliver: function (id, payload) { var f = pending[id]; if (f) f(payload); }
  };
})();
""";
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // 先看消息**来自哪个页面**——不是云文档源就整条丢弃。
        //
        // 注入侧虽然也看 origin（`window.location.origin !== origin` 就不装，
        // 见 `BridgeScriptSource`），但桥是公开能力，这里这一道才是
        // 挡"页面借客户端取码 / 打开任意地址"的门。
        string src;
        // Reading Source can throw once the WebView is torn down. The message is then dropped
        // without a reply, and the page's own 20-second timeout settles the pending call.
        try { src = e.Source; }
        catch { return; }   // WebView 已销毁
        if (!IsCloudDocOrigin(src))
        {
            Logger.Info($"[CloudDoc] 🔒 拒绝非云文档源的桥请求 source={src}");
            return;
        }
        string? requestId = null;
        string? type = null;
        string? url = null;
        try
        {
            // The message must be an object whose type and requestId are both JSON strings. The
            // url property is optional and stays null otherwise. Any other shape leaves requestId
            // null.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var r = doc.RootElement;
            if (r.ValueKind == JsonValueKind.Object
                && r.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                && r.TryGetProperty("requestId", out var rid) && rid.ValueKind == JsonValueKind.String)
            {
                type = t.GetString();
                requestId = rid.GetString();
                if (r.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                    url = u.GetString();
            }
        }
        catch (JsonException) { /* 形状不对 → 下面 requestId 为空时忽略 */ }
        // Without a requestId there is nothing to answer, so the page-side call ends through its
        // local timeout.
        if (string.IsNullOrEmpty(requestId)) { Logger.Info("[CloudDoc] 桥消息形状不对，忽略"); return; }

        // type 只有 openExternal / requestCode 两个分支；其他一律答复 unsupported。
        if (type == "openExternal")
        {
            await HandleOpenExternalAsync(requestId, url);
            return;
        }
        if (type != "requestCode")
        {
            Logger.Warn($"[CloudDoc] 桥收到未知调用 type={type}");
            await DeliverAsync(requestId, new Dictionary<string, string>
            {
                ["error"] = "unsupported",
                ["message"] = "当前客户端版本不支持该操作",
            });
            return;
        }

        // A failed fetch is reported with its ErrorCode and a message that falls back to an empty
        // string when null.
        var result = await _auth.FetchBootstrapCodeAsync();
        // 一次一次性、短时效：不落盘、不进日志。
        var payload = result.Success
            ? new Dictionary<string, string> { ["code"] = result.Code }
            : new Dictionary<string, string> { ["error"] = result.ErrorCode, ["message"] = result.Message ?? "" };
        await DeliverAsync(requestId, payload);
    }

    /// <summary>
    /// 壳按钮 ↗ → 把地址交给**系统浏览器**。**只开不走**：不导航本窗口、不关窗。
    ///
    /// 成功回灌空答复 `{}`，失败回灌 `{error, message}`。
    ///
    /// url 再过一遍同源：桥是公开能力，壳不能相信调用方。
    /// 不同源就回灌 `not_allowed`，**不动浏览器**。
    /// </summary>
    private async Task HandleOpenExternalAsync(string requestId, string? raw)
    {
        // Returns raw unchanged when it is on the configured https origin, so the browser opens
        // exactly the string the page sent. Anything else, including null or relative input, is
        // refused.
        var url = AllowedExternalUrl(raw, ExpectedOrigin);
        if (url is null)
        {
            Logger.Warn($"[CloudDoc] 🔒 openExternal 拒绝非云文档地址 raw={Truncate(raw)}");
            await DeliverAsync(requestId, new Dictionary<string, string>
            {
                ["error"] = "not_allowed",
                ["message"] = "只支持在浏览器打开云文档自己的页面",
            });
            return;
        }
        // The failure reason in why is only logged; the page gets a fixed message and never sees
        // the underlying reason.
        if (ExternalLink.TryOpenInSystemBrowser(url, out var why))
        {
            Logger.Info("[CloudDoc] openExternal ok");
            await DeliverAsync(requestId, new Dictionary<string, string>());   // 成功分支回灌 `{}`
            return;
        }
        Logger.Warn($"[CloudDoc] openExternal 起不来浏览器：{why}");
        await DeliverAsync(requestId, new Dictionary<string, string>
        {
            ["error"] = "open_failed",
            ["message"] = "系统没能拉起浏览器",
        });
    }

    /// <summary>
    /// Example: a 100-character string is cut to its first 64 characters, and null or empty becomes
    /// "".
    /// </summary>
    private static string Truncate(string? s, int max = 64)
        => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// 把响应回灌给页面（固定形状 `window.__swork_doc_bridge._deliver(id, payload)`）。
    ///
    /// **回灌之前重验页面还在不在云文档源上**：requestCode 是异步的，
    /// 这期间用户可能已经点进别的站——那时把答复灌进去就等于交给了错的页面。
    /// 这里再查一次现在的 `CoreWebView2.Source`，对不上就丢弃。
    /// </summary>
    private async Task DeliverAsync(string requestId, Dictionary<string, string> payload)
    {
        // A dropped reply is not retried, so the page's pending promise resolves through its
        // 20-second timeout instead.
        var core = Web.CoreWebView2;
        if (core is null || !IsCloudDocOrigin(core.Source))
        {
            Logger.Info("[CloudDoc] 🔒 回灌时页面已不在云文档源（或 WebView 已销毁），丢弃");
            return;
        }
        // Serializing both values to JSON turns them into valid JavaScript literals, so quotes
        // inside an id or message cannot break out of the call expression.
        var idJson = JsonSerializer.Serialize(requestId);
        var payloadJson = JsonSerializer.Serialize(payload);
        // The leading existence test makes the script do nothing if the current document has no
        // bridge installed.
        var script = $"window.__swork_doc_bridge && window.__swork_doc_bridge._deliver({idJson}, {payloadJson});";
        try
        {
            await core.ExecuteScriptAsync(script);
            // For a code reply only the key name is logged, never its value.
            var what = payload.ContainsKey("code") ? "code" : payload.TryGetValue("error", out var er) ? $"error={er}" : "ok";
            Logger.Info($"[CloudDoc] 桥回灌 {what}");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudDoc] 回灌失败: {ex.Message}");
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or unparseable URIs count as in flow and proceed.
        if (IsInFlow(e.Uri)) return;
        // 不在流里的地址不在本窗口打开，交给系统浏览器。
        e.Cancel = true;
        ExternalLink.OpenInSystemBrowser(e.Uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening its own popup. In-flow targets
        // replace the current page in this window instead.
        e.Handled = true;
        if (IsInFlow(e.Uri)) { Web.CoreWebView2.Navigate(e.Uri); return; }
        ExternalLink.OpenInSystemBrowser(e.Uri);
    }

    /// <summary>
    /// 「是不是该留在云文档窗口里的页面」——不是就扔给系统浏览器。
    ///
    /// 看 host 而不是前缀：文档/登录站点以及飞书 / Lark 的页面都留在本窗口里。
    /// </summary>
    private static bool IsInFlow(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return true;  // 相对路径：是本页跳转
        // Only the host is compared, not the scheme or port. In-flow pages on hosts other than the
        // configured origin load in this window but get no bridge, because both the script and the
        // message handler check the origin.
        var host = u.Host;
        // This matches the host itself or its subdomains, not a same-origin check, so any
        // subdomain of one of these names also stays in the window.
        return ReportWindow.IsHostOrSubdomain(host, "lorvetra.com")
            || ReportWindow.IsHostOrSubdomain(host, "feishu.cn")
            || ReportWindow.IsHostOrSubdomain(host, "larksuite.com");
    }
}
