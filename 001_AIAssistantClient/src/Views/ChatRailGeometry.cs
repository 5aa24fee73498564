/*
 * Pure layout maths for a vertical rail of message markers. Band sizes each marker from the rail
 * height and Center places marker i. WidthAt and IsFocused turn pointer distance into a magnified
 * width and a clickable state. HitIndex maps a pointer y back to a marker through the same Band
 * and Center, so drawing and hit testing stay aligned. Preview and CardTop give the hover card's
 * text and position.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    // 导航轨条的几何纯计算：绘制与命中判定共用同一套函数。
    internal static class ChatRailGeometry
    {
        public const double Inset = 12, BaseW = 7, MaxW = 18, MagnifyRadius = 52;
        public const double HeadH = 12;        // 顶部「···」头高
        public const double MaxBand = 22, MinBand = 4;
        public const double FocusRatio = 0.55;   // 膨胀超过此比例 → 聚焦
        public const int PreviewMaxChars = 240;

        /// <summary>每条高度：至少 MinBand，最多 MaxBand（由可见区高度决定）。</summary>
        public static double Band(int count, double height)
        {
            // Two header heights are excluded from the space for markers; e.g. height 300 with 10
            // messages gives 276 / 10 = 27.6, capped to 22.
            var avail = Math.Max(0, height - HeadH * 2);
            return Math.Min(MaxBand, Math.Max(MinBand, avail / Math.Max(count, 1)));
        }

        /// <summary>第 idx 条的中心 y：整体垂直居中，有更早消息时让出顶部「···」头。</summary>
        public static double Center(int idx, int count, double height, bool hasEarlier)
        {
            var b = Band(count, height);
            var lead = hasEarlier ? HeadH : 0;
            var total = lead + b * count;
            // The block is centred unless it is taller than the rail, in which case it starts at
            // Inset. E.g. height 300, 10 markers, hasEarlier: total 12 + 220 = 232, top (300 −
            // 232) / 2 = 34, so marker 0 sits at 34 + 12 + 11 = 57.
            return Math.Max(Inset, (height - total) / 2) + lead + (idx + 0.5) * b;
        }

        /// <summary>膨胀宽度：指针越近越宽，超出半径回到静止宽度。</summary>
        public static double WidthAt(double? pointerY, double center)
        {
            if (!pointerY.HasValue) return BaseW;
            var d = Math.Abs(pointerY.Value - center);
            if (d >= MagnifyRadius) return BaseW;

            var t = 1.0 - d / MagnifyRadius;
            // Quadratic falloff: d = 26 gives t = 0.5 and width 7 + 11 × 0.25 = 9.75. Focus needs
            // a width over 13.05, which is reached when d is under about 13.4.
            return BaseW + (MaxW - BaseW) * t * t;
        }

        /// <summary>该条是否进入「聚焦」可点状态。</summary>
        public static bool IsFocused(double width) => width > BaseW + (MaxW - BaseW) * FocusRatio;

        /// <summary>命中条的序号（-1 = 无）。</summary>
        public static int HitIndex(double pointerY, int count, double height, bool hasEarlier)
        {
            var b = Band(count, height);
            // Returns the first marker whose band contains the y, so a y exactly on a shared edge
            // goes to the earlier marker.
            for (int i = 0; i < count; i++)
                if (Math.Abs(pointerY - Center(i, count, height, hasEarlier)) <= b / 2)
                    return i;

            return -1;
        }

        /// <summary>消息一行预览：跳过空白首行，限长，图片消息（空文本 + 图）显示「（图片）」。</summary>
        public static string Preview(string? text, bool hasImages)
        {
            foreach (var line in (text ?? "").Split('\n'))
            {
                // Splitting on \n leaves any \r on the line, and Trim removes it.
                var t = line.Trim();
                if (t.Length == 0) continue;
                return t.Length <= PreviewMaxChars ? t : t[..PreviewMaxChars] + "…";
            }

            return hasImages ? "（图片）" : "（空消息）";
        }

        /// <summary>预览卡的 y 位置：垂直居中于条，夹在可见区内。</summary>
        public static double CardTop(double anchorY, double cardHeight, double railHeight)
            => Math.Max(0, Math.Min(anchorY - cardHeight / 2, Math.Max(0, railHeight - cardHeight)));
    }
}
