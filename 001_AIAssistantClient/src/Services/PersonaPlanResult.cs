/*
 * Turns the server's JSON reply to a plan body into a PersonaPlanResult. It returns null unless
 * the reply is an object with a string status. Upload entries and removed paths are kept as
 * content. Moved, rejected, duplicates and overflow are arrays reduced to their lengths, while
 * unchanged and pendingRemovals are read as numbers. Malformed items or fields are skipped or
 * defaulted rather than failing the parse.
 */
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>回复体的判别：rejected 等按数组长度计数、pendingRemovals 可为 null。</summary>
public sealed class PersonaPlanResult
{
    public string Status { get; init; } = "";
    public string? StatusReason { get; init; }
    /// <summary>
    /// Each entry pairs a relative path with the server's reason, or "" when the reason is absent
    /// or not a string.
    /// </summary>
    public IReadOnlyList<(string Rel, string Reason)> Upload { get; init; } = Array.Empty<(string, string)>();
    public int Unchanged { get; init; }
    public int Moved { get; init; }
    public IReadOnlyList<string> Removed { get; init; } = Array.Empty<string>();
    public int Rejected { get; init; }
    public int Duplicates { get; init; }
    public int Overflow { get; init; }
    /// <summary>
    /// Null when the field is missing or not an int32, which is distinct from 0.
    /// </summary>
    public int? PendingRemovals { get; init; }

    /// <summary>
    /// Both checks compare the raw status with exact, case-sensitive strings.
    /// </summary>
    public bool IsActive => Status == "active";
    public bool IsPaused => Status == "paused";

    /// <summary>不带 status 的数据不是回复体，返回 null。</summary>
    public static PersonaPlanResult? Parse(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object) return null;
        if (!data.TryGetProperty("status", out var st) || st.ValueKind != JsonValueKind.String) return null;

        var upload = new List<(string, string)>();
        if (data.TryGetProperty("upload", out var up) && up.ValueKind == JsonValueKind.Array)
            foreach (var e in up.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("rel_path", out var r) && r.ValueKind == JsonValueKind.String)
                    upload.Add((r.GetString()!,
                        e.TryGetProperty("reason", out var rr) && rr.ValueKind == JsonValueKind.String ? rr.GetString()! : ""));

        var removed = new List<string>();
        if (data.TryGetProperty("removed", out var re) && re.ValueKind == JsonValueKind.Array)
            foreach (var e in re.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) removed.Add(e.GetString()!);

        return new PersonaPlanResult
        {
            Status = st.GetString()!,
            StatusReason = data.TryGetProperty("statusReason", out var sr) && sr.ValueKind == JsonValueKind.String ? sr.GetString() : null,
            Upload = upload,
            Unchanged = Int(data, "unchanged") ?? 0,
            Moved = Len(data, "moved"),
            Removed = removed,
            Rejected = Len(data, "rejected"),
            Duplicates = Len(data, "duplicates"),
            Overflow = Len(data, "overflow"),
            PendingRemovals = Int(data, "pendingRemovals"),
        };
    }

    /// <summary>
    /// Accepts only a number that fits int32; for example, 1.5 or 3000000000 yields null.
    /// </summary>
    private static int? Int(JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    /// <summary>
    /// A missing field or a field that is not an array counts as 0.
    /// </summary>
    private static int Len(JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.GetArrayLength() : 0;
}
