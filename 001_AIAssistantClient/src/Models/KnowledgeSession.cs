/*
 * Turns one JSON object for a knowledge Q&A session into a KnowledgeSession, returning null when
 * session_id is absent or not a string; other fields fall back to null, or 0 for message_count,
 * when missing or of another JSON kind.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 知识库单次问答会话摘要。
/// </summary>
public record KnowledgeSession(
    string SessionId,
    string? Title,
    string? LastActiveAt,
    int MessageCount,
    string? CategoryFilter
)
{
    public static KnowledgeSession? From(JsonElement d)
    {
        // Only this field is required; a numeric session_id such as 42 is rejected, not converted.
        if (!d.TryGetProperty("session_id", out var id) ||
            id.ValueKind != JsonValueKind.String) return null;

        return new KnowledgeSession(
            SessionId: id.GetString()!,
            Title: d.TryGetProperty("title", out var ti) && ti.ValueKind == JsonValueKind.String
                ? ti.GetString() : null,
            LastActiveAt: d.TryGetProperty("last_active_at", out var la) && la.ValueKind == JsonValueKind.String
                ? la.GetString() : null,
            MessageCount: d.TryGetProperty("message_count", out var mc) && mc.ValueKind == JsonValueKind.Number
                ? mc.GetInt32() : 0,
            CategoryFilter: d.TryGetProperty("category_filter", out var cf) && cf.ValueKind == JsonValueKind.String
                ? cf.GetString() : null
        );
    }
}
