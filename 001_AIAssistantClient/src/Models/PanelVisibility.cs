namespace AIAssistantClient.Models;

/// <summary>
/// 设置格可见性谓词（<c>applies_when</c>）：格有条件则当且仅当被控格【现值】（首个非空值，
/// 缺省回落到被控格的 <c>DefaultValue</c>）∈ 列出的值才显示；被控格不在表里 → 显示；
/// 现值在列表外 → 隐藏。纯判定、无 DI／IO，UI 侧每次渲染按格调用。
/// </summary>
public static class PanelVisibility
{
    /// <summary>条件：被控格 <paramref name="Key"/> 与使本格显示的值白名单 <paramref name="Values"/>。
    /// </summary>
    public sealed record Condition(string Key, IReadOnlyList<string> Values);

    /// <summary>
    /// 渲染期求值所需的格最小形状：<see cref="Key"/>、<see cref="DefaultValue"/> 与可选条件。
    /// </summary>
    public sealed record Cell(string Key, string DefaultValue = "", Condition? Condition = null);

    /// <summary>
    /// 一格是否可见：无 <see cref="Condition"/> 恒可见；被控格不在 <paramref name="cells"/> 里也可见；
    /// 否则取被控格现值（<paramref name="values"/> 里首个非空值，缺则用被控格 <c>DefaultValue</c>），
    /// ∈ <see cref="Condition.Values"/> 才可见。
    /// </summary>
    public static bool IsVisible(Cell cell, IReadOnlyList<Cell> cells,
        IReadOnlyDictionary<string, List<string>> values)
    {
        // A cell with no condition is always shown.
        if (cell.Condition is not { } cond)
            return true;
        // If several cells share the key, the first one is used.
        var src = cells.FirstOrDefault(c => c.Key == cond.Key);
        // A condition on a key that is not in the table never hides a cell.
        if (src == null)
            return true;
        string? cur = null;
        // A null list, or a list whose entries are all empty, falls back to the controlling cell's
        // DefaultValue.
        if (values.TryGetValue(cond.Key, out var vs))
            cur = vs?.FirstOrDefault(v => !string.IsNullOrEmpty(v));
        // This is an exact, case-sensitive match. With an empty default, the cell is shown only if
        // "" is in Values.
        return cond.Values.Contains(cur ?? src.DefaultValue);
    }

    /// <summary>
    /// 可见格的 key 列表。
    /// </summary>
    public static List<string> VisibleKeys(IReadOnlyList<Cell> cells,
        IReadOnlyDictionary<string, List<string>> values)
        => cells.Where(c => IsVisible(c, cells, values)).Select(c => c.Key).ToList();
}
