namespace AIAssistantClient.Services
{
    /// <summary>
    /// 一条对话消息的轻量持久化模型。
    /// 独立于 UI 类型，避免将 System.Windows 依赖引入服务层。
    /// </summary>
    public record PPTMessageRecord(string Role, string Text);
}
