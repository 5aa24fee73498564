namespace AIAssistantClient.Services;
using System.Collections.Generic;

/// <summary>把 AI 工具调用翻译成人类可读的文案——页面工具卡片和消息流任务体验共用。</summary>
public record ToolDisplay(string Glyph, string RunningText, string DoneText,
                          IReadOnlyDictionary<string, string> ParamLabels);
