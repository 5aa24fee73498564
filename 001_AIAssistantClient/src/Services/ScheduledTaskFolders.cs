/*
 * Keeps a lock-guarded map from scheduled-task session id to a folder, a registration count and an
 * expiry time. Lookup returns the (Known, Folder) pair that NativeCallScope.Resolve takes as its
 * scheduled argument. Register and Release are meant to be paired per run. The expiry, checked
 * only in Lookup, limits how long an unreleased entry counts as known. The clock can be injected
 * so expiry can be driven from tests.
 */
namespace AIAssistantClient.Services;

/// <summary>
/// 定时任务会话的「拥有文件夹」登记表。
///
/// <para>同一会话重复登记会累加计数并延长过期时间；释放时计数降到 0 即移除。
/// 登记设有保险 TTL，过期条目在查询时被清掉。可注入时钟以便测试。</para>
/// </summary>
public sealed class ScheduledTaskFolders
{
    /// <summary>生产单例。</summary>
    public static ScheduledTaskFolders Shared { get; } = new();

    /// <summary>服务端单轮执行的时长上限。</summary>
    public static readonly System.TimeSpan ServerTurnCeiling = System.TimeSpan.FromSeconds(2520);

    /// <summary>登记的兜底过期时长，始终高于服务端单轮执行上限。</summary>
    public static readonly System.TimeSpan Lifetime = ServerTurnCeiling + System.TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keyed by session id with ordinal comparison. Folder is never null here; a missing folder is
    /// stored as "".
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (string Folder, int Count, System.DateTime ExpiresUtc)> _entries
        = new System.Collections.Generic.Dictionary<string, (string Folder, int Count, System.DateTime ExpiresUtc)>(System.StringComparer.Ordinal);

    // 整段进出都在同一把锁下，避免读到写到一半的条目。
    private readonly object _lock = new();

    private readonly System.Func<System.DateTime> _utcNow;

    /// <summary>
    /// Without an injected clock, expiry uses DateTime.UtcNow.
    /// </summary>
    public ScheduledTaskFolders(System.Func<System.DateTime>?utcNow = null) => _utcNow = utcNow ?? (() => System.DateTime.UtcNow);

    /// <summary>
    /// 登记一个定时任务会话的文件夹。
    /// </summary>
    public void Register(string? sessionId, string? folder)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (_lock)
        {
            // Lifetime is 2520 s plus 5 minutes, so a new registration expires 47 minutes from
            // now.
            var expires = _utcNow() + Lifetime;
            // An expired entry is replaced with count 1 rather than incremented, so unreleased
            // counts from old runs do not carry over.
            if (_entries.TryGetValue(sessionId, out var prev) && prev.ExpiresUtc > _utcNow())
            {
                // The latest folder wins, and expiry keeps the later of the old and new times. A
                // null folder becomes "", which Resolve refuses.
                _entries[sessionId] = (folder ?? "", prev.Count + 1, prev.ExpiresUtc > expires ? prev.ExpiresUtc : expires);
            }
            else
            {
                _entries[sessionId] = (folder ?? "", 1, expires);
            }
        }
    }

    /// <summary>释放（任务退出）。计数降到 0 时移除。</summary>
    public void Release(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (_lock)
        {
            if (!_entries.TryGetValue(sessionId, out var e)) return;
            // Release ignores expiry: an entry with count 1 or less is removed, otherwise the
            // count drops by one.
            if (e.Count <= 1) _entries.Remove(sessionId);
            else _entries[sessionId] = (e.Folder, e.Count - 1, e.ExpiresUtc);
        }
    }

    /// <summary>查询：返回 (Known, Folder)。过期条目在查询时被清掉。</summary>
    public (bool Known, string? Folder) Lookup(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return (false, null);
        lock (_lock)
        {
            if (!_entries.TryGetValue(sessionId, out var e)) return (false, null);
            // An expiry exactly equal to now counts as expired, and the entry is removed
            // regardless of its count.
            if (e.ExpiresUtc <= _utcNow())
            {
                _entries.Remove(sessionId);
                return (false, null);
            }
            return (true, e.Folder);
        }
    }
}
