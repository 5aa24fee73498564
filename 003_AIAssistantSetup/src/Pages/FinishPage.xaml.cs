using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantSetup.Pages;

public partial class FinishPage : Page
{
    private readonly InstallConfig _cfg;

    public FinishPage()
    {
        InitializeComponent();
        _cfg = (System.Windows.Application.Current as App)!.Config;
        DoneText.Text = $"SWork {_cfg.Version} 已安装到：\n{_cfg.InstallDir}";
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (LaunchCheck.IsChecked == true)
        {
            var exePath = Path.Combine(_cfg.InstallDir, "AIAssistantClient.exe");
            try
            {
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = _cfg.InstallDir });
                App.Logger?.Info($"Launched {exePath}");
            }
            catch (Exception ex)
            {
                App.Logger?.LogException("FinishPage.Launch", ex);
            }
        }
        // Exit code 0 marks a completed install, as in silent mode.
        Environment.Exit(0);
    }
}
