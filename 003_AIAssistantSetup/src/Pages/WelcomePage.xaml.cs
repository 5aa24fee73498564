/*
 * Builds the first wizard page, with a subtitle showing the configured version and a row of step
 * dots. Next goes to the license page or straight to the directory page, depending on the
 * ShowLicense setting, and Cancel exits with code 1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIAssistantSetup.Pages;

public partial class WelcomePage : Page
{
    public WelcomePage()
    {
        InitializeComponent();
        var config = (System.Windows.Application.Current as App)!.Config;

        SubtitleText.Text = $"版本 {config.Version} · 安装前请关闭所有正在运行的相关程序";

        // 动态生成步骤圆点（共 4 步，显示许可协议时多 1 步，第 1 步高亮）
        int steps = 4 + (config.ShowLicense == true ? 1 : 0);
        // Example: with ShowLicense true, five dots are added and only the first one (index 0)
        // gets the highlight brush, marking this page as the current step.
        for (int i = 0; i < steps; i++)
        {
            var dot = new Ellipse
            {
                Width  = 7, Height = 7,
                Margin = new Thickness(4, 0, 4, 0),
                Fill   = i == 0
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7F, 0xA9, 0xF0))
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x2E, 0x2B))
            };
            StepDots.Children.Add(dot);
        }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        var config = (System.Windows.Application.Current as App)!.Config;
        NavigationService.Navigate(config.ShowLicense
            ? new LicensePage()
            : new DirectoryPage());
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Environment.Exit(1);
}
