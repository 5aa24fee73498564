namespace AIAssistantClient.Models;

/// <summary>
/// 网页工作台面板的分栏几何 —— 纯函数。窗口壳层和单测都调它
/// （工程约定：复杂计算别在 UI 壳里），分栏改比例这一项就动这一个类。
/// </summary>
public static class H5PanelLayout
{
    /// <summary>
    /// 兜底默认面板占比（6/11）。用户拖过分隔线就走 <see cref="Split"/>
    /// 的 userPanelWidth 分支。
    /// </summary>
    public const double PanelShare = 0.5454545454545454;

    /// <summary>左栏对话区下限：对话最窄到这就不再让面板继续侵占。</summary>
    public const double ChatMinWidth = 300;

    /// <summary>面板下限 —— 不能窄到点不了任何东西。</summary>
    public const double PanelMinWidth = 280;

    /// <summary>Sidebar 桌面 rail 折叠态宽度。</summary>
    public const double RailWidth = 64;

    /// <summary>Sidebar 悬浮覆盖态宽度。</summary>
    public const double OverlayWidth = 280;

    /// <summary>
    /// 面板 / 对话区两栏宽度 —— 默认按占比分窗口宽度，对话保底 <see cref="ChatMinWidth"/>；
    /// 用户主动拖分隔线后（<paramref name="userPanelWidth"/> 非空）按当前
    /// 可用宽度 clamp 到硬边界，不再用默认占比。
    /// </summary>
    public static (double Chat, double Panel) Split(double available, double? userPanelWidth = null)
    {
        // Example: available = 1000 gives panel = Round(545.45) = 545 and chat = 455. available =
        // 400 is raised to 580, and the panel is clamped to 280, leaving chat at 300.
        double a = Math.Max(available, ChatMinWidth + PanelMinWidth);
        // 可用宽度先托底到两栏下限之和，否则 Math.Clamp 的上限会小于下限而抛异常。
        double panel = Math.Clamp(userPanelWidth ?? Math.Round(a * PanelShare), PanelMinWidth, a - ChatMinWidth);
        // Chat + Panel always equals a, which can be wider than available when the window is
        // narrower than 580.
        return (a - panel, panel);
    }

    /// <summary>
    /// 面板打开时 Sidebar 实际占位宽度：隐藏为 0，未锁定为 rail 宽度，锁定为全宽。
    /// </summary>
    public static double SidebarWidthWithPanel(bool sidebarVisible, bool pinned, double fullWidth)
    {
        // The visibility check comes first, so a hidden sidebar takes no width even when it is
        // pinned.
        if (!sidebarVisible) return 0;
        if (!pinned) return RailWidth;
        return fullWidth;
    }

    /// <summary>Sidebar 是否处于 rail 态（面板打开、Sidebar 可见且未锁定）。</summary>
    public static bool IsRailMode(bool panelShown, bool sidebarVisible, bool pinned) =>
        panelShown && sidebarVisible && !pinned;
}
