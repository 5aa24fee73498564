/*
 * Inserts image cells into Markdown tables spread over one or more text segments. Inject splits
 * each segment into lines and finds header/separator/data blocks in each one. For each image with
 * a RowAnchor, it looks for the single data row, in any block, whose cells contain every anchor
 * string. Each block with a hit gets a new leading column on the header, the separator and every
 * row. Lines are replaced in place, so the indices held in Block stay valid. The Result holds the
 * rewritten texts and the placed URLs in candidate order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 表格配图：把候选图片按它带的 row_anchor（候选在结果表里对应的单元格内容）插进对应的表格行。
///
/// 只用 row_anchor 做精确匹配，不做模糊猜；
/// 没有 anchor、或 anchor 对不上任何表格行 → 一张都不插。
///
/// 实现：
///  - 每段文本独立找 markdown 表格块，块不跨段；
///  - 有配图的表格块里，每行前面各加一格（列头补「图」、分隔行补 :---:），
///    命中的数据行填 `![swork-table-row-image](url)`，其余行填空格；行里原有的列不动；
///  - 没配图的表格块不碰。
///
/// 纯字符串处理，不碰 WPF（好测）。
/// </summary>
public static class ChatTableImages
{
    /// <summary>配图列的列头。</summary>
    public const string ImageColumnTitle = "图";

    /// <summary>占位图的 alt，用来认出「这是配图」。</summary>
    public const string TableImageAlt = "swork-table-row-image";

    /// <summary>
    /// 候选的 row_anchor → 非空的匹配串列表。
    /// 形状：{"row_anchor": {"match": ["单元格原文", …], …}}
    /// —— 没有这个字段或没有有效项 → null。
    /// </summary>
    public static IReadOnlyList<string>? ParseAnchor(JsonElement json)
    {
        // Example: {"row_anchor":{"match":["A"," ",3]}} yields ["A"]. Non-strings and blank
        // strings are dropped, and kept strings are not trimmed; RowMatches trims them later.
        if (!json.TryGetProperty("row_anchor", out var ra) || ra.ValueKind != JsonValueKind.Object)
            return null; // 没 anchor 一律不插
        if (!ra.TryGetProperty("match", out var m) || m.ValueKind != JsonValueKind.Array)
            return null;

        var cols = m.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString() ?? "")
            .Where(s => s.Trim().Length > 0)
            .ToList();
        return cols.Count > 0 ? cols : null;
    }

    public sealed class Result
    {
        public IReadOnlyList<string> Texts { get; }
        public IReadOnlyList<string> PlacedUrls { get; }

        public Result(IReadOnlyList<string> texts, IReadOnlyList<string> placedUrls)
        {
            Texts = texts;
            PlacedUrls = placedUrls;
        }
    }

    /// <summary>单文本入口（内部共用段级算法）。</summary>
    public static Result Inject(string? raw, IReadOnlyList<MessageImage>? images)
        => Inject(new[] { raw! }, images);

    public static Result Inject(IReadOnlyList<string> texts, IReadOnlyList<MessageImage>? images)
    {
        // empty shares the caller's list, so every early exit returns the original texts and no
        // placed URLs.
        var empty = new Result(texts, System.Array.Empty<string>());
        if (texts == null || texts.Count == 0 || images == null) return empty;

        // 只挑带 anchor 的
        var candidates = images
            .Where(i => i.RowAnchor is { Count: > 0 } && !string.IsNullOrEmpty(i.SourceUrl))
            .ToList();
        // Without a '|' in any segment no table can exist, so the block search is skipped.
        if (candidates.Count == 0 || !texts.Any(t => t != null && t.Contains('|')))
            return empty;

        // 按换行切
        var lines = texts.Select(t => (t ?? "").Split('\n').ToList()).ToList();

        // 每段独立找表格块：块绝不跨段粘连
        var blocks = new List<(int seg, Block b)>();
        for (int s = 0; s < lines.Count; s++)
            blocks.AddRange(TableBlocks(lines[s]).Select(b => (seg: s, b)));
        if (blocks.Count == 0) return empty;

        // 所有表格里恰好一行命中 anchor 全部内容时才配图
        var assign = new Dictionary<(int seg, int line), string>();
        var placed = new List<string>();
        foreach (var img in candidates)
        {
            // Candidates are checked in input order against data rows in all blocks of all
            // segments. An anchor that hits rows in two tables, or none at all, places nothing.
            var cells = blocks.SelectMany(pair => pair.b.Rows, (pair, r) => (pair, r))
                .Where(a => RowMatches(lines[a.pair.seg][a.r], img.RowAnchor!))
                .Select(a => (a.pair.seg, a.r))
                .ToList();
            if (cells.Count != 1) continue; // 0 = 对不上；>1 = 多行撞上，都不插
            // A later candidate hitting an already assigned row is dropped and its URL does not
            // appear in PlacedUrls.
            if (assign.ContainsKey(cells[0])) continue; // 同一行只取第一个候选
            assign[cells[0]] = img.SourceUrl;
            placed.Add(img.SourceUrl);
        }
        if (assign.Count == 0) return empty;

        foreach (var (seg, b) in blocks)
        {
            if (!b.Rows.Any(r => assign.ContainsKey((seg, r)))) continue; // 这一块没配图：原样
            // Example: with a hit on the data row, "| Name | Price |" becomes "| 图 | Name | Price
            // |", "|---|---|" becomes "| :---: |---|---|", and the row gets "|
            // ![swork-table-row-image](url) | …". Rows without a hit get "|  | …".
            lines[seg][b.Header] = Prepending(ImageColumnTitle, lines[seg][b.Header]);
            lines[seg][b.Separator] = Prepending(":---:", lines[seg][b.Separator]);
            foreach (var r in b.Rows)
                lines[seg][r] = Prepending(
                    assign.TryGetValue((seg, r), out var url) ? $"![{TableImageAlt}]({url})" : "",
                    lines[seg][r]);
        }

        return new Result(lines.Select(l => string.Join("\n", l)).ToList(), placed);
    }

    // ---------------- Markdown 表格块 ----------------

    /// <summary>整行（去缩进）以竖线开头、且至少两个竖线：当成表格行看。</summary>
    public static bool IsRowLine(string line)
    {
        var t = (line ?? "").Trim();
        // For example, "|a|" counts as a row, while "| a" has only one pipe and does not.
        return t.StartsWith("|", System.StringComparison.Ordinal) && t.Count(c => c == '|') >= 2;
    }

    private static List<string> Cells(string line)
    {
        var cells = (line ?? "").Trim().Split('|').ToList();
        // Only one empty piece is removed at each end. "| a | b |" splits into "", " a ", " b ",
        // "", which gives ["a","b"].
        if (cells.Count > 0 && cells[0].Trim().Length == 0) cells.RemoveAt(0);
        if (cells.Count > 0 && cells[cells.Count - 1].Trim().Length == 0) cells.RemoveAt(cells.Count - 1);
        return cells.Select(p => p.Trim()).ToList();
    }

    /// <summary>分隔行：每一格都是 ---/:--/-:/:-: 这种（至少两个横杠）。</summary>
    private static bool IsSeparatorLine(string line)
    {
        if (!IsRowLine(line)) return false;
        var cells = Cells(line);
        if (cells.Count == 0) return false;
        return cells.All(c =>
        {
            var t = c;
            if (t.StartsWith(":", System.StringComparison.Ordinal)) t = t.Substring(1);
            if (t.EndsWith(":", System.StringComparison.Ordinal)) t = t.Substring(0, t.Length - 1);
            // At most one colon is stripped from each side, and the rest must be two or more
            // dashes. So "|---|:--:|" is a separator and "| - |" is not.
            return t.Length >= 2 && t.All(ch => ch == '-');
        });
    }

    /// <summary>
    /// 一段里的表格块（表头行 + 分隔行 + 其后的数据行）。按段调用，块不跨段。
    /// </summary>
    private static List<Block> TableBlocks(List<string> lines)
    {
        var result = new List<Block>();
        int i = 0;
        while (i + 1 < lines.Count)
        {
            // A block starts at a row line that is not itself a separator and is directly followed
            // by one.
            if (!IsRowLine(lines[i]) || IsSeparatorLine(lines[i]) || !IsSeparatorLine(lines[i + 1]))
            {
                i++;
                continue;
            }
            var rows = new List<int>();
            int j = i + 2;
            // Data rows run until the first non-row line or another separator line. A block with
            // no data rows is still recorded but can never receive an image. Scanning resumes
            // after the block.
            while (j < lines.Count && IsRowLine(lines[j]) && !IsSeparatorLine(lines[j]))
            {
                rows.Add(j);
                j++;
            }
            result.Add(new Block(i, i + 1, rows));
            i = j;
        }
        return result;
    }

    // ---------------- 匹配 ----------------

    private static readonly char[] SegmentSeparators = { ' ', '\t', '/', '|', '、', ',', '，' };

    /// <summary>单元格本身 + 按分隔符拆出来的内段。</summary>
    private static IEnumerable<string> Segments(string cell)
    {
        // Yields the whole cell first, then each non-blank piece. For example, "red/blue" yields
        // "red/blue", "red" and "blue".
        yield return cell ?? "";
        foreach (var piece in (cell ?? "").Split(SegmentSeparators))
        {
            var t = piece.Trim();
            if (t.Length > 0) yield return t;
        }
    }

    /// <summary>anchor 的每一项都必须是本行某个单元格（精确，或作为内段出现）。</summary>
    private static bool RowMatches(string line, IReadOnlyList<string> anchor)
    {
        if (anchor == null || anchor.Count == 0) return false;
        // Uses an ordinal set of every cell and piece in the row. Each anchor item, trimmed, must
        // be in the set, so ["red","3"] matches "| red/blue | 3 |" and ["re"] does not.
        var cellSet = new HashSet<string>(Cells(line).SelectMany(Segments), System.StringComparer.Ordinal);
        return anchor.All(a => cellSet.Contains((a ?? "").Trim()));
    }

    /// <summary>在本行开头加一格，保留原缩进。</summary>
    private static string Prepending(string cell, string line)
    {
        line ??= "";
        var stripped = line.Trim(' ', '\t');
        // The leading indentation is kept, and trailing spaces and tabs are dropped.
        var indent = new string(line.TakeWhile(c => c == ' ' || c == '\t').ToArray());
        return indent + "| " + cell + " " + stripped;
    }

    /// <summary>
    /// Holds line indices into one segment's line list: the header, the separator, and the data
    /// rows in order.
    /// </summary>
    private readonly struct Block
    {
        public int Header { get; }
        public int Separator { get; }
        public IReadOnlyList<int> Rows { get; }

        public Block(int header, int separator, IReadOnlyList<int> rows)
        {
            Header = header;
            Separator = separator;
            Rows = rows;
        }
    }
}
