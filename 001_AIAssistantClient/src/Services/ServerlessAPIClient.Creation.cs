/*
 * Sends the client's creation-related requests to the backend and turns the replies into simple
 * results. It covers diagnostic-upload registration, prompt optimization and lyrics, goods search
 * and model pictures, saving models, presigned OSS uploads, text-to-image generation with status
 * polling, and the /client/creation and /client/design endpoints. Most methods build an
 * HttpRequestMessage on _config.ApiBaseUrl, add headers through AddAuthHeaders and often an
 * X-Union-Id header, then read the JSON envelope's code, data and detail with JsonDocument.
 * Failures are mostly logged and returned as null, false or an empty list. Exceptions reach
 * callers only from GenerateLyricsAsync and from CreationRequestAsync calls made with
 * throwOnApiError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 服务器 API 客户端：视频/图片生成、画布、定时提醒等
/// </summary>
public partial class ServerlessAPIClient
{
    /// <summary>
    /// Five-minute lifetime; being static, one value serves every instance of this partial class.
    /// </summary>
    private static readonly TimeSpan AllScenesTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Static map from a string key to a (timestamp, scene list) pair, shared by every instance of
    /// the class.
    /// </summary>
    private static readonly Dictionary<string, (DateTime, List<SceneHallItem>)> _expertSkillsCache = new();

    /// <summary>日志页「反馈问题」：编辑器本地 zip 经 OSS 直传后登记元数据。返回 log_id（归档目录名），失败返回 null。</summary>
    public async Task<string?> ReportDiagnosticUploadedAsync(string objectKey, long fileSize, string installId, string sessionId)
    {
        // Uses the action query-string form rather than a REST path, and posts through
        // PostJsonAsync, whose result is checked for null and then parsed as JSON.
        var url = _config.ApiBaseUrl + "?action=report_diagnostic_upload";
        // Version, OS version and architecture come from the shared diagnostic context;
        // GetValueOrDefault sends an empty string for any key the context lacks.
        var ctx = DiagnosticContextService.Shared.CreateLogContext();
        var json = await PostJsonAsync(url, new
        {
            object_key = objectKey,
            file_size = fileSize,
            install_id = installId,
            session_id = sessionId,
            version = ctx.GetValueOrDefault("version", ""),
            os_version = ctx.GetValueOrDefault("os_version", ""),
            os_arch = ctx.GetValueOrDefault("os_arch", "")
        });
        // A null reply from PostJsonAsync gives no log_id to return, so the registration counts as
        // failed.
        if (json == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing code counts as success and only a present nonzero code fails; a
            // non-numeric code makes GetInt32 throw, which the catch turns into null.
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0) return null;
            if (!root.TryGetProperty("data", out var data)) return null;
            // A log_id that is present but not a string makes GetString throw and ends as null
            // through the catch.
            return data.TryGetProperty("log_id", out var id) ? id.GetString() : null;
        }
        catch { return null; }
    }

    // ========================================================================
    // 智能设计能力（提示词优化 / 智能歌词）
    // ========================================================================

    /// <summary>
    /// 增强提示词开关。返回优化后的 prompt，失败返回 null（调用方回退原始输入）。
    /// POST /client/design/optimize-prompt
    /// </summary>
    public async Task<string?> OptimizeDesignPromptAsync(string capabilityId, string userPrompt)
    {
        // REST-style path under ApiBaseUrl, unlike the action-query form used for diagnostics.
        var url = $"{_config.ApiBaseUrl}/client/design/optimize-prompt";
        var bodyJson = JsonSerializer.Serialize(new { capability_id = capabilityId, user_prompt = userPrompt });
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(request);
        // X-Union-Id is attached only when the config holds a non-empty union id;
        // TryAddWithoutValidation skips header-format checks.
        var unionId = _config.UserUnionId;
        if (!string.IsNullOrEmpty(unionId))
            request.Headers.TryAddWithoutValidation("X-Union-Id", unionId);

        try
        {
            // The HTTP status is not checked, so an error status whose body still carries code 0
            // and data.optimized is returned as a success.
            var response = await _http.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // Unlike the diagnostic registration, code must be present and exactly 0 here; a body
            // without code returns null, so the caller keeps the original prompt.
            if (root.TryGetProperty("code", out var c) && c.GetInt32() == 0 &&
                root.TryGetProperty("data", out var data) &&
                data.TryGetProperty("optimized", out var optimized))
            {
                return optimized.GetString();
            }
            return null;
        }
        catch (Exception ex)
        {
            // Parse errors, network failures and non-integer codes all end here as null.
            Logger.Warn($"[Design] OptimizePrompt 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 智能歌词生成。返回歌词文本；后端返回 detail 时抛 DesignApiException，其他失败返回 null。
    /// POST /client/creation/lyrics
    /// </summary>
    public async Task<string?> GenerateLyricsAsync(string stylePrompt)
    {
        var url = $"{_config.ApiBaseUrl}/client/creation/lyrics";
        var bodyJson = JsonSerializer.Serialize(new { style_prompt = stylePrompt });
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
        };
        // This request carries only the AddAuthHeaders headers; no X-Union-Id is added.
        AddAuthHeaders(request);

        try
        {
            var response = await _http.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // There is no code check: any body with data.lyrics wins, even under an HTTP error
            // status.
            if (root.TryGetProperty("data", out var data) &&
                data.TryGetProperty("lyrics", out var lyrics))
            {
                return lyrics.GetString();
            }
            // detail is read only when lyrics are missing; a JSON null detail falls back to the
            // default message.
            if (root.TryGetProperty("detail", out var detail))
                throw new DesignApiException(detail.GetString() ?? "歌词生成失败，请稍后重试");
            // A body with neither data.lyrics nor detail gives a quiet null.
            return null;
        }
        catch (DesignApiException) { throw; }
        catch (Exception ex)
        {
            // The rethrow clause above lets the detail message reach the caller; every other
            // exception, including JSON parse errors, is logged and becomes null.
            Logger.Warn($"[Design] 智能歌词失败: {ex.Message}");
            return null;
        }
    }

    // ========================================================================
    // 商品搜索（视频创作「从商品生成」）
    // ========================================================================

    /// <summary>综合搜货号/款名/色系名称。</summary>
    public async Task<List<GoodsSummaryInfo>> SearchGoodsAsync(string keyword)
    {
        // The keyword is percent-encoded into a single query value, e.g. "a b&c" becomes
        // "a%20b%26c", so spaces, ampersands and non-ASCII text don't split the query.
        var encoded = Uri.EscapeDataString(keyword);
        var url = $"{_config.ApiBaseUrl}/client/goods/search?keyword={encoded}";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(request);
        var unionId = _config.UserUnionId;
        if (!string.IsNullOrEmpty(unionId))
            request.Headers.TryAddWithoutValidation("X-Union-Id", unionId);

        try
        {
            var response = await _http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or nonzero code yields an empty list, so callers can't tell "no matches"
            // apart from a rejected request.
            if (!root.TryGetProperty("code", out var code) || code.GetInt32() != 0)
                return new List<GoodsSummaryInfo>();
            if (!root.TryGetProperty("data", out var data))
                return new List<GoodsSummaryInfo>();

            var list = new List<GoodsSummaryInfo>();
            // EnumerateArray throws if data is not an array; the catch then returns an empty list.
            foreach (var item in data.EnumerateArray())
            {
                var goodsCode = GoodsStr(item, "goodsCode", "goods_code");
                var goodsName = GoodsStr(item, "goodsName", "goods_name");
                var picUrl = GoodsStr(item, "picUrl", "pic_url");
                // Items without a goods code are dropped; name and picture URL may be empty
                // strings.
                if (!string.IsNullOrEmpty(goodsCode))
                    list.Add(new GoodsSummaryInfo(goodsCode, goodsName, picUrl));
            }
            return list;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Goods] SearchGoods 失败: {ex.Message}");
            return new List<GoodsSummaryInfo>();
        }
    }

    // ========================================================================
    // 模特示范图（衣柜图片库）
    // ========================================================================

    /// <summary>拉某商品的色系模特实拍图列表。</summary>
    public async Task<List<GoodsPictureInfo>> GetGoodsPicturesAsync(string goodsCode)
    {
        // goodsCode is escaped as one path segment, so a code containing '/' does not add a
        // segment to the route.
        var url = $"{_config.ApiBaseUrl}/client/goods/{Uri.EscapeDataString(goodsCode)}/pictures";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(request);
        var unionId = _config.UserUnionId;
        if (!string.IsNullOrEmpty(unionId))
            request.Headers.TryAddWithoutValidation("X-Union-Id", unionId);

        try
        {
            var response = await _http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("code", out var code) || code.GetInt32() != 0)
                return new List<GoodsPictureInfo>();
            if (!root.TryGetProperty("data", out var data))
                return new List<GoodsPictureInfo>();

            var list = new List<GoodsPictureInfo>();
            foreach (var item in data.EnumerateArray())
            {
                var colorCode = GoodsStr(item, "colorCode", "color_code");
                var colorName = GoodsStr(item, "colorName", "color_name");
                // The color name falls back to the color code when it is missing or empty.
                if (string.IsNullOrEmpty(colorName)) colorName = colorCode;
                var isMain = GoodsBool(item, "isMainColor", "is_main_color");
                var picUrl = GoodsStr(item, "picUrl", "pic_url");
                // picType 可能是字符串或整数，缺省为 "1"；兼容 snake_case
                string picType;
                // The camelCase key is tried first, and the snake_case key is read only when the
                // camelCase one is absent.
                if (item.TryGetProperty("picType", out var pt) || item.TryGetProperty("pic_type", out pt))
                {
                    // For example "picType": 2 becomes "2", "picType": "3" stays "3", and null, a
                    // boolean or an absent key become "1"; a fractional number such as 2.5 makes
                    // GetInt32 throw, and the catch discards the whole list.
                    picType = pt.ValueKind == JsonValueKind.String ? (pt.GetString() ?? "1")
                              : pt.ValueKind == JsonValueKind.Number ? pt.GetInt32().ToString()
                              : "1";
                }
                else picType = "1";
                // Pictures without a URL are skipped.
                if (!string.IsNullOrEmpty(picUrl))
                    list.Add(new GoodsPictureInfo(colorCode, colorName, isMain, picUrl, picType));
            }
            return list;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Goods] GetGoodsPictures 失败: {ex.Message}");
            return new List<GoodsPictureInfo>();
        }
    }

    /// <summary>
    /// Returns "" rather than null; a camelCase key holding a non-string falls through to the
    /// snake_case key, so {"goodsCode": 123, "goods_code": "A1"} yields "A1".
    /// </summary>
    private static string GoodsStr(JsonElement item, string camel, string snake)
    {
        if (item.TryGetProperty(camel, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        if (item.TryGetProperty(snake, out v) && v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        return "";
    }
    /// <summary>
    /// Unlike GoodsStr, a present camelCase key decides the result even when it isn't a boolean, so
    /// {"isMainColor": 1, "is_main_color": true} yields false.
    /// </summary>
    private static bool GoodsBool(JsonElement item, string camel, string snake)
    {
        if (item.TryGetProperty(camel, out var v)) return v.ValueKind == JsonValueKind.True;
        if (item.TryGetProperty(snake, out v)) return v.ValueKind == JsonValueKind.True;
        return false;
    }

    // ========================================================================
    // 造型库图片库（我的模特）
    // ========================================================================

    /// <summary>保存造型到造型库。成功返回 true。</summary>
    public async Task<bool> SaveModelAsync(string name, string imageUrl, string? thumbnailUrl,
                                           IReadOnlyList<string>? tags, Dictionary<string, object?>? character)
    {
        var url = $"{_config.ApiBaseUrl}/client/creation/modelLibrary";
        // name and imageUrl are always sent; the optional fields below are added only when they
        // hold something, so empty tags or character maps are left out instead of sent empty.
        var bodyDict = new Dictionary<string, object?> { ["name"] = name, ["imageUrl"] = imageUrl };
        if (!string.IsNullOrEmpty(thumbnailUrl)) bodyDict["thumbnailUrl"] = thumbnailUrl;
        if (tags != null && tags.Count > 0) bodyDict["tags"] = tags;
        if (character != null && character.Count > 0) bodyDict["character"] = character;

        // Keys are written exactly as given in the dictionary, so the body uses camelCase here
        // while most other bodies in this file use snake_case.
        var bodyJson = JsonSerializer.Serialize(bodyDict);
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(request);
        var unionId = _config.UserUnionId;
        if (!string.IsNullOrEmpty(unionId))
            request.Headers.TryAddWithoutValidation("X-Union-Id", unionId);

        try
        {
            var resp = await _http.SendAsync(request);
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // Success needs both a 2xx status and code 0; a missing code means false here, unlike
            // the diagnostic path.
            return resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("code", out var code) && code.GetInt32() == 0;
        }
        catch (Exception ex)
        {
            // A non-JSON body, for example an HTML error page, ends here as false.
            Logger.Warn($"[ModelLibrary] SaveModel 失败: {ex.Message}");
            return false;
        }
    }

    // ========================================================================
    // 图生视频：OSS presigned PUT 上传
    // ========================================================================

    /// <summary>请求 presigned URL → PUT 直传。返回 oss_url，失败返回 null。</summary>
    public async Task<string?> VideoUploadToOSSAsync(byte[] fileData, string fileName, string mimeType)
    {
        // 向服务器请求 presigned URL
        var presignUrl = $"{_config.ApiBaseUrl}/client/creation/upload_url";
        // type comes from the MIME prefix: "image/png" gives image, "audio/mpeg" gives audio, and
        // anything else, even "application/pdf", is sent as video.
        var reqBody = JsonSerializer.Serialize(new
        {
            type = mimeType.StartsWith("image/") ? "image" : (mimeType.StartsWith("audio/") ? "audio" : "video"),
            fileName = fileName,
            contentType = mimeType
        });

        var reqMsg = new HttpRequestMessage(HttpMethod.Post, presignUrl)
        {
            Content = new StringContent(reqBody, Encoding.UTF8, "application/json")
        };
        // The presign request carries only the AddAuthHeaders headers, without X-Union-Id.
        AddAuthHeaders(reqMsg);
        // Declared outside the try so both values survive into the separate PUT step below.
        string? uploadUrl;
        string? ossUrl;
        try
        {
            var presignResp = await _http.SendAsync(reqMsg);
            var presignJson = await presignResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(presignJson);
            var root = doc.RootElement;
            // There is no code check; only data.uploadUrl and data.ossUrl decide success, and both
            // must be present strings.
            if (!root.TryGetProperty("data", out var data)) return null;
            uploadUrl = data.TryGetProperty("uploadUrl", out var u) ? u.GetString() : null;
            ossUrl = data.TryGetProperty("ossUrl", out var o) ? o.GetString() : null;
            if (uploadUrl == null || ossUrl == null) return null;
        }
        catch (Exception ex)
        {
            Logger.Error("[Video] presign 失败: " + ex.Message);
            return null;
        }

        // PUT 直传 OSS
        try
        {
            // A separate client with a 120-second timeout sends the PUT, so the upload URL gets
            // none of this service's auth headers; the client is disposed once the upload ends.
            using var ossClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            var ossMsg = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
            {
                Content = new ByteArrayContent(fileData)
            };
            // Content-Type matches the contentType declared when the upload URL was requested.
            ossMsg.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            var ossResp = await ossClient.SendAsync(ossMsg);
            // Returns the ossUrl from the presign reply, not the upload URL; a non-2xx PUT gives
            // null.
            return ossResp.IsSuccessStatusCode ? ossUrl : null;
        }
        catch (Exception ex)
        {
            Logger.Error("[Video] OSS PUT 失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>生成图片（文生图）</summary>
    public async Task<GeneratedImageResult?> GenerateImageAsync(string prompt)
    {
        // Without a union id no request is made and the result is null; the id travels in the body
        // here, not as a header.
        var unionId = _config.UserUnionId;
        if (string.IsNullOrEmpty(unionId))
            return null;

        var requestUrl = $"{_config.ApiBaseUrl}/api/native/generate_image";
        // Anonymous-object property names come from the variable names, so the JSON keys are
        // unionId, prompt and autoSave.
        var bodyJson = JsonSerializer.Serialize(new { unionId, prompt, autoSave = true });

        var request = new HttpRequestMessage(HttpMethod.Post, requestUrl)
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
        };

        // 自定义超时（180秒）
        using var customHttp = ApiHttp.Create(TimeSpan.FromSeconds(180), true);

        try
        {
            // The client from ApiHttp.Create serves both this call and the polling, and its using
            // scope covers the await on PollImageStatusAsync, so it stays open for the whole poll.
            var response = await customHttp.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Logs at most the first 200 characters of the body; Math.Min keeps the slice
                // inside the string.
                Logger.Error($"[GenerateImage] HTTP {(int)response.StatusCode}: {responseJson[..Math.Min(200, responseJson.Length)]}");
                return null;
            }

            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;

            // 后端错误响应 {"detail": "..."}
            if (root.TryGetProperty("detail", out var detail))
            {
                // A detail property counts as failure even under a 2xx status.
                Logger.Warn($"[GenerateImage] API error: {detail.GetString()}");
                return null;
            }

            // 异步受理响应 {"taskId": "..."}
            // → 轮询 /api/native/generate_image/status/<id> 直到 succeeded/failed/超时
            if (root.TryGetProperty("taskId", out var taskProp))
            {
                // A null or empty taskId falls through to ParseImageResult, which then looks for
                // inline image fields.
                var taskId = taskProp.GetString();
                if (!string.IsNullOrEmpty(taskId))
                {
                    Logger.Info($"[GenerateImage] 异步受理 taskId={taskId}，开始轮询");
                    return await PollImageStatusAsync(customHttp, taskId);
                }
            }

            // Synchronous reply: the image is read from the top-level oss_url or image_base64.
            return ParseImageResult(root);
        }
        catch (Exception ex)
        {
            Logger.Error($"[GenerateImage] 请求失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>异步图片生成的客户端轮询。
    /// succeeded/failed 时返回，其余状态续查；
    /// 客户端持有 5min 总预算，超出视为超时。</summary>
    private async Task<GeneratedImageResult?> PollImageStatusAsync(HttpClient http, string taskId)
    {
        // taskId is escaped as a single path segment.
        var statusUrl = $"{_config.ApiBaseUrl}/api/native/generate_image/status/{Uri.EscapeDataString(taskId)}";
        // The deadline is checked only at the top of the loop, so a request that starts just
        // before it may finish after it.
        var deadline = DateTime.UtcNow.AddSeconds(ImagePollBudgetSeconds);
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before each request, so the first status check happens one interval
            // after the task is accepted.
            await Task.Delay(ImagePollIntervalMs);
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, statusUrl);
                // A new message is built each round because an HttpRequestMessage can't be sent
                // twice, and headers are reapplied each time, which lets the next round recover
                // after a 401.
                AddAuthHeaders(req);
                var resp = await http.SendAsync(req);
                // 401 → 下一轮重新注入鉴权后续查
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Logger.Warn($"[GenerateImage] 轮询 401，重新注入鉴权后续查 taskId={taskId}");
                    // A 401, like any other non-success status below, does not end the loop; only
                    // the deadline does.
                    continue;
                }
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[GenerateImage] 轮询 HTTP {(int)resp.StatusCode}，续查 taskId={taskId}");
                    continue;
                }
                using var doc = JsonDocument.Parse(body);
                var st = doc.RootElement;
                // A missing or null status becomes "", which falls through to the next round just
                // like "pending".
                var status = st.TryGetProperty("status", out var sp) ? (sp.GetString() ?? "") : "";
                switch (status)
                {
                    case "succeeded":
                        // The succeeded payload is read with the same rules as a synchronous
                        // reply, so it can still yield null if it has neither oss_url nor
                        // image_base64.
                        return ParseImageResult(st);
                    case "failed":
                        var err = st.TryGetProperty("error", out var ep) ? ep.GetString() : null;
                        Logger.Error($"[GenerateImage] 生成失败 taskId={taskId}: {err}");
                        // Failure returns a result carrying ErrorMessage instead of null, so
                        // callers can show the backend text or the default.
                        return new GeneratedImageResult { ErrorMessage = err ?? "图片生成失败，请重试" };
                    // "pending" 或未知值 → 继续轮询
                }
            }
            catch (Exception ex)
            {
                // Parse errors and network exceptions also keep polling; for example a succeeded
                // reply with malformed base64 throws in ParseImageResult and is polled again.
                Logger.Warn($"[GenerateImage] 轮询瞬时异常，续查 taskId={taskId}: {ex.Message}");
                continue;
            }
        }
        Logger.Error($"[GenerateImage] 轮询超时（{ImagePollBudgetSeconds}s）taskId={taskId}");
        // A timeout likewise returns an error result, not null.
        return new GeneratedImageResult { ErrorMessage = "图片生成超时，请稍后重试" };
    }

    private static GeneratedImageResult? ParseImageResult(JsonElement root)
    {
        // mime_type defaults to image/jpeg when it is missing or null.
        var mimeType = root.TryGetProperty("mime_type", out var mtEl) ? (mtEl.GetString() ?? "image/jpeg") : "image/jpeg";

        // oss_url is preferred; image_base64 is consulted only when oss_url is missing or null.
        if (root.TryGetProperty("oss_url", out var ossEl))
        {
            var ossUrl = ossEl.GetString();
            if (ossUrl != null)
                return new GeneratedImageResult { MimeType = mimeType, OssUrl = ossUrl };
        }
        if (root.TryGetProperty("image_base64", out var imgEl))
        {
            var b64 = imgEl.GetString();
            if (b64 != null)
            {
                // Convert.FromBase64String throws FormatException on malformed input; callers'
                // catch blocks absorb it.
                var imageData = Convert.FromBase64String(b64);
                return new GeneratedImageResult { MimeType = mimeType, ImageData = imageData };
            }
        }

        // null here means a success reply that carried no image data at all.
        Logger.Warn("[GenerateImage] Response has neither oss_url nor image_base64");
        return null;
    }

    // ========================================================================
    // 创作：图片 / 视频 / 音乐 / 音频 生成、状态、历史（/client/creation/...）
    // ========================================================================

    /// <summary>图片类创作提交。返回 data（含 taskId）；后端拒绝时抛 DesignApiException。</summary>
    public Task<JsonElement?> DesignGenerateAsync(Dictionary<string, object?> body) =>
        CreationRequestAsync(HttpMethod.Post, "/client/creation/generate", body, throwOnApiError: true);

    /// <summary>按历史记录原参数重新生成，返回 (新 taskId, 能力 Id)。</summary>
    public async Task<(string?, string?)> DesignRegenerateAsync(string taskId)
    {
        // throwOnApiError lets backend rejections reach the caller as exceptions.
        var data = await CreationRequestAsync(HttpMethod.Post, "/client/creation/regenerate",
            new Dictionary<string, object?> { ["taskId"] = taskId }, throwOnApiError: true);
        // A null data node maps to (null, null) rather than an exception.
        if (data == null) return (null, null);
        return (JsonRead.Str(data.Value, "taskId"), JsonRead.Str(data.Value, "capability"));
    }

    /// <summary>创作历史分页（records / pages / current）。</summary>
    public Task<JsonElement?> DesignHistoryAsync(int page, int size, string? capability, bool favoriteOnly, string? startDate, string? endDate)
    {
        // page is sent as the current parameter; the optional filters are appended only when set,
        // and favorite is only ever sent as true.
        var path = $"/client/creation/history?current={page}&size={size}";
        if (!string.IsNullOrEmpty(capability)) path += "&capability=" + Uri.EscapeDataString(capability);
        if (favoriteOnly) path += "&favorite=true";
        if (!string.IsNullOrEmpty(startDate)) path += "&startDate=" + Uri.EscapeDataString(startDate);
        if (!string.IsNullOrEmpty(endDate)) path += "&endDate=" + Uri.EscapeDataString(endDate);
        // GET without throwOnApiError, so any failure comes back as null.
        return CreationRequestAsync(HttpMethod.Get, path);
    }

    /// <summary>POST ?action={action} 形式的设计接口（design_task_status / design_history_pending）。返回 data，失败 null。</summary>
    public async Task<JsonElement?> PostDesignAsync(string action, Dictionary<string, object?> body)
    {
        var json = await PostJsonAsync(_config.ApiBaseUrl + "?action=" + action, body);
        if (json == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Same envelope rule as the diagnostic registration: an absent code passes, only a
            // present nonzero one fails.
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0) return null;
            // Clone detaches data from the document that is disposed on return; without it the
            // element could not be read after this method exits.
            return root.TryGetProperty("data", out var data) ? data.Clone() : (JsonElement?)null;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Design] {action} 解析失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>data 本身是数组，或 data.key 是数组；都不是时为 null。</summary>
    private static JsonElement? ArrayOf(JsonElement data, string key)
        => data.ValueKind == JsonValueKind.Array ? data
            : data.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a : null;

    /// <summary>当前租户可用的设计能力（远端清单与本地 All 合并；未知 Id 丢弃）。失败返回 null。</summary>
    public async Task<List<DesignCapability>?> FetchDesignCapabilitiesAsync(string tenantCode)
    {
        // tenantCode is sent as the tenant_id query parameter.
        var data = await CreationRequestAsync(HttpMethod.Get, "/client/design/capabilities?tenant_id=" + Uri.EscapeDataString(tenantCode));
        if (data == null) return null;
        // data may be the array itself or an object holding it under capabilities; any other shape
        // gives null.
        if (ArrayOf(data.Value, "capabilities") is not { } arr) return null;
        var list = new List<DesignCapability>();
        foreach (var c in arr.EnumerateArray())
        {
            // A missing "enabled" counts as enabled; only an explicit false marks the tool coming soon.
            var cap = DesignCapability.Merge(JsonRead.Str(c, "id"), JsonRead.Str(c, "name"), JsonRead.Str(c, "group"),
                !(c.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False),
                c.TryGetProperty("supports4K", out var k4) && k4.ValueKind == JsonValueKind.True);
            // Entries for which Merge returns null are skipped; supports4K is true only for a
            // literal JSON true.
            if (cap != null) list.Add(cap);
        }
        return list;
    }

    /// <summary>能力下的设计模板；参数控件本端不支持的记入 DroppedParamKeys。失败返回 null。</summary>
    public async Task<List<DesignTemplate>?> FetchDesignTemplatesAsync(string capabilityId)
    {
        var data = await CreationRequestAsync(HttpMethod.Get, "/client/design/templates?capability=" + Uri.EscapeDataString(capabilityId));
        if (data == null) return null;
        // Same shape rule as capabilities, with the array under templates.
        if (ArrayOf(data.Value, "templates") is not { } arr) return null;
        var list = new List<DesignTemplate>();
        foreach (var t in arr.EnumerateArray())
        {
            var parms = new List<SceneParam>();
            var dropped = new List<string>();
            if (t.TryGetProperty("params", out var pa) && pa.ValueKind == JsonValueKind.Array)
                foreach (var p in pa.EnumerateArray())
                {
                    var key = JsonRead.Str(p, "key");
                    var control = JsonRead.Str(p, "control");
                    // Params without a key are skipped without being listed in dropped.
                    if (key.Length == 0) continue;
                    // An unsupported control records the key in dropped so callers can see which
                    // template params this client can't render.
                    if (!SceneParamControls.IsSupported(control)) { dropped.Add(key); continue; }
                    var opts = new List<SceneParamOption>();
                    if (p.TryGetProperty("options", out var op) && op.ValueKind == JsonValueKind.Array)
                        foreach (var o in op.EnumerateArray())
                        {
                            // Options with an empty value are skipped, and an option without a
                            // label shows its value instead.
                            var v = OptionText(o, "value"); if (string.IsNullOrEmpty(v)) continue;
                            var l = OptionText(o, "label"); opts.Add(new SceneParamOption(v, string.IsNullOrEmpty(l) ? v : l));
                        }
                    var label = JsonRead.Str(p, "label");
                    // The display label falls back to the key; required is true only for a literal
                    // JSON true.
                    parms.Add(new SceneParam(key, label.Length == 0 ? key : label, control,
                        p.TryGetProperty("required", out var rq) && rq.ValueKind == JsonValueKind.True,
                        OptionText(p, "default"), JsonRead.Str(p, "placeholder"), JsonRead.Str(p, "phrase"), opts));
                }
            // The capability comes from the argument, not the JSON; sortOrder defaults to 0 when
            // missing or not a number.
            list.Add(new DesignTemplate(JsonRead.Str(t, "key"), capabilityId, JsonRead.Str(t, "displayName"),
                JsonRead.Str(t, "oneLiner"), JsonRead.Str(t, "coverUrl"), JsonRead.Str(t, "sourceImage"),
                t.TryGetProperty("sortOrder", out var so) && so.ValueKind == JsonValueKind.Number ? so.GetInt32() : 0,
                parms, dropped));
        }
        return list;
    }

    /// <summary>删除一条创作历史（DELETE /client/creation/history，参数走 query，同收藏取消）。成功返回 true。</summary>
    public async Task<bool> DesignDeleteHistoryAsync(string taskId, string imageUrl)
    {
        // Both values go in the query with no body; success is judged only by a non-null data
        // node, so a success reply without data reads as false.
        var data = await CreationRequestAsync(HttpMethod.Delete,
            $"/client/creation/history?taskId={Uri.EscapeDataString(taskId)}&imageUrl={Uri.EscapeDataString(imageUrl)}");
        return data != null;
    }

    /// <summary>
    /// The generate endpoints pass throwOnApiError so quota and backend rejections surface; the
    /// status and history wrappers return null on any failure.
    /// </summary>
    public Task<JsonElement?> VideoGenerateAsync(Dictionary<string, object?> body) =>
        CreationRequestAsync(HttpMethod.Post, "/client/creation/video/generate", body, throwOnApiError: true);

    public Task<JsonElement?> VideoTaskStatusAsync(string taskId) =>
        CreationRequestAsync(HttpMethod.Get, "/client/creation/video/status/" + Uri.EscapeDataString(taskId));

    public Task<JsonElement?> MusicGenerateAsync(Dictionary<string, object?> body) =>
        CreationRequestAsync(HttpMethod.Post, "/client/creation/music/generate", body, throwOnApiError: true);

    public Task<JsonElement?> MusicTaskStatusAsync(string taskId) =>
        CreationRequestAsync(HttpMethod.Get, "/client/creation/music/status/" + Uri.EscapeDataString(taskId));

    /// <summary>
    /// Music history puts the union id in the query, in addition to any X-Union-Id header
    /// CreationRequestAsync adds.
    /// </summary>
    public Task<JsonElement?> MusicHistoryAsync(string unionId, int page) =>
        CreationRequestAsync(HttpMethod.Get, $"/client/creation/music/history?unionId={Uri.EscapeDataString(unionId)}&current={page}");

    public Task<JsonElement?> AudioGenerateAsync(Dictionary<string, object?> body) =>
        CreationRequestAsync(HttpMethod.Post, "/client/creation/audio/generate", body, throwOnApiError: true);

    public Task<JsonElement?> AudioTaskStatusAsync(string taskId) =>
        CreationRequestAsync(HttpMethod.Get, "/client/creation/audio/status/" + Uri.EscapeDataString(taskId));

    /// <summary>
    /// Audio history sends only the page number, with no size parameter, unlike the design history.
    /// </summary>
    public Task<JsonElement?> AudioHistoryAsync(int page) =>
        CreationRequestAsync(HttpMethod.Get, $"/client/creation/audio/history?current={page}");

    /// <summary>GET /client/creation/audio/languages — 音频可选语言。失败返回空列表（调用方用 Fallback）。</summary>
    public async Task<List<AudioLanguageItem>> FetchAudioLanguagesAsync()
    {
        // The list is created first so every failure path returns an empty list, never null.
        var list = new List<AudioLanguageItem>();
        var data = await CreationRequestAsync(HttpMethod.Get, "/client/creation/audio/languages");
        if (data is not { } d) return list;
        // Entries that AudioLanguageItem.FromJson rejects with null are skipped.
        if (ArrayOf(d, "languages") is { } arr)
            foreach (var l in arr.EnumerateArray())
                if (AudioLanguageItem.FromJson(l) is { } item) list.Add(item);
        return list;
    }

    /// <summary>商品详情长图：可选模块清单。</summary>
    public Task<JsonElement?> ProductDetailModulesAsync() =>
        CreationRequestAsync(HttpMethod.Get, "/client/creation/product-detail/modules");

    /// <summary>商品详情长图：按卖点 + 模块生成分屏方案。</summary>
    public Task<JsonElement?> ProductDetailPlanAsync(Dictionary<string, object?> body) =>
        CreationRequestAsync(HttpMethod.Post, "/client/creation/product-detail/plan", body);

    /// <summary>窗口激活对账：服务端已出片、客户端还未确认的 taskId。失败返回空列表。</summary>
    public async Task<List<string>> FetchPendingCreationResultsAsync()
    {
        var ids = new List<string>();
        var data = await CreationRequestAsync(HttpMethod.Get, "/client/creation/pending-results");
        if (data is not { } d) return ids;
        if (ArrayOf(d, "taskIds") is { } arr)
            foreach (var t in arr.EnumerateArray())
                if (t.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(t.GetString())) ids.Add(t.GetString()!);
        return ids;
    }

    /// <summary>确认已处理的出片结果，服务端不再下发。</summary>
    public Task AckPendingCreationResultsAsync(List<string> taskIds) =>
        CreationRequestAsync(HttpMethod.Post, "/client/creation/pending-results/ack",
            new Dictionary<string, object?> { ["taskIds"] = taskIds });

    /// <summary>
    /// 创作接口统一请求：返回 data 节点 Clone（code 缺省按成功）。
    /// throwOnApiError 时，后端拒绝（HTTP 429 + error=quota_exceeded → QuotaExceededException；
    /// 其余带 detail/msg/error 文案 → DesignApiException）向上抛；其他失败一律返回 null。
    /// </summary>
    private async Task<JsonElement?> CreationRequestAsync(HttpMethod method, string path, object? body = null, bool throwOnApiError = false)
    {
        // path is appended directly to ApiBaseUrl, so it must begin with '/' and already carry any
        // escaped query string.
        var request = new HttpRequestMessage(method, _config.ApiBaseUrl + path);
        // Content is attached only when a body is given, so the GET and DELETE calls go out
        // without one.
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        AddAuthHeaders(request);
        var unionId = _config.UserUnionId;
        if (!string.IsNullOrEmpty(unionId))
            request.Headers.TryAddWithoutValidation("X-Union-Id", unionId);

        try
        {
            var response = await _http.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // ok needs a 2xx status; a missing or non-numeric code counts as success, so HTTP 200
            // {"code":"E1","data":{}} is ok while HTTP 200 {"code":5} is not.
            var ok = response.IsSuccessStatusCode
                && (!root.TryGetProperty("code", out var c) || c.ValueKind != JsonValueKind.Number || c.GetInt32() == 0);
            // A success envelope without data still returns null and never throws, because the
            // second throw below requires !ok.
            if (ok && root.TryGetProperty("data", out var data))
                return data.Clone();
            // The error text comes from error, and the message is taken from detail, then msg,
            // then message, whichever is first non-empty.
            var error = JsonRead.Str(root, "error");
            var message = JsonRead.Str(root, "detail");
            if (message.Length == 0) message = JsonRead.Str(root, "msg");
            if (message.Length == 0) message = JsonRead.Str(root, "message");
            Logger.Warn($"[Design] {method} {path} HTTP {(int)response.StatusCode} {error} {message}");
            if (throwOnApiError)
            {
                // For example HTTP 429 with error "quota_exceeded" and detail "X" throws
                // QuotaExceededException("X"), while the same status with another error value goes
                // on to DesignApiException.
                if ((int)response.StatusCode == 429 && error == "quota_exceeded")
                    throw new QuotaExceededException(message.Length > 0 ? message : "额度已用尽");
                // A rejection with neither message nor error, such as HTTP 500 with an empty JSON
                // object, returns null even when throwing was requested.
                if (!ok && (message.Length > 0 || error.Length > 0))
                    throw new DesignApiException(message.Length > 0 ? message : error);
            }
            return null;
        }
        catch (DesignApiException) { throw; }
        catch (Exception ex)
        {
            // Network failures, timeouts and non-JSON bodies end here as null, even when
            // throwOnApiError is set.
            Logger.Warn($"[Design] {method} {path} 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Nested in the partial class, so outside code names it
    /// ServerlessAPIClient.ChatAttachmentUploadResult; every property is nullable and init-only.
    /// </summary>
    public sealed class ChatAttachmentUploadResult
    {
        public string? OssUrl { get; init; }
        public string? QuotaMessage { get; init; }
        public string? FailureReason { get; init; }
    }

}
