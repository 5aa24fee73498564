using System.Windows;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 代码搭出来的对话框用的画刷：按主题资源键取色（取不到用兜底色），
/// Attach 之后对话框开着期间切深浅色，已发出去的画刷跟着换色；Dispose 取消订阅。
/// </summary>
public sealed class DialogThemePalette : IDisposable
{
    /// <summary>
    /// Each brush keeps its key and fallback so it can be resolved again when the theme changes.
    /// </summary>
    private readonly List<(SolidColorBrush Brush, string Key, Color Fallback)> _brushes = new();
    private readonly List<(SolidColorBrush Tint, SolidColorBrush Source, double Opacity)> _tints = new();
    private Window? _window;

    /// <summary>主题资源键 key 的颜色；不是纯色资源时用 fallbackHex。</summary>
    public Brush Brush(string key, string fallbackHex)
    {
        var fallback = (Color)ColorConverter.ConvertFromString(fallbackHex);
        var brush = new SolidColorBrush(Resolve(key, fallback));
        _brushes.Add((brush, key, fallback));
        return brush;
    }

    /// <summary>同色、按 opacity 取透明度的画刷（用于浅底色）。</summary>
    public Brush Tint(Brush source, double opacity)
    {
        // A source that is not a SolidColorBrush gives a transparent tint.
        var src = source as SolidColorBrush ?? new SolidColorBrush(Colors.Transparent);
        var tint = new SolidColorBrush(WithAlpha(src.Color, opacity));
        _tints.Add((tint, src, opacity));
        return tint;
    }

    /// <summary>对话框开着期间跟随深浅色切换。</summary>
    public void Attach(Window window)
    {
        _window = window;
        // Removing the handler first means attaching twice still leaves only one subscription.
        ThemeManager.Shared.DarkModeChanged -= OnDarkModeChanged;
        ThemeManager.Shared.DarkModeChanged += OnDarkModeChanged;
    }

    public void Dispose() => ThemeManager.Shared.DarkModeChanged -= OnDarkModeChanged;

    /// <summary>
    /// The theme event may come from another thread, so the brushes are updated on the window's
    /// dispatcher. Before Attach, _window is null and nothing happens.
    /// </summary>
    private void OnDarkModeChanged(bool _) => _window?.Dispatcher.InvokeAsync(() =>
    {
        foreach (var (brush, key, fallback) in _brushes) brush.Color = Resolve(key, fallback);
        // Tints are updated after the brushes, so a tint made from one of this palette's brushes
        // takes that brush's new color.
        foreach (var (tint, src, opacity) in _tints) tint.Color = WithAlpha(src.Color, opacity);
    });

    private static Color Resolve(string key, Color fallback)
        => Application.Current?.TryFindResource(key) is SolidColorBrush b ? b.Color : fallback;

    private static Color WithAlpha(Color c, double opacity)
        => Color.FromArgb((byte)Math.Round(c.A * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);
}
