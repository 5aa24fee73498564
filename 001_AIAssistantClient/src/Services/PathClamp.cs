/*
 * Resolves a path requested by a tool to an absolute path and decides whether to allow it. The
 * decision depends on read or write intent, on an optional folder-session root, on a user-grant
 * callback and on protected roots. Each denial carries an English message and a Chinese log line.
 * Every containment check goes through IsWithin.
 */
using System.IO;

namespace AIAssistantClient.Services;

/// <summary>
/// 路径类工具的统一判定：把请求路径解析为绝对路径，并按读/写意图、
/// 文件夹会话根与受保护目录决定放行或拒绝，同时给出双语的拒绝提示。
/// </summary>
public static class PathClamp
{
    /// <summary>
    /// Allowed is false for a default instance, and Resolved is null until one of the factories
    /// sets it.
    /// </summary>
    public readonly struct Result
    {
        public bool Allowed { get; init; }
        public string Resolved { get; init; }
        public string? DenyMessage { get; init; }
        public string? DenyLog { get; init; }

        public static Result Ok(string resolved) => new() { Allowed = true, Resolved = resolved };
        public static Result Deny(string resolved, string message, string log) => new() { Allowed = false, Resolved = resolved, DenyMessage = message, DenyLog = log };
    }

    /// <summary>
    /// Empty special-folder paths are filtered out. GetFullPath normalises the rest so they compare
    /// consistently in IsWithin.
    /// </summary>
    public static readonly string[] DefaultAgentWriteBlockedRoots =
        new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.System) }
            .Where(p => !string.IsNullOrEmpty(p)).Select(Path.GetFullPath).ToArray();

    /// <summary>
    /// These start from the same two folders as the write-blocked defaults but are kept separate,
    /// so callers can override each list independently.
    /// </summary>
    public static readonly string[] DefaultSystemRoots =
        new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.System) }
            .Where(p => !string.IsNullOrEmpty(p)).Select(Path.GetFullPath).ToArray();

    /// <summary>
    /// path-targeting 工具的单一判定漏斗。
    /// intent=Read：拒绝系统目录；用户授权的路径放行；
    ///              folderRoot 生效时其余路径夹回文件夹会话。
    /// intent=Write：写入路径——folderRoot 生效时强制绝对路径落进文件夹会话；
    ///              folderRoot 为空（普通聊天）再退回 agentWriteBlockedRoots 的防线。
    /// </summary>
    public static Result Resolve(string requested, PathIntent intent,
        string? folderRoot, string workspaceDir,
        Func<string, bool>? isUserGranted = null,
        IReadOnlyList<string>? agentWriteBlockedRoots = null,
        IReadOnlyList<string>? systemRoots = null)
        {
            var blocked = agentWriteBlockedRoots ?? DefaultAgentWriteBlockedRoots;
            var sys = systemRoots ?? DefaultSystemRoots;

            // ---- 路径解析 ----
            string resolved;
            // In a folder session, relative paths return before the system-root, grant and
            // blocked-root checks; only the folder-session bound applies to them.
            if (!Path.IsPathRooted(requested))
            {
                if (folderRoot != null)
                {
                    // 文件夹会话：相对路径相对文件夹会话根解析
                    string joined = Path.GetFullPath(Path.Combine(folderRoot, requested));
                    // Paths that climb out with ".." are denied here: with root C:\work, "..\x"
                    // resolves to C:\x, which lies outside the root.
                    if (!IsWithin(folderRoot, joined))
                        return Result.Deny(joined,
                            $"path outside the current folder session is not allowed: {joined} (folder: {folderRoot})",
                            $"文件夹会话拒绝越界路径: {joined}（根: {folderRoot}）");
                    return Result.Ok(joined);
                }
                // 普通聊天：相对路径相对工作区默认文件夹解析
                requested = Path.Combine(workspaceDir, requested);
            }
            try { resolved = Path.GetFullPath(requested); }
            catch (Exception ex)
            {
                // Invalid characters or formats make GetFullPath throw. The denial then reports
                // the unresolved request as Resolved.
                return Result.Deny(requested,
                    "invalid path: " + requested,
                    "路径解析失败: " + ex.Message);
            }

            if (intent == PathIntent.Read)
            {
                // 只读也拒绝系统目录
                foreach (var sr in sys)
                    if (IsWithin(sr, resolved))
                        return Result.Deny(resolved,
                            "this system directory is off limits: " + resolved,
                            "拒绝访问系统目录: " + resolved);

                // path_access 用户授权：read intent 优先判用户授权（在 systemRoots 之后、folderRoot 之前）。
                if (isUserGranted != null)
                {
                    // A grant callback that throws counts as no grant, so its failure cannot allow
                    // a path.
                    bool granted;
                    try { granted = isUserGranted(resolved); }
                    catch (Exception) { granted = false; }
                    // A grant lets a read leave the folder session, but it cannot reach a system
                    // root because that check comes first.
                    if (granted)
                        return Result.Ok(resolved);
                }

                // 文件夹会话：只读也夹回会话根
                if (folderRoot != null && !IsWithin(folderRoot, resolved))
                    return Result.Deny(resolved,
                        $"path outside the current folder session is not allowed: {resolved} (folder: {folderRoot})",
                        $"文件夹会话拒绝越界路径: {resolved}（根: {folderRoot}）");
                return Result.Ok(resolved);
            }

            // ---- 写类意图 ----
            if (folderRoot != null)
            {
                // 文件夹会话：写入路径必须落进会话根
                if (!IsWithin(folderRoot, resolved))
                    return Result.Deny(resolved,
                        $"path outside the current folder session is not allowed: {resolved} (folder: {folderRoot})",
                        $"文件夹会话拒绝越界路径: {resolved}（根: {folderRoot}）");
                // In a folder session only the session bound applies to writes; the blocked roots
                // are not consulted.
                return Result.Ok(resolved);
            }

            // This is reached only in ordinary chat, where any path outside the blocked roots may
            // be written.
            foreach (var sr in blocked)
                if (IsWithin(sr, resolved))
                    return Result.Deny(resolved,
                        $"writing to this directory is not allowed: {resolved}. Use the default workspace at {workspaceDir} instead.",
                        "拒绝写入受保护目录: " + resolved);
            return Result.Ok(resolved);
        }

    public static bool IsWithin(string root, string fullPath)
    {
        if (string.IsNullOrEmpty(root)) return false;
        // Trailing separators are trimmed so "C:\work\" and "C:\work" compare equal; comparison
        // ignores case.
        string p = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase)) return true;
        // Requiring a separator after the root keeps C:\work from containing C:\workspace. A drive
        // root "C:\" trims to "C:" and still matches "C:\a".
        return p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
