using System;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantClient.Views;

/// <summary>
/// 设置页外壳：Host 里放网页设置或原生偏好设置；用原生时顶上给一条「重试网页设置」。
/// </summary>
public sealed class SettingsPageControl : UserControl
{
    private readonly Border _banner;

    /// <summary>设置内容（网页控件或 PreferencesControl）。</summary>
    public ContentControl Host { get; } = new();

    /// <summary>用户要求重新打开网页设置。</summary>
    public event EventHandler? RetryRequested;

    public SettingsPageControl()
    {
        var retry = new Button { Content = "重试网页设置", Margin = new Thickness(12, 0, 0, 0) };
        retry.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);
        retry.SetResourceReference(StyleProperty, "DialogSecondaryBtn");
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        _banner = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            Visibility = Visibility.Collapsed,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = "正在使用旧版设置", VerticalAlignment = VerticalAlignment.Center }, retry },
            },
        };
        _banner.SetResourceReference(Border.BackgroundProperty, "SurfaceDimBrush");
        var root = new DockPanel();
        DockPanel.SetDock(_banner, Dock.Top);
        root.Children.Add(_banner);
        root.Children.Add(Host);
        Content = root;
    }

    /// <summary>web=true 为网页设置；否则为原生设置，allowEscape 时显示回网页的入口。</summary>
    public void SetMode(bool web, bool allowEscape) =>
        _banner.Visibility = !web && allowEscape ? Visibility.Visible : Visibility.Collapsed;
}
