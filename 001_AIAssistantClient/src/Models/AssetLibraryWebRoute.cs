/*
 * Builds and recognizes asset-library page paths. It provides fixed path constants, an inbox path
 * with an optional tab, a page-path test, and a deep-link builder that whitelists query
 * parameters. Sort and inbox-tab values are checked against fixed arrays, so unknown values are
 * dropped instead of being passed on to the page.
 */
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models;

/// <summary>
/// 资料库页的 URL 约定 — 只管**路径 + 查询参数**。
///
/// 支持的查询参数:
/// <list type="bullet">
/// <item><c>category</c> = 分类</item>
/// <item><c>sort</c> = recent | oldest | title</item>
/// <item><c>folder</c> = 空间标签</item>
/// <item><c>inbox</c> = 0 | 1;<c>inboxtab</c> = mentions | shared | spaces</item>
/// </list>
/// </summary>
public static class AssetLibraryWebRoute
{
    /// <summary>资料库页根路径</summary>
    public const string Path = "/assetLibrary";

    /// <summary>资料库页(非收件箱)。</summary>
    public const string LibraryPath = Path + "?inbox=0";

    public const string OpenBridgeType = "page.open";

    public const string InboxChangedBridgeType = "docInbox.changed";

    /// <summary>App 入口的主 tab。</summary>
    public const string DocsEntryTab = "mentions";

    /// <summary>
    /// The first inbox tab reuses DocsEntryTab, so changing the entry tab also changes which tab
    /// values are accepted.
    /// </summary>
    private static readonly string[] InboxTabs = [DocsEntryTab, "shared", "spaces"];
    private static readonly string[] Sorts = ["recent", "oldest", "title"];

    /// <summary>
    /// Contains is case-sensitive and false for null, so both InboxPath() and InboxPath("Shared")
    /// give "/assetLibrary?inbox=1".
    /// </summary>
    public static string InboxPath(string? tab = null) =>
        InboxTabs.Contains(tab) ? Path + "?inbox=1&inboxtab=" + tab : Path + "?inbox=1";

    /// <summary>
    /// "/assetLibrary//" and "/assetLibrary/x" match. "/assetLibraryX" does not, because the prefix
    /// test requires the slash after the root path.
    /// </summary>
    public static bool IsAssetLibraryPage(string absolutePath) =>
        !string.IsNullOrEmpty(absolutePath) &&
        (absolutePath.TrimEnd('/') == Path ||
         absolutePath.StartsWith(Path + "/", System.StringComparison.Ordinal));

    /// <summary>
    /// 由查询参数拼出资料库页路径;只保留已知参数,未知的排序与收件箱 tab 被忽略。
    /// </summary>
    public static string PathForDeepLink(IReadOnlyDictionary<string, string> query)
    {
        var parts = new List<string>();
        // Values are escaped with EscapeDataString, so folder "a b&c" becomes "folder=a%20b%26c".
        // Keys are written as literals.
        void Public(string k, string v) => parts.Add(k + "=" + System.Uri.EscapeDataString(v));

        if (query.TryGetValue("category", out var cat) && cat is not null) Public("category", cat);
        if (query.TryGetValue("sort", out var s) && Sorts.Contains(s)) Public("sort", s);
        if (query.TryGetValue("folder", out var f) && f is not null) Public("folder", f);
        // inboxtab is read only when inbox is exactly "1"; any other inbox value writes no inbox
        // parameter at all.
        if (query.TryGetValue("inbox", out var inbox) && inbox == "1")
        {
            Public("inbox", "1");
            if (query.TryGetValue("inboxtab", out var tab) && InboxTabs.Contains(tab))
                Public("inboxtab", tab);
        }
        // With no recognized parameters the bare path is returned, so {sort:"random"} gives
        // "/assetLibrary".
        return parts.Count == 0 ? Path : Path + "?" + string.Join("&", parts);
    }

}
