using System.Windows;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient;

/// <summary>
/// The client's application object: the shared fonts, the theme brushes of App.xaml, and the start.
/// </summary>
public partial class App : Application
{
    /// <summary>The interface font that code-built elements use.</summary>
    public static FontFamily UiFontFamily { get; } = new("Microsoft YaHei UI, Segoe UI");

    /// <summary>The monospace font of code blocks.</summary>
    public static FontFamily MonoFontFamily { get; } = new("Cascadia Mono, Consolas, Microsoft YaHei UI");

    private static readonly Dictionary<string, (string Light, string Dark)> Palette = new()
    {
        ["BackgroundBrush"] = ("#FFFFFF", "#1B1B1F"),
        ["SurfaceBrush"] = ("#F7F8FA", "#242429"),
        ["SurfaceDimBrush"] = ("#EEF0F3", "#2C2C32"),
        ["TextPrimaryBrush"] = ("#1F2329", "#F0F0F2"),
        ["TextSecondaryBrush"] = ("#646A73", "#A6A8AD"),
        ["TextTertiaryBrush"] = ("#8F959E", "#75777D"),
        ["BorderBrush"] = ("#DEE0E3", "#3A3A40"),
        ["BorderSubtleBrush"] = ("#EFF0F1", "#303036"),
        ["AccentBrush"] = ("#0084FF", "#3B9EFF"),
        ["AccentLightBrush"] = ("#E1F0FF", "#1D3550"),
        ["AccentMicroBrush"] = ("#F0F7FF", "#1A2736"),
        ["DesignBlueBrush"] = ("#3370FF", "#4C84FF"),
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The settings store comes first: the theme, the backend calls and the browser bridge read it.
        var config = new ConfigManager();
        ThemeManager.Shared.SetConfigManager(config);
        ApplyTheme(ThemeManager.Shared.IsDarkMode);
        // DarkModeChanged can fire on the theme watcher thread.
        ThemeManager.Shared.DarkModeChanged += dark => Dispatcher.BeginInvoke(() => ApplyTheme(dark));
        var credentials = new CredentialManager();
        ApiHttp.Init(config, credentials);
        BrowserBridgeService.SetConfigManager(config);
    }

    /// <summary>Swaps the palette's brushes for the light or dark set.</summary>
    internal void ApplyTheme(bool dark)
    {
        foreach (var (key, (light, darkHex)) in Palette)
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkHex : light));
    }
}
