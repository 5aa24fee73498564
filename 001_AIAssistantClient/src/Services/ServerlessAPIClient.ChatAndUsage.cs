/*
 * Wraps the desktop client's HTTP calls to two configured base URLs. It covers compiling slides to
 * a PPTX, streaming a server-sent-events chat, recording usage, fetching tokens, uploading files,
 * forwarding proxy requests, and reading balance and usage data. Every request is built from
 * _config, passed through AddAuthHeaders, and sent on the shared _http client, except the chat
 * stream, which uses StreamHttp and reads incrementally. Most methods catch exceptions and turn a
 * non-success status, bad JSON or a nonzero business "code" into null, false, an empty list or a
 * Failure outcome, so callers must check results rather than rely on exceptions. Optional JSON
 * fields are read with TryGetProperty and fall back to 0, an empty string or null.
 */
using AIAssistantClient.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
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
/// Windows AI助手 — 阿里云 Serverless 函数 (pure-api) 客户端。
/// PPT 预览走前端 WASM 引擎，不走后端。
/// </summary>
public partial class ServerlessAPIClient
{
    /// <summary>Fire-and-forget 发送 JSON 体，返回 (状态码, 响应体)。失败返回 (0, null)。</summary>
    private async Task<(int StatusCode, string Body)> PostJsonWithBodyAsync(string url, object payload, bool authenticated = true)
    {
        // Any serialization, network or timeout exception lands in the catch and yields (0, null),
        // so a status of 0 means no HTTP response was received at all.
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
            };
            // With authenticated set to false the AddAuthHeaders step is skipped; nothing else
            // about the request changes.
            if (authenticated) AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // A non-success response is still returned with its status and full body; only the log
            // line is cut to the first 200 characters, so a 503 with a 1,000-character body logs
            // 200 of them.
            if (!resp.IsSuccessStatusCode)
                AIAssistantClient.Services.Logger.Warn($"[ServerlessAPI] HTTP {(int)resp.StatusCode} {GetApiName(url)} body={body.Substring(0, Math.Min(200, body.Length))}");
            return ((int)resp.StatusCode, body);
        }
        catch (Exception ex)
        {
            // Unlike the warning above, this log line carries the full URL, including any query
            // string, rather than the short name from GetApiName.
            AIAssistantClient.Services.Logger.Error($"[ServerlessAPI] 请求异常 {url}: {ex.GetType().Name}: {ex.Message}");
            return (0, null);
        }
    }

    private static string GetApiName(string url)
    {
        try
        {
            var uri = new Uri(url);
            return System.Web.HttpUtility.ParseQueryString(uri.Query)["action"]
                ?? uri.Segments.LastOrDefault()?.Trim('/') ?? "unknown";
        }
        catch { return "unknown"; }
    }

    private static string GetRoutePath(string url)
    {
        try { return new Uri(url).GetLeftPart(UriPartial.Path); }
        catch { return url; }
    }

    // ── PPT 导出（Windows 无 WASM 运行时，需后端编译）───────────

    /// <summary>POST /api/native/ppt/export_pptx — 幻灯 JSON 数组编译为 PPTX 字节。</summary>
    public async Task<byte[]> ExportPptxAsync(IEnumerable<string> slideJsons)
    {
        // Blank entries are dropped and the rest are joined verbatim, so each string must already
        // be a valid JSON value. Empty input or all-blank input returns null without sending a
        // request.
        var joined = string.Join(",", slideJsons.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrEmpty(joined)) return null;

        // ⚠️ Windows 不能用 PostJsonWithBodyAsync（返回 UTF-8 字符串），PPTX ZIP 是二进制
        var url = $"{_config.ApiBaseUrl}/api/native/ppt/export_pptx";
        // Built by hand so the slide strings become array elements rather than escaped JSON
        // strings; slides "{a}" and "{b}" become {"deck":[{a},{b}]}.
        var payload = "{\"deck\":[" + joined + "]}";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(req);

        try
        {
            // Allows up to 120 seconds. On timeout the cancellation exception falls into the catch
            // below and the method returns null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var resp = await _http.SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[ServerlessAPI] ExportPptx HTTP {(int)resp.StatusCode}");
                return null;
            }
            // The PPTX is read as bytes because text decoding would corrupt the ZIP data.
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[ServerlessAPI] ExportPptx 失败: " + ex.Message);
            return null;
        }
    }

    // ── 原生流式对话 SSE ────────────────────────────────

    /// <summary>
    /// 调用云跨端 `POST /api/native/chat/events` SSE 端点，不依赖浏览器/CDN。
    /// 服务端 extra_context 注入 system prompt，no_tools=true 确保纯文本聊天。
    /// </summary>
    public async Task StreamNativeChatAsync(
        string systemPrompt,
        IEnumerable<object> messages,
        int maxTokens,
        string businessModule,
        Action<string> onChunk,
        Action onComplete,
        Action<string> onError,
        CancellationToken ct)
    {
        // This endpoint hangs off ApiBaseUrl as a path, whereas several other calls here put an
        // action name in the query string.
        var url = $"{_config.ApiBaseUrl}/api/native/chat/events";

        // messages is materialized with ToArray so it serializes as a JSON array; no_tools and
        // no_save are always sent as true.
        var body = new Dictionary<string, object?>
        {
            ["messages"] = messages.ToArray(),
            ["max_tokens"] = maxTokens,
            ["extra_context"] = systemPrompt,
            ["no_tools"] = true,
            ["no_save"] = true,
            ["business_module"] = businessModule,
        };

        // The read loop runs on a pool thread. Because ct is also passed to Task.Run, a token
        // already cancelled before start makes the awaited task itself throw, bypassing the
        // catches inside.
        await Task.Run(async () =>
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(body),
                        Encoding.UTF8, "application/json")
                };
                AddAuthHeaders(req);
                // X-Client-OS is added without header validation and is the only header this
                // method sets directly.
                req.Headers.TryAddWithoutValidation("X-Client-OS", "windows");

                // ResponseHeadersRead lets the call return once headers arrive, so the body can be
                // read line by line instead of being buffered whole.
                using var resp = await StreamHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    // A 401 maps to the login-expired message; any other failure status reports
                    // only its number. onComplete is not called on this path.
                    onError(resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        ? "未登录或登录已过期"
                        : $"HTTP {(int)resp.StatusCode}");
                    return;
                }

                using var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);

                // Cancellation is checked only between lines, because ReadLineAsync here takes no
                // token; a blocked read ends only when data arrives or the stream closes.
                while (!reader.EndOfStream && !ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync();
                    if (line == null) break;
                    // Only lines beginning with "data: ", with the single space, are parsed;
                    // event, id and comment lines and blank separators are skipped.
                    if (!line.StartsWith("data: ")) continue;
                    // Strips the six-character prefix, so `data: {"type":"chunk","content":"Hi"}`
                    // leaves the JSON object.
                    var raw = line[6..];
                    // [DONE] does not end the loop; the stream finishes on a "done" event or at
                    // end of stream.
                    if (raw == "[DONE]" || string.IsNullOrEmpty(raw)) continue;

                    // The empty catch skips malformed JSON and non-string values. It also swallows
                    // any exception thrown by the callbacks inside the switch, so one bad line
                    // does not abort the stream.
                    try
                    {
                        using var doc = JsonDocument.Parse(raw);
                        var root = doc.RootElement;
                        // Events without a "type" field, and any type other than the three
                        // handled, are ignored.
                        if (!root.TryGetProperty("type", out var typeEl)) continue;
                        switch (typeEl.GetString())
                        {
                            case "chunk":
                                if (root.TryGetProperty("content", out var content))
                                    onChunk(content.GetString() ?? "");
                                break;
                            case "done":
                                // Returns right away so the fallback onComplete after the loop
                                // does not run a second time.
                                if (!ct.IsCancellationRequested) onComplete();
                                return;
                            case "error":
                                // A missing or null "content" falls back to the generic
                                // unknown-error text.
                                onError(root.TryGetProperty("content", out var errEl) ? errEl.GetString() ?? "未知错误" : "未知错误");
                                return;
                        }
                    }
                    catch { }
                }

                // Reached when the stream ends with no "done" or "error" event; this counts as
                // normal completion unless cancelled.
                if (!ct.IsCancellationRequested) onComplete();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Network and read failures end here. Cancellation is filtered by the clause
                // above, so a cancelled stream gets neither onError nor onComplete.
                onError(ex.Message);
            }
        }, ct);
    }

    // ── Auth helpers ────────────────────────────────────────────

    private void AddAuthHeaders(HttpRequestMessage request)
    {
        // ⚠️ 永远不附加 Authorization header
        // 门户登录态是 jwt cookie（云跨端 CloudBase WeChat 登录），可能是用户登录了非 devices
        // provider 的账号，此时附加 device_token 会导致云跨端 401（token 无效）
        // → 后端应该走 cookie auth
    }

    /// <summary>公开的 token 读取（供外部服务使用）。</summary>
    public string? GetCurrentToken() => _credentials.LoadDeviceToken();

    public string ApiBaseUrl => _config.ApiBaseUrl;

    // ── PPT 使用记录 ──────────────────────────────────────────

    /// <summary>PPT 生成成功后，POST /api/native/ppt_record 写使用记录。</summary>
    public async Task RecordPPTGenerationAsync(string title)
    {
        try
        {
            // With no union id configured, nothing is sent.
            if (string.IsNullOrEmpty(_config.UserUnionId)) return;

            var url = $"{_config.ApiBaseUrl}/api/native/ppt_record";
            var body = new { union_id = _config.UserUnionId, title };
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(req);
            // The response status is not inspected, so the caller cannot tell whether the record
            // was stored.
            await _http.SendAsync(req);
        }
        catch { } // 非关键路径：失败不影响主链路
    }

    /// <summary>
    /// 获取 BFP Token（用于图片搜索代理）。
    /// GET ?action=bfp_token
    /// </summary>
    public async Task<string?> FetchBfpTokenAsync()
    {
        try
        {
            // The action is passed as a query parameter on the base URL, not as a path.
            var url = $"{_config.ApiBaseUrl}?action=bfp_token";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);

            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "code" is tolerated, a nonzero one gives null, and a non-integer one
            // throws into the catch, which also gives null.
            if (root.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() != 0)
                return null;
            // The token is read from the root object, not from a "data" wrapper.
            return root.TryGetProperty("bfp_token", out var token) ? token.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 上传任务源文件（图片/PDF/Excel/ZIP 等）。
    /// 返回 file_key 供后续 create_task / create_product_task 引用。
    /// POST ?action=upload_file
    /// </summary>
    public async Task<string?> UploadFileAsync(string filePath)
    {
        var url = $"{_config.ApiBaseUrl}?action=upload_file";
        var fileName = Path.GetFileName(filePath);
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // The extension is lowercased first, so "Report.PDF" maps to application/pdf; every other
        // extension is sent as application/octet-stream.
        var mime = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".zip" => "application/zip",
            _ => "application/octet-stream",
        };

        byte[] fileBytes;
        // A file that cannot be read returns null before any request is built.
        try { fileBytes = await File.ReadAllBytesAsync(filePath); }
        catch { return null; }

        // The whole file is held in memory and posted under the form field "file" with its
        // original name.
        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(fileBytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(mime);
        form.Add(fileContent, "file", fileName);

        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        AddAuthHeaders(req);

        try
        {
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Unlike FetchBfpTokenAsync, "code" is required here: if it is missing, GetProperty
            // throws into the catch and the method returns null.
            if (root.GetProperty("code").GetInt32() != 0) return null;

            var data = root.GetProperty("data");
            // file_key takes precedence; image_key is used only when file_key is absent.
            if (data.TryGetProperty("file_key", out var fk))
                return fk.GetString();
            if (data.TryGetProperty("image_key", out var ik))
                return ik.GetString();
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 向飞书用户发送文件（复用现有飞书代理，不泄漏 App Secret）。
    /// </summary>
    public async Task<bool> SendFeishuFileAsync(string userId, string fileKey, string fileName)
    {
        // Only userId is checked; an empty fileKey or fileName is still sent.
        if (string.IsNullOrEmpty(userId)) return false;

        // Goes to TaskApiBaseUrl, not ApiBaseUrl, and nests the real operation name "send_file"
        // inside the body, with userId sent as a union_id receiver.
        var url = $"{_config.TaskApiBaseUrl}?action=feishu_proxy";
        var body = new Dictionary<string, object?>
        {
            ["action"] = "send_file",
            ["params"] = new Dictionary<string, string>
            {
                ["receive_id"] = userId,
                ["receive_id_type"] = "union_id",
                ["file_key"] = fileKey,
                ["file_name"] = fileName,
            },
        };
        var responseJson = await PostJsonAsync(url, body, true);
        if (responseJson == null) return false;

        // There is no try here, so a reply that is not JSON or has no integer "code" throws out to
        // the caller instead of returning false.
        using var doc = JsonDocument.Parse(responseJson);
        return doc.RootElement.GetProperty("code").GetInt32() == 0;
    }

    /// <summary>
    /// 代理 Anthropic /v1/messages 端点。
    /// forceflow_server key 持有在服务器端，客户端只传标准 Anthropic 请求体。
    /// 返回 Anthropic 格式响应 JSON 字符串，失败返回 null。
    /// </summary>
    public async Task<string?> ClaudeProxyAsync(string anthropicRequestBody)
    {
        // The caller's body is forwarded unchanged; nothing here validates or reshapes it.
        var url = $"{_config.TaskApiBaseUrl}?action=claude_proxy";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(anthropicRequestBody, Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(req);

        try
        {
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Error($"[ClaudeProxy] Serverless HTTP {(int)resp.StatusCode}: {body.Substring(0, Math.Min(200, body.Length))}");
                return null;
            }
            // 检查业务层 code（Aliyun 函数可能返回 HTTP 200 但 code 非零，表示 API 错误）
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Covers an HTTP 200 whose body has a nonzero "code": the message is logged and
                // null is returned. A body without "code", or one that is not JSON, passes through
                // unchanged.
                if (doc.RootElement.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() != 0)
                {
                    Logger.Error($"[ClaudeProxy] 业务错误: {(doc.RootElement.TryGetProperty("msg", out var msgEl) ? msgEl.GetString() : body)}");
                    return null;
                }
            }
            catch { /* JSON 解析失败保持原状 */ }
            return body;
        }
        catch (Exception ex)
        {
            Logger.Error($"[ClaudeProxy] 请求失败: {ex.Message}");
            return null;
        }
    }

    // ── Token 用量管理 ─────────────────────────────────────────

    private static double ParseCny(JsonElement el, string name)
    {
        // Accepts a JSON number or a numeric string parsed with invariant culture, so 1.25 and
        // "1.25" both give 1.25. A missing, null or unparsable value gives 0.0.
        if (!el.TryGetProperty(name, out var prop)) return 0.0;
        if (prop.ValueKind == JsonValueKind.Number) return prop.GetDouble();
        if (prop.ValueKind == JsonValueKind.String &&
            double.TryParse(prop.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
            return d;
        return 0.0;
    }

    /// <summary>读取 data 中 key 对应的数值（JsonNull/缺失返回 null）。
    /// daily_force_limit/daily_force_remaining 为 null 表示无限额度。</summary>
    private static int? GetIntOrNull(JsonElement el, string name)
    {
        // Only JSON numbers count, so the string "5" gives null. A fractional number or one
        // outside int range makes GetInt32 throw, which callers here catch.
        if (!el.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Number) return null;
        return prop.GetInt32();
    }

    /// <summary>从云跨端 API 获取今日使用量（GET /api/v2/balance/today_usage 用户级接口，已替代 devices_me）。</summary>
    public async Task<TokenUsageStats?> GetTokenUsageAsync(string? unionId)
    {
        // unionId only decides whether the call is made; the request itself does not carry it.
        if (string.IsNullOrEmpty(unionId)) return null;

        var url = $"{_config.ApiBaseUrl}/api/v2/balance/today_usage";
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                // 错误码诊断：记录状态码与响应体，避免 4xx/5xx 被静默忽略
                var body = await resp.Content.ReadAsStringAsync();
                Logger.Error($"[ForceUsage] HTTP {(int)resp.StatusCode} url={url} body={body.Substring(0, Math.Min(200, body.Length))}");
                return null;
            }
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return null;

            // balance 是 BalanceStatus 对象（country_balance/is_sufficient/day_force_*/message），
            // 是否可用看 is_sufficient=true（满足套餐门槛）。老的 JsonValueKind.True 判断已无意义
            var isActive = true;
            // isActive stays true unless "balance" is an object whose is_sufficient is a JSON
            // boolean; a missing or non-boolean flag leaves it true.
            if (data.TryGetProperty("balance", out var bal) &&
                bal.ValueKind == JsonValueKind.Object &&
                bal.TryGetProperty("is_sufficient", out var sufEl))
            {
                if (sufEl.ValueKind == JsonValueKind.True || sufEl.ValueKind == JsonValueKind.False)
                    isActive = sufEl.GetBoolean();
            }

            // If today_force_used or today_call_count exists but is not an integer, GetInt32
            // throws and the whole result becomes null through the catch.
            var usedForce = data.TryGetProperty("today_force_used", out var ti) ? ti.GetInt32() : 0;
            var limit = GetIntOrNull(data, "daily_force_limit");
            var remaining = GetIntOrNull(data, "daily_force_remaining");
            var cny = ParseCny(data, "today_cny_used");
            var calls = data.TryGetProperty("today_call_count", out var tc) ? tc.GetInt32() : 0;
            // is_unlimited is passed as null unless it is a JSON boolean, so callers can tell an
            // absent flag from false.
            return new TokenUsageStats(
                usedForce, limit, remaining, cny, calls, isActive,
                data.TryGetProperty("is_unlimited", out var un) && (un.ValueKind == JsonValueKind.True || un.ValueKind == JsonValueKind.False) ? un.GetBoolean() : null);
        }
        catch (Exception ex)
        {
            Logger.Error("[ForceUsage] 查询失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>余额汇总（GET /api/v2/balance/summary）：积分。失败返回 null。</summary>
    public async Task<UsageSummary?> FetchUsageSummaryAsync(string unionId)
    {
        if (string.IsNullOrEmpty(unionId)) return null;
        var url = $"{_config.ApiBaseUrl}/api/v2/balance/summary";
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Error($"[ForceUsage] HTTP {(int)resp.StatusCode} url={url} body={json.Substring(0, Math.Min(200, json.Length))}");
                return null;
            }
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return null;
            // A missing or null total_points is reported as 0 rather than failing the call.
            return new UsageSummary(GetIntOrNull(data, "total_points") ?? 0);
        }
        catch (Exception ex)
        {
            Logger.Error("[ForceUsage] 余额汇总查询失败: " + ex.Message);
            return null;
        }
    }

    // ── 生成中浮层：生效套餐标识图（已沉淀的跨端接口，勿擅自变更路径/响应结构）──

    /// <summary>拉取当前时段生效套餐（跨端接口 GET /api/v2/balance/vip_package）。认证头经 AddAuthHeaders（恒空）；门户已登录靠 Cookie 自动随请求。非 200/异常一律返回 Failure，绝不抛出。</summary>
    public async Task<VipPackageFetchOutcome> GetActiveVipPackagesAsync()
    {
        var url = VipPackageEndpoint(_config);
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return VipPackageFetchOutcome.Failure($"HTTP {(int)resp.StatusCode} {(body.Length > 300 ? body.Substring(0, 300) : body)}");
            // All classification of a successful response happens in ParseActiveVipPackage, which
            // takes a plain string.
            return ParseActiveVipPackage(body);
        }
        catch (Exception ex)
        {
            return VipPackageFetchOutcome.Failure(ex.Message);
        }
    }

    /// <summary>跨端接口路径拼接（单一真源：改此一处即可，切勿在调用方手拼字符串）。</summary>
    internal static string VipPackageEndpoint(ConfigManager config)
        => config.ApiBaseUrl + "/api/v2/balance/vip_package";

    /// <summary>解析 {code, data}：code==0 且 data 为对象 → Found；data:null → NoPackage；code 非 0 / 非 JSON 对象 → 保守 Failure（不显示图）。</summary>
    internal static VipPackageFetchOutcome ParseActiveVipPackage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return VipPackageFetchOutcome.Failure("响应不是 JSON 对象");
            // A missing or non-numeric "code" becomes -1 and so counts as a failure.
            var code = doc.RootElement.TryGetProperty("code", out var cEl) && cEl.ValueKind == JsonValueKind.Number
                ? cEl.GetInt32() : -1;
            if (code != 0)
            {
                // A "msg" that is not a string makes GetString throw, which the catch below turns
                // into a parse-failure outcome.
                var msg = doc.RootElement.TryGetProperty("msg", out var mEl) ? mEl.GetString() : "";
                return VipPackageFetchOutcome.Failure($"业务失败 code={code} msg={msg}");
            }
            // A missing "data", JSON null, an array or any other non-object all give NoPackage.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return VipPackageFetchOutcome.NoPackage(); // data:null = 当前无生效套餐 → 图永不出现
            // Missing fields become empty strings, so Found can carry an empty name, image or end
            // value.
            var name = data.TryGetProperty("packageName", out var n) ? n.GetString() ?? "" : "";
            var image = data.TryGetProperty("image", out var i) ? i.GetString() ?? "" : "";
            var end = data.TryGetProperty("effectiveEnd", out var e) ? e.GetString() ?? "" : "";
            return VipPackageFetchOutcome.Found(new VipActivePackage(name, image, end));
        }
        catch (Exception ex)
        {
            return VipPackageFetchOutcome.Failure("响应解析失败: " + ex.Message);
        }
    }

    /// <summary>下载标识图字节。非 200/异常 → null，绝不抛出。</summary>
    public async Task<byte[]?> DownloadImageBytesAsync(string url)
    {
        try
        {
            // A plain GET on the caller's URL; unlike the other requests, it does not go through
            // AddAuthHeaders.
            var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Error($"[VipPackage] 标识图标下载失败: HTTP {(int)resp.StatusCode} {url}");
                return null;
            }
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            Logger.Error($"[VipPackage] 标识图标下载异常: {url} {ex.Message}");
            return null;
        }
    }

    /// <summary>下载任意二进制（聊天里的生成图等）。非 200/异常 → null。</summary>
    public Task<byte[]?> FetchBinaryAsync(string url) => DownloadImageBytesAsync(url);

    /// <summary>从云跨端 API 获取今日所有调用记录。返回 (detailEnabled, 记录列表)。</summary>
    public async Task<(bool DetailEnabled, List<ApiCallRecord> Records)> GetTodayCallsAsync(string? unionId)
    {
        if (string.IsNullOrEmpty(unionId)) return (false, new List<ApiCallRecord>());
        // Only the first page of at most 100 transactions is requested; later records are not
        // fetched.
        var url = $"{_config.ApiBaseUrl}/api/v2/balance/transactions?current=1&size=100";
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return (false, new List<ApiCallRecord>());
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data))
                return (false, new List<ApiCallRecord>());
            // detailEnabled is true only for a JSON true; a missing field or a string "true" gives
            // false.
            var detailEnabled = data.TryGetProperty("detailEnabled", out var de) && de.ValueKind == JsonValueKind.True;
            if (!data.TryGetProperty("records", out var apiRecords))
                return (detailEnabled, new List<ApiCallRecord>());
            var result = new List<ApiCallRecord>();
            // If "records" is not an array, EnumerateArray throws, and the catch returns (false,
            // empty), losing detailEnabled.
            foreach (var item in apiRecords.EnumerateArray())
            {
                // Records without "calledAt" are dropped; every other field falls back to an empty
                // string or 0.
                if (item.TryGetProperty("calledAt", out var at))
                    result.Add(new ApiCallRecord(
                        at.GetString() ?? "",
                        item.TryGetProperty("category", out var ac) ? ac.GetString() ?? "" : "",
                        item.TryGetProperty("modelOrType", out var am) ? am.GetString() ?? "" : "",
                        item.TryGetProperty("businessModule", out var ab) ? ab.GetString() ?? "" : "",
                        item.TryGetProperty("inputTokens", out var ai) ? ai.GetInt32() : 0,
                        item.TryGetProperty("outputTokens", out var ao) ? ao.GetInt32() : 0,
                        item.TryGetProperty("forceCost", out var af) ? af.GetInt32() : 0,
                        ParseCny(item, "cnyAmount"),
                        item.TryGetProperty("detailLabel", out var adl) ? adl.GetString() ?? "" : "",
                        item.TryGetProperty("typeLabel", out var atl) ? atl.GetString() ?? "" : ""
                    ));
            }
            return (detailEnabled, result);
        }
        catch (Exception ex) { Logger.Error("[Transactions] 查询失败: " + ex.Message); return (false, new List<ApiCallRecord>()); }
    }

    /// <summary>从云跨端 API 获取近 N 天使用量（GET /api/v2/balance/usage_history 用户级接口，已替代 devices_me）。</summary>
    public async Task<List<UsageDayRecord>> GetUsageHistoryAsync(string? unionId, int days)
    {
        if (string.IsNullOrEmpty(unionId)) return new List<UsageDayRecord>();
        // days is inserted into the query as-is, with no range check here.
        var url = $"{_config.ApiBaseUrl}/api/v2/balance/usage_history?days={days}";
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<UsageDayRecord>();
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var dataEl) ||
                !dataEl.TryGetProperty("days", out var daysArr)) return new List<UsageDayRecord>();
            var result = new List<UsageDayRecord>();
            foreach (var item in daysArr.EnumerateArray())
            {
                var date = item.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
                // Entries with a missing or empty date are skipped, so the list can be shorter
                // than the number of days requested.
                if (string.IsNullOrEmpty(date)) continue;
                result.Add(new UsageDayRecord(
                    date,
                    item.TryGetProperty("force", out var f) ? f.GetInt32() : 0,
                    ParseCny(item, "cny"),
                    item.TryGetProperty("call_count", out var cc) ? cc.GetInt32() : 0
                ));
            }
            return result;
        }
        catch (Exception ex) { Logger.Error("[UsageHistory] 查询失败: " + ex.Message); return new List<UsageDayRecord>(); }
    }
}
