/*
 * Builds and fingerprints the set of folder documents eligible for criteria extraction. ScanFolder
 * walks the canonicalized folder and skips hidden and dot-named entries, the .swork tree and
 * reparse points. Rank keeps supported extensions, orders them priority-keyword names first, then
 * newest, then by path, and caps the list at MaxDocuments. Fit loads each pick's text and trims it
 * to the per-document and total code-point budgets. CandidateFingerprints maps the ranked picks to
 * mtime seconds, and SignatureOf folds such a map into a stable FNV-1a hash plus a count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 提炼候选集 = 用户工作文件文件夹里的支撑文档：不含噪音、不含自己的产物。
    ///
    /// <para>隐藏项/点目录一律排除；<c>.swork/</c> 整棵排除，不排除就会把上次
    /// 产物读进本次提炼放大（见 <see cref="IsOwnArtifactPath"/>）。做在这一层
    /// 而不是让每个调用方自觉过滤。</para>
    ///
    /// <para>数量/大小上限：文档多了不是更好；优先纪要/会议这类名字提示
    /// （那里最集中地装着"不做""取消"这种指向项目层面的词）。</para>
    /// </summary>
    public static class CriteriaCandidates
    {
        /// <summary>
        /// RelPath is relative to the scan root and always uses '/' as built by Walk. Modified is a
        /// UTC timestamp.
        /// </summary>
        public sealed class FileMeta
        {
            public string RelPath { get; set; } = "";
            public DateTimeOffset Modified { get; set; }
        }

        /// <summary>一次全量提炼最多送多少份文档。</summary>
        public const int MaxDocuments = 40;
        /// <summary>送进模型的总正文字符上限。超出预算丢弃的文档
        /// 计入 <see cref="Fitted.DroppedByBudget"/>，不静默漏读。</summary>
        public const int MaxTotalChars = 60_000;
        /// <summary>单文档正文上限（截断而非排除）——一份超长纪要
        /// 吃光预算会把后面的文档全部挤掉。
        /// This cap is counted in code points, the same as MaxTotalChars.
        /// </summary>
        public const int MaxDocChars = 20_000;
        /// <summary>单文档送模型前的最低有效字符数。剩余预算不足这个数时，
        /// 与其送碎片不如明确丢弃并计入 <see cref="Fitted.DroppedByBudget"/>。</summary>
        public const int MinUsefulChars = 200;

        /// <summary>自有产物目录前缀。</summary>
        public const string OwnDirPrefix = ".swork/";

        /// <summary>可提炼的支撑文档扩展名（小写、不含点）。</summary>
        public static readonly IReadOnlyCollection<string> SupportedExts = new HashSet<string>(StringComparer.Ordinal)
        {
            "md", "markdown", "txt", "text", "csv", "docx", "pptx", "pdf",
        };

        /// <summary>优先文件名关键词（大小写不敏感子串）。</summary>
        public static readonly IReadOnlyList<string> PriorityKeywords = new[]
        {
            "纪要", "会议", "周会", "月会", "复盘", "决议", "决策", "评审",
            "讨论", "minutes", "meeting", "review", "retro", "1on1", "沟通",
            "访谈",
        };

        /// <summary>
        /// Picked is in rank order. Unsupported counts files with an unsupported extension, and
        /// Overflow counts supported files cut by the cap.
        /// </summary>
        public sealed class Ranked
        {
            public List<FileMeta> Picked { get; } = new();
            public int Unsupported { get; set; }
            public int Overflow { get; set; }
        }

        /// <summary>
        /// Text may be shortened by Fit; Truncated records when it was.
        /// </summary>
        public sealed class Doc
        {
            public string Path { get; set; } = "";
            public string Text { get; set; } = "";
            public bool Truncated { get; set; }
        }

        /// <summary>
        /// Counters for loaded documents that were not sent in full: Empty means no usable text,
        /// DroppedByBudget means left out whole, and Truncated means sent shortened.
        /// </summary>
        public sealed class Fitted
        {
            public List<Doc> Docs { get; } = new();
            public int Empty { get; set; }
            public int DroppedByBudget { get; set; }
            public int Truncated { get; set; }
        }

        /// <summary>扩展名（小写、不含点）；无扩展返回空串。</summary>
        public static string Ext(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var slash = path.LastIndexOfAny(new[] { '/', '\\' });
            var name = slash >= 0 ? path[(slash + 1)..] : path;
            var dot = name.LastIndexOf('.');
            // Leading-dot and trailing-dot names have no extension. ".gitignore" and "a." give "",
            // "Notes.MD" gives "md", and "a.tar.gz" gives "gz".
            if (dot <= 0 || dot == name.Length - 1) return "";
            return name[(dot + 1)..].ToLowerInvariant();
        }

        /// <summary>是否可提炼的支撑文档。</summary>
        public static bool IsSupported(string path) => SupportedExts.Contains(Ext(path));

        /// <summary>是否命中优先关键词。</summary>
        public static bool IsPriority(string path)
        {
            // The whole relative path is checked, so a directory name also counts. "会议/plan.md"
            // and "Weekly-Meeting.docx" both match.
            var p = (path ?? "").ToLowerInvariant();
            foreach (var k in PriorityKeywords)
                if (p.Contains(k.ToLowerInvariant(), StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>排序 + 截断。优先关键词在前，其余按修改日期新→旧，
        /// 最后按相对路径字母序打破平局（不能靠读取顺序抢预算）；超出
        /// <see cref="MaxDocuments"/> 的部分计入 <see cref="Ranked.Overflow"/>
        /// 而不是静音。</summary>
        public static Ranked Rank(IEnumerable<FileMeta> files)
        {
            var rank = new Ranked();
            var supported = new List<FileMeta>();
            foreach (var f in files)
            {
                if (!IsSupported(f.RelPath)) rank.Unsupported++;
                else supported.Add(f);
            }

            // Order: priority names come first, then newer Modified values, and ties fall to
            // ordinal path comparison, so the result does not depend on scan order.
            supported.Sort((a, b) =>
            {
                var pa = IsPriority(a.RelPath);
                var pb = IsPriority(b.RelPath);
                if (pa != pb) return pa ? -1 : 1;
                if (a.Modified != b.Modified) return a.Modified > b.Modified ? -1 : 1;
                return string.CompareOrdinal(a.RelPath, b.RelPath);
            });

            // Example: 45 supported files give Overflow 5, and the first 40 in rank order are
            // kept.
            if (supported.Count > MaxDocuments)
            {
                rank.Overflow = supported.Count - MaxDocuments;
                supported = supported.Take(MaxDocuments).ToList();
            }
            rank.Picked.AddRange(supported);
            return rank;
        }

        /// <summary>按预算截/弃正文。load 返回 null/空表示读不到或只有二进制。</summary>
        public static Fitted Fit(IEnumerable<FileMeta> picked, Func<string, string?> load)
        {
            var fit = new Fitted();
            var total = 0;
            foreach (var f in picked)
            {
                var raw = load(f.RelPath);
                // A null or whitespace-only load counts as Empty and uses no budget.
                if (string.IsNullOrWhiteSpace(raw)) { fit.Empty++; continue; }

                // load has already run for this file by the time the budget check drops it.
                if (total >= MaxTotalChars) { fit.DroppedByBudget++; continue; }

                var text = raw;
                var n = CharCount(text);
                var cut = false;
                // Example: with total 50000, a 25000-code-point document is first cut to 20000 and
                // then to the remaining 10000, and total reaches 60000. Had only 150 remained
                // (below 200), the document would have been dropped instead.
                if (n > MaxDocChars)
                {
                    text = Prefix(text, MaxDocChars);
                    n = CharCount(text);
                    cut = true;
                }
                var remaining = MaxTotalChars - total;
                if (n > remaining)
                {
                    // 剩余预算连碎片都不值得送：把这份丢掉并计数，
                    // 不给那点预算切块。
                    if (remaining < MinUsefulChars)
                    {
                        fit.DroppedByBudget++;
                        continue;
                    }
                    text = Prefix(text, remaining);
                    n = CharCount(text);
                    cut = true;
                }
                // Counted once even when a document was cut by both limits.
                if (cut) fit.Truncated++;
                total += n;
                fit.Docs.Add(new Doc { Path = f.RelPath, Text = text, Truncated = cut });
            }
            return fit;
        }

        /// <summary>按 Unicode 码点计数（不按 UTF-16 单元）。</summary>
        public static int CharCount(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            var count = 0;
            // Counts runes, so a surrogate pair such as an emoji counts as one.
            foreach (var _ in s.EnumerateRunes()) count++;
            return count;
        }

        /// <summary>取前 n 个码点，不切坏代理对；不足 n 返回原串。</summary>
        public static string Prefix(string s, int n)
        {
            if (n <= 0 || string.IsNullOrEmpty(s)) return "";
            var count = 0;
            var units = 0;
            foreach (var r in s.EnumerateRunes())
            {
                // Example: "a😀b" with n=2 takes a (1 unit) and 😀 (2 units), so units is 3 and the
                // result is "a😀".
                if (count == n) break;
                // units is the slice length in UTF-16 units, which keeps surrogate pairs whole.
                units += r.Utf16SequenceLength;
                count++;
            }
            // count < n means the string has fewer than n code points, so it is returned whole.
            return count < n ? s : s[..units];
        }

        // ---------------- 文档集指纹 ----------------

        /// <summary>文档集指纹：候选文件的 (相对路径, 修改时间秒) 映射。
        /// 文件级粒度；只判文件名 + mtime 不读 hash。</summary>
        public static Dictionary<string, long> CandidateFingerprints(string folder)
        {
            var ranked = Rank(ScanFolder(folder));
            var fp = new Dictionary<string, long>(StringComparer.Ordinal);
            // Only the capped, ranked picks are fingerprinted, at whole-second mtime resolution.
            foreach (var f in ranked.Picked) fp[f.RelPath] = f.Modified.ToUnixTimeSeconds();
            return fp;
        }

        /// <summary>文档集签名 + 文件数。文件夹没了/读不到 → 空表的签名和 0。</summary>
        public static (string signature, int num) CandidateSignature(string folder)
        {
            var fingerprints = CandidateFingerprints(folder);
            return SignatureOf(fingerprints);
        }

        /// <summary>把一份指纹表折成 (签名哈希, 文件数)：条目按序号排序后拼接，
        /// 再取稳定哈希。</summary>
        public static (string signature, int num) SignatureOf(
            IReadOnlyDictionary<string, long> fingerprints)
        {
            // Invariant culture keeps the number format the same on every machine, e.g.
            // "notes.md|1234".
            var entries = fingerprints
                .Select(kv => kv.Key + "|" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            // Sorting makes the signature independent of dictionary order. An empty map hashes the
            // empty string and gives a count of 0.
            entries.Sort(StringComparer.Ordinal);
            // FNV-1a 64：不依赖 .NET 字符串哈希的跨进程随机化。
            return (StableHash(string.Join("\n", entries)), entries.Count);
        }

        /// <summary>FNV-1a 64 位（稳定、无跨进程随机化）。</summary>
        public static string StableHash(string s)
        {
            // Standard FNV-1a 64-bit offset basis and prime. The multiplication relies on
            // unchecked ulong arithmetic wrapping modulo 2^64.
            ulong hash = 14695981039346656037UL;
            foreach (var b in Encoding.UTF8.GetBytes(s ?? ""))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            // Lowercase hex without padding, so the length can vary.
            return hash.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
        }

        // =============================================================
        //  遍历
        // =============================================================

        /// <summary>身份规范化：~/ 展开 → 绝对化 → 解 symlink。</summary>
        public static string CanonicalBase(string folder)
        {
            var f = folder ?? "";
            // Only "~", "~/…" and "~\…" expand. f[2..] drops the two-character prefix, and forms
            // like "~name" are left alone.
            if (f == "~" || f.StartsWith("~/", StringComparison.Ordinal)
                         || f.StartsWith("~\\", StringComparison.Ordinal))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                f = f.Length <= 1 ? home : Path.Combine(home, f[2..]);
            }
            try
            {
                // GetFullPath resolves a relative path against the current directory.
                // ResolveLinkTarget(true) follows a link chain to its final target and returns
                // null for a plain directory.
                f = Path.GetFullPath(f);
                var dir = new DirectoryInfo(f);
                var target = dir.ResolveLinkTarget(true);
                if (target is not null) f = target.FullName;
            }
            catch (Exception) { /* 解不动就保留 GetFullPath 的结果 */ }
            return f;
        }

        /// <summary>递归扫描候选文档。隐藏项/点目录排除；reparse point 不下钻
        /// （文件/目录两边一致）。</summary>
        public static List<FileMeta> ScanFolder(string folder)
        {
            var result = new List<FileMeta>();
            var baseDir = CanonicalBase(folder);
            // A missing folder yields an empty list, so its fingerprints are empty too.
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return result;
            Walk(new DirectoryInfo(baseDir), "", result);
            return result;
        }

        private static void Walk(DirectoryInfo dir, string prefix, List<FileMeta> outp)
        {
            IEnumerable<FileSystemInfo> entries;
            // An unreadable subdirectory contributes nothing. Files that were in it then count as
            // vanished in CriteriaAutoExtract.Consider.
            try { entries = dir.GetFileSystemInfos(); }
            catch (Exception) { return; } // 无权限/已消失 → 静默跳过
            foreach (var e in entries)
            {
                if (IsHidden(e)) continue;
                // Paths are always joined with '/', whatever the OS, so they match OwnDirPrefix
                // and the stored fingerprint keys.
                var rel = prefix.Length == 0 ? e.Name : prefix + "/" + e.Name;
                // Matches .swork only at the scan root; a nested ".swork" is already skipped by
                // the hidden-name check.
                if (IsOwnArtifactPath(rel)) continue;   // 自有产物（.swork 和 .swork/ 子树）
                // Reparse points are skipped for files as well as directories, so linked files
                // never become candidates.
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue; // 不穿越 symlink

                if (e is DirectoryInfo sub) Walk(sub, rel, outp);
                else if (e is FileInfo f)
                    outp.Add(new FileMeta { RelPath = rel, Modified = new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero) });
            }
        }

        /// <summary>点开头的名字视为隐藏。文件系统 Hidden 属性位
        /// 另由扫描时一并检查。</summary>
        public static bool IsHiddenName(string name) => (name ?? "").StartsWith(".", StringComparison.Ordinal);

        /// <summary>自有产物路径判定：<c>.swork</c> 裸名和
        /// <c>.swork/</c> 子树不当支撑文档读取。</summary>
        public static bool IsOwnArtifactPath(string rel) =>
            (rel ?? "").Equals(".swork", StringComparison.Ordinal)
            || (rel ?? "").StartsWith(OwnDirPrefix, StringComparison.Ordinal);

        private static bool IsHidden(FileSystemInfo e)
        {
            // The dot-name check needs no I/O and runs first. If reading the attributes throws,
            // the entry is treated as visible.
            if (CriteriaCandidates.IsHiddenName(e.Name)) return true;
            try { return (e.Attributes & FileAttributes.Hidden) != 0; }
            catch (Exception) { return false; }
        }
    }
}
