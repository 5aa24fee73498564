/*
 * Turns server JSON task snapshots into read-only ServerPptTask values and merges them with local
 * session summaries into one list of history rows. FromJson reads fields leniently: a missing or
 * wrongly typed field becomes an empty string, zero or a fixed default. Only a non-object element
 * or a missing task_id yields null. Merge keys server tasks and local sessions by a normalized
 * session id, so both copies of one session fold into a single row. It then sorts the rows newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace AIAssistantClient.Models
{
    /// <summary>
    /// 服务端 PPT 任务快照（与服务端任务字段对齐）。
    /// </summary>
    public sealed class ServerPptTask
    {
        /// <summary>
        /// Any status outside this set counts as non-terminal, so an unknown status such as
        /// "paused" makes both IsTerminal and IsRunning false.
        /// </summary>
        private static readonly HashSet<string> TerminalStatuses = new() { "succeeded", "failed", "canceled" };

        // Accepted shapes: with or without an offset, with or without up to 6 fraction digits.
        private static readonly string[] ServerIsoFormats =
        {
            "yyyy-MM-ddTHH:mm:sszzz",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFzzz",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.FFFFFF",
        };

        public string TaskId { get; init; } = "";
        public string SessionId { get; init; } = "";
        public string Title { get; init; } = "";
        public string Status { get; init; } = "queued";
        public string Stage { get; init; } = "";
        public int Progress { get; init; }
        public int PageCount { get; init; }
        public string Style { get; init; } = "swiss";
        public string Variant { get; init; } = "light";
        public string Error { get; init; } = "";
        public DateTime? CreatedAt { get; init; }
        public DateTime? CompletedAt { get; init; }
        public bool HasDeck { get; init; }

        public bool IsTerminal => TerminalStatuses.Contains(Status);
        public bool IsRunning => Status is "queued" or "processing";

        /// <summary>
        /// Parses a task snapshot from a JSON element (may be null).
        /// 从 JSON 元素解析任务快照（可为 null）。
        /// </summary>
        /// <param name="o">JSON 元素（可为 null）</param>
        public static ServerPptTask? FromJson(JsonElement o)
        {
            // JsonElement is a struct, so "null" here means any non-Object kind (Null, Undefined,
            // Array and so on), and each of those returns null.
            if (o.ValueKind != JsonValueKind.Object) return null;
            var id = Str(o, "task_id");
            // A snapshot without a string task_id is dropped entirely rather than built with an
            // empty id.
            if (string.IsNullOrEmpty(id)) return null;
            // StrOr also falls back when the field is present but an empty string, so Status,
            // Style and Variant are never empty.
            return new ServerPptTask
            {
                TaskId = id,
                SessionId = Str(o, "session_id"),
                Title = Str(o, "title"),
                Status = StrOr(o, "status", "queued"),
                Stage = Str(o, "stage"),
                Progress = Int(o, "progress"),
                PageCount = Int(o, "page_count"),
                Style = StrOr(o, "style", "swiss"),
                Variant = StrOr(o, "variant", "light"),
                Error = Str(o, "error"),
                CreatedAt = ParseDate(Str(o, "created_at")),
                CompletedAt = ParseDate(Str(o, "completed_at")),
                HasDeck = o.TryGetProperty("has_deck", out var hd) && hd.ValueKind == JsonValueKind.True,
            };
        }

        /// <summary>
        /// 服务端下发的时间串 → 本地 DateTime。
        /// </summary>
        /// <param name="s">时间字符串</param>
        public static DateTime? ParseDate(string? s)
        {
            // A string with an offset is converted to local time. One without an offset is taken
            // as local already. More than six fraction digits matches none of the formats and
            // gives null.
            if (string.IsNullOrEmpty(s)) return null;
            // 无偏移的时间串按本地时间处理，结果统一转为本地时间。
            if (DateTimeOffset.TryParseExact(s, ServerIsoFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dto))
                return dto.LocalDateTime;
            return null;
        }

        /// <summary>
        /// Non-string values, including JSON null and numbers, become "" rather than throwing.
        /// </summary>
        private static string Str(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        private static string StrOr(JsonElement o, string key, string fallback)
        {
            var s = Str(o, key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>
        /// Numbers that do not fit an Int32 exactly, such as 50.5 or values beyond its range,
        /// become 0.
        /// </summary>
        private static int Int(JsonElement o, string key) =>
            o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>
    /// 历史弹窗的合并行：服务端任务 × 本地会话副本。
    /// </summary>
    public sealed class MergedPptRow
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public DateTime Date { get; init; }
        public int SlideCount { get; init; }
        public AIAssistantClient.Services.PPTSessionSummary? Local { get; init; }
        public ServerPptTask? Server { get; init; }

        public bool IsLocalOnly => Server == null;
        public bool IsRunning => Server?.IsRunning == true;
        public bool IsFailed => Server?.Status == "failed";
        public int Progress => Server?.Progress ?? 0;

        /// <summary>
        /// PPT session id 的规范化键：GUID 一律 ToString("D").ToUpperInvariant()，非 GUID 原样。
        /// 统一大小写后，本地与服务端的同一 session 才能配对成一行。
        /// </summary>
        public static string NormalizeKey(string s) =>
            System.Guid.TryParse(s, out var g) ? g.ToString("D").ToUpperInvariant() : s;

        /// <summary>
        /// serverEnabled 时先以服务端任务起表（按创建时间倒序，同一会话只取最新一条），再叠本地副本；
        /// 否则仅生成本地行。
        /// </summary>
        /// <param name="serverTasks">服务端任务列表</param>
        /// <param name="localSessions">本地会话摘要列表</param>
        /// <param name="serverEnabled">是否启用服务端合并</param>
        public static List<MergedPptRow> Merge(
            IEnumerable<ServerPptTask> serverTasks,
            IEnumerable<AIAssistantClient.Services.PPTSessionSummary> localSessions,
            bool serverEnabled)
        {
            // Keyed by NormalizeKey(session id), so a server row and a local row for the same
            // session collide on purpose.
            var byId = new Dictionary<string, MergedPptRow>();
            if (serverEnabled)
                foreach (var t in serverTasks.OrderByDescending(t => t.CreatedAt ?? DateTime.MinValue))
                {
                    // Tasks arrive newest first, and a null CreatedAt sorts last, so the first
                    // task seen per key is the latest. Tasks with an empty SessionId all share the
                    // key "" and collapse into one row.
                    var key = NormalizeKey(t.SessionId);
                    if (byId.ContainsKey(key)) continue;
                    byId[key] = new MergedPptRow
                    {
                        Id = key,
                        Title = string.IsNullOrEmpty(t.Title) ? "未命名 PPT" : t.Title,
                        Date = t.CreatedAt ?? DateTime.MinValue,
                        SlideCount = t.PageCount,
                        Local = null,
                        Server = t,
                    };
                }
            // 叠加本地副本：已有服务端行时沿用其标题与时间。
            foreach (var sess in localSessions)
            {
                // If the id text parses as a GUID, it gets the same uppercase hyphenated form as
                // the server key. For example, a braced or lowercase GUID and its uppercase "D"
                // form map to the same key.
                var idStr = NormalizeKey(sess.Id.ToString());
                // A matching server row keeps its title and date, and the slide count becomes the
                // larger of the two. For example, server 8 and local 10 gives 10.
                if (byId.TryGetValue(idStr, out var srv))
                    byId[idStr] = new MergedPptRow
                    {
                        Id = idStr,
                        Title = srv.Title,
                        Date = srv.Date,
                        SlideCount = Math.Max(srv.SlideCount, sess.SlideCount),
                        Local = sess,
                        Server = srv.Server,
                    };
                else
                    byId[idStr] = new MergedPptRow
                    {
                        Id = idStr,
                        Title = sess.Title,
                        Date = sess.UpdatedAt,
                        SlideCount = sess.SlideCount,
                        Local = sess,
                        Server = null,
                    };
            }
            // Rows whose server task had no CreatedAt carry DateTime.MinValue and sink to the
            // bottom. The ordinal Id tiebreak keeps the order stable for equal dates.
            return byId.Values
                .OrderByDescending(r => r.Date)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
                .ToList();
        }
    }
}
