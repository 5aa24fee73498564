/*
 * Describes each web site the client embeds: a key and log tag, a function that reads the base URL
 * from ConfigManager, display and loading texts, flags for legacy local storage, dark mode and
 * corner filling, an optional initial path, and extra capability names. Four shared instances are
 * static fields, while DocumentChat and Entry build a new instance on each call. Checks by Key
 * still match those new instances, but IsDesign, which compares references, does not.
 * ProjectPathFor turns a project id into a path for such entries.
 */
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>进程内嵌入 WebView2 的站点配置 — 静态字段 <see cref="Design"/> / <see cref="Projects"/> /
/// <see cref="Swork"/> / <see cref="Settings"/>，以及按路径派生的入口实例。</summary>
public sealed class EmbeddedWebSite
{
    public const string MyTodosPath = "/my/todos";

    public string Key { get; }
    public string LogTag { get; }
    /// <summary>
    /// BaseUrlOf is a function, not a string, so the URL is read from whichever ConfigManager is
    /// passed in at each use.
    /// </summary>
    public Func<ConfigManager, string> BaseUrlOf { get; }
    public string DisplayName { get; }
    public string LoadingText { get; }
    public string NoticeTitleFallback { get; }
    public bool WritesLegacyLocalStorage { get; }
    public bool PageHasDarkMode { get; }
    public bool FillsCenterCorner { get; }
    public string? InitialPath { get; }
    public string[] ExtraCapabilities { get; }

    private EmbeddedWebSite(
        string key,
        string logTag,
        Func<ConfigManager, string> baseUrlOf,
        string displayName,
        string loadingText,
        string noticeTitleFallback,
        bool writesLegacyLocalStorage,
        bool pageHasDarkMode,
        bool fillsCenterCorner,
        string? initialPath = null,
        string[]? extraCapabilities = null)
    {
        Key = key;
        LogTag = logTag;
        BaseUrlOf = baseUrlOf;
        DisplayName = displayName;
        LoadingText = loadingText;
        NoticeTitleFallback = noticeTitleFallback;
        WritesLegacyLocalStorage = writesLegacyLocalStorage;
        PageHasDarkMode = pageHasDarkMode;
        FillsCenterCorner = fillsCenterCorner;
        InitialPath = initialPath;
        // ExtraCapabilities is never null: a missing array becomes an empty one.
        ExtraCapabilities = extraCapabilities ?? Array.Empty<string>();
    }
    /// <summary>
    /// IsSettings compares Key, so an instance derived from Settings through Entry still counts as
    /// settings.
    /// </summary>
    public bool IsSettings => Key == "settings";

    /// <summary>
    /// DocumentChat shares the key "swork" and the Swork base URL, so IsSwork is true for it too.
    /// Its path is stored as given, without the leading-slash check that Entry makes.
    /// </summary>
    internal static EmbeddedWebSite DocumentChat(string path) => new EmbeddedWebSite(
        key: "swork",
        logTag: "[DocumentChat]",
        baseUrlOf: c => c.SworkWebBaseUrl,
        displayName: "文档对话",
        loadingText: "正在打开文档对话…",
        noticeTitleFallback: "SWork",
        writesLegacyLocalStorage: false,
        pageHasDarkMode: true,
        fillsCenterCorner: false,
        initialPath: path,
        extraCapabilities: ["chat.context", "chat.turnContext", "chat.document.v1",
            "chat.document.header.v1", "chat.file.open"]);

    /// <summary>引用比较：仅静态 <see cref="Design"/> 实例本身为 true（<see cref="Entry"/> 派生的新实例不算）。</summary>
    public bool IsDesign => this == Design;
    public bool IsSwork => Key == "swork";

    /// <summary>派生「同站点、不同初始路径、可不同加载文案与圆角策略」的站点实例 — 每次恒建新实例，
    /// 供「指定目标页唤起」使用；不覆盖静态字段。
    /// initialPath 必须以 "/" 开头。</summary>
    public EmbeddedWebSite Entry(string initialPath, bool fillsCenterCorner, string loadingText)
    {
        if (string.IsNullOrEmpty(initialPath) || initialPath[0] != '/')
            throw new ArgumentException("入口路径必须以 / 开头：" + initialPath, nameof(initialPath));
        return new EmbeddedWebSite(Key, LogTag + initialPath, BaseUrlOf, DisplayName, loadingText,
            NoticeTitleFallback, WritesLegacyLocalStorage, PageHasDarkMode, fillsCenterCorner,
            initialPath, ExtraCapabilities);
    }

    /// <summary>项目路径拼装器 — 把 projectId 编码进 <c>/projects/{projectId}</c> 段。
    /// 空 / 空白视为「无项目归属」返回 null。</summary>
    public static string? ProjectPathFor(string? projectId)
    {
        // Surrounding whitespace is trimmed first, so null, empty and whitespace-only ids all
        // return null. EscapeDataString percent-encodes reserved characters: " a b " becomes
        // "/projects/a%20b" and "x/y" becomes "/projects/x%2Fy".
        var trimmed = projectId?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        return "/projects/" + Uri.EscapeDataString(trimmed);
    }

    // ── 站点实例（静态初始化到文件底部，引用 ConfigManager 的基址属性）──

    /// <summary>原界设计 — 可缩放圆角面板。</summary>
    public static readonly EmbeddedWebSite Design = new EmbeddedWebSite(
        key: "design",
        logTag: "[DesignWeb]",
        baseUrlOf: c => c.DesignWebBaseUrl,
        displayName: "设计平台",
        loadingText: "正在打开设计…",
        noticeTitleFallback: "原界设计",
        writesLegacyLocalStorage: true,
        pageHasDarkMode: false,
        fillsCenterCorner: true);

    /// <summary>原界项目 — 不填满中栏圆角，支持暗色模式。</summary>
    public static readonly EmbeddedWebSite Projects = new EmbeddedWebSite(
        key: "projects",
        logTag: "[ProjectsWeb]",
        baseUrlOf: c => c.ProjectsWebBaseUrl,
        displayName: "原界项目",
        loadingText: "正在打开项目…",
        noticeTitleFallback: "原界项目",
        writesLegacyLocalStorage: false,
        pageHasDarkMode: true,
        fillsCenterCorner: false,
        extraCapabilities: ["todo.changed", "design.open", "persona.localFolder"]);

    /// <summary>SWork 资料库。</summary>
    public static readonly EmbeddedWebSite Swork = new EmbeddedWebSite(
        key: "swork",
        logTag: "[SworkWeb]",
        baseUrlOf: c => c.SworkWebBaseUrl,
        displayName: "资料库",
        loadingText: "正在打开资料库…",
        noticeTitleFallback: "SWork",
        writesLegacyLocalStorage: false,
        pageHasDarkMode: true,
        fillsCenterCorner: true,
        extraCapabilities: ["chat.skillIntent", "chat.context", "chat.turnContext",
            "chat.file.open", "asset.attach", "cloud_doc.open", "report.open", "file.preview",
            "design.open", "canvas.open"]);

    /// <summary>设置 — 与资料库同一基址的 /settings 页。</summary>
    public static readonly EmbeddedWebSite Settings = new EmbeddedWebSite(
        key: "settings",
        logTag: "[SettingsWeb]",
        baseUrlOf: c => c.SworkWebBaseUrl,
        displayName: "设置",
        loadingText: "正在打开设置…",
        noticeTitleFallback: "SWork",
        writesLegacyLocalStorage: false,
        pageHasDarkMode: true,
        fillsCenterCorner: false,
        initialPath: "/settings",
        extraCapabilities: ["settings.v1", "settings.cliKeys.cloud.v1",
            "settings.schedules.cloud.v1", "settings.loadingTrace.v1"]);
}
