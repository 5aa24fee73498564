/*
 * Turns one JSON history entry into a music history table row. Missing optional fields become null
 * or a default value, and the server's status strings are mapped onto DesignTaskStatus.
 */
using System;
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 配乐历史记录条目（统一表格行）
/// </summary>
public record MusicHistoryItem(
    string Id,
    string Capability,
    string? Prompt,
    string? OutputUrl,
    int? MusicDurationMs,
    DesignTaskStatus Status,
    string? ErrorMessage,
    DateTime CreatedAt)
{
    public static MusicHistoryItem? FromJson(JsonElement d)
    {
        // An entry without taskId is dropped by returning null. A taskId whose value is JSON null
        // becomes an empty id.
        if (!d.TryGetProperty("taskId", out var idEl)) return null;
        var id = idEl.GetString() ?? "";
        var cap = d.TryGetProperty("capability", out var capEl) ? capEl.GetString() : null;
        var prompt = d.TryGetProperty("userPrompt", out var p) ? p.GetString() : null;
        var outputUrl = d.TryGetProperty("outputUrl", out var o) ? o.GetString() : null;
        // The duration is read only when the value is a JSON number, so a string or null duration
        // stays null.
        int? durMs = d.TryGetProperty("musicDurationMs", out var md) && md.ValueKind == JsonValueKind.Number ? md.GetInt32() : null;
        var err = d.TryGetProperty("errorMessage", out var e) ? e.GetString() : null;
        var statusRaw = d.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
        // Any missing or unrecognized status string falls through to Pending.
        var status = statusRaw switch
        {
            "succeeded" => DesignTaskStatus.Completed,
            "failed" => DesignTaskStatus.Failed,
            "running" => DesignTaskStatus.Processing,
            _ => DesignTaskStatus.Pending
        };
        var ts = d.TryGetProperty("createdAt", out var t) ? t.GetString() ?? "" : "";
        // RoundtripKind keeps the UTC or offset kind given in the string. A missing or unparseable
        // createdAt falls back to the local time at parse.
        var created = DateTime.TryParse(ts, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.Now;
        // Only a missing capability is replaced by an empty string; prompt, URL and error may stay
        // null.
        return new MusicHistoryItem(id, cap ?? "", prompt, outputUrl, durMs, status, err, created);
    }
}
