/*
 * Holds one step of an assistant's visible reasoning or tool use as a record with settable
 * properties. Each new step gets a fresh GUID Id and a local creation Timestamp. ToolResult is
 * capped at MaxToolResultChars on assignment. Finalize closes a step out by returning an updated
 * copy rather than changing the original.
 */
using System;

namespace AIAssistantClient.Models;

public record ThinkingStep
{
    /// <summary>
    /// The default Id is a new GUID string for every instance created without an explicit Id.
    /// </summary>
    private string _id = Guid.NewGuid().ToString();
    public string Id { get => _id; set => _id = value; }

    private ThinkingStepType _type;
    public ThinkingStepType Type { get => _type; set => _type = value; }

    private string _content = "";
    public string Content { get => _content; set => _content = value; }

    private string _toolId = "";
    public string ToolId { get => _toolId; set => _toolId = value; }

    private string _toolName = "";
    public string ToolName { get => _toolName; set => _toolName = value; }

    private string _toolInput = "";
    public string ToolInput { get => _toolInput; set => _toolInput = value; }

    private string? _toolResult;
    public string? ToolResult
    {
        get => _toolResult;
        // 截断过长的工具结果。
        set => _toolResult = value is { Length: > MaxToolResultChars }
            ? value[..MaxToolResultChars]
            : value;
    }

    private string _displaySummary = "";
    public string DisplaySummary { get => _displaySummary; set => _displaySummary = value; }

    private string _progressText = "";
    public string ProgressText { get => _progressText; set => _progressText = value; }

    private int? _etaSeconds;
    public int? EtaSeconds { get => _etaSeconds; set => _etaSeconds = value; }

    private ThinkingStepStatus _status = default;
    public ThinkingStepStatus Status { get => _status; set => _status = value; }

    /// <summary>
    /// This is local time and is the start point that Finalize measures from.
    /// </summary>
    private DateTime _timestamp = DateTime.Now;
    public DateTime Timestamp { get => _timestamp; set => _timestamp = value; }

    private double? _durationSeconds;
    public double? DurationSeconds { get => _durationSeconds; set => _durationSeconds = value; }

    /// <summary>
    /// 收尾时记录最终状态；已有显式 duration 时保留，否则默认按创建时间到现在计算。
    /// </summary>
    public ThinkingStep Finalize(ThinkingStepStatus status, bool stampDuration = true)
    {
        // `with` copies every field, including Id and Timestamp, so the copy is the same step with
        // a new status. The original instance keeps its old Status.
        var step = this with { Status = status };
        // An existing duration is never overwritten. Otherwise a step stamped 2.5 s ago gets 2.5.
        // Math.Max clamps to 0 if Timestamp lies in the future. With stampDuration false, the
        // duration stays null.
        step.DurationSeconds ??= stampDuration ? Math.Max(0, (DateTime.Now - Timestamp).TotalSeconds) : null;
        return step;
    }

    /// <summary>
    /// ToolResult 截断阈值（字符数）。
    /// </summary>
    public const int MaxToolResultChars = 3000;
}
