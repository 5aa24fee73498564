/*
 * Keeps, per binding, a JSON-backed ledger of files last known to match the cloud, plus a separate
 * map of files the local selector deliberately skipped. Load builds an instance from disk and
 * falls back to an empty ledger on any mismatch or read error, while InMemory builds one whose
 * Save and Delete never touch disk. Every instance member that reads or changes the two maps takes
 * the single lock _gate. Callers change the maps through Put, Remove, PutSkipped, ReplaceSkipped
 * and RetainOnly, then Save writes a copy through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Services;

/// <summary>一份本机实有文件的台账：相对路径 · 大小 · 修改时间（ms）· sha256。</summary>
public sealed record PersonaLocalFile(string Rel, long Size, long MtimeMs, string Sha256);

/// <summary>
/// 一份被本机选择器故意不收的文件。记在状态里才是对称的，否则每次对账都把它误判成「云端多出来的」。
/// </summary>
public sealed record PersonaSkippedFile(string Rel, long Size, long MtimeMs, string Reason);

/// <summary>
/// 这台电脑上「上一次和云端一致」时的文件台账。不是缓存，是增量对账的前提：
/// 没有它，对账无从得知「本机这份没改」和「本机这份刚被改了」的区别。
///
/// 按绑定各存一份（不串台）；路径相对维度根目录，统一 `/` 分隔。
/// 只记已经收进台账的文件——被规则排除的不记，排除规则一变就该重新评估它们。
/// 两份状态的分工：<c>files</c> 是对账的前提、决不因「会导致上云」而被删；
/// <c>skipped</c> 纯粹是判断的缓存，只用来省一次读文件哈希、不给界面用，损坏/丢失也无妨。
/// </summary>
public sealed class PersonaLocalState
{
    public long BindingId { get; }
    public string Root { get; }

    /// <summary>
    /// Guards both maps, and readers must lock too because ReplaceSkipped swaps _skipped for a new
    /// map.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys are root-relative paths compared ordinally, so "a.md" and "A.md" are distinct entries.
    /// </summary>
    private Dictionary<string, Entry> _files = new(StringComparer.Ordinal);
    private Dictionary<string, SkippedEntry> _skipped = new(StringComparer.Ordinal);
    private readonly string? _path;

    private PersonaLocalState(long bindingId, string root, string? path)
    {
        BindingId = bindingId;
        Root = root;
        _path = path;
    }

    /// <summary>不落盘的空台账：开发预览、异常兜底用，行为上等同「云端之外的一切都算新增」。</summary>
    public static PersonaLocalState InMemory(long bindingId, string root) => new(bindingId, root, null);

    /// <summary>读状态。读不出来就给一份空的——状态丢了是合法的，不是错误（见类注释）。</summary>
    public static PersonaLocalState Load(string path, long bindingId, string root, Action<string>? warn = null)
    {
        var state = new PersonaLocalState(bindingId, root, path);
        try
        {
            if (File.Exists(path))
            {
                var doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(path));
                // A document written for another binding or root is discarded rather than merged,
                // since its entries would describe other files.
                if (doc == null || doc.BindingId != bindingId || !PersonaLocalFilter.SameRoot(doc.Root, root))
                {
                    warn?.Invoke($"本机状态与绑定对不上，按空状态重来 binding={bindingId}");
                }
                else
                {
                    // A null "files" or "skipped" property yields an empty map, and the copy fixes
                    // the key comparer to ordinal.
                    state._files = new Dictionary<string, Entry>(doc.Files ?? new(), StringComparer.Ordinal);
                    state._skipped = new Dictionary<string, SkippedEntry>(doc.Skipped ?? new(), StringComparer.Ordinal);
                }
            }
        }
        catch (Exception ex)
        {
            // Any I/O or JSON failure is only reported through warn, and the empty state is still
            // returned.
            warn?.Invoke($"本机状态读不出来，按空状态重来 binding={bindingId} err={ex.Message}");
        }
        return state;
    }

    public void Save(Action<string>? warn = null)
    {
        if (_path == null) return;
        Doc doc;
        lock (_gate)
        {
            // Both maps are copied under the lock, so serialization and file I/O below run without
            // holding it and cannot observe a half-applied change.
            doc = new Doc
            {
                BindingId = BindingId,
                Root = Root,
                Files = new Dictionary<string, Entry>(_files, StringComparer.Ordinal),
                Skipped = new Dictionary<string, SkippedEntry>(_skipped, StringComparer.Ordinal),
            };
        }
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to a sibling .tmp and then moving it with overwrite means a failed write
            // leaves the previous file at _path instead of a truncated one.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc));
            File.Move(tmp, _path, true);
        }
        catch (Exception ex)
        {
            // Failures are only reported and the in-memory maps stay as they are, so a later Save
            // can try again.
            warn?.Invoke($"本机状态写不进去 binding={BindingId} err={ex.Message}");
        }
    }

    /// <summary>解绑时把台账整个忘掉。</summary>
    public void Delete()
    {
        lock (_gate) { _files.Clear(); _skipped.Clear(); }
        if (_path == null) return;
        // Memory is cleared even if deleting the file fails, and that failure is swallowed.
        try { if (File.Exists(_path)) File.Delete(_path); } catch (Exception) { }
    }

    public int Count { get { lock (_gate) return _files.Count; } }

    public bool TryGet(string rel, out Entry entry)
    {
        lock (_gate) return _files.TryGetValue(rel, out entry!);
    }

    /// <summary>可复用的 sha256——仅当大小与修改时间都没变时才值得省下一次哈希。</summary>
    public string? ReusableSha(string rel, long size, long mtimeMs)
    {
        // Reuse needs an exact size and mtime match and a 64-character hash, so an empty or
        // malformed stored hash forces a rehash; e.g. size 10 and mtime 5 against a stored 10 and
        // 6 returns null.
        lock (_gate)
            return _files.TryGetValue(rel, out var e) && e.Size == size && e.MtimeMs == mtimeMs && e.Sha256.Length == 64
                ? e.Sha256 : null;
    }

    /// <summary>落在某相对目录下的记录（用于删除整个文件夹时把它们一并忘掉）。已记的「故意不收」随它走。</summary>
    public List<string> KeysUnder(string relDir)
    {
        // Normalizing to exactly one trailing slash makes "docs" and "docs/" both give "docs/",
        // and keeps "docs2/x" from matching.
        var prefix = relDir.TrimEnd('/') + "/";
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        lock (_gate)
        {
            // Prefix matching ignores case even though the maps are ordinal, so relDir "docs" also
            // returns "Docs/a.md".
            foreach (var k in _files.Keys) if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) keys.Add(k);
            foreach (var k in _skipped.Keys) if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) keys.Add(k);
        }
        // The sorted set merges a key found in both maps into one entry and returns all keys in
        // ordinal order.
        return keys.ToList();
    }

    public int SkippedCount { get { lock (_gate) return _skipped.Count; } }

    public bool TryGetSkipped(string rel, out SkippedEntry entry)
    {
        lock (_gate) return _skipped.TryGetValue(rel, out entry!);
    }

    /// <summary>本机所有「故意不收」的相对路径。文件夹被一并删掉时，不产生 DELETE 也得把这些登记一起忘掉。</summary>
    public List<string> SkippedKeys() { lock (_gate) return new List<string>(_skipped.Keys); }

    public void PutSkipped(PersonaSkippedFile f)
    {
        lock (_gate) _skipped[f.Rel] = new SkippedEntry { Size = f.Size, MtimeMs = f.MtimeMs, Reason = f.Reason };
    }

    /// <summary>把这个文件挪进「故意不收」之外：它收进台账了，台账才是它的权威状态。</summary>
    public void RemoveSkipped(string rel) { lock (_gate) _skipped.Remove(rel); }

    /// <summary>整本替换「故意不收」——每次对账都按同一套判断重新得到全量，状态不该跟着累积。</summary>
    public void ReplaceSkipped(IEnumerable<PersonaSkippedFile> all)
    {
        lock (_gate)
        {
            // A fresh map replaces the old one, so entries absent from all disappear, and if all
            // repeats a path its last item wins.
            _skipped = new Dictionary<string, SkippedEntry>(StringComparer.Ordinal);
            foreach (var f in all) _skipped[f.Rel] = new SkippedEntry { Size = f.Size, MtimeMs = f.MtimeMs, Reason = f.Reason };
        }
    }

    public List<string> Keys() { lock (_gate) return new List<string>(_files.Keys); }

    public void Put(PersonaLocalFile f)
    {
        lock (_gate) _files[f.Rel] = new Entry { Size = f.Size, MtimeMs = f.MtimeMs, Sha256 = f.Sha256 };
    }

    public void Remove(string rel) { lock (_gate) _files.Remove(rel); }

    /// <summary>只保留给定集合里的记录（用于整表删除后把剩下的登记全部忘掉）。</summary>
    public void RetainOnly(ISet<string> rels)
    {
        lock (_gate)
        {
            // Iterates over a copy of the keys so removals do not touch the collection being
            // enumerated; only _files is pruned and _skipped is left as is.
            foreach (var k in new List<string>(_files.Keys))
                if (!rels.Contains(k)) _files.Remove(k);
        }
    }

    public sealed class Entry
    {
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("mtime")] public long MtimeMs { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// 一个被本机选择器**故意不收**的文件，连同它当时的大小/修改时间。
    ///
    /// 为什么要记在状态里而不只是「通不过就跳过」：选择器的规则一变（比如把 `dist/`、`build/`
    /// 加进默认排除），已经通不过的文件就**自己**变成「故意不收」，而不是新出现的、要处理的文件。
    /// 不记下它们就会每次对账都把它们当成「云端有、本机没有」——被识别成 DELETE，只会被拒绝、
    /// 刷一次警告；更糟的是它已经有自动删除了，那就是一条反复自己毁自己、怎么恢复都回不到一致的路。
    /// 只记状态，不记 sha256——它一旦变成收得进去的，下一轮就不再是它了。
    /// </summary>
    public sealed class SkippedEntry
    {
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("mtime")] public long MtimeMs { get; set; }
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    }

    private sealed class Doc
    {
        [JsonPropertyName("v")] public int V { get; set; } = 1;
        [JsonPropertyName("bindingId")] public long BindingId { get; set; }
        [JsonPropertyName("root")] public string Root { get; set; } = "";
        /// <summary>
        /// Files defaults to an empty ordinal map while Skipped defaults to null, and Load treats
        /// either null as empty.
        /// </summary>
        [JsonPropertyName("files")] public Dictionary<string, Entry>? Files { get; set; } = new(StringComparer.Ordinal);
        [JsonPropertyName("skipped")] public Dictionary<string, SkippedEntry>? Skipped { get; set; }
    }
}
