/*
 * Resolves a display label, a "#RRGGBB" colour and an icon name for a category key. Update
 * installs a server-sent table that Label and Color read first, and the built-in Map is the next
 * fallback. Color ends by hashing keys it still cannot find, so each such key gets the same colour
 * everywhere. Icon reads only the built-in table.
 */
using System.Text;

namespace AIAssistantClient.Models;

/// <summary>
/// 分类元数据 —— 对齐 mac SceneHubCategory。
/// </summary>
public static class SceneHallCategoryMeta
{
    /// <summary>用服务端返回的 categories 覆盖色值 / 标签(单一真相源,避免安卓内置表与后台漂移)。</summary>
    public static void Update(IReadOnlyList<SceneHallCategory> categories)
    {
        // A null or empty list keeps the table already installed.
        if (categories == null || categories.Count == 0) return;
        var next = new Dictionary<string, SceneHallCategory>();
        foreach (var c in categories) next[c.Key] = c;
        // The dictionary is filled before it is assigned, so _served never holds a partly built
        // table; a repeated key keeps its last entry.
        _served = next;
    }

    /// <summary>
    /// Falls back in order: a non-empty served label, then the built-in label, then the key itself.
    /// </summary>
    public static string Label(string key)
        => _served.TryGetValue(key, out var c) && c.Label.Length > 0 ? c.Label
           : Map.TryGetValue(key, out var v) ? v.label : key;

    public static string Color(string key)
    {
        if (_served.TryGetValue(key, out var c) && c.Color.Length > 0) return c.Color;
        if (Map.TryGetValue(key, out var v)) return v.color;
        // 未归类 key(如 feishu-inspired):按 key 稳定散列出鲜艳色,同一 key 处处同色
        if (!string.IsNullOrEmpty(key)) return HashColor(key);
        return "#8A8A8E";
    }

    /// <summary>key 的 FNV1a 散列 → HSV(固定饱和度/明度)→ "#RRGGBB"。</summary>
    private static string HashColor(string key)
    {
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(key)) h = (h ^ b) * 16777619;
        // Example: if h % 360 is 90, then hue is 0.25, i is 1 and f is 0.5, giving (r,g,b) =
        // (0.538, 0.78, 0.296), which rounds to "#89C74C".
        double hue = h % 360 / 360.0, s = 0.62, v = 0.78;
        int i = (int)(hue * 6);
        double f = hue * 6 - i, p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
        var (r, g, bl) = (i % 6) switch
        {
            0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t),
            3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q),
        };
        return $"#{(int)Math.Round(r * 255):X2}{(int)Math.Round(g * 255):X2}{(int)Math.Round(bl * 255):X2}";
    }
    /// <summary>
    /// Served categories are not consulted here.
    /// </summary>
    public static string Icon(string key)
        => Map.TryGetValue(key, out var v) ? v.icon : "grid";

    // 回退表(服务端未返回/无法解析时用):label/color/icon 对齐 mac SceneHubCategory.display
    private static readonly Dictionary<string, (string label, string color, string icon)> Map = new()
    {
        ["design"] = ("原界设计", "#D93385", "wand"),
        ["hr"] = ("原界人事", "#0F99AD", "people"),
        ["recruit"] = ("原界招聘", "#218C59", "person_add"),
        ["erp"] = ("原界进销存", "#D9780F", "cart"),
        ["brand"] = ("原界品牌授权", "#8C57DB", "shield"),
        ["expert"] = ("专家", "#A8780D", "person"),
        ["general"] = ("通用能力", "#3B5CDB", "sparkles"),
        ["media"] = ("媒体创意", "#E8590D", "photo"),
        ["report"] = ("报告简报", "#3B5CDB", "chart"),
        ["doc"] = ("文档处理", "#0DA678", "doc"),
        ["data"] = ("数据分析", "#7047E8", "table"),
        ["flow"] = ("审批考勤", "#0F99AD", "flow"),
        ["feishu"] = ("飞书协作", "#F76608", "chat"),
        ["bfp"] = ("BFP后台", "#476173", "grid"),
        ["other"] = ("其他", "#8A8A8E", "grid"),
    };

    private static Dictionary<string, SceneHallCategory> _served = new();
}
