/*
 * Computes the side-panel width, raising the available width first to fit chat plus the panel
 * minimum. With 1000 available and min 300, the panel is clamped to 300–520, and maximized takes
 * all 520.
 */
using System;

namespace AIAssistantClient.Models
{
    public static class SidePanelLayout
    {
        public const double ChatMinWidth = 480;
        public const double CollapsedStripWidth = 28;

        public static double PanelWidth(double available, double? userWidth, double minWidth, bool maximized = false)
        {
            var workable = Math.Max(available, ChatMinWidth + minWidth);
            if (maximized) return workable - ChatMinWidth;
            var target = userWidth ?? Math.Round(workable * H5PanelLayout.PanelShare);
            return Math.Clamp(target, minWidth, workable - ChatMinWidth);
        }
    }
}
