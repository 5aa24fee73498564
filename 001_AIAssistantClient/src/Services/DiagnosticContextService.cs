/*
 * A single process-wide instance assigns stable identifiers (install, session, launch), tracks the
 * current startup stage, and snapshots them with environment, tenant and auth context to
 * startup-state.json in a diagnostics folder under the user's application data folder.
 * Construction creates that folder, loads or creates the install id and writes a first "created"
 * snapshot. Initialize later attaches config and app state, so the context gains the tenant code,
 * a hashed device id and the real auth state. RecordStartupStage updates and persists the stage
 * under one lock and records an incident on failure, writing to AppLogger only after
 * MarkLoggingReady. CreateLogContext and Enrich hand out fresh context dictionaries built under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// Stable client diagnostic coordinates.
/// </summary>
public sealed class DiagnosticContextService
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and it does file I/O the first
    /// time the type is used.
    /// </summary>
    public static readonly DiagnosticContextService Shared = new();

    private readonly string _diagnosticsDir;
    private readonly string _installIdFile;
    private readonly string _startupStateFile;
    private ConfigManager? _config;
    private AppState? _appState;
    private bool _loggingReady;
    private readonly object _lock = new();
    /// <summary>
    /// The constructor persists stage "created" but leaves this field as "not_started" until
    /// ResetForLaunch or RecordStartupStage sets it.
    /// </summary>
    private string _startupStage = "not_started";

    private DiagnosticContextService()
    {
        _diagnosticsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient",
            "diagnostics");
        Directory.CreateDirectory(_diagnosticsDir);
        _installIdFile = Path.Combine(_diagnosticsDir, "install.id");
        _startupStateFile = Path.Combine(_diagnosticsDir, "startup-state.json");

        // InstallId is assigned first because the snapshot written below, and the context it
        // carries, both read it.
        InstallId = LoadOrCreateInstallId();
        AppSessionId = CreateId("sess");
        LaunchId = CreateId("launch");
        // Config and app state are still null here, so this snapshot has an empty tenant_code and
        // auth_state "anonymous".
        PersistStartupState("created", "started");
    }

    public string InstallId { get; }
    public string AppSessionId { get; }
    public string LaunchId { get; private set; }
    public string StartupStage
    {
        get
        {
            lock (_lock) return _startupStage;
        }
    }

    /// <summary>
    /// Neither field is locked; from this call on, every context includes the tenant code, the
    /// hashed device id and the authentication state taken from AppState.
    /// </summary>
    public void Initialize(ConfigManager config, AppState appState)
    {
        _config = config;
        _appState = appState;
    }

    /// <summary>
    /// Until this is called, RecordStartupStage still persists stages and records incidents but
    /// skips AppLogger.
    /// </summary>
    public void MarkLoggingReady() => _loggingReady = true;

    /// <summary>
    /// 新一次启动是全新会话：launch_id 必须轮换，启动阶段重置为 startup_begin，
    /// 并重新写入 startup-state.json。
    /// </summary>
    public void ResetForLaunch()
    {
        lock (_lock)
        {
            LaunchId = CreateId("launch");
            _startupStage = "startup_begin";
            // Persisting inside the lock keeps the file consistent with the new LaunchId and
            // stage.
            PersistStartupState("startup_begin", "started");
        }
    }

    public string CreateOperationId(string prefix = "op") => CreateId(prefix);

    public void RecordStartupStage(
        string stage,
        string status = "started",
        Dictionary<string, string>? extra = null,
        System.Exception? exception = null)
    {
        // A blank or whitespace stage is ignored: nothing is stored, persisted or logged.
        if (string.IsNullOrWhiteSpace(stage)) return;
        Dictionary<string, string> payload;
        lock (_lock)
        {
            _startupStage = stage;
            // Copying leaves the caller's dictionary untouched, and "stage_status" overwrites any
            // caller key of that name.
            payload = extra is null ? new Dictionary<string, string>() : new Dictionary<string, string>(extra);
            payload["stage_status"] = status;
            if (exception is not null)
            {
                payload["exception_type"] = exception.GetType().Name;
                payload["exception_message"] = exception.Message;
            }
            PersistStartupState(stage, status, payload);
        }

        // The check ignores case, so "Failed" also counts. The incident is recorded even before
        // logging is ready.
        if (string.Equals(status, "failed", System.StringComparison.OrdinalIgnoreCase))
        {
            IncidentRecorder.Shared.Record(
                "startup_failed",
                "error",
                "startup",
                stage,
                $"启动阶段失败: {stage}",
                payload);
            if (!_loggingReady) return;
            AppLogger.Error("Startup", $"启动阶段失败: {stage}", payload);
            return;
        }
        if (!_loggingReady) return;
        AppLogger.Info("Startup", $"启动阶段: {stage}", payload);
    }

    public Dictionary<string, string> CreateLogContext()
    {
        lock (_lock)
        {
            // Each call builds a new dictionary, so callers may change it freely.
            return BuildContextUnsafe();
        }
    }

    public Dictionary<string, string> Enrich(IDictionary<string, string>? extra = null)
    {
        lock (_lock)
        {
            var context = BuildContextUnsafe();
            if (extra is not null)
                foreach (var kv in extra) context[kv.Key] = kv.Value;
            return context;
        }
    }

    /// <summary>
    /// The caller must hold _lock (or be the constructor) because this reads _startupStage and
    /// LaunchId.
    /// </summary>
    private Dictionary<string, string> BuildContextUnsafe()
    {
        var version = GetAppVersion();
        var deviceId = _config?.DeviceId;
        return new Dictionary<string, string>
        {
            ["install_id"] = InstallId,
            ["app_session_id"] = AppSessionId,
            ["launch_id"] = LaunchId,
            ["startup_stage"] = _startupStage,
            ["version"] = version,
            ["os_version"] = System.Environment.OSVersion.VersionString,
            ["windows_build"] = System.Environment.OSVersion.Version.Build.ToString(),
            ["os_arch"] = RuntimeInformation.OSArchitecture.ToString(),
            ["process_arch"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["tenant_code"] = _config?.TenantCode ?? "",
            // 设备 ID 是用户标识，hash 后上传，服务端聚合唯一用户不依赖原值。
            ["device_id_hash"] = HashOrEmpty(deviceId),
            ["machine_name_hash"] = HashOrEmpty(System.Environment.MachineName),
            ["auth_state"] = ResolveAuthState()
        };
    }

    /// <summary>
    /// Yields "authenticated" or "anonymous" once AppState is attached, otherwise "anonymous" or
    /// "restored_token" depending on whether the config has a device id.
    /// </summary>
    private string ResolveAuthState()
    {
        if (_appState is not null)
            return _appState.IsAuthenticated ? "authenticated" : "anonymous";
        // AppState 未挂接前没有可靠的鉴权事实；设备身份只证明客户端已有本机身份，
        // 不能直接冒充登录态，否则匿名启动失败会被错误归入"登录用户"。
        return string.IsNullOrEmpty(_config?.DeviceId) ? "anonymous" : "restored_token";
    }

    /// <summary>
    /// The whole file is overwritten each time, so it holds only the latest stage; any I/O or
    /// serialization error is swallowed.
    /// </summary>
    private void PersistStartupState(string stage, string status, Dictionary<string, string>? extra = null)
    {
        try
        {
            var state = new StartupStateSnapshot(
                InstallId,
                AppSessionId,
                LaunchId,
                stage,
                status,
                System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                BuildContextUnsafe(),
                extra ?? new Dictionary<string, string>());
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_startupStateFile, json, Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A trimmed non-empty file is reused; an empty file gets a new id written over it. If reading
    /// or writing throws, a fresh id is returned unsaved, so it changes on every run.
    /// </summary>
    private string LoadOrCreateInstallId()
    {
        try
        {
            if (File.Exists(_installIdFile))
            {
                var existing = File.ReadAllText(_installIdFile, Encoding.UTF8).Trim();
                if (!string.IsNullOrEmpty(existing)) return existing;
            }
            var id = CreateId("inst");
            File.WriteAllText(_installIdFile, id, Encoding.UTF8);
            return id;
        }
        catch
        {
            return CreateId("inst");
        }
    }

    /// <summary>
    /// For example "launch_" followed by 32 lowercase hex digits with no dashes.
    /// </summary>
    private static string CreateId(string prefix) => $"{prefix}_{System.Guid.NewGuid():N}";

    private static string HashOrEmpty(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Keeps the first 16 uppercase hex characters (64 bits) of the SHA-256 of the UTF-8 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 16);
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

    /// <summary>
    /// UpdatedAt is Unix seconds in UTC.
    /// </summary>
    private sealed record StartupStateSnapshot(
        string InstallId,
        string AppSessionId,
        string LaunchId,
        string Stage,
        string Status,
        long UpdatedAt,
        Dictionary<string, string> Context,
        Dictionary<string, string> Extra);
}
