/*
 * Decides whether the update banner shows in the main view and on the login page, and reduces
 * markdown release notes to plain text for it. The two decisions depend only on their arguments.
 * The summary first drops heading lines and then strips the remaining markup.
 */
using System.Collections.Generic;

namespace AIAssistantClient.Services;

public static class UpdateBannerDecision
{
    public static bool ShouldShow(bool updateReady, string? latestVersion, string? dismissedVersion, bool snoozed)
    {
        if (!updateReady) return false;
        if (string.IsNullOrWhiteSpace(latestVersion)) return false;
        if (snoozed) return false;
        // Ordinal string comparison: dismissing one version does not hide the banner for a later
        // one, and a null dismissedVersion never matches a non-blank version.
        return dismissedVersion != latestVersion;
    }

    // v2.2.0-3723：登录页横条独立判定，不读 dismissedVersion、不读 snooze。
    public static bool ShouldShowOnLoginPage(bool updateReady, bool isDownloading, string? latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion)) return false;
        // Unlike ShouldShow, a download in progress is enough to show it here.
        return updateReady || isDownloading;
    }

    public static string BannerSummary(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var cleaned = new List<string>();
        foreach (var raw0 in raw.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw0.TrimStart(' ', '\t');
            if (line.Length == 0) continue;
            var level = 0;
            while (level < line.Length && line[level] == '#') level++;
            // Only one to six '#' followed by a space count as a heading, so "#tag" and "#######
            // x" stay as body text.
            var isHeading = level >= 1 && level <= 6 && level < line.Length && line[level] == ' ';
            if (isHeading) continue;
            cleaned.Add(line);
        }
        var body = PlainText(string.Join("\n", cleaned));
        // If every line was a heading, the method falls back to the whole text, so the headings
        // show with their markers removed.
        return body.Length > 0 ? body : PlainText(raw);
    }

    private static string PlainText(string? s)
    {
        var sb = new System.Text.StringBuilder((s ?? "").Length);
        foreach (var raw in (s ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // 行首 1~6 个 # 加空格视为标题，剥掉标记
            int level = 0;
            while (level < line.Length && line[level] == '#') level++;
            if (level >= 1 && level <= 6 && level < line.Length && line[level] == ' ')
                line = line[level..].TrimStart();
            // Markdown bullets become "· ", so "- Fix crash" becomes "· Fix crash".
            if (line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("+ "))
                line = "· " + line[2..];
            // Emphasis and code marks are removed anywhere in the line, including inside words.
            line = line.Replace("**", "").Replace("`", "").Replace("__", "");
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(line);
        }
        return sb.ToString();
    }
}
