namespace AIAssistantClient.Models;

/// <summary>
/// clarify 事件里的一个待补字段。
/// Name 是 Draft 字段名（"作品名称"）、Label 是对外名（"名称"）——提示词要能让用户说清楚条件，
/// 内部字段名别漏出来。
/// </summary>
public record MissingField(string Name, string Label);

/// <summary>答包里的一个字段 —— Label 给提示词看、Value 要原样回填表单。</summary>
public record FilledField(string Name, string Label, string Value);
