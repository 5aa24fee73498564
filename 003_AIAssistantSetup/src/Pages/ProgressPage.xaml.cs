/*
 * Runs the interactive install as five steps in order once the page loads, showing each step's
 * state in a bound list and mapping each step's own 0–100 progress onto a slice of one overall
 * bar. An install service prepares files, copies them, writes the registry and creates shortcuts,
 * while a separate installer handles the WebView2 runtime between preparing and copying. The
 * window's close button is disabled for the run. On success a result file and completion log are
 * written and the page moves to the finish page. Any exception writes a crash summary, shows an
 * error box and ends the process with exit code 2.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIAssistantSetup.Services;

namespace AIAssistantSetup.Pages;

public partial class ProgressPage : Page
{
    private readonly InstallConfig         _cfg;
    /// <summary>
    /// RunInstallAsync reads steps by position, so the order of the Add calls below must match the
    /// order of the steps there.
    /// </summary>
    private readonly ObservableCollection<StepItem> _steps = new();
    private readonly InstallLogger         _logger = App.Logger!;

    public ProgressPage()
    {
        InitializeComponent();
        _cfg = (System.Windows.Application.Current as App)!.Config;

        // 初始化步骤
        _steps.Add(new StepItem { Label = "准备文件" });
        _steps.Add(new StepItem { Label = "检测并安装 WebView2 运行环境" });
        _steps.Add(new StepItem { Label = "复制文件到安装目录" });
        _steps.Add(new StepItem { Label = "写入注册表" });
        _steps.Add(new StepItem { Label = "创建快捷方式" });
        foreach (var s in _steps) s.SetPending();

        StepsList.ItemsSource = _steps;

        // The run is started from the Loaded event rather than the constructor, so it begins once
        // the page is shown.
        Loaded += async (_, _) => await RunInstallAsync();
    }

    private async Task RunInstallAsync()
    {
        var win     = (MainWindow)System.Windows.Application.Current.MainWindow!;
        var service = new InstallService(_cfg, _logger);
        var webview2 = new WebView2Installer(_logger);

        // Closing stays blocked while steps run; in this method it is re-enabled only in the catch
        // block, just before the process exits.
        win.SetCloseEnabled(false);
        _logger?.Info("Interactive install started.");

        try
        {
            // ── 步骤 1：准备文件 ────────────────────────────────
            _logger?.Info("Step 1/5 prepare started.");
            _steps[0].SetRunning();
            // The Progress object is created here on the UI thread, so its callback is posted back
            // to that thread.
            await service.PrepareAsync(new Progress<InstallProgress>(p =>
            {
                // 准备阶段占总进度的 0%～3%
                SetOverall(p, stepStart: 0, stepEnd: 3);
            }), CancellationToken.None);
            _steps[0].SetDone();
            _logger?.Info("Step 1/5 prepare completed.");

            // ── 步骤 1.5：WebView2 运行环境 ─────────────────────
            //   WebView2 阶段占总进度的 3%～50%
            _logger?.Info("Step 2/5 WebView2 runtime started.");
            _steps[1].SetRunning();
            await webview2.EnsureInstalledAsync(new Progress<InstallProgress>(p =>
            {
                // Shows the file the installer reports, or the step's own percentage when no file
                // name is given.
                _steps[1].Detail = string.IsNullOrEmpty(p.CurrentFile) ? $"{p.Percent}%" : p.CurrentFile;
                SetOverall(p, stepStart: 3, stepEnd: 50);
            }));
            _steps[1].SetDone();
            _logger?.Info("Step 2/5 WebView2 runtime completed.");

            // ── 步骤 2：复制文件 ────────────────────────────────
            _logger?.Info("Step 3/5 copy files started.");
            _steps[2].SetRunning();
            await service.CopyFilesAsync(new Progress<InstallProgress>(p =>
            {
                _steps[2].Detail = $"{p.Percent}%";
                // 复制阶段占总进度的 50%～85%
                SetOverall(p, stepStart: 50, stepEnd: 85);
            }), CancellationToken.None);
            _steps[2].SetDone();
            _logger?.Info("Step 3/5 copy files completed.");

            // ── 步骤 3：写注册表 ────────────────────────────────
            _logger?.Info("Step 4/5 registry started.");
            _steps[3].SetRunning();
            await service.WriteRegistryAsync();
            _steps[3].SetDone();
            // The registry and shortcut steps report no progress, so the bar jumps to fixed values
            // after each: 90 here and 100 once shortcuts finish.
            SetBar(90);
            _logger?.Info("Step 4/5 registry completed.");

            // ── 步骤 4：快捷方式 ────────────────────────────────
            _logger?.Info("Step 5/5 shortcuts started.");
            _steps[4].SetRunning();
            await service.CreateShortcutsAsync();
            _steps[4].SetDone();
            SetBar(100);
            UpdateStatus("安装完成！");
            _logger?.Info("Step 5/5 shortcuts completed.");

            // This runs only after every step has succeeded; if it throws, the catch block handles
            // it like any failed step and exits with code 2.
            await service.WriteResultFileAsync();
            _logger?.LogPostInstallCheck(_cfg);
            _logger?.LogCompletion(success: true);

            // 短暂停顿后跳到完成页
            await Task.Delay(400);
            NavigationService.Navigate(new FinishPage());
        }
        catch (Exception ex)
        {
            _logger?.LogException("ProgressPage.RunInstallAsync", ex);
            _logger?.LogCompletion(success: false);

            // The log folder is created first so that writing the crash file does not fail on a
            // missing folder.
            System.IO.Directory.CreateDirectory(InstallLogger.LogDir);
            var crashFile = System.IO.Path.Combine(InstallLogger.LogDir,
                                                   "installer-crash.txt");
            System.IO.File.WriteAllText(crashFile,
                $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n" +
                $"Config.SourcePath: {_cfg.SourcePath}\n" +
                $"Config.InstallDir: {_cfg.InstallDir}\n" +
                $"Config.ResultFile: {_cfg.ResultFile}\n" +
                $"FullLog: {InstallLogger.LogPath}\n\n" +
                $"{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}");

            System.Windows.MessageBox.Show(
                $"安装失败：\n\n{ex.GetType().Name}\n{ex.Message}\n\n日志位置：\n{InstallLogger.LogPath}\n\n崩溃摘要：\n{crashFile}",
                "安装错误",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            win.SetCloseEnabled(true);
            // Exit code 2 marks a failed install, which keeps it distinct from code 1, used when
            // the user cancels.
            Environment.Exit(2);
        }
    }

    private void SetOverall(InstallProgress p, int stepStart, int stepEnd)
    {
        // Maps the step's percent into its slice using integer math: in the 50–85 copy slice, 40%
        // gives 50 + 40*35/100 = 50 + 14 = 64.
        int overall = stepStart + (p.Percent * (stepEnd - stepStart) / 100);
        // The UI update is queued on the dispatcher and not awaited, so reporting never waits for
        // the bar to repaint.
        Dispatcher.InvokeAsync(() =>
        {
            ProgressBar.Value = overall;
            if (!string.IsNullOrEmpty(p.CurrentFile))
                StatusText.Text = $"正在处理：{p.CurrentFile}";
        });
    }

    private void SetBar(int value)  => Dispatcher.InvokeAsync(() => ProgressBar.Value = value);
    private void UpdateStatus(string msg) => Dispatcher.InvokeAsync(() => StatusText.Text = msg);

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _logger?.Warn("User cancelled installation from progress page.");
        // Cancel ends the process at once with exit code 1; this handler does not roll back any
        // steps already completed.
        Environment.Exit(1);
    }
}
