using System.IO;

namespace AIAssistantClient.Services;

/// <summary>
/// 本机义体文件夹的收件规则与路径换算（纯函数，扫描器 / 监听 / 状态共用一份）。
///
/// <para>rel：相对维度根目录、统一 <c>/</c> 分隔、没有空段、没有 <c>.</c>/<c>..</c> 段。</para>
/// <para>判定结果（<see cref="Verdict"/>）：null = 收；否则是不收的原因——
/// 超过大小上限的要上报给云端（用户看得到哪份没传、为什么），临时/锁文件/系统杂项悄悄丢掉。</para>
/// </summary>
public static class PersonaLocalFilter
{
    /// <summary>超过大小上限：上报。</summary>
    public const string ReasonTooLarge = "too_large";
    /// <summary>临时文件、Office 锁文件、系统杂项：不上报。</summary>
    public const string ReasonTemporary = "temporary";

    /// <summary>整个不下钻的目录：版本库、依赖、缓存、回收站。</summary>
    private static readonly HashSet<string> PrunedDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", "node_modules", "__pycache__", ".venv", ".idea", ".vs",
        "$RECYCLE.BIN", "System Volume Information",
    };

    private static readonly HashSet<string> JunkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thumbs.db", "desktop.ini", ".DS_Store",
    };

    private static readonly string[] TempExtensions = { ".tmp", ".temp", ".crdownload", ".part", ".swp" };

    public static bool IsPrunedDirName(string name) => PrunedDirNames.Contains(name);

    /// <summary>null = 收；否则为不收的原因。</summary>
    public static string? Verdict(string rel, long size, long maxBytes)
    {
        var name = rel[(rel.LastIndexOf('/') + 1)..];
        if (name.StartsWith("~$", StringComparison.Ordinal) || JunkNames.Contains(name)
            || TempExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            return ReasonTemporary;
        if (size > maxBytes) return ReasonTooLarge;
        return null;
    }

    /// <summary>这个原因要不要作为「未采纳」上报。</summary>
    public static bool IsReportable(string reason) => reason == ReasonTooLarge;

    /// <summary>规范化 rel：反斜杠改正斜杠、去掉空段；含 <c>.</c>/<c>..</c> 段、盘符或为空时返回 null。</summary>
    public static string? TryNormalizeRel(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var segs = raw.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length == 0) return null;
        foreach (var s in segs)
            if (s == "." || s == ".." || s.Contains(':')) return null;
        return string.Join("/", segs);
    }

    /// <summary>rel → 磁盘绝对路径。</summary>
    public static string ToFullPath(string root, string rel)
        => Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>磁盘绝对路径 → rel；不在根目录之下（或就是根目录本身）返回 null。</summary>
    public static string? RelativeFromRoot(string root, string? fullPath)
    {
        if (string.IsNullOrEmpty(fullPath)) return null;
        var rel = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(fullPath));
        if (rel == "." || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(rel))
            return null;
        return TryNormalizeRel(rel);
    }

    /// <summary>两个根目录是不是同一个（忽略大小写与末尾分隔符）；任一为空算不同。</summary>
    public static bool SameRoot(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        static string Norm(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    }
}
