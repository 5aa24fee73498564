/*
 * Data shapes for a task board sent by a backend, mapped with System.Text.Json through
 * JsonPropertyName attributes. WhaleEnvelope, WhaleDonePageEnvelope and WhaleActionEnvelope wrap a
 * code, msg and data envelope around a whole board, a page of done tasks, or an ok flag. A board
 * holds routines, summary counts and four columns; the done column is split into today and earlier
 * lists with paging fields. WhaleTask carries both task and schedule fields, and its JsonIgnore
 * members are not mapped to JSON. WhaleJson.Options turns on case-insensitive name matching.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Models;

/// <summary>
/// 任务看板中的一条任务。字段名遵循后端的 JSON 形态。
/// </summary>
public sealed class WhaleTask
{
    /// <summary>
    /// Non-nullable strings start as "", so a missing key leaves "" rather than null; nullable
    /// members stay null when absent.
    /// </summary>
    [JsonPropertyName("taskId")] public string TaskId { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("column")] public string Column { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("summary")] public string? Summary { get; set; }
    [JsonPropertyName("actionHint")] public string? ActionHint { get; set; }
    [JsonPropertyName("refTaskId")] public string? RefTaskId { get; set; }
    [JsonPropertyName("volcengineTaskId")] public string? VolcengineTaskId { get; set; }
    /// <summary>
    /// Nullable, so an absent progress stays null and is distinct from 0.
    /// </summary>
    [JsonPropertyName("progress")] public int? Progress { get; set; }
    [JsonPropertyName("createdAt")] public string? CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; set; }
    [JsonPropertyName("finishedAt")] public string? FinishedAt { get; set; }
    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    [JsonPropertyName("resultUrl")] public string? ResultUrl { get; set; }
    [JsonPropertyName("formFields")] public List<ApprovalField>? FormFields { get; set; }
    [JsonPropertyName("triggerType")] public string? TriggerType { get; set; }
    [JsonPropertyName("nextRunAt")] public string? NextRunAt { get; set; }
    [JsonPropertyName("cronHour")] public int? CronHour { get; set; }
    [JsonPropertyName("cronMinute")] public int? CronMinute { get; set; }
    [JsonPropertyName("taskType")] public string? TaskType { get; set; }
    [JsonPropertyName("aiTaskPrompt")] public string? AiTaskPrompt { get; set; }
    [JsonPropertyName("boundSkillId")] public string? BoundSkillId { get; set; }
    [JsonPropertyName("boundSkillLabel")] public string? BoundSkillLabel { get; set; }
    [JsonPropertyName("boundSkillArgs")] public Dictionary<string, string>? BoundSkillArgs { get; set; }
    /// <summary>
    /// Not mapped to JSON, so deserialization never sets these; they hold a value only when code
    /// assigns one.
    /// </summary>
    [JsonIgnore] public WhaleTriggerConfig? TriggerConfigRaw { get; set; }
    [JsonIgnore] public string? ScheduleText { get; set; }

    [JsonIgnore]
    public string Prefix
    {
        get
        {
            // Text before the first colon, e.g. "abc:42" gives "abc"; with no colon, or a colon at
            // index 0 as in ":42", the whole TaskId is returned.
            int i = TaskId.IndexOf(':');
            return i > 0 ? TaskId[..i] : TaskId;
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive match, so only the exact text "failed" counts.
    /// </summary>
    [JsonIgnore] public bool IsFailed => Status == "failed";
}

public sealed class ApprovalField
{
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
}

public sealed class WhaleDone
{
    /// <summary>
    /// Done tasks arrive already split into today and earlier lists.
    /// </summary>
    [JsonPropertyName("today")] public List<WhaleTask> Today { get; set; } = new();
    [JsonPropertyName("earlier")] public List<WhaleTask> Earlier { get; set; } = new();
    /// <summary>
    /// Nullable, so a board sent without paging fields leaves them null.
    /// </summary>
    [JsonPropertyName("total")] public int? Total { get; set; }
    [JsonPropertyName("hasMore")] public bool? HasMore { get; set; }
    [JsonPropertyName("nextOffset")] public int? NextOffset { get; set; }
}

public sealed class WhaleColumns
{
    [JsonPropertyName("todo")] public List<WhaleTask> Todo { get; set; } = new();
    [JsonPropertyName("next")] public List<WhaleTask> Next { get; set; } = new();
    [JsonPropertyName("running")] public List<WhaleTask> Running { get; set; } = new();
    /// <summary>
    /// Unlike the other three columns, done is an object rather than a list.
    /// </summary>
    [JsonPropertyName("done")] public WhaleDone Done { get; set; } = new();
}

public sealed class WhaleSummary
{
    /// <summary>
    /// Non-nullable counts, so a missing key reads as 0.
    /// </summary>
    [JsonPropertyName("todo")] public int Todo { get; set; }
    [JsonPropertyName("running")] public int Running { get; set; }
    [JsonPropertyName("doneToday")] public int DoneToday { get; set; }
    [JsonPropertyName("routines")] public int Routines { get; set; }
}

public sealed class WhaleTriggerConfig
{
    [JsonPropertyName("hour")] public int? Hour { get; set; }
    [JsonPropertyName("minute")] public int? Minute { get; set; }
    /// <summary>
    /// Keys here are snake_case, unlike the camelCase elsewhere, and day_of_week is a string while
    /// the other fields are ints.
    /// </summary>
    [JsonPropertyName("day_of_week")] public string? DayOfWeek { get; set; }
    [JsonPropertyName("days")] public int? Days { get; set; }
    [JsonPropertyName("hours")] public int? Hours { get; set; }
    [JsonPropertyName("minutes")] public int? Minutes { get; set; }
    [JsonPropertyName("run_date")] public string? RunDate { get; set; }
}

public sealed class WhaleRoutine
{
    /// <summary>
    /// Routine ids are ints, while task ids are strings.
    /// </summary>
    [JsonPropertyName("routineId")] public int RoutineId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("taskType")] public string? TaskType { get; set; }
    [JsonPropertyName("triggerType")] public string? TriggerType { get; set; }
    [JsonPropertyName("triggerConfig")] public WhaleTriggerConfig? TriggerConfig { get; set; }
    [JsonPropertyName("nextRunAt")] public string? NextRunAt { get; set; }
    /// <summary>
    /// Non-nullable here, so a missing key reads as false, unlike the bool? on WhaleTask.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("aiTaskPrompt")] public string? AiTaskPrompt { get; set; }
    [JsonPropertyName("boundSkillId")] public string? BoundSkillId { get; set; }
    [JsonPropertyName("boundSkillLabel")] public string? BoundSkillLabel { get; set; }
    [JsonPropertyName("boundSkillArgs")] public Dictionary<string, string>? BoundSkillArgs { get; set; }
}

public sealed class WhaleBoard
{
    [JsonPropertyName("routines")] public List<WhaleRoutine> Routines { get; set; } = new();
    [JsonPropertyName("summary")] public WhaleSummary Summary { get; set; } = new();
    [JsonPropertyName("columns")] public WhaleColumns Columns { get; set; } = new();
}

/// <summary>按后端 `{code, msg, data}` 信封解包看板数据。</summary>
public sealed class WhaleEnvelope
{
    /// <summary>
    /// Data is null when the backend omits it, so callers must check it alongside Code.
    /// </summary>
    [JsonPropertyName("code")] public int Code { get; set; }
    [JsonPropertyName("msg")] public string? Msg { get; set; }
    [JsonPropertyName("data")] public WhaleBoard? Data { get; set; }
}

public sealed class WhaleDonePage
{
    /// <summary>
    /// A done page is a flat Items list with offset and limit, not split into today and earlier.
    /// </summary>
    [JsonPropertyName("items")] public List<WhaleTask> Items { get; set; } = new();
    [JsonPropertyName("total")] public int? Total { get; set; }
    [JsonPropertyName("hasMore")] public bool? HasMore { get; set; }
    [JsonPropertyName("offset")] public int? Offset { get; set; }
    [JsonPropertyName("limit")] public int? Limit { get; set; }
}

public sealed class WhaleDonePageEnvelope
{
    [JsonPropertyName("code")] public int Code { get; set; }
    [JsonPropertyName("msg")] public string? Msg { get; set; }
    [JsonPropertyName("data")] public WhaleDonePage? Data { get; set; }
}

public sealed class WhaleActionData
{
    /// <summary>
    /// The action reply carries only an ok flag.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; }
}

public sealed class WhaleActionEnvelope
{
    [JsonPropertyName("code")] public int Code { get; set; }
    [JsonPropertyName("msg")] public string? Msg { get; set; }
    [JsonPropertyName("data")] public WhaleActionData? Data { get; set; }
}

public class WhaleBindableArg
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    /// <summary>
    /// Defaults to true, so an argument sent without a required key deserializes as required.
    /// </summary>
    [JsonPropertyName("required")] public bool Required { get; set; } = true;
}

public static class WhaleJson
{
    /// <summary>
    /// Names from the attributes still apply, but their case is ignored, e.g. "TASKID" also binds
    /// to taskId; System.Text.Json forbids changing shared options once they have been used.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
