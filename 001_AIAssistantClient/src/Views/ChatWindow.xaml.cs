/*
 * Hosts a chat panel in a standalone window after hiding the panel's context back buttons.
 */
using System.Windows;

namespace AIAssistantClient.Views;

public partial class ChatWindow : Window
{
    public ChatWindow(ChatPanelView panel)
    {
        InitializeComponent();
        panel.HideContextBackButtons();
        Host.Content = panel;
    }
}
