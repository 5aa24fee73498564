/*
 * Keeps one knowledge-base chat session against an HTTP API. It picks or creates a session, loads
 * the newest page of messages, prepends older pages by cursor, and streams an assistant reply as
 * server-sent events into a placeholder message. All bound state (Messages, HasMoreOlder,
 * IsLoadingOlder, IsStreaming, ErrorMessage) changes through the WPF dispatcher, so network work
 * can run on background threads while the UI sees updates on its own thread. Loading and Ask do
 * nothing while CurrentSessionId is null, so EnsureSessionAsync or NewSessionAsync must run first.
 * A stream that ends normally triggers a silent reload that replaces the locally built bubbles
 * with the server's list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 端侧知识库问答服务：会话管理 + 分页历史 + SSE 流式发送（1:1 对齐 mac KnowledgeService.swift）。
    /// System.Text.Json 显式解析。
    /// </summary>
    public class KnowledgeService : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Number of messages requested per page, for both the newest page and each older page.
        /// </summary>
        private const int PageSize = 10;
        private readonly ServerlessAPIClient _sls;
        private readonly ConfigManager _config;
        private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromMinutes(5), true);
        /// <summary>
        /// Token source of the most recent stream. finish compares against it so a stream that ends
        /// late cannot clear IsStreaming or reload on behalf of a newer one.
        /// </summary>
        private CancellationTokenSource? _streamCts;

        /// <summary>
        /// Mutated only inside dispatcher calls. The first element that has a Cursor is the anchor
        /// for loading older pages.
        /// </summary>
        public ObservableCollection<KnowledgeMessage> Messages { get; } = new();
        public string? CurrentSessionId { get; private set; }

        private bool _hasMoreOlder;
        public bool HasMoreOlder
        {
            get => _hasMoreOlder;
            // Each setter raises PropertyChanged through OnPropChanged, which marshals to the UI
            // thread, so these can be set from background continuations.
            private set { _hasMoreOlder = value; OnPropChanged(); }
        }

        private bool _isLoadingOlder;
        public bool IsLoadingOlder
        {
            get => _isLoadingOlder;
            private set { _isLoadingOlder = value; OnPropChanged(); }
        }

        private bool _isStreaming;
        public bool IsStreaming
        {
            get => _isStreaming;
            private set { _isStreaming = value; OnPropChanged(); }
        }

        private string? _errorMessage;
        public string? ErrorMessage
        {
            get => _errorMessage;
            private set { _errorMessage = value; OnPropChanged(); }
        }

        // ── 消息刷新通知 ─────────────────────────────
        /// <summary>消息整体重建（切会话/首次加载）或插入更早消息后触发。</summary>
        public event Action? MessagesReplaced;
        /// <summary>追加新消息后触发。</summary>
        public event Action? MessageAppended;

        public KnowledgeService(ServerlessAPIClient sls, ConfigManager config)
        {
            _sls = sls;
            _config = config;
        }

        /// <summary>
        /// Built on every use, so a changed ApiBaseUrl takes effect on the next request.
        /// </summary>
        private string BaseUrl => _sls.ApiBaseUrl + "/api/native/knowledge";

        /// <summary>
        /// A missing tenant code becomes an empty string. Queries then carry an empty tenant_id,
        /// and AddHeaders leaves out the tenant header.
        /// </summary>
        private string Tenant => _config.TenantCode ?? "";

        /// <summary>
        /// Token and tenant headers are skipped when empty, and each request gets a new request id.
        /// TryAddWithoutValidation keeps values from being rejected by header format checks.
        /// </summary>
        private void AddHeaders(HttpRequestMessage req)
        {
            var token = _sls.GetCurrentToken();
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("X-Client-OS", "windows");
            var tenant = Tenant;
            if (!string.IsNullOrEmpty(tenant))
                req.Headers.TryAddWithoutValidation("User-Tenant-Code", tenant);
            req.Headers.TryAddWithoutValidation("X-Request-Id", Guid.NewGuid().ToString());
        }

        // ══════════ 会话 ══════════

        /// <summary>确保当前会话存在（有就复用，没有则新建并加载历史）</summary>
        public async Task EnsureSessionAsync()
        {
            // A session that already exists is kept, so repeated calls do not reload history.
            if (CurrentSessionId != null) return;
            try
            {
                var sessions = await GetSessionsAsync();
                if (sessions.Count > 0)
                {
                    // Reuses the first session in the server's list; which one that is depends on
                    // the server's ordering.
                    CurrentSessionId = sessions[0].SessionId;
                    await LoadMessagesAsync();
                }
                else
                {
                    // CreateSessionAsync returns null on a non-success reply. CurrentSessionId
                    // then stays null, and loading and asking remain no-ops.
                    CurrentSessionId = await CreateSessionAsync();
                    ReplaceMessages(new List<KnowledgeMessage>());
                }
            }
            catch (Exception ex) { SetError(ex.Message); }
        }

        /// <summary>新建会话（清空当前）</summary>
        public async Task NewSessionAsync()
        {
            try
            {
                // Cancels any running reply so it stops writing into a message that is about to be
                // cleared.
                _streamCts?.Cancel();
                CurrentSessionId = await CreateSessionAsync();
                // A brand-new session has nothing older to page in.
                HasMoreOlder = false;
                ReplaceMessages(new List<KnowledgeMessage>());
            }
            catch (Exception ex) { SetError(ex.Message); }
        }

        /// <summary>
        /// A non-success status yields an empty list, which EnsureSessionAsync treats as no
        /// sessions and answers by creating one. Entries that KnowledgeSession.From returns as null
        /// are dropped.
        /// </summary>
        private async Task<List<KnowledgeSession>> GetSessionsAsync()
        {
            var url = $"{BaseUrl}/sessions?tenant_id={Uri.EscapeDataString(Tenant)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddHeaders(req);
            using var resp = await _http.SendAsync(req);
            var list = new List<KnowledgeSession>();
            if (!resp.IsSuccessStatusCode) return list;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    var s = KnowledgeSession.From(item);
                    if (s != null) list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Posts an empty JSON object and reads data.session_id. Any other reply shape, or a
        /// non-success status, gives null.
        /// </summary>
        private async Task<string?> CreateSessionAsync()
        {
            var url = $"{BaseUrl}/sessions?tenant_id={Uri.EscapeDataString(Tenant)}";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            AddHeaders(req);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("data", out var data) &&
                data.TryGetProperty("session_id", out var sid) &&
                sid.ValueKind == JsonValueKind.String)
                return sid.GetString();
            return null;
        }

        // ══════════ 加载 ══════════

        public async Task LoadMessagesAsync(bool silent = false)
        {
            if (CurrentSessionId == null) return;
            try
            {
                // A null cursor asks for the newest page.
                var (msgs, more) = await FetchMessagesAsync(PageSize, null);
                // 静默刷新时拿到空结果 → 大概率瞬时故障，跳过本轮保留旧数据
                if (silent && msgs.Count == 0) return;
                // The non-silent path accepts an empty page and clears the list, which is correct
                // for a genuinely empty session.
                HasMoreOlder = more;
                ReplaceMessages(msgs);
            }
            catch (Exception ex) { if (!silent) SetError(ex.Message); }
        }

        public async Task LoadOlderMessagesAsync()
        {
            // The IsLoadingOlder guard stops overlapping page requests when scroll events arrive
            // in quick succession.
            if (CurrentSessionId == null || !HasMoreOlder || IsLoadingOlder) return;
            // Messages created in Ask set no Cursor, so the anchor is the oldest server-loaded
            // message. If no message has a cursor, paging stops.
            var cursor = Messages.FirstOrDefault(m => m.Cursor != null)?.Cursor;
            if (cursor == null) return;
            IsLoadingOlder = true;
            try
            {
                var (older, more) = await FetchMessagesAsync(PageSize, cursor);
                HasMoreOlder = more;
                if (older.Count > 0)
                {
                    // 仅插入数据，不重建——避免触发滚底
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Inserting in reverse at index 0 keeps server order. For example, older =
                        // [A, B, C] inserts C, then B, then A, which gives A, B, C ahead of the
                        // existing messages.
                        for (int i = older.Count - 1; i >= 0; i--) Messages.Insert(0, older[i]);
                    });
                    MessagesReplaced?.Invoke();
                }
            }
            catch (Exception ex) { SetError(ex.Message); }
            finally { IsLoadingOlder = false; }
        }

        /// <summary>
        /// A non-success status returns an empty list and hasMore false. A silent refresh ignores
        /// this, while a normal load shows an empty history.
        /// </summary>
        private async Task<(List<KnowledgeMessage> messages, bool hasMore)> FetchMessagesAsync(int limit, string? before)
        {
            string url = $"{BaseUrl}/sessions/{Uri.EscapeDataString(CurrentSessionId!)}/messages?limit={limit}";
            if (!string.IsNullOrEmpty(before)) url += $"&before={Uri.EscapeDataString(before)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddHeaders(req);
            using var resp = await _http.SendAsync(req);
            var msgs = new List<KnowledgeMessage>();
            bool hasMore = false;
            if (!resp.IsSuccessStatusCode) return (msgs, hasMore);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // has_more is honoured only when it is a JSON boolean; any other value leaves hasMore
            // false.
            if (root.TryGetProperty("has_more", out var hm))
                if (hm.ValueKind == JsonValueKind.True || hm.ValueKind == JsonValueKind.False)
                    hasMore = hm.GetBoolean();
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                foreach (var item in data.EnumerateArray()) msgs.Add(ParseMessage(item));
            return (msgs, hasMore);
        }

        /// <summary>
        /// Missing or non-string fields fall back as follows: role becomes "assistant", id becomes
        /// a new GUID, cursor becomes null and text becomes empty. Source chunks that
        /// KnowledgeSourceChunk.From rejects are skipped.
        /// </summary>
        private static KnowledgeMessage ParseMessage(JsonElement d)
        {
            var role = d.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "assistant" : "assistant";
            var m = new KnowledgeMessage
            {
                Id = d.TryGetProperty("id", out var mid) && mid.ValueKind == JsonValueKind.String ? mid.GetString()! : Guid.NewGuid().ToString(),
                Role = role,
                Cursor = d.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.String ? cur.GetString() : null,
                Text = d.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String ? content.GetString() ?? "" : ""
            };
            if (d.TryGetProperty("source_chunks", out var sc) && sc.ValueKind == JsonValueKind.Array)
                foreach (var item in sc.EnumerateArray())
                {
                    var chunk = KnowledgeSourceChunk.From(item);
                    if (chunk != null) m.SourceChunks.Add(chunk);
                }
            return m;
        }

        // ══════════ 发送（SSE 流式）══════════

        /// <summary>立即插入用户气泡与助手流泡，再启后台 SSE 任务</summary>
        public void Ask(string content)
        {
            // Trimming first lets the next check reject input that is only whitespace.
            content = content.Trim();
            // Only one reply streams at a time, and nothing is sent without a session.
            if (string.IsNullOrEmpty(content) || IsStreaming || CurrentSessionId == null) return;
            ErrorMessage = null;

            var userMsg = new KnowledgeMessage { Role = "user", Text = content };
            // Each Add completes synchronously on the UI thread before MessageAppended fires, so
            // handlers find the new message already in the collection.
            Application.Current.Dispatcher.Invoke(() => Messages.Add(userMsg));
            MessageAppended?.Invoke();

            // Empty placeholder marked as streaming; AskStreamAsync writes the accumulated text
            // into it.
            var asst = new KnowledgeMessage { Role = "assistant", IsStreaming = true };
            Application.Current.Dispatcher.Invoke(() => Messages.Add(asst));
            MessageAppended?.Invoke();

            IsStreaming = true;
            // Fire-and-forget call; AskStreamAsync handles its own errors.
            _ = AskStreamAsync(content, asst);
        }

        public void CancelStream()
        {
            // Clears UI state at once instead of waiting for the background task to notice the
            // token. That task finishes on its own once the token is seen.
            _streamCts?.Cancel();
            var last = Messages.LastOrDefault();
            if (last != null && last.IsStreaming)
                Application.Current.Dispatcher.Invoke(() => last.IsStreaming = false);
            IsStreaming = false;
        }

        private async Task AskStreamAsync(string content, KnowledgeMessage asst)
        {
            var cts = new CancellationTokenSource();
            // Stored so that CancelStream and NewSessionAsync can reach this request's token.
            _streamCts = cts;
            var ct = cts.Token;
            bool finished = false;

            // Made idempotent by the finished flag, because the done event, error paths, end of
            // loop and exception handlers can all reach it.
            void finish(bool reload)
            {
                if (finished) return;
                finished = true;
                Application.Current.Dispatcher.Invoke(() => asst.IsStreaming = false);
                // Only the stream that still owns _streamCts clears IsStreaming or reloads. If a
                // newer request replaced it, the newer one keeps control.
                if (ReferenceEquals(_streamCts, cts)) IsStreaming = false;
                // 刷新时传 silent=true：
                //   流式结束后立即拉历史可能撞服务端索引延迟 → 返回空列表 → 用户看到历史记录被清空。
                //   silent 模式下 fetch 返回 0 条时保留现有本地气泡。
                if (reload && ReferenceEquals(_streamCts, cts)) _ = LoadMessagesAsync(silent: true);
            }

            // The network read runs off the UI thread, and every change to asst goes through
            // Dispatcher.Invoke.
            await Task.Run(async () =>
            {
                try
                {
                    var url = $"{BaseUrl}/sessions/{Uri.EscapeDataString(CurrentSessionId!)}/messages?tenant_id={Uri.EscapeDataString(Tenant)}";
                    var body = new Dictionary<string, object> { ["content"] = content };
                    using var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                    };
                    AddHeaders(req);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be read line by line while events are still coming in.
                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!resp.IsSuccessStatusCode)
                    {
                        // The placeholder shows the status code, for example "⚠️ HTTP 500", and
                        // finish runs without a reload.
                        Application.Current.Dispatcher.Invoke(() => asst.Text = $"⚠️ HTTP {(int)resp.StatusCode}");
                        SetError($"HTTP {(int)resp.StatusCode}"); finish(false); return;
                    }
                    using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var reader = new StreamReader(stream);
                    string snapshot = "";
                    // Cancellation is checked only between lines.
                    while (!reader.EndOfStream && !ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync();
                        if (line == null) break;
                        // Only lines starting with "data: " carry events; event names, comments
                        // and blank separators are skipped. Substring(6) removes that prefix.
                        if (!line.StartsWith("data: ")) continue;
                        var dataStr = line.Substring(6);
                        switch (dataStr)
                        {
                            // The "[DONE]" marker and empty payloads are skipped. Completion is
                            // signalled by the "done" event type or by the end of the stream.
                            case "[DONE]":
                            case "": continue;
                        }
                        try
                        {
                            using var doc = JsonDocument.Parse(dataStr);
                            var root = doc.RootElement;
                            if (!root.TryGetProperty("type", out var tp)) continue;
                            switch (tp.GetString())
                            {
                                case "chunk":
                                    if (root.TryGetProperty("content", out var c))
                                    {
                                        // Chunks are increments and snapshot holds the full text
                                        // so far. For example, "Hel" followed by "lo" shows
                                        // "Hello", with the whole string reassigned each time.
                                        snapshot += c.GetString();
                                        // snapshot 拷贝到局部变量，避免 lambda 共享外层变量
                                        string snapCopy = snapshot;
                                        Application.Current.Dispatcher.Invoke(() => asst.Text = snapCopy);
                                    }
                                    break;
                                case "done":
                                    // Reloads so the server's stored copy replaces the streamed
                                    // bubbles.
                                    finish(true); return;
                                case "error":
                                    var err = root.TryGetProperty("content", out var e) ? e.GetString() ?? "未知错误" : "未知错误";
                                    // The error replaces the text only when the bubble is still
                                    // empty, so a partial answer stays visible.
                                    Application.Current.Dispatcher.Invoke(() => { if (string.IsNullOrEmpty(asst.Text)) asst.Text = "⚠️ " + err; });
                                    SetError(err); finish(false); return;
                            }
                        }
                        catch { }
                    }
                    // A stream that ends without a done event still reloads, unless it was
                    // cancelled.
                    finish(!ct.IsCancellationRequested);
                }
                catch (OperationCanceledException) { finish(false); }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() => { if (string.IsNullOrEmpty(asst.Text)) asst.Text = "⚠️ " + ex.Message; });
                    SetError(ex.Message); finish(false);
                }
            }, ct).ConfigureAwait(false);
        }

        // ══════════ 内部 ══════════

        /// <summary>整体重建消息列表（UI 线程，触发"会话切换/首次加载"语义）</summary>
        private void ReplaceMessages(List<KnowledgeMessage> msgs)
        {
            // Clearing and refilling happen in one dispatcher call, so the UI sees the complete
            // list before MessagesReplaced fires.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Messages.Clear();
                foreach (var m in msgs) Messages.Add(m);
            });
            MessagesReplaced?.Invoke();
        }

        /// <summary>
        /// Invoke runs inline when already on the UI thread. From a background thread it blocks
        /// until the assignment and its notification are done.
        /// </summary>
        private void SetError(string msg) =>
            Application.Current.Dispatcher.Invoke(() => ErrorMessage = msg);

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        {
            // Blocks the calling thread until PropertyChanged handlers have run on the UI thread.
            Application.Current.Dispatcher.Invoke(() => PropertyChanged?.Invoke(this, new(n)));
        }
    }
}
