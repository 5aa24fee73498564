using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>Confirm/cancel action card pushed by the backend over the dialog WS.</summary>
public class ActionCardData
{
    public string Source { get; init; } = "";
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string Layout { get; init; } = "bar";
    public List<ActionButton> Actions { get; init; } = new();
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.Now;

    public int? TtlSeconds { get; init; }
    /// <summary>
    /// A TTL of zero or below, or no TTL at all, means the card never expires. E.g. ttl 30 received
    /// at 12:00:00 expires at 12:00:30.
    /// </summary>
    public DateTimeOffset? ExpiresAt =>
        TtlSeconds is int ttl && ttl > 0
            ? ReceivedAt.AddSeconds(ttl)
            : null;

    /// <summary>Floored seconds remaining until <see cref="ExpiresAt"/>, clamped at 0. Null when no TTL (infinite).</summary>
    public int? RemainingSeconds(DateTimeOffset now)
    {
        if (ExpiresAt is not DateTimeOffset exp) return null;
        // Flooring gives 2.9s left as 2. After expiry the value goes negative and is clamped to 0
        // below.
        var secs = Math.Floor((exp - now).TotalSeconds);
        return (int)Math.Max(0, secs);
    }

    /// <summary>True once the TTL has elapsed (Null = never expires; 0 remaining = expired).</summary>
    public bool IsExpired(DateTimeOffset now) => (RemainingSeconds(now) ?? 1) <= 0;

    /// <summary>True on a re-proposal of the same source's still-pending intent.</summary>
    public bool Repropose { get; init; }

    /// <summary>
    /// Returns null when no usable action exists. Any string field that is missing or not a string
    /// reads as "".
    /// </summary>
    public static ActionCardData? FromJson(JsonElement json)
    {
        string GetStr(string key) =>
            json.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";

        var actions = new List<ActionButton>();
        if (json.TryGetProperty("actions", out var actionsEl)
            && actionsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in actionsEl.EnumerateArray())
            {
                // Non-object entries in the array are skipped instead of failing the whole card.
                if (a.ValueKind != JsonValueKind.Object) continue;
                string Field(string k) =>
                    a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() ?? ""
                        : "";

                var label = Field("label");
                var kind = Field("kind");
                // Buttons lacking a label or kind are dropped; every kept button has both.
                if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(kind)) continue;

                // Only a JSON true counts. The string "true" or the number 1 leaves Remember
                // false.
                var remember = a.TryGetProperty("remember", out var rem)
                               && rem.ValueKind == JsonValueKind.True;
                actions.Add(new ActionButton
                {
                    Label = label,
                    Kind = kind,
                    Url = Field("url"),
                    Value = Field("value"),
                    HandleId = Field("handle_id"),
                    Style = string.IsNullOrEmpty(Field("style")) ? "default" : Field("style"),
                    Remember = remember,
                });
            }
        }
        // A card with no buttons cannot be confirmed or cancelled, so none is built.
        if (actions.Count == 0) return null;

        // A non-integer number such as 1.5, or one beyond Int32 range, gives no TTL, so the card
        // never expires.
        int? ttl = json.TryGetProperty("ttl_seconds", out var ttlEl)
                   && ttlEl.ValueKind == JsonValueKind.Number
                   && ttlEl.TryGetInt32(out var t)
            ? t : null;

        // ReceivedAt is the local parse time, so the TTL counts from arrival on this client.
        var layout = GetStr("layout");
        return new ActionCardData
        {
            Source = GetStr("source"),
            Title = GetStr("title"),
            Message = GetStr("message"),
            Layout = string.IsNullOrEmpty(layout) ? "bar" : layout,
            Actions = actions,
            TtlSeconds = ttl,
            ReceivedAt = DateTimeOffset.Now,
            Repropose = json.TryGetProperty("repropose", out var rp)
                        && rp.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>Handle id of the first confirm action carrying one.</summary>
    public string? ConfirmHandleId
    {
        get
        {
            foreach (var a in Actions)
            {
                // Buttons are scanned in server order; a confirm button without a handle id is
                // passed over.
                if (a.Kind == "confirm" && !string.IsNullOrEmpty(a.HandleId)) return a.HandleId;
            }
            return null;
        }
    }
}

public class ActionButton
{
    public string Label { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Url { get; init; } = "";
    public string Value { get; init; } = "";
    public string HandleId { get; init; } = "";  // identifies a confirmable action handler
    public string Style { get; init; } = "default";
    public bool Remember { get; init; }          // if true, send remember=true on confirm
}

/// <summary>Builds the request body for the <c>/api/ai/confirm-action</c> POST. <c>session_id</c> is
/// left out when empty and <c>remember</c> is only sent when set.</summary>
public static class ConfirmActionRequestBody
{
    public static Dictionary<string, object?> Confirm(string handleId, string sessionId, bool remember)
    {
        var body = new Dictionary<string, object?> { ["handle_id"] = handleId };
        // An empty session id is omitted instead of being sent as "".
        if (!string.IsNullOrEmpty(sessionId)) body["session_id"] = sessionId;
        if (remember) body["remember"] = true;
        return body;
    }

    public static Dictionary<string, object?> Reject(string handleId, string sessionId)
    {
        var body = new Dictionary<string, object?> { ["handle_id"] = handleId };
        if (!string.IsNullOrEmpty(sessionId)) body["session_id"] = sessionId;
        // The reject flag is what separates this body from a confirm body for the same handle.
        body["reject"] = true;
        return body;
    }
}

/// <summary>State of a pending confirm card, from the backend's poll response. Values other than
/// "resolved" map to Live.</summary>
public enum ConfirmCardState { Live, Resolved, Expired }

public static class ConfirmCardStateParser
{
    public static ConfirmCardState Parse(string? raw)
    {
        // Null and unknown strings both map to Live.
        return raw switch
        {
            "resolved" => ConfirmCardState.Resolved,
            _ => ConfirmCardState.Live,
        };
    }
}

/// <summary>command.reason may carry a JSON object with a follow-up user turn to feed back
/// into the main flow once proposed actions execute.</summary>
public sealed record ConfirmContinueTurn(string Text, string Id)
{
    public static ConfirmContinueTurn? Parse(JsonElement root)
    {
        // A continue_turn that is not an object is treated as absent.
        if (!root.TryGetProperty("continue_turn", out var ct) || ct.ValueKind != JsonValueKind.Object)
            return null;
        // Missing or whitespace-only text yields no turn.
        var text = ct.TryGetProperty("text", out var tEl) && tEl.ValueKind == JsonValueKind.String
            ? (tEl.GetString() ?? "").Trim()
            : "";
        // Text is already trimmed here, so "   " yields no turn.
        if (text.Length == 0) return null;
        // A missing id defaults to empty so callers can check it with a null-or-empty test.
        var id = ct.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? (idEl.GetString() ?? "")
            : "";
        return new ConfirmContinueTurn(text, id);
    }
}
