/*
 * Decides whether a slash-separated relative path is ignored by gitignore files stacked per
 * directory. Each directory's rules are loaded lazily through the loader, parsed into anchored
 * case-insensitive regexes and cached until Invalidate. IsIgnored first tests every ancestor as a
 * directory, then the path itself. MatchOne walks from the root down to the path's parent
 * directory, testing each directory's rules against the path relative to that directory, and the
 * last matching rule wins. Parse, ParseLine and GlobToRegex turn the file text into Rule records.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AIAssistantClient.Services;

/// <summary>
/// clone-canonical .gitignore 规则集。
///
/// <para>每一层目录的 .gitignore 由 loader 按相对目录读取并缓存；判定时从根往下逐层叠加，
/// 后面的规则覆盖前面的，<c>!</c> 否定保留。祖先目录被忽略，则其下所有路径都被忽略。</para>
/// </summary>
public sealed class PersonaGitIgnore
{
    /// <summary>
    /// The key is the directory path relative to the root, with "" for the root itself.
    /// </summary>
    private readonly Func<string, string?> _loader;                     // "" = 根 → .gitignore 文本；null = 没有
    /// <summary>
    /// Keys compare case-insensitively, so "Docs" and "docs" share one cached rule list.
    /// </summary>
    private readonly Dictionary<string, List<Rule>> _byDir =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public PersonaGitIgnore(Func<string, string?> loader) => _loader = loader;

    /// <summary>磁盘上的 .gitignore 改了（Android invalidate / FOLDER_WATCHER_EVENT_CLOSE_WRITE）。</summary>
    public void Invalidate() { lock (_gate) _byDir.Clear(); }

    /// <summary>
    /// 这条相对路径（正斜杠）是不是被忽略。
    /// **不含 / 的规则匹配任意层的结尾分量；含 / 的相对整条路径；末尾 / 只命中目录**。
    /// </summary>
    public bool IsIgnored(string rel, bool isDir)
    {
        // For "a/b/c.txt" it tests "a" and "a/b" as directories, then the full path with the
        // caller's isDir.
        var parts = rel.Split('/');
        // 先看祖先段（从最浅到最深）：任一祖先目录被忽略，整棵子树都被忽略。
        for (int i = 1; i < parts.Length; i++)
            if (MatchOne(parts, i, isDir: true))
                return true;
        return MatchOne(parts, parts.Length, isDir);
    }

    /// <summary>只判这条路径自身，不看祖先目录是否被忽略。</summary>
    public bool IsIgnoredShallow(string rel, bool isDir)
    {
        var parts = rel.Split('/');
        return MatchOne(parts, parts.Length, isDir);
    }

    /// <summary>取前 count 个分量组成的路径：从根到它的父目录逐层读 .gitignore，规则依次叠加，后面的覆盖前面的。</summary>
    private bool MatchOne(string[] parts, int count, bool isDir)
    {
        // Stays null until a rule matches; a negated match sets false, and no match at all means
        // not ignored.
        bool? decided = null;
        // For parts a/b/c and count 3 it visits "", "a" and "a/b", testing "a/b/c", "b/c" and "c"
        // in turn.
        for (int i = 0; i < count; i++)
        {
            var dir = string.Join("/", parts, 0, i);                  // "" = 根
            var rules = RulesOf(dir);
            if (rules.Count == 0) continue;
            var candidate = string.Join("/", parts, i, count - i);    // 这个文件相对它所在目录的路径
            foreach (var r in rules)
            {
                // Directory-only rules are skipped for files.
                if (r.DirOnly && !isDir) continue;
                if (r.Rx.IsMatch(candidate)) decided = !r.Negate;
            }
        }
        return decided == true;
    }

    private List<Rule> RulesOf(string dir)
    {
        // Loading happens outside the lock, so two threads may load the same directory; both store
        // the same parse.
        lock (_gate) if (_byDir.TryGetValue(dir, out var hit)) return hit;
        string? text = null;
        // A throwing loader is treated like a missing file: that level has no rules.
        try { text = _loader(dir); } catch { text = null; }
        var rules = text == null ? new List<Rule>() : Parse(text);   // 找不到 = 这层没有规则，不是错误
        lock (_gate) _byDir[dir] = rules;
        return rules;
    }

    private static List<Rule> Parse(string text)
    {
        var rules = new List<Rule>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var r = ParseLine(raw);
            if (r != null) rules.Add(r);
        }
        return rules;
    }

    private static Rule? ParseLine(string line)
    {
        if (line.Length > 0 && line[0] == '\uFEFF') line = line[1..];    // BOM
        // 行尾空格（末尾一个 \ 前面的那个空格要保留）
        int end = line.Length;
        while (end > 0 && line[end - 1] == ' ' && !(end >= 2 && line[end - 2] == '\\')) end--;
        // Trailing spaces are trimmed except one escaped by a backslash, so "foo\ " keeps its last
        // space.
        line = line[..end];
        if (line.Length == 0 || line[0] == '#') return null;

        bool negate = false;
        // A leading ! negates the rule; "\!" and "\#" drop the backslash, so the character stays
        // literal.
        if (line[0] == '!') { negate = true; line = line[1..]; }
        else if (line.StartsWith("\\!", StringComparison.Ordinal) || line.StartsWith("\\#", StringComparison.Ordinal)) line = line[1..];
        if (line.Length == 0) return null;

        bool dirOnly = false;
        // TrimEnd removes every trailing slash; "build/" then matches only directories named
        // build.
        if (line.EndsWith("/", StringComparison.Ordinal)) { dirOnly = true; line = line.TrimEnd('/'); }
        if (line.Length == 0) return null;

        // Decided before the leading slash is stripped, so "/foo" and "a/b" are anchored but "foo"
        // and "build/" are not.
        bool anchored = line.Contains('/');
        if (line.StartsWith("/", StringComparison.Ordinal)) line = line[1..];
        if (line.Length == 0) return null;

        string pat = GlobToRegex(line);
        // 不含 / 的规则：任意层（含根自身）都能命中，用可选的 "任意目录/" 前缀。
        string body = anchored ? $"^{pat}$" : $"^(?:.*/)?{pat}$";
        try
        {
            return new Rule(
                new Regex(body, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                negate, dirOnly);
        }
        catch (ArgumentException) { return null; }   // 无法编译的规则直接跳过
    }

    /// <summary>
    /// gitignore glob → 正则。整段 **（左侧是 / 或串首，右侧是 / 或串尾）匹配任意路径（含空）；其余 * 不跨 /。
    /// </summary>
    internal static string GlobToRegex(string glob)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < glob.Length)
        {
            char c = glob[i];
            if (c == '*')
            {
                // ** counts as a wildcard spanning directories only when a slash or the start is
                // on its left.
                bool dbl = i + 1 < glob.Length && glob[i + 1] == '*';
                bool left = i == 0 || glob[i - 1] == '/';
                if (dbl && left)
                {
                    int after = i + 2;
                    if (after == glob.Length) { sb.Append(".*"); i = after; continue; }       // 末尾的 ** 匹配其下一切
                    if (glob[after] == '/') { sb.Append("(?:.*/)?"); i = after + 1; continue; }
                }
                // A ** that is not at a segment boundary acts like a single * and does not cross
                // slashes.
                if (dbl) { sb.Append("[^/]*"); i += 2; } else { sb.Append("[^/]*"); i++; }
            }
            else if (c == '?') { sb.Append("[^/]"); i++; }
            else if (c == '\\' && i + 1 < glob.Length) { sb.Append(Regex.Escape(glob[i + 1].ToString())); i += 2; }
            else if (c == '[')
            {
                // Searching from i+2 makes a ] right after [ a member, so "[]a]" is one class.
                int close = glob.IndexOf(']', Math.Min(i + 2, glob.Length));   // [] 里开头的 ] 算成员
                if (close > i)
                {
                    var inner = glob[(i + 1)..close];
                    // "[!abc]" becomes the negated regex class "[^abc]".
                    if (inner.StartsWith("!", StringComparison.Ordinal)) inner = "^" + inner[1..];
                    // Backslashes are doubled so the regex treats them as literal characters
                    // inside the class.
                    sb.Append('[').Append(inner.Replace("\\", "\\\\")).Append(']');
                    i = close + 1;
                }
                else { sb.Append(Regex.Escape(c.ToString())); i++; }
            }
            else { sb.Append(Regex.Escape(c.ToString())); i++; }
        }
        return sb.ToString();
    }

    private sealed record Rule(Regex Rx, bool Negate, bool DirOnly);
}
