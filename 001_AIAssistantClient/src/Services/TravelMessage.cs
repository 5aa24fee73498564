/*
 * Holds one travel chat message and raises PropertyChanged when Text or IsStreaming changes, so
 * bound UI refreshes while a reply streams in; Id and Timestamp are fixed at construction.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIAssistantClient.Services;

public class TravelMessage : INotifyPropertyChanged
{
    public Guid Id { get; } = Guid.NewGuid();
    public bool IsUser { get; init; }
    /// <summary>非用户消息（助手/旅行助手）。</summary>
    public bool IsAssistant => !IsUser;
    public DateTime Timestamp { get; } = DateTime.Now;

    private string _text = "";
    public string Text
    {
        get => _text;
        set { _text = value; OnPropChanged(); }
    }

    // 流式标志，默认 false（最终/用户消息）。
    private bool _isStreaming;
    public bool IsStreaming
    {
        get => _isStreaming;
        set { _isStreaming = value; OnPropChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling setter's property name.
    /// </summary>
    private void OnPropChanged([CallerMemberName] string n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
