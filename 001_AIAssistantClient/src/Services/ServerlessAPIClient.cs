/*
 * Handles the client's calls to the serverless HTTP API. It covers three areas: sign-in (OAuth
 * code exchange, phone verification code, Feishu QR session), the worker task queue (long poll,
 * result report, screenshot upload, tool results), and confirm/reject of sensitive actions from a
 * confirmation card. Each method builds a URL from ConfigManager's base addresses and sends
 * through the shared _http client. It then reads the reply envelope with JsonDocument, where a
 * numeric code of 0, or an ok of literal true, marks success. The sign-in calls go out
 * unauthenticated and hand back device_id and device_token. The task and confirmation calls go
 * through AddAuthHeaders or authenticated: true. Most failures come back as null, false or a
 * display message instead of an exception.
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
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Serverless PHP API 客户端
    /// 无状态，每次请求自带设备令牌
    /// </summary>
    public partial class ServerlessAPIClient
    {
        private readonly HttpClient _http;
        private readonly ConfigManager _config;
        private readonly CredentialManager _credentials;
        private HttpClient? _streamHttp;
        private static (string, DateTime, List<SceneHallItem>)? _allScenesCache;
        private const string StorageQuotaErrorCode = "storage_quota_exceeded";
        private const string StorageQuotaFallbackMessage = "存储空间已满，无法再上传新文件。可以到「我的资料库」删掉不用的内容腾出空间。（AI 生成不受影响，照常可用）";
        private const int ImagePollIntervalMs = 2000;
        private const int ImagePollBudgetSeconds = 300;

        /// <summary>当前激活的租户标识（来自 ConfigManager.TenantCode）；SwitchTenantAsync 成功后立即返回新值，使后续轮询/上报立刻走新租户隔离。</summary>
        public string TenantCode => _config.TenantCode ?? "";
        /// <summary>
        /// Built on first access through ??= and then reused. It is given Timeout.InfiniteTimeSpan
        /// instead of the 60 seconds given to _http.
        /// </summary>
        private HttpClient StreamHttp => _streamHttp ??= ApiHttp.Create(Timeout.InfiniteTimeSpan, true);

        /// <summary>
        /// The production path creates _http here with a 60-second timeout. _streamHttp stays null
        /// until StreamHttp is first read.
        /// </summary>
        public ServerlessAPIClient(ConfigManager config, CredentialManager credentials)
        {
            _config = config;
            _credentials = credentials;
            _http = ApiHttp.Create(TimeSpan.FromSeconds(60), true);
        }

        /// <summary>
        /// Uses the supplied HttpClient as _http instead of creating one. StreamHttp is still
        /// created lazily on its own.
        /// </summary>
        internal ServerlessAPIClient(ConfigManager config, CredentialManager credentials, HttpClient http)
        {
            _config = config;
            _credentials = credentials;
            _http = http;
        }

        /// <summary>
        /// Exposes the class's header logic so that requests built outside this class carry the
        /// same authentication as the ones sent here.
        /// </summary>
        public void ApplyAuthHeaders(HttpRequestMessage request)
        {
            AddAuthHeaders(request);
        }

        // ─── OAuth 认证 ───

        /// <summary>
        /// H5 URI Scheme 回传：用授权码换取设备令牌
        /// POST /api/native/device_oauth_authorize
        /// </summary>
        public async Task<OAuthAuthorizeResult?> OAuthAuthorizeAsync(
            string code, string codeVerifier,
            string? hardwareFingerprint, string? osType, string? osVersion, string? machineName,
            string? tenantCode = null, string? redirectUri = null)
        {
            // Routing is by the action query parameter on ApiBaseUrl. The Feishu QR and confirm
            // endpoints below instead append a path.
            var url = _config.ApiBaseUrl + "?action=device_oauth_authorize";
            var body = new { code, code_verifier = codeVerifier, redirect_uri = redirectUri, hardware_fingerprint = hardwareFingerprint, os_type = osType, os_version = osVersion, machine_name = machineName, tenant_code = tenantCode };
            // Sent without auth headers, since the device token is what this call produces.
            var resp = await PostJsonAsync(url, body, authenticated: false);
            if (resp == null) { Logger.Error("[OAuth] OAuthAuthorizeAsync: PostJsonAsync 返回 null（网络错误或超时）", null); return null; }

            // Parsing here is not wrapped in try. Malformed JSON, or a missing code or data field,
            // reaches the caller as an exception instead of a null result.
            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;
            var respCode = root.GetProperty("code").GetInt32();
            // The logged body is capped at 200 characters. For example, a 50-character reply is
            // logged whole, while a 1,000-character one is cut to its first 200.
            if (respCode != 0) { var m = root.TryGetProperty("msg", out var e) ? e.GetString() : "(无 msg)"; Logger.Error($"[OAuth] OAuthAuthorizeAsync: API 返回错误 code={respCode} msg={m} resp={resp[..Math.Min(200, resp.Length)]}", null); return null; }

            var data = root.GetProperty("data");
            // device_id and device_token must be present in data. user_name, user_union_id and
            // avatar_url are optional and become null when absent.
            return new OAuthAuthorizeResult
            {
                DeviceId = data.GetProperty("device_id").GetString()!,
                DeviceToken = data.GetProperty("device_token").GetString()!,
                UserName = data.TryGetProperty("user_name", out var un) ? un.GetString() : null,
                UserUnionId = data.TryGetProperty("user_union_id", out var uu) ? uu.GetString() : null,
                AvatarUrl = data.TryGetProperty("avatar_url", out var av) ? av.GetString() : null,
            };
        }

        /// <summary>
        /// 手机号验证码登录 / 注册 第 1 步：请求发送验证码
        /// POST /api/native/phone_send_code
        /// 返回 (success, message)，便于 UI 展示「发送失败：xx」或「无法连接服务器」。
        /// </summary>
        public async Task<(bool success, string? message)> PhoneSendCodeAsync(string phone)
        {
            var url = _config.ApiBaseUrl + "?action=phone_send_code";
            // PostJsonWithBodyAsync returns the HTTP status alongside the body. A null body is
            // taken to mean the server could not be reached.
            var (status, resp) = await PostJsonWithBodyAsync(url, new { phone });
            if (resp == null)
                return (false, "无法连接服务器，请检查网络后重试");
            try
            {
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                // A reply with no code field gets -1, so it can never pass the success test below.
                var code = root.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                // Success needs both HTTP 200 and code 0. For example, a 200 with code 1, or a 500
                // with code 0, both fall through to the failure message.
                if (status == 200 && code == 0)
                    return (true, "");
                var msg = root.TryGetProperty("msg", out var m) ? m.GetString() : "";
                // Uses the server's msg when it is non-empty, otherwise a generic retry message.
                // The same fallback is used when parsing throws.
                return (false, string.IsNullOrEmpty(msg) ? "验证码发送失败，请稍后重试" : msg);
            }
            catch (Exception ex)
            {
                Logger.Error($"[PhoneLogin] phone_send_code 响应解析失败: {ex.Message} | body={resp[..Math.Min(300, resp.Length)]}", null);
                return (false, "验证码发送失败，请稍后重试");
            }
        }

        /// <summary>
        /// 手机号验证码登录 / 注册 第 2 步：校验验证码并换取设备令牌
        /// POST /api/native/phone_verify_login
        /// 返回 (result, errorMessage)：成功时 result 非空、errorMessage 为空字符串；
        /// 失败时 result 为 null、errorMessage 给出可展示的中文原因（验证码错误/过期/网络失败等）。
        /// 与现有 OAuth 登录写出的 device_id / device_token 格式对齐。
        /// </summary>
        public async Task<(PhoneLoginResult? result, string? errorMessage)> PhoneVerifyLoginAsync(
            string phone, string code,
            string? hardwareFingerprint, string? osType, string? osVersion, string? machineName,
            string? tenantCode = null)
        {
            var url = _config.ApiBaseUrl + "?action=phone_verify_login";
            var body = new
            {
                phone,
                code,
                hardware_fingerprint = hardwareFingerprint,
                os_type = osType,
                os_version = osVersion,
                machine_name = machineName,
                tenant_code = tenantCode,
            };
            var (status, resp) = await PostJsonWithBodyAsync(url, body);
            if (resp == null)
                return (null, "无法连接服务器，请检查网络后重试");

            try
            {
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                var respCode = root.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                // Same envelope rule as PhoneSendCodeAsync: status 200 and code 0 are both
                // required before data is read.
                if (status != 200 || respCode != 0)
                {
                    var msg = root.TryGetProperty("msg", out var m) ? m.GetString() : "";
                    return (null, string.IsNullOrEmpty(msg) ? "登录失败，请重试" : msg);
                }
                // A missing data, device_id or device_token field throws inside this try. The
                // catch below turns it into the generic login-failed message with a null result.
                var data = root.GetProperty("data");
                var result = new PhoneLoginResult
                {
                    DeviceId = data.GetProperty("device_id").GetString()!,
                    DeviceToken = data.GetProperty("device_token").GetString()!,
                    UserName = data.TryGetProperty("user_name", out var un) ? un.GetString() : null,
                    UserUnionId = data.TryGetProperty("user_union_id", out var uu) ? uu.GetString() : null,
                    AvatarUrl = data.TryGetProperty("avatar_url", out var av) ? av.GetString() : null,
                    TenantName = data.TryGetProperty("tenant_name", out var tn) ? tn.GetString() : null,
                };
                return (result, "");
            }
            catch (Exception ex)
            {
                Logger.Error($"[PhoneLogin] phone_verify_login 响应解析失败: {ex.Message} | body={resp[..Math.Min(300, resp.Length)]}", null);
                return (null, "登录失败，请重试");
            }
        }

        // ─── 飞书扫码登录（"你打开这个链接"模式）───

        /// <summary>
        /// 仅返回 app_id 字符串。
        /// 失败返回 null。新代码请使用 FetchFeishuAppCredentialsAsync。
        /// </summary>
        public async Task<string?> FetchFeishuAppIdAsync(string tenantCode)
        {
            // Drops the error message, so every failure, whatever its cause, shows up here only as
            // a null app id.
            var (cred, _) = await FetchFeishuAppCredentialsAsync(tenantCode);
            return cred?.AppId;
        }

        /// <summary>
        /// 拉取租户绑定的飞书应用凭据（登录前调用，不带认证）。
        /// 返回 (credentials, errorMessage)：成功时 errorMessage 为空串；失败时 credentials 为 null。
        /// </summary>
        public async Task<(FeishuAppCredentials? credentials, string? errorMessage)> FetchFeishuAppCredentialsAsync(string tenantCode)
        {
            var url = _config.ApiBaseUrl + "?action=feishu_app_credentials";
            var resp = await PostJsonAsync(url, new { tenant_code = tenantCode }, authenticated: false);
            if (resp == null)
                return (null, "无法连接服务器，请检查网络后重试");
            try
            {
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                // A failure is reported only when code is present and non-zero. A reply without
                // code goes on to the app_id lookup.
                if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0)
                {
                    var m = root.TryGetProperty("msg", out var em) ? em.GetString() : "";
                    return (null, string.IsNullOrEmpty(m) ? "获取飞书应用信息失败" : m);
                }
                // Reads data.app_id only if both data and app_id exist. Otherwise appId is null
                // and the not-configured message is returned.
                var appId = root.TryGetProperty("data", out var data) && data.TryGetProperty("app_id", out var a) ? a.GetString() : null;
                if (string.IsNullOrEmpty(appId))
                    return (null, "该企业未配置飞书应用");
                return (new FeishuAppCredentials(appId), "");
            }
            catch (Exception ex)
            {
                Logger.Error($"[LarkQR] FetchFeishuAppCredentialsAsync 解析失败: {ex.Message}", null);
                return (null, "获取飞书应用信息失败");
            }
        }

        /// <summary>
        /// 飞书扫码登录 第 1 步：启动会话 + 拉取飞书官方 verification_url
        /// </summary>
        public async Task<(LarkQRStartResult? result, string? errorMessage)> LarkQRStartAsync(
            string? tenantCode, string? hardwareFingerprint, string? osType, string? osVersion, string? machineName)
        {
            // The path is appended directly to ApiBaseUrl instead of using an action query.
            var url = _config.ApiBaseUrl + "/api/native/lark_qr/start";
            var body = new
            {
                tenant_code = tenantCode,
                hardware_fingerprint = hardwareFingerprint,
                os_type = osType,
                os_version = osVersion,
                machine_name = machineName,
            };
            // Unauthenticated, because the QR session is what produces the device token.
            var resp = await PostJsonAsync(url, body, authenticated: false);
            if (resp == null)
                return (null, "无法连接服务器，请检查网络后重试");

            try
            {
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                if (root.GetProperty("code").GetInt32() != 0)
                {
                    var m = root.TryGetProperty("msg", out var em) ? em.GetString() : "";
                    Logger.Error($"[LarkQR] start 失败: {m}", null);
                    return (null, string.IsNullOrEmpty(m) ? "启动扫码登录失败" : m);
                }
                var data = root.GetProperty("data");
                // session_id and verification_url are required. expires_in falls back to 600 when
                // the server omits it.
                return (new LarkQRStartResult(
                    data.GetProperty("session_id").GetString()!,
                    data.GetProperty("verification_url").GetString()!,
                    data.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 600
                ), "");
            }
            catch (Exception ex)
            {
                Logger.Error($"[LarkQR] LarkQRStartAsync 解析失败: {ex.Message}", null);
                // A parse failure is reported with the same connection message as a missing
                // response, so the user sees one message for both.
                return (null, "无法连接服务器，请检查网络后重试");
            }
        }

        /// <summary>
        /// 飞书扫码登录 第 2 步：轮询会话状态（直到 success / failed / expired）
        /// </summary>
        public async Task<LarkQRPollResult?> LarkQRPollAsync(string sessionId)
        {
            // The session id is concatenated into the query as given.
            var url = _config.ApiBaseUrl + "/api/native/lark_qr/poll?session_id=" + sessionId;
            try
            {
                // Sent without auth headers. The session id alone identifies the poll.
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                var resp = await _http.SendAsync(req);
                // A non-success status, a non-zero code and an exception all return null. Callers
                // cannot tell a transient error from a rejected session, and only get a result
                // when the envelope is valid.
                if (!resp.IsSuccessStatusCode)
                    return null;
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.GetProperty("code").GetInt32() != 0)
                    return null;
                var data = root.GetProperty("data");
                // Only status is required. Token, device, user, tenant and error fields are all
                // optional and arrive as null when the server leaves them out.
                return new LarkQRPollResult(
                    data.GetProperty("status").GetString()!,
                    data.TryGetProperty("device_token", out var dt) ? dt.GetString() : null,
                    data.TryGetProperty("device_id", out var did) ? did.GetString() : null,
                    data.TryGetProperty("user_name", out var un) ? un.GetString() : null,
                    data.TryGetProperty("user_union_id", out var uu) ? uu.GetString() : null,
                    data.TryGetProperty("avatar_url", out var av) ? av.GetString() : null,
                    data.TryGetProperty("tenant_name", out var tn) ? tn.GetString() : null,
                    data.TryGetProperty("error", out var er) ? er.GetString() : null
                );
            }
            catch (Exception ex)
            {
                Logger.Error($"[LarkQR] LarkQRPollAsync 异常: {ex.Message}", null);
                return null;
            }
        }

        // ─── 任务队列 ───

        /// <summary>
        /// 长轮询获取待处理任务（Worker 拉取模式）
        /// GET /api/native/task_poll?device_id={deviceId}&timeout=30
        /// </summary>
        public async Task<PollTaskResult?> PollTaskAsync(string deviceId, int timeoutSeconds = 30)
        {
            // Uses TaskApiBaseUrl rather than ApiBaseUrl. The timeout value asks the server how
            // long to hold the request open.
            var url = $"{_config.TaskApiBaseUrl}?action=task_poll&device_id={deviceId}&timeout={timeoutSeconds}";
            // 客户端超时 = 服务端超时 × 2 + 10s 缓冲
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds * 2 + 10));
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                AddAuthHeaders(req);
                // The cancellation token only bounds this send.
                var resp = await _http.SendAsync(req, cts.Token);
                if (!resp.IsSuccessStatusCode) { return null; }
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.GetProperty("code").GetInt32() != 0) return null;
                var data = root.GetProperty("data");
                // A missing has_task, or has_task set to false, yields an empty result with
                // HasTask false. That is distinct from null, which signals an error.
                if (!data.TryGetProperty("has_task", out var hasTask) || !hasTask.GetBoolean())
                    return new PollTaskResult { HasTask = false };
                // task_id is required. The other string fields default to empty strings, and
                // chat_type defaults to "p2p".
                var task = data.GetProperty("task");
                var result = new PollTaskResult
                {
                    HasTask = true,
                    TaskId = task.GetProperty("task_id").GetString()!,
                    TaskType = task.TryGetProperty("task_type", out var taskType) ? taskType.GetString() ?? "" : "",
                    UserInput = task.TryGetProperty("user_input", out var userInput) ? userInput.GetString() ?? "" : "",
                    UserId = task.TryGetProperty("user_id", out var userId) ? userId.GetString() ?? "" : "",
                    Payload = task.TryGetProperty("payload", out var payload) ? payload.GetRawText() : "{}",
                    ChatId = task.TryGetProperty("chat_id", out var chatId) ? chatId.GetString() ?? "" : "",
                    ChatType = task.TryGetProperty("chat_type", out var chatType) ? chatType.GetString() ?? "p2p" : "p2p",
                    LoadingMessageId = task.TryGetProperty("loading_message_id", out var lmid) ? lmid.GetString() ?? "" : "",
                };
                // Only an array is read. Any other kind of memories value leaves Memories unset.
                if (task.TryGetProperty("memories", out var mems) && mems.ValueKind == JsonValueKind.Array)
                {
                    // Take(5) runs before the filters, so at most five are kept and possibly
                    // fewer. For example, five entries where two lack content, or have empty
                    // content, give three strings.
                    result.Memories = mems.EnumerateArray().Take(5)
                        .Where(m => m.TryGetProperty("content", out _))
                        .Select(m => m.GetProperty("content").GetString() ?? "")
                        .Where(s => !string.IsNullOrEmpty(s)).ToList();
                }
                return result;
            }
            catch (OperationCanceledException) { return new PollTaskResult { HasTask = false }; }
            // A failed poll (unreachable server, non-JSON reply, unexpected field type) comes back as
            // null like an HTTP error, so the worker loop pauses and polls again.
            catch (Exception e) { Logger.Warn($"[ServerlessAPI] PollTask 失败: {e.Message}"); return null; }
        }

        /// <summary>
        /// 上报任务结果
        /// POST /api/native/task_result?task_id={taskId}
        /// </summary>
        public async Task<bool> ReportTaskResultAsync(string taskId, string status, object? result)
        {
            // The task id is put on the query string, and the body carries only status and result.
            var url = _config.ApiBaseUrl + "?action=task_result&task_id=" + taskId;
            var body = new { status, result };
            // Sent authenticated. result can be any object and is handed to PostJsonAsync as-is.
            var resp = await PostJsonAsync(url, body, authenticated: true);
            if (resp == null) { return false; }
            // Not wrapped in try, so a non-JSON reply or a missing code field throws out of this
            // method. A null response instead returns false.
            using var doc = JsonDocument.Parse(resp);
            return doc.RootElement.GetProperty("code").GetInt32() == 0;
        }

        /// <summary>
        /// 上传截图到 Serverless API，返回 image_key
        /// POST /api/native/upload_screenshot  (multipart/form-data, field name: "file")
        /// </summary>
        public async Task<string?> UploadScreenshotAsync(string filePath)
        {
            var url = _config.ApiBaseUrl + "?action=upload_screenshot";
            // The form is declared before the file stream, so the stream is disposed first and the
            // form last.
            using var form = new MultipartFormDataContent();
            // Opened before the try block, so a missing or locked file throws to the caller
            // instead of returning null.
            await using var stream = File.OpenRead(filePath);
            var content = new StreamContent(stream);
            // The part is always labelled image/png and named after the file's own name.
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(content, "file", Path.GetFileName(filePath));

            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
            AddAuthHeaders(req);

            try
            {
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) { return null; }
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.GetProperty("code").GetInt32() != 0) { return null; }
                var data = root.GetProperty("data");
                // Prefers image_key and falls back to file_key. If neither exists the result is
                // null, the same as a failed upload.
                return data.TryGetProperty("image_key", out var ik) ? ik.GetString() : (data.TryGetProperty("file_key", out var fk) ? fk.GetString() : null);
            }
            catch { return null; }
        }

        /// <summary>
        /// 提交飞书任务结果文本
        /// POST /api/native/device_action?action=feishu_task_result
        /// </summary>
        public async Task<bool> SubmitFeishuTaskResultAsync(string loadingMessageId, string text)
        {
            // Endpoint path and action are both appended to ApiBaseUrl.
            var url = _config.ApiBaseUrl + "/api/native/device_action?action=feishu_task_result";
            var payload = new { loading_message_id = loadingMessageId, text };
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(req);
            // Success means only a 2xx status. The response body is not read.
            try { return (await _http.SendAsync(req)).IsSuccessStatusCode; }
            catch (Exception e) { Logger.Warn($"[ServerlessAPI] SubmitFeishuTaskResult 失败: {e.Message}"); return false; }
        }

        /// <summary>
        /// 回传端侧本地工具执行结果 — 服务端会唤醒对应 SSE 连接，把结果作为
        /// tool_result 消息插入对话后继续推理。
        /// POST /api/native/tool_result
        /// body: { "request_id": "<req>", "content": "<text>", "is_error": false|true }
        /// </summary>
        public async Task PostToolResultAsync(string requestId, string content, bool isError = false)
        {
            var url = _config.ApiBaseUrl + "/api/native/tool_result";
            var body = new { request_id = requestId, content, is_error = isError };
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(req);
            try
            {
                // Capped at 10 seconds so a stalled reply cannot hold up the local tool loop.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var resp = await _http.SendAsync(req, cts.Token);
                // Failures are only logged and never thrown. Only the first 8 characters of the
                // request id are written. For example, a 36-character id logs as its first 8, and
                // a 5-character id logs whole.
                if (!resp.IsSuccessStatusCode)
                    Logger.Warn($"[ServerlessAPI] PostToolResult HTTP {resp.StatusCode} req={requestId[..Math.Min(8, requestId.Length)]}");
            }
            catch (Exception e) { Logger.Warn($"[ServerlessAPI] PostToolResult 失败: {e.Message}"); }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  确认卡片命令模式 API
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>
        /// 执行敏感工具调用（用户在卡片点击「确认执行」后调用）。
        /// 代理侧执行真实副作用 + 旁路入仓库 + 本机审计，并返回卡片终态 +
        /// 可选继续轮次载荷。
        ///
        /// POST /api/native/confirm_action
        /// body: { "action": "confirm", "handle_id": "<unguessable-opaque>", "session_id": "<必填>", "remember"?: bool }
        ///
        /// 服务端返回：
        ///   { "ok": true, "data": "<执行结果文本>", "card_state": "confirmed",
        ///     "continue"?: {...} }
        /// ok 不为 true 时降级为「操作未执行：<原因>」，绝不向用户暴露凭据。
        /// </summary>
        public async Task<(bool ok, string resultText, Models.ConfirmCardState cardState, Models.ConfirmContinueTurn? continueTurn)> PostConfirmActionAsync(string handleId, string sessionId, bool remember = false)
        {
            // An empty handle skips the network call and keeps the card Live, so the user can
            // still act on it.
            if (string.IsNullOrEmpty(handleId))
                return (false, "确认句柄缺失，无法执行", Models.ConfirmCardState.Live, null);

            var url = _config.ApiBaseUrl + "/api/native/confirm_action";
            var body = Models.ConfirmActionRequestBody.Confirm(handleId, sessionId, remember);
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(req);
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // There is no IsSuccessStatusCode check. The body is parsed for every status so
                // that a server error reply can supply its reason and card state.
                var resp = await _http.SendAsync(req, cts.Token);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Only a JSON literal true counts. For example, "true" as a string, or 1, falls
                // through to the failure path.
                var okProp = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                // card_state and the continue payload are parsed before ok is checked, so a failed
                // call can still carry a terminal card state and a continuation.
                var terminal = Models.ConfirmCardStateParser.Parse(
                    root.TryGetProperty("card_state", out var cs) && cs.ValueKind == JsonValueKind.String
                        ? cs.GetString() : null);
                var cont = Models.ConfirmContinueTurn.Parse(root);

                if (okProp)
                {
                    var data = SummarizeConfirmResult(root);
                    return (true, data, terminal, cont);
                }

                // The reason is taken first from error, then from msg, but only when each is a
                // string. If neither is present it becomes a status message; for example, a 403
                // with neither gives 操作未执行（HTTP 403）.
                var err2 = root.TryGetProperty("error", out var ee) && ee.ValueKind == JsonValueKind.String
                    ? ee.GetString()! : (root.TryGetProperty("msg", out var em) && em.ValueKind == JsonValueKind.String ? em.GetString()! : "");
                if (string.IsNullOrEmpty(err2))
                    err2 = $"操作未执行（HTTP {(int)resp.StatusCode}）";
                // A non-empty apply_link is appended after a blank line, so the user sees where to
                // request the missing permission.
                if (root.TryGetProperty("apply_link", out var al) && al.ValueKind == JsonValueKind.String)
                {
                    var link = al.GetString();
                    if (!string.IsNullOrEmpty(link))
                        err2 += $"\n\n申请权限：{link}";
                }
                return (false, err2, terminal, cont);
            }
            catch (Exception e)
            {
                Logger.Warn($"[ServerlessAPI] PostConfirmAction 失败: {e.Message}");
                // Network, timeout or parse failures keep the card Live with no continuation and
                // show the exception message after the 操作未执行 prefix.
                return (false, "操作未执行：" + e.Message, Models.ConfirmCardState.Live, null);
            }
        }

        /// <summary>
        /// 用户点击「取消」—— 作废句柄，不执行任何副作用。
        /// 独立于 PostConfirmActionAsync，不走 ok:true 的成功路径。
        ///
        /// POST /api/native/confirm_action
        /// body: { "action": "reject", "handle_id": "<unguessable-opaque>", "session_id": "<必填>" }
        ///
        /// 返回服务端是否已确认中止（`ok:true`）。
        /// </summary>
        public async Task<bool> PostConfirmRejectAsync(string handleId, string sessionId)
        {
            // An empty handle returns false without any request.
            if (string.IsNullOrEmpty(handleId)) return false;
            var url = _config.ApiBaseUrl + "/api/native/confirm_action";
            var body = Models.ConfirmActionRequestBody.Reject(handleId, sessionId);
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(req);
            // 短 tag 仅用于日志关联，绝不完整记录 handle（反枚举）
            var tag = handleId.Substring(0, Math.Min(8, handleId.Length));
            try
            {
                // Limited to 15 seconds, shorter than the confirm call's 60, since rejecting has
                // no side effect to wait for.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var resp = await _http.SendAsync(req, cts.Token);
                var json = await resp.Content.ReadAsStringAsync();
                bool okProp = false;
                bool alreadyGone = false;
                // The inner catch handles only JsonException. A non-JSON body leaves okProp false,
                // and the result is a logged warning instead of an exception.
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    okProp = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                    // already_gone is only logged. A handle the server says was already consumed
                    // still counts as success when ok is true.
                    alreadyGone = root.TryGetProperty("already_gone", out var ag) && ag.ValueKind == JsonValueKind.True;
                }
                catch (JsonException) { /* 非 JSON 响应按失败处理 */ }
                if (okProp)
                {
                    Logger.Info($"[ServerlessAPI] PostConfirmReject 已作废 handle={tag} already_gone={alreadyGone}");
                }
                else
                {
                    Logger.Warn($"[ServerlessAPI] PostConfirmReject 未成功 HTTP {(int)resp.StatusCode} handle={tag}");
                }
                // The result rests on ok alone. The HTTP status appears only in the warning log.
                return okProp;
            }
            catch (Exception e)
            {
                Logger.Warn($"[ServerlessAPI] PostConfirmReject 失败 handle={tag}: {e.Message}");
                return false;
            }
        }

    }
}
