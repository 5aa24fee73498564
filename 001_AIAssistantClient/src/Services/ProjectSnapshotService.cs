using System.IO;

namespace AIAssistantClient.Services;

public enum ProjectFileChangeKind { Added, Modified, Deleted }

/// <summary>一轮任务里项目文件夹的一处文件变化；RelPath 相对项目文件夹、用 / 分隔。</summary>
public sealed record ProjectFileChange(string RelPath, ProjectFileChangeKind Kind);

/// <summary>一轮任务开始时的项目文件夹快照。</summary>
public sealed class ProjectSnapshotHandle
{
    internal ProjectSnapshotHandle(string folder, Dictionary<string, (long Size, long MtimeTicks)> baseline, string? copyDir)
    {
        Folder = folder;
        Baseline = baseline;
        CopyDir = copyDir;
    }

    public string Folder { get; }

    /// <summary>留了文件副本（可一键撤销）。文件夹过大时只记清单、不留副本。</summary>
    public bool Cloned => CopyDir != null;

    internal Dictionary<string, (long Size, long MtimeTicks)> Baseline { get; }
    internal string? CopyDir { get; }
}

/// <summary>
/// 项目文件夹的任务快照：任务开始前记下每个文件的大小与修改时间并留一份副本，
/// 任务结束后列出新增 / 修改 / 删除，用户可一键撤销（从副本还原）或保留（丢掉副本）。
/// 跳过的目录与项目文件列表一致（<see cref="ProjectFilesScanner"/>）。
/// </summary>
public sealed class ProjectSnapshotService
{
    public const long MaxCloneBytes = 200L * 1024 * 1024;
    public const int MaxCloneFiles = 5000;

    public static ProjectSnapshotService Shared { get; } =
        new(Path.Combine(Path.GetTempPath(), "AIAssistantClient", "snapshots"));

    private readonly string _storeDir;

    internal ProjectSnapshotService(string storeDir) => _storeDir = storeDir;

    /// <summary>任务开始：记清单；文件夹不超过 MaxCloneFiles 个文件、MaxCloneBytes 字节时再留副本。</summary>
    public ProjectSnapshotHandle Begin(string folder)
    {
        var files = Scan(folder);
        var baseline = files.ToDictionary(f => f.Key, f => (f.Value.Length, f.Value.LastWriteTimeUtc.Ticks), StringComparer.Ordinal);
        string? copyDir = null;
        if (files.Count <= MaxCloneFiles && files.Values.Sum(f => f.Length) <= MaxCloneBytes)
        {
            copyDir = Path.Combine(_storeDir, Guid.NewGuid().ToString("N"));
            try
            {
                foreach (var (rel, fi) in files)
                {
                    var dest = Path.Combine(copyDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    fi.CopyTo(dest);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ProjectSnapshot] 留副本失败，本次不能撤销: {ex.Message}");
                TryDelete(copyDir);
                copyDir = null;
            }
        }
        return new ProjectSnapshotHandle(folder, baseline, copyDir);
    }

    /// <summary>和快照比：新增、修改（大小或修改时间变了且内容确实不同）、删除，按路径排序。</summary>
    public List<ProjectFileChange> ComputeChanges(ProjectSnapshotHandle handle)
    {
        var now = Scan(handle.Folder);
        var changes = new List<ProjectFileChange>();
        foreach (var (rel, fi) in now)
        {
            if (!handle.Baseline.TryGetValue(rel, out var was))
                changes.Add(new ProjectFileChange(rel, ProjectFileChangeKind.Added));
            else if ((was.Size != fi.Length || was.MtimeTicks != fi.LastWriteTimeUtc.Ticks) && !SameAsCopy(handle, rel, fi))
                changes.Add(new ProjectFileChange(rel, ProjectFileChangeKind.Modified));
        }
        foreach (var rel in handle.Baseline.Keys)
            if (!now.ContainsKey(rel)) changes.Add(new ProjectFileChange(rel, ProjectFileChangeKind.Deleted));
        changes.Sort((a, b) => string.CompareOrdinal(a.RelPath, b.RelPath));
        return changes;
    }

    /// <summary>撤销：新增的删掉，修改/删除的从副本还原；之后丢掉副本。全部成功返回 true。</summary>
    public bool Restore(ProjectSnapshotHandle handle, List<ProjectFileChange> changes)
    {
        if (handle.CopyDir == null) return false;
        var ok = true;
        foreach (var c in changes)
        {
            var target = Path.Combine(handle.Folder, c.RelPath);
            try
            {
                if (c.Kind == ProjectFileChangeKind.Added)
                {
                    if (File.Exists(target)) File.Delete(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(Path.Combine(handle.CopyDir, c.RelPath), target, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                ok = false;
                Logger.Warn($"[ProjectSnapshot] 还原失败 {c.Kind} {c.RelPath}: {ex.Message}");
            }
        }
        Discard(handle);
        return ok;
    }

    public void Discard(ProjectSnapshotHandle handle)
    {
        if (handle.CopyDir != null) TryDelete(handle.CopyDir);
    }

    public Task DiscardAsync(ProjectSnapshotHandle handle) => Task.Run(() => Discard(handle));

    private static bool SameAsCopy(ProjectSnapshotHandle handle, string rel, FileInfo now)
    {
        if (handle.CopyDir == null) return false;
        try
        {
            var copy = new FileInfo(Path.Combine(handle.CopyDir, rel));
            return copy.Exists && copy.Length == now.Length
                   && File.ReadAllBytes(copy.FullName).AsSpan().SequenceEqual(File.ReadAllBytes(now.FullName));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>rel（/ 分隔）→ 文件；跳过 ProjectFilesScanner 不下钻的目录与读不了的目录。</summary>
    private static Dictionary<string, FileInfo> Scan(string folder)
    {
        var files = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var stack = new Stack<(DirectoryInfo Dir, string Rel)>();
        stack.Push((new DirectoryInfo(folder), ""));
        while (stack.Count > 0)
        {
            var (dir, rel) = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = dir.EnumerateFileSystemInfos("*", options).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var e in entries)
            {
                var childRel = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                if (e is DirectoryInfo sub) { if (!ProjectFilesScanner.IsSkippedDir(sub.Name)) stack.Push((sub, childRel)); }
                else if (e is FileInfo fi) files[childRel] = fi;
            }
        }
        return files;
    }

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) { Logger.Warn($"[ProjectSnapshot] 删除副本失败: {ex.Message}"); }
    }
}
