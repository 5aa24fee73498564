/*
 * Handles the work around a streamed chat reply. When a reply ends, it registers a file-change
 * snapshot as a card on the message. It forwards tool calls to a local HTTP server or to a browser
 * bridge, and checks a round's status with the server when the stream goes quiet or drops. It also
 * submits message ratings with optimistic update and rollback, caches memory context, and copies
 * attachments into a working folder. Most reads and writes of Messages run through the UI
 * dispatcher. Messages are replaced by `with` copies instead of being changed in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// WebSocket 聊天通道。
    /// </summary>
    public partial class WebSocketChatService : INotifyPropertyChanged
    {
        /// <summary>本轮回复结束后补查：把这条消息新增/修改过的文件登记成卡片。</summary>
        private void FinalizeTaskSnapshot(string msgId)
        {
            // Taking the handle removes it from the map, so a second finalize or discard for the
            // same msgId gets null and does nothing.
            var handle = TakeTaskSnapshotHandle(msgId);
            if (handle == null) return;
            // The diff runs on a pool thread and is not awaited, so the caller returns at once and
            // nothing here observes exceptions thrown inside.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                var changes = ProjectSnapshotService.Shared.ComputeChanges(handle);
                // A round that touched no files leaves no card, and its snapshot handle is
                // released at this point.
                if (changes.Count == 0)
                {
                    ProjectSnapshotService.Shared.Discard(handle);
                    return;
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var idx = IndexOf(msgId);
                    // The message can vanish between the diff and this callback, for example after
                    // a reload. The handle is then released instead of being attached.
                    if (idx < 0) { ProjectSnapshotService.Shared.DiscardAsync(handle); return; }
                    var msg = Messages[idx];
                    // The block list is copied and extended, and the record is rebuilt with
                    // `with`. Assigning the new record to the index replaces the entry, which lets
                    // observers of Messages see the change.
                    var blocks = new List<ContentBlock>(msg.ContentBlocks)
                    {
                        new ContentBlock
                        {
                            Type = ContentBlockType.FileChange,
                            FileChange = new FileChangeData { Handle = handle, Changes = changes },
                        },
                    };
                    Messages[idx] = msg with { ContentBlocks = blocks };
                });
            });
        }

        /// <summary>
        /// Under _taskSnapshotLock, the msgId is added to _taskSnapshotsClosed whether or not a
        /// handle exists, and any handle is removed before it is returned. This gives each handle
        /// at most one taker.
        /// </summary>
        private ProjectSnapshotHandle? TakeTaskSnapshotHandle(string msgId)
        {
            lock (_taskSnapshotLock)
            {
                _taskSnapshotsClosed.Add(msgId);
                if (_taskSnapshots.TryGetValue(msgId, out var handle))
                {
                    _taskSnapshots.Remove(msgId);
                    return handle;
                }
                return null;
            }
        }

        /// <summary>
        /// Shares the take-and-remove step with FinalizeTaskSnapshot, so a round is either
        /// finalized or discarded, never both.
        /// </summary>
        private void DiscardTaskSnapshot(string msgId)
        {
            var handle = TakeTaskSnapshotHandle(msgId);
            if (handle != null) ProjectSnapshotService.Shared.DiscardAsync(handle);
        }

        /// <summary>把工具调用转发给本机 NativeAPIServer，失败时返回带 ok=false 的错误对象。</summary>
        private static async Task<(string Content, bool IsError)> PostToNativeApiServerAsync(string toolInputJson, string sessionId)
        {
            try
            {
                // Each call creates its own HttpClient with a 58-second timeout. A call that runs
                // longer surfaces as a cancellation exception and is caught below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(58) };
                var content = new StringContent(toolInputJson, Encoding.UTF8, "application/json");
                // An empty session id is sent as the literal "(none)", so the header is always
                // present.
                content.Headers.Add("X-SWork-Session-Id", sessionId.Length == 0 ? "(none)" : sessionId);
                // The response body is passed through with IsError false whatever the HTTP status
                // code; only thrown exceptions produce the error shape.
                var resp = await http.PostAsync($"http://127.0.0.1:{NativeAPIServer.DefaultPort}/", content);
                var body = await resp.Content.ReadAsStringAsync();
                return (body, false);
            }
            catch (Exception ex)
            {
                Logger.Warn("[WS] NativeAPIServer 调用失败：" + ex.Message);
                // HttpClient timeouts arrive as TaskCanceledException. Such cases add "timed_out":
                // true, giving for example {"ok":false,"error":"NativeAPIServer 调用失败:
                // …","timed_out":true}.
                var timedOut = ex is TaskCanceledException || ex is OperationCanceledException || ex is TimeoutException;
                var payload = new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = "NativeAPIServer 调用失败: " + ex.Message,
                };
                if (timedOut) payload["timed_out"] = true;
                return (JsonSerializer.Serialize(payload), true);
            }
        }

        /// <summary>
        /// Turns a tool input of the form {action, params} into an action name plus a parameter
        /// dictionary, awaits the browser bridge, and always returns a JSON string, either the
        /// bridge's raw result or a BuildErrorJson object.
        /// </summary>
        internal static async Task<string> RunBrowserOperateAsync(string toolInputJson)
        {
            // 阻塞等完：await 到扩展执行结束（成功或明确失败）。
            // 失败一律输出协议级错误对象。
            // 不把控制权让给本地 NativeAPIServer 做兜底。
            var p = new Dictionary<string, object?>();
            string? action;
            try
            {
                var root = JsonSerializer.Deserialize<JsonElement>(toolInputJson);
                // A missing or non-string action becomes null, and a string action is trimmed, so
                // "  click " becomes "click".
                action = root.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString()?.Trim()
                    : null;
                // Values are cloned so each stays valid on its own, apart from the parsed root.
                if (root.TryGetProperty("params", out var pe) && pe.ValueKind == JsonValueKind.Object)
                {
                    // 新契约：{action, params:{...}}
                    foreach (var prop in pe.EnumerateObject()) p[prop.Name] = prop.Value.Clone();
                }
                // 兼容旧契约：action/params 之外的字段也收进 params（旧模型可能平铺传参）
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // Flat fields are copied after the params object, so a name in both wins from
                    // the flat one. For example, {"action":"a","params":{"x":1},"x":2} yields x=2.
                    foreach (var prop in root.EnumerateObject())
                    {
                        if (prop.Name != "action" && prop.Name != "params") p[prop.Name] = prop.Value.Clone();
                    }
                }
            }
            catch (Exception e)
            {
                // Malformed JSON lands here. So does a root that is not an object, because
                // TryGetProperty throws on non-object elements.
                return BuildErrorJson("bad_input", "参数解析失败：" + e.Message);
            }
            // A whitespace-only action was trimmed to "" above and is rejected here as well.
            if (string.IsNullOrEmpty(action)) return BuildErrorJson("bad_input", "缺少 action");
            try
            {
                var r = await BrowserBridgeService.Shared.ExecuteAsync(action!, p).ConfigureAwait(false);
                // Success needs both Ok and RawJson. An Ok result without RawJson falls through to
                // an error, coded "unknown" when no ErrorCode is set.
                if (r.Ok && r.RawJson != null) return r.RawJson;
                return BuildErrorJson(r.ErrorCode ?? "unknown", r.ErrorMessage ?? "");
            }
            catch (Exception e)
            {
                return BuildErrorJson("bridge_exception", e.Message);
            }
        }

        /// <summary>给每次对话请求挂上"浏览器桥当前真实状态"；
        /// 会话与当前绑定一致且未过期时再挂上绑定标识。</summary>
        internal static void ApplyBrowserBridgeHeaders(HttpRequestMessage req, string? sessionId)
        {
            bool connected = false;
            // If reading the connection state throws, it is logged and the header below reports
            // "0".
            try { connected = BrowserBridgeService.Shared.ExtensionIsConnected; }
            catch (Exception ex) { Logger.Warn("[BrowserBridge] 读连接态失败：" + ex.Message); }
            req.Headers.TryAddWithoutValidation("X-Session-Browser-Ready", connected ? "1" : "0");
            if (string.IsNullOrEmpty(sessionId)) return;
            var b = BrowserBridgeService.Shared.CurrentBinding;
            // The binding header is added only when the binding belongs to this same session and
            // has time left. A null or empty session id stops before this check.
            if (b == null || b.SessionId != sessionId || b.Remaining <= TimeSpan.Zero) return;
            req.Headers.TryAddWithoutValidation("X-Session-Browser", b.BridgeId);
        }

        /// <summary>重拉当前会话消息，并保住本地这轮的用户消息与提示消息。</summary>
        private async Task ReloadKeepingUnacceptedAsync(string sessionId, string msgId)
        {
            // Both local messages are captured before the reload, so they can be re-added if the
            // reloaded list lacks them. The user message's id is msgId plus "-user", and the hint
            // uses msgId itself.
            ChatMessage? userMsg = null;
            ChatMessage? hintMsg = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                userMsg = Messages.FirstOrDefault(m => m.Id == msgId + "-user");
                hintMsg = Messages.FirstOrDefault(m => m.Id == msgId);
            });
            // Nothing is reloaded if the user has moved to another session, or if no
            // ConversationService is set.
            if (ConversationService == null || CurrentSessionId != sessionId) return;
            try
            {
                await ConversationService.ReloadCurrentMessagesAsync(sessionId);
            }
            catch (Exception ex)
            {
                Logger.Warn("[WebSocketChat] 409 收尾重拉失败 sid=" + Trunc8(sessionId) + "：" + ex.Message);
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The session is checked again after the await, because it may have changed while
                // the reload ran.
                if (CurrentSessionId != sessionId) return;
                // Each saved message is appended only when no entry with its id exists. This
                // avoids duplicates when the server already returned it.
                if (userMsg != null && IndexOf(userMsg.Id) < 0) Messages.Add(userMsg);
                if (hintMsg != null && IndexOf(hintMsg.Id) < 0) Messages.Add(hintMsg);
            });
        }

        /// <summary>收流看门狗：每 5s 巡检，距上一字节 >45s 就主动向服务端问一次（两次之间至少隔 30s）。
        /// 这样"连接其实已死"不必等 TCP keepalive（分钟级）才被察觉。</summary>
        private async Task WatchIdleStreamAsync(string sessionId, string msgId, ActiveStream stream, CancellationToken ct)
        {
            // Zero means no reconcile has happened yet, so the first idle detection is not held
            // back by the minimum gap.
            long lastReconcileMs = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(StreamIdleTickMs, ct);
                    var now = Environment.TickCount64;
                    // Both the idle time and the gap since the last reconcile must exceed their
                    // limits. With a 45000 ms timeout and 30000 ms gap, a stream silent since t=0
                    // is checked at the first tick after 45 s, and again only after more than 30 s
                    // pass.
                    if (now - stream.LastByteMs > StreamIdleTimeoutMs && (lastReconcileMs <= 0 || now - lastReconcileMs > StreamReconcileMinGapMs))
                    {
                        lastReconcileMs = now;
                        // The reconcile is awaited inside the loop, so two reconciles for one
                        // stream never overlap.
                        await ReconcileIdleStreamAsync(sessionId, msgId, stream, ct);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is the normal way out and is swallowed above. Any other error ends
                // the watchdog after logging, and the stream keeps running unwatched.
                Logger.Warn("[WebSocketChat] idle watchdog 异常：" + ex.Message);
            }
        }

        /// <summary>空闲流对账：服务端已定终局时取消本轮 stream。</summary>
        private async Task ReconcileIdleStreamAsync(string sessionId, string msgId, ActiveStream stream, CancellationToken ct)
        {
            // Integer division truncates, so 47 999 ms is logged as 47 s.
            var idleSec = (Environment.TickCount64 - stream.LastByteMs) / 1000;
            Logger.Info($"[WebSocketChat] 🩺 stream idle {idleSec}s，向服务端对账 sid={Trunc8(sessionId)}");
            var (status, lastUserTs, reachable, roundError) = await ReconcileRoundStatusAsync(sessionId, ct);
            if (!reachable) return; // 服务端不可达——保持现状
            if (status == "running")
            {
                Logger.Info($"[WebSocketChat] 🩺 对账：服务端仍在跑，继续等 sid={Trunc8(sessionId)}");
                return;
            }
            if (status == "error" || status == "aborted")
            {
                Logger.Warn($"[WebSocketChat] ❌ 对账：服务端本轮 {status} sid={Trunc8(sessionId)}");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var i = IndexOf(msgId);
                    // Error text is filled only into a message that is still empty, so streamed
                    // text already shown is never overwritten.
                    if (i >= 0 && string.IsNullOrEmpty(Messages[i].Text))
                        Messages[i] = Messages[i] with { Text = roundError ?? "这轮处理未能完成，请重新发送。" };
                });
                // 标记"这一轮已由对账定终局"
                _reconciledDoneMsgIds.Add(msgId);
                // The msgId is recorded before Cancel, so the set already holds it when the
                // cancellation is observed.
                stream.Cts.Cancel();
                return;
            }
            // 状态未知→看是否服务端已有更新的回复
            if (status != "done")
            {
                // For a status other than done, running, error or aborted, lastUserTs is parsed as
                // a round-trip timestamp and compared against the newest local user message. An
                // empty or unparseable value leaves the stream alone.
                if (string.IsNullOrEmpty(lastUserTs) || !DateTime.TryParse(lastUserTs, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastReplyAt)) return;
                DateTime? userTs = null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    for (int i = Messages.Count - 1; i >= 0; i--)
                        if (Messages[i].Role == MessageRole.User) { userTs = Messages[i].Timestamp; break; }
                });
                // The comparison uses local time. A server time of 10:05 after a local user
                // message at 10:00 counts as finished, while an equal or earlier time keeps
                // waiting.
                if (!userTs.HasValue || lastReplyAt.ToLocalTime() <= userTs.Value) return;
                Logger.Info("[WebSocketChat] 🩺 对账：状态未知但服务端已有更新回复，按完成收尾 sid=" + Trunc8(sessionId));
            }
            Logger.Warn("[WebSocketChat] ✅ 对账收尾：服务端已完成，拉取结果 sid=" + Trunc8(sessionId));
            _reconciledDoneMsgIds.Add(msgId);
            stream.Cts.Cancel();
        }

        /// <summary>
        /// Clicking the rating a message already has clears it to 0. Otherwise the new rating is
        /// set, so clicking 1 when the rating is 1 gives 0, and clicking 1 when it is -1 gives 1.
        /// </summary>
        public async Task RateMessageAsync(ChatMessage message, int rating)
        {
            if (string.IsNullOrEmpty(message.ServerMsgId)) return;
            // The message is found by reference on the calling thread, and messages without a
            // server id or no longer in the list are ignored.
            var idx = Messages.IndexOf(message);
            if (idx < 0) return;

            var previous = message.Rating;
            var next = previous == rating ? 0 : rating;
            var sessionId = CurrentSessionId ?? "";
            if (string.IsNullOrEmpty(sessionId)) return;

            // 乐观更新
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messages[idx] = Messages[idx] with { Rating = next };
            });

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // The server message id is URL-escaped into the path, and the body carries the
                // device id along with the new rating.
                var url = _config.ApiBaseUrl + $"/api/native/messages/{Uri.EscapeDataString(message.ServerMsgId!)}/rating";
                var req = new HttpRequestMessage(HttpMethod.Post, url);
                var body = new { device_id = _config.DeviceId, rating = next };
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                var jwt = _serverlessApi.GetCurrentToken();
                if (!string.IsNullOrEmpty(jwt)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + jwt);
                var tenant = _config.TenantCode;
                if (!string.IsNullOrEmpty(tenant)) req.Headers.TryAddWithoutValidation("User-Tenant-Code", tenant);
                // Only a success status returns early. Both a non-success status and an exception
                // fall through to the rollback below.
                using var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[WebSocketChat] 赞踩提交失败 HTTP {(int)resp.StatusCode}，回滚");
                }
                else return;
            }
            catch (Exception ex)
            {
                Logger.Warn("[WebSocketChat] 赞踩提交异常，回滚: " + ex.Message);
            }

            // 失败回滚
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 再查一次（用户可能期间切了会话）
                for (int i = 0; i < Messages.Count; i++)
                {
                    // The rollback matches on ServerMsgId, not the saved index, and restores only
                    // the first match. If the message is gone, nothing changes.
                    if (Messages[i].ServerMsgId == message.ServerMsgId)
                    {
                        Messages[i] = Messages[i] with { Rating = previous };
                        break;
                    }
                }
            });
        }

        /// <summary>断流后的对账阶梯：running 则每隔一段再查，直到 done / error /
        /// 失去状态信号为止。</summary>
        private async Task<(ReconcileOutcome Outcome, string? ErrorText)> ReconcileAfterDisconnectAsync(string sessionId, string msgId, CancellationToken ct)
        {
            // Only a running status loops. Every other outcome returns on its first pass, so
            // DisconnectReconcileMaxAttempts limits just the running waits.
            for (int i = 0; i < DisconnectReconcileMaxAttempts; i++)
            {
                if (ct.IsCancellationRequested) return (ReconcileOutcome.Unknown, null);
                var (status, lastUserTs, reachable, error) = await ReconcileRoundStatusAsync(sessionId, ct);
                // An unreachable server gives Unknown at once, with no retry.
                if (!reachable) return (ReconcileOutcome.Unknown, null);
                if (status == "done")
                {
                    Logger.Warn($"[WebSocketChat] ✅ 断流对账：服务端已跑完，按完成收尾 sid={Trunc8(sessionId)}");
                    return (ReconcileOutcome.Done, null);
                }
                if (status == "error" || status == "aborted")
                {
                    Logger.Warn($"[WebSocketChat] ❌ 断流对账：服务端本轮 {status} sid={Trunc8(sessionId)}");
                    return (ReconcileOutcome.Failed, error);
                }
                if (status == "running")
                {
                    // Cancellation during the wait between polls is reported as Unknown rather
                    // than thrown.
                    try { await Task.Delay(DisconnectReconcileGapMs, ct); }
                    catch (OperationCanceledException) { return (ReconcileOutcome.Unknown, null); }
                    continue;
                }
                // 状态未知：用"最后一个 AI 回复时间 > 发送时刻"兜底判定已完成
                if (string.IsNullOrEmpty(lastUserTs) || !DateTime.TryParse(lastUserTs, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastReplyAt))
                    return (ReconcileOutcome.Unknown, null);
                // The unknown-status fallback scans for the newest local user message and compares
                // it with the server's timestamp as in the idle reconcile. It decides on this
                // single attempt.
                DateTime? userTs = null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    for (int k = Messages.Count - 1; k >= 0; k--)
                        if (Messages[k].Role == MessageRole.User) { userTs = Messages[k].Timestamp; break; }
                });
                if (userTs.HasValue && lastReplyAt.ToLocalTime() > userTs.Value)
                {
                    Logger.Info($"[WebSocketChat] 🩺 断流对账：状态未知但服务端已有更新回复，按完成收尾 sid={Trunc8(sessionId)}");
                    return (ReconcileOutcome.Done, null);
                }
                return (ReconcileOutcome.Unknown, null);
            }
            // Reaching here means every attempt saw running.
            Logger.Warn($"[WebSocketChat] 断流对账到点仍是 running，回落原兜底 sid={Trunc8(sessionId)}");
            return (ReconcileOutcome.Unknown, null);
        }

        /// <summary>
        /// Gives at most the first eight characters for logs. For example, "abcdef123456" becomes
        /// "abcdef12", and null or empty becomes "".
        /// </summary>
        private static string Trunc8(string? s) => string.IsNullOrEmpty(s) ? "" : (s.Length > 8 ? s[..8] : s);

        /// <summary>把缓冲的流事件交给 UI 线程处理。
        /// blocking=true 用 Dispatcher.Invoke（同步等处理完）；默认 false 用 BeginInvoke。</summary>
        private void FlushSseBatchBlocking(string msgId, ActiveStream stream, string sessionId, bool blocking = false)
        {
            if (stream.Batch.Count == 0) return;
            // The batch is copied and cleared before dispatch, so events added afterwards go into
            // the next batch. The UI callback works on its own list.
            var toFlush = stream.Batch.ToList();
            stream.Batch.Clear();
            // The flush time is stamped when the batch is handed off, not when the UI has applied
            // it.
            stream.LastFlushMs = Environment.TickCount64;
            if (blocking)
                Application.Current.Dispatcher.Invoke(() => ApplySseBatch(msgId, toFlush), DispatcherPriority.Normal);
            else
                Application.Current.Dispatcher.BeginInvoke(new Action(() => ApplySseBatch(msgId, toFlush)), DispatcherPriority.Normal);
        }

        private async Task<string> FetchMemoryContextAsync()
        {
            // 缓存命中：跳过网络请求
            if (!string.IsNullOrEmpty(_cachedMemoryContext) && DateTime.UtcNow - _memoryFetchedAt < MemoryCacheTTL)
            {
                // A cache hit needs a non-empty context fetched within MemoryCacheTTL. An empty
                // result is never cached, so it triggers a fresh fetch each time.
                Logger.Info($"[WebSocketChat] memory cache hit ({_cachedMemoryContext.Length} chars)");
                return _cachedMemoryContext;
            }

            try
            {
                var memories = await _serverlessApi.FetchUserMemoryAsync();
                // Null or empty memories return "" without touching the cache, so any earlier
                // cached context stays as it was.
                if (memories == null || memories.Count == 0)
                {
                    Logger.Info("[WebSocketChat] memory fetch returned empty");
                    return "";
                }

                var context = FormatMemory(memories);

                // 缓存结果
                if (!string.IsNullOrEmpty(context))
                {
                    _cachedMemoryContext = context;
                    _memoryFetchedAt = DateTime.UtcNow;
                    Logger.Info($"[WebSocketChat] memory fetched: {context.Length} chars");
                }

                return context;
            }
            catch (Exception ex)
            {
                Logger.Warn("[WebSocketChat] memory fetch failed: " + ex.Message);
                // Any failure yields "", so sending continues without memory context.
                return ""; // 不阻塞发送
            }
        }

        /// <summary>把外部文件拷进聊天工作目录，撞名自动加序号，
        /// 已在目录内的文件不动；拷贝失败回落原路径。</summary>
        private static string CopyIntoWorkingFolder(string source, string folder)
        {
            // The source path is returned unchanged when no folder is given, when the path is
            // blank or relative, or (below) when the file is missing.
            if (string.IsNullOrEmpty(folder) || string.IsNullOrWhiteSpace(source) || !Path.IsPathRooted(source)) return source;
            try
            {
                if (!File.Exists(source)) return source;
                var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
                var srcDir = Path.GetFullPath(Path.GetDirectoryName(source) ?? "").TrimEnd(Path.DirectorySeparatorChar);
                // Files already directly in the folder are not copied. The directory comparison
                // ignores case and trailing separators.
                if (string.Equals(srcDir, folderFull, StringComparison.OrdinalIgnoreCase)) return source;
                var dest = UniqueAttachmentPath(Path.Combine(folderFull, Path.GetFileName(source)));
                // File.Copy does not overwrite. If another file takes the chosen name first, the
                // exception is caught and the original path is returned.
                File.Copy(source, dest);
                return dest;
            }
            catch { return source; }
        }

        /// <summary>
        /// Returns the path itself if free. Otherwise it tries name_1, name_2 and so on until a
        /// free name appears, so report.pdf becomes report_1.pdf and then report_2.pdf.
        /// </summary>
        private static string UniqueAttachmentPath(string path)
        {
            if (!File.Exists(path)) return path;
            var dir = Path.GetDirectoryName(path)!;
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
                if (!File.Exists(candidate)) return candidate;
            }
        }
        /// <summary>
        /// Builds a folder-session request body through ChatContextAssembler. The folder index is
        /// awaited while the Inputs are built, so it completes before Apply runs.
        /// </summary>
        public async Task<Dictionary<string, object>> WebChatFolderContextAsync(string folder)
        {
            var body = new Dictionary<string, object>();
            ChatContextAssembler.Apply(body, new ChatContextAssembler.Inputs
            {
                UserUnionId = _config.UserUnionId,
                UserName = _config.UserName,
                FolderPath = folder,
                IsFolderSession = true,
                FolderIndex = await BuildFolderIndexAsync(folder),
            });
            return body;
        }
    }
}
