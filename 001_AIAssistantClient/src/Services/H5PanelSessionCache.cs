/*
 * Keeps the H5 panel (url and title) last shown in each chat session, grouped by tenant in memory
 * and mirrored to a JSON file. The host supplies closures for the current tenant and for reading
 * and replacing the displayed card. WriteBackDisplayed stores what is on screen for a session, and
 * ShowFor hands the stored card, or null, back for display. Every lookup goes through Bucket under
 * _gate, so the tenant bucket stays fixed after the first non-empty tenant read until
 * HideForTenantSwitch or ClearAll unpins it. Each Save rewrites the whole file.
 */
using System.IO;
using System.Text.Json;

namespace AIAssistantClient.Services;

// ───────────────────────────────────────────────────── 会话级 H5 面板缓存
//
// 每个会话独立地记住自己上次打开的 H5 面板（url + 显名），切会话时 H5 面板
// 跟着一起换、不再残留。
//
// 落盘形状（按 tenant 分桶）：
//
//   {"version":2,"tenants":{"<tenant>":{"<sessionId>":{"url":...,"title":...}}}}
//
// 文件不存在 / 旧格式 / 损坏时从空缓存开始；旧格式被丢弃后立即按 v2 形状写回。

/// <summary>
/// 不可变卡片数据（record 的值相等语义）。
/// </summary>
public sealed record H5PanelEntry(string Url, string Title, string? BfpToken = null);

/// <summary>
/// 会话 → 上次打开的 H5 面板的<b>纯存储层</b>。
///
/// 当前租户桶的解析：<c>_pinnedTenant</c> 非空时直接使用；否则读取一次
/// <c>CurrentTenant</c>，非空就钉住。读不到租户时使用 <see cref="DefaultTenant"/>，且不钉住。
/// 只有 <c>HideForTenantSwitch</c> 与 <c>ClearAll</c> 会解钉。
/// </summary>
public sealed class H5PanelSessionCache
{
    /// <summary>
    /// 解析不出租户时使用的 tenant 键。
    /// </summary>
    public const string DefaultTenant = "_default";

    /// <summary>当前落盘格式版本；旧格式读取时被丢弃。</summary>
    private const int FormatVersion = 2;

    private readonly string _filePath;

    // 返回当前租户 id 的读取闭包（构造方注入）。
    private readonly Func<string?> _currentTenant;

    // 当前显示的卡片的读取 / 写回闭包。
    private readonly Func<H5PanelEntry?> _getDisplayed;
    private readonly Action<H5PanelEntry?> _setDisplayed;

    /// <summary>
    /// Guards _byTenant and _pinnedTenant; the display closures are called outside this lock.
    /// </summary>
    private readonly object _gate = new();

    // tenantId → sessionId → 卡片。
    private readonly Dictionary<string, Dictionary<string, H5PanelEntry>> _byTenant;

    // 首次解析出非空租户后钉住的桶名；null = 尚未钉住。
    private string? _pinnedTenant;

    /// <summary>构造缓存并从磁盘加载。</summary>
    /// <param name="filePath">会话缓存的本地路径。</param>
    /// <param name="currentTenant">返回当前租户 id 的读取闭包（构造方注入）。</param>
    /// <param name="getDisplayed">
    /// 读取当前显示卡片的闭包（`null` 表示无）。
    /// WriteBackDisplayed / HideForTenantSwitch 使用。
    /// </param>
    /// <param name="setDisplayed">
    /// 写回当前显示卡片的闭包；传入完整卡片或 null。ShowFor /
    /// HideForTenantSwitch / ClearAll 使用。
    /// </param>
    public H5PanelSessionCache(
        string filePath,
        Func<string?> currentTenant,
        Func<H5PanelEntry?> getDisplayed,
        Action<H5PanelEntry?> setDisplayed)
    {
        _filePath = filePath;
        _currentTenant = currentTenant;
        _getDisplayed = getDisplayed;
        _setDisplayed = setDisplayed;

        bool discardedLegacy;
        _byTenant = Load(filePath, out discardedLegacy);

        // 旧格式被丢弃时就地写回 v2 形状。
        lock (_gate)
        {
            // Resolving the bucket here pins the tenant during construction when one is already
            // known.
            Bucket();
            if (discardedLegacy)
                Persist();
        }
    }

    /// <summary>公开只读：当前桶名。</summary>
    public string ActiveTenant { get { lock (_gate) return Bucket(); } }

    /// <summary>当前桶里的条目数。</summary>
    public int Count { get { lock (_gate) return Current().Count; } }

    /// <summary>
    /// 每个会话粒度读取单张卡片。
    /// </summary>
    /// <param name="sessionId">会话 id。</param>
    /// <returns>命中则返回卡片，否则 <c>null</c>。</returns>
    public H5PanelEntry? Get(string sessionId)
    {
        lock (_gate)
        {
            // Only the current tenant's bucket is searched; the same session id stored under
            // another tenant is not found.
            return Current().GetValueOrDefault(sessionId);
        }
    }

    /// <summary>
    /// 每个会话粒度存储/清除单张卡片，并立即落盘。
    /// </summary>
    /// <param name="sessionId">会话 id。</param>
    /// <param name="entry">要存的卡片；<c>null</c> 表示清除该条。</param>
    public void Save(string sessionId, H5PanelEntry? entry)
    {
        // Null or empty ids are ignored, so HideForTenantSwitch with a null current session writes
        // nothing.
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (_gate)
        {
            var byS = Current();
            if (entry != null) byS[sessionId] = entry;
            else byS.Remove(sessionId);
            Persist();
        }
    }

    /// <summary>
    /// 把当前显示的卡片写回该会话；当前没有显示的卡片时清除该会话的条目。
    /// </summary>
    public void WriteBackDisplayed(string sessionId)
    {
        Save(sessionId, _getDisplayed());
    }

    /// <summary>会话级缓存命中——把卡片交还去显示（未命中时传 null）。</summary>
    public void ShowFor(string sessionId)
    {
        _setDisplayed(Get(sessionId));
    }

    /// <summary>
    /// 切租户：先把当前显示的卡片写回当前会话，再<b>清除 _pinnedTenant</b>，
    /// 让下一次读 Bucket() 看到新租户，最后隐藏面板。
    /// </summary>
    public void HideForTenantSwitch(string? currentSessionId)
    {
        // The write-back has to run while the old tenant is still pinned; unpinning first would
        // file the card under the new tenant's bucket.
        WriteBackDisplayed(currentSessionId!);
        lock (_gate)
        {
            _pinnedTenant = null;
        }
        _setDisplayed(null);
    }

    /// <summary>
    /// 清空所有桶并在返回前同步删除缓存文件。
    /// </summary>
    public void ClearAll()
    {
        lock (_gate)
        {
            _byTenant.Clear();
            _pinnedTenant = null;
            try
            {
                // If the delete fails, the file stays on disk until the next Persist overwrites it
                // with the now empty state.
                if (File.Exists(_filePath)) File.Delete(_filePath);
            }
            catch (IOException) { /* 只读 / 被锁——忽略 */ }
            catch (UnauthorizedAccessException)
            {
                // 权限不足——同样忽略。
            }
        }
        // The display is cleared after _gate is released, as in ShowFor and HideForTenantSwitch.
        _setDisplayed(null);
    }

    /// <summary>只读返回某租户的 dict 快照（每次都从磁盘读，不依赖内存状态）。</summary>
    public static IReadOnlyDictionary<string, H5PanelEntry> PeekBucket(string filePath, string tenant)
    {
        // Loads a fresh copy from disk, so the returned dictionary shares nothing with any live
        // cache; a missing file or tenant yields an empty map.
        var all = Load(filePath, out _);
        return all.TryGetValue(tenant, out var d)
            ? d
            : (IReadOnlyDictionary<string, H5PanelEntry>)new Dictionary<string, H5PanelEntry>();
    }

    // 当前桶名：
    //   1. `_pinnedTenant` 非空 → 原样返回。
    //   2. 否则读取 `CurrentTenant` 一次；非空则钉住并返回。
    //   3. 为空 → DefaultTenant（不钉住）。
    private string Bucket()
    {
        if (_pinnedTenant != null) return _pinnedTenant;
        // Trimming makes " acme " and "acme" share a bucket. A whitespace-only id falls through to
        // DefaultTenant without pinning, so the tenant closure is asked again on the next call.
        var t = _currentTenant()?.Trim();
        if (string.IsNullOrEmpty(t)) return DefaultTenant;
        _pinnedTenant = t;
        return t;
    }

    private Dictionary<string, H5PanelEntry> Current()
    {
        var bucket = Bucket();
        // Buckets are created on first access, and empty ones are left out by Persist.
        if (!_byTenant.TryGetValue(bucket, out var d))
            _byTenant[bucket] = d = new Dictionary<string, H5PanelEntry>();
        return d;
    }

    /// <summary>
    /// 从 <paramref name="filePath"/> 加载 v2 形状。
    /// 旧格式没有租户归属、无法迁移：返回空 dict 并置 discardedLegacy=true。
    /// </summary>
    private static Dictionary<string, Dictionary<string, H5PanelEntry>> Load(
        string filePath, out bool discardedLegacy)
    {
        discardedLegacy = false;
        var outer = new Dictionary<string, Dictionary<string, H5PanelEntry>>();
        try
        {
            if (!File.Exists(filePath)) return outer;
            var raw = File.ReadAllText(filePath);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // 不是 {"version":2,"tenants":{...}} 的形状：按旧格式丢弃。
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var ver)
                || ver.ValueKind != JsonValueKind.Number
                || ver.GetInt32() != FormatVersion
                || !root.TryGetProperty("tenants", out var tenants)
                || tenants.ValueKind != JsonValueKind.Object)
            {
                discardedLegacy = true;
                return outer;
            }
            foreach (var tProp in tenants.EnumerateObject())
            {
                // Non-object tenant or session values are skipped rather than failing the whole
                // load.
                if (tProp.Value.ValueKind != JsonValueKind.Object) continue;
                var bucket = new Dictionary<string, H5PanelEntry>();
                foreach (var sProp in tProp.Value.EnumerateObject())
                {
                    if (sProp.Value.ValueKind != JsonValueKind.Object) continue;
                    string? url = sProp.Value.TryGetProperty("url", out var u) ? u.GetString() : null;
                    string? title = sProp.Value.TryGetProperty("title", out var tt) ? tt.GetString() : null;
                    // Entries whose url or title is missing or JSON null are dropped. BfpToken is
                    // never restored, because Persist does not write it.
                    if (url != null && title != null)
                        bucket[sProp.Name] = new H5PanelEntry(url, title, BfpToken: null);
                }
                outer[tProp.Name] = bucket;
            }
        }
        catch (Exception)
        {
            // 损坏的 json / 权限问题——状态保持为空。
            outer.Clear();
        }
        return outer;
    }

    /// <summary>
    /// 把全部非空桶持久化到底层文件（只写 url 与 title）。
    /// </summary>
    private void Persist()
    {
        try
        {
            // The parent folder is created first so that writing works even when the folder does
            // not exist yet.
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var outer = new Dictionary<string, object?>
            {
                ["version"] = FormatVersion,
                // 空桶不落盘。
                ["tenants"] = _byTenant
                    .Where(kv => kv.Value.Count > 0)
                    .ToDictionary(
                        kv => kv.Key,
                        kv => kv.Value.ToDictionary(
                            e => e.Key,
                            e => new Dictionary<string, string?>
                            {
                                ["url"] = e.Value.Url,
                                ["title"] = e.Value.Title,
                            }))
            };
            var jsonText = JsonSerializer.Serialize(outer);
            // The file is rewritten in full on every call; for example, one bucket holding a
            // session plus one empty bucket produce a tenants object with only the first tenant.
            File.WriteAllText(_filePath, jsonText);
        }
        catch (Exception)
        {
            // 写盘失败时缓存仍保留在内存里。
        }
    }
}
