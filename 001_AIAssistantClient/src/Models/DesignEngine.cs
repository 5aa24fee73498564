using System.Collections.Generic;
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// v4 媒体档位（design 图片 / RMBG 抠图共用）的一条。与《客户端API》§
/// 图片生成→基础数据 的 imageEngine{code,label,subtitle,default} 一致。
/// 例：gpt-image25-sunburst / gpt-image25-flare / gpt-image2 / seedream （各图分类的档位.md 同口径）。
/// </summary>
public sealed record DesignEngineOption(string Code, string Label, string Subtitle, bool IsDefault);

/// <summary>
/// Holds the engine table shared by all callers; _live is swapped whole and never edited in place.
/// </summary>
public static class DesignEngineCatalog
{
    /// <summary>离线兜底档位（缺省档位.md 的 4 档；服务器下发 imageEngines 后被 <see cref="ApplyServer"/> 替换）。</summary>
    public static readonly IReadOnlyList<DesignEngineOption> Fallback = new[]
    {
        new DesignEngineOption("gpt-image25-sunburst", "image2.5-质量好",
            "默认档 · 上游定位画质更好", IsDefault: true),
        new DesignEngineOption("gpt-image25-flare", "image2.5-速度快", "出图约快一倍", false),
        new DesignEngineOption("gpt-image2", "GPT-Image", "上一代，仍可用", false),
        new DesignEngineOption("seedream", "Seedream 5.0 Pro", "中文友好，电商首选", false),
    };

    /// <summary>
    /// Starts as the offline fallback until ApplyServer installs a non-empty server list.
    /// </summary>
    private static IReadOnlyList<DesignEngineOption> _live = Fallback;

    /// <summary>当前生效档位表（服务器下发非空则为服务器值，否则 Fallback）。</summary>
    public static IReadOnlyList<DesignEngineOption> Table => _live;

    /// <summary>当前生效档位表里服务器标记为默认的 code（没有任何标记 default 的才退回表中第一条）。
    /// 离线完全用 Fallback 时为 gpt-image25-sunburst。</summary>
    public static string DefaultCode
    {
        get
        {
            foreach (var o in _live) if (o.IsDefault) return o.Code;
            // Only the first entry wins when none is marked default; Fallback is a last resort
            // that _live cannot reach while it stays non-empty.
            return _live.Count > 0 ? _live[0].Code : Fallback[0].Code;
        }
    }

    /// <summary>把服务器下发的档位表换进来；null / 空表忽略。</summary>
    public static void ApplyServer(IReadOnlyList<DesignEngineOption>? list)
    {
        // An empty list is ignored, so _live can never become empty and DefaultCode always finds a
        // code.
        if (list is { Count: > 0 }) _live = list;
    }

    /// <summary>解析 image/basedata 响应体的 imageEngines 顶层数组（《客户端API》）。
    /// 响应顶层是 {code,message,data}，档位在 data.imageEngines —— 传入 data 元素。
    /// 字段缺失：code/label 视为本条无效跳过；subtitle 缺省 ""；default 缺省 false。
    /// data 没有 imageEngines（旧服务器）→ 返回 null（调用方保持当前表不变）。</summary>
    public static IReadOnlyList<DesignEngineOption>? ParseFrom(JsonElement data)
    {
        // A missing or non-array imageEngines yields null, and the caller keeps the current table.
        if (!data.TryGetProperty("imageEngines", out var arr)
            || arr.ValueKind != JsonValueKind.Array) return null;
        var list = new List<DesignEngineOption>();
        foreach (var e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var code = e.TryGetProperty("code", out var c) ? c.GetString() : null;
            var label = e.TryGetProperty("label", out var l) ? l.GetString() : null;
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(label)) continue; // 缺字段 → 该条无效
            var sub = e.TryGetProperty("subtitle", out var s) ? s.GetString() ?? "" : "";
            // Only a JSON true counts; strings such as "true" or numbers are read as false.
            var def = e.TryGetProperty("default", out var d) && d.ValueKind == JsonValueKind.True;
            list.Add(new DesignEngineOption(code, label, sub, def));
        }
        // Null rather than an empty list when every entry was invalid, so ApplyServer gets nothing
        // to install.
        return list.Count > 0 ? list : null;
    }

    /// <summary>把一个 code（旧 design.flag 会话残留 / 侧置档位依赖）归一成当前服务器档位表里的合法 code；
    /// 不在表里的一律退回 DefaultCode。</summary>
    public static string Normalize(string code)
    {
        // The match is exact and case-sensitive; any other code falls back to DefaultCode.
        foreach (var o in _live) if (o.Code == code) return o.Code;
        return DefaultCode;
    }

    /// <summary>某模型档位在卡片档位条上的副标题；传入的 code 不在当前表里时按 DefaultCode 的副标题兜底。</summary>
    public static string SubtitleFor(string code)
    {
        foreach (var o in _live) if (o.Code == code) return o.Subtitle;
        var def = DefaultCode;
        foreach (var o in _live) if (o.Code == def) return o.Subtitle;
        // This is reached only if DefaultCode is absent from _live, which the fallback chain
        // normally prevents.
        return "";
    }
}
