using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIAssistantClient.Services;

/// <summary>
/// Decorates a generative tool's arguments before execution (PC side).
/// Only the panel-opening tools get the invoke's session in their arguments; the other tools run in
/// it through the call's session header (NativeCallScope.SessionHeader).
/// </summary>
public static class ToolInvokeInput
{
    /// <summary>
    /// open_h5_panel is the only action that creates a panel from a model tool call.
    /// </summary>
    private static readonly IReadOnlySet<string> H5PanelOnly =
        new HashSet<string>(System.StringComparer.Ordinal) { "open_h5_panel" };

    /// <summary>
    /// Gate on the panel-opening subset (open_h5_panel) alone.
    /// </summary>
    public static string WithSessionIdForH5Panel(string toolInputJson, string? invokeSessionId)
        => WithSessionId(toolInputJson, invokeSessionId, H5PanelOnly);

    /// <summary>
    /// Sets session_id only when the tool is a panel-opener and the input doesn't provide one.
    /// An existing session_id is kept.
    /// Malformed input or no invoke session → returned unchanged.
    /// </summary>
    public static string WithSessionId(string toolInputJson, string? invokeSessionId,
        IReadOnlySet<string> actions)
    {
        // Null or empty session leaves the input text untouched, not even reformatted.
        if (string.IsNullOrEmpty(invokeSessionId)) return toolInputJson;

        JsonObject? obj;
        try { obj = JsonNode.Parse(toolInputJson) as JsonObject; }
        catch (JsonException) { return toolInputJson; }

        // Valid JSON that is not an object, such as an array or null, is returned as given.
        if (obj is null) return toolInputJson;

        // A non-string action, like a number, is treated as not matching.
        if (obj["action"] is not JsonValue av || !av.TryGetValue<string>(out var action)
            || !actions.Contains(action))
            return toolInputJson;

        // An empty or non-string session_id is overwritten; only a non-empty string is kept.
        if (obj["session_id"] is JsonValue sv && sv.TryGetValue<string>(out var existing)
            && !string.IsNullOrEmpty(existing))
            return toolInputJson;  // existing value is kept

        obj["session_id"] = invokeSessionId;
        // Re-serialising may change whitespace and escaping relative to the input.
        return obj.ToJsonString();
    }
}
