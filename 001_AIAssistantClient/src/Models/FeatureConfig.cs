/*
 * Answers feature-flag queries from a server-sent key map and gives a fingerprint for comparing
 * two configurations. IsEnabled uses an explicit entry when one exists. Otherwise a key is on
 * unless it appears in _defaultOff.
 */
namespace AIAssistantClient.Models;

public class FeatureConfig
{
    private readonly Dictionary<string, bool> _features;

    public FeatureConfig(Dictionary<string, bool> features, IReadOnlyList<string>? starterSuggestions = null)
    {
        // The dictionary is kept by reference, so later changes by the caller show up in IsEnabled
        // and Fingerprint.
        _features = features;
        StarterSuggestions = starterSuggestions ?? new List<string>();
    }

    public IReadOnlyList<string> StarterSuggestions { get; }

    public const string OfficePptServerGen = "office_ppt_server_gen";

    public bool IsEnabled(string key)
    {
        if (_features.TryGetValue(key, out bool val))
        {
            return val;
        }

        // Example: an absent "tab_canvas" gives false and an absent "tab_x" gives true. An
        // explicit "tab_canvas"=true overrides the default.
        return !_defaultOff.Contains(key);
    }

    /// <summary>
    /// 发现层写法：能力是否上线看发现层发的键，而不是写死在代码里。
    /// </summary>
    public bool IsDesignCapabilityEnabled(string capabilityId) => IsEnabled("design_" + capabilityId);

    /// <summary>
    /// UI 指纹 —— server_features + starter_suggestions 的稳定串。
    /// 拿刚轮询回来的 FeatureConfig 跟上一份比这个，判这一轮下发的是不是同一份按钮：
    /// 是就别拆重建视图（防闪烁）。决策逻辑放这，别在窗口里写字符串。
    /// </summary>
    public string Fingerprint =>
        string.Join(";", _features.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + (kv.Value ? "1" : "0")))
        + "|" + string.Join(",", StarterSuggestions);

    // 新建 UI 功能的默认关闭列表 —— 老用户更新客户端不应该突然看到新 Tab
    private static readonly HashSet<string> _defaultOff = new()
    {
        "tab_canvas",
        "tab_knowledge",
        OfficePptServerGen,
        "office_auto_expense",
        "design_image_text_edit",
    };

    /// <summary>
    /// With an empty map, every key falls through to the _defaultOff check.
    /// </summary>
    public static readonly FeatureConfig Default = new(new Dictionary<string, bool>());
}
