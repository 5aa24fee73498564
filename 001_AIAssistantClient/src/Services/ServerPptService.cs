/*
 * Sends Markdown to the server's PPT task endpoint, follows each task's progress over a
 * server-sent-events stream, and hands the finished deck HTML to SwissPptService for preview.
 * Submit posts the job, and Watch starts RunSseAsync on a background task; each parsed frame goes
 * to the UI thread through OnUi, where HandleFrame routes it to Apply, NoteProgress or Settle.
 * Settle handles finished tasks: it stops the stream, records the id in _settled so repeated
 * terminal signals act once, opens the deck on success, and refreshes the list. If a stream ends
 * without a done frame, StreamEnded looks the task up and then clears it, settles it, or
 * reconnects. Bound properties change through Set, which raises PropertyChanged only when a value
 * actually differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
///     云端 PPT：AI 出的 LLM Markdown 直接提交服务端，回一个可在预览器渲染的整份 deck HTML。
///     客户端只负责提交、经 SSE 收进度、把铺好的 deck 交给 SwissPptService 渲染。
///     服务端：/api/ppt/tasks。
/// </summary>
public sealed class ServerPptService : INotifyPropertyChanged
{
    private readonly ConfigManager _config;
    private readonly SwissPptService _swiss;
    private readonly AppState _appState;
    private readonly HttpClient _http;
    /// <summary>
    /// The stream client has no timeout because an event stream stays open for the whole
    /// generation; the 60-second client serves the short request/response calls.
    /// </summary>
    private readonly HttpClient _sseHttp;

    /// <summary>进度条当前属于哪个任务；换任务时从 0 重新计。</summary>
    private string? _progressTaskId;

    /// <summary>
    /// One watcher per task id being streamed. Watch returns early for an id already present, so
    /// this dictionary also prevents two streams for one task.
    /// </summary>
    private readonly Dictionary<string, SseWatcher> _watchers = new();
    /// <summary>
    /// Task ids already handled as finished or cancelled locally. Settle and StreamEnded return
    /// early for these ids. Cancel adds an id before its server call and removes it again if the
    /// cancel fails. Only ReloadForTenantSwitch clears the set.
    /// </summary>
    private readonly HashSet<string> _settled = new();

    public ServerPptService(ConfigManager config, SwissPptService swiss, AppState appState)
    {
        _config = config;
        _swiss = swiss;
        _appState = appState;
        _http = ApiHttp.Create(TimeSpan.FromSeconds(60), true);
        _sseHttp = ApiHttp.Create(System.Threading.Timeout.InfiniteTimeSpan, true);
    }

    /// <summary>
    ///     任务列表 —— 这个账号全部历史都留在服务端，换设备重登能看到同一份。
    ///     第一次拿到之前面板没法区分"真的没有"和"还没拿到"。
    /// </summary>
    public IReadOnlyList<ServerPptTask> Tasks { get; private set; } = Array.Empty<ServerPptTask>();

    /// <summary>第一次 GET /api/ppt/tasks 已经返回过。列表为空才有意义。</summary>
    private bool _listLoaded;
    public bool ListLoaded
    {
        get => _listLoaded;
        private set => Set(ref _listLoaded, value);
    }

    /// <summary>任务列表有变化。</summary>
    public event Action? TasksChanged;

    private ServerPptTask? _running;
    /// <summary>
    /// Set by Apply when a state frame reports a running task and by ResumeInflight; cleared by
    /// Settle, Cancel, or StreamEnded after a 404.
    /// </summary>
    public ServerPptTask? Running
    {
        get => _running;
        private set => Set(ref _running, value);
    }

    /// <summary>正在提交，或有任务在生成。</summary>
    public bool IsRunning => Submitting || (Running?.IsRunning ?? false);

    private string _runningMessage = "";
    /// <summary>表头那行正在做什么。</summary>
    public string RunningMessage
    {
        get => _runningMessage;
        private set => Set(ref _runningMessage, value);
    }

    private int? _queuePosition;
    /// <summary>null = 正在生成。</summary>
    public int? QueuePosition
    {
        get => _queuePosition;
        private set => Set(ref _queuePosition, value);
    }

    private string _lastError = "";
    public string LastError
    {
        get => _lastError;
        set => Set(ref _lastError, value);
    }

    private int _progressPct;
    /// <summary>0-100：面板上的进度条。同一任务内单调递增。</summary>
    public int ProgressPct
    {
        get => _progressPct;
        private set => Set(ref _progressPct, value);
    }

    private bool _submitting;
    /// <summary>POST 在飞、还没拿到任务 id。</summary>
    public bool Submitting
    {
        get => _submitting;
        private set => Set(ref _submitting, value);
    }

    /// <summary>
    /// Reads the feature flag on every access, so a flag change takes effect the next time
    /// ResumeInflight runs.
    /// </summary>
    public bool IsEnabled => _appState.FeatureConfig.IsEnabled("office_ppt_server_gen");

    /// <summary>
    /// Rebuilt from configuration on each access, so a changed ApiBaseUrl applies to the next
    /// request.
    /// </summary>
    private string BaseUrl => _config.ApiBaseUrl + "/api/ppt/tasks";

    /// <summary>带上客户端标头。</summary>
    private HttpRequestMessage Request(string path, HttpMethod method)
    {
        // The path is appended verbatim: "/abc/cancel" becomes ".../api/ppt/tasks/abc/cancel", and
        // "?limit=50" adds a query string to the collection URL. Each call builds a new message
        // because one message can be sent only once.
        var r = new HttpRequestMessage(method, BaseUrl + path);
        r.Headers.TryAddWithoutValidation("X-Client-OS", "windows");
        return r;
    }

    /// <summary>
    /// async void, so every failure must be caught here and reported through FinishWithError. It
    /// first cancels any task in Tasks that is still running for the same session, then resets
    /// progress so the next frames start from 0.
    /// </summary>
    public async void Submit(string markdown, string title, Guid sessionId, string style, string variant,
        string theme = "ikb", int? targetPages = null)
    {
        CancelRunningForSession(sessionId);
        LastError = "";
        RunningMessage = "正在提交…";
        Submitting = true;
        ProgressPct = 0;
        _progressTaskId = null;

        var body = new Dictionary<string, object>
        {
            ["source_text"] = markdown,
            ["title"] = title,
            ["style"] = style,
            ["variant"] = variant,
            ["theme"] = theme,
            ["target_pages"] = targetPages.GetValueOrDefault(),
            ["session_id"] = sessionId.ToString()
        };

        try
        {
            using var req = Request("", HttpMethod.Post);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();

            JsonDocument doc;
            // A body that is not JSON is reported together with the HTTP status instead of
            // propagating the parse error.
            try
            {
                doc = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                FinishWithError($"服务端 {(int)resp.StatusCode}（返回的不是 JSON）");
                return;
            }

            using (doc)
            {
                var root = doc.RootElement;
                // Success needs a 2xx status, a literal "ok": true, and a non-empty string
                // task_id. For example, a 500 response with no "message" is reported as "服务端 500".
                var ok = resp.IsSuccessStatusCode
                         && root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                var taskId = root.TryGetProperty("task_id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString() ?? ""
                    : "";

                if (!ok || string.IsNullOrEmpty(taskId))
                {
                    var message = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                        ? msgEl.GetString() ?? ""
                        : "";
                    FinishWithError(string.IsNullOrEmpty(message) ? $"服务端 {(int)resp.StatusCode}" : message);
                    return;
                }

                Logger.Info($"[ServerPPT] 任务已提交 {taskId} style={style} chars={markdown.Length}");
                RunningMessage = "已排队，等待开始…";
                // Submitting stays true here. It is cleared when the first running state frame
                // reaches Apply, or when Settle runs.
                QueuePosition = null;
                Watch(taskId, sessionId);
            }
        }
        catch (Exception ex)
        {
            FinishWithError("网络错误：" + ex.Message);
        }
    }

    public event Action<string>? SubmitFailed;

    /// <summary>
    /// Clears Submitting and raises SubmitFailed. The header text is blanked only if no other task
    /// is Running, so that task's status line stays visible.
    /// </summary>
    private void FinishWithError(string msg)
    {
        Logger.Warn("[ServerPPT] 提交失败：" + msg);
        LastError = msg;
        Submitting = false;
        SubmitFailed?.Invoke(msg);
        if (Running == null)
            RunningMessage = "";
    }

    private void CancelRunningForSession(Guid sessionId)
    {
        // Both sides go through MergedPptRow.NormalizeKey before comparing, so the Guid string and
        // the stored SessionId match despite format differences that the key normalises.
        var key = MergedPptRow.NormalizeKey(sessionId.ToString());
        foreach (var task in Tasks.Where(t => t.IsRunning && MergedPptRow.NormalizeKey(t.SessionId) == key).ToList())
            Cancel(task.TaskId, sessionId);
    }

    /// <summary>
    /// Optimistic: local state is cleared and the id is marked settled before the server answers,
    /// so late frames or a stream end do not settle it. If the cancel is rejected or throws, the
    /// mark is removed and watching resumes, so the task can still finish normally.
    /// </summary>
    public async void Cancel(string taskId, Guid? sessionId = null)
    {
        StopWatching(taskId);
        _settled.Add(taskId);
        if (Running?.TaskId == taskId)
        {
            Running = null;
            RunningMessage = "";
            Submitting = false;
            QueuePosition = null;
        }

        try
        {
            using var req = Request("/" + taskId + "/cancel", HttpMethod.Post);
            using var resp = await _http.SendAsync(req);
            var ok = resp.IsSuccessStatusCode;
            Logger.Info("[ServerPPT] 取消 " + taskId + " " + (ok ? "ok" : $"失败 {(int)resp.StatusCode}"));
            if (ok)
            {
                // On success the list is refreshed so the row shows the server's new status.
                await RefreshListAsync();
                return;
            }

            _settled.Remove(taskId);
            Watch(taskId, sessionId);
            LastError = "停止失败，任务仍在生成";
        }
        catch (Exception ex)
        {
            _settled.Remove(taskId);
            Watch(taskId, sessionId);
            LastError = "停止失败，任务仍在生成：" + ex.Message;
        }
    }

    /// <summary>
    /// Does nothing if the task is already watched. The watcher is registered before the background
    /// task starts, so a second call made right away still sees it.
    /// </summary>
    public void Watch(string taskId, Guid? sessionId)
    {
        if (_watchers.ContainsKey(taskId))
            return;

        var watcher = new SseWatcher();
        _watchers[taskId] = watcher;
        Logger.Info("[ServerPPT] 订阅进度 " + taskId);
        Task.Run(() => RunSseAsync(taskId, sessionId, watcher));
    }

    /// <summary>
    /// Detach comes before Cancel. Frames already queued on the UI thread check Detached and are
    /// dropped. RunSseAsync also returns without calling StreamEnded, because a stop requested here
    /// is not a dropped stream.
    /// </summary>
    public void StopWatching(string taskId)
    {
        if (!_watchers.TryGetValue(taskId, out var watcher))
            return;

        _watchers.Remove(taskId);
        watcher.Detach();
        watcher.Cancel();
    }

    private async Task RunSseAsync(string taskId, Guid? sessionId, SseWatcher watcher)
    {
        var reason = "stream closed";
        try
        {
            using var req = Request("/" + taskId + "/events", HttpMethod.Get);
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be read line
            // by line while the server keeps it open.
            using var resp = await _sseHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, watcher.Token);
            if (!resp.IsSuccessStatusCode)
            {
                reason = $"HTTP {(int)resp.StatusCode}";
            }
            else
            {
                using var stream = await resp.Content.ReadAsStreamAsync();
                // ReadLineAsync takes no token here, so cancelling disposes the stream to unblock
                // a pending read. That may surface as some other exception, which lands in the
                // generic catch; the Detached check below still stops it.
                using var wake = watcher.Token.Register(() =>
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[ServerPPT] 拆 SSE 流失败 " + taskId + "：" + ex.Message);
                    }
                });
                using var reader = new StreamReader(stream, Encoding.UTF8);

                while (!watcher.Token.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync();
                    if (line == null)
                        break;
                    // Only "data: " lines carry frames. Event names, ids, comments and blank
                    // separator lines are skipped. A data line that fails to parse is dropped
                    // rather than ending the stream.
                    if (!line.StartsWith("data: ", StringComparison.Ordinal))
                        continue;

                    JsonDocument doc;
                    try
                    {
                        // Index 6 is the length of the "data: " prefix.
                        doc = JsonDocument.Parse(line.Substring(6));
                    }
                    catch (JsonException)
                    {
                        continue;
                    }

                    using (doc)
                    {
                        // Cloned because the JsonDocument is disposed before the queued UI
                        // callback runs.
                        var frame = doc.RootElement.Clone();
                        OnUi(() =>
                        {
                            if (!watcher.Detached)
                                HandleFrame(frame, taskId, sessionId);
                        });
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        // A detached watcher was stopped on purpose by StopWatching, so the end of its stream
        // needs no recovery.
        if (watcher.Detached)
            return;

        // Reached when the server closes the stream, answers non-2xx, or the connection fails;
        // reason holds which one for the log.
        OnUi(() => StreamEnded(taskId, sessionId, reason));
    }

    /// <summary>
    /// Runs on the UI thread. Unknown frame types are ignored. A missing pct counts as 0, which the
    /// running maximum in NoteProgress then ignores. A queue position of 0 shows "即将开始…", and a
    /// null position clears the queue display. A done frame without a status passes "" to Settle,
    /// which only logs it.
    /// </summary>
    private void HandleFrame(JsonElement frame, string taskId, Guid? sessionId)
    {
        var type = frame.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
            ? typeEl.GetString() ?? ""
            : "";

        switch (type)
        {
            case "state":
            {
                if (!frame.TryGetProperty("task", out var taskEl))
                    return;
                var task = ServerPptTask.FromJson(taskEl);
                if (task == null)
                    return;
                Apply(task, sessionId);
                break;
            }
            case "progress":
            {
                var msg = frame.TryGetProperty("msg", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                    ? msgEl.GetString() ?? ""
                    : "";
                var pct = frame.TryGetProperty("pct", out var pctEl) && pctEl.ValueKind == JsonValueKind.Number
                          && pctEl.TryGetInt32(out var p)
                    ? p
                    : 0;
                RunningMessage = msg;
                NoteProgress(taskId, pct);
                break;
            }
            case "queue":
            {
                if (!frame.TryGetProperty("position", out var posEl))
                    return;
                if (posEl.ValueKind == JsonValueKind.Number && posEl.TryGetInt32(out var position))
                {
                    QueuePosition = position;
                    RunningMessage = position > 0 ? $"排队中，前面还有 {position} 个" : "即将开始…";
                }
                else if (posEl.ValueKind == JsonValueKind.Null)
                {
                    QueuePosition = null;
                }
                break;
            }
            case "done":
            {
                var status = frame.TryGetProperty("status", out var statusEl) && statusEl.ValueKind == JsonValueKind.String
                    ? statusEl.GetString() ?? ""
                    : "";
                Settle(taskId, status, sessionId);
                break;
            }
        }
    }

    /// <summary>
    /// A running task becomes the header task and ends the submitting phase. A terminal task goes
    /// to Settle, which deduplicates against a done frame for the same task.
    /// </summary>
    private void Apply(ServerPptTask t, Guid? sessionId)
    {
        Upsert(t);
        if (t.IsRunning)
        {
            Running = t;
            Submitting = false;
            NoteProgress(t.TaskId, t.Progress);
        }

        if (t.IsTerminal)
            Settle(t.TaskId, t.Status, sessionId);
    }

    /// <summary>
    /// Keeps the bar from moving backwards within a task and restarts it for a new one. For
    /// example, 40 followed by 35 stays at 40, and a frame from another task with 10 resets to 0
    /// and then shows 10.
    /// </summary>
    private void NoteProgress(string taskId, int pct)
    {
        if (_progressTaskId != taskId)
        {
            _progressTaskId = taskId;
            ProgressPct = 0;
        }

        ProgressPct = Math.Max(ProgressPct, pct);
    }

    /// <summary>
    /// The stream is stopped even when the id is already settled, and the rest runs once per id.
    /// The header fields are cleared whether or not this task was the Running one.
    /// </summary>
    private async void Settle(string taskId, string status, Guid? sessionId)
    {
        StopWatching(taskId);
        if (_settled.Contains(taskId))
            return;

        _settled.Add(taskId);
        if (Running?.TaskId == taskId)
            Running = null;
        Submitting = false;
        RunningMessage = "";
        QueuePosition = null;

        switch (status)
        {
            case "succeeded":
                // Pushes the bar to 100. force is false, so the deck opens only if the user still
                // views this task's session.
                NoteProgress(taskId, 100);
                OpenDeck(taskId, sessionId, false);
                break;
            case "failed":
                // The error text comes from the current Tasks entry, which may be from the last
                // state frame or list refresh. Without one, a generic retry message is used.
                var error = Tasks.FirstOrDefault(t => t.TaskId == taskId)?.Error ?? "";
                LastError = string.IsNullOrEmpty(error) ? "生成失败，请重试" : error;
                Logger.Warn("[ServerPPT] 任务失败 " + taskId + "：" + LastError);
                break;
            default:
                Logger.Info("[ServerPPT] 任务终态 " + taskId + " status=" + status);
                break;
        }

        await RefreshListAsync();
    }

    /// <summary>
    /// Called when a live stream ends without a done frame. The task is looked up once: if it is
    /// gone (404), the header is cleared; if it is terminal, it is settled; if it is still running or
    /// the lookup failed, the stream is reopened after 2 s. This keeps retrying until the server
    /// reports the task as gone or terminal.
    /// </summary>
    private async void StreamEnded(string taskId, Guid? sessionId, string reason)
    {
        // Removed first so that the later Watch can register a new stream for the same id.
        _watchers.Remove(taskId);
        if (_settled.Contains(taskId))
            return;

        var (task, gone) = await FetchTaskStateAsync(taskId);
        // gone is true only on a 404. Any other failed lookup falls through to the reconnect.
        if (task == null && gone)
        {
            Running = null;
            RunningMessage = "";
            return;
        }

        if (task != null && task.IsTerminal)
        {
            Upsert(task);
            Settle(taskId, task.Status, sessionId);
            return;
        }

        Logger.Info("[ServerPPT] 进度流中断（" + reason + "），任务仍在跑，2 秒后重连 " + taskId);
        await Task.Delay(TimeSpan.FromSeconds(2));
        Watch(taskId, sessionId);
    }

    public async void OpenDeck(string taskId, Guid? sessionId, bool force = true)
    {
        // Without force, the deck is skipped when the task's session is not the one
        // SwissPptService currently shows. A null sessionId skips the check.
        if (!force && sessionId is Guid sid && _swiss.CurrentSessionId != sid)
        {
            Logger.Info("[ServerPPT] 任务 " + taskId + " 完成时用户已切走，不抢预览");
            return;
        }

        try
        {
            using var req = Request("/" + taskId + "/deck?manifest=1", HttpMethod.Get);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[ServerPPT] 取 deck 失败 {taskId}：服务端 {(int)resp.StatusCode}");
                LastError = $"取回幻灯片失败：服务端 {(int)resp.StatusCode}";
                return;
            }

            var html = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(html))
            {
                LastError = "取回幻灯片失败：内容为空";
                return;
            }

            // The deck is loaded into the given session; if none is given, into the task's stored
            // session; failing that, into a new Guid.
            var target = sessionId
                         ?? ParseGuid(Tasks.FirstOrDefault(t => t.TaskId == taskId)?.SessionId)
                         ?? Guid.NewGuid();
            _swiss.LoadDeck(html, target);
            Logger.Info($"[ServerPPT] deck 已载入 {taskId} bytes={html.Length}");
        }
        catch (Exception ex)
        {
            Logger.Warn("[ServerPPT] 取 deck 失败 " + taskId + "：" + ex.Message);
            LastError = "取回幻灯片失败：" + ex.Message;
        }
    }

    private static Guid? ParseGuid(string? s)
    {
        // Returns null for null or malformed input rather than throwing.
        return Guid.TryParse(s ?? "", out var g) ? g : null;
    }

    /// <summary>
    /// Fetches up to 50 tasks. Anything other than 2xx with ok true and a tasks array leaves the
    /// list unchanged. Entries that FromJson rejects are dropped. A non-JSON body throws inside the
    /// try and is only logged.
    /// </summary>
    public async Task RefreshListAsync()
    {
        try
        {
            using var req = Request("?limit=50", HttpMethod.Get);
            using var resp = await _http.SendAsync(req);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (!resp.IsSuccessStatusCode
                || !root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("tasks", out var tasksEl) || tasksEl.ValueKind != JsonValueKind.Array)
            {
                Logger.Warn($"[ServerPPT] 拉取历史失败 code={(int)resp.StatusCode}");
                return;
            }

            var parsed = tasksEl.EnumerateArray()
                .Select(ServerPptTask.FromJson)
                .Where(t => t != null)
                .Select(t => t!)
                .ToList();
            // Tasks is replaced as a whole, so locally upserted rows that the server does not
            // return disappear. When called off the UI thread, the assignment is queued, so Tasks
            // may still hold the old list when the returned task completes.
            OnUi(() =>
            {
                Tasks = parsed;
                ListLoaded = true;
                TasksChanged?.Invoke();
            });
        }
        catch (Exception ex)
        {
            Logger.Warn("[ServerPPT] 拉取历史失败：" + ex.Message);
        }
    }

    /// <summary>Looks up a task and reports whether the server answered that it does not exist.</summary>
    private async Task<(ServerPptTask? task, bool gone)> FetchTaskStateAsync(string taskId)
    {
        try
        {
            using var req = Request("/" + taskId, HttpMethod.Get);
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (null, true);
            if (!resp.IsSuccessStatusCode)
                return (null, false);

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return (doc.RootElement.TryGetProperty("task", out var taskEl) ? ServerPptTask.FromJson(taskEl) : null, false);
        }
        catch (Exception ex)
        {
            Logger.Warn("[ServerPPT] 查任务失败 " + taskId + "：" + ex.Message);
            return (null, false);
        }
    }

    public async Task<bool> DeleteAsync(string taskId)
    {
        // The stream is stopped before the server call. The row is removed locally only after the
        // server confirms the delete, so a failure leaves the list as it was.
        StopWatching(taskId);
        try
        {
            using var req = Request("/" + taskId, HttpMethod.Delete);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return false;

            OnUi(() =>
            {
                Tasks = Tasks.Where(t => t.TaskId != taskId).ToList();
                TasksChanged?.Invoke();
            });
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[ServerPPT] 删除失败 " + taskId + "：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the success flag and a message that is empty on success. The server's "message" is
    /// preferred, falling back to the status code. The list is refreshed after a successful import
    /// so the uploaded deck shows up.
    /// </summary>
    public async Task<(bool, string)> UploadLocalDeckAsync(string html, string title, Guid sessionId, string sourceText)
    {
        var body = new Dictionary<string, object>
        {
            ["html"] = html,
            ["title"] = title,
            ["session_id"] = sessionId.ToString(),
            ["source_text"] = sourceText
        };

        try
        {
            using var req = Request("/import", HttpMethod.Post);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                return (false, $"服务端 {(int)resp.StatusCode}（返回的不是 JSON）");
            }

            using (doc)
            {
                var root = doc.RootElement;
                var ok = resp.IsSuccessStatusCode
                         && root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                var why = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                    ? msgEl.GetString() ?? ""
                    : "";
                if (string.IsNullOrEmpty(why))
                    why = $"服务端 {(int)resp.StatusCode}";

                Logger.Info($"[ServerPPT] 上传到云端 {(ok ? "ok" : "失败：" + why)} bytes={html.Length}");
                if (ok)
                    await RefreshListAsync();
                return (ok, ok ? "" : why);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[ServerPPT] 上传到云端失败：" + ex.Message);
            return (false, "网络错误：" + ex.Message);
        }
    }

    /// <summary>
    /// Reattaches streams to tasks the server still lists as running, for example after restart.
    /// The first such task becomes Running only if nothing else is. Watch skips tasks that already
    /// have a stream.
    /// </summary>
    public async void ResumeInflight()
    {
        if (!IsEnabled)
            return;

        await RefreshListAsync();
        foreach (var task in Tasks.Where(t => t.IsRunning))
        {
            Watch(task.TaskId, ParseGuid(task.SessionId));
            if (Running == null)
                Running = task;
        }
    }

    public void ReloadForTenantSwitch()
    {
        // Keys are snapshotted because StopWatching removes entries from the dictionary.
        foreach (var taskId in _watchers.Keys.ToList())
            StopWatching(taskId);

        _settled.Clear();
        Tasks = Array.Empty<ServerPptTask>();
        ListLoaded = false;
        Running = null;
        RunningMessage = "";
        LastError = "";
        Submitting = false;
        ProgressPct = 0;
        _progressTaskId = null;
        // Raised after the reset so panels show the empty, not-yet-loaded state before
        // ResumeInflight reloads for the new account.
        TasksChanged?.Invoke();
        ResumeInflight();
    }

    /// <summary>
    /// Copy-on-write: a new list replaces Tasks, so a holder of the previous list never sees it
    /// change. An existing row is replaced in place, and a new task is inserted at the top.
    /// </summary>
    private void Upsert(ServerPptTask t)
    {
        var list = Tasks.ToList();
        var index = list.FindIndex(x => x.TaskId == t.TaskId);
        if (index >= 0)
            list[index] = t;
        else
            list.Insert(0, t);
        Tasks = list;
        TasksChanged?.Invoke();
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application dispatcher or when already on its
    /// thread. Otherwise the action is queued with InvokeAsync, and the caller does not wait for
    /// it.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.InvokeAsync(action);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Skips the notification when the value is unchanged. CallerMemberName supplies the property
    /// name, so each setter only passes its field.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Pairs the stream's cancellation source with a Detached flag. Queued UI callbacks and the end
    /// of RunSseAsync read the flag to tell a deliberate stop from a dropped stream.
    /// </summary>
    private sealed class SseWatcher
    {
        private readonly CancellationTokenSource _cts = new();

        public CancellationToken Token => _cts.Token;

        public bool Detached { get; private set; }

        public void Detach()
        {
            Detached = true;
        }

        public void Cancel()
        {
            _cts.Cancel();
        }
    }
}
