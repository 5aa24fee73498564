/*
 * Gathers a project's rules (lines of instructions.md), criteria (through ProjectCriteriaStore)
 * and notes (blocks of memory.md) into one Board, and writes single edits back. Each rule or note
 * row remembers its line window and the raw lines it was read from; before a write, SpliceLines
 * checks those lines are unchanged and reports Stale if they differ, otherwise it replaces only
 * that window and Commit rewrites the file, keeping the previous text in a .bak copy. Criteria are
 * matched again by normalized text rather than by position. A write that changes the line count
 * shifts every later row, so their windows usually stop matching until the board is loaded again.
 */
using System.IO;
using System.Text;

namespace AIAssistantClient.Services;

/// 记忆板的读写两件事。三段信任按来源标出来：你定的 / 提炼自文档 / 对话中记的。
public static class ProjectMemoryBoard
{
    public enum Kind { Rule, Criterion, Note }

    public sealed class Row
    {
        public Kind Kind;
        public string Id = "";
        public string Text = "";
        public string SourceFile = "";
        public string SourceQuote = "";
        /// 日期戳（"2026-09-03 09:12"）
        public string Stamp = "";
        /// 它在文件里独占的窗口——写回时靠这窗口切，注释写在间隙里所以不会被碰。
        public int LineStart = -1;
        /// <summary>
        /// For a criterion row these hold its position in the store's list, not a file line, and
        /// writes do not use them.
        /// </summary>
        public int LineEnd = -1;
        /// 写回前比对这几行有没有动过，动了就不写。
        public List<string> RawSpan = new();
    }

    public sealed class Board
    {
        /// <summary>
        /// Counts per kind; Rows holds rules, then criteria, then notes, in that order.
        /// </summary>
        public int RuleCount;
        public int CriterionCount;
        public int NoteCount;
        public List<Row> Rows = new();
    }

    public static string Label(Kind k) => k switch
    {
        Kind.Rule => "你定的",
        Kind.Criterion => "提炼自文档",
        Kind.Note => "对话中记的",
        _ => "",
    };

    // ---------- 读 ----------

    private static string SworkDir(string folder) => Path.Combine(folder, ".swork");
    public static string InstructionsPath(string folder) => Path.Combine(SworkDir(folder), "instructions.md");
    public static string MemoryPath(string folder) => Path.Combine(SworkDir(folder), "memory.md");

    public static Board Load(string folder)
    {
        var board = new Board();
        var rules = LoadRules(folder);
        board.RuleCount = rules.Count;
        board.Rows.AddRange(rules);
        var crit = LoadCriteria(folder);
        board.CriterionCount = crit.Count;
        board.Rows.AddRange(crit);
        var notes = LoadNotes(folder);
        board.NoteCount = notes.Count;
        board.Rows.AddRange(notes);
        return board;
    }

    /// 读文件：文件不在、IO 出错或没权限都返回 null。
    private static string[]? ReadLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Splits on '\n' only, so lines of a CRLF file keep their '\r'; parsing trims it off,
            // while RawSpan keeps it so the stale check compares exact text.
            return File.ReadAllText(path, Encoding.UTF8).Split('\n');
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Every line that is not blank, a heading or inside an HTML comment becomes one rule, with a
    /// leading "- " or "* " removed; the Id carries the line index.
    /// </summary>
    public static List<Row> LoadRules(string folder)
    {
        var lines = ReadLines(InstructionsPath(folder));
        var rows = new List<Row>();
        if (lines is null) return rows;
        var inComment = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            if (inComment)
            {
                if (t.Contains("-->")) inComment = false;
                continue;
            }
            if (t.StartsWith("<!--", StringComparison.Ordinal))
            {
                // A comment that opens and closes on the same line skips only that line; otherwise
                // lines are skipped up to the one containing "-->".
                if (!t.Contains("-->")) inComment = true;
                continue;
            }
            if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) continue;
            var body = t;
            if (body.StartsWith("- ", StringComparison.Ordinal) || body.StartsWith("* ", StringComparison.Ordinal))
                body = body.Substring(2);
            body = body.Trim();
            if (body.Length == 0) continue;
            rows.Add(new Row
            {
                Id = $"rule#{i}",
                Kind = Kind.Rule,
                Text = body,
                LineStart = i,
                LineEnd = i,
                RawSpan = new List<string> { lines[i] },
            });
        }
        return rows;
    }

    /// <summary>
    /// The Id and window are the entry's position in the list, and RawSpan is its text.
    /// </summary>
    public static List<Row> LoadCriteria(string folder) =>
        ProjectCriteriaStore.Load(folder).Entries.Select((e, i) => new Row
        {
            Id = $"criterion#{i}",
            Kind = Kind.Criterion,
            Text = e.Text,
            SourceFile = e.SourceFile,
            SourceQuote = e.SourceQuote,
            Stamp = e.Stamp,
            LineStart = i,
            LineEnd = i,
            RawSpan = new List<string> { e.Text },
        }).ToList();

    public static List<Row> LoadNotes(string folder)
    {
        var lines = ReadLines(MemoryPath(folder));
        var rows = new List<Row>();
        if (lines is null) return rows;
        var i = 0;
        while (i < lines.Length)
        {
            // Lines before the first "- [" line, and any other lines outside a note, are ignored.
            if (!lines[i].StartsWith("- [", StringComparison.Ordinal)) { i++; continue; }
            var start = i;
            var span = new List<string> { lines[i] };
            // 注释把一条 note 吃进来了就整块带走——不然首行成了 "#### xxx … -->"
            var end = i;
            // A note runs from its "- [" line up to the next line starting "- [", taking every
            // line between, comments included.
            for (var j = i + 1; j < lines.Length; j++)
            {
                if (lines[j].StartsWith("- [", StringComparison.Ordinal)) break;
                span.Add(lines[j]);
                end = j;
            }
            while (span.Count > 1 && span[span.Count - 1].Trim().Length == 0) span.RemoveAt(span.Count - 1);
            var head = lines[start].Substring(2);
            var stamp = "";
            if (head.StartsWith("[", StringComparison.Ordinal))
            {
                var close = head.IndexOf("] ", StringComparison.Ordinal);
                // "- [S] buy milk" gives the stamp "S" and the head "buy milk"; with no "] " the
                // stamp stays empty and the head keeps its bracket.
                if (close >= 0) { stamp = head.Substring(1, close - 1); head = head.Substring(close + 2); }
            }
            // Continuation lines are joined with single spaces into one line of text.
            var bodyText = string.Join(" ", span.Skip(1)).Trim();
            var text = (head + (bodyText.Length == 0 ? "" : " " + bodyText)).Trim();
            if (text.Length > 0)
                rows.Add(new Row
                {
                    Id = $"note#{start}",
                    Kind = Kind.Note,
                    Text = text,
                    Stamp = stamp,
                    LineStart = start,
                    LineEnd = start + span.Count - 1,
                    RawSpan = span,
                });
            i = end + 1;
        }
        return rows;
    }

    // ---------- 写 ----------

    public sealed class WriteResult
    {
        public bool Ok;
        public bool Stale;
        public int NewlyRejected;
        public string? Error;
        public string File = "";
    }

    /// 改一条。newText 传 null 或空串 = 删。
    ///
    /// rule、note 写回只碰本条的行窗口，文件里别的行原样留着；criterion 交给 ProjectCriteriaStore 改写。
    public static WriteResult Update(string folder, Row row, string? newText)
    {
        // Text is collapsed to one line; a note that covered several lines is replaced by this
        // single line.
        var trimmed = (newText ?? "").Trim().Replace("\n", " ").Replace("\r", "");
        if (trimmed.Length == 0) return Delete(folder, row);
        switch (row.Kind)
        {
            case Kind.Rule:
                return SpliceLines(InstructionsPath(folder), row, new List<string> { RerenderRule(row.RawSpan.Count > 0 ? row.RawSpan[0] : "", trimmed) });
            case Kind.Criterion:
                return WriteCriteria(folder, row, trimmed);
            default:
                return SpliceLines(MemoryPath(folder), row, new List<string> { RerenderNote(row.Stamp, trimmed) });
        }
    }

    public static WriteResult Delete(string folder, Row row)
    {
        switch (row.Kind)
        {
            case Kind.Rule:
                return SpliceLines(InstructionsPath(folder), row, new List<string>());
            case Kind.Criterion:
                return WriteCriteria(folder, row, null);
            default:
                return SpliceLines(MemoryPath(folder), row, new List<string>());
        }
    }

    /// 加一条规定。直接写进 instructions.md：某个章节底下，没有就退到末尾。
    public static WriteResult AddRule(string folder, string text)
    {
        var r = new WriteResult { File = InstructionsPath(folder) };
        var trimmed = (text ?? "").Trim().Replace("\n", " ").Replace("\r", "");
        if (trimmed.Length == 0) { r.Error = "内容为空"; return r; }
        try { Directory.CreateDirectory(SworkDir(folder)); }
        catch (Exception ex) { r.Error = ex.Message; return r; }
        var lines0 = ReadLines(r.File);
        var lines = lines0 is null ? new List<string>() : lines0.ToList();
        // The rule goes right after the last non-blank line of the "## 项目说明" section: for ["##
        // 项目说明", "- a", "", "## x"], end is 3, last backs up to 1, and the rule is inserted at 2.
        var idx = lines.FindIndex(l => l.Trim().StartsWith("## 项目说明", StringComparison.Ordinal));
        int insertAt;
        if (idx >= 0)
        {
            var end = lines.Count;
            for (var i = idx + 1; i < lines.Count; i++)
            {
                if (lines[i].Trim().StartsWith("#", StringComparison.Ordinal)) { end = i; break; }
            }
            var last = end - 1;
            while (last > idx && lines[last].Trim().Length == 0) last--;
            insertAt = last + 1;
        }
        else
        {
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            insertAt = lines.Count;
        }
        lines.Insert(insertAt, "- " + trimmed);
        return Commit(r.File, lines, r);
    }

    private static string RerenderRule(string original, string text)
    {
        // Keeps the original indent and bullet style, e.g. "  * old" becomes "  * new".
        var indent = new string(original.TakeWhile(c => c == ' ' || c == '\t').ToArray());
        var t = original.Trim();
        if (t.StartsWith("- ", StringComparison.Ordinal)) return indent + "- " + text;
        if (t.StartsWith("* ", StringComparison.Ordinal)) return indent + "* " + text;
        return indent + text;
    }

    private static string RerenderNote(string stamp, string text) =>
        string.IsNullOrEmpty(stamp) ? "- [" + text + "]" : "- [" + stamp + "] " + text;

    private static WriteResult SpliceLines(string path, Row row, List<string> replacement)
    {
        var r = new WriteResult { File = path };
        var lines0 = ReadLines(path);
        if (lines0 is null) { r.Error = "读不到 " + path; return r; }
        var lines = lines0.ToList();
        // A window that no longer fits in the file means the file changed since the board was
        // read.
        if (row.LineStart < 0 || row.LineEnd >= lines.Count || row.LineStart > row.LineEnd)
        {
            r.Stale = true; // 板子开着期间文件被外面改过了
            return r;
        }
        var now = lines.GetRange(row.LineStart, row.LineEnd - row.LineStart + 1);
        if (!now.SequenceEqual(row.RawSpan)) { r.Stale = true; return r; }
        lines.RemoveRange(row.LineStart, row.LineEnd - row.LineStart + 1);
        // An empty replacement list makes this a pure deletion of the window.
        lines.InsertRange(row.LineStart, replacement);
        return Commit(path, lines, r);
    }

    private static WriteResult Commit(string path, List<string> lines, WriteResult r)
    {
        var joined = string.Join("\n", lines);
        // Lines read from a file that ended with a newline end with an empty element, so the join
        // already ends with "\n" and no second one is added.
        if (!joined.EndsWith("\n", StringComparison.Ordinal)) joined += "\n";
        try
        {
            if (File.Exists(path))
            {
                var prev = File.ReadAllText(path, Encoding.UTF8);
                // Only the previous non-empty content is backed up, and each write overwrites the
                // same .bak file; both files are written as UTF-8 without a BOM.
                if (prev.Length > 0) File.WriteAllText(path + ".bak", prev, new UTF8Encoding(false));
            }
            File.WriteAllText(path, joined, new UTF8Encoding(false));
            // Ok is set only after the write succeeds; an exception leaves it false with its
            // message in Error.
            r.Ok = true;
        }
        catch (Exception ex) { r.Error = ex.Message; }
        return r;
    }

    private static WriteResult WriteCriteria(string folder, Row row, string? newText)
    {
        var r = new WriteResult { File = ProjectCriteriaStore.CriteriaPath(folder) };
        var p = ProjectCriteriaStore.Load(folder);
        var key = ProjectCriteriaStore.Normalize(row.Text);
        // Found by normalized text, so a reordered file still matches; the first match wins, and
        // no match means Stale.
        var idx = p.Entries.FindIndex(e => ProjectCriteriaStore.Normalize(e.Text) == key);
        if (idx < 0) { r.Stale = true; return r; }
        if (newText is not null)
        {
            p.Entries[idx].Text = newText;
            p.Entries[idx].Basis = ProjectCriteriaStore.Basis.Edited;
        }
        else
        {
            p.Entries.RemoveAt(idx);
        }
        // The store's save result fills Ok, Error and NewlyRejected.
        var save = ProjectCriteriaStore.SaveEdited(folder, ProjectCriteriaStore.Render(p));
        r.Ok = save.Ok;
        r.NewlyRejected = save.NewlyRejected;
        r.Error = save.Error;
        return r;
    }
}
