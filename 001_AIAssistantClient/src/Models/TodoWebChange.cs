using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 待办修改帧的判定结果种类。
/// </summary>
public enum TodoWebVerdictKind
{
    /// <summary>形状合法：payload 为原帧除 type 外的原文。</summary>
    Forward,
    /// <summary>非 todo_changed 帧——放行，不消费。</summary>
    NotTodoFrame,
    /// <summary>形状不合法——不转发。</summary>
    Malformed
}

/// <summary>
/// The constructor is private, so verdicts come only from the factories. NotTodo is one shared
/// instance with an empty summary.
/// </summary>
public sealed class TodoWebVerdict
{
    public TodoWebVerdictKind Kind { get; }
    /// <summary>Forward 时为原帧除 type 外的原文。</summary>
    public string? PayloadJson { get; }
    /// <summary>Malformed 的原因。</summary>
    public string? Reason { get; }
    /// <summary>供诊断的短摘要（source、column 与 refs 的键）。</summary>
    public string Summary { get; }

    private TodoWebVerdict(TodoWebVerdictKind kind, string? payloadJson, string? reason, string summary)
    {
        Kind = kind;
        PayloadJson = payloadJson;
        Reason = reason;
        Summary = summary;
    }

    internal static TodoWebVerdict Forward(string payloadJson, string summary) =>
        new(TodoWebVerdictKind.Forward, payloadJson, null, summary);
    internal static TodoWebVerdict Malformed(string reason, string summary) =>
        new(TodoWebVerdictKind.Malformed, null, reason, summary);
    internal static readonly TodoWebVerdict NotTodo =
        new(TodoWebVerdictKind.NotTodoFrame, null, null, "");
}

public static class TodoWebChange
{
    /// <summary>入列帧的 type。</summary>
    public const string FrameType = "todo_changed";

    /// <summary>外翻桥接报文的 type。</summary>
    public const string MessageType = "todo.changed";

    /// <summary>非 todo_changed 帧返回 NotTodoFrame（放行）；todo_changed 帧必须带
    /// 非空对象 refs 才 Forward，否则 Malformed。</summary>
    public static TodoWebVerdict Decide(JsonElement frame)
    {
        // Arrays, strings and other non-object values are treated as foreign frames and passed
        // through, not as malformed ones.
        if (frame.ValueKind != JsonValueKind.Object)
            return TodoWebVerdict.NotTodo;
        if (!frame.TryGetProperty("type", out var type)
            || type.ValueKind != JsonValueKind.String
            || type.GetString() != FrameType)
            return TodoWebVerdict.NotTodo;

        // The summary is computed before the refs checks, so every Malformed verdict also carries
        // source, column and refs keys.
        var summary = Summarize(frame);
        if (!frame.TryGetProperty("refs", out var refs))
            return TodoWebVerdict.Malformed("refs 缺席", summary);
        if (refs.ValueKind != JsonValueKind.Object)
            return TodoWebVerdict.Malformed("refs 不是对象", summary);
        // A frame such as "refs": {} fails here even though refs is an object.
        if (!refs.EnumerateObject().Any())
            return TodoWebVerdict.Malformed("refs 是空对象", summary);

        using var ms = new System.IO.MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            foreach (var p in frame.EnumerateObject())
                if (!p.NameEquals("type")) p.WriteTo(w);
            w.WriteEndObject();
        }
        // The writer's using block ends first so the writer is disposed and flushed into the
        // stream before ToArray reads it.
        return TodoWebVerdict.Forward(Encoding.UTF8.GetString(ms.ToArray()), summary);
    }

    /// <summary>完整帧 → 转发用 payload；非 todo_changed 与畸形帧都返回 null。</summary>
    public static string? PayloadJson(JsonElement frame)
    {
        var v = Decide(frame);
        return v.Kind == TodoWebVerdictKind.Forward ? v.PayloadJson : null;
    }

    /// <summary>外翻桥接报文：{ "v": N, "id": "…", "type": "todo.changed"（或给定的 type）, "payload": {…} }。
    /// payload 为空、不是合法 JSON 或不是对象时返回 null。</summary>
    public static string? BuildBridgeMessage(int contractVersion, string id, string payloadJson, string type = MessageType)
    {
        // Null or empty input returns null, and so does text that fails to parse or a root that is
        // not an object. No exception reaches the caller.
        if (string.IsNullOrEmpty(payloadJson)) return null;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(payloadJson); }
        catch (JsonException) { return null; }
        // The document is disposed only after RootElement has been written, because the element is
        // no longer valid once the document is disposed.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            using var ms = new System.IO.MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                // The envelope keys are written in a fixed order: v, id, type, payload.
                w.WriteNumber("v", contractVersion);
                w.WriteString("id", id);
                w.WriteString("type", type);
                w.WritePropertyName("payload");
                doc.RootElement.WriteTo(w);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    /// <summary>白名单摘要（source、column、refs 的键），整帧不入摘要。</summary>
    private static string Summarize(JsonElement frame)
    {
        // A missing key gives "-". A string gives its value. Any other kind gives raw JSON, so a
        // column of 3 shows as "3".
        string Str(JsonElement f, string key)
        {
            if (!f.TryGetProperty(key, out var v)) return "-";
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
        }
        var refs = "-";
        if (frame.TryGetProperty("refs", out var r) && r.ValueKind == JsonValueKind.Object)
            refs = string.Join(",", r.EnumerateObject().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
        return $"source={Str(frame, "source")} column={Str(frame, "column")} refs={(refs.Length == 0 ? "-" : refs)}";
    }
}
