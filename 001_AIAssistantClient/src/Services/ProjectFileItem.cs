/*
 * Immutable per-document row for the project file panel, holding a relative and an absolute path,
 * a size, a modification time and an optional summary. Display strings are derived from these on
 * each read.
 */
using System.IO;

namespace AIAssistantClient.Services;

/// <summary>项目文件梳理的一条记录——一份文档在梳理面板里的「一行」。
///
/// 作为 record，它的相等性由五个构造参数决定，供面板刷新时判断同一份文档有没有变。</summary>
public sealed record ProjectFileItem(string Rel, string Abs, long Size, DateTime Mtime, string? Summary)
{
    /// <summary>文件名（不含目录）。</summary>
    public string Name => Path.GetFileName(Rel);

    /// <summary>相对路径里的子目录部分（根目录下的文件是 <c>""</c>）。</summary>
    public string Dir => Path.GetDirectoryName(Rel) ?? string.Empty;

    /// <summary>扩展名（小写、不带点）——面板上的类型徽章从这里取。</summary>
    public string Ext => Path.GetExtension(Rel).TrimStart('.').ToLowerInvariant();

    /// <summary>小鲸凝出来的一句话摘要；没有就用子目录和大小兜底。</summary>
    public string Subtitle
    {
        get
        {
            // A whitespace-only summary counts as absent; otherwise the directory and size are
            // joined with " · ", and either part is left out when empty.
            if (!string.IsNullOrWhiteSpace(Summary)) return Summary;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Dir)) parts.Add(Dir);
            var size = SizeLabel;
            if (!string.IsNullOrEmpty(size)) parts.Add(size);
            return string.Join(" · ", parts);
        }
    }

    public string SizeLabel => FormatSize(Size);

    /// <summary>文件大小的可读写法；0 或负数返回空串。</summary>
    public static string FormatSize(long bytes)
    {
        // Worked example: 1536 bytes gives "1.5 KB" and 500 gives "500 B". Each unit uses 1024
        // steps, and the GB branch keeps two decimals.
        if (bytes <= 0) return string.Empty;
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024:0.#} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:0.##} GB";
    }
}
