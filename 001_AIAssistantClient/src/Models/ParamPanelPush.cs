namespace AIAssistantClient.Models;

/// <summary>
/// 一次参数面板推送。
/// Prefilled 是上一轮已经确认的条件、Message 是带给 AI 的话。
/// </summary>
public record ParamPanelPush(string Skill, Dictionary<string, string> Prefilled, string Message);
