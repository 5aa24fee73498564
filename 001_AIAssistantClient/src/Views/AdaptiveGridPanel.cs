/*
 * Lays out child elements in a grid of equal-width columns, where the number of columns depends on
 * the width the panel is given. ColumnCount derives that number, and both the measure and arrange
 * passes use it with the same width split. Children fill each row from left to right and wrap
 * after every full row. Each row's height is the height of its tallest child.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantClient.Views;

/// <summary>
/// 响应式网格面板 —— 根据容器可用宽度<strong>自动决定一行能放几列</strong>,
/// 而不是写死列数。面板越宽一行容纳的列越多,窗口缩小到放不下两列时自动回退成
/// 上下单列布局。
///
/// <para>为什么要自己写而不直接用 <see cref="WrapPanel"/>:<c>WrapPanel</c> 按子项
/// 各自的自然宽度排布,各按钮文字长度不同会导致列宽参差、错落不对齐;本面板强制
/// <strong>所有列等宽</strong>,版面整齐。专为快捷指令按钮这种"内容大致等长、需要整齐
/// 网格"的场景设计。</para>
/// </summary>
public class AdaptiveGridPanel : Panel
{
    /// <summary>
    /// 每个子项允许占用的最小宽度(DIP)。一行能放的列数 = Floor((可用宽度 + 列间距) /
    /// (MinColumnWidth + 列间距))。
    /// </summary>
    public double MinColumnWidth { get; set; } = 176;

    /// <summary>列与列之间的水平间距(DIP)。</summary>
    public double ColumnSpacing { get; set; } = 10;

    /// <summary>行与行之间的垂直间距(DIP)。</summary>
    public double RowSpacing { get; set; } = 8;

    private int ColumnCount(double available)
    {
        // Unbounded or non-positive width falls back to a single column.
        if (double.IsInfinity(available) || available <= 0)
            return 1;
        // With the defaults, 400 DIP gives (400+10)/(176+10) ≈ 2.2, which truncates to 2 columns.
        var n = (int)((available + ColumnSpacing) / (MinColumnWidth + ColumnSpacing));
        return Math.Max(1, n);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var cols = ColumnCount(availableSize.Width);
        // Under unbounded width each child is offered MinColumnWidth. Otherwise the width left
        // after the gaps is split evenly, with a floor of 1.
        var childWidth = double.IsInfinity(availableSize.Width)
            ? MinColumnWidth
            : Math.Max(1, (availableSize.Width - ColumnSpacing * (cols - 1)) / cols);

        double totalHeight = 0;
        double rowHeight = 0;
        int incol = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Infinite height lets each child report its natural height at the column width.
            child.Measure(new Size(childWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++incol >= cols)
            {
                totalHeight += rowHeight + RowSpacing;
                rowHeight = 0;
                incol = 0;
            }
        }
        // Counts a partly filled last row, then drops the spacing added after the final row, so an
        // empty panel measures 0 high.
        if (incol > 0) totalHeight += rowHeight + RowSpacing;
        if (totalHeight > 0) totalHeight -= RowSpacing;

        // Under unbounded width the panel asks for its natural grid width.
        return new Size(
            double.IsInfinity(availableSize.Width)
                ? childWidth * cols + ColumnSpacing * (cols - 1)
                : availableSize.Width,
            Math.Max(0, totalHeight));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var cols = ColumnCount(finalSize.Width);
        var childWidth = Math.Max(1, (finalSize.Width - ColumnSpacing * (cols - 1)) / cols);

        double y = 0;
        double rowHeight = 0;
        int incol = 0;
        foreach (UIElement child in InternalChildren)
        {
            var x = incol * (childWidth + ColumnSpacing);
            // Children keep their own desired height rather than the row height, so shorter items
            // sit at the top of their row.
            child.Arrange(new Rect(x, y, childWidth, child.DesiredSize.Height));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++incol >= cols)
            {
                y += rowHeight + RowSpacing;
                rowHeight = 0;
                incol = 0;
            }
        }
        return finalSize;
    }
}
