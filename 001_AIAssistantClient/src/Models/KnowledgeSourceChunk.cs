/*
 * Maps one retrieval-source JSON object into a KnowledgeSourceChunk for the source panel; From
 * never returns null, putting empty strings for a missing doc_id or doc_title, 0 for chunk_index,
 * and null for the optional text fields.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 检索召回的来源 chunk 元数据（用于 Assist 窗显示来源面板）。
/// </summary>
public record KnowledgeSourceChunk(
    string DocId,
    string DocTitle,
    string? Category,
    int ChunkIndex,
    string? ContentPreview,
    string? FeishuUrl
)
{
    /// <summary>稳定 ID（用于来源按钮的去重与 key）。</summary>
    public string Id => $"{DocId}_{ChunkIndex}";

    public static KnowledgeSourceChunk? From(JsonElement d)
    {
        // With these fallbacks, doc "abc" at index 3 yields Id "abc_3", while two chunks lacking
        // both fields share Id "_0"; the null-forgiving operators below rely on these values being
        // non-null.
        var docId = d.TryGetProperty("doc_id", out var di) && di.ValueKind == JsonValueKind.String
            ? di.GetString() : "";
        var docTitle = d.TryGetProperty("doc_title", out var dt) && dt.ValueKind == JsonValueKind.String
            ? dt.GetString() : "";
        var chunkIndex = d.TryGetProperty("chunk_index", out var ci) && ci.ValueKind == JsonValueKind.Number
            ? ci.GetInt32() : 0;

        return new KnowledgeSourceChunk(
            DocId: docId!,
            DocTitle: docTitle!,
            Category: d.TryGetProperty("category", out var ct) && ct.ValueKind == JsonValueKind.String
                ? ct.GetString() : null,
            ChunkIndex: chunkIndex,
            ContentPreview: d.TryGetProperty("content_preview", out var cp) && cp.ValueKind == JsonValueKind.String
                ? cp.GetString() : null,
            FeishuUrl: d.TryGetProperty("feishu_url", out var fu) && fu.ValueKind == JsonValueKind.String
                ? fu.GetString() : null
        );
    }
}
