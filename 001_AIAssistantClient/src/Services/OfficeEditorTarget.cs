/*
 * Checks whether a payload's instanceId and documentKey name the current editor target, reports
 * the state of each identity field, and strips those fields before the payload is passed on.
 */
using System.Text.Json.Nodes;
namespace AIAssistantClient.Services;

internal static class OfficeEditorTarget
{
    internal static JsonObject Diagnose(string instanceId, string documentKey, JsonObject payload) => new()
    {
        ["instanceId"] = FieldStatus(payload["instanceId"], instanceId),
        ["documentKey"] = FieldStatus(payload["documentKey"], documentKey),
        ["expectedRevision"] = payload["expectedRevision"] is JsonValue j && j.TryGetValue<int>(out _) ? "integer" : "missing_or_invalid",
        ["nestedTarget"] = payload["target"] is JsonObject
    };

    private static string FieldStatus(JsonNode? value, string current)
    {
        if (value == null) return "missing";
        // A number or an object gives invalid_type, because only a string value is compared.
        if (value is not JsonValue j || !j.TryGetValue<string>(out var actual)) return "invalid_type";
        if (string.IsNullOrEmpty(actual)) return "empty";
        return actual == current ? "match" : "mismatch";
    }

    internal static JsonObject AdapterPayload(JsonObject payload)
    {
        // Serializing and reparsing copies the object, so removing the identity fields leaves the
        // caller's payload intact.
        var result = (JsonObject)JsonNode.Parse(payload.ToJsonString())!;
        result.Remove("instanceId"); result.Remove("documentKey");
        return result;
    }

    internal static bool Matches(string instanceId, string documentKey, JsonObject payload) =>
        !string.IsNullOrEmpty(instanceId) && !string.IsNullOrEmpty(documentKey) &&
        payload["instanceId"] is JsonValue i && i.TryGetValue<string>(out var actualInstance) &&
        payload["documentKey"] is JsonValue d && d.TryGetValue<string>(out var actualKey) &&
        instanceId == actualInstance && documentKey == actualKey;
}
