using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Models;

/// <summary>
/// 场景坑位定义，对应服务端返回的 slots 字段。
/// </summary>
public sealed record SceneSlot(string Key, string Label, bool Required, string Hint);

/// <summary>
/// 场景输入项定义，对应服务端 inputs 字段。
/// Label 是输入项名称；Required 表示是否必填。
/// </summary>
public sealed record SceneInput(string Label, bool Required);

/// <summary>
/// 场景动态参数定义，对应服务端 params 字段。
/// </summary>
public sealed record SceneParam(
    string Key,
    string Label,
    string Control,
    bool Required,
    string? DefaultValue,
    string? Placeholder,
    string? Phrase,
    IReadOnlyList<SceneParamOption>? Options,
    bool InSentence = true,
    bool Wide = false,
    IReadOnlyList<string>? Accept = null,
    SceneParamVisibleWhen? VisibleWhen = null);

/// <summary>
/// SceneParam 的条件显示规则：Key 指向的参数取值在 Values 中时才显示。
/// </summary>
public sealed record SceneParamVisibleWhen(string Key, IReadOnlyList<string> Values);

/// <summary>
/// SceneParam.Options 的选项定义。
/// Value 是提交的取值；Label 是客户端展示给用户的文案。
/// </summary>
public sealed record SceneParamOption(string Value, string Label);

public static class SceneParamControls
{
    public static readonly string[] Supported = new[] { "enum", "text", "multi", "number", "datetime", "time", "enum_dynamic", "file" };
    private static readonly HashSet<string> Set = new(Supported);
    /// <summary>
    /// Joined in array order, e.g. "enum,text,multi,...".
    /// </summary>
    public static string HeaderValue { get; } = string.Join(",", Supported);

    /// <summary>
    /// Matching is case-sensitive; null is never supported.
    /// </summary>
    public static bool IsSupported(string? control) => control is not null && Set.Contains(control);
}

/// <summary>
/// 场景示例文案的解析工具。
/// </summary>
public static class SceneExamples
{
    public const int Max = 6;

    /// <summary>
    /// 解析场景 examples 数组：非字符串/空白跳过、按 Ordinal 去重、条数不超过 Max。
    /// 无 examples / 非数组返回 null。
    /// </summary>
    public static IReadOnlyList<string>? Parse(JsonElement item)
    {
        // Anything other than a JSON object with an "examples" array yields null rather than an
        // empty list, so callers can tell "absent" from "present but empty".
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("examples", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
            return null;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var el in arr.EnumerateArray())
        {
            // Numbers, objects and null entries are skipped silently rather than failing the whole
            // array.
            if (el.ValueKind != JsonValueKind.String) continue;
            var text = (el.GetString() ?? "").Trim();
            // Trimming happens before the duplicate check, so " a " and "a" count as one;
            // comparison is case-sensitive.
            if (text.Length == 0 || !seen.Add(text)) continue;
            list.Add(text);
            // Stops once Max entries are kept; e.g. ten distinct strings give the first six, but
            // blanks and duplicates do not use up a slot.
            if (list.Count >= Max) break;
        }
        // May return an empty list when every entry was skipped; ForDetail turns that into null.
        return list;
    }

    /// <summary>
    /// 示例列表为空或 null 时返回 null，否则原样返回。
    /// </summary>
    public static IReadOnlyList<string>? ForDetail(IReadOnlyList<string>? examples) =>
        examples is { Count: > 0 } ? examples : null;
}

public sealed record SceneHallCategory(string Key, string Label, int Count, string Color = "");
