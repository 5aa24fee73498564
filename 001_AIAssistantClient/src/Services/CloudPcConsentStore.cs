/*
 * Remembers per session id whether the cloud PC is allowed, plus one pending value for a session
 * that has no id yet, which AdoptPending moves onto the first real id. Each write for an id
 * updates the dictionary, moves the id to the end of the recency list, trims the oldest entries
 * beyond Keep and passes both collections to the save callback, all under one lock. Changed is
 * raised after the lock is released.
 */
namespace AIAssistantClient.Services;

/// <summary>按会话记的云电脑开关（能力 cloud_pc_consent）。
///
/// 线程：锁内只做字典/列表操作与落盘回调，Changed 事件在锁外触发。</summary>
public sealed class CloudPcConsentStore
{
    /// <summary>能力名。</summary>
    public const string Cap = "cloud_pc_consent";
    public const string EnableKind = "enable_cloud_pc";
    public const string BodyKey = "cloud_pc_allowed";
    /// <summary>按会话记忆的最近会话数（超出丢最旧）。</summary>
    public const int Keep = 500;

    private readonly Dictionary<string, bool> _bySession;
    private readonly List<string> _order;
    private readonly Action<Dictionary<string, bool>, List<string>> _save;
    private readonly object _lock = new();
    /// <summary>
    /// Value for a session that has no id yet; null means nothing is pending, and AdoptPending
    /// resets it to null once it is claimed.
    /// </summary>
    private bool? _pending;

    /// <summary>状态变化。</summary>
    public event Action? Changed;

    /// <param name="bySession">恢复：按会话记的状态（启动时从 UserDefaults 读进来）。</param>
    /// <param name="order">恢复：最近访问顺序（与 bySession 键集合一致）。</param>
    /// <param name="save">每次变化落盘（默认空操作，供不带持久化的单例构造）。</param>
    public CloudPcConsentStore(
        Dictionary<string, bool>? bySession = null, List<string>? order = null,
        Action<Dictionary<string, bool>, List<string>>? save = null)
    {
        _bySession = bySession ?? new();
        _order = order ?? new();
        _save = save ?? ((_, _) => { });
    }

    /// <summary>会话的状态；<paramref name="sid"/> 为空时返回尚未认领的 pending 值。</summary>
    public bool? Value(string? sid)
    {
        // Null means unknown for that session, which IsOn reads as off and Apply leaves out of the
        // body.
        lock (_lock) return string.IsNullOrEmpty(sid) ? _pending : (_bySession.TryGetValue(sid, out var v) ? v : null);
    }

    /// <summary>空态（会话尚无云电脑）＝ 默认关闭：只有显式为 true 才算开。</summary>
    public bool IsOn(string? sid) => Value(sid) == true;

    /// <summary>设置会话（sid 为空＝会话尚未建立时的 pending 值）的状态。</summary>
    public void Set(bool on, string? sid)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(sid)) _pending = on;
            else SetLocked(on, sid);
        }
        Raise();
    }

    /// <summary>第一次拿到 session_id 时认领 pending。</summary>
    public void AdoptPending(string? sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        bool adopted;
        lock (_lock)
        {
            adopted = _pending != null;
            // The pending value is consumed once: the first non-empty sid takes it, and later
            // calls find null and raise nothing.
            if (adopted) { SetLocked(_pending!.Value, sid); _pending = null; }
        }
        if (adopted) Raise();
    }

    /// <summary>给 send_task 的 body 标上现状（空态不标 —— 未知不代表「关」）。</summary>
    public void Apply(IDictionary<string, object?> body, string? sid)
    {
        if (Value(sid) is { } on) body[BodyKey] = on;
    }

    /// <summary>锁内：写值 + 刷新最近访问序 + 按上界淘汰。</summary>
    private void SetLocked(bool on, string sid)
    {
        _bySession[sid] = on;
        // Remove then Add keeps each sid in _order at most once, with the newest last, so
        // _order[0] is the least recently set.
        _order.Remove(sid);
        _order.Add(sid);
        // Example: with 500 entries, setting a new sid makes 501, so one pass drops the first id
        // from both collections and brings the count back to 500.
        while (_order.Count > Keep)
        {
            _bySession.Remove(_order[0]);
            _order.RemoveAt(0);
        }
        // A throwing save callback is swallowed, so the in-memory value still changes and Set
        // still raises Changed.
        try { _save(_bySession, _order); } catch { }
    }

    /// <summary>订阅者异常（重入挂载等）绝不能把启动/状态变更路径炸了 —— 同 CloudPcControlState.Raise。</summary>
    private void Raise()
    {
        try { Changed?.Invoke(); } catch { }
    }
}
