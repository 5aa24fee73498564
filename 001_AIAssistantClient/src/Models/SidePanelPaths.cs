/*
 * Path and URL helpers for the side panel: file-name extraction, folder containment, full-path
 * normalization, and reading a live-session id out of a URL. Path exceptions are swallowed and
 * turned into false or the unchanged input.
 */
using System;
using System.IO;

namespace AIAssistantClient.Models
{
    public static class SidePanelPaths
    {
        public static string FileName(string path)
        {
            // Trailing separators are dropped first, so "a/b/" yields "b"; either slash style
            // counts as a separator.
            var end = path.TrimEnd('\\', '/');
            var sep = Math.Max(end.LastIndexOf('\\'), end.LastIndexOf('/'));
            return sep < 0 ? end : end[(sep + 1)..];
        }

        // Separator-boundary containment so "C:\work\proj2\x.html" is never inside
        // "C:\work\proj" — bare StartsWith would.
        public static bool Contains(string? file, string folder)
        {
            if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(folder)) return false;
            try
            {
                var f = Path.GetFullPath(folder).TrimEnd('\\', '/');
                var p = Path.GetFullPath(file);
                // Case-insensitive, and the folder itself is not inside itself because it lacks
                // the trailing separator.
                return p.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // Lexical normalization only.
        public static string Standardize(string path)
        {
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }

        // Live-session URL: <base>/r/live/<sessionId>[/...]; null when not a live URL at all.
        public static string? LiveSessionIdOf(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
            var segs = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segs.Length < 2 || segs[0] != "r" || segs[1] != "live") return null;
            // An empty string means a live URL with no session id, as distinct from null for any
            // other URL.
            return segs.Length >= 3 ? segs[2] : "";
        }
    }
}
