/*
 * Holds one conversation's mutable fields for list display and derives its kind from which path
 * fields are set.
 */
namespace AIAssistantClient.Models;

/// <summary>一条会话的数据（列表展示等用）。</summary>
public record Conversation
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "新对话";
    public string LastMessage { get; set; } = "";
    public int MessageCount { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string? WebUrl { get; set; }
    public string? FolderPath { get; set; }
    public string? ExcelFilePath { get; set; }
    /// <summary>单会话模型覆盖；null/empty 视为用默认。</summary>
    public string? Model { get; set; }
    public bool? Thinking { get; set; }

    /// <summary>所属容器 id。</summary>
    public string? ContainerId { get; set; }

    public string? AgentId { get; set; }

    /// <summary>所属容器的文件夹路径。</summary>
    public string? ContainerFolderPath { get; set; }

    /// <summary>会话类型（Web / Excel / Normal），由 WebUrl/ExcelFilePath 决定。</summary>
    public ConversationKind Kind =>
        WebUrl != null ? ConversationKind.Web :
        ExcelFilePath != null ? ConversationKind.Excel :
        ConversationKind.Normal;
}
