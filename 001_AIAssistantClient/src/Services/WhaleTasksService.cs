/*
 * Keeps a task board loaded from the API in bindable properties, pages in older finished tasks,
 * and sends task actions, schedule previews and skill lookups. Every property and collection
 * change is marshalled onto the WPF dispatcher through OnUi, while HTTP work runs off it. Realtime
 * pushes go out to WebChanged subscribers, may raise a deduplicated toast, drop matching
 * placeholder cards, and trigger a refresh after a short quiet period. LaunchRun shows a temporary
 * "running" card in OptimisticRunning right away. Each Refresh then compares those cards with the
 * finished tasks and removes the ones whose run has completed, and a 90-second timer removes any
 * that are left.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIAssistantClient.Services;

public partial class WhaleTasksService : ObservableObject
{
    private readonly ServerlessAPIClient _api;
    /// <summary>
    /// The client has no overall timeout, so each request is bounded by its own
    /// CancellationTokenSource (15 to 25 seconds).
    /// </summary>
    private readonly HttpClient _http = ApiHttp.Create(System.Threading.Timeout.InfiniteTimeSpan, true);

    [ObservableProperty] private WhaleBoard? _board;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorText;

    /// <summary>
    /// Finished tasks fetched by LoadMoreDone after those in Board; each successful Refresh clears
    /// it.
    /// </summary>
    public ObservableCollection<WhaleTask> DoneMore { get; } = new();
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private bool _doneHasMore;
    /// <summary>
    /// Offset of the next page of finished tasks. It is read and written on the UI thread, apart
    /// from the read that builds the URL in LoadMoreDone.
    /// </summary>
    private int _doneNextOffset;

    public const string LocalActionErrorMsg = "网络错误，请重试";

    /// <summary>
    /// Incremented on each push or launch, so bindings can react even when LastGrabSource keeps the
    /// same value.
    /// </summary>
    [ObservableProperty] private int _grabToken;
    [ObservableProperty] private string? _lastGrabSource;

    public event EventHandler<string?>? OpenBoardRequested;

    public event Action<WhaleTasksChangedMessage>? WebChanged;

    public ObservableCollection<WhaleTask> OptimisticRunning { get; } = new();

    /// <summary>
    /// Shanghai-time creation stamp of each placeholder card, keyed by its synthetic TaskId.
    /// ReconcileOptimistic uses it to match timer runs.
    /// </summary>
    private readonly Dictionary<string, DateTime> _optSpawn = new();

    /// <summary>
    /// Refresh increments this counter. A failing refresh or a page load that sees a newer value
    /// knows its result is stale.
    /// </summary>
    private int _loadEpoch;

    private int _optSeq;

    private CancellationTokenSource? _debounceCts;

    /// <summary>
    /// Keys of notices already shown. _noticedOrder records insertion order so the oldest key can
    /// be evicted. Both are guarded by locking _noticedKeys.
    /// </summary>
    private readonly HashSet<string> _noticedKeys = new();

    private readonly Queue<string> _noticedOrder = new();

    private const int NoticedCap = 500;

    public WhaleTasksService(ServerlessAPIClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Runs synchronously on the dispatcher. It does nothing when there is no current Application.
    /// </summary>
    private static void OnUi(Action a) => System.Windows.Application.Current?.Dispatcher.Invoke(a);

    public async Task Refresh()
    {
        OnUi(() =>
        {
            // The spinner shows only on the first load; later refreshes keep the old board
            // visible.
            IsLoading = Board == null;
            ErrorText = null;
        });
        // Marks this load as the newest, so LoadMoreDone and older refreshes can detect that they
        // were overtaken.
        var epoch = System.Threading.Interlocked.Increment(ref _loadEpoch);
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_api.ApiBaseUrl}/client/tasks");
            _api.ApplyAuthHeaders(req);
            var resp = await _http.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            var env = JsonSerializer.Deserialize<WhaleEnvelope>(body, WhaleJson.Options);
            if (env?.Code != 0 || env.Data == null)
            {
                OnUi(() => { ErrorText = env?.Msg ?? "加载失败"; IsLoading = false; });
                return;
            }
            var board = env.Data;
            OnUi(() =>
            {
                Board = board;
                DoneMore.Clear();
                var done = board.Columns.Done;
                // When the server gives no offset, paging starts after the cards already shown;
                // for example, 5 today plus 12 earlier gives offset 17.
                _doneNextOffset = done.NextOffset ?? (done.Today.Count + done.Earlier.Count);
                DoneHasMore = done.HasMore ?? false;
                ReconcileOptimistic(board);
                IsLoading = false;
                ErrorText = null;
            });
        }
        catch (Exception)
        {
            // A newer refresh is already running, so its outcome wins and this failure is dropped.
            if (epoch != _loadEpoch) return;
            // When a board is already shown, network errors clear the message and leave the stale
            // board on screen.
            OnUi(() => { ErrorText = Board == null ? "网络不太顺，待会再试" : null; IsLoading = false; });
        }
    }

    public async Task LoadMoreDone()
    {
        if (LoadingMore || !DoneHasMore) return;
        // Captures the epoch without incrementing it. A Refresh that starts during the request
        // resets DoneMore and the offset, so this page must then be discarded.
        var epoch = _loadEpoch;
        OnUi(() => LoadingMore = true);
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            var url = $"{_api.ApiBaseUrl}/client/tasks/done?offset={_doneNextOffset}&limit=20";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            _api.ApplyAuthHeaders(req);
            var resp = await _http.SendAsync(req, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            var env = JsonSerializer.Deserialize<WhaleDonePageEnvelope>(body, WhaleJson.Options);
            if (epoch != _loadEpoch) return;
            if (env?.Code == 0 && env.Data != null)
            {
                var page = env.Data;
                OnUi(() =>
                {
                    foreach (var t in page.Items) DoneMore.Add(t);
                    // The next offset is the page start plus the items received; for example,
                    // offset 17 with 20 items gives 37.
                    _doneNextOffset = (page.Offset ?? _doneNextOffset) + page.Items.Count;
                    DoneHasMore = page.HasMore ?? false;
                });
            }
        }
        catch
        {
            // 滚动加载失败静默，用户可再滚一次重试
        }
        finally
        {
            // Runs on every path, including the stale-epoch return, so paging is never left
            // locked.
            OnUi(() => LoadingMore = false);
        }
    }

    /// <summary>
    /// Posts a task action and succeeds only when the envelope code is 0 and Data.Ok is true. The
    /// server message is returned either way. Transport, timeout and parse failures all return
    /// LocalActionErrorMsg.
    /// </summary>
    public async Task<(bool Ok, string? Msg)> PerformAction(string taskId, string action, string? comment = null, IDictionary<string, object?>? extra = null)
    {
        try
        {
            var body = new Dictionary<string, object?> { ["taskId"] = taskId, ["action"] = action };
            if (!string.IsNullOrEmpty(comment)) body["comment"] = comment;
            // Keys in extra are written last, so they overwrite taskId, action or comment if the
            // names collide.
            if (extra != null) foreach (var kv in extra) body[kv.Key] = kv.Value;
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(25));
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_api.ApiBaseUrl}/client/tasks/action");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            _api.ApplyAuthHeaders(req);
            var resp = await _http.SendAsync(req, cts.Token);
            var respBody = await resp.Content.ReadAsStringAsync(cts.Token);
            var env = JsonSerializer.Deserialize<WhaleActionEnvelope>(respBody, WhaleJson.Options);
            return (env?.Code == 0 && (env.Data?.Ok ?? false), env?.Msg);
        }
        catch
        {
            return (false, LocalActionErrorMsg);
        }
    }

    public async Task<(bool Ok, List<string> Times, string Schedule, WhaleScheduleExecution? Execution)> PreviewSchedule(string triggerType, IDictionary<string, object?> triggerConfig, int count = 3, string? taskType = null, string? aiTaskPrompt = null)
    {
        try
        {
            var body = new Dictionary<string, object?> { ["triggerType"] = triggerType, ["triggerConfig"] = triggerConfig, ["count"] = count };
            if (!string.IsNullOrWhiteSpace(taskType)) body["taskType"] = taskType;
            if (!string.IsNullOrWhiteSpace(aiTaskPrompt)) body["aiTaskPrompt"] = aiTaskPrompt;

            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_api.ApiBaseUrl}/client/tasks/schedulePreview");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            _api.ApplyAuthHeaders(req);
            var resp = await _http.SendAsync(req, cts.Token);
            var respBody = await resp.Content.ReadAsStringAsync(cts.Token);
            var env = JsonSerializer.Deserialize<WhaleSchedulePreviewEnvelope>(respBody, WhaleJson.Options);
            var data = env?.Data;
            var ok = env?.Code == 0 && (data?.Ok ?? false);
            var exec = data?.Execution;
            // An execution with a blank label is treated as absent.
            if (string.IsNullOrWhiteSpace(exec?.Label)) exec = null;
            // The third element is the schedule text on success and the error message on failure.
            // Run times are passed through even when ok is false.
            return (ok,
                data?.NextRunsText ?? new List<string>(),
                ok ? (data?.Schedule ?? "") : (env?.Msg ?? "周期设置有误"),
                exec);
        }
        catch
        {
            return (false, new List<string>(), "网络错误", null);
        }
    }

    /// <summary>
    /// Any failure, including a timeout, yields an empty list, the same as a server that returns no
    /// groups.
    /// </summary>
    public async Task<List<WhaleBindableGroup>> FetchBindableSkills(string triggerType, IDictionary<string, object?> triggerConfig)
    {
        try
        {
            var body = new Dictionary<string, object?> { ["triggerType"] = triggerType, ["triggerConfig"] = triggerConfig };
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_api.ApiBaseUrl}/client/tasks/bindableSkills");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            _api.ApplyAuthHeaders(req);
            var resp = await _http.SendAsync(req, cts.Token);
            var respBody = await resp.Content.ReadAsStringAsync(cts.Token);
            var env = JsonSerializer.Deserialize<WhaleBindableSkillsEnvelope>(respBody, WhaleJson.Options);
            return env?.Data?.Groups ?? new List<WhaleBindableGroup>();
        }
        catch
        {
            return new List<WhaleBindableGroup>();
        }
    }

    public void HandleRealtimePush(string evt, string source, string? taskId = null,
                                   string? noticeTitle = null, string? noticeBody = null, string? title = null)
    {
        // Subscribers are notified on the caller's thread before any UI work or deduplication.
        WebChanged?.Invoke(new WhaleTasksChangedMessage(evt, source, taskId, title));

        // A toast needs both a title and a body, and ClaimNotice must accept the key. Clicking it
        // raises OpenBoardRequested on the dispatcher with the task id.
        if (!string.IsNullOrEmpty(noticeTitle)
            && !string.IsNullOrEmpty(noticeBody)
            && ClaimNotice(source, taskId, evt))
            ToastService.ShowTaskBoardNotice(noticeTitle, noticeBody, source, taskId,
                () => OnUi(() => OpenBoardRequested?.Invoke(this, taskId)));
        OnUi(() =>
        {
            GrabToken++;
            LastGrabSource = source;

            // The placeholder card for this exact task is cleared first. Only when there is no
            // task id, or no card matched, is one card of the same source dropped instead.
            if (string.IsNullOrEmpty(taskId) || !ClearOptimisticByOrigin(taskId))
                if (!string.IsNullOrEmpty(source)) ClearOptimisticBySource(source);
        });
        DebouncedRefresh();
    }

    internal bool ClaimNotice(string? source, string? taskId, string? evt)
    {
        // Pushes without a task id are never deduplicated.
        if (string.IsNullOrEmpty(taskId)) return true;
        var key = $"{source ?? "-"}|{taskId}|{evt ?? "-"}";
        lock (_noticedKeys)
        {
            if (!_noticedKeys.Add(key)) return false;
            _noticedOrder.Enqueue(key);
            // Holds at most 500 keys. The 501st evicts the oldest, and that notice can then be
            // shown again.
            if (_noticedOrder.Count > NoticedCap) _noticedKeys.Remove(_noticedOrder.Dequeue());
            return true;
        }
    }

    internal void ResetNoticeMemory()
    {
        lock (_noticedKeys)
        {
            _noticedKeys.Clear();
            _noticedOrder.Clear();
        }
    }

    /// <summary>
    /// Each call cancels the previous pending refresh, so a burst of pushes less than 600 ms apart
    /// ends in a single Refresh.
    /// </summary>
    private void DebouncedRefresh()
    {
        _debounceCts?.Cancel();
        var cts = new CancellationTokenSource();
        _debounceCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(600, cts.Token);
                // Also catches a cancellation that arrives just as the delay completes.
                if (!cts.IsCancellationRequested)
                    await Refresh();
            }
            catch (TaskCanceledException) { }
        });
    }

    public void LaunchRun(WhaleTask original)
    {
        OnUi(() => { GrabToken++; LastGrabSource = original.Source; });

        _ = Task.Run(async () =>
        {
            // The placeholder card appears only after this pause, while GrabToken changes at once.
            await Task.Delay(400);
            AppendOptimistic(original);   // 显示独立于真实数据的运行卡
        });
    }

    private void AppendOptimistic(WhaleTask original)
    {
        // The sequence number makes every launch unique, for example "optimistic:abc:3".
        // OriginalTaskId later recovers "abc" from it.
        var id = $"optimistic:{original.TaskId}:{System.Threading.Interlocked.Increment(ref _optSeq)}";
        var card = new WhaleTask
        {
            TaskId = id,
            Source = original.Source,
            Status = "running",
            Column = "running",
            Title = original.Title,
            ActionHint = "小鲸正在办…",
        };
        // The spawn time uses the same Shanghai clock that FinishedAfter applies to server
        // timestamps.
        OnUi(() => { _optSpawn[id] = ShanghaiNow(); OptimisticRunning.Add(card); });

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(90));   // 兜底：push 丢失时
            // Removes the card only if no push or reconcile has removed it already. The refresh
            // that follows runs in either case.
            OnUi(() => { if (OptimisticRunning.Remove(card)) _optSpawn.Remove(id); });
            await Refresh();
        });
    }

    private bool ClearOptimisticByOrigin(string origin)
    {
        // The trailing colon stops origin "abc" from matching cards launched for "abcd". Only the
        // first, earliest-added match is removed.
        var prefix = "optimistic:" + origin + ":";
        var hit = System.Linq.Enumerable.FirstOrDefault(OptimisticRunning, c => c.TaskId.StartsWith(prefix));
        if (hit == null) return false;
        OptimisticRunning.Remove(hit);
        _optSpawn.Remove(hit.TaskId);
        return true;
    }

    /// <summary>
    /// Removes at most one card, the earliest added with that source.
    /// </summary>
    private void ClearOptimisticBySource(string source)
    {
        var old = System.Linq.Enumerable.FirstOrDefault(OptimisticRunning, c => c.Source == source);
        if (old != null) { OptimisticRunning.Remove(old); _optSpawn.Remove(old.TaskId); }
    }

    public void ClearAllOptimistic() =>
        OnUi(() => { OptimisticRunning.Clear(); _optSpawn.Clear(); });

    /// <summary>
    /// Removes placeholders whose run now shows as finished. It iterates over a copy because items
    /// are removed during the loop.
    /// </summary>
    private void ReconcileOptimistic(WhaleBoard board)
    {
        if (OptimisticRunning.Count == 0) return;

        var doneList = board.Columns.Done.Today.Concat(board.Columns.Done.Earlier).ToList();
        // Creation cards are confirmed only by today's finished ids, not by the earlier list.
        var doneIds = new HashSet<string>(board.Columns.Done.Today.Select(t => t.TaskId));
        var timerDone = doneList.Where(t => t.Source == "timer").ToList();   // timer 主卡按标题对账用

        foreach (var opt in OptimisticRunning.ToList())
        {
            var orig = OriginalTaskId(opt.TaskId);
            bool confirmed;
            if (opt.Source == "creation")
            {
                confirmed = orig != null && doneIds.Contains(orig);
            }
            else
            {
                // A card without a stamp gets MinValue, so any finished timer task with the same
                // title confirms it.
                var spawn = _optSpawn.TryGetValue(opt.TaskId, out var at) ? at : DateTime.MinValue;
                confirmed = timerDone.Any(t => t.Title == opt.Title && FinishedAfter(t.FinishedAt, spawn));
            }
            if (confirmed)
            {
                OptimisticRunning.Remove(opt);
                _optSpawn.Remove(opt.TaskId);
            }
        }
    }

    private static bool FinishedAfter(string? finishedAt, DateTime spawn)
    {
        var f = AIAssistantClient.Helpers.WhaleTime.ToShanghai(finishedAt);
        // A missing or unparseable finish time never confirms a card.
        return f.HasValue && f.Value >= spawn;
    }

    private static DateTime ShanghaiNow()
    {
        try
        {
            return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,
                TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")).DateTime;
        }
        catch
        {
            // Used when the Windows zone id is unavailable, by applying a fixed +8 hour offset.
            return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).DateTime;
        }
    }

    private static string? OriginalTaskId(string optId)
    {
        if (!optId.StartsWith("optimistic:")) return null;
        var rest = optId.Substring("optimistic:".Length);
        var sep = rest.LastIndexOf(':');
        // Everything after the last colon is stripped, so "optimistic:a:b:7" gives "a:b". An id
        // with no further colon is returned whole.
        return sep > 0 ? rest[..sep] : rest;
    }
}
