/*
 * Adapts the chat service, the app state and an owner lookup into the ISidePanelHost view that
 * side-panel code reads from. Each property is evaluated on every read, so it reflects current
 * state.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views.SidePanel
{
    internal sealed class SidePanelHostAdapter : ISidePanelHost
    {
        private readonly WebSocketChatService _chat;
        private readonly AppState             _appState;
        /// <summary>
        /// A delegate, not a value, so CurrentOwner returns whatever owner is current at the moment
        /// of the read.
        /// </summary>
        private readonly Func<PanelOwner?>    _owner;

        public SidePanelHostAdapter(WebSocketChatService chat, AppState appState, Func<PanelOwner?> owner)
        {
            _chat = chat; _appState = appState; _owner = owner;
        }

        public string? CurrentSessionId => _chat.CurrentSessionId;
        public PanelOwner? CurrentOwner => _owner();

        /// <summary>
        /// The preview folder wins when it is non-empty. A null or empty preview folder falls back
        /// to the working folder.
        /// </summary>
        public string? ContextFolder
            => string.IsNullOrEmpty(_appState.PreviewContextFolder)
                ? _appState.WorkingFolderPath
                : _appState.PreviewContextFolder;

        /// <summary>
        /// warn picks Logger.Warn over Logger.Info; both get the same side-panel prefix.
        /// </summary>
        public void Log(string message, bool warn = false)
            => (warn ? (Action<string>)Logger.Warn : Logger.Info)("[SidePanel] " + message);
    }
}
