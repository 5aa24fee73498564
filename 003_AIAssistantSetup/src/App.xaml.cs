/*
 * Starts the installer process: reads command-line switches into an InstallConfig, opens the
 * install log, rejects unsupported systems, then either runs the whole install without UI or shows
 * MainWindow. Config and the static Logger are set here in Application_Startup, so Logger stays
 * null if startup fails before it is built. The silent path calls the InstallService steps in a
 * fixed order and ends the process itself with Environment.Exit. Failure paths log the error, mark
 * the log as failed and exit with code 2, while an unsupported system exits with code 3.
 */
using System.Windows;
using AIAssistantSetup.Services;

namespace AIAssistantSetup;

public partial class App : Application
{
    /// <summary>
    /// Static and internal so the exception handlers can reach the log without an App instance;
    /// null until Application_Startup has parsed the config, which is why callers use the
    /// null-conditional operator.
    /// </summary>
    internal static InstallLogger? Logger { get; private set; }

    /// <summary>
    /// Starts as defaults so it is never null, then is replaced by the parsed arguments.
    /// </summary>
    public InstallConfig Config { get; private set; } = new();

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // 日志已在 ModuleInitializer 中写入，此处只负责日常业务逻辑
        StartupDiag.LogStep("[2] Application_Startup entered");

        // Hooked first so exceptions raised later, on the UI thread or on other threads outside
        // this try block, are still logged and end the process with code 2.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        try
        {
            StartupDiag.LogStep("[3] Parsing config...");
            Config = InstallConfig.Parse(e.Args);
            StartupDiag.LogStep($"[4] Config OK - InstallDir={Config.InstallDir} Source={Config.SourcePath}");

            // The version in the log header comes from --version, or "1.0.0" when that switch is
            // absent.
            Logger = new InstallLogger(Config.Version);
            Logger.LogEnvironment();
            Logger.LogConfig(Config);

            // OS 版本检查 —— 必须在显示任何 UI 之前完成
            // 静默 / 交互 两种模式都要拒绝不支持的系统
            if (!OsRequirement.IsSatisfied)
            {
                // The failure is recorded and the log closed out as failed before any window
                // exists; the message box appears only in interactive mode, and exit code 3 keeps
                // this case apart from the code 2 used for other failures.
                StartupDiag.LogStep($"[!] Unsupported OS: {OsRequirement.CurrentDescription}");
                Logger.Error($"Unsupported OS: {OsRequirement.CurrentDescription}. " +
                             $"Minimum build is {OsRequirement.MinimumBuild}. Aborting install.");
                Logger.LogCompletion(false);
                if (!Config.Silent)
                {
                    MessageBox.Show(
                        OsRequirement.FailureMessage,
                        "系统版本不支持 - SWork 安装程序",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                Environment.Exit(3);
                return;
            }

            if (Config.Silent)
            {
                StartupDiag.LogStep("[5] Running silent install...");
                Logger.Info("Silent install requested.");
                // No window will be opened, so WPF must not decide when to shut down; the process
                // keeps running until RunSilentInstallAsync calls Environment.Exit.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Started without awaiting so Startup returns and the dispatcher keeps running;
                // the task ends the process itself on success or failure.
                _ = RunSilentInstallAsync();
                return;
            }

            StartupDiag.LogStep("[5] Creating MainWindow...");
            Logger.Info("Creating installer main window.");
            var main = new MainWindow();
            main.Show();
            StartupDiag.LogStep("[6] MainWindow.Show() returned");
            Logger.Info("Installer main window shown.");
        }
        catch (Exception ex)
        {
            StartupDiag.LogStep($"[!] Application_Startup failed: {ex}");
            // Logger may still be null here when Parse or the InstallLogger constructor threw,
            // hence the null-conditional calls; the message box names the log path so the user can
            // find the details.
            Logger?.LogException("Application_Startup", ex);
            Logger?.LogCompletion(false);
            MessageBox.Show(
                $"安装器启动失败：\n\n{ex.GetType().Name}\n{ex.Message}\n\n日志位置：\n{InstallLogger.LogPath}",
                "启动错误", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(2);
        }
    }

    private void OnDispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled stops WPF's default crash handling, so the log lines and message box
        // run before the explicit exit.
        e.Handled = true;
        StartupDiag.LogStep($"[!] DispatcherUnhandledException: {e.Exception}");
        Logger?.LogException("DispatcherUnhandledException", e.Exception);
        Logger?.LogCompletion(false);
        MessageBox.Show(
            $"安装器运行异常：\n\n{e.Exception.GetType().Name}\n{e.Exception.Message}\n\n日志位置：\n{InstallLogger.LogPath}",
            "运行时错误", MessageBoxButton.OK, MessageBoxImage.Error);
        Environment.Exit(2);
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and need not be an Exception, so every use below
        // tolerates null.
        var ex = e.ExceptionObject as Exception;
        StartupDiag.LogStep($"[!] DomainUnhandledException: {ex}");
        if (ex is not null) Logger?.LogException("DomainUnhandledException", ex);
        Logger?.LogCompletion(false);
        MessageBox.Show(
            $"安装器致命错误：\n\n{ex?.GetType().Name}\n{ex?.Message}\n\n日志位置：\n{InstallLogger.LogPath}",
            "致命错误", MessageBoxButton.OK, MessageBoxImage.Error);
        Environment.Exit(2);
    }

    private async Task RunSilentInstallAsync()
    {
        // A second plain-text trace kept beside the install log; each line is stamped to the
        // second.
        var logPath = System.IO.Path.Combine(InstallLogger.LogDir, "silent-installer.log");
        void Trace(string message) =>
            System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");

        // The directory must exist before the first Trace call appends to the file.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath)!);
        try
        {
            Trace($"started source={Config.SourcePath} installDir={Config.InstallDir} version={Config.Version}");
            Logger?.Info("Silent install started.");
            var svc = new InstallService(Config, Logger);
            // Progress<T> is created on the UI thread here, so its callback is posted back to that
            // thread; each report goes to both the trace file and the main log.
            var progress = new Progress<InstallProgress>(p =>
            {
                Trace($"progress percent={p.Percent} file={p.CurrentFile}");
                Logger?.Info($"silent progress percent={p.Percent} file={p.CurrentFile}");
            });
            // The steps run strictly in this order, each awaited before the next; if any throws,
            // the later steps are skipped and control goes to the catch.
            await svc.PrepareAsync(progress, CancellationToken.None);
            await svc.CopyFilesAsync(progress, CancellationToken.None);
            await svc.WriteRegistryAsync();
            await svc.CreateShortcutsAsync();
            await svc.WriteResultFileAsync();
            // 安装完整性转储 + 安装成功日志
            Logger?.LogPostInstallCheck(Config);
            Logger?.LogCompletion(true);
            Trace("completed");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Trace($"failed {ex.GetType().Name}: {ex.Message}");
            Trace(ex.StackTrace ?? "");
            Logger?.LogException("RunSilentInstallAsync", ex);
            Logger?.LogCompletion(false);
            Environment.Exit(2);
        }
    }
}

/// <summary>
/// Holds every setting the installer reads; Parse sets only the first eight properties, so the
/// shortcut, autostart and license-text values keep these defaults unless other code changes them.
/// </summary>
public class InstallConfig
{
    public string SourcePath { get; set; } = "";
    public string InstallDir { get; set; } = @"C:\Program Files\SWork";
    public string Version { get; set; } = "1.0.0";
    public string ResultFile { get; set; } = "";
    public string NsisLogFile { get; set; } = "";
    public bool ShowLicense { get; set; } = false;
    public bool ShowOptions { get; set; } = false;
    public bool Silent { get; set; } = false;
    public bool CreateDesktopShortcut { get; set; } = true;
    public bool CreateStartMenuShortcut { get; set; } = true;
    public bool AutoStart { get; set; } = false;
    public string LicenseText { get; set; } = "";

    /// <summary>
    /// Walks the arguments once, matching switch names case-insensitively; a value switch consumes
    /// the next argument by advancing i, unknown arguments are ignored, and a repeated switch
    /// overwrites the earlier value. For example, ["--SOURCE", "pkg", "--silent"] gives SourcePath
    /// "pkg" and Silent true.
    /// </summary>
    public static InstallConfig Parse(string[] args)
    {
        var c = new InstallConfig();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                // The bounds check means a value switch given as the last argument is skipped and
                // the default is kept.
                case "--source": if (i + 1 < args.Length) c.SourcePath = args[++i]; break;
                case "--default-dir": if (i + 1 < args.Length) c.InstallDir = args[++i]; break;
                case "--version": if (i + 1 < args.Length) c.Version = args[++i]; break;
                case "--result-file": if (i + 1 < args.Length) c.ResultFile = args[++i]; break;
                case "--nsis-log-file": if (i + 1 < args.Length) c.NsisLogFile = args[++i]; break;
                case "--show-license": c.ShowLicense = true; break;
                case "--show-options": c.ShowOptions = true; break;
                case "--silent": c.Silent = true; break;
            }
        }
        return c;
    }
}
