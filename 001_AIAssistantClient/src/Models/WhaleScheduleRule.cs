/*
 * JSON shapes for the schedule preview reply: an envelope with code, msg and data. The data holds
 * an ok flag, the schedule string, an optional execution, two run lists and any errors. Apart from
 * Ok, each property is nullable, so fields absent from the reply stay null and must be checked
 * before use.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Models
{
    /// <summary>
    /// /schedule/preview 返回的 data。
    /// nextRuns/nextRunsText 两份（机器识别 / 用户回显）；
    /// errors 给出具体翻译问题。
    /// </summary>
    public class WhaleSchedulePreviewData
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("schedule")]
        public string? Schedule { get; set; }

        /// <summary>服务端判出的行为；null = 没有。</summary>
        [JsonPropertyName("execution")]
        public WhaleScheduleExecution? Execution { get; set; }

        [JsonPropertyName("nextRuns")]
        public List<string>? NextRuns { get; set; }

        [JsonPropertyName("nextRunsText")]
        public List<string>? NextRunsText { get; set; }

        [JsonPropertyName("errors")]
        public List<string>? Errors { get; set; }
    }

    /// <summary>服务端判出的行为；SkillArgs 原样透传。</summary>
    public class WhaleScheduleExecution
    {
        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("skillId")]
        public string? SkillId { get; set; }

        /// <summary>
        /// With System.Text.Json, values typed as object arrive as JsonElement rather than CLR
        /// primitives.
        /// </summary>
        [JsonPropertyName("skillArgs")]
        public Dictionary<string, object?>? SkillArgs { get; set; }
    }

    /// <summary>
    /// /schedule/preview 外壳：code 默认 -1。
    /// </summary>
    public class WhaleSchedulePreviewEnvelope
    {
        /// <summary>
        /// Starting at -1 keeps a reply that lacks "code" from reading as code 0.
        /// </summary>
        [JsonPropertyName("code")]
        public int Code { get; set; } = -1;

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }

        [JsonPropertyName("data")]
        public WhaleSchedulePreviewData? Data { get; set; }
    }
}
