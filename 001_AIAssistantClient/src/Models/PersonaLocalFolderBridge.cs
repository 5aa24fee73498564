using System.IO;
using System.Text;
using System.Text.Json;

namespace AIAssistantClient.Models;

public static class PersonaLocalFolderBridge
{
    public const string Capability = "persona.localFolder";
    public const string PickType = "persona.localFolder.pick";
    public const string SyncNowType = "persona.localFolder.syncNow";
    public const string UnbindType = "persona.localFolder.unbind";
    public const string StatusType = "persona.localFolder.status";
    public const string ChangedType = "persona.localFolder.changed";

    /// <summary>
    /// Only the four inbound types match; ChangedType is left out because it is only used for
    /// outgoing messages.
    /// </summary>
    public static bool IsRequestType(string type) =>
        type == PickType || type == SyncNowType || type == UnbindType || type == StatusType;

    public static PersonaLocalFolderRequest? Parse(string type, IReadOnlyDictionary<string, string> payload)
    {
        switch (type)
        {
            case PickType: return new(PersonaLocalFolderAction.Pick, null);
            case StatusType: return new(PersonaLocalFolderAction.Status, null);
            case SyncNowType:
            case UnbindType:
                // The binding id must be present, parse as a long after trimming and be positive:
                // " 42 " gives 42, while "0", "-3" or "abc" make Parse return null.
                if (!payload.TryGetValue("bindingId", out var text)
                    || !long.TryParse(text.Trim(), out var bindingId)
                    || bindingId <= 0) return null;
                // Both id-carrying types share this branch, and the message type decides which
                // action is returned.
                return new(type == SyncNowType ? PersonaLocalFolderAction.SyncNow : PersonaLocalFolderAction.Unbind, bindingId);
            default: return null;
        }
    }

    public static string BuildBridgeMessage(int contractVersion, string id, PersonaLocalFolderEvent e) =>
        TodoWebChange.BuildBridgeMessage(contractVersion, id, PayloadJson(e), ChangedType)!;

    public static string PayloadJson(PersonaLocalFolderEvent e)
    {
        using var s = new MemoryStream();
        // The inner block disposes the writer, which flushes it before the stream is read, so
        // ToArray sees the whole JSON.
        using (var w = new Utf8JsonWriter(s)) { WritePayload(w, e); }
        return Encoding.UTF8.GetString(s.ToArray());
    }

    // Optional fields are omitted, not nulled.
    private static void WritePayload(Utf8JsonWriter w, PersonaLocalFolderEvent e)
    {
        w.WriteStartObject();
        w.WriteString("kind", e.Kind);
        // Progress(7, 3, 10) writes {"kind":"progress","bindingId":7,"done":3,"total":10}.
        if (e.BindingId is { } id) w.WriteNumber("bindingId", id);
        if (e.Done is { } done) w.WriteNumber("done", done);
        if (e.Total is { } total) w.WriteNumber("total", total);
        if (e.Message is not null) w.WriteString("message", e.Message);
        if (e.Watching is not null) w.WriteString("watching", e.Watching);
        w.WriteEndObject();
    }

    // A flat comma-joined digit string.
    public static string WatchingCsv(IEnumerable<long> ids) =>
        string.Join(",", ids.Distinct().OrderBy(x => x));
}

/// <summary>
/// BindingId is null for Pick and Status and a positive id for SyncNow and Unbind.
/// </summary>
public sealed record PersonaLocalFolderRequest(PersonaLocalFolderAction Action, long? BindingId);
