/*
 * Exports a zip for support. It first captures a fresh health snapshot, then assembles files in a
 * private temp folder and zips that folder's contents. The bundle holds a manifest of diagnostic
 * IDs and a config summary that replaces identity fields with presence flags. It also holds copies
 * of the snapshot, startup, incident and update state files, app.log and crash.log, and the last
 * 30 minutes of this month's app log. Missing source files are skipped rather than failing the
 * export, and IncludedFiles names only what was actually written. The temp folder is removed
 * whether the export succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;
using static System.Text.Encoding;

namespace AIAssistantClient.Services;

/// <summary>
/// 稳定性诊断包：manifest + 最近健康快照 + 启动状态 + 关键日志切片 + 脱敏配置。
/// 导出前先调用 HealthSnapshotService.CaptureAsync("export_bundle")。
/// </summary>
public sealed class SupportBundleService
{
    private readonly ConfigManager _config;
    private readonly AppState _appState;
    private readonly HealthSnapshotService _snapshotService;
    private readonly DiagnosticContextService _diagnostics;
    /// <summary>
    /// Same roaming AIAssistantClient folder that the snapshot and incident services write under,
    /// so the paths below resolve to their files.
    /// </summary>
    private readonly string _appDataDir;

    public SupportBundleService(ConfigManager config, AppState appState,
        HealthSnapshotService snapshotService, DiagnosticContextService diagnostics)
    {
        _config = config;
        _appState = appState;
        _snapshotService = snapshotService;
        _diagnostics = diagnostics;
        _appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient");
    }

    /// <summary>
    /// The snapshot is captured before anything is copied, so the bundled latest-snapshot.json
    /// reflects this export. The cancellation token reaches the capture and the file writes but not
    /// the final zipping step.
    /// </summary>
    public async Task<SupportBundleResult> ExportAsync(string destinationZipPath, CancellationToken cancellationToken = default)
    {
        var snapshot = await _snapshotService.CaptureAsync("export_bundle", cancellationToken);
        // The N-format GUID gives each export its own folder, so concurrent exports do not mix
        // files.
        var tempDir = Path.Combine(Path.GetTempPath(), $"syneren_diag_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);

        try
        {
            // Collects bare file names in the order they are written. The list is returned to the
            // caller and its count is logged.
            var includedFiles = new List<string>();

            await WriteManifestAsync(tempDir, snapshot, includedFiles, cancellationToken);
            await WriteSanitizedConfigAsync(tempDir, includedFiles, cancellationToken);

            // Stability / 关键文件
            await CopyIfExistsAsync(snapshot.LatestPath,
                Path.Combine(tempDir, "latest-snapshot.json"), includedFiles, cancellationToken);
            await CopyIfExistsAsync(Path.Combine(_appDataDir, "diagnostics", "startup-state.json"),
                Path.Combine(tempDir, "startup-state.json"), includedFiles, cancellationToken);
            await CopyIfExistsAsync(Path.Combine(_appDataDir, "diagnostics", "recent-incidents.json"),
                Path.Combine(tempDir, "recent-incidents.json"), includedFiles, cancellationToken);
            await CopyIfExistsAsync(Path.Combine(_appDataDir, "diagnostics", "update-state.json"),
                Path.Combine(tempDir, "update-state.json"), includedFiles, cancellationToken);

            // 日志（当月日志只保留末尾 30 分钟）
            await CopyIfExistsAsync(Path.Combine(_appDataDir, "app.log"),
                Path.Combine(tempDir, "app.log"), includedFiles, cancellationToken);
            await CopyIfExistsAsync(Path.Combine(_appDataDir, "crash.log"),
                Path.Combine(tempDir, "crash.log"), includedFiles, cancellationToken);
            // Only log lines stamped within the last 30 minutes of local time, plus their
            // continuation lines, go into the bundle.
            var tailWindow = TimeSpan.FromMinutes(30);
            // The month comes from local time. No app_*.log file other than the current month's is
            // bundled.
            var currentMonthLog = Path.Combine(_appDataDir, $"app_{DateTime.Now:yyyyMM}.log");
            await CopyTailByTimeAsync(currentMonthLog,
                Path.Combine(tempDir, Path.GetFileName(currentMonthLog)), includedFiles, tailWindow, cancellationToken);

            // ZipFile.CreateFromDirectory throws if the destination already exists, so an old file
            // there is deleted first.
            if (File.Exists(destinationZipPath))
                File.Delete(destinationZipPath);
            // With includeBaseDirectory false, the files sit at the zip root instead of under the
            // temp folder's name.
            ZipFile.CreateFromDirectory(tempDir, destinationZipPath, CompressionLevel.Fastest, includeBaseDirectory: false);

            AppLogger.Info("Diagnostics", "诊断包已导出", new Dictionary<string, string>
            {
                ["bundle_path"] = destinationZipPath,
                ["file_count"] = includedFiles.Count.ToString()
            });
            return new SupportBundleResult(destinationZipPath, includedFiles);
        }
        finally
        {
            // Cleanup failures are ignored so they cannot replace the export's own result or
            // exception.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// The anonymous type is serialized with default options, so the JSON keys match these
    /// camelCase member names exactly. The version comes from the snapshot just captured rather
    /// than from a new reflection call.
    /// </summary>
    private async Task WriteManifestAsync(string tempDir, HealthSnapshotResult snapshot,
        List<string> includedFiles, CancellationToken cancellationToken)
    {
        var manifest = new
        {
            generatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            installId = _diagnostics.InstallId,
            appSessionId = _diagnostics.AppSessionId,
            launchId = _diagnostics.LaunchId,
            startupStage = _diagnostics.StartupStage,
            version = snapshot.Snapshot.AppVersion,
            isAuthenticated = _appState.IsAuthenticated,
            tenantCode = _config.TenantCode ?? ""
        };
        var target = Path.Combine(tempDir, "manifest.json");
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(target, json, UTF8, cancellationToken);
        includedFiles.Add(Path.GetFileName(target));
    }

    /// <summary>
    /// Identity fields become has* booleans, so their values stay out of the bundle. Tenant code,
    /// tenant name, the sidebar flag and the gateway URL are copied verbatim, with null strings
    /// written as empty.
    /// </summary>
    private async Task WriteSanitizedConfigAsync(string tempDir, List<string> includedFiles, CancellationToken cancellationToken)
    {
        var content = new
        {
            hasDeviceId = !string.IsNullOrEmpty(_config.DeviceId),
            hasUserName = !string.IsNullOrEmpty(_config.UserName),
            hasUserUnionId = !string.IsNullOrEmpty(_config.UserUnionId),
            hasUserAvatar = !string.IsNullOrEmpty(_config.UserAvatarUrl),
            hasBfpToken = !string.IsNullOrEmpty(_config.BfpToken),
            tenantCode = _config.TenantCode ?? "",
            tenantName = _config.TenantName ?? "",
            sidebarVisible = _config.SidebarVisible,
            chatGatewayUrl = _config.ChatGatewayUrl ?? ""
        };
        var target = Path.Combine(tempDir, "sanitized-config.json");
        var json = JsonSerializer.Serialize(content, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(target, json, UTF8, cancellationToken);
        includedFiles.Add(Path.GetFileName(target));
    }

    /// <summary>
    /// FileShare.ReadWrite lets the copy open a file that another handle still holds open for
    /// writing. File.Create overwrites any target of the same name. The name is recorded only after
    /// the copy completes.
    /// </summary>
    private static async Task CopyIfExistsAsync(string sourcePath, string targetPath, List<string> includedFiles, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath))
            return;

        await using var source = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        await using var target = File.Create(targetPath);
        await source.CopyToAsync(target, cancellationToken);
        includedFiles.Add(Path.GetFileName(targetPath));
    }

    /// <summary>
    /// Filters line by line. A timestamped line is kept when it is at or after the cutoff, and a
    /// line without a timestamp follows the last decision, so multi-line entries stay whole. Lines
    /// before the first timestamp are dropped because lastLineKept starts false. With a cutoff of
    /// 10:00:00, a line stamped 09:59:59 and the untimestamped line after it are dropped, while a
    /// line stamped 10:00:00 and its follow-ups are kept.
    /// </summary>
    private static async Task CopyTailByTimeAsync(string sourcePath, string targetPath,
        List<string> includedFiles, TimeSpan window, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath))
            return;

        // Parsed timestamps carry no time zone and are compared with local now, so the window is
        // correct only when the log writes local times.
        var cutoff = DateTime.Now - window;
        var lines = new List<string>();
        bool lastLineKept = false;

        await using var source = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(source, UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            var ts = TryParseLogTimestamp(line);
            if (ts.HasValue)
            {
                lastLineKept = ts.Value >= cutoff;
            }

            if (lastLineKept)
                lines.Add(line);
        }

        // When no line falls in the window, no file is written and nothing is listed.
        if (lines.Count == 0)
            return;

        await File.WriteAllLinesAsync(targetPath, lines, UTF8, cancellationToken);
        includedFiles.Add(Path.GetFileName(targetPath));
    }

    /// <summary>
    /// Parses exactly with the invariant culture, reading the 19-character stamp after the bracket
    /// in the first form and from the start in the second. A line that matches neither returns
    /// null, and the caller treats it as a continuation line.
    /// </summary>
    private static DateTime? TryParseLogTimestamp(string line)
    {
        // 兼容 [2026-07-22 10:11:12] 和 2026/07/22 10:11:12 两种前缀
        if (line.Length >= 21 && line[0] == '[' &&
            DateTime.TryParseExact(line.AsSpan(1, 19), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }

        if (line.Length >= 19 &&
            DateTime.TryParseExact(line.AsSpan(0, 19), "yyyy/MM/dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var simple))
        {
            return simple;
        }

        return null;
    }
}

/// <summary>
/// IncludedFiles is the same list instance ExportAsync filled, holding names relative to the zip
/// root.
/// </summary>
public sealed class SupportBundleResult
{
    public SupportBundleResult(string zipPath, List<string> includedFiles)
    {
        ZipPath = zipPath;
        IncludedFiles = includedFiles;
    }

    public string ZipPath { get; }
    public List<string> IncludedFiles { get; }
}
