/*
 * Builds the plan body that tells the server which local files exist or changed, and serializes it
 * to the API's JSON shape. Full declares the whole local file set. When there are too many files
 * it keeps the most recently modified ones. Incremental looks only at the touched paths, compares
 * them with PersonaLocalState, and emits uploads, removals and changed skipped entries. Every list
 * is ordered by ordinal relative path, so the same input always yields the same body. RootMissing
 * and PermissionDenied produce full bodies that carry only a flag.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>
/// 计划体的组装。这里只有纯计算：枚举/读文件交给 <see cref="PersonaLocalScanner"/>。
/// </summary>
public static class PersonaLocalPlanner
{
    /// <summary>
    /// Upper bound on files in a full plan; anything beyond it is dropped and counted through the
    /// out parameter of Full.
    /// </summary>
    public const int MaxPlanFiles = 20_000;
    /// <summary>
    /// At most this many skipped entries are sent; the real count travels separately as the total.
    /// </summary>
    public const int MaxClientSkipped = 500;

    public static (List<PersonaSkippedFile> Items, int Total) CapSkipped(IEnumerable<PersonaSkippedFile> skipped)
    {
        // Sorting before Take makes the kept 500 the first 500 by path, not by enumeration order;
        // for example, 730 skipped entries give 500 items and Total 730.
        var sorted = skipped.OrderBy(f => f.Rel, StringComparer.Ordinal).ToList();
        return (sorted.Take(MaxClientSkipped).ToList(), sorted.Count);
    }

    /// <summary>
    /// With no skipped input, ClientSkipped becomes an empty non-null list, so ToJson still writes
    /// an empty client_skipped array and a total of 0.
    /// </summary>
    public static PersonaPlanBody Full(IEnumerable<PersonaLocalFile> files, out int dropped)
        => Full(files, Array.Empty<PersonaSkippedFile>(), out dropped);

    public static PersonaPlanBody Full(IEnumerable<PersonaLocalFile> files,
        IEnumerable<PersonaSkippedFile> skipped, out int dropped)
    {
        var (skippedOut, skippedTotal) = CapSkipped(skipped);
        var live = files.OrderBy(f => f.Rel, StringComparer.Ordinal).ToList();
        dropped = 0;
        if (live.Count > MaxPlanFiles)
        {
            // Example: 20,003 files give dropped = 3, and the 20,000 newest by MtimeMs survive.
            dropped = live.Count - MaxPlanFiles;
            // OrderByDescending is stable, so among equal mtimes the earlier path wins; the second
            // sort restores path order after the newest-first cut.
            live = live.OrderByDescending(f => f.MtimeMs).Take(MaxPlanFiles)
                       .OrderBy(f => f.Rel, StringComparer.Ordinal).ToList();
        }
        return new PersonaPlanBody { Full = true, Files = live, ClientSkipped = skippedOut, ClientSkippedTotal = skippedTotal };
    }

    /// <summary>
    /// With an empty skippedNow, any touched path that state knows as skipped is treated as no
    /// longer skipped.
    /// </summary>
    public static PersonaPlanBody Incremental(PersonaLocalState state,
        IReadOnlyDictionary<string, PersonaLocalFile> touched)
        => Incremental(state, touched, new Dictionary<string, PersonaSkippedFile>());

    /// <summary>
    /// In touched, a null value means the path no longer counts as a file (gone or filtered), and a
    /// non-null value is its current snapshot.
    /// </summary>
    public static PersonaPlanBody Incremental(PersonaLocalState state,
        IReadOnlyDictionary<string, PersonaLocalFile> touched,
        IReadOnlyDictionary<string, PersonaSkippedFile> skippedNow)
    {
        var upload = new List<PersonaLocalFile>();
        var removed = new SortedSet<string>(StringComparer.Ordinal);
        var upsert = new List<PersonaSkippedFile>();
        int removedSkipped = 0;
        foreach (var (rel, f) in touched.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            bool known = state.TryGet(rel, out var p);
            if (f != null)
            {
                // A change in mtime alone does not trigger an upload; only a new path, a different
                // hash or a different size does.
                if (!known || p.Sha256 != f.Sha256 || p.Size != f.Size) upload.Add(f);
            }
            else if (known)
            {
                // Only paths that state knew as files are reported removed; a vanished path that
                // was never sent produces nothing.
                removed.Add(rel);
            }
            // 跳过件的去向独立于 Plan —— 粒度不同，不能用 Plan 是 null 去判断。
            bool knownSkipped = state.TryGetSkipped(rel, out var ps);
            if (skippedNow.TryGetValue(rel, out var sf))
            {
                // A skipped entry is resent when it is new or when its size, mtime or reason
                // differs from the stored one.
                if (!knownSkipped || ps.Size != sf.Size || ps.MtimeMs != sf.MtimeMs || ps.Reason != sf.Reason)
                    upsert.Add(sf);
            }
            else if (knownSkipped)
            {
                // A path that was skipped and is now neither counted nor skipped goes into
                // removed; if it became a counted file, its upload covers it instead. Both cases
                // bump removedSkipped so that client_skipped is sent.
                if (f == null) removed.Add(rel);
                removedSkipped++;
            }
        }
        // client_skipped is sent only when skipped status changed. It then lists just the upserts,
        // possibly empty when there were only removals. Null means unchanged, and the total is
        // never sent incrementally.
        var hasSkipped = upsert.Count > 0 || removedSkipped > 0;
        var (clientSkipped, _) = hasSkipped ? CapSkipped(upsert) : (null!, 0);
        return new PersonaPlanBody { Full = false, Files = upload, Removed = removed.ToList(),
            ClientSkipped = hasSkipped ? clientSkipped : null, ClientSkippedTotal = null };
    }

    /// <summary>目录不在了——全量 + 声明 rootMissing。</summary>
    public static PersonaPlanBody RootMissing() => new() { Full = true, RootMissing = true };
    /// <summary>
    /// Same shape as RootMissing, but it declares that the directory could not be read.
    /// </summary>
    public static PersonaPlanBody PermissionDenied() => new() { Full = true, PermissionDenied = true };
}

/// <summary>计划体。已经是跟 API 对齐的形状，直接序列化。</summary>
public sealed class PersonaPlanBody
{
    public bool Full { get; init; }
    /// <summary>
    /// Defaults are empty arrays, so ToJson and IsEmpty never meet null lists for Files or Removed.
    /// </summary>
    public IReadOnlyList<PersonaLocalFile> Files { get; init; } = Array.Empty<PersonaLocalFile>();
    public IReadOnlyList<string> Removed { get; init; } = Array.Empty<string>();
    /// <summary>目录不可用的声明。</summary>
    public bool RootMissing { get; init; }
    public bool PermissionDenied { get; init; }
    /// <summary>未被采纳的条目。增量时为 null 表示"去向暂未变化"，不等于"没有未采纳项"。</summary>
    public IReadOnlyList<PersonaSkippedFile>? ClientSkipped { get; init; }
    /// <summary>本地未采纳总数。只在全量时存在——列表最多带 500 条，不是总数。</summary>
    public int? ClientSkippedTotal { get; init; }

    /// <summary>构造出来却一条事也没有的计划体。</summary>
    public bool IsEmpty => !Full && !RootMissing && !PermissionDenied
                           && Files.Count == 0 && Removed.Count == 0
                           && (ClientSkipped == null || ClientSkipped.Count == 0);

    public string ToJson()
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes it, before ms.ToArray reads the
        // bytes; reading inside the block could return a truncated buffer.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteBoolean("full", Full);
            // The files array is always written, even when empty, because a full body must declare
            // the file set.
            w.WriteStartArray("files");
            foreach (var f in Files)
            {
                w.WriteStartObject();
                w.WriteString("rel_path", f.Rel);
                w.WriteNumber("size", f.Size);
                w.WriteString("sha256", f.Sha256);
                // Milliseconds become seconds with three decimals; for example, 12345 ms is
                // written as 12.345.
                w.WriteNumber("mtime", Math.Round(f.MtimeMs / 1000.0, 3));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            if (Removed.Count > 0)
            {
                w.WriteStartArray("removed");
                foreach (var r in Removed) w.WriteStringValue(r);
                w.WriteEndArray();
            }
            if (ClientSkipped != null)
            {
                w.WriteStartArray("client_skipped");
                foreach (var s in ClientSkipped)
                {
                    w.WriteStartObject();
                    w.WriteString("rel_path", s.Rel);
                    w.WriteString("reason", s.Reason);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                // The total is written only for full bodies and falls back to the list length when
                // ClientSkippedTotal is unset.
                if (Full) w.WriteNumber("client_skipped_total", ClientSkippedTotal ?? ClientSkipped.Count);
            }
            if (RootMissing) w.WriteBoolean("root_missing", true);
            if (PermissionDenied) w.WriteBoolean("permission_denied", true);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }
}
