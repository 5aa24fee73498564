/*
 * Lists a project folder's files for the sidebar, newest first, with per-file summaries attached
 * from .swork/index.json, and caches one result per folder. Load normalizes the folder into a
 * cache key, shares one lazily run scan among concurrent callers of that key, and publishes
 * finished results to a second map that TryGetCached reads without ever starting a scan. LoadCore
 * walks the tree in Scan, sorts and cuts the list to MaxFiles, and then merges summaries from
 * ReadSummaries. The two maps and the insertion queue are shared static state, bounded to about 32
 * folders by evicting the oldest entries first.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>
/// 项目文件列表：给侧栏折叠卡"文件"用。扫 folder 下所有文件（跳过 SkipDirs），按 mtime 倒序返回包含 rel（相对路径）、cleanPath（绝对路径）、name、mtime、size、summary（来自 .swork/index.json）。
///
/// 跟 <c>ProjectWorkIndexer</c> 的关系：复用它的 SKIP_DIRS 命名约定，但单独一个静态类而不是 Python。
/// - Python 端的 <c>ProjectWorkIndexer.build_work_index</c> 是 LLM 重活（按文件摘要 + 倒排），纯扫描成本高且用户最关注"实时列表"
/// - 侧栏列出每次开项目 + 每次 mtime 变化都要扫，所以走 C# 不需要 Python 子进程
/// - summary 来自 index.json（如果 indexer 已经跑过的话），没有就为 null
///
/// MaxFiles=400 与 Python 端对齐，超过 → 返回 truncated 标记让前端提示"仅显示前 400 个"。
/// </summary>
public static class ProjectFilesScanner
{
    /// <summary>单次扫描返回的最大文件数（与 Python ProjectWorkIndexer.load_work_index 限额对齐）。</summary>
    public const int MaxFiles = 400;

    /// <summary>
    /// Matched by bare directory name at any depth and ignoring case, so "Build" or "BIN" anywhere
    /// in the tree is also pruned.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".swork", ".git", ".svn", "node_modules", "__pycache__", ".venv", "venv",
        "build", "dist", ".build", "Pods", ".idea", ".vscode", "DerivedData",
        "bin", "obj",
    };

    /// <summary>列表不下钻的目录名（项目快照也按它跳过）。</summary>
    internal static bool IsSkippedDir(string name) => SkipDirs.Contains(name);

    /// <summary>
    /// One Lazy per normalized folder key, so callers that arrive during a scan wait on the same
    /// run instead of starting another.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<ScanResult>> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only results that finished while their Lazy was still the current entry, so readers
    /// never block on a scan in progress.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ScanResult> CompletedCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records entries in creation order for eviction; it can hold entries already removed by a
    /// refresh or a failure, and TrimCache discards those.
    /// </summary>
    private static readonly ConcurrentQueue<(string Key, Lazy<ScanResult> Entry)> CacheOrder = new();
    private const int MaxCachedFolders = 32;

    /// <summary>单次扫描返回。Items = 文件列表；Truncated = 超 MaxFiles 时为 true；Total = 实际扫到的总数（含被 truncate 掉的）。</summary>
    public sealed record ScanResult(List<ProjectFileItem> Items, bool Truncated, int Total);

    /// <summary>
    /// Never starts a scan: a folder whose scan is still running or has failed reports false.
    /// </summary>
    public static bool TryGetCached(string folder, out ScanResult result)
    {
        result = null!;
        var key = NormalizeFolder(folder);
        if (key.Length > 0 && CompletedCache.TryGetValue(key, out var completed))
        {
            result = completed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// With forceRefresh both maps are cleared first, so the GetOrAdd below installs a new Lazy and
    /// the folder is rescanned.
    /// </summary>
    public static ScanResult Load(string folder, bool forceRefresh = false)
    {
        var key = NormalizeFolder(folder);
        if (key.Length == 0)
        {
            return new ScanResult(new List<ProjectFileItem>(), false, 0);
        }
        if (forceRefresh)
        {
            Cache.TryRemove(key, out _);
            CompletedCache.TryRemove(key, out _);
        }
        var entry = new Lazy<ScanResult>(() => LoadCore(key), LazyThreadSafetyMode.ExecutionAndPublication);
        var cached = Cache.GetOrAdd(key, entry);
        // Only the caller whose new Lazy won the GetOrAdd race records it for eviction, so each
        // entry is queued once.
        if (ReferenceEquals(cached, entry))
        {
            CacheOrder.Enqueue((key, cached));
            TrimCache();
        }
        try
        {
            var result = cached.Value;
            // Publishes only if this Lazy is still the cached entry; a refresh or eviction during
            // the scan would otherwise let an older result overwrite a newer one.
            if (Cache.TryGetValue(key, out var current) && ReferenceEquals(current, cached))
            {
                CompletedCache[key] = result;
            }
            return result;
        }
        catch
        {
            // Lazy caches the exception, so the entry is dropped (only if still current) to let
            // the next call retry.
            if (RemoveEntry(key, cached))
            {
                CompletedCache.TryRemove(key, out _);
            }
            throw;
        }
    }

    private static ScanResult LoadCore(string folder)
    {
        var (items, truncated, total) = Scan(folder);
        var summaryMap = ReadSummaries(folder);
        if (summaryMap.Count > 0)
        {
            for (var i = 0; i < items.Count; i++)
            {
                var rel = items[i].Rel;
                // Tries the relative path as is, then with backslashes turned into slashes, e.g.
                // "src\a.py" becomes "src/a.py"; the lookup ignores case.
                if (summaryMap.TryGetValue(rel, out var s) || summaryMap.TryGetValue(rel.Replace('\\', '/'), out s))
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        items[i] = items[i] with { Summary = s };
                    }
                }
            }
        }
        return new ScanResult(items, truncated, total);
    }

    /// <summary>
    /// Trailing separators are trimmed so that "C:\proj\" and "C:\proj" share a key; a bare root
    /// such as "C:\" is kept whole, because trimming it to "C:" would name a different path.
    /// </summary>
    private static string NormalizeFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return string.Empty;
        }
        try
        {
            var full = Path.GetFullPath(folder);
            var root = Path.GetPathRoot(full);
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // GetFullPath threw on an invalid path, so the trimmed raw text becomes the key.
            return folder.Trim();
        }
    }

    private static void TrimCache()
    {
        // Stops early if the queue empties, so the map can briefly stay above the limit.
        while (Cache.Count > MaxCachedFolders && CacheOrder.TryDequeue(out var oldest))
        {
            if (RemoveEntry(oldest.Key, oldest.Entry))
            {
                CompletedCache.TryRemove(oldest.Key, out _);
            }
        }
    }

    private static bool RemoveEntry(string key, Lazy<ScanResult> entry)
    {
        // Removes atomically and only while the key still maps to this exact Lazy, so a newer
        // entry put in by a refresh is left alone.
        return ((ICollection<KeyValuePair<string, Lazy<ScanResult>>>)Cache).Remove(new KeyValuePair<string, Lazy<ScanResult>>(key, entry));
    }

    /// <summary>
    /// Walks depth-first with a stack of paths relative to folder, with the empty string standing
    /// for the root; directories that cannot be listed are skipped silently.
    /// </summary>
    private static (List<ProjectFileItem> Items, bool Truncated, int Total) Scan(string folder)
    {
        var results = new List<ProjectFileItem>();
        var total = 0;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return (results, false, 0);
        }

        var stack = new Stack<string>();
        stack.Push(string.Empty);

        while (stack.Count > 0)
        {
            var rel = stack.Pop();
            var current = rel.Length == 0 ? folder : Path.Combine(folder, rel);
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(current);
            }
            catch
            {
                continue;
            }

            foreach (var full in entries)
            {
                var name = Path.GetFileName(full);
                // Any file or directory whose name starts with a dot is skipped, whether or not it
                // is in SkipDirs.
                if (name.StartsWith(".", StringComparison.Ordinal)) continue;

                var childRel = rel.Length == 0 ? name : Path.Combine(rel, name);
                try
                {
                    if (Directory.Exists(full))
                    {
                        if (!SkipDirs.Contains(name)) stack.Push(childRel);
                        continue;
                    }
                    var fi = new FileInfo(full);
                    // The entry may have vanished between listing and this check.
                    if (!fi.Exists) continue;
                    total++;
                    results.Add(new ProjectFileItem(childRel, full, fi.Length, fi.LastWriteTime, null));
                }
                catch
                {
                    continue;
                }
            }
        }

        // The sort comes before truncation so that the newest files are kept: with 650 files,
        // Items holds the 400 newest, Truncated is true and Total is 650.
        results.Sort((a, b) => b.Mtime.CompareTo(a.Mtime)); // 新→旧
        var truncated = results.Count > MaxFiles;
        if (truncated)
        {
            results = results.Take(MaxFiles).ToList();
        }
        return (results, truncated, total);
    }

    /// <summary>
    /// 读 <c>.swork/index.json</c> 拿每文件的 summary（由 Python ProjectWorkIndexer 在 LLM 流水线里写）。
    /// 文件不存在或解析失败 → 返回空字典，调用方走"summary null"分支。
    /// </summary>
    private static Dictionary<string, string> ReadSummaries(string folder)
    {
        // Keys are the top-level property names of index.json, taken to be relative paths; entries
        // that are not objects or have a blank summary are skipped.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var indexPath = Path.Combine(folder, ".swork", "index.json");
            if (!File.Exists(indexPath)) return dict;
            using var doc = JsonDocument.Parse(File.ReadAllText(indexPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return dict;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                if (prop.Value.TryGetProperty("summary", out var summary) && summary.ValueKind == JsonValueKind.String)
                {
                    var s = summary.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        dict[prop.Name] = s!;
                    }
                }
            }
        }
        catch
        {
            // index.json 损坏/被并发写（indexer 跑一半）→ 静默返回空字典
        }
        return dict;
    }
}
