/*
 * JSON shapes for the bindable-skills reply: an envelope with code, msg and data. Data lists
 * groups; each group names an expert and holds skills, each with id, label, hint and arguments.
 * String and list properties start as empty values, so fields missing from the JSON read as empty
 * rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Models
{
    /// <summary>
    /// /skillmgr/bindable 的一条技能；args 是这条技能自己的参数列表。
    /// </summary>
    public class WhaleBindableSkill
    {
        [JsonPropertyName("skillId")]
        public string SkillId { get; set; } = "";

        [JsonPropertyName("label")]
        public string Label { get; set; } = "";

        [JsonPropertyName("hint")]
        public string Hint { get; set; } = "";

        [JsonPropertyName("args")]
        public List<WhaleBindableArg> Args { get; set; } = new();
    }

    /// <summary>按专家分组，供选择框做分组展示。</summary>
    public class WhaleBindableGroup
    {
        [JsonPropertyName("expert")]
        public string Expert { get; set; } = "";

        [JsonPropertyName("expertLabel")]
        public string ExpertLabel { get; set; } = "";

        [JsonPropertyName("skills")]
        public List<WhaleBindableSkill> Skills { get; set; } = new();
    }

    public class WhaleBindableSkillsData
    {
        [JsonPropertyName("groups")]
        public List<WhaleBindableGroup> Groups { get; set; } = new();
    }

    public class WhaleBindableSkillsEnvelope
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }

        [JsonPropertyName("data")]
        public WhaleBindableSkillsData? Data { get; set; }
    }
}
