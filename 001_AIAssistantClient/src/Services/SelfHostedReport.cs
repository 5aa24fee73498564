using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AIAssistantClient.Services;

// Report pages live at /r/<id> (generated) and /r/live/<session> (self-hosted) on
// the API's own origin. All pure static helpers so tests need no WebView2/Window.
public static class SelfHostedReport
{
    // Path prefix of the self-hosted report (/r/live/<session>).
    public const string LivePathPrefix = "/r/live/";

    // Ours = a report page on the active API origin (self-hosted live + generated).
    public static bool IsReportUrl(string? url, string? apiBaseUrl)
        => IsLiveReportUrl(url, apiBaseUrl) || IsOwnReportUrl(url, apiBaseUrl);

    // The generated report is exactly /r/<id> — ONE segment (a session's is /r/live/<sid>).
    public static bool IsOwnReportUrl(string? url, string? apiBaseUrl)
    {
        // Any parse or origin failure rejects the URL, so null, blank or relative input is never
        // treated as a report page.
        if (!SameOrigin(url, apiBaseUrl, out var u))
            return false;
        var seg = u!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Exactly two segments, so /r/live/<sid> (three) and deeper paths never count as generated
        // reports.
        if (seg.Length != 2 || seg[0] != "r")
            return false;
        var id = seg[1];
        // Generated ids are 8 to 16 id characters, a tighter range than the 1 to 64 that
        // IsValidReportId allows in messages.
        return id.Length is >= 8 and <= 16 && IsIdChars(id);
    }

    // SAME origin as the API and at the live-page prefix.
    public static bool IsLiveReportUrl(string? url, string? apiBaseUrl)
        => SameOrigin(url, apiBaseUrl, out var u) && u!.AbsolutePath.StartsWith(LivePathPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Origin is scheme, host and port; path, query and fragment are ignored here.
    /// </summary>
    private static bool SameOrigin(string? url, string? apiBaseUrl, out Uri? u)
    {
        u = null;
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(apiBaseUrl))
            return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
            return false;
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var api))
            return false;
        if (!string.Equals(parsed.Scheme, api.Scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(parsed.Host, api.Host, StringComparison.OrdinalIgnoreCase)
            || parsed.Port != api.Port)
            return false;
        // u is set only on success, which is why callers may use u! after a true result.
        u = parsed;
        return true;
    }

    // Which session a report notification lands on: the payload's own session, or the
    // current one when the payload has none. The flag is whether that target is the
    // current session.
    public static (string TargetSid, bool NeedsPlace) Place(string? payloadSessionId, string currentSessionId)
    {
        // Null and empty payload ids both fall back to the current session.
        var target = string.IsNullOrEmpty(payloadSessionId) ? currentSessionId : payloadSessionId;
        // Ordinal comparison: session ids differing only in case are different sessions.
        return (target, string.Equals(target, currentSessionId, StringComparison.Ordinal));
    }

    // The page postMessages a request up: `publish` or `handoff`, with the report ids.
    public static LiveAction? ParseMessage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A top-level array or scalar is not a request.
            if (root.ValueKind != JsonValueKind.Object) return null;

            if (!root.TryGetProperty("action", out var a) || a.ValueKind != JsonValueKind.String)
                return null;
            if (!root.TryGetProperty("reportIds", out var r) || r.ValueKind != JsonValueKind.Array)
                return null;
            var ids = new List<string>();
            foreach (var e in r.EnumerateArray())
            {
                // One bad element rejects the whole message rather than being skipped, so an
                // action never runs on a partial id list.
                if (e.ValueKind != JsonValueKind.String)
                    return null;
                var v = e.GetString();
                if (!IsValidReportId(v))
                    return null;
                ids.Add(v!);
            }
            // An empty reportIds array is rejected like a missing one.
            if (ids.Count == 0) return null;

            // Action names are case-sensitive; "Publish" yields null.
            return (a.GetString()) switch
            {
                "publish" => new LiveAction(LiveActionKind.Publish, ids),
                "handoff" => new LiveAction(LiveActionKind.Handoff, ids),
                _ => null,
            };
        }
        // Malformed → drop quietly.
        catch (JsonException) { return null; }
    }

    public enum LiveActionKind { Publish, Handoff }

    public sealed record LiveAction(LiveActionKind Kind, IReadOnlyList<string> ReportIds);

    // The prompt asking for the given reports to be made into a share page.
    public static string PublishMessageText(IReadOnlyList<string> reportIds)
        => $"把报告 {string.Join(",", reportIds)} 做成分享页";

    // The deep link that opens the session with the given reports (handoff).
    public static string? HandoffUrl(IReadOnlyList<string> reportIds, string? sessionId)
    {
        // Whitespace-only session ids count as missing.
        var sid = (sessionId ?? "").Trim();
        if (sid.Length == 0 || reportIds.Count == 0) return null;
        // Ids are re-checked because the list is joined into the query unescaped; only id
        // characters keep the comma separator unambiguous.
        foreach (var r in reportIds) if (!IsValidReportId(r)) return null;
        return $"swork://handoff?from={Uri.EscapeDataString(sid)}&reports={string.Join(",", reportIds)}";
    }

    /// <summary>
    /// Passing null throws; ParseMessage only reaches here with a string element's value.
    /// </summary>
    private static bool IsValidReportId(string s) =>
        s.Length is > 0 and <= 64 && IsIdChars(s);

    private static bool IsIdChars(string s)
    {
        foreach (var c in s)
        {
            // ASCII letters/digits + `_`/`-` only.
            var ok = c is (>= '0' and <= '9') or (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_' or '-';
            if (!ok) return false;
        }
        return true;
    }
}
