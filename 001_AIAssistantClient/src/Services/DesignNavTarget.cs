/*
 * Describes a navigation target as a set of optional fields and converts it to a string map or a
 * JSON string. ToPayload keeps only non-blank fields, trimmed, under camelCase keys. ToJson
 * serializes that map, so blank fields never appear in the JSON.
 */
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>Cross-tool navigation target.</summary>
public sealed record DesignNavTarget(string? Capability = null,
                              string? ToolId = null,
                              string? TaskId = null,
                              int? ResultIndex = null,
                              string? View = null,
                              string? Page = null,
                              string? Id = null)
{
    /// <summary>
    /// View, Id and ResultIndex are not checked, so a target that sets only those still counts as
    /// empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Capability)
                           && string.IsNullOrWhiteSpace(ToolId)
                           && string.IsNullOrWhiteSpace(TaskId)
                           && string.IsNullOrWhiteSpace(Page);

    /// <summary>Serialize into Dictionary&lt;string,string&gt;, skipping blank values.</summary>
    public Dictionary<string, string> ToPayload()
    {
        var payload = new Dictionary<string, string>();
        Add("capability", Capability);
        Add("toolId", ToolId);
        Add("taskId", TaskId);
        // Null and negative indices are skipped: 2 is stored as "2", and -1 is omitted.
        if (ResultIndex is >= 0) payload["resultIndex"] = ResultIndex.Value.ToString();
        Add("view", View);
        Add("page", Page);
        Add("id", Id);
        return payload;

        // Whitespace-only values are dropped and kept values are trimmed, so " abc " is stored as
        // "abc".
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                payload[key] = value.Trim();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(ToPayload());
}
