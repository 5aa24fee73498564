namespace AIAssistantClient.Services;

/// <summary>
/// 解析主进程交给渲染页的 Office 文件路由；所有无效输入都返回 null。
/// </summary>
internal static class OfficeFileRoute
{
    internal static string? FromArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] != "--open-office") continue;
            // A trailing --open-office with no value yields the bare route, which Parse later
            // turns into null.
            return i + 1 < args.Length
                ? "swork://office?path=" + Uri.EscapeDataString(args[i + 1])
                : "swork://office";
        }
        return null;
    }

    internal static bool IsOffice(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == "swork" && uri.Host == "office";

    internal static string? Parse(string? url)
    {
        try
        {
            if (!IsOffice(url)) return null;
            var uri = new Uri(url!);
            string? path = null;
            foreach (var item in uri.Query.TrimStart('?').Split('&'))
            {
                var kv = item.Split('=', 2);
                if (kv.Length != 2 || kv[0] != "path") continue;
                // A second path parameter makes the route ambiguous, so the method returns null.
                if (path != null) return null;
                path = Uri.UnescapeDataString(kv[1]);
            }
            // For example, path=C%3A%5Cdocs%5Ca.docx becomes C:\docs\a.docx. A relative path, a
            // UNC path or a colon anywhere after the drive fails here.
            if (string.IsNullOrWhiteSpace(path) || path.Length > 4096 || path.Length < 3 ||
                !char.IsLetter(path[0]) || path[1] != ':' ||
                ((path[2] != '\\' && path[2] != '/') || path.IndexOf(':', 2) >= 0))
                return null;
            return OfficeLocalFile.Supports(path) ? path : null;
        }
        catch { return null; }
    }
}
