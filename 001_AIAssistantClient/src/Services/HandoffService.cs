/*
 * Posts a handoff request carrying the source session id and optional report ids. It then either
 * opens the returned session through OnOpenSession or reports the result through OnNotice. An
 * interlocked flag admits one request at a time: calls that arrive while one is running return
 * silently, and finally clears the flag whatever the outcome. The HTTP call runs on a pool thread,
 * and only the status, detail, session id, id and title are taken from the response.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>
/// 接住转会话深链：请求服务端由来源会话建出新会话，再打开它或给出回执。
/// </summary>
public class HandoffService
{
    private readonly ConfigManager _config;
    private readonly Func<HttpClient> _createHttp;
    private int _inProgress; // 0=空闲；收到重复深链时丢弃

    public HandoffService(ConfigManager config)
        : this(config, () => ApiHttp.Create(TimeSpan.FromSeconds(20), true)) { }

    /// <summary>
    /// Lets the client factory be replaced; the public constructor fills it with ApiHttp.Create.
    /// </summary>
    internal HandoffService(ConfigManager config, Func<HttpClient> createHttp)
    {
        _config = config;
        _createHttp = createHttp;
    }

    /// <summary>给个回执打到前端的通道。</summary>
    public Action<string>? OnNotice { get; set; }

    /// <summary>
    /// 转会话成功后打开新会话。
    /// 没赋值时只给回执。
    /// </summary>
    public Func<string, Task>? OnOpenSession { get; set; }

    public async Task HandoffAsync(string fromSessionId, string[]? reportIds)
    {
        // This check runs before the gate, so a link without a source still produces a notice
        // while another handoff is in progress.
        if (string.IsNullOrWhiteSpace(fromSessionId))
        {
            Logger.Warn("[Handoff] 深链缺 from");
            Notify("这条链接没带来源会话");
            return;
        }
        if (Interlocked.CompareExchange(ref _inProgress, 1, 0) != 0) return; // 同一链接二次触发

        // 只给服务端一个来源 from_session_id:用谁的身份、建到哪去,由服务端决定。
        var url = $"{_config.ApiBaseUrl}/api/native/sessions/handoff";
        try
        {
            var (statusCode, ok, detail, rawId, id, title) = await Task.Run(async () =>
            {
                // 请求体字段: from_session_id / report_ids(可选)
                var body = new StringBuilder();
                // Serializing yields escaped JSON values; for example, id abc becomes "abc" and
                // reports r1 become ["r1"]. A null or empty array leaves out report_ids.
                body.Append("{\"from_session_id\":").Append(JsonSerializer.Serialize(fromSessionId));
                if (reportIds is { Length: > 0 })
                    body.Append(",\"report_ids\":").Append(JsonSerializer.Serialize(reportIds));
                body.Append('}');

                using var http = _createHttp();
                using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(url, content).ConfigureAwait(false);
                // Each field is parsed from the text separately. A body that is not a JSON object
                // yields empty strings, so a failure falls back to the status-code message.
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // 不写原始响应体。
                return (resp.StatusCode, resp.IsSuccessStatusCode, ReadString(text, "detail"),
                        ReadString(text, "session_id"), ReadString(text, "id"), ReadString(text, "title"));
            });

            if (!ok)
            {
                Logger.Warn($"[Handoff] code={(int)statusCode} detail={detail}");
                Notify(string.IsNullOrEmpty(detail) ? $"转会话失败（{(int)statusCode}）" : detail);
                return;
            }

            // session_id takes precedence over id; a body with only {"id":"x"} still yields x.
            var newId = !string.IsNullOrEmpty(rawId) ? rawId : id;
            if (string.IsNullOrEmpty(newId))
            {
                Logger.Warn("[Handoff] 成功但没有 session_id");
                Notify("转会话失败：服务端没有返回新会话");
                return;
            }
            Logger.Info($"[Handoff] 新会话 {Safe(newId)} 「{title}」");

            if (OnOpenSession is not null)
            {
                // When an opener is set, no notice is sent on success, and any exception it throws
                // goes to the catch below.
                await OnOpenSession(newId);
                return;
            }

            Notify($"已转到新对话「{title}」，在左侧会话列表里");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Handoff] 失败 {url}: {ex.Message}");
            Notify("转会话失败，请检查网络");
        }
        finally
        {
            // The flag is reset on every path, including early returns and exceptions, so the next
            // link is accepted.
            Volatile.Write(ref _inProgress, 0);
        }
    }

    private static string ReadString(string body, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(key, out var v)
                && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>日志里只留会话 id 的前 8 位。</summary>
    private static string Safe(string sid) => sid.Length > 8 ? sid[..8] : sid;

    /// <summary>
    /// 写日志并给用户一条回执。
    /// 通道异常被吞掉，绝不反过来挂掉入口本身。
    /// </summary>
    private void Notify(string text)
    {
        Logger.Info($"[Handoff] 回执：{text}");
        try { OnNotice?.Invoke(text); } catch { /* 通道自身不影响入口 */ }
    }
}
