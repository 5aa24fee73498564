/*
 * Builds and recognizes paths for the in-app web chat and experts pages. Session and expert ids
 * are URI-escaped inside this class.
 */
namespace AIAssistantClient.Models;

/// <summary>
/// 网页聊天界面的路由判定与路径构造。
/// </summary>
public static class WebChatRoute
{
    /// <summary>新对话路径。</summary>
    public const string NewChatPath = "/chat?newChat=1";

    /// <summary>专家页根路径。</summary>
    public const string ExpertsRoot = "/experts";

    /// <summary>已登录且未回落到原生界面时为 true。</summary>
    public static bool IsActive(bool authenticated, bool nativeFallback) =>
        authenticated && !nativeFallback;

    /// <summary>无 sessionId 时为新对话路径，否则打开指定会话。</summary>
    public static string Path(string? sessionId) =>
        string.IsNullOrEmpty(sessionId)
            ? NewChatPath
            : "/chat?sessionId=" + System.Uri.EscapeDataString(sessionId);

    /// <summary>专家页目标路径：有 id → /experts/{id}，无值 → 列表。
    /// id 已 escape——调用方不重复 escape。</summary>
    public static string ExpertsPath(string? expertId) =>
        string.IsNullOrWhiteSpace(expertId)
            ? ExpertsRoot
            : ExpertsRoot + "/" + System.Uri.EscapeDataString(expertId.Trim());

    /// <summary>是否专家页地址（列表或详情）。</summary>
    public static bool IsExpertsPage(string? absolutePath)
    {
        // Null or empty paths are never treated as experts pages.
        if (string.IsNullOrEmpty(absolutePath)) return false;
        // Only the part before the first '?' is checked, so query strings do not affect the match.
        var path = absolutePath.Split('?', 2)[0];
        // "/experts", "/experts/" and "/experts/42?x=1" match. "/expertsfoo" does not. The
        // comparison is case-sensitive.
        return path.TrimEnd('/') == ExpertsRoot || path.StartsWith(ExpertsRoot + "/", System.StringComparison.Ordinal);
    }

    /// <summary>专家页内的离开动作：仅 context 且带 sessionId 时放行。</summary>
    public static bool ShouldLeaveExperts(string action, string? sessionId, bool expertsShowing, bool active) =>
        active && expertsShowing && action == "context" &&
        !string.IsNullOrEmpty(sessionId);
}
