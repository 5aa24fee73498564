/*
 * Turns an office_editor request into one mutable JSON object and builds the replies about it.
 * Read accepts exactly one source, either payload or a single legacy field, holding an object or a
 * JSON string of one, and names that source through transport. Both failure builders return
 * ok=false with a recovery step that calls get_state on an empty payload, and Contract states the
 * same rules, with its compatFields taken from LegacyFields.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AIAssistantClient.Services;

internal static class OfficeEditorPayload
{
    private static readonly string[] LegacyFields = { "tool_input", "content", "text", "body" };

    internal static JsonObject Read(Dictionary<string, JsonElement> request, out string transport)
    {
        // Only JSON null and empty or whitespace strings are ignored, so an empty object, an array
        // or a number still counts as supplied and is then rejected in Object.
        var supplied = LegacyFields.Where(request.ContainsKey)
            .Where(field => request[field].ValueKind != JsonValueKind.Null &&
                (request[field].ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(request[field].GetString()))).ToArray();
        if (request.TryGetValue("payload", out var payload))
        {
            if (supplied.Length > 0) throw new IOException("office_editor 参数来源冲突：payload 与兼容字段不能同时传入；未执行操作。请只传一个完整 JSON 对象，不要拆分身份和操作参数");
            // A payload that is present but null is not treated as absent here; it reaches Object
            // and is rejected there.
            transport = "payload"; return Object(payload, ref transport);
        }
        if (supplied.Length > 1) throw new IOException("office_editor 参数来源冲突：只能使用一个兼容字段，不能合并 tool_input/content/text/body；未执行操作");
        if (supplied.Length == 1) { transport = "compat_" + supplied[0]; return Object(request[supplied[0]], ref transport); }
        // Because out writes to the caller's variable, a caller that catches this exception still
        // sees payload as the transport.
        transport = "payload";
        throw new IOException("payload 必须是 JSON 对象，收到的是 Undefined；如果已传入仍显示 Undefined，说明工具声明或转发未透传该字段，不要更换多个键反复重试。首选 payload；旧工具没有该字段时，仅用 content 传入同一个完整 JSON 对象或其 JSON 字符串；首次 get_state 也传 {}。身份和写入保护不会自动补齐");
    }

    private static JsonObject Object(JsonElement value, ref string transport)
    {
        if (value.ValueKind == JsonValueKind.Object)
            return (JsonObject)JsonNode.Parse(value.GetRawText())!;
        if (value.ValueKind == JsonValueKind.String)
        {
            // A string is accepted only if it parses to an object: "{}" passes and marks the
            // transport, while "[1]" or malformed text falls through, and the error then reports
            // String.
            try { if (JsonNode.Parse(value.GetString()!) is JsonObject nested) { transport += "_json_string"; return nested; } }
            catch (JsonException) { }
        }
        throw new IOException($"office_editor 参数必须是 JSON 对象，收到的是 {value.ValueKind}；只传一个完整对象（或该对象的 JSON 字符串），不接受 null、数组、数字或普通文字；未执行操作");
    }

    internal static JsonObject ExecutionFailure(string path, string command, Exception ex)
    {
        // GetBaseException reports the innermost cause, and an empty message falls back to the
        // exception type's name.
        var root = ex.GetBaseException(); var detail = string.IsNullOrWhiteSpace(root.Message) ? root.GetType().Name : root.Message;
        return new JsonObject { ["ok"] = false, ["code"] = "office_editor_rejected", ["error"] = detail, ["command"] = command,
            ["hint"] = "error 是编辑器给出的原因，按其中点名的字段修正后重试，不要换别的形状反复试。本次是否已改动文档未知：写操作失败后先 get_state 核对修订号再决定是否重做",
            ["recovery"] = new JsonObject { ["action"] = "office_editor", ["path"] = path, ["command"] = "get_state", ["payload"] = new JsonObject() } };
    }

    internal static JsonObject Failure(string path, Dictionary<string, JsonElement> request, string message)
    {
        // When payload is missing, the default JsonElement reports Undefined as payloadType.
        request.TryGetValue("payload", out var payload);
        // Unlike Read, compatFields lists every legacy key present in the request, including null
        // or blank ones, so the diagnostic shows what was sent rather than what counted.
        return new JsonObject
        {
            ["ok"] = false, ["code"] = "invalid_office_payload", ["error"] = message,
            ["diagnostic"] = new JsonObject { ["payloadType"] = payload.ValueKind.ToString(), ["compatFields"] = new JsonArray(LegacyFields.Where(request.ContainsKey).Select(field => (JsonNode)JsonValue.Create(field)!).ToArray()), ["executed"] = false },
            ["recovery"] = new JsonObject { ["action"] = "office_editor", ["path"] = path, ["command"] = "get_state", ["payload"] = new JsonObject() },
            ["hint"] = "先读取当前实例状态，再读取 PPT capabilities 和 pages，按本轮修订生成预览。不要重发旧 previewId 或把 Word edits 结构用于 PPT。若工具声明不支持 payload，只用一个兼容字段传同一完整对象，不同时使用多个字段"
        };
    }

    internal static JsonObject Contract() => new()
    {
        ["version"] = 2,
        ["preferredField"] = "payload",
        ["acceptedValue"] = "JSON object or JSON string encoding an object",
        ["compatFields"] = new JsonArray(LegacyFields.Select(field => (JsonNode)JsonValue.Create(field)!).ToArray()),
        ["sourceRule"] = "Exactly one source; payload cannot coexist with a nonempty compatibility field; identities and operation parameters stay together",
        ["identityFields"] = new JsonArray("instanceId", "documentKey", "expectedRevision"),
        ["writeFlow"] = "get_state -> format-specific read_context -> preview_edit -> apply_edit; never replay stale writes",
        ["pptxReadFlow"] = "read_context(query=capabilities) -> read_context(query=pages) -> select current slide/object IDs"
    };
}
