using System.ComponentModel;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Services
{
    public partial class WebSocketChatService : INotifyPropertyChanged
    {
    }
}
