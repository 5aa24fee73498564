using System.Diagnostics;
using System.IO;

namespace AIAssistantSetup.Services;

/// <summary>
/// 检测 WebView2 运行环境；缺失时运行安装程序旁附带的 WebView2 引导程序/离线安装包。
/// </summary>
public class WebView2Installer
{
    private readonly InstallLogger? _logger;

    public WebView2Installer(InstallLogger? logger)
    {
        _logger = logger;
    }

    public async Task EnsureInstalledAsync(IProgress<InstallProgress> progress, CancellationToken ct = default)
    {
        _logger?.Section("WebView2 runtime");
        progress.Report(new InstallProgress(0, "检测 WebView2 运行环境..."));
        var version = InstallLogger.GetWebView2Version();
        if (version is not null)
        {
            _logger?.Info($"WebView2 runtime found: {version}");
            progress.Report(new InstallProgress(100, ""));
            return;
        }

        // Evergreen bootstrapper (MicrosoftEdgeWebview2Setup.exe) or standalone installer
        // (MicrosoftEdgeWebView2RuntimeInstallerX64.exe …) shipped beside AIAssistantInstaller.exe.
        var setup = Directory.GetFiles(AppContext.BaseDirectory, "MicrosoftEdgeWebView2*.exe").FirstOrDefault();
        if (setup is null)
        {
            _logger?.Warn($"WebView2 runtime not found and no WebView2 installer beside {AppContext.BaseDirectory}; skipped.");
            progress.Report(new InstallProgress(100, ""));
            return;
        }

        _logger?.Info($"Running WebView2 installer: {setup} /silent /install");
        progress.Report(new InstallProgress(10, Path.GetFileName(setup)));
        using var proc = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false })
            ?? throw new InvalidOperationException($"Cannot start {setup}");
        await proc.WaitForExitAsync(ct);

        version = InstallLogger.GetWebView2Version();
        _logger?.Info($"WebView2 installer exit code={proc.ExitCode} version={version ?? "not found"}");
        if (version is null)
            throw new InvalidOperationException($"WebView2 运行环境安装失败（退出码 {proc.ExitCode}）。");
        progress.Report(new InstallProgress(100, ""));
    }
}
