/*
 * Maps a scope risk level to a brush. Safe and danger levels use theme resources, the other levels
 * use frozen fixed colors, and null or unknown levels get a neutral fallback. Text returns a
 * themed text brush, and Wash derives a translucent background from a solid tint.
 */
using System.Windows;
using System.Windows.Media;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

/// <summary>
/// 权限名的风险色。
/// </summary>
internal static class CliKeyScopeVisual
{
    private static readonly Brush Caution = Freeze(Color.FromRgb(232, 138, 26));
    private static readonly Brush Billed = Freeze(Color.FromRgb(139, 92, 246));
    private static readonly Brush Fallback = Freeze(Color.FromRgb(138, 138, 142));

    private static Brush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>风险等级 → 主题风险色（吃 App 主题色）。null 风险退回中性，不猜。</summary>
    public static Brush Tint(CliKeyRisk? risk, FrameworkElement lookup) => risk switch
    {
        CliKeyRisk.Safe => Themed(lookup, "AccentBrush", Color.FromRgb(59, 130, 246)),
        CliKeyRisk.Caution => Caution,
        CliKeyRisk.Danger => Themed(lookup, "DangerBrush", Color.FromRgb(229, 72, 77)),
        CliKeyRisk.Billed => Billed,
        _ => Fallback,
    };

    /// <summary>主题文字色，找不到主题资源时退回固定色。</summary>
    public static Brush Text(FrameworkElement el, string key, bool dim) => Themed(el, key, dim
        ? Color.FromRgb(138, 138, 142)
        : Color.FromRgb(28, 28, 30));

    private static Brush Themed(FrameworkElement? el, string key, Color fallback)
    {
        // When the resource is missing or isn't a brush, a new frozen brush of the fallback color
        // is made on each call.
        if (el?.TryFindResource(key) is Brush b) return b;
        return Freeze(fallback);
    }

    /// <summary>
    /// 按给定不透明度生成同色底；不是纯色刷子时原样返回。
    /// </summary>
    public static Brush Wash(Brush tint, double opacity)
    {
        if (tint is not SolidColorBrush s) return tint;
        var c = s.Color;
        // Opacity is scaled to the alpha byte, and the cast truncates. For example, 0.12 gives
        // (byte)30.72, which is 30.
        var b = new SolidColorBrush(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
        b.Freeze();
        return b;
    }
}
