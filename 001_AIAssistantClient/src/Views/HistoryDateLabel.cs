/*
 * Holds a chart date label whose left margin sits 14 units left of its centre, floored at zero.
 */
using System;

namespace AIAssistantClient.Views;

/// <summary>历史图表横轴上的一个日期标签。</summary>
internal record HistoryDateLabel(string Text, double XCenter, double CanvasWidth)
{
    public double MarginLeft => Math.Max(0, XCenter - 14);
}
