/*
 * Takes over mouse-wheel scrolling for an outer ScrollViewer. The handler listens to the
 * tunnelling PreviewMouseWheel event, so it sees each wheel event before any inner element. It
 * walks up from the hit element toward the outer viewer, looking for an inner ScrollViewer that
 * can still move in the wheel's direction. If one exists, it leaves the event unhandled so the
 * inner viewer scrolls itself; otherwise the outer viewer scrolls by system lines × 16px per notch
 * and marks the event handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIAssistantClient.Helpers;

/// <summary>主窗页面外层滚动容器的滚轮接管。
///
/// 每刻度滚「系统滚轮行数 × 16px」；命中点与外层之间若有还能朝该方向滚的内层
/// ScrollViewer，就交给内层自己滚。滚动条拖动、键盘方向键走别的路径，不受影响。
/// 系统行数每次滚动时实时读取；非正值时按一屏滚。</summary>
public static class WheelScrollHelper
{
    // 一行的步距（16px ≈ 一行字的高度）。
    const double LineDelta = 16.0;

    // 一格滚轮刻度 = 120。
    const double NotchDelta = 120.0;

    /// <summary>对一个外层 ScrollViewer 接管滚轮：滚轮事件落在确实还有余量可滚的内层滚动容器上时，
    /// 让内层自己滚；否则外层按行数自己滚并标记已处理。可重复调用。</summary>
    public static void TakeOverWheel(this ScrollViewer? outer)
    {
        if (outer is null) return;
        // Removing before adding means repeated calls leave exactly one handler attached.
        outer.PreviewMouseWheel -= OnPreviewWheel;   // 幂等重挂
        outer.PreviewMouseWheel += OnPreviewWheel;
    }

    /// <summary>tunnel PreviewMouseWheel 钩子：从命中点往上找还能滚的内层 ScrollViewer，
    /// 找到就放行；否则由外层消费。</summary>
    static void OnPreviewWheel(object? sender, MouseWheelEventArgs e)
    {
        // Events already handled further up the tunnel, and zero deltas, are left alone.
        if (e.Handled || e.Delta == 0) return;
        if (sender is not ScrollViewer outer) return;

        // 内层还能滚就让它自己处理
        if (HasScrollableInner(e.OriginalSource as System.Windows.DependencyObject, outer, e.Delta)) return;

        // With nothing left to scroll, the event stays unhandled and WPF's default handling
        // continues.
        if (outer.ExtentHeight - outer.ViewportHeight <= 0.5) return;  // 外层无余
        int lines = System.Windows.SystemParameters.WheelScrollLines;
        double px = lines > 0 ? lines * LineDelta : outer.ViewportHeight;  // 非正值 → 按一屏
        // Example: 3 system lines gives 48px; one notch up (Delta +120) lowers the offset by 48,
        // and a negative delta scrolls down.
        outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta / NotchDelta * px);
        e.Handled = true;
    }

    /// <summary>取父节点：Visual 先走可视树，取不到再走逻辑树。</summary>
    static DependencyObject? ParentOf(DependencyObject node)
    {
        // Elements that are not Visuals, such as content elements, have only a logical parent, so
        // the logical tree is used for them.
        if (node is System.Windows.Media.Visual)
            return System.Windows.Media.VisualTreeHelper.GetParent(node)
                   ?? System.Windows.LogicalTreeHelper.GetParent(node);
        return System.Windows.LogicalTreeHelper.GetParent(node);
    }

    /// <summary>从命中元素往上找第一个还有余量的 ScrollViewer，不越过 outer，最多 64 层。</summary>
    static bool HasScrollableInner(DependencyObject? node, ScrollViewer outer, int delta)
    {
        // The walk stops at the outer viewer, at the tree root, or after 64 steps; a longer chain
        // counts as having no scrollable inner viewer.
        for (int i = 0; node != null && !ReferenceEquals(node, outer) && i < 64; node = ParentOf(node), i++)
            if (node is ScrollViewer sv && CanScrollFurther(sv, delta)) return true;
        return false;
    }

    /// <summary>该 ScrollViewer 在滚轮方向上是否还有余量；竖向滚动被禁用时视为不能滚。</summary>
    static bool CanScrollFurther(ScrollViewer sv, int delta)
    {
        if (sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled) return false;
        double extent = sv.ExtentHeight - sv.ViewportHeight;
        if (extent <= 0.5) return false;
        // A negative delta scrolls down, so the viewer needs room below; a positive delta needs
        // room above. Positions within half a pixel of an end count as at that end.
        return delta < 0 ? sv.VerticalOffset < extent - 0.5 : sv.VerticalOffset > 0.5;
    }
}
