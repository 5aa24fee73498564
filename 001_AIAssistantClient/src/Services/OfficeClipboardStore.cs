using System.IO;
using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// 表格编辑器之间的私有剪贴板快照：按 租户/用户/令牌 存取，单条与总量都有上限，
/// 超出条数或总量时先丢最早的；只在内存里。
/// </summary>
internal sealed class OfficeClipboardStore
{
    private readonly long _maxEntryBytes;
    private readonly long _maxTotalBytes;
    private readonly int _maxEntries;
    private readonly object _gate = new();
    /// <summary>
    /// The head is the oldest entry and the tail the newest. There is at most one entry per key.
    /// </summary>
    private readonly LinkedList<(string Key, string Data)> _entries = new();

    internal OfficeClipboardStore(long maxEntryBytes, long maxTotalBytes, int maxEntries)
    {
        _maxEntryBytes = maxEntryBytes;
        _maxTotalBytes = maxTotalBytes;
        _maxEntries = maxEntries;
    }

    /// <summary>
    /// The newline separators keep ("ab", "c") and ("a", "bc") from producing the same key.
    /// </summary>
    private static string Key(string tenant, string user, string token)
        => OfficeLocalFile.Hash(Encoding.UTF8.GetBytes(tenant + "\n" + user + "\n" + token));

    internal void Put(string tenant, string user, string token, string data)
    {
        // An empty token is never stored, so Read with an empty token always returns null.
        if (string.IsNullOrEmpty(token)) throw new IOException("内部剪贴板令牌无效");
        // 按 UTF-16 计字节：内存里就是这么大。
        if (data.Length * 2L > _maxEntryBytes) throw new IOException("复制内容过大，请缩小选区");
        var key = Key(tenant, user, token);
        lock (_gate)
        {
            // Copying again under the same key drops the old snapshot, so the new one moves to the
            // tail as the newest.
            for (var node = _entries.First; node != null; node = node.Next)
                if (node.Value.Key == key) { _entries.Remove(node); break; }
            _entries.AddLast((key, data));
            // Eviction starts at the head. The new entry at the tail goes only after every older
            // entry is gone.
            while (_entries.Count > _maxEntries || _entries.Sum(e => e.Data.Length * 2L) > _maxTotalBytes)
                _entries.RemoveFirst();
        }
    }

    internal string? Read(string tenant, string user, string token)
    {
        var key = Key(tenant, user, token);
        lock (_gate)
        {
            foreach (var entry in _entries) if (entry.Key == key) return entry.Data;
            return null;
        }
    }
}
