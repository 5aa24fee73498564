/*
 * Routes tool calls pushed by the backend, and asks the server for the state of a chat round.
 * ExecuteToolInvokeAsync reads the tool input into a dictionary and handles side-panel actions
 * locally. Any other call goes through TryRunClientToolAsync, which sends browser_operate to the
 * browser bridge and everything else to a native fallback bound to one session id.
 * ReconcileRoundStatusAsync sends an authenticated GET and turns any failure into an "unknown"
 * result with ok set to false.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;
using Microsoft.Win32;

namespace AIAssistantClient.Services
{
    public partial class WebSocketChatService : INotifyPropertyChanged
    {
        /// <summary>
        /// The fallback receives only the raw input JSON. A browser_operate result is always
        /// reported as a non-error.
        /// </summary>
        private async Task<(string content, bool isError)> TryRunClientToolAsync(string toolName, string toolInputJson, Func<string, Task<(string content, bool isError)>> nativeFallback)
        {
            if (toolName == "browser_operate")
            {
                string content = await RunBrowserOperateAsync(toolInputJson).ConfigureAwait(false);
                return (content, false);
            }
            return await nativeFallback(toolInputJson).ConfigureAwait(false);
        }

        /// <summary>
        /// 执行后端经 WS 下发的工具调用：侧边面板动作就地处理，browser_operate 交浏览器桥，
        /// 其余转本机 NativeAPIServer（带发起会话头：输入里的 session_id，其次调用帧的会话，最后才是屏上会话）。
        /// 返回回传给服务端的结果文本。
        /// </summary>
        internal async Task<string> ExecuteToolInvokeAsync(string toolName, string toolInputJson, string? invokeSessionId = null)
        {
            string? action = null, sessionId = null;
            // Each value is cloned so it stays usable after the JsonDocument is disposed at the
            // end of the try block.
            var p = new Dictionary<string, JsonElement>();
            try
            {
                using var doc = JsonDocument.Parse(toolInputJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var prop in doc.RootElement.EnumerateObject()) p[prop.Name] = prop.Value.Clone();
                if (p.TryGetValue("action", out var a) && a.ValueKind == JsonValueKind.String) action = a.GetString();
                if (p.TryGetValue("session_id", out var s) && s.ValueKind == JsonValueKind.String) sessionId = s.GetString();
            }
            catch (JsonException) { }
            if (action != null && SidePanelProtocol.DispatchActions.Contains(action))
                return SidePanelProtocol.Handle(action, p).ToJsonString();
            // An empty session_id from the input is kept, because ?? only skips null. An empty
            // invokeSessionId counts as absent. For example, with no session_id and
            // invokeSessionId "", CurrentSessionId is used, and if that is null the session id
            // becomes "".
            var sid = sessionId ?? (string.IsNullOrEmpty(invokeSessionId) ? CurrentSessionId : invokeSessionId) ?? "";
            // The error flag is discarded, so error text is returned exactly like a successful
            // result.
            var (content, _) = await TryRunClientToolAsync(toolName, toolInputJson, json => PostToNativeApiServerAsync(json, sid));
            return content;
        }

        /// <summary>
        /// ok is true only after a success status and a parsed body. serverError is set only when
        /// "error" is a non-blank string.
        /// </summary>
        private async Task<(string status, string? lastAssistantAt, bool ok, string? serverError)> ReconcileRoundStatusAsync(string sessionId, CancellationToken ct)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                string url = $"{_config.ApiBaseUrl}/api/native/chat/round-status?session_id={Uri.EscapeDataString(sessionId)}";
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                var t = _serverlessApi.GetCurrentToken();
                if (!string.IsNullOrEmpty(t)) req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {t}");
                var tn = _config.TenantCode;
                if (!string.IsNullOrEmpty(tn)) req.Headers.TryAddWithoutValidation("User-Tenant-Code", tn);
                using var resp = await http.SendAsync(req, ct);
                // A non-success status returns unknown without logging.
                if (!resp.IsSuccessStatusCode)
                    return ("unknown", null, false, null);
                var body = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(body);
                // A non-string status or created_at makes GetString throw, which the general catch
                // below logs and turns into unknown.
                string status = doc.RootElement.TryGetProperty("status", out var s) ? (s.GetString() ?? "unknown") : "unknown";
                string? lastAt = null;
                if (doc.RootElement.TryGetProperty("latest_assistant", out var la)
                    && la.ValueKind == JsonValueKind.Object
                    && la.TryGetProperty("created_at", out var ca))
                    lastAt = ca.GetString();
                string? serverErr = null;
                if (doc.RootElement.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String)
                {
                    var e = errProp.GetString();
                    if (!string.IsNullOrWhiteSpace(e)) serverErr = e;
                }
                return (status, lastAt, true, serverErr);
            }
            catch (OperationCanceledException) { return ("unknown", null, false, null); }
            catch (Exception ex)
            {
                Logger.Warn($"[WebSocketChat] 对账失败：{ex.Message}");
                return ("unknown", null, false, null);
            }
        }
    }
}
