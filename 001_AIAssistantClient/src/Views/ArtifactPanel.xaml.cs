/*
 * Builds a display model for an artifact card. It exposes the wrapped ArtifactItem's title,
 * sub-label, glyph and URL, plus three brushes chosen by the item's Kind and by whether the theme
 * is dark. Palette maps each listed kind, and a default for any other, to an accent and a soft
 * background hex colour, and the constructor derives a translucent border from the accent.
 */
using System.Windows;
using System.Windows.Media;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 资产条卡片的 VM：把 ArtifactItem + 是否暗色主题混成一份显示模型。
    /// 色条 / Soft 背景跟随传入的主题。
    /// </summary>
    public class ArtifactRowVm
    {
        public ArtifactRowVm(ArtifactItem item, bool isDark)
        {
            Item = item;
            var (tint, tintSoft) = Palette(item.Kind, isDark);
            TintBrush       = new SolidColorBrush(tint);
            TintSoftBrush   = new SolidColorBrush(tintSoft);
            // The border reuses the accent's RGB with alpha 56 of 255, about 22% opacity.
            TintBorderBrush = new SolidColorBrush(Color.FromArgb(56, tint.R, tint.G, tint.B));
            // Freezing makes the brushes read-only, so WPF can share them without change tracking
            // and other threads can use them.
            TintBrush.Freeze();
            TintSoftBrush.Freeze();
            TintBorderBrush.Freeze();
        }

        public ArtifactItem Item { get; }
        public string Title    { get { return Item.DisplayTitle; } }
        public string SubLabel { get { return Item.SubLabel; } }
        public string Glyph    { get { return Item.Glyph; } }
        public string Url      { get { return Item.Url; } }

        public Brush TintBrush       { get; }   // 强调色
        public Brush TintSoftBrush   { get; }   // 低饱和背景色
        public Brush TintBorderBrush { get; }   // 半透明描边色

        private static (Color tint, Color tintSoft) Palette(string kind, bool isDark)
        {
            string tint;
            switch (kind)
            {
                case "sheet":
                    tint = isDark ? "6FBF73" : "2E7D32"; break;
                case "base":
                    tint = isDark ? "A899E8" : "6A5ACD"; break;
                case "image":
                    tint = isDark ? "F08A6C" : "E2603C"; break;
                case "minutes":
                    tint = isDark ? "D9B14A" : "B5730A"; break;
                default:
                    tint = isDark ? "6FA8E8" : "1F6FD0"; break;
            }
            // Soft 背景：亮色用更浅的同色系、暗色用更暗的同色系
            var softHex = isDark
                ? (kind == "sheet"   ? "1B3320"
                 : kind == "base"    ? "26224A"
                 : kind == "image"   ? "3A2019"
                 : kind == "minutes" ? "3A2E14"
                 : "16283E")
                : (kind == "sheet"   ? "E8F5E9"
                 : kind == "base"    ? "EDEAFB"
                 : kind == "image"   ? "FDECE6"
                 : kind == "minutes" ? "FBF1DC"
                 : "E6F0FB");
            // Both values are six-digit RGB hex strings without a '#'. Hex adds the prefix, so
            // ColorConverter returns a fully opaque colour. Any unlisted kind, null included,
            // falls to the default branch in both lookups.
            return (Hex(tint), Hex(softHex));
        }

        private static Color Hex(string hex) =>
            (Color)ColorConverter.ConvertFromString("#" + hex);
    }
}
