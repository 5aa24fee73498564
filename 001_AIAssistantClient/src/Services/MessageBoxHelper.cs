using System.Windows;

namespace AIAssistantClient.Services;

/// <summary>系统消息框，挂在当前激活的窗口上（不会被主窗口压到后面）。</summary>
public static class MessageBoxHelper
{
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;
        return owner is { IsVisible: true }
            ? MessageBox.Show(owner, message, caption, button, icon)
            : MessageBox.Show(message, caption, button, icon);
    }
}
