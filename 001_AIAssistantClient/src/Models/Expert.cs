/*
 * Describes one role entry, maps its icon string to a display glyph, and flags high sensitivity.
 * Identity is overridden to depend on ExpertId alone, compared ordinally. As a result, two entries
 * with the same id but different names or question lists compare equal and hash alike. The
 * positional properties are redeclared with init accessors, initialised from the constructor
 * parameters.
 */
namespace AIAssistantClient.Models;

/// <summary>角色条目 —— agent_manifest/list 服务端过滤后的单条。</summary>
public record Expert(
    string ExpertId,
    string Name,
    string Icon,
    string Description,
    string Sensitivity,
    IReadOnlyDictionary<string, bool> Capabilities,
    IReadOnlyList<string> SuggestedQuestions,
    IReadOnlyList<string> SuggestedQuestionPool)
{
    /// <summary>专家专属默认模型（agent_manifest/models）。</summary>
    public string? DefaultModel { get; init; }

    /// <summary>
    /// Matches regardless of case, so "HIGH" counts, while a null Sensitivity gives false.
    /// </summary>
    public bool IsHighSensitivity => string.Equals(Sensitivity, "high", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 角色图标映射：服务端 `ui.icon` 字段是稳定字符串标识，客户端本地映射到 Segoe MDL2
    /// Assets 字形。未知值回退为通用人物字形——新增角色图标字段值时不破坏旧客户端。
    /// </summary>
    public string Glyph =>
        (Icon ?? "").Trim() switch
        {
            "compass" => Mdl2(0xE81E), // 罗盘
            "chart" or "chart.bar" => Mdl2(0xE9D2), // 图表
            "person" or "people" => Mdl2(0xE77B), // 人物
            "brain" => Mdl2(0xE945), // 脑
            "briefcase" => Mdl2(0xE821), // 公文
            "megaphone" => Mdl2(0xE789), // 喇叭
            _ => Mdl2(0xE716), // 通用人物（未知值回退）
        };

    /// <summary>高敏感度隐私提示条左侧图标字形（Segoe MDL2 Assets：锁定）。</summary>
    public static string SensitivityGlyph => Mdl2(0xE72E);

    /// <summary>
    /// Each code point used here lies in the basic plane, so the returned string is a single char.
    /// </summary>
    private static string Mdl2(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// Only ExpertId decides equality, so two entries with the same id match even when other fields
    /// differ. This matches GetHashCode, which hashes the same id and treats null as "".
    /// </summary>
    public virtual bool Equals(Expert? other) =>
        other is not null && string.Equals(ExpertId, other.ExpertId, StringComparison.Ordinal);

    public override int GetHashCode() =>
        StringComparer.Ordinal.GetHashCode(ExpertId ?? "");

    /// <summary>
    /// Declaring these with the parameter names replaces the record's generated properties, and
    /// each one starts from its constructor argument.
    /// </summary>
    public string Name { get; init; } = Name;
    public string Icon { get; init; } = Icon;
    public string Description { get; init; } = Description;
    public string Sensitivity { get; init; } = Sensitivity;
    public IReadOnlyDictionary<string, bool> Capabilities { get; init; } = Capabilities;
    public IReadOnlyList<string> SuggestedQuestions { get; init; } = SuggestedQuestions;
    public IReadOnlyList<string> SuggestedQuestionPool { get; init; } = SuggestedQuestionPool;
    public string ExpertId { get; init; } = ExpertId;
}
