/*
 * Walks the root directory tree and turns each counted file into a PersonaLocalFile carrying a
 * SHA-256. Entries are filtered by hidden, system and link checks, by PersonaLocalFilter and by
 * PersonaGitIgnore. A hash stored in PersonaLocalState is reused when size and mtime still match.
 * ScanAll collects a FullScan for a full plan. When a subdirectory or a file can't be read, it
 * carries forward what state last knew instead of dropping it. Expand and Observe serve single
 * paths: Expand maps selected paths, with directories opened up into files, to disk paths, and
 * Observe classifies one file as chosen, tombstoned or skipped. Files are opened with read, write
 * and delete sharing so other programs can keep using them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 本地枚举 + 只读快照器。读用户文件的唯一入口。
    /// </summary>
    public sealed class PersonaLocalScanner
    {
        private readonly string _root;
        private readonly PersonaLocalState _state;
        private readonly PersonaGitIgnore _gitignore;
        /// <summary>
        /// A function, so the size limit is read again on every Classify call.
        /// </summary>
        private readonly Func<long> _maxBytes;
        /// <summary>
        /// Minimum age of a file's mtime before it is hashed; younger files count as still being
        /// written.
        /// </summary>
        private readonly TimeSpan _stable;
        /// <summary>
        /// Injected UTC clock, compared with file mtimes in ReadFile.
        /// </summary>
        private readonly Func<DateTime> _now;
        private readonly Action<string, bool> _log;

        public PersonaLocalScanner(string root, PersonaLocalState state, PersonaGitIgnore gitignore,
            Func<long> maxBytes, TimeSpan stable, Func<DateTime> now, Action<string, bool> log)
        {
            _root = root; _state = state; _gitignore = gitignore;
            _maxBytes = maxBytes; _stable = stable; _now = now; _log = log;
        }

        /// <summary>从盘上读 .gitignore 的加载器。</summary>
        public static Func<string, string?> GitIgnoreLoader(string root) => dir =>
        {
            // An empty dir means the root itself. Returns null when that directory has no
            // .gitignore; read errors propagate to the caller.
            var p = Path.Combine(dir.Length == 0 ? root : PersonaLocalFilter.ToFullPath(root, dir), ".gitignore");
            return File.Exists(p) ? File.ReadAllText(p) : null;
        };

        public enum RootProbe { Ok, Missing, Denied }

        /// <summary>发起全量计划体之前先探一次根目录。</summary>
        public RootProbe Probe()
        {
            try
            {
                if (!Directory.Exists(_root)) return RootProbe.Missing;
                // Exists alone does not prove the directory is readable. Pulling the first entry
                // forces a real open, so access errors surface here. An empty directory still
                // counts as Ok.
                using var it = Directory.EnumerateFileSystemEntries(_root).GetEnumerator();
                it.MoveNext();
                return RootProbe.Ok;
            }
            catch (UnauthorizedAccessException) { return RootProbe.Denied; }
            catch (System.Security.SecurityException) { return RootProbe.Denied; }
            // 目录没了/不是目录/网络盘掉了。ACL 类归 Denied。
            catch (IOException) { return RootProbe.Missing; }
        }

        public sealed class FullScan
        {
            public List<PersonaLocalFile> Files { get; } = new();
            /// <summary>
            /// Maps each relative path in Files, including carried ones, to its full disk path.
            /// </summary>
            public Dictionary<string, string> Paths { get; } = new(StringComparer.Ordinal);
            /// <summary>读的过程中被改过的条目，只给这些路径重试。</summary>
            public List<string> Retry { get; } = new();
            public List<PersonaSkippedFile> Skipped { get; } = new(); // 本地跳过并上报的文件
            public int Carried { get; set; }                          // 沿用上次结果的条目数，诊断用
        }

        public FullScan ScanAll()
        {
            var scan = new FullScan();
            // An explicit stack replaces recursion, so directories come out LIFO and Files is
            // unsorted; Full sorts later.
            var stack = new Stack<(DirectoryInfo Dir, string Rel)>();
            stack.Push((new DirectoryInfo(_root), ""));
            while (stack.Count > 0)
            {
                var (d, rawDir) = stack.Pop();
                List<FileSystemInfo> entries;
                try { entries = d.EnumerateFileSystemInfos().ToList(); }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    // A failure at the root can't be carried forward because the whole set would
                    // be unknown, so it is rethrown.
                    if (rawDir.Length == 0) throw; // 根目录的枚举走到这里，交给探测 catch
                    // 规约 5.2：子目录枚举不确定 → 不发墓碑、不动基线。用 state 当枚举断层点。
                    int carried = CarryUnder(rawDir, scan);
                    _log($"子目录读不了，沿用上次的 {carried} 份 dir={rawDir} err={ex.Message}", true);
                    continue;
                }
                foreach (var fsi in entries)
                {
                    // Relative paths are built with '/' on every OS; ConsiderFile normalizes them.
                    var rawRel = rawDir.Length == 0 ? fsi.Name : rawDir + "/" + fsi.Name;
                    if (fsi is DirectoryInfo sub)
                    {
                        // Pruned, hidden, system, linked or ignored subdirectories are never
                        // pushed, so nothing beneath them is visited.
                        if (DirCounts(sub, rawRel)) stack.Push((sub, rawRel));
                        continue;
                    }
                    if (fsi is FileInfo fi) ConsiderFile(fi, rawRel, scan);
                }
            }
            return scan;
        }

        private void ConsiderFile(FileInfo fi, string rawRel, FullScan scan)
        {
            var rel = PersonaLocalFilter.TryNormalizeRel(rawRel);
            if (rel == null) { _log("相对路径不合法，跳过 rel=" + rawRel, true); return; }
            var (kind, reason, size) = Classify(fi, rel, ancestorsChecked: true);
            if (kind == FileKind.Drop) return;
            if (kind == FileKind.Skip) { scan.Skipped.Add(SkippedOf(fi, rel, reason!, size)); return; }
            // Null means the file was too new, unreadable, or changed while being hashed.
            var f = ReadFile(fi, rel);
            if (f != null)
            {
                scan.Files.Add(f);
                scan.Paths[rel] = fi.FullName;
                return;
            }
            // 读失败（改了/被锁）：全量计划体必须声明文件集，断层点继承上次结果。
            scan.Retry.Add(rel);
            if (_state.TryGet(rel, out var p))
            {
                scan.Files.Add(new PersonaLocalFile(rel, p.Size, p.MtimeMs, p.Sha256));
                scan.Paths[rel] = fi.FullName;
                scan.Carried++;
            }
        }

        /// <summary>枚举断层点：从 state 取这个目录下所有条目，沿用上次的文件和跳过件。</summary>
        private int CarryUnder(string relDir, FullScan scan)
        {
            int n = 0;
            // A key can be both a file and a skipped entry in state; only carried files add to the
            // return count.
            foreach (var k in _state.KeysUnder(relDir))
            {
                if (_state.TryGetSkipped(k, out var s))
                    scan.Skipped.Add(new PersonaSkippedFile(k, s.Size, s.MtimeMs, s.Reason));
                if (!_state.TryGet(k, out var p)) continue;
                scan.Files.Add(new PersonaLocalFile(k, p.Size, p.MtimeMs, p.Sha256));
                scan.Paths[k] = PersonaLocalFilter.ToFullPath(_root, k);
                scan.Carried++;
                n++;
            }
            return n;
        }

        private bool DirCounts(DirectoryInfo d, string rawRel)
        {
            // Checks run cheapest first. Any exception while reading attributes or the link target
            // excludes the directory. The gitignore check is shallow because the walk has already
            // vetted every ancestor.
            if (PersonaLocalFilter.IsPrunedDirName(d.Name)) return false;
            try
            {
                if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) return false;
                if (d.LinkTarget != null) return false; // junction / symlink
            }
            catch (Exception) { return false; }
            return !_gitignore.IsIgnoredShallow(rawRel, true);
        }

        /// <summary>
        /// 单个文件的判定。全量扫描时祖先目录已检查过（ancestorsChecked）；
        /// 单文件走 ancestorsChecked:false，从文件往上走到根。
        /// </summary>
        private (FileKind Kind, string? Reason, long Size) Classify(FileInfo fi, string rel, bool ancestorsChecked)
        {
            long size;
            try
            {
                // A file gone between enumeration and now is dropped silently.
                if (!fi.Exists) return (FileKind.Drop, null, 0);
                var attrs = fi.Attributes;
                // system 必丢；hidden 只放行以 . 开头的文件。
                if ((attrs & FileAttributes.System) != 0) return (FileKind.Drop, null, 0);
                // Hidden files pass only when their name starts with '.', for example .env; system
                // files never pass.
                if ((attrs & FileAttributes.Hidden) != 0 && !fi.Name.StartsWith(".", StringComparison.Ordinal))
                    return (FileKind.Drop, null, 0);
                size = fi.Length;
            }
            catch (Exception) { return (FileKind.Drop, null, 0); }

            if (ancestorsChecked)
            {
                // During the walk, ancestors were already pruned, so only the path's own rules are
                // checked.
                if (_gitignore.IsIgnoredShallow(rel, false)) return (FileKind.Drop, null, size);
            }
            else
            {
                // Single-file callers get the full ancestor gitignore check. The loop then climbs
                // parents until it reaches the root, comparing trimmed paths case-insensitively,
                // or until Parent is null. It drops the file if any ancestor is hidden, system or
                // a link.
                if (_gitignore.IsIgnored(rel, false)) return (FileKind.Drop, null, size);
                var full = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                for (var d = fi.Directory; d != null
                     && !string.Equals(d.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase);
                     d = d.Parent)
                    try
                    {
                        if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0
                            || d.LinkTarget != null)
                            return (FileKind.Drop, null, size);
                    }
                    catch (Exception) { return (FileKind.Drop, null, size); }
            }
            var reason = PersonaLocalFilter.Verdict(rel, size, _maxBytes());
            if (reason == null) return (FileKind.Count, null, size);
            // A null verdict means counted. Reportable reasons become Skip and are sent to the
            // server; other reasons are dropped without report.
            return PersonaLocalFilter.IsReportable(reason) ? (FileKind.Skip, reason, size) : (FileKind.Drop, reason, size);
        }

        private static PersonaSkippedFile SkippedOf(FileInfo fi, string rel, string reason, long size)
        {
            // If mtime can't be read, the skipped entry carries 0.
            long m; try { m = MtimeMs(fi); } catch (Exception) { m = 0; }
            return new PersonaSkippedFile(rel, size, m, reason);
        }

        /// <summary>stat 自身也可能瞬时失败——不确定就返回 null，按「不稳定」处理。</summary>
        public static (long Size, long MtimeMs)? Stat(string fullPath)
        {
            try
            {
                var fi = new FileInfo(fullPath);
                if (!fi.Exists) return null;
                return (fi.Length, MtimeMs(fi));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, taken from the UTC write time.
        /// </summary>
        private static long MtimeMs(FileInfo fi) => new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds();

        private PersonaLocalFile? ReadFile(FileInfo fi, string rel)
        {
            long size, mtime;
            // Refresh discards attributes cached at enumeration, so size and mtime are current.
            try { fi.Refresh(); size = fi.Length; mtime = MtimeMs(fi); }
            catch (Exception) { return null; }
            // When size and mtime match the stored entry, the old hash is reused and the file is
            // not read.
            var reuse = _state.ReusableSha(rel, size, mtime);
            if (reuse != null) return new PersonaLocalFile(rel, size, mtime, reuse);
            // Example: with _stable at 2 s, a file written 500 ms ago returns null and is retried
            // on a later pass.
            if (_now() - DateTimeOffset.FromUnixTimeMilliseconds(mtime).UtcDateTime < _stable) return null;
            var sha = HashShared(fi.FullName);
            if (sha == null) return null;
            var st = Stat(fi.FullName);
            // The stat after hashing must match the stat before; any difference means the bytes
            // may have changed mid-read.
            if (st == null || st.Value.Size != size || st.Value.MtimeMs != mtime) return null; // 哈希途中被改了
            return new PersonaLocalFile(rel, size, mtime, sha);
        }

        /// <summary>FileShare: Read|Write|Delete。不恢复原始 atime——扫描读本身会改。</summary>
        public static string? HashShared(string fullPath)
        {
            try
            {
                using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var sha = SHA256.Create();
                // Produces 64 lowercase hex characters.
                return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 上传用：一次 Open 把整个文件读进内存。
        /// 已删除/锁死/读的过程中变短都抛异常，由调用方处理。
        /// </summary>
        public static byte[] ReadAllShared(string fullPath)
        {
            using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var len = fs.Length;
            var buf = new byte[len];
            int got = 0;
            while (got < len)
            {
                // Read may return fewer bytes than asked, so it loops until the original length is
                // reached. A zero return stops the loop early, which the check below turns into an
                // exception. If the file grows meanwhile, only the original length is read.
                int n = fs.Read(buf, got, (int)(len - got));
                if (n <= 0) break;
                got += n;
            }
            if (got != len) throw new IOException("读的过程中文件变短了");
            return buf;
        }

        /// <summary>选中的路径 → 规范化 rel 到磁盘绝对路径。选中的目录会展开成其下的文件。</summary>
        public Dictionary<string, string> Expand(IEnumerable<string> rawRels)
        {
            // Keyed by normalized relative path; a later selection that covers the same file
            // overwrites its full path.
            var fileToTarget = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var raw in rawRels)
            {
                var full = PersonaLocalFilter.ToFullPath(_root, raw);
                var targetRel = PersonaLocalFilter.TryNormalizeRel(raw);
                // 先列上 state 里这个路径下的已知条目。
                if (targetRel != null)
                    foreach (var k in _state.KeysUnder(targetRel))
                        fileToTarget[k] = PersonaLocalFilter.ToFullPath(_root, k);
                bool isDir; try { isDir = Directory.Exists(full); } catch (Exception) { isDir = false; }
                // A file or a missing path maps directly; an unnormalizable raw path is left out.
                if (!isDir) { if (targetRel != null) fileToTarget[targetRel] = full; continue; } // 不是目录：按单个路径处理
                // For a pruned or ignored directory, only the state keys gathered above remain.
                if (raw.Split('/').Any(PersonaLocalFilter.IsPrunedDirName) || _gitignore.IsIgnored(raw, true)) continue;
                var stack = new Stack<(DirectoryInfo dir, string rel)>();
                stack.Push((new DirectoryInfo(full), raw));
                while (stack.Count > 0)
                {
                    var (d, rel) = stack.Pop();
                    List<FileSystemInfo> entries;
                    // Unlike ScanAll, an unreadable subdirectory here is skipped without carrying
                    // anything forward.
                    try { entries = d.EnumerateFileSystemInfos().ToList(); } catch (Exception) { continue; }
                    foreach (var fsi in entries)
                    {
                        var childRel = rel + "/" + fsi.Name;
                        if (fsi is DirectoryInfo sub) { if (DirCounts(sub, childRel)) stack.Push((sub, childRel)); continue; }
                        var norm = PersonaLocalFilter.TryNormalizeRel(childRel);
                        // Files are not classified here; Observe does that later for each entry.
                        if (norm != null) fileToTarget[norm] = fsi.FullName;
                    }
                }
            }
            return fileToTarget;
        }

        /// <summary>单个文件的判定。入口参数是已规范化的 rel。</summary>
        public (PersonaLocalFile? Chosen, bool Tombstone, PersonaSkippedFile? Skip) Observe(string rel, string fullPath)
        {
            var fi = new FileInfo(fullPath);
            var (kind, reason, size) = Classify(fi, rel, ancestorsChecked: false);
            // Drop and Skip both tombstone the counted file; Skip also reports the skipped entry.
            if (kind == FileKind.Drop) return (null, true, null);
            if (kind == FileKind.Skip) return (null, true, SkippedOf(fi, rel, reason!, size));
            // 读侧（共享打开/哈希）的失败不算墓碑，留给下一轮。
            return (ReadFile(fi, rel), false, null);
        }

        /// <summary>
        /// Count means included in the plan, Skip means excluded and reported, and Drop means
        /// excluded silently.
        /// </summary>
        public enum FileKind { Count, Skip, Drop }
    }
}
