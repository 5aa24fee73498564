/*
 * Exposes VirtualizingStackPanel's protected BringIndexIntoView so callers can scroll a message
 * index into view.
 */
using System.Windows.Controls;

namespace AIAssistantClient.Views;

/// <summary>
/// 消息列表 VirtualizingStackPanel 子类：暴露受保护的 BringIndexIntoView 给外部调用。
/// </summary>
public class MessageVirtualizingPanel : VirtualizingStackPanel
{
    public void ScrollIndexIntoView(int index)
    {
        if (ItemsControl.GetItemsOwner(this) is not ItemsControl ic) return;
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= ic.Items.Count) return;
        BringIndexIntoView(index);
    }
}
