/*
 * Keeps one local folder in step with a server-side binding. A FileSystemWatcher feeds changed
 * relative paths into a debouncer, and one one-shot timer is armed for the earliest due time. Each
 * firing runs one serialized round: probe the root, build a full or incremental manifest, post it
 * to the plan API, record in State what needs no upload, save, then upload what the server asked
 * for. _gate guards the watcher and timer schedule, and _round serializes rounds. _fullPending is
 * set from many paths and consumed once at the start of the next round; after Stop, nothing
 * schedules or runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;
using Timer = System.Threading.Timer;

namespace AIAssistantClient.Services;

/// <summary>
/// One instance per binding Id and root folder, created and owned by a PersonaFolderSyncer that
/// supplies MaxBytes, receives events through Emit and drops the binding through Forget.
/// </summary>
internal sealed class PersonaBindingSync
{
    private readonly PersonaFolderSyncer _owner;
    private readonly PersonaFolderSyncer.Options _o;
    private readonly IPersonaLocalApi _api;
    /// <summary>
    /// Prefixed wrapper around the owner's logger; the bool is passed true for error-level
    /// messages.
    /// </summary>
    private readonly Action<string, bool> _log;
    private readonly PersonaGitIgnore _gitignore;
    private readonly PersonaLocalScanner _scanner;
    private readonly PersonaChangeDebouncer _debouncer;
    /// <summary>
    /// Created disarmed and never periodic; only ScheduleAt arms it, for a single shot each time.
    /// </summary>
    private readonly Timer _timer;

    public long Id { get; }
    public string Root { get; }
    public PersonaLocalState State { get; }

    /// <summary>
    /// Only one round runs at a time; a round triggered while another is in progress waits here
    /// rather than overlapping.
    /// </summary>
    private readonly SemaphoreSlim _round = new(1, 1);
    /// <summary>
    /// Cancelled by Stop, which aborts rounds queued on _round as well as in-flight API calls and
    /// delays.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _fsw, _scheduledAt and changes to _timer, which are touched from watcher callbacks,
    /// timer callbacks and rounds.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Due time the timer is currently armed for; null when nothing is armed or the shot has
    /// already fired.
    /// </summary>
    private DateTime? _scheduledAt;
    private FileSystemWatcher? _fsw;
    /// <summary>
    /// 0 or 1, only read and written through Interlocked; 1 means the next round must do a full
    /// rescan.
    /// </summary>
    private int _fullPending;
    /// <summary>
    /// Volatile because it is checked outside the lock by event handlers and rounds running on
    /// other threads.
    /// </summary>
    private volatile bool _stopped;

    public PersonaBindingSync(PersonaFolderSyncer owner, PersonaFolderSyncer.Options o,
                              IPersonaLocalApi api, long id, string root,
                              PersonaLocalState state, Action<string, bool> log)
    {
        _owner = owner;
        _o = o;
        _api = api;
        Id = id;
        Root = root;
        State = state;
        _log = (m, w) => log($"[PersonaLocal#{id}] {m}", w);

        _gitignore = new PersonaGitIgnore(PersonaLocalScanner.GitIgnoreLoader(root));
        // MaxBytes is passed as a delegate so each scan reads the owner's current limit rather
        // than a value fixed at construction.
        _scanner = new PersonaLocalScanner(root, state, _gitignore,
            () => owner.MaxBytes, o.Stable, o.Now, _log);
        _debouncer = new PersonaChangeDebouncer(o.Debounce, 20);
        _timer = new Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>测试用：监听挂在不在。</summary>
    public bool WatcherAlive
    {
        get { lock (_gate) return _fsw is not null; }
    }

    // ─── 生命周期 ─────────────────────────────────────────────

    /// <summary>停掉监听和定时，丢掉等着的那轮排程（绑定被解除了）。</summary>
    public void Stop()
    {
        // Set first, so that watcher events and timer shots racing with Stop bail out before
        // scheduling anything new.
        _stopped = true;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        lock (_gate)
        {
            _scheduledAt = null;
            // Disarming without disposing keeps later ScheduleAt calls harmless; they also return
            // early because of _stopped.
            try { _timer.Change(Timeout.Infinite, Timeout.Infinite); } catch (ObjectDisposedException) { }
            TeardownWatcherLocked();
        }
        _log($"已停止监听 root={Root}", false);
    }

    // ─── 文件夹监听（只发轮次信号，不读不上传）────────────

    private void EnsureWatcher()
    {
        lock (_gate)
        {
            // Called at the start of every round that gets past the probe, so a watcher torn down
            // after an error or a missing root is re-attached here.
            if (_fsw is not null || _stopped) return;
            FileSystemWatcher w;
            try
            {
                w = new FileSystemWatcher(Root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = _o.InternalBufferSize,
                };
                // One handler for changes, creations and deletions; it only marks the path dirty
                // and never reads the file.
                FileSystemEventHandler h = (_, e) => OnFsEvent(e.FullPath);
                w.Changed += h;
                w.Created += h;
                w.Deleted += h;
                w.Renamed += (_, e) =>
                {
                    // 新名自不用说，旧名不去掉清单就多一份。
                    OnFsEvent(e.OldFullPath);
                    OnFsEvent(e.FullPath);
                };
                // Buffer overflow and other watcher failures arrive here and are turned into a
                // full rescan.
                w.Error += (sender, e) => OnFsError(sender as FileSystemWatcher, e.GetException());
                w.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                _log($"🛑 文件夹监听挂不上 root={Root} err={ex.Message} —— 只能靠定时全量重扫", true);
                return;
            }
            // Stored only after EnableRaisingEvents succeeded; on failure _fsw stays null and the
            // next round tries again.
            _fsw = w;
            _log($"文件夹监听已挂上 root={Root} buffer={_o.InternalBufferSize}", false);
        }
    }

    /// <summary>拆监听（gate 内调）。</summary>
    private void TeardownWatcherLocked()
    {
        // Safe to call repeatedly; setting _fsw to null lets EnsureWatcher build a fresh watcher
        // later.
        if (_fsw is null) return;
        try { _fsw.EnableRaisingEvents = false; _fsw.Dispose(); }
        catch (Exception ex) { _log($"文件夹监听停止时报错 err={ex.Message}", true); }
        _fsw = null;
    }

    private void OnFsEvent(string? fullPath)
    {
        if (_stopped) return;
        // Paths that RelativeFromRoot cannot place under Root yield null and are dropped.
        var rel = PersonaLocalFilter.RelativeFromRoot(Root, fullPath);
        if (rel is null) return;

        // .gitignore 是新规则来源 —— 解析缓存失效，并排一轮全量重扫
        // （旧缓存管着的清单可能立刻不对了）。
        var segs = rel.Split('/');
        // Compares only the last segment, case-insensitively, so "notes/.GitIgnore" at any depth
        // also triggers a rescan.
        if (string.Equals(segs[^1], ".gitignore", StringComparison.OrdinalIgnoreCase))
        {
            _gitignore.Invalidate();
            RequestFull("gitignore", _o.Debounce);
            return;
        }

        // 忽略目录里的事件堵在这里，省一次防抖表。
        if (segs.Take(segs.Length - 1).Any(PersonaLocalFilter.IsPrunedDirName)) return;

        // 目录本身也记脏：目录重命名/挪走也要重算。
        _debouncer.Touch(rel, _o.Now());
        // Arms the timer for the debouncer's earliest due entry, which may be earlier than this
        // path's own due time.
        ScheduleNext();
    }

    private void OnFsError(FileSystemWatcher? source, Exception? ex)
    {
        _log($"🛑 文件夹监听出错（多半是缓冲溢出，一批事件已丢）err={ex?.Message} —— 全量重扫补上", true);
        _gitignore.Invalidate();
        // Teardown runs on the thread pool instead of inside the error callback. The
        // ReferenceEquals check keeps it from disposing a newer watcher that EnsureWatcher
        // attached in the meantime.
        _ = Task.Run(() =>
        {
            lock (_gate)
            {
                if (source is null || ReferenceEquals(_fsw, source)) TeardownWatcherLocked();
            }
        });
        RequestFull("overflow", _o.OverflowRescanDelay);
    }

    // ─── 定时：一件事一个 Timer，只朝最早那个 due ──────────

    public void RequestFull(string reason, TimeSpan delay)
    {
        if (_stopped) return;
        // Raised before scheduling, so the round started by this timer sees it and scans
        // everything.
        Interlocked.Exchange(ref _fullPending, 1);
        _log($"排一次全量对账 reason={reason} delay={delay.TotalSeconds:0.#}s", false);
        ScheduleAt(_o.Now() + delay);
    }

    private void ScheduleNext()
    {
        if (_debouncer.NextDue() is { } due) ScheduleAt(due);
    }

    private void ScheduleAt(DateTime at)
    {
        lock (_gate)
        {
            if (_stopped) return;
            var n = _o.Now();
            // Keeps an earlier shot that is still ahead. Example: armed for 10:00:05, now
            // 10:00:02, request for 10:00:07, so nothing changes. A stored time at or before now
            // counts as stale and is replaced.
            if (_scheduledAt is { } cur && cur > n && cur <= at) return;   // 已经排在更早的时刻了
            _scheduledAt = at;
            // Times already in the past become 0, so the timer fires immediately.
            var due = Math.Max(0, (long)(at - n).TotalMilliseconds);
            try { _timer.Change(due, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    private void OnTimer()
    {
        // Cleared before the round starts, so events arriving during the round can arm the timer
        // again.
        lock (_gate) _scheduledAt = null;
        // Fire-and-forget; RunRoundAsync catches its own failures and reports them through _log
        // and Emit.
        _ = RunRoundAsync("timer");
    }

    // ─── 一轮（串行）─────────────────────────────────────────

    /// <summary>
    /// 跑一轮：排队进锁；探测根目录 → 拿本轮清单（增量/全量）→ 提交对账 →
    /// 传需要的 → 没收的记下 → 存本地状态 → 推进度。
    /// 不变条件：资料绝不会因为根目录不可读而被删。
    /// </summary>
    public async Task RunRoundAsync(string trigger, bool forceFull = false)
    {
        if (_stopped) return;
        try { await _round.WaitAsync(_cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            // Checked again because Stop may have run while this call was queued on _round.
            if (_stopped) return;
            // Exchange consumes the flag atomically; a full request made after this point stays
            // set for the following round.
            var full = Interlocked.Exchange(ref _fullPending, 0) == 1 || forceFull;
            await RoundCoreAsync(trigger, full).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log($"🛑 这一轮同步出了意外 trigger={trigger} err={ex}", true);
            // After an unexpected failure, the next round rebuilds from a full scan instead of
            // trusting partial progress.
            Interlocked.Exchange(ref _fullPending, 1);
            _owner.Emit(PersonaLocalFolderEvent.Error(Id, $"同步「{RootName}」时出错：{ex.Message}"));
        }
        finally
        {
            _round.Release();
            // Paths requeued during the round, or arriving while it ran, get the timer armed again
            // once the lock is free.
            if (!_stopped && _debouncer.PendingCount > 0) ScheduleNext();
        }
    }

    private string RootName
    {
        get
        {
            // Trailing separators are trimmed so "D:\Notes\" yields "Notes"; if no name remains,
            // the full Root is shown.
            var n = Path.GetFileName(Root.TrimEnd('\\', '/'));
            return n.Length > 0 ? n : Root;
        }
    }

    private async Task RoundCoreAsync(string trigger, bool full)
    {
        var ct = _cts.Token;

        // ① 探测。不可读 = 清单算不出来 = 一个字符串都不许送
        //    （空清单 = 要求清理，那就是误删）；已传的不删，报错停。
        var probe = _scanner.Probe();
        if (probe != PersonaLocalScanner.RootProbe.Ok)
        {
            // The watcher is detached while the root is unusable; the next successful probe
            // re-attaches it through EnsureWatcher.
            lock (_gate) TeardownWatcherLocked();
            // Pending paths are discarded because the raised full flag makes the next good round
            // rescan everything.
            _debouncer.TakeAll();
            Interlocked.Exchange(ref _fullPending, 1);
            var missing = probe == PersonaLocalScanner.RootProbe.Missing;
            _log(missing
                    ? $"根目录不见了 root={Root}，报 root_missing（一份不删）"
                    : $"根目录读不了 root={Root}，报 permission_denied",
                true);
            // Sends a RootMissing or PermissionDenied body rather than an empty file list, which
            // would tell the server to remove everything.
            var pr = await _api.PlanAsync(Id,
                missing ? PersonaLocalPlanner.RootMissing() : PersonaLocalPlanner.PermissionDenied(),
                ct).ConfigureAwait(false);
            // A binding that no longer exists ends the round with Forget; any other failure of
            // this report still emits the error below.
            if (!pr.Ok && HandleBindingGone(pr)) return;
            _owner.Emit(PersonaLocalFolderEvent.Error(Id,
                missing
                    ? $"本机找不到文件夹「{RootName}」（外接盘拔掉了，或被挪走 / 改名了），同步先停着，资料一份不删"
                    : $"SWork 没有读文件夹「{RootName}」的权限，同步先停着"));
            return;
        }
        EnsureWatcher();

        PersonaPlanBody body;
        Dictionary<string, string> paths;
        List<PersonaSkippedFile>? allSkipped = null;
        Dictionary<string, PersonaSkippedFile>? skippedNow = null;
        IReadOnlyCollection<string> touchedRels = Array.Empty<string>();

        if (full)
        {
            // ② 全量。
            _debouncer.TakeAll();
            _gitignore.Invalidate();
            PersonaLocalScanner.FullScan s;
            try { s = _scanner.ScanAll(); }
            catch (UnauthorizedAccessException)
            {
                await _api.PlanAsync(Id, PersonaLocalPlanner.PermissionDenied(), ct).ConfigureAwait(false);
                _owner.Emit(PersonaLocalFolderEvent.Error(Id, $"SWork 没有读文件夹「{RootName}」的权限，同步先停着"));
                return;
            }
            // Full may trim the file list; cut counts the entries left out of the manifest.
            body = PersonaLocalPlanner.Full(s.Files, s.Skipped, out var cut);
            allSkipped = s.Skipped;
            if (cut > 0) _log($"文件太多，全量清单只报最新的 20000 份，丢了 {cut} 份", true);
            paths = s.Paths;
            // Files the scan could not settle go back into the debouncer, so a later incremental
            // round picks them up.
            foreach (var rel in s.Retry) Requeue(rel);
            _log($"全量对账 trigger={trigger} files={body.Files.Count} carried={s.Carried} retry={s.Retry.Count} " +
                 $"client_skipped={body.ClientSkipped?.Count}/{body.ClientSkippedTotal}", false);
        }
        else
        {
            // ③ 增量。
            var due = _debouncer.TakeDue(_o.Now());
            // Nothing has finished debouncing yet, so the round ends without contacting the
            // server.
            if (due.Count == 0) return;
            (body, paths, skippedNow, touchedRels) = await CollectIncrementalAsync(due, ct).ConfigureAwait(false);
            // Everything collected was requeued or unchanged, so there is nothing to report.
            if (body.IsEmpty) return;
            _log($"增量对账 files={body.Files.Count} removed={body.Removed.Count} client_skipped={body.ClientSkipped?.Count}", false);
        }

        // ④ 提交清单，读回服务端的计划。
        var pwrap = await _api.PlanAsync(Id, body, ct).ConfigureAwait(false);
        if (!pwrap.Ok)
        {
            if (HandleBindingGone(pwrap)) return;
            if (pwrap.Reason == "binding_paused") { Paused(pwrap.Message); return; }
            _log($"对账失败 http={pwrap.Http} reason={pwrap.Reason} msg={pwrap.Message}", true);
            // A failed full round raises the flag again. A failed incremental round requeues every
            // path in the body, including skipped ones, so they are rebuilt next time.
            if (full) Interlocked.Exchange(ref _fullPending, 1);
            else
            {
                // 冲掉的这批（包括没收着的那几份）全部再排，下一轮重算回来。
                foreach (var rel in body.Files.Select(f => f.Rel).Concat(body.Removed)
                                              .Concat(body.ClientSkipped?.Select(f => f.Rel) ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal))
                    Requeue(rel);
            }
            _owner.Emit(PersonaLocalFolderEvent.Error(Id, $"同步「{RootName}」失败：{pwrap.Message ?? "服务器没回应"}，稍后自动重试"));
            return;
        }
        // Value is non-null whenever Ok is true.
        var plan = pwrap.Value!;
        if (plan.IsPaused) { Paused(plan.StatusReason); return; }
        if (!plan.IsActive)
        {
            _owner.Emit(PersonaLocalFolderEvent.Error(Id, plan.StatusReason ?? $"同步状态：{plan.Status}"));
            return;
        }
        var uploadSet = new HashSet<string>(plan.Upload.Select(u => u.Rel), StringComparer.Ordinal);

        // ⑤ 本地状态：没传的（搬过 / 没变）立刻记下——下一轮别再上报 moved。
        foreach (var f in body.Files)
            if (!uploadSet.Contains(f.Rel)) { State.Put(f); _debouncer.Settled(f.Rel); }
        if (full)
        {
            // Only a full manifest proves absence, so only here are State entries for unlisted
            // paths dropped.
            State.RetainOnly(body.Files.Select(f => f.Rel).ToHashSet(StringComparer.Ordinal));
            // 没收的这一回才是这份文件夹「现在」的实情（放宽了也会自己消失）。
            State.ReplaceSkipped(allSkipped ?? new List<PersonaSkippedFile>());
        }
        else
        {
            foreach (var rel in body.Removed) State.Remove(rel);
            // Only paths resolved this round update skipped records; paths that were requeued keep
            // their previous skipped state.
            foreach (var rel in touchedRels)
                if (skippedNow is not null && skippedNow.TryGetValue(rel, out var s)) State.PutSkipped(s);
                else State.RemoveSkipped(rel);
        }
        // Saved before uploading, so reconciled entries persist even if the uploads are cancelled.
        State.Save(m => _log(m, true));

        // ⑥ 传文件；没传上的留到下一轮。
        var byRel = body.Files.ToDictionary(f => f.Rel, StringComparer.Ordinal);
        var okAll = await UploadAllAsync(plan.Upload.Select(u => u.Rel).ToList(),
            byRel, paths, ct).ConfigureAwait(false);
        State.Save(m => _log(m, true));   // 上传中途记的进度也落盘
        // An unfinished upload skips the completion log and the Synced event; requeued files are
        // retried in a later round.
        if (!okAll) return;

        _log($"一轮做完 upload={plan.Upload.Count} unchanged={plan.Unchanged} moved={plan.Moved} removed={plan.Removed.Count} " +
             $"rejected={plan.Rejected} duplicates={plan.Duplicates} overflow={plan.Overflow}", false);
        _owner.Emit(PersonaLocalFolderEvent.Synced(Id));
    }

    /// <summary>
    /// 增量：先记下所有候选的 (mtime,size)，等一个稳定窗口，再定稿 ——
    /// 中途被改过的全部再排一轮防抖（东西没落定之前绝不送上去）；
    /// 定了就是定了：读、哈希、记入增量视图。
    /// </summary>
    private async Task<(PersonaPlanBody Body, Dictionary<string, string> Paths, Dictionary<string, PersonaSkippedFile> Skipped, IReadOnlyCollection<string> Touched)>
        CollectIncrementalAsync(List<string> due, CancellationToken ct)
    {
        // Maps the due relative paths to candidate pairs of relative and full path, which are
        // stat-ed and observed below.
        var candidates = _scanner.Expand(due);
        var first = candidates.ToDictionary(kv => kv.Key, kv => PersonaLocalScanner.Stat(kv.Value), StringComparer.Ordinal);
        // The stability wait is skipped when every candidate stat was null, because there is
        // nothing left to change under the scan.
        if (first.Values.Any(v => v is not null)) await _o.Delay(_o.Stable, ct).ConfigureAwait(false);

        var built = new Dictionary<string, PersonaLocalFile?>(StringComparer.Ordinal);   // 终态——null = 没收/删了（随 Removed 发走）
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        var skipped = new Dictionary<string, PersonaSkippedFile>(StringComparer.Ordinal);   // 本轮新遇到的没收
        foreach (var (rel, full) in candidates)
        {
            var now = PersonaLocalScanner.Stat(full);
            // Null from both stats is treated as a removal without calling Observe.
            if (first[rel] is null && now is null) { built[rel] = null; continue; }
            // Any difference between the two stats means the file is still being written, so it
            // goes back into the debouncer instead of being sent.
            if (!PersonaChangeDebouncer.IsStable(first[rel], now)) { Requeue(rel); continue; }   // 还在变
            var (f, removed, skip) = _scanner.Observe(rel, full);
            if (removed)
            {
                built[rel] = null;
                if (skip is not null) skipped[rel] = skip;   // 大小变了 → 刚没收的那种情形
            }
            else if (f is null) Requeue(rel);   // 稳着却读不成 —— 下一轮再试
            else { built[rel] = f; resolved[rel] = full; }
        }
        // Touched is built.Keys, so requeued paths are excluded and their State entries stay
        // unchanged.
        return (PersonaLocalPlanner.Incremental(State, built!, skipped),
                resolved, skipped, built.Keys.ToList());
    }

    private void Requeue(string rel)
    {
        // A false return means the debouncer did not take the path back, so only the next full
        // scan will see it again.
        if (!_debouncer.Requeue(rel, _o.Now())) _log($"这份一直读不成，先放下，等下一次全量 rel={rel}", true);
    }

    /// <summary>响应 binding_not_found / wrong_device：绑定已不在本机名下，自我了断。</summary>
    private bool HandleBindingGone<T>(PersonaLocalResult<T> r)
    {
        // Only these two reasons mean the binding is gone; every other failure is left to the
        // caller.
        if (r.Reason is not ("binding_not_found" or "wrong_device")) return false;
        _log($"绑定已不在本机名下 reason={r.Reason}，停止监听", true);
        _owner.Forget(Id, true);
        _owner.Emit(PersonaLocalFolderEvent.Error(Id, r.Message ?? "这个文件夹关联已经不在了"));
        return true;
    }

    /// <summary>对账/上传时服务端说暂停了：下一轮改做全量，并报给界面。</summary>
    private void Paused(string? why)
    {
        // The flag makes the round after a pause start with a full rescan.
        Interlocked.Exchange(ref _fullPending, 1);
        _log($"同步暂停中：{why}", true);
        _owner.Emit(PersonaLocalFolderEvent.Error(Id, $"{why ?? "同步暂停了"}。请到「我的分身 → 我的资料」确认后继续"));
    }

    // ─── 并发上传 ────────────────────────────────────────────

    /// <returns>true = 全部上传动作收到了服务端的定论（含「传不进去」的那种）；
    /// false = 没传完（绑定不在了 / 暂停 / 应用在关），下一轮再传。</returns>
    private async Task<bool> UploadAllAsync(List<string> rels, Dictionary<string, PersonaLocalFile> byRel,
                                            Dictionary<string, string> paths, CancellationToken outer)
    {
        if (rels.Count == 0) return true;
        // Linked to the round token, so a pause or lost binding reported by one upload cancels the
        // rest without cancelling _cts.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(outer);   // 绑定不在了 → 不再发往这个 binding 了
        try
        {
            // Option values of zero or below still allow one upload at a time.
            var gate = new SemaphoreSlim(Math.Max(1, _o.MaxConcurrentUploads));
            try
            {
                var total = rels.Count;
                var done = 0;
                var paused = false;
                var gone = false;
                string? pausedWhy = null;
                var lastProgress = DateTime.MinValue;
                var progressGate = new object();
                _owner.Emit(PersonaLocalFolderEvent.Progress(Id, 0, total));

                // A task starts for each requested path, and each waits on gate for an upload
                // slot.
                await Task.WhenAll(rels.Select(async rel =>
                {
                    // Tasks cancelled while waiting never took a slot, so they return before the
                    // try and neither release gate nor count toward done.
                    try { await gate.WaitAsync(stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    try
                    {
                        if (stop.IsCancellationRequested) return;
                        // The server asked for a path this round's manifest does not contain; it
                        // is logged and skipped.
                        if (!byRel.TryGetValue(rel, out var file) || !paths.TryGetValue(rel, out var path))
                        {
                            _log($"服务端要的这份本轮清单里没有 rel={rel}", true);
                            return;
                        }
                        byte[] data;
                        try { data = PersonaLocalScanner.ReadAllShared(path); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            _log($"读不了，下一轮再传 rel={rel} err={ex.Message}", false);
                            Requeue(rel);
                            return;
                        }

                        var r = await _api.PutFileAsync(Id, rel, data, stop.Token).ConfigureAwait(false);
                        // Success moves the file's stat into State and ends its debounce entry.
                        if (r.Ok) { State.Put(file); _debouncer.Settled(rel); return; }

                        // These flags are only ever set to true by concurrent tasks and are read
                        // after WhenAll completes.
                        if (r.Reason == "binding_paused") { paused = true; pausedWhy = r.Message; stop.Cancel(); return; }
                        if (r.Reason is "binding_not_found" or "wrong_device")
                        {
                            gone = true;
                            HandleBindingGone(r);
                            stop.Cancel();
                            return;
                        }
                        // 这几种再传也还是这几种 —— 记下来别原地打转：
                        // 413/422 是服务端的上限（放宽了会自己消失）；
                        // removed_by_you 等也一样。
                        var terminal = r.Http is 413 or 422
                            || r.Reason is "over_limit" or "removed_by_you" or "invalid_body";
                        if (terminal)
                        {
                            _log($"这份没收 http={r.Http} reason={r.Reason} rel={rel} msg={r.Message}", false);
                            State.Put(file);   // 记下，被放宽之前不再重传
                            _debouncer.Settled(rel);
                        }
                        else { _log($"上传失败，下一轮再传 http={r.Http} reason={r.Reason} rel={rel} msg={r.Message}", true); Requeue(rel); }
                    }
                    catch (OperationCanceledException) { }
                    finally
                    {
                        gate.Release();
                        var d = Interlocked.Increment(ref done);
                        lock (progressGate)
                        {
                            var n = _o.Now();
                            // Intermediate progress is throttled. Example: with a 500 ms throttle,
                            // a completion 200 ms after the last report is not emitted. The final
                            // count is always sent after WhenAll instead.
                            if (d < total && n - lastProgress >= _o.ProgressThrottle && !stop.IsCancellationRequested)
                            {
                                lastProgress = n;
                                _owner.Emit(PersonaLocalFolderEvent.Progress(Id, d, total));
                            }
                        }
                    }
                })).ConfigureAwait(false);

                // Paused raises the full flag and reports to the UI; returning false leaves the
                // Synced event unsent.
                if (paused) { Paused(pausedWhy); return false; }
                if (gone || outer.IsCancellationRequested) return false;
                // Reported only when uploads ran to completion, matching the throttled reports
                // that skip d equal to total.
                _owner.Emit(PersonaLocalFolderEvent.Progress(Id, total, total));
                return true;
            }
            finally { gate.Dispose(); }
        }
        finally { stop.Dispose(); }
    }
}
