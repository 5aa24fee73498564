/*
 * Records startup milestones to disk from the moment the assembly loads, before App exists, so a
 * failed start still leaves a trace. Init runs as a module initializer and writes a process
 * summary to both the install log path and a separate wpf-startup-diag.txt, then LogStep appends
 * the numbered steps App emits during startup. Every write swallows its own errors so diagnostics
 * never stop the installer.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace AIAssistantSetup;

/// <summary>
/// 在 App 构造之前写诊断日志 —— 排查启动失败根因
/// 落盘到安装日志以及 AppData\AIAssistantClient\diagnostics\wpf-startup-diag.txt
/// </summary>
internal static class StartupDiag
{
    private static readonly string DesktopLogPath = Path.Combine(
        InstallLogger.LogDir, "wpf-startup-diag.txt");

    [ModuleInitializer]
    internal static void Init()
    {
        try
        {
            Directory.CreateDirectory(InstallLogger.LogDir);
            var content = $"[1] ModuleInitializer ran: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n"
                        + $"    PID={Environment.ProcessId}\n"
                        + $"    Args={string.Join(" ", Environment.GetCommandLineArgs())}\n"
                        + $"    WorkDir={Environment.CurrentDirectory}\n"
                        + $"    User={Environment.UserName}  IsAdmin={IsAdmin()}\n\n";
            File.AppendAllText(InstallLogger.LogPath, content);
            // WriteAllText replaces this file on each run, so it holds only the current process;
            // later LogStep calls append to it.
            File.WriteAllText(DesktopLogPath, content);

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                LogStep($"[!] AppDomain.UnhandledException: {ex?.GetType().Name}\n{ex?.Message}\n{ex?.StackTrace}");
            };
        }
        catch { }
    }

    internal static void LogStep(string msg)
    {
        try
        {
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n";
            File.AppendAllText(InstallLogger.LogPath, line);
            File.AppendAllText(DesktopLogPath, line);
        }
        catch { }
    }

    private static bool IsAdmin()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
