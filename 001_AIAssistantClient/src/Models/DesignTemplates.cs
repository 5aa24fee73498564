/*
 * Tracks the loading of a design template list, and for a chosen template seeds, checks and trims
 * its parameter values. InitialValues fills the form from the parameter defaults. BlockReason
 * decides whether the current values may be sent. SubmitValues builds the map that is actually
 * sent. Both of the last two read values through Get, so a missing key or a null value counts as
 * empty text.
 */
namespace AIAssistantClient.Models;

/// <summary>设计模板列表的加载状态：状态 + 模板列表 + 失败原因。</summary>
public sealed record DesignTemplatesState(
    DesignTemplatesStatus Status, IReadOnlyList<DesignTemplate> Templates, string FailReason)
{
    public static readonly DesignTemplatesState Idle =
        new(DesignTemplatesStatus.Idle, Array.Empty<DesignTemplate>(), "");

    public static readonly DesignTemplatesState Loading =
        new(DesignTemplatesStatus.Loading, Array.Empty<DesignTemplate>(), "");

    /// <summary>
    /// The list is stored as passed, and FailReason is empty unless the state comes from Failed.
    /// </summary>
    public static DesignTemplatesState Loaded(IReadOnlyList<DesignTemplate> list) =>
        new(DesignTemplatesStatus.Loaded, list, "");

    public static DesignTemplatesState Failed(string why) =>
        new(DesignTemplatesStatus.Failed, Array.Empty<DesignTemplate>(), why);
}

public static class DesignTemplates
{
    /// <summary>初值：参数默认值 → 文本，没有默认值的参数不填。</summary>
    public static Dictionary<string, string> InitialValues(DesignTemplate t)
    {
        Dictionary<string, string> values = new();
        foreach (SceneParam p in t.Params)
        {
            // A parameter with a null or empty default gets no entry at all. If two parameters
            // share a key, the later one's default wins.
            if (!string.IsNullOrEmpty(p.DefaultValue))
            {
                values[p.Key] = p.DefaultValue!;
            }
        }

        return values;
    }

    /// <summary>
    /// 当前值堵不堵发送 —— 纯函数。
    /// null=能发；非 null=挡住原因。点了不让发要说清楚为什么，不能是"没反应"。
    /// </summary>
    public static string? BlockReason(
        DesignTemplate? t, IReadOnlyDictionary<string, string> values, bool hasSourceImage)
    {
        // The checks run in order and the first match wins: unsupported parameters, then a missing
        // source image, then empty required fields.
        if (t is null) return null; // 没选模板 → 不在这拦
        if (!t.IsUsableOnThisClient) // 有本端不支持的参数 → 明确拦住
        {
            return "这个模板需要本端还不支持的参数（" + string.Join("、", t.DroppedParamKeys) + "），请升级客户端";
        }
        if (t.NeedsSourceImage && !hasSourceImage)
        {
            return $"「{t.DisplayName}」必须先上传图片";
        }
        // Whitespace counts as not filled. For example, if required labels A and B hold "  " and
        // nothing, the result is "这些必填项还没填：A、B".
        List<string> missing = t.Params.Where(p => p.Required && string.IsNullOrWhiteSpace(Get(values, p.Key)))
            .Select(p => p.Label).ToList();
        return missing.Count == 0 ? null : "这些必填项还没填：" + string.Join("、", missing);
    }

    /// <summary>发送端的值 —— 只发用户实际填了的键（去掉首尾空白后非空）。</summary>
    public static Dictionary<string, string> SubmitValues(DesignTemplate t, IReadOnlyDictionary<string, string> values)
    {
        Dictionary<string, string> result = new();
        // Only keys declared in t.Params are sent, so extra keys in values are dropped.
        foreach (SceneParam p in t.Params)
        {
            // A value is sent trimmed, so " red " becomes "red", and a value that is all
            // whitespace is omitted.
            string v = Get(values, p.Key).Trim();
            if (v.Length > 0)
            {
                result[p.Key] = v;
            }
        }

        return result;
    }

    private static string Get(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out string? v) ? v ?? "" : "";
}
