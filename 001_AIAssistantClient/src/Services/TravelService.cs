/*
 * Runs a trip-planning chat against a server endpoint that streams server-sent events, and keeps
 * the conversation in the observable Messages collection. SendMessage adds the user's text, builds
 * the history, adds an empty streaming assistant message and hands both to StreamAsync.
 * StreamAsync posts on a background task and pushes every update back through the WPF dispatcher:
 * text chunks are joined and shown with tool-call XML removed, and usage events add to the token
 * counters. The done event and Reset save the conversation to TravelSessionStore under
 * CurrentSessionId. Cancel, Reset and RestoreSession all cancel the shared _cts of the running
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Services;

namespace AIAssistantClient.Services
{
    public class TravelService : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies the API base URL and the bearer token read for each request.
        /// </summary>
        private readonly ServerlessAPIClient _sls;
        private bool _isLoading;
        private string? _errorMessage;
        private int _inputTokens;
        private int _outputTokens;
        /// <summary>
        /// Replaced by each StreamAsync call, so Cancel, Reset and RestoreSession reach only the
        /// most recently started stream.
        /// </summary>
        private CancellationTokenSource? _cts;

        // XML 工具调用块检测
        private static readonly Regex _toolXmlComplete = new(
            @"<(search_flight|search_domestic_train|search_hotels|search_poi|fliggy_fast_search)[\s\S]*?</\1>",
            RegexOptions.Compiled);
        /// <summary>
        /// Finds an opening tag of one of the same five tool names whose closing tag has not been
        /// received yet.
        /// </summary>
        private static readonly Regex _toolXmlOpen = new(
            @"<(search_flight|search_domestic_train|search_hotels|search_poi|fliggy_fast_search)[^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// Complete blocks are removed first; the text is then cut at the first opening tag still
        /// left. Example: "A&lt;search_poi&gt;q&lt;/search_poi&gt;B&lt;search_hotels&gt;" becomes
        /// "AB&lt;search_hotels&gt;" and then "AB". The lazy match with the \1 back-reference ends
        /// each block at its own closing tag, so the text between two blocks is kept.
        /// </summary>
        private static string StripToolXml(string text)
        {
            var result = _toolXmlComplete.Replace(text, "");
            var open = _toolXmlOpen.Match(result);
            if (open.Success) result = result[..open.Index];
            return result;
        }
        /// <summary>
        /// Each setter raises PropertyChanged even when the value is unchanged. StreamAsync sets
        /// these only through the dispatcher.
        /// </summary>
        public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropChanged(); } }
        public string? ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnPropChanged(); } }
        public int InputTokens { get => _inputTokens; private set { _inputTokens = value; OnPropChanged(); } }
        public int OutputTokens { get => _outputTokens; private set { _outputTokens = value; OnPropChanged(); } }

        public ObservableCollection<TravelMessage> Messages { get; } = new();
        /// <summary>
        /// Created once per service and reused for every request, with a ten-minute timeout.
        /// </summary>
        private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromMinutes(10), true);

        /// <summary>
        /// Key used for saving. It is new at construction and on Reset, and takes the restored id
        /// in RestoreSession, so later saves overwrite that history record.
        /// </summary>
        public Guid CurrentSessionId { get; private set; } = Guid.NewGuid();

        public TravelService(ServerlessAPIClient sls) => _sls = sls;

        /// <summary>公共方法：用历史记录的消息列表恢复当前会话</summary>
        public void RestoreSession(TravelSessionSummary session)
        {
            // The running stream is cancelled before the list is cleared. Unlike Reset, the
            // current conversation is not saved first.
            _cts?.Cancel();
            Messages.Clear();
            InputTokens = 0; OutputTokens = 0;
            IsLoading = false; ErrorMessage = null;
            CurrentSessionId = session.Id;
            foreach (var m in session.Messages)
                Messages.Add(new TravelMessage { IsUser = m.Role == "user", Text = m.Text });
        }

        public void SendMessage(string text)
        {
            text = text.Trim();
            // Input that is blank after trimming is ignored. So is any send while IsLoading is
            // true, which means SendMessage starts only one stream at a time.
            if (string.IsNullOrEmpty(text) || IsLoading) return;
            Messages.Add(new TravelMessage { IsUser = true, Text = text });
            IsLoading = true; ErrorMessage = null;
            // The history is built after the user message is added, so it includes that message,
            // and before the empty placeholder is added.
            var history = BuildApiMessages();
            var assistantMsg = new TravelMessage { IsUser = false, IsStreaming = true };
            Messages.Add(assistantMsg);
            // Not awaited; StreamAsync catches its own failures and reports them through
            // ErrorMessage.
            _ = StreamAsync(history, assistantMsg);
        }

        /// <summary>
        /// Clears IsLoading at once and keeps any partial reply. The stream's completion handlers
        /// check the token and then leave IsLoading alone, so a send started after this is not
        /// affected.
        /// </summary>
        public void Cancel()
        {
            _cts?.Cancel();
            var last = Messages.LastOrDefault();
            if (last?.IsStreaming == true) last.IsStreaming = false;
            IsLoading = false;
        }

        public void Reset()
        {
            // The save runs before cancelling. Upsert skips messages still marked IsStreaming, so
            // a reply in progress is left out of the saved record.
            TravelSessionStore.Instance.Upsert(CurrentSessionId, Messages);
            _cts?.Cancel();
            Messages.Clear();
            IsLoading = false; ErrorMessage = null;
            InputTokens = 0; OutputTokens = 0;
            CurrentSessionId = Guid.NewGuid();
        }

        private async Task StreamAsync(List<Dictionary<string, string>> apiMessages, TravelMessage assistantMsg)
        {
            var url = _sls.ApiBaseUrl + "/api/native/chat/events";
            // SystemPrompt is read here, so today's date is fixed when the request is built. The
            // allowed tool names match those the regexes strip from the display.
            var body = new Dictionary<string, object>
            {
                ["messages"] = apiMessages.Select(m => new { role = m["role"], content = m["content"] }).ToArray(),
                ["max_tokens"] = 6000,
                ["extra_context"] = SystemPrompt,
                // 启用服务端 travel 插件
                ["no_tools"] = false,
                ["business_module"] = "travel",
                // 限制 AI 只看到出差相关的 5 个工具
                ["allowed_tools"] = new[] { "search_flight", "search_domestic_train", "search_hotels", "search_poi", "fliggy_fast_search" },
            };

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // If ct is already cancelled before the delegate starts, the delegate never runs and
            // the returned task ends cancelled.
            await Task.Run(async () =>
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(
                            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                    };
                    var token = _sls.GetCurrentToken();
                    // The Authorization header is added only when a token exists.
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    req.Headers.TryAddWithoutValidation("X-Client-OS", "windows");

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body can
                    // be read line by line while it streams.
                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // On a non-success status, the empty placeholder is removed and only the
                    // numeric status is shown, for example "HTTP 401".
                    if (!resp.IsSuccessStatusCode)
                    {
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            Messages.Remove(assistantMsg);
                            ErrorMessage = $"HTTP {(int)resp.StatusCode}";
                            IsLoading = false;
                        });
                        return;
                    }

                    using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var reader = new StreamReader(stream);

                    var full = "";

                    // Cancellation is checked between lines, not during a read.
                    while (!reader.EndOfStream && !ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync();
                        if (line == null) break;
                        // Only "data: " lines carry payloads; event names, comments and blank
                        // separators are skipped.
                        if (!line.StartsWith("data: ")) continue;
                        var dataStr = line[6..];
                        if (dataStr is "[DONE]" or "") continue;
                        try
                        {
                            // Each payload must be a JSON object with a "type" field. A malformed
                            // payload, or a non-integer token count, throws into the empty catch
                            // below, so only that line is lost.
                            using var doc = JsonDocument.Parse(dataStr);
                            var root = doc.RootElement;
                            if (!root.TryGetProperty("type", out var typeEl)) continue;

                            switch (typeEl.GetString())
                            {
                                case "chunk":
                                    if (root.TryGetProperty("content", out var chunkEl))
                                    {
                                        // full keeps the raw text including tool XML, and the
                                        // whole of it is stripped again on each chunk. A block is
                                        // therefore hidden from its opening tag until it closes,
                                        // and then removed.
                                        full += chunkEl.GetString();
                                        var display = StripToolXml(full);
                                        // Invoke blocks the reader until the UI thread has applied
                                        // the text, so displayed updates keep the order of the
                                        // chunks.
                                        Application.Current.Dispatcher.Invoke(() =>
                                            assistantMsg.Text = display);
                                    }
                                    break;

                                // Returning here skips the fallback after the loop. IsLoading is
                                // left alone after a cancel because Cancel has already cleared it.
                                case "done":
                                    Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        assistantMsg.IsStreaming = false;
                                        if (!ct.IsCancellationRequested) IsLoading = false;
                                        // IsStreaming is already false at this point, so Upsert
                                        // includes the finished reply.
                                        TravelSessionStore.Instance.Upsert(CurrentSessionId, Messages);
                                    });
                                    return;

                                case "error":
                                    var err = root.TryGetProperty("content", out var errEl) ? errEl.GetString() ?? "未知错误" : "未知错误";
                                    Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        // An empty placeholder is removed. A partial reply is
                                        // kept, and its streaming mark is cleared.
                                        if (string.IsNullOrEmpty(assistantMsg.Text))
                                            Messages.Remove(assistantMsg);
                                        else
                                            assistantMsg.IsStreaming = false;
                                        ErrorMessage = err;
                                        if (!ct.IsCancellationRequested) IsLoading = false;
                                    });
                                    return;

                                // Plain, cache-read and cache-creation input counts are all added
                                // to InputTokens. Example: input 100, cache_read 2000 and output
                                // 300 add 2100 to InputTokens and 300 to OutputTokens. The totals
                                // grow across messages until Reset or RestoreSession.
                                case "usage":
                                    if (root.TryGetProperty("input_tokens", out var inElT))
                                    {
                                        var inputValue = inElT.GetInt32();
                                        Application.Current.Dispatcher.Invoke(() =>
                                            InputTokens = InputTokens + inputValue);
                                    }
                                    if (root.TryGetProperty("cache_read_tokens", out var crt))
                                    {
                                        var cacheReadValue = crt.GetInt32();
                                        Application.Current.Dispatcher.Invoke(() =>
                                            InputTokens = InputTokens + cacheReadValue);
                                    }
                                    if (root.TryGetProperty("cache_creation_tokens", out var cct))
                                    {
                                        var cacheCreationValue = cct.GetInt32();
                                        Application.Current.Dispatcher.Invoke(() =>
                                            InputTokens = InputTokens + cacheCreationValue);
                                    }
                                    if (root.TryGetProperty("output_tokens", out var outElT))
                                    {
                                        var outputValue = outElT.GetInt32();
                                        Application.Current.Dispatcher.Invoke(() =>
                                            OutputTokens = OutputTokens + outputValue);
                                    }
                                    break;
                            }
                        }
                        catch { }
                    }

                    // The stream ended without a done or error event, so the message is closed
                    // without saving it.
                    if (!ct.IsCancellationRequested)
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            assistantMsg.IsStreaming = false;
                            IsLoading = false;
                        });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // The exception text goes into the message only if nothing was streamed; it is
                    // always shown in ErrorMessage.
                    if (!ct.IsCancellationRequested)
                        Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            assistantMsg.IsStreaming = false;
                            if (string.IsNullOrEmpty(assistantMsg.Text))
                                assistantMsg.Text = "❌ " + ex.Message;
                            ErrorMessage = ex.Message;
                            IsLoading = false;
                        });
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>客户端直接剥离残留工具 XML 块</summary>
        private static string StripToolCallBlocks(string text)
        {
            // Pairs are removed repeatedly until nothing changes, so nested tags go from the
            // inside out. Example: "<a><a>x</a></a>" becomes "<a></a>" and then "".
            string prev;
            do
            {
                prev = text;
                text = _xmlTagPairRx.Replace(text, "");
            } while (text != prev);

            // 截断未配对的开放标签
            var m = _openTagRx.Match(text);
            // The tag name runs from after "<" to the first space or ">". The text is cut at this
            // tag only when no closing tag of that name appears anywhere.
            if (m.Success)
            {
                var tag = m.Value.Substring(1, m.Value.IndexOfAny(new[] { ' ', '>' }) - 1);
                if (!text.Contains("</" + tag + ">", StringComparison.Ordinal))
                    text = text[..m.Index];
            }

            // Runs of three or more newlines left by removed blocks shrink to one blank line.
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            return text.Trim();
        }

        /// <summary>
        /// Sends the displayed text, so tool XML in assistant replies is not sent back. Empty
        /// messages, such as the streaming placeholder, are skipped.
        /// </summary>
        private List<Dictionary<string, string>> BuildApiMessages()
        {
            var list = new List<Dictionary<string, string>>();
            foreach (var m in Messages)
            {
                var text = m.Text.Trim();
                if (string.IsNullOrEmpty(text)) continue;
                var role = m.IsUser ? "user" : "assistant";
                list.Add(new Dictionary<string, string> { ["role"] = role, ["content"] = text });
            }
            return list;
        }

        /// <summary>
        /// A property rather than a field, so the date is worked out again on each request.
        /// </summary>
        private static string SystemPrompt => $"""
            你是一个专业的出差规划助手。今天是 {DateTime.Today:yyyy-MM-dd}，默认出发城市是北京。

            ## 原则
            - 能推断的信息不要追问，直接用合理假设开始查询
            - 「明后天」= 明天出发；「下周一」= 自动计算日期；「然后回」= 当天或次日返程
            - 只有完全无法推断时才追问，且一次问完所有缺失项，不要逐条确认
            - 出发城市未提及时默认北京，无需确认

            ## 工作流程

            收到出差需求后，提取或推断以下要素，然后立即开始查询：
            - 出发城市（默认北京）
            - 目的地
            - 去程日期
            - 返程日期（单程可跳过）

            同时调用工具查询：
            - search_flight + search_domestic_train（去程交通）
            - search_hotels（目的地酒店）
            - 有返程时再查返程交通

            ## 输出格式

            ### ✈️ 交通方案（去程）
            | 方式 | 班次 | 时间 | 历时 | 参考价格 |
            |------|------|------|------|---------|

            **推荐**：xxx，理由：xxx

            ### 🏨 酒店推荐
            （2-3 家，含价格和位置）

            每项附飞猪预订链接。高铁 4 小时内通常优于飞机。
            """;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this.
        /// </summary>
        private void OnPropChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// Matches a lowercase tag pair whose body contains no opening tag of the same name, so the
        /// innermost pair of a nested set matches first.
        /// </summary>
        private static readonly Regex _xmlTagPairRx = new(
            @"<([a-z][a-z0-9_]*)(?:\s[^>]*)?>(?:(?!<\1[\s>])[\s\S])*?</\1>",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches any lowercase opening tag, with or without attributes.
        /// </summary>
        private static readonly Regex _openTagRx = new(
            @"<[a-z][a-z0-9_]*(?:\s[^>]*)?>",
            RegexOptions.Compiled);
    }
}
