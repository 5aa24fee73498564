/*
 * Fetches the model library from the backend and turns its loosely shaped JSON into
 * ModelLibraryItem records, and declares the data types that pass between the client and the
 * server: schedule entries with display labels, document import results, login results, task-poll
 * results, generated-image results, upload tokens and API exceptions. The fetch returns an empty
 * list rather than throwing when anything fails. ScheduleItem works out each UI label from its raw
 * string fields every time the label is read, parsing TriggerConfig and NextRunTime again on each
 * read.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    public partial class ServerlessAPIClient
    {
        // ════════════════════════════════════════════
        // 模型库
        // ════════════════════════════════════════════

        /// <summary>获取模型库列表（MVP 启动时拉取）</summary>
        public async Task<List<ModelLibraryItem>> GetModelLibraryAsync()
        {
            // Every failure here, including network errors, a non-JSON body and a non-numeric
            // "code", ends in the catch and produces an empty list. Callers therefore cannot tell
            // "no models" from "request failed".
            try
            {
                var url = $"{_config.ApiBaseUrl}/client/creation/modelLibrary";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AddAuthHeaders(request);

                // 设备态无 Bearer token 时，用 X-Union-Id 询问服务端当前绑定的飞书 unionId
                // 新电脑扫码登录但旧 device_token 已被吊销时，collector 兜底能返回正确的 unionId
                var pingUnionId = _config.UserUnionId;
                if (!string.IsNullOrEmpty(pingUnionId))
                    request.Headers.TryAddWithoutValidation("X-Union-Id", pingUnionId);

                // The HTTP status is not checked. An error response is still parsed, and it only
                // yields items if its body carries code 0 with data.
                var resp = await _http.SendAsync(request);
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // The body must have a numeric "code" equal to 0. A missing code, or any other
                // value, gives an empty list.
                if (!root.TryGetProperty("code", out var code) || code.GetInt32() != 0)
                    return new();

                if (!root.TryGetProperty("data", out var data)) return new();

                // 支持 data 直接为数组，或 data.records 为数组
                JsonElement items;
                // Two payload shapes are accepted. One is "data": [...]. The other is "data":
                // {"records": [...]}. If data is neither of these, the result is empty.
                if (data.ValueKind == JsonValueKind.Array)
                    items = data;
                else if (data.TryGetProperty("records", out var rec) && rec.ValueKind == JsonValueKind.Array)
                    items = rec;
                else
                    return new();

                var list = new List<ModelLibraryItem>();
                foreach (var item in items.EnumerateArray())
                {
                    // A missing or null id or name becomes "" instead of null, so ModelLibraryItem
                    // never gets null for these two values.
                    var id = item.TryGetProperty("id", out var v) ? (v.GetString() ?? "") : "";
                    var name = item.TryGetProperty("name", out var nv) ? (nv.GetString() ?? "") : "";
                    // The camelCase key takes precedence. The snake_case key is only read when
                    // "imageUrl" is absent altogether, so "imageUrl": null gives null even if
                    // "image_url" is set.
                    var imgUrl =
                        item.TryGetProperty("imageUrl", out var iv) ? iv.GetString() :
                        item.TryGetProperty("image_url", out var iv2) ? iv2.GetString() : null;
                    var thumbUrl =
                        item.TryGetProperty("thumbnailUrl", out var tv) ? tv.GetString() :
                        item.TryGetProperty("thumbnail_url", out var tv2) ? tv2.GetString() : null;

                    var tags = new List<string>();
                    if (item.TryGetProperty("tags", out var tagsEl) &&
                        tagsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var tagEl in tagsEl.EnumerateArray())
                        {
                            // Only non-empty string tags are kept. Numbers, nulls and "" in the
                            // array are skipped without any error.
                            if (tagEl.ValueKind == JsonValueKind.String)
                            {
                                var t = tagEl.GetString();
                                if (!string.IsNullOrEmpty(t)) tags.Add(t);
                            }
                        }
                    }

                    var scope = item.TryGetProperty("scope", out var sv)
                        && sv.ValueKind == JsonValueKind.String
                        ? sv.GetString() : null;

                    // An item with no usable image URL is dropped. A record with an id and a name
                    // but without imageUrl/image_url never reaches the list.
                    if (!string.IsNullOrEmpty(imgUrl))
                        list.Add(new ModelLibraryItem(id, name, imgUrl, tags, thumbUrl, scope));
                }
                return list;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ModelLibrary] GetModelLibrary 失败: {ex.Message}");
                return new();
            }
        }
    }

    /// <summary>
    /// Holds one scheduled job as the server reports it. The string fields keep the backend's raw
    /// codes, and the computed properties below map them to Chinese UI text.
    /// </summary>
    public class ScheduleItem
    {
        public string Id { get; set; } = "";
        public string JobId { get; set; } = "";
        public string TaskType { get; set; } = "reminder";     // reminder | ai_task
        public string Description { get; set; } = "";
        public string TriggerType { get; set; } = "";     // cron / interval / date
        public string? TriggerConfig { get; set; }
        public string ExecutionTarget { get; set; } = "server"; // server / client_specific / client_any
        public string MissPolicy { get; set; } = "skip";       // skip / run_late
        public string? NextRunTime { get; set; }
        public bool IsActive { get; set; }
        public int ExecutionCount { get; set; }
        public int? KnownExecutionCount { get; set; }
        public string? LastStatus { get; set; }              // SUCCESS / FAILED / MISSED / null
        public string? DeviceId { get; set; }                 // client-task 绑定的设备ID

        // ── 执行端标识 ──
        public bool IsClientTask => ExecutionTarget != "server";
        /// <summary>
        /// An unrecognised ExecutionTarget is shown as the cloud label. IsClientTask is still true
        /// for it, because that property only compares against "server".
        /// </summary>
        public string ExecutionTargetLabel => ExecutionTarget switch
        {
            "server" => "云端",
            "client_specific" => "此设备",
            "client_any" => "任意设备",
            _ => "云端"
        };

        // ── UI 显示属性 ──
        public string MissPolicyLabel => MissPolicy == "run_late" ? "延后执行" : "跳过";
        /// <summary>
        /// A zero or negative count gives an empty string, so the UI shows no count text at all.
        /// </summary>
        public string ExecutionCountText => ExecutionCount > 0 ? $"已执行 {ExecutionCount} 次" : "";
        public string TypeLabel => TaskType == "ai_task" ? "AI任务" : "提醒";
        public string TypeIcon => TaskType == "ai_task" ? "\uE97A" : "\uEA8F";
        public string TriggerLabel => BuildTriggerLabel();
        public string NextRunLabel => FormatNextRunTime();

        private string BuildTriggerLabel()
        {
            // If there is no config, the raw trigger type string (for example "cron") is shown as
            // it is.
            if (string.IsNullOrEmpty(TriggerConfig)) return TriggerType;
            try
            {
                using var doc = JsonDocument.Parse(TriggerConfig);
                var cfg = doc.RootElement;
                // Reads an integer from either a JSON number or a numeric string. A missing key or
                // an unparseable string counts as 0. Other value kinds make GetString throw, and
                // the catch then falls back to TriggerType.
                int Cfg(string k) => cfg.TryGetProperty(k, out var v) ?
                    (v.ValueKind == JsonValueKind.Number ? v.GetInt32() : int.TryParse(v.GetString(), out var n) ? n : 0) : 0;
                string CfgStr(string k) => cfg.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";

                // For an interval trigger, only the first non-zero unit is shown, checked from
                // weeks down to seconds. For example {"days":2,"hours":3} gives "每2天" and ignores
                // the hours. If every unit is 0, the label is "循环".
                return TriggerType switch
                {
                    "interval" => Cfg("weeks") > 0 ? $"每{Cfg("weeks")}周"
                        : Cfg("days") > 0 ? $"每{Cfg("days")}天"
                        : Cfg("hours") > 0 ? $"每{Cfg("hours")}小时"
                        : Cfg("minutes") > 0 ? $"每{Cfg("minutes")}分钟"
                        : Cfg("seconds") > 0 ? $"每{Cfg("seconds")}秒"
                        : "循环",
                    "cron" => BuildCronLabel(CfgStr("hour"), CfgStr("minute"), CfgStr("day_of_week"), CfgStr("day")),
                    "date" => "单次",
                    _ => TriggerType,
                };
            }
            catch { return TriggerType; }
        }

        /// <summary>
        /// Builds a readable cron label. Day-of-week takes priority over day-of-month, and a time
        /// is only shown when hour is a plain integer.
        /// </summary>
        private static string BuildCronLabel(string hour, string minute, string dow, string dom)
        {
            // The lookup is case-insensitive, so "MON" also maps to 周一. A day_of_week that is not
            // a key here, such as "mon,wed", is shown verbatim.
            var dayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mon"] = "周一", ["tue"] = "周二", ["wed"] = "周三", ["thu"] = "周四",
                ["fri"] = "周五", ["sat"] = "周六", ["sun"] = "周日",
                ["mon-fri"] = "工作日", ["0-4"] = "工作日", ["*"] = "每天"
            };

            string timePart = "";
            // A wildcard or range hour such as "*" or "9-17" leaves timePart empty. A minute that
            // is not an integer defaults to 0. For example hour "9" with minute "5" gives "09:05".
            if (hour != "*" && int.TryParse(hour, out var h))
            {
                var m = int.TryParse(minute, out var mi) ? mi : 0;
                timePart = $"{h:D2}:{m:D2}";
            }

            if (!string.IsNullOrEmpty(dow) && dow != "*")
            {
                var dayLabel = dayNames.TryGetValue(dow, out var dl) ? dl : dow;
                return string.IsNullOrEmpty(timePart) ? dayLabel : $"{dayLabel} {timePart}";
            }
            // Day-of-month is only used when day_of_week is empty or "*". For example day "1" with
            // hour "8" gives "每月1日 08:00".
            if (!string.IsNullOrEmpty(dom) && dom != "*")
                return string.IsNullOrEmpty(timePart) ? $"每月{dom}日" : $"每月{dom}日 {timePart}";
            // With no day restriction, the label is "每天 HH:mm" when a time is known and "定期" when
            // it is not.
            return string.IsNullOrEmpty(timePart) ? "定期" : $"每天 {timePart}";
        }

        private string FormatNextRunTime()
        {
            // A missing next run time shows as a dash instead of an empty cell.
            if (string.IsNullOrEmpty(NextRunTime)) return "—";
            // 后端返回的 next_run_time 多为无时区 ISO 时间，但 DB 里存的是 UTC。
            // 必须用 AssumeUniversal 把它视为 UTC，再 ToLocalTime 转回本地显示，
            // 否则在 UTC+8 时区会少 8 小时。
            string[] formats = { "yyyy-MM-dd'T'HH:mm:ss.ffffff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss" };
            DateTime? t = null;
            // The exact formats are tried in order and the first match wins. The first format
            // expects exactly six fractional-second digits, and the second matches only strings
            // without a fraction.
            foreach (var fmt in formats)
            {
                if (DateTime.TryParseExact(NextRunTime, fmt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    t = parsed.ToLocalTime();
                    break;
                }
            }
            // The lenient fallback uses the current culture and no AssumeUniversal style.
            // ToLocalTime then treats an unspecified kind as UTC, which keeps the UTC assumption
            // for strings that carry no offset.
            if (t == null && DateTime.TryParse(NextRunTime, out var fallback))
                t = fallback.ToLocalTime();
            // If nothing parses, the first 16 characters are shown with 'T' swapped for a space.
            // This roughly matches the date-and-minute layout.
            if (t == null) return NextRunTime.Substring(0, Math.Min(16, NextRunTime.Length)).Replace("T", " ");
            // The displayed form drops the year and seconds and shows month-day and hour:minute
            // only.
            return t.Value.ToString("MM-dd HH:mm");
        }
    }

    /// <summary>飞书云文档导入结果</summary>
    public record FeishuDocResult(string Content, string Title, int CharCount);

    /// <summary>网络文档导入结果</summary>
    public record WebDocResult(string Content, string Title, int CharCount);

    public class FeishuQRStartResult
    {
        public string AppId { get; set; } = "";
        /// <summary>
        /// The brand defaults to "feishu" when the server response does not set it.
        /// </summary>
        public string Brand { get; set; } = "feishu";
    }

    // ════════════════════════════════════════════
    // v1.6.8 — 生成图片（OSS 上传模式）
    // ════════════════════════════════════════════

    /// <summary>
    /// generate-image 的返回结果。<br/>
    /// <b>新模式（preferred）</b>：<see cref="OssUrl"/> 非空，上传方填调用
    /// <c>ReportOssUploadResultAsync(ossUrl=..., ...)</c> / <c>ReportImageBase64ResultAsync(content=..., ossUrl=...)</c>；客户端只需写本地缓存，
    /// 不传字节流，Web 端用 ossUrl 现渲染。<br/>
    /// <b>旧模式（兜底，约 2026-07-15+ 逐步下线）</b>：<see cref="ImageData"/> 非 null，
    /// 上传方继续走原 base64 上报路径（<c>ReportImageBase64ResultAsync(..., ImageData, ...)</c>），
    /// 客户端继续写本地缓存、不传 ossUrl。
    /// </summary>
    public class GeneratedImageResult
    {
        /// <summary>
        /// OSS 已转存后的图片 URL。非空 → 上传方应填 OSS 直传上报路径（task_completed/image_uploaded）；
        /// 空（null）→ 走旧上报路径（ReportImageBase64ResultAsync）。
        /// </summary>
        public string? OssUrl { get; set; }

        /// <summary>
        /// 图片原始字节流。仅在 <see cref="OssUrl"/> 为空时非 null —— 兼容旧 ai-gateway 没上
        /// OSS 链路前部署的兜底数据。新链路下客户端收到这个字段说明网关配了旧模式，
        /// 业务侧应写本地缓存并继续走旧上报路径。
        /// </summary>
        public byte[]? ImageData { get; set; }

        /// <summary>
        /// 图片实际编码格式（v1.7.17-v2 真 webp 实装，2026-06-23）：
        /// "image/jpeg" | "image/png" | "image/webp"。
        /// 网关 normalize 响应里返回，客户端用来解码 ImageData，
        /// 避免 v1.7.17 假 webp（响应头说 image/webp 实际是 PNG）引发的双层解码失败。
        /// 仅旧模式有意义，新模式下忽略。
        /// </summary>
        public string MimeType { get; set; } = "image/jpeg";

        /// <summary>
        /// 网关返回的错误信息（内容合规拦截、下载超时等）。
        /// 非 null 时当次绘画失败，调用方/AI 可读取此字段展示给用户。
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    // ════════════════════════════════════════════
    // v1.6.6 — 诊断日志上传
    // ════════════════════════════════════════════

    /// <summary>
    /// 拉取 OSS 签名上传 token（POST /client/diagnostic/upload-token）的返回值。
    /// </summary>
    public class DiagnosticUploadToken
    {
        /// <summary>OSS 直传签名 URL（PUT 上传 zip 用）</summary>
        public string UploadUrl { get; set; } = "";

        /// <summary>OSS object key（后续通过 key 调用 commit 标记 status=uploaded）</summary>
        public string ObjectKey { get; set; } = "";

        /// <summary>签名 URL 过期时间 UTC unix 时间戳（秒）</summary>
        public long ExpiresAt { get; set; }
    }

    /// <summary>
    /// 设计服务端统一异常（Auth/网络/全局限制）。
    /// </summary>
    public class DesignApiException : Exception
    {
        public DesignApiException(string message) : base(message) { }
    }

    /// <summary>
    /// 配额耗尽（HTTP 429 + error=quota_exceeded）。
    /// </summary>
    public class QuotaExceededException : DesignApiException
    {
        /// <summary>
        /// Because this type derives from DesignApiException, a catch for DesignApiException also
        /// catches quota errors. A handler that treats quota differently has to come before the
        /// base-type catch.
        /// </summary>
        public QuotaExceededException(string message) : base(message) { }
    }

    /// <summary>?action=feishu_app_credentials 的返回值：租户绑定的飞书应用。</summary>
    public record FeishuAppCredentials(string AppId);

    /// <summary>POST /api/native/pricing/estimate 的返回值：Status 为 "ok" 时其余字段可用。</summary>
    public record PricingEstimate(string Status, int? EstimatedSeconds, int? EstimatedForce);

    /// <summary>GET /api/v2/balance/summary 的返回值。</summary>
    public record UsageSummary(int TotalPoints);

    // ════════════════════════════════════════════
    // v1.7.0 裂变版登录重构数据模型
    // ════════════════════════════════════════════

    /// <summary>GET /api/auth/oauth-authorize?mode=legacy 的返回值（设备态）</summary>
    public class OAuthAuthorizeResult
    {
        public string DeviceId { get; set; } = "";
        public string DeviceToken { get; set; } = "";   // dt_xxx
        public string? UserName { get; set; }
        public string? UserUnionId { get; set; }
        public string? AvatarUrl { get; set; }
    }

    /// <summary>POST /api/auth/phone-login 的返回值（设备态，带 tenant）</summary>
    public class PhoneLoginResult
    {
        /// <summary>
        /// This has the same device-state fields as OAuthAuthorizeResult, plus TenantName, so the
        /// two login paths can fill the same stored identity.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string DeviceToken { get; set; } = "";   // dt_xxx
        public string? UserName { get; set; }
        public string? UserUnionId { get; set; }
        public string? AvatarUrl { get; set; }
        public string? TenantName { get; set; }          // UI 显示 "xxx集团"
    }

    /// <summary>
    /// GET /client/poll/task 的返回值。
    /// has_task=false 表示无任务，其余字段为空/默认。
    /// </summary>
    public class PollTaskResult
    {
        /// <summary>
        /// When this is false, every other field keeps its default, so callers should check it
        /// before they read the task fields.
        /// </summary>
        public bool HasTask { get; set; }
        public string TaskId { get; set; } = "";
        public string TaskType { get; set; } = "";
        public string UserInput { get; set; } = "";
        public string UserId { get; set; } = "";
        /// <summary>图片任务的参数 JSON 字符串</summary>
        public string Payload { get; set; } = "{}";
        /// <summary>用户记忆列表，供注入 system prompt 使用</summary>
        public List<string> Memories { get; set; } = new();
        /// <summary>
        /// ChatId stays empty unless the server sends it. ChatType defaults to "p2p", so a task
        /// that gives no chat type is treated as a one-to-one chat.
        /// </summary>
        public string ChatId { get; set; } = "";
        public string ChatType { get; set; } = "p2p";
        /// <summary>群聊中的 loading 消息 ID</summary>
        public string LoadingMessageId { get; set; } = "";
    }
}
