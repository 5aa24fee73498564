/*
 * Writes a plain-text install log to a per-run file under the user's application data folder. The
 * static LogDir and LogPath are fixed once per process and are also used by StartupDiag and App,
 * which write to the same path. An instance writes a header on construction, after which App calls
 * the environment and config sections, timestamped Info/Warn/Error lines, exception dumps, a
 * post-install snapshot after a silent install, and finally LogCompletion. All output goes through
 * Raw, which serializes writes with a lock onto one auto-flushing writer.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace AIAssistantSetup;

/// <summary>
/// 安装日志 —— 落盘到 %AppData%\AIAssistantClient\diagnostics\install-yyyy-MM-dd-HH-mm-ss.log
/// </summary>
public sealed class InstallLogger : IDisposable
{
    internal static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AIAssistantClient", "diagnostics");

    /// <summary>
    /// Evaluated once at type initialization with second resolution, so every writer in this
    /// process targets the same file name.
    /// </summary>
    internal static readonly string LogPath = Path.Combine(
        LogDir, $"install-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.log");

    private readonly StreamWriter _writer;
    private readonly object _lock = new();
    /// <summary>
    /// Start point for the elapsed time in LogCompletion; it is taken when the logger is built, not
    /// at process start.
    /// </summary>
    private readonly DateTime _startTime = DateTime.Now;

    public InstallLogger(string version)
    {
        Directory.CreateDirectory(LogDir);
        // Append mode keeps the lines StartupDiag already wrote to this path; AutoFlush puts each
        // line on disk at once, so nothing buffered is lost when the process ends through
        // Environment.Exit.
        _writer = new StreamWriter(LogPath, append: true, Encoding.UTF8) { AutoFlush = true };
        WriteHeader(version);
    }

    // ── 初始化头部 ──────────────────────────────────────────────

    private void WriteHeader(string version)
    {
        var line = new string('=', 72);
        Raw(line);
        Raw($"SWork installer log  |  {_startTime:yyyy-MM-dd HH:mm:ss.fff}");
        Raw($"Version: {version}  |  PID: {Environment.ProcessId}  |  AIAssistantInstaller.exe");
        Raw(line);
        Raw("");
    }

    // ── 环境信息 ─────────────────────────────────────────────────

    public void LogEnvironment()
    {
        Section("Environment");
        Raw($"  OS                  : {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
        Raw($"  Process architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        Raw($"  .NET runtime        : {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        Raw($"  User                : {Environment.UserDomainName}\\{Environment.UserName}  Admin={IsAdmin()}");
        Raw($"  Culture             : {System.Globalization.CultureInfo.CurrentCulture.Name}  UI={System.Globalization.CultureInfo.CurrentUICulture.Name}");
        Raw($"  AppData             : {Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}");
        Raw($"  LocalAppData        : {Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}");
        Raw($"  Temp                : {Path.GetTempPath()}");
        Raw($"  Desktop             : {Environment.GetFolderPath(Environment.SpecialFolder.Desktop)}");
        Raw($"  WorkDir             : {Environment.CurrentDirectory}");
        Raw($"  CommandLine         : {Environment.CommandLine}");
        Raw($"  WebView2            : {GetWebView2Version() ?? "not found"}");
        Raw("");
    }

    // ── 安装参数 ─────────────────────────────────────────────────

    public void LogConfig(InstallConfig cfg)
    {
        Section("Install config");
        Raw($"  SourcePath           : {cfg.SourcePath}");
        Raw($"  InstallDir           : {cfg.InstallDir}");
        Raw($"  Version              : {cfg.Version}");
        Raw($"  Silent               : {cfg.Silent}");
        Raw($"  ShowLicense          : {cfg.ShowLicense}");
        Raw($"  ShowOptions          : {cfg.ShowOptions}");
        Raw($"  DesktopShortcut      : {cfg.CreateDesktopShortcut}");
        Raw($"  StartMenuShortcut    : {cfg.CreateStartMenuShortcut}");
        Raw($"  AutoStart            : {cfg.AutoStart}");
        Raw($"  ResultFile           : {cfg.ResultFile}");
        Raw($"  NsisLogFile          : {cfg.NsisLogFile}");
        Raw("");
    }

    // ── 安装完成后的完整性快照 ──────────────────────────────────

    public void LogPostInstallCheck(InstallConfig cfg)
    {
        Section("Post-install checks");

        // 主程序是否存在
        var mainExe = Path.Combine(cfg.InstallDir, "AIAssistantClient.exe");
        // FileInfo is read only when the file exists, so a missing exe is reported instead of
        // throwing.
        Raw($"  Main exe             : {(File.Exists(mainExe) ? $"{mainExe}  ({FormatBytes(new FileInfo(mainExe).Length)})" : $"{mainExe}  missing")}");

        // 桌面快捷方式
        var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SWork.lnk");
        Raw($"  Desktop shortcut     : {(File.Exists(desktopLnk) ? "exists" : "missing")}");

        // 注册表卸载项
        try
        {
            // OpenSubKey returns null for an absent key; the catch covers access failures so the
            // result is logged rather than aborting the snapshot.
            using var key = Registry.LocalMachine.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AIAssistantClient");
            Raw($"  Uninstall registry   : {(key is not null ? "exists" : "missing")}");
        }
        catch (Exception regEx)
        {
            Raw($"  Uninstall registry   : read failed ({regEx.Message})");
        }

        // WebView2
        Raw($"  WebView2             : {GetWebView2Version() ?? "not found"}");
        Raw("");
    }

    // ── 公开 API ──────────────────────────────────────────────────

    public void Section(string title) => Raw($"=== {title} ===");

    public void Info(string msg) => Raw($"[{Ts}] [INFO]  {msg}");
    public void Warn(string msg) => Raw($"[{Ts}] [WARN]  {msg}");
    public void Error(string msg) => Raw($"[{Ts}] [ERROR] {msg}");
    public void Blank() => Raw("");

    /// <summary>
    /// Writes the type and message as one ERROR line, then each stack frame indented; TrimEnd
    /// strips the carriage return left by splitting on '\n'. Inner exceptions recurse with " -&gt;
    /// inner" appended, so a doubly nested cause is logged under "context -&gt; inner -&gt; inner".
    /// </summary>
    public void LogException(string context, Exception ex)
    {
        Error($"{context}: {ex.GetType().Name}: {ex.Message}");
        if (ex.StackTrace is not null)
            foreach (var l in ex.StackTrace.Split('\n'))
                Raw($"         {l.TrimEnd()}");
        if (ex.InnerException is not null)
            LogException(context + " -> inner", ex.InnerException);
    }

    public void LogCompletion(bool success)
    {
        // Elapsed time is measured from the logger's construction; for example 3.5 seconds prints
        // as "3.50s" with F2.
        var elapsed = DateTime.Now - _startTime;
        var sep = new string('=', 72);
        Raw("");
        Raw(sep);
        Raw(success
            ? $"Install completed  |  elapsed: {elapsed.TotalSeconds:F2}s"
            : $"Install failed     |  elapsed: {elapsed.TotalSeconds:F2}s");
        Raw(sep);
    }

    // ── WebView2 版本检测 ────────────────────────────────────────

    internal static string? GetWebView2Version()
    {
        // 系统级（64-bit 优先）
        string[] subKeys = new[]
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        };
        foreach (var sub in subKeys)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(sub);
                var v = key?.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return v;
            }
            catch { }
        }
        // 用户级
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
            var v = key?.GetValue("pv") as string;
            if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return v;
        }
        catch { }
        return null;
    }

    // ── Helpers ──────────────────────────────────────────────────

    private static string Ts => DateTime.Now.ToString("HH:mm:ss.fff");

    /// <summary>
    /// Single path for every line this class writes; the lock keeps lines from concurrent callers
    /// from interleaving.
    /// </summary>
    private void Raw(string line)
    {
        lock (_lock) _writer.WriteLine(line);
    }

    public void Dispose()
    {
        // Takes the same lock so no write can run against a disposed writer.
        lock (_lock) { _writer.Flush(); _writer.Dispose(); }
    }

    /// <summary>
    /// Picks the largest unit the size reaches, with one decimal for GB and MB and none for KB:
    /// 1,572,864 bytes gives "1.5 MB", 5,120 gives "5 KB", and 512 gives "512 B".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1_024L) return $"{bytes / 1_024.0:F0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Any failure to query the current identity is treated as not an administrator.
    /// </summary>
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
