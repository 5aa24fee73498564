/*
 * Decides which model an expert session uses and which global model behaviours it skips. A session
 * counts as an expert session when agentId is non-blank. The three flag methods return the
 * negation of that test. InitialModel prefers the session's own model over the expert default.
 * ParseDefaultModel supplies that default from a manifest JSON element.
 */
namespace AIAssistantClient.Models;

using System.Text.Json;

/// <summary>
/// 专家会话 = 专属默认模型的纯规则：初始模型回填、全局粘滞默认、深度思考开关、
/// 以及 manifest 里专家默认模型的解析。
/// </summary>
public static class ExpertModelPolicy
{
    public const string Cap = "expert_model_picker";
    public const string FollowDefaultLabel = "跟随默认";

    /// <summary>是否专家会话：agentId 非空 = 专家会话。</summary>
    public static bool IsExpert(string? agentId) => !string.IsNullOrWhiteSpace(agentId);

    /// <summary>
    /// 专家会话的回填规则：
    /// - 有会话模型：永远取 session.model（含上次显式切的值），无视 expert 默认
    /// - 没有会话模型：取专家 default_model，没有才兜底 null
    /// 空白视为未设置。
    /// </summary>
    public static string? InitialModel(string? sessionModel, string? expertDefaultModel)
    {
        // Example: session "  " with expert default " m2 " gives "m2", while session " m1 " gives
        // "m1" whatever the default is.
        if (!string.IsNullOrWhiteSpace(sessionModel))
        {
            return sessionModel!.Trim();
        }

        if (!string.IsNullOrWhiteSpace(expertDefaultModel))
        {
            return expertDefaultModel!.Trim();
        }

        return null;
    }

    /// <summary>专家会话不继承全局粘滞默认。</summary>
    public static bool InheritsStickyModel(string? agentId) => !IsExpert(agentId);

    /// <summary>专家会话不更新全局粘滞默认。</summary>
    public static bool UpdatesStickyModel(string? agentId) => !IsExpert(agentId);

    /// <summary>专家会话是否出现深度思考开关（专家会话不显示）。</summary>
    public static bool ShowsThinkingToggle(string? agentId) => !IsExpert(agentId);

    /// <summary>
    /// 解析 manifest/models 里的 expert 对象的 default_model。
    /// 只取非空字符串；本端不二次校验可用性。
    /// </summary>
    public static string? ParseDefaultModel(JsonElement expert)
    {
        // Guarding the kind first avoids TryGetProperty throwing on arrays, null or other
        // non-object elements.
        if (expert.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A number, null or object value yields null instead of making GetString throw.
        if (!expert.TryGetProperty("default_model", out JsonElement defEl) || defEl.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? m = defEl.GetString();
        // Blank text becomes null, and anything else is returned trimmed.
        return string.IsNullOrWhiteSpace(m) ? null : m!.Trim();
    }
}
