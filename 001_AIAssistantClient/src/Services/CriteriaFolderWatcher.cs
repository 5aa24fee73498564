/*
 * Watches one project folder for external edits and, after a quiet period, asks
 * CriteriaAutoExtract to re-extract it. Activate records the wanted path under _gate and
 * reconciles on the thread pool. Reconcile canonicalizes the path outside the lock and swaps the
 * watcher only if no newer Activate came in meanwhile. Each file event is mapped to a path
 * relative to the watched root and filtered. A matching event restarts the single debounce timer.
 * When the timer fires, it checks that the same folder is still watched before calling
 * OnDocumentsChanged. _fsw, _folder, _desiredRaw and _pending are all accessed under _gate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AIAssistantClient.Services;

/// <summary>
/// 项目文件夹外部改动的自动提炼触发器。
///
/// 两条约束：
/// 1. 触发源只能是文件系统事件，绝不从任何状态变化事件（审查态、发送态、结果回调）反向触发。
/// 2. 事件给出完整路径，监听根和事件路径都统一规范化后才比较。
/// </summary>
public sealed class CriteriaFolderWatcher
{
    /// <summary>
    /// The process-wide instance waits 4 seconds after the last matching change before triggering.
    /// </summary>
    public static readonly CriteriaFolderWatcher Shared = new(debounceSeconds: 4);

    private readonly int _debounceMs;
    private FileSystemWatcher? _fsw;
    private string? _folder;         // 当前挂监听的规范化目录
    private string? _desiredRaw;     // == 最近一次 Activate 的入参（用于 Reconcile 去冲突校验）
    private Timer? _pending;
    private readonly object _gate = new();

    public CriteriaFolderWatcher(double debounceSeconds = 4)
    {
        // For example, 4 seconds gives 4000 ms. A value that rounds to 0 or below is raised to 1
        // ms.
        _debounceMs = (int)Math.Max(1, Math.Round(debounceSeconds * 1000));
    }

    /// <summary>当前正在监听的文件夹（测试用，规范化后的绝对路径）。</summary>
    public string? WatchedFolder { get { lock (_gate) return _folder; } }

    /// <summary>
    /// 切换监听目标：非 null/空 = 监听该文件夹，null/空 = 停。
    /// 不等磁盘读取 —— 规范化 + 起停监听丢到线程池里做，调用线程只记心愿。
    /// </summary>
    public void Activate(string? path)
    {
        var raw = string.IsNullOrEmpty(path) ? null : path;
        // Several Reconcile tasks can overlap. Only the one whose captured wish still equals
        // _desiredRaw acts, so the last Activate wins.
        lock (_gate) _desiredRaw = raw;
        _ = Task.Run(() => Reconcile());
    }

    public void Stop() => Activate(null);

    private void Reconcile()
    {
        string? wanted;
        lock (_gate) wanted = _desiredRaw;
        // Canonicalization can touch the disk, so it runs outside the lock.
        string? target = wanted == null ? null : Canonical(wanted);

        lock (_gate)
        {
            // 规范化期间用户又换了目标 → 放弃这次，由更新的那次 Activate 收场。
            if (!string.Equals(_desiredRaw, wanted, StringComparison.Ordinal)) return;
            // The comparison ignores case. Re-activating the same folder keeps the existing
            // watcher and any pending timer.
            if (PathEquals(_folder, target)) return;

            // Teardown also cancels the pending timer, so a debounced run queued for the old
            // folder never fires.
            TeardownLocked();
            if (target == null) return;
            StartLocked(target);
        }
    }

    /// <summary>规范化（与扫描器同口径）。</summary>
    public static string Canonical(string path)
        => CriteriaCandidates.CanonicalBase(path);

    private static bool PathEquals(string? a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 取改动项相对监听根的路径。两边都规范化后再比较前缀。
    /// 不在根下返回 null。
    /// </summary>
    public static string? RelativePath(string? eventPath, string baseFolder)
    {
        if (string.IsNullOrEmpty(eventPath) || string.IsNullOrEmpty(baseFolder)) return null;
        // For example, base "C:\Proj" and event "C:\Proj\docs\a.md" give "docs/a.md".
        // "C:\Projects\x" gives null, because the prefix includes the separator.
        var baseCanon = Canonical(baseFolder).TrimEnd('/', '\\');
        var evCanon = Canonical(eventPath);
        if (PathEquals(evCanon, baseCanon)) return "";
        var prefix = baseCanon + Path.DirectorySeparatorChar;
        // The other separator is also accepted, so a path mixing '/' and '\' still matches.
        var prefix2 = baseCanon + (Path.DirectorySeparatorChar == '/' ? '\\' : '/');
        string rest;
        if (evCanon.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) rest = evCanon.Substring(prefix.Length);
        else if (evCanon.StartsWith(prefix2, StringComparison.OrdinalIgnoreCase)) rest = evCanon.Substring(prefix2.Length);
        else return null;
        return rest.Replace('\\', '/');
    }

    /// <summary>
    /// 改动项是不是一份"值得重提炼的候选文档"。
    /// 自己的产出物不触发；路径里任一段是隐藏/系统名不触发；不支持的格式不触发。
    /// </summary>
    public static bool IsCandidateChange(string? rel)
    {
        // A null or empty path, which includes the root folder itself, never triggers.
        if (string.IsNullOrEmpty(rel)) return false;
        if (CriteriaCandidates.IsOwnArtifactPath(rel)) return false;
        foreach (var seg in rel.Split('/'))
            if (CriteriaCandidates.IsHiddenName(seg)) return false;
        return CriteriaCandidates.IsSupported(rel); // 不被追踪的格式在这里一并滤掉
    }

    private void StartLocked(string target)
    {
        FileSystemWatcher fsw;
        try
        {
            // 监听根一律是规范化后的绝对路径 —— 之后所有事件路径都用它归一化，才能同口径比较。
            fsw = new FileSystemWatcher(target)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };
        }
        catch (Exception ex)
        {
            // 监听挂不上时用户改文档会完全不被察觉 —— 必须进日志。
            Log($"🛑 文件夹监听建不起来 folder={target} err={ex.Message} —— 在资源管理器/编辑器里改文档将不会被察觉，只能切走再切回来", warn: true);
            return;
        }
        FileSystemEventHandler handler = (_, e) => Handle(target, e.FullPath);
        fsw.Changed += handler;
        fsw.Created += handler;
        fsw.Deleted += handler;
        // A rename is checked under both names, so renaming a file into or out of a supported
        // extension still triggers.
        fsw.Renamed += (_, e) =>
        {
            Handle(target, e.OldFullPath);
            Handle(target, e.FullPath);
        };
        // Error 不能漏：缓冲溢出 = 这批改动直接没了。
        fsw.Error += (_, e) => Log($"🛑 文件夹监听出错 folder={target} err={e.GetException().Message} —— 这一批改动已经丢了，下次切文件夹才会补上", warn: true);
        try
        {
            fsw.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // 半挂状态没人管生命周期，句柄泄漏且永远不起事件。
            fsw.Dispose();
            Log($"🛑 文件夹监听启动失败 folder={target} err={ex.Message} —— 可能是句柄上限或权限，改文档不会被察觉", warn: true);
            return;
        }
        // State is set only after the watcher is running. After a failure _folder stays null, so a
        // later Activate with the same path retries.
        _fsw = fsw;
        _folder = target;
        Log($"文件夹监听已挂上 folder={target} debounce={_debounceMs}ms", warn: false);
    }

    private void TeardownLocked()
    {
        _pending?.Dispose();
        _pending = null;
        // With no watcher, only the folder is cleared and nothing is logged.
        if (_fsw == null) { _folder = null; return; }
        try
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Dispose();
        }
        catch (Exception ex)
        {
            Log("文件夹监听停止时报错 folder=" + _folder + " err=" + ex.Message, warn: true);
        }
        Log("文件夹监听已停 folder=" + _folder, warn: false);
        _fsw = null;
        _folder = null;
    }

    private void Handle(string basedOn, string? fullPath)
    {
        // Filtering happens before taking the lock, so unrelated events never contend for _gate.
        var rel = RelativePath(fullPath, basedOn);
        if (!IsCandidateChange(rel)) return;

        lock (_gate)
        {
            // 防抖也要校验"还是当时那个文件夹"：一次提炼要几十秒，切走后触发会提炼错文件夹
            if (!PathEquals(_folder, basedOn)) return;
            _pending?.Dispose();
            // Each matching event replaces the timer. A burst of saves therefore fires once, one
            // debounce interval after the last save, and names that last file as the sample.
            _pending = new Timer(_ => Fire(basedOn, rel!), null, _debounceMs, Timeout.Infinite);
        }
    }

    private void Fire(string basedOn, string sample)
    {
        lock (_gate)
        {
            if (!PathEquals(_folder, basedOn)) return; // 计时器算上期的，期间换过文件夹
            // Clearing the timer inside the lock means a later event starts a new one rather than
            // reusing this one.
            _pending?.Dispose();
            _pending = null;
        }
        Log("外部改动触发提炼 folder=" + basedOn + " 首个=" + sample, warn: false);
        // The extraction request runs outside the lock, so new events can queue another debounce
        // while it runs.
        CriteriaAutoExtract.OnDocumentsChanged(basedOn);
    }

    private static void Log(string msg, bool warn) => CriteriaAutoExtract.Log?.Invoke(msg, warn);

    // —— 测试钩子 —— //

    internal void FeedForTests(string fullPath)
    {
        string? f;
        lock (_gate) f = _folder;
        // With no folder attached, fed paths are ignored, just as they would be with no watcher.
        if (f == null) return;
        Handle(f, fullPath);
    }

    /// <summary>
    /// Sets _desiredRaw to the raw folder too, so a later Reconcile sees no newer wish than this
    /// one.
    /// </summary>
    internal void AttachForTests(string folder)
    {
        // 只改状态、不建 OS 监听 —— 单测在无图形/无权限环境也跑得起来。
        lock (_gate) { _folder = Canonical(folder); _desiredRaw = folder; }
    }
}
