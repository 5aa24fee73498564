/*
 * Gathers a one-shot JSON description of the running client and writes it to disk: diagnostic IDs,
 * sign-in state, OS and runtime details, memory, disk, WebView2, a Python install probe and a list
 * of known app files. CaptureAsync drives the flow. BuildSnapshotAsync fills a HealthSnapshot from
 * the injected config, app state and diagnostic context plus static probes, and the result is
 * serialized once and written to a fixed latest-snapshot.json and to a time-stamped copy under
 * snapshots. The WMI, drive, WebView2 and reflection probes each catch their own exceptions and
 * fall back to null, empty or "0.0.0", so one failing probe does not stop the snapshot. The user
 * union ID and device ID are reduced to presence flags, and the machine name to a truncated hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;
using Microsoft.Web.WebView2.Core;
using DriveInfoService = System.IO.DriveInfo;

namespace AIAssistantClient.Services;

/// <summary>
/// 当前运行态的结构化快照。
/// </summary>
public sealed class HealthSnapshotService
{
    private readonly ConfigManager _config;
    private readonly AppState _appState;
    private readonly DiagnosticContextService _diagnostics;
    /// <summary>
    /// Roaming app data\AIAssistantClient\diagnostics. The constructor creates it so later writes
    /// into it do not fail on a missing folder.
    /// </summary>
    private readonly string _diagnosticsDir;

    public HealthSnapshotService(
        ConfigManager config,
        AppState appState,
        DiagnosticContextService diagnostics)
    {
        _config = config;
        _appState = appState;
        _diagnostics = diagnostics;
        _diagnosticsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient", "diagnostics");
        Directory.CreateDirectory(_diagnosticsDir);
    }

    /// <summary>
    /// Overwritten on every capture, while CaptureAsync also writes a time-stamped copy beside it.
    /// </summary>
    public string LatestSnapshotPath => Path.Combine(_diagnosticsDir, "latest-snapshot.json");

    /// <summary>
    /// The snapshot is built before either file is written. Its Files list therefore shows
    /// latest-snapshot.json as left by the previous capture, or as missing on the first one.
    /// </summary>
    public async Task<HealthSnapshotResult> CaptureAsync(
        string reason,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await BuildSnapshotAsync(reason, cancellationToken);
        // Created on each capture, so the archive folder reappears if it was removed while the app
        // runs.
        Directory.CreateDirectory(Path.Combine(_diagnosticsDir, "snapshots"));

        // Local time to the second, so 14:05:09 gives a name ending in _140509.json. CapturedAt
        // inside the JSON is UTC Unix seconds instead.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss");
        var historicalPath = Path.Combine(_diagnosticsDir, "snapshots", $"snapshot_{timestamp}.json");
        // Serialized once, so the latest and archived files hold identical text.
        var json = JsonSerializer.Serialize(
            snapshot,
            new JsonSerializerOptions { WriteIndented = true });

        await File.WriteAllTextAsync(LatestSnapshotPath, json, Encoding.UTF8, cancellationToken);
        await File.WriteAllTextAsync(historicalPath, json, Encoding.UTF8, cancellationToken);

        AppLogger.Info("Diagnostics", "健康快照已生成", new Dictionary<string, string>
        {
            ["reason"] = reason,
            ["snapshot_path"] = LatestSnapshotPath
        });

        return new HealthSnapshotResult(snapshot, LatestSnapshotPath, historicalPath);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Cancellation is checked only on entry, so
    /// the probes after it cannot be interrupted.
    /// </summary>
    private Task<HealthSnapshot> BuildSnapshotAsync(string reason, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient");
        // Null when the path has no root or DriveInfo throws, which leaves both disk fields null.
        // Otherwise bytes are divided by 1024*1024, so 5,368,709,120 free bytes become 5120 MB.
        var drive = TryGetDriveInfo(appDataDir);
        // Both values are null if the WMI query throws or returns no row.
        var (totalMb, freeMb) = TryGetMemoryInfo();

        // UserUnionIdPresent and DeviceIdPresent record only whether a value is set, and
        // MachineNameHash holds a hash prefix, so the raw values of these three are not written.
        var snapshot = new HealthSnapshot
        {
            Reason = reason,
            CapturedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            InstallId = _diagnostics.InstallId,
            AppSessionId = _diagnostics.AppSessionId,
            LaunchId = _diagnostics.LaunchId,
            StartupStage = _diagnostics.StartupStage,
            AppVersion = GetAppVersion(),
            AppBaseDirectory = AppContext.BaseDirectory,
            AppDataDirectory = appDataDir,
            IsAuthenticated = _appState.IsAuthenticated,
            TenantCode = _config.TenantCode ?? "",
            UserUnionIdPresent = !string.IsNullOrEmpty(_appState.UserUnionId),
            DeviceIdPresent = !string.IsNullOrEmpty(_config.DeviceId),
            OsVersion = Environment.OSVersion.VersionString,
            WindowsBuild = Environment.OSVersion.Version.Build.ToString(),
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            FrameworkDescription = RuntimeInformation.FrameworkDescription,
            MachineNameHash = HashForDisplay(Environment.MachineName),
            IsRemoteSession = System.Windows.SystemParameters.IsRemoteSession,
            ProcessorCount = Environment.ProcessorCount,
            TotalMemoryMb = totalMb,
            FreeMemoryMb = freeMb,
            AppDataFreeSpaceMb = drive != null ? drive.AvailableFreeSpace / (1024L * 1024L) : null,
            AppDataTotalSpaceMb = drive != null ? drive.TotalSize / (1024L * 1024L) : null,
            WebView2Version = TryGetWebView2Version(),
            GoAgent = new GoAgentSnapshot(),
            Python = BuildPythonInfo(),
            Files = BuildImportantFiles(appDataDir)
        };

        return Task.FromResult(snapshot);
    }

    /// <summary>
    /// Checks known locations in a fixed priority order and reports the first python.exe that
    /// exists. CandidateCount counts every path tried, existing or not: three conda-style paths
    /// plus one per Python3* folder.
    /// </summary>
    private PythonSnapshot BuildPythonInfo()
    {
        var candidates = new List<string>();
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        candidates.Add(Path.Combine(userProfile, "anaconda3", "python.exe"));
        candidates.Add(Path.Combine(userProfile, "miniforge3", "python.exe"));
        candidates.Add(Path.Combine(userProfile, "miniconda3", "python.exe"));

        var pythonDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Python");
        if (Directory.Exists(pythonDir))
        {
            // Folder names are sorted descending as text, not by version number, so Python39 is
            // checked before Python312, and Python311 before Python310.
            candidates.AddRange(
                Directory.GetDirectories(pythonDir, "Python3*")
                    .OrderByDescending(dir => dir)
                    .Select(dir => Path.Combine(dir, "python.exe")));
        }

        // File.Exists runs lazily in list order and stops at the first hit. When nothing matches,
        // DetectedPath is empty and Exists is false.
        var firstMatch = candidates.FirstOrDefault(File.Exists);
        return new PythonSnapshot
        {
            DetectedPath = firstMatch ?? "",
            Exists = firstMatch != null,
            CandidateCount = candidates.Count
        };
    }

    /// <summary>
    /// Builds the file inventory from eight fixed paths plus up to three app_*.log files, giving
    /// one entry per distinct path with its existence, size and UTC modification time. Fixed paths
    /// are listed even when absent, so the snapshot shows what is missing.
    /// </summary>
    private List<DiagnosticFileEntry> BuildImportantFiles(string appDataDir)
    {
        var files = new List<string>
        {
            Path.Combine(appDataDir, "app.log"),
            Path.Combine(appDataDir, "crash.log"),
            Path.Combine(appDataDir, "config.json"),
            Path.Combine(appDataDir, "logs", "go-agent.log"),
            Path.Combine(appDataDir, "diagnostics", "startup-state.json"),
            Path.Combine(appDataDir, "diagnostics", "latest-snapshot.json"),
            Path.Combine(appDataDir, "diagnostics", "recent-incidents.json"),
            Path.Combine(appDataDir, "diagnostics", "update-state.json")
        };

        // 最近 3 个按月日志文件: app_yyyyMM.log
        var monthlyLogs = Directory.Exists(appDataDir)
            ? Directory.GetFiles(appDataDir, "app_*.log")
                .OrderByDescending(File.GetLastWriteTime)
                .Take(3)
            : Enumerable.Empty<string>();
        // The monthly logs are the newest three by last write time. If the folder is missing,
        // nothing is added, so GetFiles is never called on an absent folder.
        files.AddRange(monthlyLogs);

        // Paths that differ only in case collapse to their first occurrence, matching Windows path
        // rules.
        return files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                // SizeBytes and ModifiedAt stay null for missing files. ModifiedAt is written in
                // round-trip "O" format in UTC.
                var exists = File.Exists(path);
                return new DiagnosticFileEntry
                {
                    Path = path,
                    Exists = exists,
            SizeBytes = exists ? new FileInfo(path).Length : null,
                    ModifiedAt = exists ? File.GetLastWriteTimeUtc(path).ToString("O") : null
                };
            })
            .ToList();
    }

    /// <summary>
    /// Win32_OperatingSystem reports kilobytes, and dividing by 1024 truncates to whole MB, so
    /// 16,777,216 KB gives 16384 MB. Only the first returned row is used, and any exception yields
    /// (null, null).
    /// </summary>
    private static (ulong? TotalMb, ulong? FreeMb) TryGetMemoryInfo()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (var item in searcher.Get().OfType<ManagementObject>())
            {
                var totalKb = Convert.ToUInt64(item["TotalVisibleMemorySize"]);
                var freeKb = Convert.ToUInt64(item["FreePhysicalMemory"]);
                return (totalKb / 1024UL, freeKb / 1024UL);
            }
        }
        catch
        {
        }

        return (null, null);
    }

    /// <summary>
    /// Returns null instead of throwing, so a bad path blanks only the disk fields.
    /// </summary>
    private static DriveInfoService? TryGetDriveInfo(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            return string.IsNullOrEmpty(root) ? null : new DriveInfoService(root);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an empty string when the WebView2 version lookup throws, so the snapshot is still
    /// produced.
    /// </summary>
    private static string TryGetWebView2Version()
    {
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch
        {
            return "";
        }
    }

    private static string ComputeSha256(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Keeps the first 16 uppercase hex characters (8 bytes) of the SHA-256 of the UTF-8 name. The
    /// same machine therefore gives the same value across snapshots, while the name itself is not
    /// stored.
    /// </summary>
    private static string HashForDisplay(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes)[..16];
    }

    private static string GetAppVersion()
    {
        try
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }
}

/// <summary>
/// Pairs the captured data with the two paths CaptureAsync wrote, so callers can use the fresh file
/// without rebuilding it.
/// </summary>
public sealed class HealthSnapshotResult
{
    public HealthSnapshotResult(HealthSnapshot snapshot, string latestPath, string archivedPath)
    {
        Snapshot = snapshot;
        LatestPath = latestPath;
        ArchivedPath = archivedPath;
    }

    public HealthSnapshot Snapshot { get; }
    public string LatestPath { get; }
    public string ArchivedPath { get; }
}

/// <summary>
/// Serialized with default System.Text.Json options, so keys keep these PascalCase names and null
/// values are written as null.
/// </summary>
public sealed class HealthSnapshot
{
    public string Reason { get; set; } = "";
    /// <summary>
    /// UTC Unix seconds at build time.
    /// </summary>
    public long CapturedAt { get; set; }
    public string InstallId { get; set; } = "";
    public string AppSessionId { get; set; } = "";
    public string LaunchId { get; set; } = "";
    public string StartupStage { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppBaseDirectory { get; set; } = "";
    public string AppDataDirectory { get; set; } = "";
    public bool IsAuthenticated { get; set; }

    // ---- 匿名化字段 ----
    public string TenantCode { get; set; } = "";
    public bool UserUnionIdPresent { get; set; }
    public bool DeviceIdPresent { get; set; }

    // ---- 系统环境 ----
    public string OsVersion { get; set; } = "";
    public string WindowsBuild { get; set; } = "";
    public string OsArchitecture { get; set; } = "";
    public string ProcessArchitecture { get; set; } = "";
    public string FrameworkDescription { get; set; } = "";
    public string MachineNameHash { get; set; } = "";
    public bool IsRemoteSession { get; set; }
    public string WebView2Version { get; set; } = "";
    public int ProcessorCount { get; set; }
    public ulong? TotalMemoryMb { get; set; }
    public ulong? FreeMemoryMb { get; set; }
    public long? AppDataFreeSpaceMb { get; set; }
    public long? AppDataTotalSpaceMb { get; set; }

    // ---- 运行时状态探针 ----
    public GoAgentSnapshot GoAgent { get; set; } = new();
    public PythonSnapshot Python { get; set; } = new();
    public List<DiagnosticFileEntry> Files { get; set; } = new();
}

public sealed class GoAgentSnapshot
{
    public bool IsRunning { get; set; }
    public int Port { get; set; }
    public bool BinaryExists { get; set; }
    public long? BinarySizeBytes { get; set; }
    public string? BinaryModifiedAt { get; set; }
    public string? BinarySha256 { get; set; }
    public string? RecentErrorTail { get; set; }
    public string BinaryPath { get; set; } = "";
}

public sealed class PythonSnapshot
{
    public bool Exists { get; set; }
    public string DetectedPath { get; set; } = "";
    public int CandidateCount { get; set; }
}

/// <summary>
/// Null size and time mark a file that did not exist when the snapshot was built.
/// </summary>
public sealed class DiagnosticFileEntry
{
    public string Path { get; set; } = "";
    public bool Exists { get; set; }
    public long? SizeBytes { get; set; }
    public string? ModifiedAt { get; set; }
}
