/*
 * Keeps one PersonaBindingSync watcher per server binding that belongs to this machine and has a
 * root path, and reconciles that set against the server's binding list. StartAsync installs a
 * periodic timer and refreshes at once. A non-null timer doubles as the "started" flag for
 * refreshes and system triggers. StopAll bumps a generation counter, drops the timer, empties the
 * map and stops the watchers outside the lock. Async refreshes and binds capture the generation
 * before awaiting the API and discard their result if it changed. PersonaFolderSyncLifecycle
 * builds a syncer and wires sign-in, tenant change, resume and network events to StartAsync,
 * StopAll and OnSystemTrigger.
 */
using System.IO;
using System.Net.NetworkInformation;
using AIAssistantClient.Models;
using Microsoft.Win32;

namespace AIAssistantClient.Services;

/// <summary>
/// 本机义体文件夹同步编排器。
///
/// <para><b>它干什么</b>：本类在登出前 StopAll()，登入后按"绑定列表 ∩ 本机"重建监听。
/// 监听范围来自绑定列表的 rootPath；上传上下文只使用绑定 ID + 相对路径。</para>
///
/// <para><b>停止顺序</b>：先停掉定时器并清空监听表，再在锁外逐个停止监听。</para>
///
/// <para><b>触发器</b>：网络恢复/休眠唤醒/应用启动/登录/定时全量，它们全都走同一个
/// 绑定对齐 + 全量扫描，绝不单独处理一个链路。</para>
/// </summary>
public sealed class PersonaFolderSyncer : IDisposable
{
    private readonly IPersonaLocalApi _api;

    /// <summary>
    /// Maps a binding id to its state file path; when null, NewWatchLocked gives each watch
    /// in-memory state instead.
    /// </summary>
    private readonly Func<long, string?>? _statePathOf;
    private readonly Action<string, bool> _log;           // (msg, warn)
    private readonly string _deviceName;
    private readonly Options _o;

    private readonly object _gate = new();
    /// <summary>
    /// Guarded by _gate; entries are added only by NewWatchLocked and removed by StopAll,
    /// RefreshBindingsAsync and Forget.
    /// </summary>
    private readonly Dictionary<long, PersonaBindingSync> _watches = new();   // bindingId → 监听
    /// <summary>
    /// Non-null means started: RefreshBindingsAsync and OnSystemTrigger return early while it is
    /// null.
    /// </summary>
    private System.Threading.Timer? _periodic;
    /// <summary>
    /// Captured before each awaited API call; a different value afterwards means StopAll ran
    /// meanwhile, so the result is dropped.
    /// </summary>
    private int _generation;                                    // 每次登出 +1
    /// <summary>
    /// Default 20 MiB = 20,971,520 bytes; replaced by the server's MaxFileMb when positive, and
    /// accessed through Interlocked because refreshes run on other threads.
    /// </summary>
    private long _maxBytes = 20L * 1024 * 1024;
    private int _systemTriggerPending;                          // 0/1

    /// <param name="statePathOf">为 null 时状态只存在内存里；这个缝是为了单元测试可以整个替换掉。</param>
    public PersonaFolderSyncer(IPersonaLocalApi api, Func<long, string?>? statePathOf,
        Action<string, bool> log, string deviceName, Options? options = null)
    {
        _api = api;
        _statePathOf = statePathOf;
        _log = log;
        _deviceName = deviceName;
        _o = options ?? new Options();
    }

    /// <summary>事件输出。回调在工作线程触发，订阅方自己 marshal 到 UI 线程。</summary>
    public event Action<PersonaLocalFolderEvent>? Changed;

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on 32-bit processes.
    /// </summary>
    public long MaxBytes => Interlocked.Read(ref _maxBytes);

    /// <summary>当前正在监听的 bindingId（测试/状态栏用）。</summary>
    public IReadOnlyList<long> Watching { get { lock (_gate) return _watches.Keys.OrderBy(x => x).ToList(); } }

    /// <summary>事件统一经过这里（Android `emit` 一样包一层 try，<b>一个订阅方的异常不能带走扫描</b>）。测试直接调它来验证不变式。</summary>
    internal void Emit(PersonaLocalFolderEvent e)
    {
        // A multicast delegate stops at the first throwing subscriber, so later subscribers miss
        // that event; catching here keeps the caller's scan running.
        try { Changed?.Invoke(e); }
        catch (Exception ex) { _log($"[PersonaLocal] 事件回调异常 kind={e.Kind} err={ex.Message}", true); }
    }

    // ---------------------------------------------------------------- 生命周期

    /// <summary>登入/会话恢复后装上定时全量，重新拉绑定并按绑定列表对齐监听。</summary>
    public Task StartAsync(string reason)
    {
        // ??= keeps a repeated StartAsync from creating a second timer; the timer first fires
        // after Periodic and then every Periodic, discarding the refresh task.
        lock (_gate)
        {
            // 已经在监听就不重复装定时器（登入回调可能连着进来两次）
            _periodic ??= new System.Threading.Timer(_ => _ = RefreshBindingsAsync("periodic", fullAll: true),
                null, _o.Periodic, _o.Periodic);
        }
        // The first reconcile runs now rather than waiting for the first timer tick.
        return RefreshBindingsAsync(reason, fullAll: true);
    }

    /// <summary>
    /// 登出/关闭：这个会话的监听不能带到下一个登入的账号上。
    /// </summary>
    public void StopAll(string reason)
    {
        List<PersonaBindingSync> dying;
        // Timer, map and generation change together under the lock; the watchers are stopped after
        // it is released, so Stop never runs while _gate is held.
        lock (_gate)
        {
            _generation++;                  // 在途的 RefreshBindingsAsync 看到这个就知道已经停了
            _periodic?.Dispose();
            _periodic = null;
            dying = _watches.Values.ToList();
            _watches.Clear();
        }
        // Stopping keeps each watch's state; only unbinding or a changed root deletes it.
        foreach (var w in dying) w.Stop();
        _log($"[PersonaLocal] 全部停止监听 reason={reason} n={dying.Count}", false);
    }

    public void Dispose() => StopAll("dispose");

    /// <summary>网络/唤醒触发器。系统广播可能一串来（断网抖动），这里合并成一次对齐，不叠加。</summary>
    public void OnSystemTrigger(string reason)
    {
        lock (_gate)
        {
            if (_periodic == null) return;      // 没登入就别折腾
        }
        // Exchange returns the old flag, so while one trigger is waiting, later ones are dropped:
        // three network events within SystemTriggerDelay give one refresh.
        if (Interlocked.Exchange(ref _systemTriggerPending, 1) == 1) return;   // 已有一次在等
        _ = Task.Run(async () =>
        {
            // The flag is cleared before the refresh starts, so a trigger that arrives during the
            // refresh schedules another round.
            try { await _o.Delay(_o.SystemTriggerDelay, CancellationToken.None).ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref _systemTriggerPending, 0); }
            // If StopAll ran during the delay, the timer is null and this refresh returns false.
            await RefreshBindingsAsync(reason, fullAll: true).ConfigureAwait(false);
        });
    }

    // ---------------------------------------------------------------- 绑定对齐

    /// <summary>
    /// 拉绑定列表并和现在的监听对齐（Android `refreshBindings`）。
    /// <para><c>fullAll</c>：传 true 则已在监听的也要做一次全量扫描；
    /// 传 false 只给新挂上的监听做首轮扫描。</para>
    /// </summary>
    public async Task<bool> RefreshBindingsAsync(string reason, bool fullAll)
    {
        int gen;
        lock (_gate) { if (_periodic == null) return false; gen = _generation; }

        PersonaLocalResult<PersonaBindingsList> res;
        try { res = await _api.ListBindingsAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) { res = PersonaLocalResult<PersonaBindingsList>.Fail(0, "network", e.Message); }
        if (!res.Ok)
        {
            _log($"[PersonaLocal] 绑定列表没拉到 reason={reason} http={res.Http} err={res.Message}", true);
            return false;
        }
        var list = res.Value!;
        // For example MaxFileMb 50 gives 52,428,800 bytes; zero or negative keeps the previous
        // limit.
        if (list.MaxFileMb > 0) Interlocked.Exchange(ref _maxBytes, list.MaxFileMb * 1024L * 1024);

        // 只监听本机的、有绑定目录的义体
        var mine = list.Bindings.Where(b => b.IsThisDevice == true && b.RootPath.Length > 0).ToList();

        var starts = new List<PersonaBindingSync>();
        var stops = new List<PersonaBindingSync>();
        lock (_gate)
        {
            if (gen != _generation) return false;   // 拉列表途中登出了，别复活

            // 删掉不在新列表里的（用户解绑了 / 换目录了）
            foreach (var (id, w) in _watches.ToList())
            {
                var b = mine.FirstOrDefault(x => x.BindingId == id);
                // 换目录也等于解绑旧的（PersonaLocalFilter.SameRoot）
                if (b == null || !PersonaLocalFilter.SameRoot(b.RootPath, w.Root))
                {
                    // Removing is allowed here because the loop walks a ToList copy of the map.
                    _watches.Remove(id);
                    stops.Add(w);
                }
            }
            foreach (var b in mine)
            {
                // An existing watch is kept; fullAll only decides whether it gets another round
                // now.
                if (_watches.TryGetValue(b.BindingId, out var live))
                {
                    if (fullAll) starts.Add(live);          // 已有：对账
                }
                else
                {
                    // A new watch always gets its first round, whatever fullAll says.
                    var w = NewWatchLocked(b.BindingId, b.RootPath);
                    starts.Add(w);
                }
            }
        }
        // Stopped watches lose their state file, so a re-bind of the same id starts fresh.
        foreach (var w in stops) { w.Stop(); w.State.Delete(); }
        _log($"[PersonaLocal] 绑定对齐 reason={reason} mine={mine.Count} " +
            $"start/full={starts.Count} stop={stops.Count}", false);
        // The selected rounds run concurrently and are all forced full; the method returns true
        // only after every round completes.
        await Task.WhenAll(starts.Select(w => w.RunRoundAsync(reason, forceFull: true))).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Callers must hold _gate; this overwrites any existing map entry for the id without stopping
    /// it.
    /// </summary>
    private PersonaBindingSync NewWatchLocked(long id, string root)
    {
        var state = _statePathOf == null
            ? PersonaLocalState.InMemory(id, root)
            : PersonaLocalState.Load(_statePathOf(id), id, root, m => _log($"[PersonaLocal#{id}] {m}", true));
        var w = new PersonaBindingSync(this, _o, _api, id, root, state, _log);
        _watches[id] = w;
        return w;
    }

    // ---------------------------------------------------------------- 关联/解绑/立即同步

    /// <summary>用户选了文件夹（Android `bindPersonaBinding` → `createBinding`）。</summary>
    public async Task<long?> BindAsync(string rootPath)
    {
        string full;
        // GetFullPath resolves relative paths against the current directory; an invalid path
        // becomes an Error event and a null result.
        try { full = Path.GetFullPath(rootPath); }
        catch (Exception e) { Emit(PersonaLocalFolderEvent.Error(null, $"这个文件夹路径用不了：{e.Message}")); return null; }
        if (!Directory.Exists(full)) { Emit(PersonaLocalFolderEvent.Error(null, "这个文件夹不存在")); return null; }

        int gen;
        // Captured before the server call, so a logout during the call prevents attaching a watch.
        lock (_gate) gen = _generation;
        // This call has no try/catch, so exceptions from CreateBindingAsync reach the caller.
        var res = await _api.CreateBindingAsync(full, _deviceName, CancellationToken.None).ConfigureAwait(false);
        if (!res.Ok)
        {
            _log($"[PersonaLocal] 关联失败 http={res.Http} reason={res.Reason} msg={res.Message}", true);
            Emit(PersonaLocalFolderEvent.Error(null, res.Message ?? "关联本机文件夹失败，请稍后再试"));
            return null;
        }
        var b = res.Value!;
        PersonaBindingSync w;
        PersonaBindingSync? replaced = null;
        lock (_gate)
        {
            if (gen != _generation) { _log("[PersonaLocal] 关联回来时已登出，不挂监听", true); return null; }
            // A watch with the same root is reused. A different root gets a new watch that
            // overwrites the entry, and the old one is kept in replaced. An empty server RootPath
            // falls back to the locally resolved path.
            if (_watches.TryGetValue(b.BindingId, out var prev) && !PersonaLocalFilter.SameRoot(prev.Root, b.RootPath)) replaced = prev;
            // 同一个绑定再关联一次 = 改目录：监听路径换掉，不会叠加
            w = _watches.TryGetValue(b.BindingId, out var old) && PersonaLocalFilter.SameRoot(old.Root, b.RootPath)
                ? old
                : NewWatchLocked(b.BindingId, b.RootPath.Length > 0 ? b.RootPath : full);
        }
        // The replaced watch is stopped and its state deleted outside the lock, as in
        // RefreshBindingsAsync.
        if (replaced != null) { replaced.Stop(); replaced.State.Delete(); }
        _log($"[PersonaLocal] 已关联 binding={b.BindingId} root={w.Root}", false);
        Emit(PersonaLocalFolderEvent.Bound(b.BindingId));
        // The round is not awaited; the caller gets the id as soon as the watch is registered.
        _ = w.RunRoundAsync("bound", forceFull: true);
        return b.BindingId;
    }

    /// <summary>立即同步（Android `syncPersonaBindingNow`）。列表里没有就先对齐一次。</summary>
    public async Task SyncNowAsync(long bindingId)
    {
        PersonaBindingSync? w;
        lock (_gate) _watches.TryGetValue(bindingId, out w);
        if (w == null)
        {
            // fullAll false avoids rescanning the other watches; if the binding shows up, its new
            // watch already ran a first round in that refresh, so no second round is started.
            await RefreshBindingsAsync("syncNow", fullAll: false).ConfigureAwait(false);
            lock (_gate) _watches.TryGetValue(bindingId, out w);
            if (w != null) return;
            Emit(PersonaLocalFolderEvent.Error(bindingId, "这个文件夹不是在这台电脑上关联的，只能在关联它的那台电脑上同步"));
            return;
        }
        await w.RunRoundAsync("syncNow", forceFull: true).ConfigureAwait(false);
    }

    /// <summary>用户解绑（已经调过远端解绑 API 了）。本机状态文件删掉。</summary>
    public void Unwatch(long bindingId) => Forget(bindingId, deleteState: true);

    /// <summary>
    /// An unknown id is a no-op; the entry is removed under the lock and the watch stopped outside
    /// it, keeping the state file unless deleteState is set.
    /// </summary>
    internal void Forget(long bindingId, bool deleteState)
    {
        PersonaBindingSync? w;
        lock (_gate) { if (!_watches.TryGetValue(bindingId, out w)) return; _watches.Remove(bindingId); }
        w.Stop();
        if (deleteState) w.State.Delete();
    }

    /// <summary>
    /// Reports the sorted snapshot from Watching.
    /// </summary>
    public void EmitStatus() => Emit(PersonaLocalFolderEvent.Status(Watching));

    // ---------------------------------------------------------------- 组件

    /// <summary>
    /// 调参。全部给默认值；测试把 Debounce 压到几十毫秒，
    /// 其余都是契约里定死的，不该在线上调。
    /// </summary>
    public sealed class Options
    {
        /// <summary>文件安静多久才上传（Android FILE_DEBOUNCE_DELAY_MS）。</summary>
        public TimeSpan Debounce { get; init; } = TimeSpan.FromSeconds(10);
        /// <summary>离最近一次事件多久才判定"稳定"（Android FILE_STABLE_DELAY_MS）。</summary>
        public TimeSpan Stable { get; init; } = TimeSpan.FromSeconds(2);
        /// <summary>硬约束：定时全量宁慢勿密（电量保护）。</summary>
        public TimeSpan Periodic { get; init; } = TimeSpan.FromMinutes(30);
        /// <summary>缓冲区溢出后的定时重扫退避（Android FULL_RESCAN_RETRY_DELAY_MS）。</summary>
        public TimeSpan OverflowRescanDelay { get; init; } = TimeSpan.FromSeconds(3);
        /// <summary>系统触发器（网络恢复/休眠唤醒）防抖合并窗口。</summary>
        public TimeSpan SystemTriggerDelay { get; init; } = TimeSpan.FromSeconds(8);
        /// <summary>进度事件节流（Android NOTIFICATION_UPDATE_THROTTLE_MS）。</summary>
        public TimeSpan ProgressThrottle { get; init; } = TimeSpan.FromSeconds(1);
        /// <summary>同时飞行的上传数。<b>固定为 2</b>（业务常量，与 Android MAX_CONCURRENT_UPLOADS 同值）。</summary>
        public int MaxConcurrentUploads { get; init; } = 2;
        /// <summary>FileSystemWatcher 缓冲区字节数（Android FOLDER_WATCHER_BUFFER_SIZE）。</summary>
        public int InternalBufferSize { get; init; } = 65536;
        // 时钟/sleep 都注入（测试要控时间）。这是 DateTime.UtcNow 和 Task.Delay 两个
        // 故意留下的缝——**不是**可以去掉的抽象：没有它们，去抖没法在几十毫秒内验证。
        /// <summary>时钟。**测试需要控时间**——去抖不能真等。</summary>
        public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;
        /// <summary>sleep。**测试需要控时间**——去抖不能真等。</summary>
        public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = (t, ct) => Task.Delay(t, ct);
    }
}

/// <summary>
/// 持久生命周期装配：创建 syncer，并把系统唤醒/网络恢复挂上去。
/// </summary>
public static class PersonaFolderSyncLifecycle
{
    /// <summary>
    /// Process-wide flag, so only the first syncer passed to HookSystemTriggers gets system events.
    /// </summary>
    private static bool _systemHooked;

    /// <summary>按配置装配一个 syncer：状态文件放在本机应用数据目录，日志按 warn 分级。</summary>
    public static PersonaFolderSyncer Create(ConfigManager config)
    {
        // One JSON state file per binding id under the local application data folder.
        var stateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "persona-local");
        // The base URL is read through a delegate on each use, not captured once here.
        return new PersonaFolderSyncer(
            new PersonaLocalHttpApi(ApiHttp.Create(TimeSpan.FromSeconds(120), true), () => config.ApiBaseUrl),
            id => Path.Combine(stateDir, $"binding-{id}.json"),
            (msg, warn) =>
            {
                if (warn) Logger.Warn(msg);
                else Logger.Info(msg);
            },
            Environment.MachineName);
    }

    /// <summary>登入（启动时已登入也算）与切租户后按新身份开始同步，登出全部停下。</summary>
    public static void FollowSignIn(PersonaFolderSyncer syncer, ConfigManager config, AppState appState)
    {
        appState.AuthenticationChanged += (_, signedIn) =>
        {
            if (signedIn) _ = syncer.StartAsync("login");
            else syncer.StopAll("logout");
        };
        // Stopping first bumps the generation, so in-flight refreshes for the old tenant are
        // discarded before the new start.
        config.TenantCodeChanged += () =>
        {
            if (!appState.IsAuthenticated) return;
            syncer.StopAll("tenant");
            _ = syncer.StartAsync("tenant");
        };
        // Covers a session that was already signed in before the handler was attached.
        if (appState.IsAuthenticated) _ = syncer.StartAsync("startup");
    }

    /// <summary>
    /// 把休眠唤醒/网络恢复挂到 syncer 做一轮对齐。
    /// 每 30 分钟定时全量本来就会触发对账，这里挂的是**唤醒/恢复网络时立刻**补一次——否则
    /// 要等 30 分钟。
    /// </summary>
    public static void HookSystemTriggers(PersonaFolderSyncer syncer)
    {
        if (_systemHooked) return;    // 进程内只挂一次（静态事件订阅，重复挂 = 一次触发两轮扫描）
        _systemHooked = true;
        // Each subscription has its own try so that a failure of one still lets the other be
        // attached.
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                // Only Resume triggers a reconcile; other power modes are ignored.
                if (e.Mode == PowerModes.Resume) syncer.OnSystemTrigger("resume");
            };
        }
        catch (Exception e)
        {
            Logger.Warn($"[PersonaLocal] 睡眠唤醒事件挂不上：{e.Message} —— 唤醒后要等定时全量（至多 30 分钟）才补");
        }
        try
        {
            NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            {
                if (e.IsAvailable) syncer.OnSystemTrigger("network");
            };
        }
        catch (Exception e)
        {
            Logger.Warn($"[PersonaLocal] 网络变化事件挂不上：{e.Message} —— 断网恢复后要等定时全量（至多 30 分钟）才补");
        }
    }
}
