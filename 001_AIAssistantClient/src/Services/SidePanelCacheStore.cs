/*
 * Saves side-panel tab groups, keyed by owner, into one JSON file that holds a separate bucket per
 * tenant. Load builds the store for one tenant. It reads the file root through ReadRoot and parses
 * that tenant's bucket all-or-nothing through TryParseBucket. If the bucket is missing or
 * malformed, it migrates the tenant's entries from the legacy H5 panel cache and writes them back.
 * After loading, reads use only the in-memory dictionary. Set edits the dictionary and calls
 * Persist, which rereads the file, replaces only this tenant's bucket and overwrites the whole
 * file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 侧栏面板一张标签的快照。
/// <c>Isolated</c> 缺省为 false，落盘时只有 true 才写。
/// </summary>
public sealed record SidePanelTabSnapshot(
    string Key,
    SidePanelKind Kind,
    string Url,
    string Title,
    SidePanelOpener Opener,
    bool Isolated = false);

/// <summary>
/// 一个归属者名下的一整组标签：几张、哪张亮着、整组是否可见。
/// </summary>
public sealed record SidePanelOwnerSnapshot(
    IReadOnlyList<SidePanelTabSnapshot> Tabs,
    string? ActiveKey,
    bool Visible);

/// <summary>
/// 侧栏标签目录的落盘。单文件、按租户分桶；
/// 内存里是这一桶的一份拷贝，读取只读内存，写一律先改内存再整文件覆盖。
///
/// 读失败不抛、不报错：记一条去向、按没有处理。
/// 单次写磁盘失败吞掉不重试，内存里的决定不受影响。
/// </summary>
public sealed class SidePanelCacheStore
{
    /// <summary>文件格式版本，和老 H5 那份文件撞了 1 没关系，两份文件各管各的版本。</summary>
    public const int Version = 1;

    private readonly string _filePath;
    /// <summary>
    /// Ordinal comparison, so owner keys that differ only in letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, SidePanelOwnerSnapshot> _owners = new(StringComparer.Ordinal);

    /// <summary>租户段。没登录落 <c>_default</c>，换租户由 <see cref="Load"/> 换。</summary>
    public string Tenant { get; }

    /// <summary>归属者 key → 那一组标签。只读视图，改一律走 <see cref="Set"/>。</summary>
    public IReadOnlyDictionary<string, SidePanelOwnerSnapshot> Owners => _owners;

    /// <summary>
    /// 读这一桶时留下的去向：读回来了几条、哪些没认，好定位问题。
    /// 没有要说的就是 null。
    /// </summary>
    public string? LoadNote { get; private set; }

    /// <summary>
    /// Private, so every instance comes from Load and has already been through the read or migrate
    /// step.
    /// </summary>
    private SidePanelCacheStore(string filePath, string tenant)
    {
        _filePath = filePath;
        Tenant = tenant;
    }

    /// <summary>
    /// 租户标识的正规化：空串 / 只有空白 → <c>_default</c>。
    /// </summary>
    public static string NormalizeTenant(string? tenant)
    {
        // Example: "  acme " becomes "acme", while null, "" and "   " all become "_default". Load
        // does not call this, so an untrimmed tenant names a different bucket.
        var s = tenant?.Trim();
        return string.IsNullOrEmpty(s) ? "_default" : s;
    }

    // ── 读：坏一桶只丢这一桶 ──

    /// <summary>
    /// 读文件、取这个租户的那一桶；这一桶读不出东西时，从老 H5 面板缓存里这个租户的条目迁一份过来。
    /// 永不抛、永不返回 null（全坏路径还原成空）。
    /// </summary>
    public static SidePanelCacheStore Load(string filePath, string tenant, string? legacyH5FilePath)
    {
        var store = new SidePanelCacheStore(filePath, tenant);
        var notes = new List<string>();
        var root = ReadRoot(filePath, notes);
        // A missing or unreadable file leaves root null and goes straight to migration.
        if (root?["buckets"] is JsonObject buckets && buckets[tenant] is { } node)
        {
            // A bucket that parses with an empty owners object still counts as read, so it returns
            // here without consulting the legacy cache. LoadNote then stays null.
            if (TryParseBucket(node, tenant, store._owners, out var why))
            {
                return store;
            }

            store._owners.Clear();               // 整桶丢弃，不挑着救一半
            notes.Add($"桶 {tenant} {why}，整桶丢弃");
        }

        // 只在这一桶没读出东西时迁。
        var migrated = 0;
        var droppedLive = 0;
        var legacy = H5PanelSessionCache.PeekBucket(legacyH5FilePath, tenant);

        // Ordinal ordering only makes the migration order deterministic. Persist sorts owners
        // again when writing.
        foreach (var sessionId in legacy.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var entry = legacy[sessionId];
            // A URL with no live session id migrates. Example: an entry stored under session "a"
            // whose URL names live session "b" is skipped and counted.
            var liveSid = SidePanelPaths.LiveSessionIdOf(entry.Url);
            if (liveSid != null && liveSid != sessionId)
            {
                droppedLive++;                   // 归属对不上的实时稿不迁
                continue;
            }

            // Each migrated session becomes a single Report tab opened by the server. That tab is
            // the group's active key, and the group is visible.
            var tab = new SidePanelTabSnapshot(
                SidePanelKeys.Report(sessionId), SidePanelKind.Report, entry.Url, entry.Title,
                SidePanelOpener.Server);
            store._owners[PanelOwner.Session(sessionId).StorageKey] =
                new SidePanelOwnerSnapshot(new[] { tab }, tab.Key, Visible: true);
            migrated++;
        }

        // 迁完一定写回一次，下次直接读到这一桶。
        store.Persist();
        notes.Add($"从老 H5 面板缓存迁入 {migrated} 条" + (droppedLive > 0 ? $"、丢弃归属对不上的实时稿 {droppedLive} 条" : ""));
        // On this path LoadNote is always set, since at least the migration count is recorded.
        store.LoadNote = string.Join("；", notes);
        return store;
    }

    /// <summary>根对象里 <c>v</c> 对的那份；文件不存在、IO 失败、JSON 坏都算没有、记去向。</summary>
    private static JsonObject? ReadRoot(string filePath, List<string> notes)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            // A JSON array or the literal null is rejected here. An empty file throws
            // JsonException, which is caught below.
            var root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
            if (root == null)
            {
                notes.Add("文件不是对象，当作没有");
                return null;
            }

            // "v" must be the integer 1. A string "1" or any other number rejects the whole file,
            // and Persist then rebuilds from an empty root, dropping other tenants' buckets.
            if (root["v"] is not JsonValue v || !v.TryGetValue<int>(out var ver) || ver != Version)
            {
                notes.Add("文件版本不认识，当作没有");
                return null;
            }

            return root;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            notes.Add("文件读不了（" + ex.GetType().Name + "），当作没有");
            return null;
        }
    }

    /// <summary>解一整桶：只要有一条不合规矩就算坏，由调用方整桶丢弃。</summary>
    private static bool TryParseBucket(
        JsonNode node, string tenant,
        Dictionary<string, SidePanelOwnerSnapshot> into, out string why)
    {
        why = "";
        if (node is not JsonObject obj)
        {
            why = "不是对象";
            return false;
        }

        // The recorded tenant must equal the bucket key exactly; a missing tenant field fails too.
        if (Str(obj, "tenant") != tenant)
        {
            why = "里记的租户是 " + (Str(obj, "tenant") ?? "<缺>");
            return false;
        }

        if (obj["owners"] is not JsonObject owners)
        {
            why = "缺 owners";
            return false;
        }

        foreach (var (ownerKey, ownerNode) in owners)
        {
            // The owner key must be accepted by PanelOwner.FromStorageKey, otherwise the whole
            // bucket fails.
            if (PanelOwner.FromStorageKey(ownerKey) == null
                || ownerNode is not JsonObject o || o["tabs"] is not JsonArray tabs)
            {
                why = "归属者 " + ownerKey + " 解不开";
                return false;
            }

            var list = new List<SidePanelTabSnapshot>();
            foreach (var tabNode in tabs)
            {
                if (tabNode is not JsonObject t)
                {
                    why = "归属者 " + ownerKey + " 有坏 tab";
                    return false;
                }

                var key = Str(t, "key");
                var kind = SidePanelKindInfo.Parse(Str(t, "kind"));
                var url = Str(t, "url");
                var title = Str(t, "title");
                var opener = SidePanelOpenerInfo.Parse(Str(t, "opener"));
                // Unknown kind or opener names parse to null and fail the bucket, as do non-string
                // values.
                if (key == null || kind == null || url == null || title == null || opener == null)
                {
                    why = "归属者 " + ownerKey + " 有坏 tab";
                    return false;       // 缺一项就不认这条，不当作空串混过去
                }

                // A missing or non-boolean isolated field reads as false, matching Persist writing
                // it only when true.
                var isolated = t["isolated"] is JsonValue iv && iv.TryGetValue<bool>(out var isoVal) && isoVal;
                list.Add(new SidePanelTabSnapshot(key, kind.Value, url, title, opener.Value, isolated));
            }

            var visible = o["visible"] is JsonValue vv && vv.TryGetValue<bool>(out var vvv) && vvv;
            // An owner with an empty tabs array is skipped rather than treated as bad, mirroring
            // Set removing empty groups.
            if (list.Count > 0)
            {
                // activeKey is not checked against the tab keys and may be null.
                into[ownerKey] = new SidePanelOwnerSnapshot(list, Str(o, "activeKey"), visible);
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null for absent fields and for non-string values such as numbers.
    /// </summary>
    private static string? Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    // ── 写：先改内存，再把整文件覆盖写一遍 ──

    public void Set(string ownerKey, SidePanelOwnerSnapshot? snap)
    {
        // A null snapshot or one with zero tabs removes the owner. Persist runs on every call,
        // even when nothing changed.
        if (snap is { Tabs.Count: > 0 })
        {
            _owners[ownerKey] = snap;
        }
        else
        {
            _owners.Remove(ownerKey);
        }

        Persist();
    }

    /// <summary>整个目录一次清掉（账号切换用，容忍失败）。</summary>
    public static void DeleteAll(string filePath)
    {
        try
        {
            // Only the file is removed; existing store instances keep their owners, and their next
            // Set writes them back.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// 把内存整文件写一遍。读回文件里其它租户的桶原样保留（只改自己这一桶），
    /// 读回来若认不出（坏文件）就从一份空壳重新开始。写失败吞掉：内存里的决定不受影响。
    /// </summary>
    private void Persist()
    {
        try
        {
            var notes = new List<string>();
            // Read notes are discarded here; an unreadable file simply means starting from a root
            // that holds only the version.
            var root = ReadRoot(_filePath, notes) ?? new JsonObject { ["v"] = Version };

            // A non-object buckets value is replaced by an empty object.
            var buckets = root["buckets"] as JsonObject ?? new JsonObject();
            root["buckets"] = buckets;

            var owners = new JsonObject();
            // Sorting by key keeps the file content stable regardless of dictionary insertion
            // order.
            foreach (var (ownerKey, snap) in _owners.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var tabs = new JsonArray();
                foreach (var t in snap.Tabs)
                {
                    var tj = new JsonObject
                    {
                        ["key"] = t.Key,
                        ["kind"] = SidePanelKindInfo.Name(t.Kind),
                        ["url"] = t.Url,
                        ["title"] = t.Title,
                        ["opener"] = SidePanelOpenerInfo.Name(t.Opener),
                    };
                    if (t.Isolated)
                    {
                        tj["isolated"] = true;
                    }

                    tabs.Add(tj);
                }

                owners[ownerKey] = new JsonObject
                {
                    ["tabs"] = tabs,
                    ["activeKey"] = snap.ActiveKey,
                    ["visible"] = snap.Visible,
                };
            }

            // The tenant's bucket is replaced as a whole; buckets of other tenants read from the
            // file are written back unchanged.
            buckets[Tenant] = new JsonObject
            {
                ["tenant"] = Tenant,
                ["owners"] = owners,
            };

            // A bare file name has no directory part, so no directory is created.
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(_filePath, root.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
