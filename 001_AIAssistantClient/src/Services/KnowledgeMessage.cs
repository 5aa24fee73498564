/*
 * Holds one chat message for the knowledge Q&A tab. Changes to Id, SourceChunks or Cursor are not
 * pushed to bound views. A message counts as a user message only when Role is exactly "user"; any
 * other role is treated as assistant, and Role can only be set at creation.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIAssistantClient.Services;

/// <summary>
/// Chat 页内「知识问答」tab 的消息模型。
///
/// <para>Text / IsStreaming 变化时推送 PropertyChanged，供界面绑定刷新。</para>
/// </summary>
public class KnowledgeMessage : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Role { get; init; } = "assistant";
    public bool IsUser => Role == "user";
    public bool IsAssistant => !IsUser;

    private string _text = "";
    public string Text
    {
        get => _text;
        // The event fires on every assignment, even when the value has not changed.
        set { _text = value; OnPropChanged(); }
    }

    private bool _isStreaming;
    public bool IsStreaming
    {
        get => _isStreaming;
        set { _isStreaming = value; OnPropChanged(); }
    }

    /// <summary>原文 chunk 列表：[来源 N] 气泡，点击弹原文查看。</summary>
    public List<Models.KnowledgeSourceChunk> SourceChunks { get; set; } = new();

    /// <summary>续拉游标。</summary>
    public string? Cursor { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropChanged([CallerMemberName] string? n = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
