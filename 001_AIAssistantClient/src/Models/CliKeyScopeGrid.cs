/*
 * Describes how scopes are laid out in the permission grid: each row pairs a read-only scope with
 * a writable one under a shared title. FromJson builds a grid from the server's grid object, and
 * the private constructor indexes the rows that have both cells. Toggle uses those indexes to keep
 * a selection consistent within a row. Apply stores the parsed grid process-wide in Current, and
 * Ungridded lists the catalog scopes that have no cell.
 */
namespace AIAssistantClient.Models;

using System.Text.Json;

/// <summary>权限表上的一行:同一能力的一对权限——只读在左、能改能发在右。
/// 一对共用一份名称,权限本身仍是两个独立的权限。</summary>
public sealed record CliKeyScopeGridRow(
    string Key, string Title, string? Read, string? Write);

/// <summary>权限表的排版:哪些权限成一行、栏名是什么。</summary>
public sealed class CliKeyScopeGrid
{
    /// <summary>只读一栏的接口键。</summary>
    public const string ReadColumn = "read";
    public const string WriteColumn = "write";

    public IReadOnlyList<CliKeyScopeGridRow> Rows { get; }
    /// <summary>左栏名。</summary>
    public string ReadTitle { get; }
    /// <summary>右栏名。</summary>
    public string WriteTitle { get; }

    // 同一行里的只读 ↔ 可操作。两格都有才成对。
    private readonly Dictionary<string, string> _readOfWrite = new();
    /// <summary>
    /// Filled only for rows that have both cells; a row with a single cell takes no part in
    /// Toggle's cascade.
    /// </summary>
    private readonly Dictionary<string, string> _writeOfRead = new();

    private CliKeyScopeGrid(IReadOnlyList<CliKeyScopeGridRow> rows, string readTitle, string writeTitle)
    {
        Rows = rows;
        ReadTitle = readTitle;
        WriteTitle = writeTitle;
        foreach (var row in rows)
        {
            if (row.Read is not null && row.Write is not null)
            {
                // Cell dedup in FromJson puts each ID in at most one cell, so later rows never
                // overwrite these entries.
                _readOfWrite[row.Write] = row.Read;
                _writeOfRead[row.Read] = row.Write;
            }
        }
    }

    /// <summary>表格上勾选框覆盖到的所有权限,含只读和可操作两栏。</summary>
    public IReadOnlySet<string> Scopes => new HashSet<string>(Rows
        .SelectMany(r => new[] { r.Read, r.Write }).OfType<string>());

    /// <summary>目录里没有摆进这张表的权限。</summary>
    public IReadOnlyList<CliKeyScope> Ungridded(IEnumerable<CliKeyScope> catalog)
    {
        var inGrid = Scopes;
        return catalog.Where(s => !inGrid.Contains(s.Id)).ToList();
    }

    /// <summary>勾选或取消一格:打开可操作那一格时连带打开同一行的只读;关掉只读时连带关掉同一行的可操作。
    /// 返回一个新集合。</summary>
    public IReadOnlySet<string> Toggle(IEnumerable<string> selected, string id, bool on)
    {
        // Works on a copy and leaves the caller's set untouched. Take a row doc:read/doc:write:
        // turning doc:write on from {} gives {doc:write, doc:read}, turning doc:read off from both
        // gives {}, and turning doc:write off leaves doc:read on.
        var result = new HashSet<string>(selected);
        if (on)
        {
            result.Add(id);
            if (_readOfWrite.TryGetValue(id, out var read)) result.Add(read);   // 打开可操作:只读必打开
        }
        else
        {
            result.Remove(id);
            if (_writeOfRead.TryGetValue(id, out var write)) result.Remove(write); // 关掉只读:可操作必关闭
        }
        return result;
    }

    // ---------------- 当期表:进程内静态 ----------------

    /// <summary>当期表。没有时是 <c>null</c>。</summary>
    public static CliKeyScopeGrid? Current { get; private set; }
    /// <summary>设置当期表。</summary>
    public static void Apply(CliKeyScopeGrid? grid) => Current = grid;
    /// <summary>测试之间清空当期表。</summary>
    public static void ResetForTesting() => Current = null;

    /// <summary>读 grid 字段。
    /// 格式:<c>{ "columns": [{ "key": "read", "title": "只读" }, { "key": "write", "title": "可操作" }],
    /// "rows": [{ "key": ..., "title": ..., "read": ..., "write": ... }] }</c>。</summary>
    public static CliKeyScopeGrid? FromJson(JsonElement j)
    {
        if (j.ValueKind != JsonValueKind.Object) return null;
        if (!j.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array) return null;
        // Shared across all rows, so a scope ID already used in an earlier cell counts as empty in
        // any later cell.
        var seen = new HashSet<string>();
        var result = new List<CliKeyScopeGridRow>();
        foreach (var r in rows.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) continue;
            var key = Str(r, "key");
            var title = Str(r, "title");
            // Rows missing a key or title are skipped rather than failing the grid; key and title
            // are kept untrimmed.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(title)) continue;
            var read = Cell(r, ReadColumn, seen);
            var write = Cell(r, WriteColumn, seen);
            // A row whose two cells are both empty or duplicates is dropped.
            if (read is null && write is null) continue;
            result.Add(new CliKeyScopeGridRow(key, title, read, write));
        }
        // If no usable row remains, the method returns null rather than an empty grid.
        if (result.Count == 0) return null;
        // 栏名从 `columns` 数组里按 key 找,不靠顺序——数组里多出一栏也不会错位。
        string? readTitle = null, writeTitle = null;
        if (j.TryGetProperty("columns", out var columns) && columns.ValueKind == JsonValueKind.Array)
            foreach (var c in columns.EnumerateArray())
            {
                var title = Str(c, "title");
                if (string.IsNullOrWhiteSpace(title)) continue;
                switch (Str(c, "key"))
                {
                    // For each key, the first entry with a non-blank title wins; entries with
                    // other keys are ignored.
                    case ReadColumn when readTitle is null: readTitle = title; break;
                    case WriteColumn when writeTitle is null: writeTitle = title; break;
                }
            }
        // Missing titles fall back to the built-in read-only and writable labels.
        return new CliKeyScopeGrid(result, readTitle ?? "只读", writeTitle ?? "可操作");
    }

    /// <summary>
    /// This version checks for an object first, so array entries of any other kind read as null
    /// instead of throwing.
    /// </summary>
    internal static string? Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>取一格的权限 ID(去掉首尾空白)。同一个权限在整张表里只取第一次出现,之后重复的当作空格。</summary>
    private static string? Cell(JsonElement r, string k, HashSet<string> seen)
    {
        var key = Str(r, k);
        if (string.IsNullOrWhiteSpace(key)) return null;
        key = key.Trim();
        // HashSet.Add returns false for an ID already seen, which turns the duplicate cell into
        // null.
        return seen.Add(key) ? key : null;
    }
}
