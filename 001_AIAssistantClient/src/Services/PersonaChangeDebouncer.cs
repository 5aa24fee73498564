namespace AIAssistantClient.Services;

/// <summary>
/// 本机义体文件夹本地监听的 <b>每义体防抖表</b>（Android `PersonaChangeDebouncer` 的直译）。
///
/// <para><b>为什么要有这张表</b>：FileSystemWatcher 一次文件变化会来好几个事件（保存文件：Changed
/// 好几下 + Created + Renamed），目录建立时会炸一片 Created。每个相对路径维护<b>一个截止时间</b>——新事件把它往后推
/// （防抖）；安静期内仍未发生变化再触发一次上传。同一路径多次变化只会触发最后一次，快速改写不会每改一次传一遍。</para>
///
/// <para><b>线程安全</b>（对齐 Android：Android 这张 map 本身<b>不是线程安全的</b>，它靠"所有事件先切回
/// 一个协程 + 一个后台协程扫它"串行化——<b>不抄那个隐式约定</b>）：本类自己用一把锁把这张表保护起来，
/// C# 侧 FileSystemWatcher 的回调在线程池线程、扫描协程在另一个线程，必须显式 join。</para>
///
/// <para><b>为什么做成独立类、不和 FileSystemWatcher 耦合</b>：它是纯数据结构，<b>单元测试可以直接喂它
/// “第一次变化”和“可能的第二次变化”两种签名，验证是否会重传</b>。当前时刻由调用方传入，
/// 测试就能把时钟拨过安静期而不真等。</para>
/// </summary>
public sealed class PersonaChangeDebouncer
{
    private readonly TimeSpan _quiet;
    private readonly int _maxRequeues;
    private readonly object _gate = new();

    // rel → 最近一次变化的时刻。这就是 Android `DebounceState.lastTouchedAt / fileChangeDebounce` 的本体：
    // "超过安静期没变化"就等价于 now - lastTouched >= quiet（Android 扫描协程每 2 秒看一次，
    // 本类换成查询时精确比对，避免扫描间隔带来的最多一个周期的延迟）。
    // Ordinal：相对路径里的大小写就是字节事实。
    private readonly Dictionary<string, DateTime> _last = new(StringComparer.Ordinal);

    // rel → 已重排次数。Android 把这个计数写在 FileVersion.debounceCount，
    // 让"一直在变的文件"最终能排上队——不能无限期延后。
    private readonly Dictionary<string, int> _requeues = new(StringComparer.Ordinal);

    public PersonaChangeDebouncer(TimeSpan quiet, int maxRequeues = 20)
    {
        _quiet = quiet;
        _maxRequeues = maxRequeues;
    }

    /// <summary>
    /// 一次文件系统事件：把这个路径的截止时间重排到"现在 + quiet"。也是**新文件**和**改名后的新名字**的入口
    /// （Android `scheduleFileReconcile` 给 ENTRY_CREATE 和 move 的 dest 一样安排去重，不立刻传）。
    /// </summary>
    public void Touch(string rel, DateTime now)
    {
        lock (_gate) _last[rel] = now;
    }

    public int PendingCount { get { lock (_gate) return _last.Count; } }

    /// <summary>下一个到期时刻（给 UI/诊断用；没有挂起的返回 null）。</summary>
    public DateTime? NextDue()
    {
        // NextDue is the oldest touch plus the quiet period; with a 10 s quiet and touches at
        // 12:00:00 and 12:00:04 it reports 12:00:10.
        lock (_gate) return _last.Count == 0 ? null : _last.Values.Min() + _quiet;
    }

    /// <summary>
    /// <b>把所有已经超时的路径一次性取走</b>（从表里删除）。调用方拿到这一批后往上传队列投。
    ///
    /// <para>返回按路径排序：便于测试断言，也让同一批事件上传顺序确定。</para>
    /// </summary>
    public List<string> TakeDue(DateTime now)
    {
        lock (_gate)
        {
            // A path is due once it has been quiet for at least the full period, so with a 10 s
            // quiet, a touch at t=0 is taken at t=10 but not at t=9.999.
            var due = _last
                .Where(kv => now - kv.Value >= _quiet)
                .Select(kv => kv.Key)
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
            // Due paths leave the table here, so a second TakeDue with the same clock returns
            // nothing, and a later Touch starts a fresh quiet period.
            foreach (var k in due) _last.Remove(k);
            return due;
        }
    }

    /// <summary>不管是否到期，把所有挂起的路径一次性取走，并清空重排计数。</summary>
    public List<string> TakeAll()
    {
        lock (_gate)
        {
            var all = _last.Keys.ToList();
            // The counters are cleared too, so paths taken here lose their requeue history.
            _last.Clear();
            _requeues.Clear();
            return all;
        }
    }

    /// <summary>当前组装失败/上传失败但**变化缓存还在**：重排回去等下一个安静期再试。
    /// 超过 _maxRequeues 次就丢掉——一直在变的文件等定时全量补偿（Android debounceCount 封顶）。</summary>
    public bool Requeue(string rel, DateTime now)
    {
        lock (_gate)
        {
            // The count starts at 1 for a path never requeued; with the default cap of 20 the 21st
            // call is refused.
            var n = (_requeues.TryGetValue(rel, out var v) ? v : 0) + 1;
            // On refusal the counter is dropped but any pending deadline is left alone, so a later
            // Touch gets a full new budget.
            if (n > _maxRequeues) { _requeues.Remove(rel); return false; }
            _requeues[rel] = n;
            // A requeue restarts the quiet period from now, exactly as a fresh file event would.
            _last[rel] = now;
            return true;
        }
    }

    /// <summary>上传成功了：这个路径的重排计数清零。</summary>
    public void Settled(string rel)
    {
        // Only the requeue counter is cleared; a deadline set by a newer Touch stays pending.
        lock (_gate) { _requeues.Remove(rel); }
    }

    /// <summary>
    /// 稳定判定（文件大小和修改时间在两次检查中完全一致才允许上传）。任一次为 null（读不到）
    /// 不算稳定——拿不到时间就当仍在写，等下一个防抖周期。
    /// </summary>
    public static bool IsStable((long Size, long Mtime)? first, (long Size, long Mtime)? second) =>
        first is var (s1, m1) && second is var (s2, m2) && s1 == s2 && m1 == m2;
}
