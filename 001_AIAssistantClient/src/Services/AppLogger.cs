/*
 * Writes structured log entries as one JSON object per line to a file under the user's
 * application-data folder, and uploads them in batches. Each write appends under a file lock. An
 * upload first renames the log to a separate in-flight file, so new entries go to a fresh log,
 * then sends it in chunks of up to 100. When it is done it deletes that file or puts the unsent
 * lines back at the front of the log. Uploads run from a 30-second timer, once at construction,
 * after each error and on flush, and a single-permit semaphore lets only one run at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIAssistantClient.Services;

/// <summary>
/// 日志服务:JSONL 追加到本地 + 定期上报服务端。
/// 每 30 秒上报一次,每次最多 100 条。
/// </summary>
public sealed class AppLogger : IDisposable
{
    /// <summary>
    /// The one process-wide instance that all the static helpers write through; creating it starts
    /// the upload timer and an immediate upload.
    /// </summary>
    public static readonly AppLogger Shared = new();

    // 静态共享的 HttpClient — 避免每次上报都 new + Dispose
    private static readonly HttpClient? _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const int UploadIntervalSecs = 30;
    private const int BatchSize = 100;
    /// <summary>
    /// Once an append pushes the log past this size, WriteEntry drops the older half of its lines.
    /// </summary>
    private const long MaxFileSizeBytes = 1024 * 1024; // 1MB

    private readonly string _logFile;
    private readonly string _uploadingFile;
    private readonly object _fileLock = new();
    private readonly Timer _uploadTimer;
    /// <summary>
    /// One permit, taken with a zero timeout, so an upload started while another runs returns at
    /// once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _uploadLock = new(1, 1);

    /// <summary>
    /// These stay null until Initialize runs; until then SendBatchAsync reports failure, so lines
    /// stay on disk for a later round.
    /// </summary>
    private ConfigManager? _config;
    private CredentialManager? _credentials;
    private Models.AppState? _appState;

    private AppLogger()
    {
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient");
        Directory.CreateDirectory(logDir);
        _logFile = Path.Combine(logDir, "app.log");
        _uploadingFile = Path.Combine(logDir, "uploading.log");
        // The first tick comes 30 seconds after construction, then every 30 seconds; each tick
        // starts UploadAsync on the thread pool without awaiting it.
        _uploadTimer = new Timer(_ => _ = Task.Run(UploadAsync), null,
            TimeSpan.FromSeconds(UploadIntervalSecs),
            TimeSpan.FromSeconds(UploadIntervalSecs));
        // 启动时立即上报一轮(捞上次遗留的 uploading.log),避免最后 30s 没机会兜底
        _ = Task.Run(UploadAsync);
    }

    // ─────────────────────────────────── 公开接口

    public static void Debug(string tag, string message, Dictionary<string, string>? extra = null)
        => Shared.WriteEntry("debug", tag, message, extra);

    public static void Info(string tag, string message, Dictionary<string, string>? extra = null)
        => Shared.WriteEntry("info", tag, message, extra);

    public static void Warn(string tag, string message, Dictionary<string, string>? extra = null)
        => Shared.WriteEntry("warn", tag, message, extra);

    public static void Error(string tag, string message, Dictionary<string, string>? extra = null)
    {
        Shared.WriteEntry("error", tag, message, extra);
        // Errors trigger an immediate upload attempt; if one is already running, the semaphore
        // makes this attempt return without sending.
        _ = Task.Run(Shared.UploadAsync);
    }

    /// <summary>
    /// Stores what uploads need for the URL, token and payload, then hands the same config and
    /// state to the diagnostic context and incident recorder before marking logging ready.
    /// </summary>
    public void Initialize(ConfigManager config, CredentialManager credentials, Models.AppState appState)
    {
        _config = config;
        _credentials = credentials;
        _appState = appState;
        DiagnosticContextService.Shared.Initialize(config, appState);
        IncidentRecorder.Shared.Initialize(config, appState);
        DiagnosticContextService.Shared.MarkLoggingReady();
    }

    public void FlushSync()
    {
        // Stops the timer so no scheduled upload starts during shutdown, then waits at most 5
        // seconds for one upload.
        _uploadTimer.Change(Timeout.Infinite, Timeout.Infinite);
        try { Task.Run(UploadAsync).Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { Services.Logger.Warn($"[AppLogger] FlushSync 失败: {ex.Message}"); }
    }

    public void Dispose()
    {
        // Flushes before the semaphore is disposed, because the final upload acquires and releases
        // it.
        FlushSync();
        _uploadTimer.Dispose();
        _uploadLock.Dispose();
    }

    // ─────────────────────────────────── 私有

    private void WriteEntry(string level, string tag, string message, Dictionary<string, string>? extra)
    {
        // Each entry carries the Unix time in seconds and a context object from the diagnostic
        // service; extra is added only when it has at least one key.
        var entry = new Dictionary<string, object?>
        {
            ["level"] = level,
            ["tag"] = tag,
            ["message"] = message,
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["context"] = DiagnosticContextService.Shared.CreateLogContext(),
        };
        if (extra is { Count: > 0 })
            entry["extra"] = extra;

        var json = JsonSerializer.Serialize(entry) + "\n";

        // The same lock guards the rename and rewrite in UploadAsync, so an append never lands in
        // a file that is being moved or replaced.
        lock (_fileLock)
        {
            try
            {
                File.AppendAllText(_logFile, json, Encoding.UTF8);

                // 防止文件过大:超过 1MB 时裁剪前一半
                var fi = new FileInfo(_logFile);
                if (fi.Length > MaxFileSizeBytes)
                {
                    // Empty lines are dropped before halving; with 2001 non-empty lines,
                    // Skip(1000) keeps the newest 1001.
                    var lines = File.ReadAllLines(_logFile, Encoding.UTF8)
                                    .Where(l => !string.IsNullOrEmpty(l))
                                    .ToArray();
                    File.WriteAllLines(_logFile, lines.Skip(lines.Length / 2), Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                // Write failures go to the other logger instead of being thrown, so a logging call
                // does not fail its caller.
                Services.Logger.Warn($"[AppLogger] 写文件失败: {ex.Message}");
            }
        }
    }

    private async Task UploadAsync()
    {
        if (!await _uploadLock.WaitAsync(0)) return;
        try
        {
            // 原子地把 app.log 搬到 uploading.log,再读取上报。
            // 失败保留 uploading.log(下轮优先发它,再把新攒的 app.log 接上),避免整批日志丢失。
            bool hasFile;
            lock (_fileLock)
            {
                // A leftover in-flight file is sent first and app.log waits for a later round;
                // with neither file present there is nothing to upload.
                if (!File.Exists(_uploadingFile))
                {
                    if (!File.Exists(_logFile)) return;
                    File.Move(_logFile, _uploadingFile);
                }
                hasFile = true;
            }
            if (!hasFile) return;

            var rawLines = await File.ReadAllLinesAsync(_uploadingFile, Encoding.UTF8);
            var lines = rawLines.Where(l => !string.IsNullOrEmpty(l)).ToArray();
            if (lines.Length == 0)
            {
                File.Delete(_uploadingFile);
                return;
            }

            int uploaded = 0;
            // Example: 250 lines go out as 0-100, 100-200 and 200-250; if the second send fails,
            // the loop stops with uploaded at 100.
            while (uploaded < lines.Length)
            {
                int end = Math.Min(uploaded + BatchSize, lines.Length);
                var batch = lines[uploaded..end]
                    .Select(line => {
                        // Lines that are not valid JSON objects become null and are filtered out,
                        // so they are dropped once their chunk is sent.
                        try { return JsonSerializer.Deserialize<Dictionary<string, object?>>(line); }
                        catch { return null; }
                    })
                    .OfType<Dictionary<string, object?>>()
                    .ToList();

                if (!await SendBatchAsync(batch)) break;
                uploaded = end;
            }

            if (uploaded >= lines.Length)
            {
                File.Delete(_uploadingFile);
                return;
            }

            // 部分成功:把未上报的剩余行写回 uploading.log(插到 app.log 前面,保时间序),
            // 下轮优先重发。
            string remaining = string.Join("\n", lines[uploaded..]) + "\n";
            // Unsent lines, 100 to 249 in the example, go ahead of anything appended since,
            // keeping the oldest first; the in-flight file is removed, so the next round renames
            // app.log again.
            lock (_fileLock)
            {
                string existing = File.Exists(_logFile) ? File.ReadAllText(_logFile, Encoding.UTF8) : "";
                File.WriteAllText(_logFile, remaining + existing, Encoding.UTF8);
                File.Delete(_uploadingFile);
            }
        }
        finally
        {
            _uploadLock.Release();
        }
    }

    private async Task<bool> SendBatchAsync(List<Dictionary<string, object?>> batch)
    {
        // A chunk whose lines all failed to parse is empty and counts as sent, which lets the
        // upload loop move past it.
        if (batch.Count == 0) return true;
        // Without config, credentials or a stored device token, the batch is reported unsent and
        // its lines stay on disk.
        if (_config == null || _credentials == null) return false;
        var token = _credentials.LoadDeviceToken();
        if (token == null) return false;

        var url = _config.UploadApiBaseUrl + "?action=client_log";
        var body = new Dictionary<string, object?>
        {
            ["logs"] = batch,
            ["platform"] = "windows",
            ["version"] = GetAppVersion(),
            ["device_id"] = _config.DeviceId ?? "",
            ["union_id"] = _appState?.UserUnionId ?? ""
        };
        try
        {
            var json = JsonSerializer.Serialize(body);
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var resp = await _http!.SendAsync(request);
            // A non-success status or any exception, including the 15-second client timeout,
            // returns false, so the caller stops and requeues the rest.
            if (!resp.IsSuccessStatusCode) return false;
            return true;
        }
        catch (Exception ex)
        {
            Services.Logger.Warn($"[AppLogger] 上报失败: {ex.Message}");
            return false;
        }
    }

    private static string GetAppVersion()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
        catch { return "0.0.0"; }
    }
}
