/*
 * Keeps a folder's judgement criteria in .swork/criteria.md as a small Markdown format that Parse
 * reads and Render writes back, with a criteria section and a rejected section. Merge adds newly
 * extracted entries and skips any that match a rejected or existing one. SaveEdited takes the
 * user's edited text and records deleted non-handwritten entries as rejected. RevokeBySource
 * removes entries tied to given source files. Context turns the file into prompt text. Matching
 * everywhere goes through Normalize-based keys, so a change of badge, stamp or whitespace does not
 * make an entry count as a new one.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AIAssistantClient.Services;

/// <summary>「项目」面板的「我的判据」：把用户在一个文档文件夹里体现出来的判断标准归纳下来，
/// 落到这个文件夹的 <c>.swork/criteria.md</c>，每次开工自动带给小鲸。
///
/// 它攥着的不是「文件里写了什么」而是「判断标准」：
///   用户拿一份从没见过的方案来问「这个可行吗」，小鲸按他自己的标准去评，而不是按她的。
///
/// 每条判据尽量带「一句原话 + 它的出处」，用户拿判据里的话去原文能找到，也就能当场否掉它。
/// </summary>
public static class ProjectCriteriaStore
{
    /// <summary>判据条数上限；合并后超出的部分从最旧的那头截掉。</summary>
    public const int MaxEntries = 60;

    /// <summary>
    /// Cap on the rejected list; SaveEdited drops from the front, so the most recent 200 rejections
    /// survive.
    /// </summary>
    public const int MaxRejected = 200;
    /// <summary>
    /// Merge cuts incoming entry text to this many characters before comparing keys.
    /// </summary>
    public const int MaxEntryChars = 200;
    /// <summary>
    /// Context cuts its text at this length and then appends a truncation note, so the returned
    /// string can run slightly past it.
    /// </summary>
    public const int MaxContextChars = 4000;

    /// <summary>
    /// Render uses this only when the parsed header is empty, so a header the user edited in the
    /// file survives a rewrite.
    /// </summary>
    private const string HeaderText =
        "# 我的判据（小鲸从本文件夹的文档里提炼，你是最终仲裁者）\n\n" +
        "> 每条都钉到了来源原话——**这是你能当场否掉它的依据**。\n" +
        "> 不同意的直接删掉：删掉的会记进下面「已否决」，重新提炼不会再加回来。\n" +
        "> 也可以自己手写一条（不带「依据」那行即可），手写的优先级最高。";

    private const string SectionCriteria = "## 判据";

    /// <summary>
    /// Parse recognises this heading only by the "已否决" substring, so the parenthetical wording can
    /// change without breaking reads.
    /// </summary>
    private const string SectionRejected = "## 已否决（重新提炼时跳过；删掉某行即可让它重新参与）";

    /// <summary>依据类型。一条来自用户原话的判据与一条小鲸归纳的判据分量不同，
    /// 混在一列就等于把后者充成了前者。</summary>
    public enum Basis
    {
        /// <summary>有原句。有原句只说明它能点开，它的真假照样得靠点开判断。</summary>
        Quoted,

        /// <summary>没有原句，是小鲸归纳的。</summary>
        Inferred,

        /// <summary>用户自己写的判据——比如他在面板上手写进去的（<see cref="SaveEdited"/>）。</summary>
        User,

        /// <summary>用户在面板上改写过的判据。来源留着——点开还能看到原句；但内容已不再是原句。</summary>
        Edited,
    }

    /// <summary>一条判据。<see cref="SourceQuote"/> 是 <see cref="SourceFile"/> 里的一句原话，没有来源时为空。</summary>
    public sealed class Entry
    {
        /// <summary>条目的 <c>[yyyy-MM-dd]</c> 日期前缀——讲这条记忆自己的时效，不是判据指向的那份文档的时效。</summary>
        public string Stamp = "";

        public string Text = "";
        public string SourceFile = "";
        public string SourceQuote = "";
        /// <summary>
        /// Defaults to User; Parse upgrades it to Quoted when a source line follows an entry that
        /// had no badge.
        /// </summary>
        public Basis Basis = Basis.User;
    }

    /// <summary>一条已被他删掉的判据。存的是原话而不是序号——序号会随增删漂移；
    /// 判据换说法重提一遍，原话匹配仍然能拦住它。</summary>
    public sealed class Rejected
    {
        public string Text = "";
        public string SourceFile = "";
        public string SourceQuote = "";
    }

    /// <summary>
    /// In-memory form of criteria.md; Header is every line before the first recognised "## "
    /// section, trimmed.
    /// </summary>
    public sealed class Parsed
    {
        public List<Entry> Entries = new();
        public List<Rejected> RejectedList = new();
        public string Header = "";
    }

    /// <summary>一次合并的结果。</summary>
    public sealed class MergeResult
    {
        public int Added;
        public int SkippedRejected;
        public int SkippedDuplicate;
        /// <summary>
        /// Number of entries dropped from the front of the list after the merged count went over
        /// MaxEntries.
        /// </summary>
        public int Evicted;
        /// <summary>
        /// Set on a read failure (nothing written) or a write failure (counters still reflect the
        /// attempted merge).
        /// </summary>
        public string? Error;
        public string FilePath = "";
    }

    /// <summary>一次保存面板编辑的结果。</summary>
    public sealed class SaveResult
    {
        /// <summary>
        /// True only after the new file was written; a failed backup or write leaves it false with
        /// Error set.
        /// </summary>
        public bool Ok;
        public int NewlyRejected;
        public string? Error;
        public string FilePath = "";
    }

    /// <summary>按来源摘掉判据的结果：每个来源文件摘掉了几条。</summary>
    public sealed class RevokeResult
    {
        public string? Error;
        /// <summary>
        /// RevokeBySource uses a zero total to skip writing the file.
        /// </summary>
        public int Total => Revoked.Values.Sum();
        public Dictionary<string, int> Revoked = new();
    }

    // ================================================================
    // 路径 / 标注
    // ================================================================

    private static string SworkDir(string folder) => Path.Combine(folder, ".swork");

    /// <summary>这个文件夹的判据文件。</summary>
    public static string CriteriaPath(string folder) => Path.Combine(SworkDir(folder), "criteria.md");

    /// <summary>面板里给判据标依据类型的徽章——归纳、手写、改写都有徽章，有原句的那类不贴。</summary>
    public static string Label(Basis b) => b switch
    {
        Basis.Quoted => "",
        Basis.Inferred => "（归纳）",
        Basis.User => "（你写的）",
        Basis.Edited => "（你改写）",
        _ => "",
    };

    /// <summary>把一整条判据规整成可比较的形态——去掉列表前缀、日期前缀、徽章和空白。</summary>
    public static string Normalize(string s)
    {
        // Worked example: "- [x] （归纳）Pay Within 90 Days" loses "- ", then the bracket stamp, then
        // the badge, then all whitespace, and is lowercased to "paywithin90days".
        var t = s.Trim();
        if (t.StartsWith("- ", StringComparison.Ordinal)) t = t[2..];
        if (t.StartsWith("[", StringComparison.Ordinal))
        {
            var di = t.IndexOf("] ", StringComparison.Ordinal);
            if (di >= 0) t = t[(di + 2)..];
        }
        foreach (var tag in new[] { "（归纳）", "（你写的）", "（你改写）" })
            if (t.StartsWith(tag, StringComparison.Ordinal)) t = t[tag.Length..];
        return Regex.Replace(t, @"\s+", "").ToLowerInvariant();
    }

    /// <summary>「文件名 + 规整原话」；原话为空时没有这个键。</summary>
    public static string? QuoteKey(string file, string quote)
    {
        // The "q:" and "t:" prefixes let quote keys and text keys share one HashSet without
        // colliding.
        var q = Normalize(quote);
        return q.Length == 0 ? null : "q:" + Normalize(file) + "|" + q;
    }

    public static string TextKey(string text) => "t:" + Normalize(text);

    // ================================================================
    // 比较键：拦他删过的、去重
    // ================================================================

    private static (string text, string? quote) Keys(string file, string? quote, string text)
        => (TextKey(text), QuoteKey(file, quote!));

    /// <summary>一条判据跟某条「已见过」的（比如他删过的），是不是说的同一件事：
    /// 规整后的正文或「文件 + 原话」任一命中即算。</summary>
    private static bool Hits(HashSet<string> set, (string text, string? quote) k)
        => set.Contains(k.text) || (k.quote is not null && set.Contains(k.quote));

    // ================================================================
    // 解析 / 读写
    // ================================================================

    private enum Sec { Head, Criteria, RejectedSec }

    /// <summary>
    /// Line-by-line state machine over the file text; each "## " heading switches the section, and
    /// source lines attach to the entry read just before them.
    /// </summary>
    public static Parsed Parse(string raw)
    {
        var p = new Parsed();
        var head = new List<string>();
        var sec = Sec.Head;
        // Normalises CRLF first so Windows-edited files split into the same lines.
        foreach (var line0 in raw.Replace("\r\n", "\n").Split('\n'))
        {
            var l = line0.Trim();
            if (l.StartsWith("## ", StringComparison.Ordinal))
            {
                // "已否决" is checked first; a "## " heading containing neither keyword keeps the
                // current section and is itself dropped.
                sec = l.Contains("已否决") ? Sec.RejectedSec
                    : l.Contains("判据") ? Sec.Criteria
                    : sec;
                continue;
            }
            switch (sec)
            {
                case Sec.Head:
                    // Header lines keep their original indentation, unlike section lines, which
                    // are trimmed.
                    head.Add(line0);
                    break;

                case Sec.RejectedSec:
                    // 「· 依据」行跟在它属于的那条后面——否决簿也保留原文
                    if (IsSourceLine(l))
                    {
                        if (p.RejectedList.Count == 0) break; // 孤儿：不接在别的条目后面
                        (p.RejectedList[^1].SourceFile, p.RejectedList[^1].SourceQuote) = ParseSourceLine(l);
                        break;
                    }
                    // Any other line in this section, such as a blank, is ignored.
                    if (!l.StartsWith("- ", StringComparison.Ordinal)) break;
                    var rt = l[2..].Trim();
                    if (rt.Length == 0) break;
                    // Rejected text is stored as written, stamp and badge included; Normalize
                    // strips those when keys are compared.
                    p.RejectedList.Add(new Rejected { Text = rt });
                    break;

                case Sec.Criteria:
                    if (IsSourceLine(l))
                    {
                        // 前面没有条目的孤儿依据行不读进内存
                        if (p.Entries.Count == 0) break;
                        (p.Entries[^1].SourceFile, p.Entries[^1].SourceQuote) = ParseSourceLine(l);
                        // 没有徽章却带了来源的条目，算作有原句
                        if (p.Entries[^1].SourceFile.Length > 0 && p.Entries[^1].Basis == Basis.User)
                            p.Entries[^1].Basis = Basis.Quoted;
                        break;
                    }
                    // 老格式（没有 · 依据）的条目，原样保留——不破坏用户已有内容
                    if (l.StartsWith("- ", StringComparison.Ordinal))
                    {
                        var t = l[2..].Trim();
                        var stamp = "";

                        // 日期前缀
                        if (t.StartsWith("[", StringComparison.Ordinal))
                        {
                            var k = t.IndexOf("] ", StringComparison.Ordinal);
                            // The stamp is the text between the brackets, e.g. "[x] rule" gives
                            // stamp "x" and text "rule"; a "[" with no "] " leaves the text
                            // untouched.
                            if (k >= 0) { stamp = t[1..k]; t = t[(k + 2)..]; }
                        }

                        // An entry without a badge counts as handwritten by the user.
                        var basis = Basis.User;
                        foreach (var (tag, b) in new[] {
                                    ("（归纳）", Basis.Inferred),
                                    ("（你写的）", Basis.User),
                                    ("（你改写）", Basis.Edited) })
                        {
                            if (t.StartsWith(tag, StringComparison.Ordinal))
                            {
                                t = t[tag.Length..];
                                basis = b;
                            }
                        }

                        t = t.Trim();
                        // An entry that is empty after its stamp and badge are removed is dropped.
                        if (t.Length != 0)
                            p.Entries.Add(new Entry { Text = t, SourceFile = "", SourceQuote = "", Basis = basis, Stamp = stamp });
                    }
                    break;
            }
        }
        p.Header = string.Join("\n", head).Trim();
        return p;
    }

    /// <summary>
    /// Accepts the marker with or without a space after the dot; Parse has already trimmed the
    /// line, so Render's two-space indent does not matter.
    /// </summary>
    private static bool IsSourceLine(string t)
        => t.StartsWith("· 依据", StringComparison.Ordinal) || t.StartsWith("·依据", StringComparison.Ordinal);

    /// <summary>「· 依据《文件名》：「原话」」。只有一个《》没有「」的旧格式也读得进来（原话留空）。</summary>
    public static (string file, string quote) ParseSourceLine(string t)
    {
        // For "· 依据《a.md》：「q」" the first pattern gives ("a.md", "q"); the colon may be full- or
        // half-width. A line with only 《a.md》 falls back to ("a.md", ""), and a line with no 《》
        // gives two empty strings.
        var m = Regex.Match(t, @"《(.*?)》[：:]\s*「(.*)」\s*$", RegexOptions.Singleline);
        if (m.Success) return (m.Groups[1].Value, m.Groups[2].Value);
        var f = Regex.Match(t, @"《(.*?)》", RegexOptions.Singleline);
        return f.Success ? (f.Groups[1].Value, "") : ("", "");
    }

    public static Parsed Load(string folder)
    {
        // Any read or parse failure, including a missing file, yields an empty Parsed.
        try { return Parse(File.ReadAllText(CriteriaPath(folder), Encoding.UTF8)); }
        catch { return new Parsed(); }
    }

    /// <summary>
    /// Writes the same format Parse reads: badge after the stamp, and an indented source line only
    /// when SourceFile is set. Quoted entries carry no badge and get their basis back from the
    /// source line.
    /// </summary>
    public static string Render(Parsed p)
    {
        var sb = new StringBuilder();
        var header = string.IsNullOrEmpty(p.Header) ? HeaderText : p.Header;
        sb.Append(header).Append("\n\n");

        sb.Append(SectionCriteria).Append('\n');
        if (p.Entries.Count == 0)
            sb.Append("<!-- 还没有提炼出判据。点「提炼我的判据」，或自己手写一条。 -->\n");

        // Entries keep their list order, which is what Merge relies on to treat the front as
        // oldest.
        foreach (var e in p.Entries)
        {
            var stamp = string.IsNullOrEmpty(e.Stamp) ? "" : "[" + e.Stamp + "] ";
            sb.Append($"- {stamp}{Label(e.Basis)}{e.Text}\n");
            if (!string.IsNullOrEmpty(e.SourceFile))
                sb.Append($"  · 依据《{e.SourceFile}》：「{e.SourceQuote}」\n");
        }

        // The rejected heading is written only when the list is non-empty.
        if (p.RejectedList.Count > 0)
        {
            sb.Append('\n').Append(SectionRejected).Append('\n');
            foreach (var r in p.RejectedList)
            {
                sb.Append($"- {r.Text}\n");
                if (!string.IsNullOrEmpty(r.SourceFile))
                    sb.Append($"  · 依据《{r.SourceFile}》：「{r.SourceQuote}」\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads the current file, builds key sets for rejected and existing entries, filters and
    /// stamps the candidates, trims to MaxEntries and writes the result back.
    /// </summary>
    public static MergeResult Merge(string folder, IEnumerable<Entry> incoming, DateTime? now = null)
    {
        var result = new MergeResult { FilePath = CriteriaPath(folder) };
        Parsed parsed;
        try
        {
            // A missing file starts from empty; a read failure returns before anything is written,
            // so the file on disk is left as it was.
            parsed = File.Exists(result.FilePath)
                ? Parse(File.ReadAllText(result.FilePath, Encoding.UTF8))
                : new Parsed();
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }

        // 他删过的
        var rejected = new HashSet<string>();
        foreach (var r in parsed.RejectedList)
        {
            var k = Keys(r.SourceFile, r.SourceQuote, r.Text);
            rejected.Add(k.text);
            if (k.quote is not null) rejected.Add(k.quote);
        }

        // 他手头已有的
        var existing = new HashSet<string>();
        foreach (var e in parsed.Entries)
        {
            var k = Keys(e.SourceFile, e.SourceQuote, e.Text);
            existing.Add(k.text);
            if (k.quote is not null) existing.Add(k.quote);
        }

        // Invariant culture keeps the stamp in yyyy-MM-dd digits whatever the UI culture is; the
        // now argument lets the date be fixed.
        var stamp = (now ?? DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        foreach (var candidate in incoming)
        {
            // A copy is made so the caller's objects are not modified.
            var e = new Entry
            {
                Text = candidate.Text,
                SourceFile = candidate.SourceFile,
                SourceQuote = candidate.SourceQuote,
                Basis = candidate.Basis,
                Stamp = candidate.Stamp,
            };
            // Newlines are flattened because an entry and its source must each stay on one file
            // line for Parse to read them back.
            e.Text = e.Text.Trim().Replace("\n", " ");
            e.SourceQuote = e.SourceQuote.Replace("\n", " ");
            if (e.Text.Length > MaxEntryChars) e.Text = e.Text[..MaxEntryChars];
            if (e.Text.Length == 0) continue;

            var k = Keys(e.SourceFile, e.SourceQuote, e.Text);
            // The rejected check runs first, so a candidate matching both sets counts as rejected,
            // not as a duplicate.
            if (Hits(rejected, k)) { result.SkippedRejected++; continue; }
            if (Hits(existing, k)) { result.SkippedDuplicate++; continue; }

            // Recording the text key here also stops duplicates within the same incoming batch.
            existing.Add(k.text);
            // Any stamp on the candidate is replaced by the merge date.
            e.Stamp = stamp;
            parsed.Entries.Add(e);
            result.Added++;
        }

        // Worked example: 58 existing plus 5 added gives 63, so Evicted is 3 and the first three,
        // the oldest, are dropped.
        if (parsed.Entries.Count > MaxEntries)
        {
            result.Evicted = parsed.Entries.Count - MaxEntries;
            parsed.Entries = parsed.Entries.Skip(result.Evicted).ToList();
        }

        try
        {
            Directory.CreateDirectory(SworkDir(folder));
            // UTF-8 without a BOM.
            File.WriteAllText(result.FilePath, Render(parsed), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// The text is the whole panel content; it becomes the new file, and the diff against the file
    /// on disk decides what counts as rejected.
    /// </summary>
    public static SaveResult SaveEdited(string folder, string text)
    {
        var result = new SaveResult { FilePath = CriteriaPath(folder) };
        var parsed = Load(folder);

        var newEntries = Parse(text);

        // 看看他在文本框里留下了哪些判据（规整之后对比，不因为换标签、改日期就被当成动过）
        var kept = new HashSet<string>();
        foreach (var e in newEntries.Entries)
        {
            var k = Keys(e.SourceFile, e.SourceQuote, e.Text);
            kept.Add(k.text);
            if (k.quote is not null) kept.Add(k.quote);
        }

        // 文本框里没有了的非手写判据——都是他删掉的，记进已否决
        var newlyRejected = new List<Rejected>();
        foreach (var e in parsed.Entries)
        {
            // Handwritten (User) entries missing from the text simply disappear and are not
            // recorded as rejected.
            if (e.Basis is not (Basis.Quoted or Basis.Inferred or Basis.Edited)) continue;
            var k = Keys(e.SourceFile, e.SourceQuote, e.Text);
            if (Hits(kept, k)) continue;
            newlyRejected.Add(new Rejected { Text = e.Text, SourceFile = e.SourceFile, SourceQuote = e.SourceQuote });
        }

        // 合并已否决
        var rejectedKeys = new HashSet<string>();
        // Rejected lines the user left in the text box form the base list, so deleting a line
        // there lets that entry be merged again later.
        foreach (var r in newEntries.RejectedList)
        {
            var k = Keys(r.SourceFile, r.SourceQuote, r.Text);
            rejectedKeys.Add(k.text);
            if (k.quote is not null) rejectedKeys.Add(k.quote);
        }
        foreach (var r in newlyRejected)
        {
            var k = Keys(r.SourceFile, r.SourceQuote, r.Text);
            // Newly rejected entries already present by either key are skipped, which avoids
            // duplicate rejected lines.
            if (Hits(rejectedKeys, k)) continue;
            rejectedKeys.Add(k.text);
            if (k.quote is not null) rejectedKeys.Add(k.quote);
            newEntries.RejectedList.Add(r);
        }

        // Worked example: 205 rejected entries means skipping 5 from the front and keeping the
        // newest 200.
        if (newEntries.RejectedList.Count > MaxRejected)
            newEntries.RejectedList = newEntries.RejectedList.Skip(newEntries.RejectedList.Count - MaxRejected).ToList();

        try
        {
            Directory.CreateDirectory(SworkDir(folder));
            // The previous content is copied to criteria.md.bak before the overwrite; an empty old
            // file is not backed up.
            if (File.Exists(result.FilePath))
            {
                var old = File.ReadAllText(result.FilePath, Encoding.UTF8);
                if (old.Length > 0) File.WriteAllText(result.FilePath + ".bak", old, new UTF8Encoding(false));
            }
            File.WriteAllText(result.FilePath, Render(newEntries), new UTF8Encoding(false));
            result.Ok = true;
            result.NewlyRejected = newlyRejected.Count;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>把来源钉在给定文件上的原话 / 归纳判据都摘掉；手写和改写的不动。没有摘掉任何一条时不写文件。</summary>
    public static RevokeResult RevokeBySource(string folder, ISet<string> sources)
    {
        var result = new RevokeResult();
        // With no sources given, it returns an empty result without reading the file.
        if (sources.Count == 0) return result;

        var parsed = Load(folder);
        var remaining = new List<Entry>();
        foreach (var e in parsed.Entries)
        {
            // Only Quoted and Inferred entries are removed; User and Edited entries stay even when
            // their source file matches.
            if (e.Basis is Basis.Quoted or Basis.Inferred
                && !string.IsNullOrEmpty(e.SourceFile)
                && sources.Contains(e.SourceFile))
            {
                // On a file's first hit TryGetValue leaves n at 0, so the count starts at 1.
                result.Revoked.TryGetValue(e.SourceFile, out var n);
                result.Revoked[e.SourceFile] = n + 1;
            }
            else
            {
                remaining.Add(e);
            }
        }
        // Nothing matched, so the file is left unwritten.
        if (result.Total == 0) return result;

        parsed.Entries = remaining;
        try
        {
            Directory.CreateDirectory(SworkDir(folder));
            File.WriteAllText(CriteriaPath(folder), Render(parsed), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>带给小鲸的判据上下文；没有判据时返回 null。</summary>
    public static string? Context(string folder)
    {
        var parsed = Load(folder);
        // With no entries, it returns null even if the rejected list is not empty.
        if (parsed.Entries.Count == 0) return null;

        var lines = new List<string>
        {
            "## 用户的判据（他**怎么判断**，不是文件里写了什么）",
            "",
            "下面每条都是从本文件夹的文档里提炼的、或用户手写的。**用途是判断新东西**——",
            "用户拿一份文件夹里从没出现过的方案来问「这个可行吗」时，按这些标准去评。",
            "",
            "🛑 用到某一条时，**必须把它和它的来源一起说出来**（例：「依据你 6-11 周会上说的『账期超 90 天的不接』，这份方案的 120 天账期不符合」）。",
            "这不是格式要求：判据是归纳出来的，可能提炼错、可能已经过期，**说出来用户才能当场否掉**。不点来源就等于把一条可能编错的标准冒充成他的立场。",
            "判据与用户当下说的话冲突时，**以他当下说的为准**，并指出这条判据可能该更新了。",
            "判据里没覆盖到的事，就说没覆盖到，不要顺着语气替他扩展一条新的。",
            "",
        };

        foreach (var e in parsed.Entries)
        {
            // Each basis gets its own bracketed provenance tag, so the model can tell handwritten,
            // edited and extracted criteria apart; Quoted and Inferred differ only in the verb
            // before the source file.
            switch (e.Basis)
            {
                case Basis.User:
                    lines.Add("- " + e.Text + "\u3000【用户手写】");
                    break;
                case Basis.Edited:
                    lines.Add(string.IsNullOrEmpty(e.SourceFile)
                        ? "- " + e.Text + "\u3000【用户改写】"
                        : $"- {e.Text}\u3000【用户改写自《{e.SourceFile}》，原文曾说：「{e.SourceQuote}」】");
                    break;
                default:
                    var how = e.Basis == Basis.Inferred ? "归纳自" : "原话见";
                    lines.Add($"- {e.Text}\u3000【{how}《{e.SourceFile}》：「{e.SourceQuote}」】");
                    break;
            }
        }

        var text = string.Join("\n", lines);
        // The cut can fall mid-entry; the appended note then tells the reader that the list is
        // incomplete.
        if (text.Length > MaxContextChars)
            text = text[..MaxContextChars] + "\n…（判据过多已截断，可在项目记忆面板里精简）";
        return text;
    }
}
