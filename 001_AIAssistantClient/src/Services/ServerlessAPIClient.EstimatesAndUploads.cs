/*
 * Wraps a set of backend HTTP calls: cost and pricing estimates, favoriting a result, reading
 * canvas views, trees and leaves, expense requests, a diagnostic upload token, and three uploads
 * to object storage. Most calls build a fresh request on _config.ApiBaseUrl, add AddAuthHeaders,
 * send it through the shared _http client and read a JSON envelope whose "data" or "code" property
 * decides the result. Errors come back as null, false, an "error" status or a message rather than
 * as exceptions; the one exception that reaches the caller is cancellation through the token in
 * PostPricingEstimateAsync. Each upload runs three steps in order: ask the backend for an
 * uploadUrl and ossUrl, PUT the raw bytes to uploadUrl with its own short-lived HttpClient, then
 * return ossUrl. Only the chat upload also sends a commit afterwards, in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// Vercel Serverless API客户端 - 轻量API，解决DFC冷启动问题
/// 替代原来的NativeAPIClient，直接调用Vercel API
/// </summary>
public partial class ServerlessAPIClient
{
    /// <summary>
    /// 估算一次图像创作的应扣奇石.
    /// </summary>
    public async Task<CostEstimate?> EstimateImageCostAsync(
        string? resolution, int count, bool hasSourceImage, int sourceImageCount,
        double? durationSeconds = null, string? model = null, string? capability = null)
    {
        var url = _config.ApiBaseUrl + "/api/native/estimateImageCost";
        var payload = new Dictionary<string, object?>();
        // Resolution gates the whole image group, so without it count, hasSourceImage and
        // sourceImageCount are not sent at all. For example, resolution null, durationSeconds 5
        // and model "m" serialize to {"durationSeconds":5,"model":"m"}, and a call with every
        // optional value empty sends {}.
        if (!string.IsNullOrEmpty(resolution))
        {
            payload["resolution"] = resolution;
            payload["count"] = count;
            payload["hasSourceImage"] = hasSourceImage;
            payload["sourceImageCount"] = sourceImageCount;
        }
        if (durationSeconds.HasValue)
        {
            payload["durationSeconds"] = durationSeconds.Value;
        }
        if (!string.IsNullOrEmpty(model))
        {
            payload["model"] = model;
        }
        if (!string.IsNullOrEmpty(capability))
        {
            payload["capability"] = capability;
        }
        var json = JsonSerializer.Serialize(payload);
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // The auth headers are set on this request object, so every call builds its own
        // HttpRequestMessage, because a message cannot be sent twice.
        AddAuthHeaders(req);

        try
        {
            var resp = await _http.SendAsync(req);
            // The HTTP status is not checked. A non-JSON error body makes Parse throw and ends in
            // the catch with null, and a JSON body without "data" also gives null.
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("data", out var data))
                return null;
            // Each field falls back when it is missing or has the wrong JSON kind: estimatedForce
            // becomes null and userDiscount becomes 1.0. A fractional estimatedForce such as 12.5
            // makes GetInt32 throw, and the whole estimate then comes back null.
            int? eff = data.TryGetProperty("estimatedForce", out var e) && e.ValueKind == JsonValueKind.Number
                ? e.GetInt32() : null;
            var discount = data.TryGetProperty("userDiscount", out var d) && d.ValueKind == JsonValueKind.Number
                ? d.GetDouble() : 1.0;
            // Only a JSON true or false counts. An absent flag, or a string such as "false",
            // leaves estimable as true.
            var estimable = data.TryGetProperty("estimable", out var est)
                && (est.ValueKind == JsonValueKind.True
                || est.ValueKind == JsonValueKind.False)
                ? est.GetBoolean() : true;
            // billingMode and perSecondCny are read only when they are JSON strings, and
            // perSecondForce only when it is a number, so per-second billing data stays null for a
            // flat quote.
            string? billingMode = data.TryGetProperty("billingMode", out var bm) && bm.ValueKind == JsonValueKind.String
                ? bm.GetString() : null;
            int? perSecForce = data.TryGetProperty("perSecondForce", out var psf) && psf.ValueKind == JsonValueKind.Number
                ? psf.GetInt32() : null;
            string? perSecCny = data.TryGetProperty("perSecondCny", out var psc) && psc.ValueKind == JsonValueKind.String
                ? psc.GetString() : null;
            // The arguments are positional and must follow the CostEstimate constructor order:
            // force, discount, estimable, billing mode, per-second force, per-second price.
            return new CostEstimate(eff, discount, estimable, billingMode, perSecForce, perSecCny);
        }
        catch (Exception ex)
        {
            Logger.Error($"[Design] estimate 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 按计价方案估算一次生成的原力消耗与耗时（POST /api/native/pricing/estimate，body 为调用方的计价摘要）。
    /// 失败返回 Status="error"。
    /// </summary>
    public async Task<PricingEstimate> PostPricingEstimateAsync(object brief, CancellationToken ct)
    {
        // The caller's brief object is serialized exactly as it is, so its property names become
        // the JSON keys the server receives.
        var req = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl + "/api/native/pricing/estimate")
        {
            Content = new StringContent(JsonSerializer.Serialize(brief), Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(req);
        try
        {
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(text);
            // Unlike EstimateImageCostAsync, a non-success status returns "error" even when the
            // body carries data. A non-JSON body has already thrown inside Parse and ends in the
            // catch.
            if (!resp.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("data", out var data))
                return new PricingEstimate("error", null, null);
            // Numbers are read through GetDouble and cast, so 12.7 becomes 12 instead of throwing
            // as GetInt32 would. A missing or non-numeric key becomes null.
            int? Num(string key) => data.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : null;
            // A missing status, or one that is not a string, is treated as "ok". That means a
            // response with only numbers reads as a normal estimate.
            var status = data.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() ?? "ok" : "ok";
            return new PricingEstimate(status, Num("estimated_seconds"), Num("estimated_force"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // This is reached by network errors, bad JSON, and cancellations that ct did not
            // cause, such as an HttpClient timeout. Cancellation through ct is rethrown by the
            // filter on the catch above.
            Logger.Error($"[Design] pricing estimate 失败: {ex.Message}");
            return new PricingEstimate("error", null, null);
        }
    }

    /// <summary>
    /// Estimates an upscale of an existing image, using the same endpoint as EstimateImageCostAsync
    /// but sending capability and the source pixel size. It returns null on bad input, on transport
    /// or parse failure, or when the response has no "data".
    /// </summary>
    public async Task<SuperresEstimate?> EstimateSuperresCostAsync(
        string resolution, int srcWidth, int srcHeight,
        string capability = "image_superres")
    {
        // A zero or negative dimension, for example 0×1080, returns null before any request is
        // sent.
        if (srcWidth <= 0 || srcHeight <= 0) return null;

        var url = _config.ApiBaseUrl + "/api/native/estimateImageCost";
        // Unlike the image estimate, all four keys are always sent. capability defaults to
        // image_superres unless the caller overrides it.
        var payload = new Dictionary<string, object?>
        {
            ["capability"] = capability,
            ["resolution"] = resolution,
            ["srcWidth"] = srcWidth,
            ["srcHeight"] = srcHeight,
        };
        var json = JsonSerializer.Serialize(payload);
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(req);

        try
        {
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("data", out var data))
                return null;

            var estimable = data.TryGetProperty("estimable", out var est)
                && (est.ValueKind == JsonValueKind.True
                || est.ValueKind == JsonValueKind.False)
                ? est.GetBoolean() : true;
            // The value is read through GetDouble and cast, so a fractional estimatedForce is
            // truncated here instead of making the whole estimate fail as it does in
            // EstimateImageCostAsync.
            int? eff = data.TryGetProperty("estimatedForce", out var e) && e.ValueKind == JsonValueKind.Number
                ? (int)e.GetDouble() : null;
            // multiple, outputWidth and outputHeight fall back to 0 when they are absent, so 0
            // tells callers the server gave no value.
            var multiple = data.TryGetProperty("multiple", out var mu) && mu.ValueKind == JsonValueKind.Number
                ? mu.GetDouble() : 0.0;
            var outW = data.TryGetProperty("outputWidth", out var ow) && ow.ValueKind == JsonValueKind.Number
                ? (int)ow.GetDouble() : 0;
            var outH = data.TryGetProperty("outputHeight", out var oh) && oh.ValueKind == JsonValueKind.Number
                ? (int)oh.GetDouble() : 0;
            // The kind is not checked. A JSON null falls back to the requested resolution, while a
            // number makes GetString throw and the method returns null from the catch.
            var actualResolution = data.TryGetProperty("actualResolution", out var ar)
                ? ar.GetString() ?? resolution : resolution;
            var discount = data.TryGetProperty("userDiscount", out var d) && d.ValueKind == JsonValueKind.Number
                ? d.GetDouble() : 1.0;
            return new SuperresEstimate(estimable, eff, multiple, outW, outH, actualResolution, discount);
        }
        catch (Exception ex)
        {
            Logger.Error($"[Design] superres estimate 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 已生成结果收藏.
    /// add=true 加入收藏, add=false 取消.
    /// </summary>
    public async Task<bool> DesignFavoriteAsync(string taskId, string imageUrl, bool add)
    {
        try
        {
            HttpRequestMessage req;
            // Adding sends a POST with a JSON body. Removing sends a DELETE that carries the same
            // two values in the query string instead.
            if (add)
            {
                req = new HttpRequestMessage(HttpMethod.Post,
                    _config.ApiBaseUrl + "/client/creation/favorite");
                var body = JsonSerializer.Serialize(new { taskId, imageUrl });
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            else
            {
                // Both values are escaped so that characters in an image URL cannot break the
                // query string; for example "a&b" becomes "a%26b".
                var qs = $"?taskId={Uri.EscapeDataString(taskId)}&imageUrl={Uri.EscapeDataString(imageUrl)}";
                req = new HttpRequestMessage(HttpMethod.Delete,
                    _config.ApiBaseUrl + "/client/creation/favorite" + qs);
            }
            AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // Success depends only on the envelope code being 0; the HTTP status is not looked at.
            // A missing code gives false, and a code that is not an integer throws and gives false
            // in the catch.
            return doc.RootElement.TryGetProperty("code", out var c) && c.GetInt32() == 0;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Design] favorite 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the "data" node of the canvas view list, or null when it is missing or the call
    /// fails.
    /// </summary>
    public async Task<JsonElement?> GetCanvasViewsAsync()
    {
        var url = _config.ApiBaseUrl + "/client/canvas/views";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(req);
        try
        {
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // Clone is required because doc is disposed when this scope ends, and elements read
            // from it would become unusable; the clone owns its own copy.
            return doc.RootElement.TryGetProperty("data", out var data) ? data.Clone() : (JsonElement?)null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Canvas] GetViews 失败: {ex.Message}");
            return null;
        }
    }

    public async Task<JsonElement?> GetCanvasViewTreeAsync(string viewId)
    {
        // viewId is escaped so that a slash or other reserved character stays inside one path
        // segment.
        var url = _config.ApiBaseUrl + $"/client/canvas/views/{Uri.EscapeDataString(viewId)}/tree";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(req);
        try
        {
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // The same Clone-before-dispose step is used as in GetCanvasViewsAsync, with null when
            // "data" is missing.
            return doc.RootElement.TryGetProperty("data", out var data) ? data.Clone() : (JsonElement?)null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Canvas] GetViewTree 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>按需拉取节点下的叶子（深钻用，默认两级树不含叶子）。</summary>
    public async Task<JsonElement?> GetCanvasNodeLeavesAsync(string viewId, string folderId)
    {
        // Both viewId and folderId are escaped separately so that each stays in its own path
        // segment.
        var url = _config.ApiBaseUrl + $"/client/canvas/views/{Uri.EscapeDataString(viewId)}/nodes/{Uri.EscapeDataString(folderId)}/leaves";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(req);
        try
        {
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("data", out var data) ? data.Clone() : (JsonElement?)null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Canvas] GetNodeLeaves 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 聊天附件上传 OSS：presign kind=chat_image(图片)/document(文档) →
    /// PUT OSS（直传，不过 Vercel）→ 返回公开 ossUrl；上传完成后 **fire-and-forget** 报
    /// `upload_commit`（只为让服务端拿到并记录 userUploadId；巡扫会持续兜底，此处失败不影响发送）。
    /// 失败 → OssUrl=null + 原因；存储配额不足时返回 QuotaMessage。
    /// **别用于音视频**：服务端 ALLOWED 白名单没有 audio/*（那是 music 路由的屏蔽项）。
    /// </summary>
    public async Task<ChatAttachmentUploadResult> ChatAttachmentUploadAsync(byte[] fileData, string fileName, string mimeType)
    {
        // The kind is chosen from the MIME prefix without regard to case: "IMAGE/PNG" gives
        // chat_image, and anything else, such as "application/pdf", gives document.
        string kind = mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "chat_image" : "document";
        // uploadId stays null unless the presign response carries a numeric one, and without it no
        // commit is sent later.
        long? uploadId = null;
        string uploadUrl;
        string ossUrl;
        try
        {
            var payload = JsonSerializer.Serialize(new { kind, fileName, mimeType, fileSize = fileData.Length });
            var presignReq = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl + "/client/creation/upload_url")
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(presignReq);
            var presignResp = await _http.SendAsync(presignReq);
            var presignText = await presignResp.Content.ReadAsStringAsync();
            // Only the first X-Error-Code value is used, and it is null when the header is absent.
            var presignCode = presignResp.Headers.TryGetValues("X-Error-Code", out var codes)
                ? codes.FirstOrDefault()
                : null;
            // The quota branch runs when the header equals StorageQuotaErrorCode, or when there is
            // no header and the status is 413. A 413 with some other error code falls through to
            // the generic failure below.
            if (presignCode == StorageQuotaErrorCode ||
                (presignCode == null && presignResp.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge))
            {
                // The detail text is optional. A non-JSON body is swallowed by the JsonException
                // catch and the fallback message is used instead. A non-string detail makes
                // GetString throw an error that the outer catch turns into a "presign:" failure.
                string? detail = null;
                try
                {
                    using var detailDoc = JsonDocument.Parse(presignText);
                    if (detailDoc.RootElement.TryGetProperty("detail", out var d)) detail = d.GetString();
                }
                catch (JsonException) { }
                Logger.Info($"[ChatUpload] 被存储配额拦下 file={fileName}");
                return new ChatAttachmentUploadResult { QuotaMessage = detail ?? StorageQuotaFallbackMessage };
            }
            // Any other non-success status becomes a reason such as "presign http 500", with no
            // quota message.
            if (!presignResp.IsSuccessStatusCode)
                return new ChatAttachmentUploadResult { FailureReason = $"presign http {(int)presignResp.StatusCode}" };
            using var doc = JsonDocument.Parse(presignText);
            if (!doc.RootElement.TryGetProperty("data", out var data))
                return new ChatAttachmentUploadResult { FailureReason = "presign 无 data" };
            var uploadUrl0 = data.TryGetProperty("uploadUrl", out var uu) ? uu.GetString() : null;
            var ossUrl0 = data.TryGetProperty("ossUrl", out var ou) ? ou.GetString() : null;
            if (data.TryGetProperty("uploadId", out var uid) && uid.ValueKind == JsonValueKind.Number)
                uploadId = uid.GetInt64();
            // Both URLs are required; an uploadId on its own is not enough to continue.
            if (uploadUrl0 == null || ossUrl0 == null)
                return new ChatAttachmentUploadResult { FailureReason = "presign 缺 uploadUrl/ossUrl" };
            // The values are copied into the outer locals so that the PUT step after this try
            // block sees them definitely assigned.
            uploadUrl = uploadUrl0;
            ossUrl = ossUrl0;
        }
        catch (Exception ex)
        {
            return new ChatAttachmentUploadResult { FailureReason = $"presign: {ex.Message}" };
        }

        try
        {
            // The PUT uses its own client with a 180-second timeout and no auth headers, and goes
            // straight to uploadUrl. The client is disposed once the call ends.
            using var ossClient = new HttpClient();
            ossClient.Timeout = TimeSpan.FromSeconds(180);
            var ossReq = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
            {
                Content = new ByteArrayContent(fileData)
            };
            // The caller's mimeType is sent as the Content-Type of the stored object.
            ossReq.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            var ossResp = await ossClient.SendAsync(ossReq);
            // A failed PUT returns here, before the commit, so nothing is registered for an upload
            // that did not land.
            if (!ossResp.IsSuccessStatusCode)
                return new ChatAttachmentUploadResult { FailureReason = $"put http {(int)ossResp.StatusCode}" };
        }
        catch (Exception ex)
        {
            return new ChatAttachmentUploadResult { FailureReason = $"put: {ex.Message}" };
        }

        // 上传完成 → 报 commit 登记上传凭证（fire-and-forget，不阻塞发送链路；巡扫兜底）
        if (uploadId is { } id)
        {
            // The task is discarded, so the method returns ossUrl without waiting for the commit.
            // Every exception inside the task is caught and logged as a warning, so the discarded
            // task never faults unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    var commitReq = new HttpRequestMessage(HttpMethod.Post,
                        _config.ApiBaseUrl + "/client/creation/upload_commit")
                    {
                        Content = new StringContent(
                            JsonSerializer.Serialize(new { uploadId = id }), Encoding.UTF8, "application/json")
                    };
                    AddAuthHeaders(commitReq);
                    var commitResp = await _http.SendAsync(commitReq);
                    if (!commitResp.IsSuccessStatusCode)
                        Logger.Warn($"[ChatUpload] upload_commit 未成功 id={id} http={(int)commitResp.StatusCode}（巡扫会兜底定性，本次发送不受影响）");
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[ChatUpload] upload_commit 异常 id={id}: {ex.Message}");
                }
            });
        }

        // The URL returned is the ossUrl from presign; the PUT response is only checked for
        // success.
        return new ChatAttachmentUploadResult { OssUrl = ossUrl };
    }

    /// <summary>
    /// 音乐参考音频 → OSS（AI 续写/翻唱 referenceAudioUrl）：presign kind=music →
    /// PUT OSS → 返回公开 ossUrl。与设计参考图（UploadImageToServerAsync）是两条独立
    /// 链路，kind 互斥，不能复用设计链路。失败返回 null。
    /// </summary>
    public async Task<string?> MusicUploadRefAudioAsync(byte[] fileData, string fileName, string mimeType)
    {
        var url = _config.ApiBaseUrl + "/client/creation/upload_url";
        // Unlike the chat and invoice uploads, no fileSize is sent with the music presign request.
        var payload = JsonSerializer.Serialize(new { kind = "music", fileName, mimeType });
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(req);

        string uploadUrl;
        string ossUrl;
        try
        {
            // The status is not checked here. A non-JSON body throws, is logged and returns null,
            // while a JSON body without "data" returns null quietly.
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("data", out var data))
                return null;
            // The null! only silences nullable warnings. The check below still catches a missing
            // property or a JSON null, because GetString returns null for those.
            uploadUrl = data.TryGetProperty("uploadUrl", out var u) ? u.GetString()! : null!;
            ossUrl = data.TryGetProperty("ossUrl", out var o) ? o.GetString()! : null!;
            if (uploadUrl == null || ossUrl == null)
                return null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Music] presign 失败: {ex.Message}");
            return null;
        }

        try
        {
            // The PUT uses its own client with a 120-second timeout, shorter than the chat
            // upload's 180 seconds, and no auth headers.
            using var ossClient = new HttpClient();
            ossClient.Timeout = TimeSpan.FromSeconds(120);
            var ossReq = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
            {
                Content = new ByteArrayContent(fileData)
            };
            ossReq.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            var ossResp = await ossClient.SendAsync(ossReq);
            // On success this returns the ossUrl from presign. Any other status gives null without
            // a log line, unlike the invoice path.
            return ossResp.IsSuccessStatusCode ? ossUrl : null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Music] OSS PUT 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>0627 2026 报销单附图 OSS 上传：editor 类 presign → OSS PUT → 返回公开 ossUrl。
    /// 与设计/音乐参考图是互不相干的链路（kind=invoice），各自返回 ossUrl。</summary>
    public async Task<string?> UploadInvoiceImageAsync(byte[] fileData, string fileName, string mimeType)
    {
        var url = _config.ApiBaseUrl + "/client/creation/upload_url";
        // kind is invoice, and fileSize is sent as the byte length of fileData.
        var payload = JsonSerializer.Serialize(new { kind = "invoice", fileName, mimeType, fileSize = fileData.Length });
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(req);

        string uploadUrl;
        string ossUrl;
        try
        {
            Logger.Info($"[Expense] presign 请求 {url}");
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            Logger.Info($"[Expense] presign 响应 HTTP {(int)resp.StatusCode}");
            // Unlike the music path, a non-success status is rejected before parsing, and the raw
            // body is logged to help diagnose the rejection.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Error($"[Expense] presign 被拒 HTTP {(int)resp.StatusCode}: {text}");
                return null;
            }
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("data", out var data))
            {
                Logger.Error($"[Expense] presign 响应无 data 字段: {text}");
                return null;
            }
            // This uses the same null! pattern as the music upload, and the null check after it is
            // what actually enforces that both URLs are present.
            uploadUrl = data.TryGetProperty("uploadUrl", out var u) ? u.GetString()! : null!;
            ossUrl = data.TryGetProperty("ossUrl", out var o) ? o.GetString()! : null!;
            if (uploadUrl == null || ossUrl == null)
            {
                Logger.Error($"[Expense] presign 缺少 uploadUrl/ossUrl: {text}");
                return null;
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[Expense] presign 失败: {ex.GetType().Name} {ex.Message}");
            return null;
        }

        try
        {
            using var ossClient = new HttpClient();
            ossClient.Timeout = TimeSpan.FromSeconds(120);
            var ossReq = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
            {
                Content = new ByteArrayContent(fileData)
            };
            ossReq.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            // The size is logged in whole kilobytes through integer division, so 1500 bytes logs
            // as 1KB.
            Logger.Info($"[Expense] OSS PUT 开始 ({fileData.Length / 1024}KB)");
            var ossResp = await ossClient.SendAsync(ossReq);
            Logger.Info($"[Expense] OSS PUT 响应 HTTP {(int)ossResp.StatusCode}");
            // This matches the music path, returning the presign ossUrl only when the PUT
            // succeeds.
            return ossResp.IsSuccessStatusCode ? ossUrl : null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Expense] OSS PUT 失败: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    /// <summary>0627 2026 报销客户端统一请求（query/apply/withdraw/editor/parse）。
    /// 返回 (data 节点 Clone, 错误消息)；成功时 data 可为 null（apply/withdraw 无 data）。</summary>
    public async Task<(JsonElement? Data, string? Error)> ExpenseRequestAsync(string path, HttpMethod method, object? body = null)
    {
        // path is appended directly after /client/expense, so "/query" becomes
        // …/client/expense/query and "query" would become …/client/expensequery.
        var url = _config.ApiBaseUrl + "/client/expense" + path;
        var req = new HttpRequestMessage(method, url);
        // A body is attached only for methods other than GET; a body passed with GET is dropped.
        if (body != null && method != HttpMethod.Get)
        {
            var json = JsonSerializer.Serialize(body);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        AddAuthHeaders(req);
        try
        {
            Logger.Info($"[Expense] {method} {path} 请求");
            var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            Logger.Info($"[Expense] {method} {path} 响应 HTTP {(int)resp.StatusCode}");
            // A non-success status is only logged. Parsing still goes on, so an error body with
            // code and msg still gives its own message.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Error($"[Expense] {method} {path} 错误响应体: {text}");
            }
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing or non-integer code becomes -1, which takes the failure path.
            var code = root.TryGetProperty("code", out var c) && c.TryGetInt32(out var ci) ? ci : -1;
            if (code == 0)
            {
                // Code 0 without data gives (null, null), so callers must test Error rather than
                // Data to see whether the call succeeded.
                return root.TryGetProperty("data", out var d) ? (d.Clone(), null) : (null, null);
            }
            // The message comes from msg first, then detail, then the generic text. A non-string
            // msg makes GetString throw and ends in the catch with the network message.
            var msg = root.TryGetProperty("msg", out var mEl) ? mEl.GetString()
                : root.TryGetProperty("detail", out var dEl) ? dEl.GetString() : null;
            return (null, msg ?? "操作失败");
        }
        catch (Exception ex)
        {
            Logger.Error($"[Expense] {method} {path} 失败: {ex.GetType().Name} {ex.Message}");
            // TaskCanceledException, which HttpClient throws on timeout, is an
            // OperationCanceledException and gets the timeout text. Every other exception,
            // including a JSON parse error, gets the network text.
            string msg = ex is TaskCanceledException or OperationCanceledException
                ? "请求超时，请检查网络后重试"
                : "网络异常，请稍后重试";
            return (null, msg);
        }
    }

    /// <summary>0702 2026 诊断日志压缩包上传：获取预签名上传 token.</summary>
    public async Task<DiagnosticUploadToken?> FetchDiagnosticUploadTokenAsync(string fileName, long fileSize)
    {
        // This endpoint is chosen by an action query string on the base URL rather than by a path.
        var url = _config.ApiBaseUrl + "?action=diagnostic_upload_token";
        // The install id and log context come from the shared DiagnosticContextService; a missing
        // version or OS key is sent as "".
        var installID = DiagnosticContextService.Shared.InstallId;
        var logCtx = DiagnosticContextService.Shared.CreateLogContext();
        // The request goes through PostJsonAsync with authentication on, and a null result from it
        // turns straight into a null token.
        string? result = await PostJsonAsync(url, new
        {
            file_name = fileName,
            file_size = fileSize,
            install_id = installID,
            client_version = logCtx.GetValueOrDefault("version", ""),
            os_version = logCtx.GetValueOrDefault("os_version", ""),
            os_arch = logCtx.GetValueOrDefault("os_arch", "")
        }, authenticated: true);
        if (result == null) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(result);
            JsonElement root = doc.RootElement;
            // A present, non-zero code gives null. An absent code is accepted as long as "data"
            // exists.
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0) return null;
            if (!root.TryGetProperty("data", out var d)) return null;
            // Missing fields fall back to "" and 0, so callers must check for an empty UploadUrl.
            // A non-numeric expires_at makes GetInt64 throw and the method returns null.
            return new DiagnosticUploadToken
            {
                UploadUrl = d.TryGetProperty("upload_url", out var u) ? (u.GetString() ?? "") : "",
                ObjectKey = d.TryGetProperty("object_key", out var ok) ? (ok.GetString() ?? "") : "",
                ExpiresAt = d.TryGetProperty("expires_at", out var e) ? e.GetInt64() : 0L
            };
        }
        catch (Exception ex)
        {
            Logger.Error($"[Diagnostics] FetchDiagnosticUploadTokenAsync 解析失败: {ex.Message}");
            return null;
        }
    }
}
