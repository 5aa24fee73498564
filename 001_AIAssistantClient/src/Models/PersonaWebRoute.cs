/*
 * Maps persona tabs, matters, whale tasks and deep links to in-site paths under /persona, and
 * builds the notices shown when a link cannot open. ForTab resolves names through the legacy
 * tables and WebTabs. FromDeepLink parses the URL and its query, then hands off to ForTab or
 * ForMatter.
 */
namespace AIAssistantClient.Models;

/// <summary>
/// 「我的分身」页（/persona）的站内路径：页签、事项、深链到路径的映射，以及打不开时的提示文案。
/// 纯逻辑，单元测试可跑。
/// </summary>
public static class PersonaWebRoute
{
    public const string Path = "/persona";

    /// <summary>打开「我的分身」窗口的宿主消息类型</summary>
    public const string OpenBridgeType = "persona.open";

    public const string WhaleGatedNotice = "「小鲸的活儿」在当前公司没有开通。";

    /// <summary>授权设置页</summary>
    public static string Delegate => "/persona?tab=delegate&view=settings";

    /// <summary>授权设置页里的审批偏好锚点</summary>
    public static string ApprovalPrefs => Delegate + "#approval";

    /// <summary>理解页里的原则锚点</summary>
    public static string Principles => "/persona?tab=understanding#principles";

    /// <summary>路径是不是「我的分身」页（/persona 或其子路径）</summary>
    public static bool IsPersonaPage(string? absolutePath)
    {
        // Trailing slashes are trimmed first: /persona/ and /persona/x match, /personas does not,
        // and null reads as empty.
        var p = (absolutePath ?? "").TrimEnd('/');
        return p == Path || p.StartsWith(Path + "/", StringComparison.Ordinal);
    }

    /// <summary>深链页签认不出时的提示</summary>
    public static string UnknownTabNotice(string tab) =>
        "这个分身链接里的页签「" + tab + "」认不出来，已打开「我的分身」首页";

    /// <summary>当前公司没开通「我的分身」时，按要去的路径给提示</summary>
    public static string GatedNotice(string path)
    {
        // A matter parameter anywhere in the path wins; the approval-prefs notice needs an exact
        // path match.
        if (path.Contains("matter=", StringComparison.Ordinal))
            return "「我的分身」在当前公司没有开通，打不开这件事。";
        if (path == ApprovalPrefs)
            return "「我的分身」在当前公司没有开通，审批偏好在「我的分身」里，暂时打不开。";
        return "「我的分身」在当前公司没有开通。";
    }

    /// <summary>页签名 → 站内路径：先查旧锚点，再做旧名改名；认不出返回 null</summary>
    public static string? ForTab(string? tab)
    {
        var key = tab?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key)) return null;

        // Anchors are checked before renames, so authorized goes to ApprovalPrefs rather than
        // Delegate, and criteria goes to Principles.
        if (LegacyAnchors.TryGetValue(key!, out var anchored)) return anchored;

        if (LegacyTabs.TryGetValue(key!, out var renamed)) key = renamed;
        // The WebTabs lookup is case-sensitive, which is why key is lowercased above.
        if (!WebTabs.Contains(key)) return null;

        if (key == "delegate") return Delegate;

        // For example, " Sources " gives /persona?tab=sources.
        return "/persona?tab=" + key;
    }

    /// <summary>某件事的任务页路径；没有 id 就是任务列表</summary>
    public static string ForMatter(string? matterId)
    {
        var mid = matterId?.Trim();
        // Ids are percent-escaped, so "a b" becomes matter=a%20b.
        return string.IsNullOrEmpty(mid)
            ? "/persona?tab=tasks"
            : "/persona?tab=tasks&matter=" + Uri.EscapeDataString(mid!);
    }

    /// <summary>小鲸页签</summary>
    public static string Whale => "/persona?tab=whale";

    /// <summary>小鲸页签里的某个任务；没有 id 就是小鲸页签</summary>
    public static string ForWhaleTask(string? taskId)
    {
        var tid = taskId?.Trim();
        return string.IsNullOrEmpty(tid)
            ? Whale
            : Whale + "&task=" + Uri.EscapeDataString(tid!);
    }

    /// <summary>理解页</summary>
    public static string Understanding => "/persona?tab=understanding";

    /// <summary>
    /// swork:// 深链 → 站内路径；不是认得的深链返回 null。
    /// persona 页签认不出时回落到首页，并从 unknownTab 带出那个页签名。
    /// </summary>
    public static string? FromDeepLink(string? url, out string? unknownTab)
    {
        unknownTab = null;
        // Relative or unparseable URLs and other schemes return null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (!string.Equals(uri.Scheme, Services.DeepLinkService.Scheme, StringComparison.OrdinalIgnoreCase)) return null;

        var target = (string.IsNullOrEmpty(uri.Host)
            ? uri.AbsolutePath.Trim('/').Split('/')[0]
            : uri.Host).ToLowerInvariant();

        string? matter = null;
        string? tabName = null;
        string? section = null;
        // For each of matter, tab and section the first non-empty occurrence wins. Pairs without =
        // or with blank values are skipped, and names are compared case-insensitively without
        // unescaping.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0) continue;
            var name = pair.Substring(0, eq);
            var value = Uri.UnescapeDataString(pair.Substring(eq + 1)).Trim();
            if (value.Length == 0) continue;
            if (matter == null && name.Equals("matter", StringComparison.OrdinalIgnoreCase)) matter = value;
            else if (tabName == null && name.Equals("tab", StringComparison.OrdinalIgnoreCase)) tabName = value;
            else if (section == null && name.Equals("section", StringComparison.OrdinalIgnoreCase)) section = value;
        }

        if (target == "persona")
        {
            // matter outranks tab: persona?tab=talk&matter=7 opens /persona?tab=tasks&matter=7.
            if (matter != null) return ForMatter(matter);
            if (tabName == null) return Path;
            var route = ForTab(tabName);
            if (route != null) return route;
            // An unknown tab still opens the home path, and the name is reported so
            // UnknownTabNotice can show it.
            unknownTab = tabName;
            return Path;
        }

        // settings, prefs or preferences links open the understanding page only when tab or
        // section is memory; otherwise they return null.
        if (target is "settings" or "prefs" or "preferences"
            && (string.Equals(tabName, "memory", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section, "memory", StringComparison.OrdinalIgnoreCase)))
            return Understanding;

        return null;
    }

    /// <summary>站内认得的页签</summary>
    public static readonly string[] WebTabs =
    {
        "tasks", "talk", "teach", "whale", "delegate", "today", "calendar",
        "sources", "understanding", "workflows", "books", "corpus",
    };

    /// <summary>旧页签名 → 新页签名</summary>
    public static readonly IReadOnlyDictionary<string, string> LegacyTabs =
        new Dictionary<string, string> { ["criteria"] = "understanding", ["authorized"] = "delegate" };

    /// <summary>旧页签名 → 带锚点的路径（优先于改名）</summary>
    public static readonly IReadOnlyDictionary<string, string> LegacyAnchors =
        new Dictionary<string, string> { ["authorized"] = ApprovalPrefs, ["criteria"] = Principles };
}
