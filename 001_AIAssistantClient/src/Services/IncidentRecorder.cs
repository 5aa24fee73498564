/*
 * Keeps a rolling list of notable failures in a JSON file under the diagnostics folder, reached
 * through the single Shared instance. Each Record call takes one lock, reads the whole file,
 * appends a record stamped with the current diagnostic IDs, version, tenant and sign-in state,
 * keeps the newest 200 and rewrites the file. It then mirrors error and warning levels to Logger.
 * Initialize supplies the config and app state for the tenant and sign-in fields; records made
 * before it carry an empty tenant code and false. Every exception inside Record is swallowed,
 * including one from a broken file, so callers are not interrupted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 关键故障事件缓冲，落盘到 recent-incidents.json。
/// 上限 200 条（FIFO）。
/// </summary>
public sealed class IncidentRecorder
{
    /// <summary>
    /// The private constructor plus this static field make the instance unique. Initializing this
    /// field runs the constructor, which creates the diagnostics folder.
    /// </summary>
    public static readonly IncidentRecorder Shared = new();

    private const int MaxIncidents = 200;
    private readonly string _diagnosticsDir;
    private readonly string _incidentsFile;
    private ConfigManager? _config;
    private AppState? _appState;
    /// <summary>
    /// Serializes the read-modify-write of the file among threads of this process only. It does not
    /// coordinate with other processes writing the same file.
    /// </summary>
    private readonly object _lock = new();

    private IncidentRecorder()
    {
        _diagnosticsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient", "diagnostics");
        Directory.CreateDirectory(_diagnosticsDir);
        _incidentsFile = Path.Combine(_diagnosticsDir, "recent-incidents.json");
    }

    public string IncidentsFilePath => _incidentsFile;

    /// <summary>
    /// Can be called after records have already been made. The fields are read on every Record, so
    /// records after this call pick up the tenant and sign-in state.
    /// </summary>
    public void Initialize(ConfigManager config, AppState appState)
    {
        _config = config;
        _appState = appState;
    }

    /// <summary>
    /// 记录一条关键故障事件。同步写入 recent-incidents.json。
    /// </summary>
    public void Record(string eventName, string severity, string component, string code,
        string message, Dictionary<string, string>? dimensions = null)
    {
        try
        {
            lock (_lock)
            {
                // A missing, unreadable or invalid file yields an empty list, so the rewrite below
                // replaces the old contents with just this record.
                var existing = LoadUnsafe();
                existing.Add(new IncidentRecord
                {
                    EventName = eventName,
                    Severity = severity,
                    Component = component,
                    Code = code,
                    Message = message,
                    OccurredAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    InstallId = DiagnosticContextService.Shared.InstallId,
                    AppSessionId = DiagnosticContextService.Shared.AppSessionId,
                    LaunchId = DiagnosticContextService.Shared.LaunchId,
                    StartupStage = DiagnosticContextService.Shared.StartupStage,
                    Version = GetAppVersion(),
                    TenantCode = _config?.TenantCode ?? "",
                    UserAuthenticated = _appState?.IsAuthenticated ?? false,
                    Dimensions = DiagnosticContextService.Shared.Enrich(dimensions)
                });
                // FIFO 裁剪
                if (existing.Count > MaxIncidents)
                    existing = existing.Skip(existing.Count - MaxIncidents).ToList();
                // After the trim just above, 200 stored records plus this one make 201, and
                // Skip(1) drops the oldest, so at most 200 are written.
                var json = JsonSerializer.Serialize(existing, new JsonSerializerOptions { WriteIndented = true });
                // Full synchronous rewrite on every call; its cost grows with the file up to the
                // 200-record cap.
                File.WriteAllText(_incidentsFile, json, Encoding.UTF8);
            }

            // 同时输出到日志
            switch (severity)
            {
                // Matching is exact and case-sensitive. Records with severities such as "Error" or
                // "info" are stored in the file but not logged.
                case "error" or "critical":
                    Logger.Error($"[{component}] {eventName}: {message}");
                    break;
                case "warn" or "warning":
                    Logger.Warn($"[{component}] {eventName}: {message}");
                    break;
            }
        }
        catch
        {
            // 记录失败也不能影响主流程
        }
    }

    /// <summary>
    /// Called only from Record while _lock is held.
    /// </summary>
    private List<IncidentRecord> LoadUnsafe()
    {
        try
        {
            if (!File.Exists(_incidentsFile)) return new();
            var text = File.ReadAllText(_incidentsFile, Encoding.UTF8);
            return JsonSerializer.Deserialize<List<IncidentRecord>>(text) ?? new();
        }
        catch { return new(); }
    }

    private static string GetAppVersion()
    {
        try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0"; }
        catch { return "0.0.0"; }
    }
}

/// <summary>
/// OccurredAt is UTC Unix seconds. Dimensions holds whatever DiagnosticContextService.Shared.Enrich
/// returned for the caller's dimensions.
/// </summary>
public sealed class IncidentRecord
{
    public string EventName { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Component { get; set; } = "";
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public long OccurredAt { get; set; }
    public string InstallId { get; set; } = "";
    public string AppSessionId { get; set; } = "";
    public string LaunchId { get; set; } = "";
    public string StartupStage { get; set; } = "";
    public string Version { get; set; } = "";
    public string TenantCode { get; set; } = "";
    public bool UserAuthenticated { get; set; }
    public Dictionary<string, string> Dimensions { get; set; } = new();
}
