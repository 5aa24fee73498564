/*
 * Defines the kinds and openers of workbench tabs and their snake_case wire names. It also defines
 * panel-owner storage keys, tab de-duplication keys, the mutable tab record and a monotonic
 * activation clock. Name and Parse round-trip for every declared member, and Parse returns null
 * for unknown text. A tab's origin tier comes from its kind and isolation flag; only non-isolated
 * Report and Web tabs defer to PanelOriginPolicy with their Url.
 */
using System;

namespace AIAssistantClient.Models;

/// <summary>
/// 工作台标签页类型。判别符一律 snake_case。
/// </summary>
public enum SidePanelKind
{
    Report,   // presentHtml — 渲染助手产出的 HTML
    File,     // openFileInPanel — 本地文件
    Excel,    // openFileInPanel — Excel 文件
    Web,      // openInPanel — 任意 URL
    CloudPc,  // openCloudAppWindow — 云电脑应用
}

public static class SidePanelKindInfo
{
    /// <summary>
    /// Web is reached through the default arm, so any undefined enum value also serializes as
    /// "web".
    /// </summary>
    public static string Name(this SidePanelKind k) => k switch
    {
        SidePanelKind.Report => "report",
        SidePanelKind.File => "file",
        SidePanelKind.Excel => "excel",
        SidePanelKind.CloudPc => "cloud_pc",
        _ => "web",
    };

    /// <summary>
    /// Case-sensitive, so "Report" or null returns null.
    /// </summary>
    public static SidePanelKind? Parse(string? s) => s switch
    {
        "report" => SidePanelKind.Report,
        "file" => SidePanelKind.File,
        "excel" => SidePanelKind.Excel,
        "web" => SidePanelKind.Web,
        "cloud_pc" => SidePanelKind.CloudPc,
        _ => null,
    };

    /// <summary>
    /// Report, Web and Excel share the default 280.
    /// </summary>
    public static double MinWidth(this SidePanelKind k) => k switch
    {
        SidePanelKind.File => 300,
        SidePanelKind.CloudPc => 420,  // 云电脑控制界面；用户可拖更大
        _ => 280,
    };

    /// <summary>Report/Web/CloudPc run on the pooled WebView2; File/Excel do not.
    /// Report/Web/CloudPc 用工作台共享池；File/Excel 不入池。</summary>
    public static bool UsesPooledWebView(this SidePanelKind k) =>
        k is SidePanelKind.Report or SidePanelKind.Web or SidePanelKind.CloudPc;
}

/// <summary>工作台打开者。</summary>
public enum SidePanelOpener
{
    Session,  // 本会话助手
    Server,   // 服务端下发
    User,     // 用户手动打开（网址栏/书签）
}

public static class SidePanelOpenerInfo
{
    /// <summary>
    /// Session is the default arm, so undefined values serialize as "session".
    /// </summary>
    public static string Name(this SidePanelOpener o) => o switch
    {
        SidePanelOpener.Server => "server",
        SidePanelOpener.User => "user",
        _ => "session",
    };

    public static SidePanelOpener? Parse(string? s) => s switch
    {
        "server" => SidePanelOpener.Server,
        "user" => SidePanelOpener.User,
        "session" => SidePanelOpener.Session,
        _ => null,
    };
}

/// <summary>
/// 面板归属：会话或项目。
/// </summary>
public readonly record struct PanelOwner(bool IsProject, string Id)
{
    public static PanelOwner Session(string id) => new(false, id);
    public static PanelOwner Project(string id) => new(true, id);
    // 持久化与跨端使用的稳定键名。
    public string StorageKey => (IsProject ? "p:" : "s:") + Id;
    /// <summary>
    /// Keys of two characters or fewer are rejected, so an owner with an empty Id (stored as "s:"
    /// or "p:") does not round-trip. "p:42" parses to Project("42"); any other prefix gives null.
    /// </summary>
    public static PanelOwner? FromStorageKey(string? key)
    {
        if (key is null || key.Length <= 2) return null;
        if (key.StartsWith("s:", StringComparison.Ordinal)) return Session(key[2..]);
        if (key.StartsWith("p:", StringComparison.Ordinal)) return Project(key[2..]);
        return null;
    }
    /// <summary>
    /// Project owners have no session id, so this is null for them.
    /// </summary>
    public string? SessionId => IsProject ? null : Id;
    public override string ToString() => StorageKey;
}

/// <summary>
/// 标签去重键：report/cloud_pc=会话，file/excel=路径，web=递增序号。
/// </summary>
public static class SidePanelKeys
{
    public static string Report(string sessionId) => "report:" + sessionId;
    public static string File(string path) => "file:" + path;
    public static string Excel(string path) => "excel:" + path;
    /// <summary>
    /// Web tabs are keyed by a caller-supplied counter, so two web tabs for the same URL do not
    /// de-duplicate unless given the same number.
    /// </summary>
    public static string Web(int n) => "web:" + n;
    public static string CloudPc(string sessionId) => "cloud_pc:" + sessionId;
    /// <summary>网页会话自己的页面（会话的 web_url）在它的面板里只占这一个 tab。</summary>
    public const string SessionWeb = "web:session";
}

/// <summary>
/// 一条工作台标签。
/// </summary>
public sealed class SidePanelTab
{
    public string Id { get; }
    public string Key { get; internal set; }
    public SidePanelKind Kind { get; internal set; }
    /// <summary>原始 url / presentHtml 的 name / 路径。</summary>
    public string Url { get; internal set; }
    public string Title { get; internal set; }
    public SidePanelOpener Opener { get; internal set; }
    /// <summary>最近一次激活的单调戳；0=从未被激活。</summary>
    public ulong ActivatedSeq { get; internal set; }
    /// <summary>使用独立会话配置的临时标签。</summary>
    public bool Isolated { get; internal set; }
    /// <summary>最近一次对本标签的操作序号。</summary>
    public int Rev { get; internal set; }
    /// <summary>当前结果绑定的 bfp 令牌。</summary>
    public string BfpToken { get; internal set; }
    /// <summary>助手是否正在操作本标签。</summary>
    public bool AiOperating { get; internal set; }

    /// <summary>Independent copy carrying every field.</summary>
    public SidePanelTab Clone() => new(Id, Key, Kind, Url, Title, Opener, ActivatedSeq) { Rev = Rev, BfpToken = BfpToken, AiOperating = AiOperating, Isolated = Isolated };

    public SidePanelTab(string id, string key, SidePanelKind kind, string url, string title, SidePanelOpener opener, ulong activatedSeq)
    {
        Id = id; Key = key; Kind = kind; Url = url; Title = title; Opener = opener; ActivatedSeq = activatedSeq;
    }

    /// <summary>
    /// File and Excel are Local whatever their Url. CloudPc and isolated tabs are always
    /// ThirdParty. Only non-isolated Report and Web tabs consult PanelOriginPolicy.
    /// </summary>
    public PanelOriginTier Tier(string? apiBaseUrl) =>
        Kind is SidePanelKind.File or SidePanelKind.Excel ? PanelOriginTier.Local :
        Kind == SidePanelKind.CloudPc ? PanelOriginTier.ThirdParty :
        Isolated ? PanelOriginTier.ThirdParty : PanelOriginPolicy.Tier(Url, apiBaseUrl);

    public string OriginLabel(string? apiBaseUrl) => Tier(apiBaseUrl).Name();

    /// <summary>
    /// File tabs prefer the file name from the path and fall back to Title. Other tabs use Title if
    /// set, then the CloudPc label, then the host of an absolute URI. A relative string, or a URI
    /// with an empty host, is shown as-is.
    /// </summary>
    public string DisplayTitle => Kind switch
    {
        SidePanelKind.File or SidePanelKind.Excel => SidePanelPaths.FileName(Url) is { Length: > 0 } n ? n : Title,
        _ => !string.IsNullOrEmpty(Title) ? Title : Kind == SidePanelKind.CloudPc ? "云电脑" : Uri.TryCreate(Url, System.UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host) ? u.Host : Url,
    };
}

/// <summary>
/// 宿主单调计数：所有标签的激活统一用它，不依赖系统时钟。
/// </summary>
public sealed class SidePanelClock
{
    public ulong Last { get; private set; }
    /// <summary>
    /// Pre-increment makes the first tick 1, which leaves 0 free to mean "never activated".
    /// </summary>
    public ulong Tick() => ++Last;
}
