using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>侧边面板的 UI 那一侧（SidePanelHostAdapter 实现）：当前会话、当前归属者、工作目录和日志。</summary>
public interface ISidePanelHost
{
    string? CurrentSessionId { get; }
    PanelOwner? CurrentOwner { get; }
    /// <summary>文件预览只开在这个目录里的文件。</summary>
    string? ContextFolder { get; }
    void Log(string message, bool warn = false);
}
