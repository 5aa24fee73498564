/*
 * Holds one chat message with its streaming state, interleaved content blocks, images and
 * metadata; the computed flags read Role, IsStreaming, ServerMsgId and TerminalStatus to decide
 * whether an assistant reply may be rated or counts as a failed end.
 */
using System;
using System.Collections.Generic;
using AIAssistantClient.Services;

namespace AIAssistantClient.Models;

/// <summary>
/// 对话消息
/// </summary>
public record ChatMessage
{
    public string Id { get; set; } = "";
    public MessageRole Role { get; set; }
    public string Text { get; set; } = "";
    public bool IsStreaming { get; set; }
    public List<ThinkingStep> ThinkingSteps { get; set; } = new();
    public List<ContentBlock> ContentBlocks { get; set; } = new();  // 交错内容块（区分段间空行）
    public List<MessageImage> Images { get; set; } = new();
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public double? ElapsedSeconds { get; set; }
    public string? Model { get; set; }

    public MessageMeta? Meta { get; set; }

    // ============================================================
    // 反馈前置依赖
    // ============================================================

    public string? ServerMsgId { get; set; }

    /// <summary>
    /// done / cancelled / timeout / provider_error / budget / error / aborted
    /// </summary>
    public string? TerminalStatus { get; set; }

    public int Rating { get; set; }

    /// <summary>
    /// Rating needs a finished assistant reply that has a server id; while streaming, or with a
    /// null or empty ServerMsgId, this is false.
    /// </summary>
    public bool CanRate => Role == MessageRole.Assistant && !IsStreaming && !string.IsNullOrEmpty(ServerMsgId);
    /// <summary>
    /// Any non-empty status other than "done" counts as failure, so "cancelled" gives true while a
    /// null status gives false.
    /// </summary>
    public bool IsTerminalFailure => Role == MessageRole.Assistant && !IsStreaming && !string.IsNullOrEmpty(TerminalStatus) && TerminalStatus != "done";
}

public record MessageMeta
{
    public string? CdoResultTier { get; set; }
    /// <summary>
    /// Defaults to true, so a meta that never sets it still asks for verification.
    /// </summary>
    public bool NeedsVerification { get; set; } = true;
    public List<QueryProvenance> QueryProvenances { get; set; } = new();

    /// <summary>
    /// Exact, case-sensitive comparison; a null tier gives false.
    /// </summary>
    public bool IsNonPreset => CdoResultTier == "non_preset";
}

public record QueryProvenance
{
    public string Caption { get; set; } = "";
    public string TimeRange { get; set; } = "";
    public string Filters { get; set; } = "";
    public int RowCount { get; set; }
    public bool PermEnforced { get; set; }
}

public class ContentBlock
{
    public ContentBlockType Type { get; init; }
 public string Text { get; set; } = "";
    public ThinkingStep? ToolStep { get; set; }
    public FileChangeData? FileChange { get; set; }
}

public class FileChangeData
{
    public ProjectSnapshotHandle Handle { get; init; } = default!;
    public List<ProjectFileChange> Changes { get; init; } = new();
    /// <summary>
    /// Settled and SettledText can change later, unlike Handle and Changes, which are set only at
    /// construction.
    /// </summary>
    public bool Settled { get; set; }
    public string SettledText { get; set; } = "";
}
