/*
 * Uploads a support bundle: it exports a zip to a temp file, asks the backend for an upload URL
 * for that name and size, PUTs the bytes there, then reports the object key with the install and
 * session ids and gets back a log id. An identity epoch counter goes up on tenant, authentication
 * and reauthentication events. After each await, the upload compares the epoch, device token,
 * tenant and an optional caller predicate with the values taken at the start, and aborts with
 * OperationCanceledException if any differ. A semaphore allows one upload at a time, and a second
 * call fails at once instead of waiting. Once the gate is acquired, every exit deletes the temp
 * zip and releases the gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace AIAssistantClient.Services;

/// <summary>
/// Upload flow:
/// 1. fetch OSS upload token
/// 2. PUT zip to OSS
/// 3. report metadata back to backend
/// </summary>
public sealed class DiagnosticUploadService
{
    private readonly ServerlessAPIClient _api;
    private readonly SupportBundleService _bundleService;
    private readonly DiagnosticContextService _diagnostics;
    private readonly ConfigManager? _config;
    /// <summary>
    /// Event handlers may run on any thread, so the counter is changed with Interlocked.Increment
    /// and read with Interlocked.Read, which keeps 64-bit reads atomic.
    /// </summary>
    private long _identityEpoch;
    /// <summary>
    /// Initial and maximum count of 1 makes this a non-reentrant lock.
    /// </summary>
    private readonly SemaphoreSlim _uploadGate = new(1, 1);

    public DiagnosticUploadService(
        ServerlessAPIClient api,
        SupportBundleService bundleService,
        DiagnosticContextService diagnostics,
        ConfigManager? config = null,
        Models.AppState? state = null)
    {
        _api = api;
        _bundleService = bundleService;
        _diagnostics = diagnostics;
        _config = config;
        if (config is not null)
            config.TenantCodeChanged += () => Interlocked.Increment(ref _identityEpoch);
        if (state is not null)
        {
            state.AuthenticationChanged += (_, _) => Interlocked.Increment(ref _identityEpoch);
            state.AccountReauthenticated += (_, _) => Interlocked.Increment(ref _identityEpoch);
        }
    }

    public async Task<DiagnosticUploadResult> UploadBundleAsync(
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null,
        Func<bool>? contextValid = null)
    {
        // These identity values are taken before any work so that later checks compare against the
        // start of the upload.
        var epoch = Interlocked.Read(ref _identityEpoch);
        var deviceToken = _api.GetCurrentToken();
        var tenant = _config?.TenantCode;
        // Also throws on cancellation. A null contextValid is skipped and only an explicit false
        // aborts, but the message always names an identity change.
        void EnsureSameIdentity()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (epoch != Interlocked.Read(ref _identityEpoch)
                || deviceToken != _api.GetCurrentToken()
                || tenant != _config?.TenantCode
                || contextValid?.Invoke() == false)
                throw new OperationCanceledException("身份已变化，诊断上报已停止");
        }

        EnsureSameIdentity();
        // A zero timeout returns false at once if another upload holds the gate. Returning before
        // the try means no Release runs for a gate that was never acquired.
        if (!await _uploadGate.WaitAsync(0, cancellationToken))
            return DiagnosticUploadResult.Failure("已有诊断上报进行中，请等待并核对结果。");
        // A local timestamp plus a GUID keeps names unique in the shared temp folder.
        var zipFileName = $"swork-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip";
        var tempZip = Path.Combine(Path.GetTempPath(), zipFileName);

        try
        {
            progress?.Report("正在采集并打包诊断信息");
            await _bundleService.ExportAsync(tempZip, cancellationToken);
            EnsureSameIdentity();
            var fileInfo = new FileInfo(tempZip);
            var fileName = fileInfo.Name;
            var fileSize = fileInfo.Length;

            progress?.Report("正在获取上传凭证");
            // This call takes no cancellation token; cancellation and identity are checked right
            // after it returns.
            var token = await _api.FetchDiagnosticUploadTokenAsync(fileName, fileSize);
            EnsureSameIdentity();
            if (token is null || string.IsNullOrEmpty(token.UploadUrl))
            {
                return DiagnosticUploadResult.Failure("无法获取上传凭证，请稍后重试。");
            }

            // A dedicated client with a 120-second timeout, disposed when the method exits.
            using var ossClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // The whole zip is loaded into memory for the PUT body.
            var bytes = await File.ReadAllBytesAsync(tempZip, cancellationToken);
            EnsureSameIdentity();
            using var putReq = new HttpRequestMessage(HttpMethod.Put, token.UploadUrl)
            {
                Content = new ByteArrayContent(bytes)
            };
            putReq.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

            progress?.Report("正在上传诊断包");
            using var putResp = await ossClient.SendAsync(putReq, cancellationToken);
            EnsureSameIdentity();
            // Any non-2xx status becomes a failure carrying the numeric code, for example a 403
            // appears as "HTTP 403".
            if (!putResp.IsSuccessStatusCode)
            {
                return DiagnosticUploadResult.Failure(
                    $"上传失败（HTTP {(int)putResp.StatusCode}），请稍后重试。");
            }

            progress?.Report("正在登记上报结果");
            // The log id may be null; it is logged as "(无)" and passed into the result unchanged.
            var logId = await _api.ReportDiagnosticUploadedAsync(
                token.ObjectKey, fileSize, _diagnostics.InstallId, _diagnostics.AppSessionId);
            EnsureSameIdentity();
            AppLogger.Info("Diagnostics", "诊断包已上报", new Dictionary<string, string>
            {
                ["object_key"] = token.ObjectKey,
                ["file_size"] = fileSize.ToString(),
                ["log_id"] = logId ?? "(无)"
            });

            return DiagnosticUploadResult.Success(token.ObjectKey, logId);
        }
        finally
        {
            // A failed delete is swallowed so that it cannot replace the method's result or skip
            // Release.
            try
            {
                if (File.Exists(tempZip)) File.Delete(tempZip);
            }
            catch
            {
            }
            _uploadGate.Release();
        }
    }
}

/// <summary>
/// Upload result.
/// </summary>
public sealed class DiagnosticUploadResult
{
    /// <summary>
    /// Init accessors are private, so only the two factories set these: Ok true comes with
    /// ObjectKey, Ok false with ErrorMessage.
    /// </summary>
    public bool Ok { get; private init; }
    public string? ObjectKey { get; private init; }
    public string? LogId { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static DiagnosticUploadResult Success(string objectKey, string? logId) =>
        new()
        {
            Ok = true,
            ObjectKey = objectKey,
            LogId = logId
        };

    public static DiagnosticUploadResult Failure(string message) =>
        new()
        {
            Ok = false,
            ErrorMessage = message
        };
}
