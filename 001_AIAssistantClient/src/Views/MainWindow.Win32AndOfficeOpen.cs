/*
 * Opens local Office or PDF files into the chat side panel and holds window-level state for the
 * main window: two embedded-site entries, an animatable sidebar width that writes straight into
 * the sidebar grid column, and the rule that hides the center host behind expense views.
 * OpenOfficeFileFromChatSidePanelAsync checks the feature flag, login and file route, switches to
 * the chat tab, and then does all registry and panel work under _officeOpenGate, one open at a
 * time. Sequential structs mirror Win32 point, rect, window-position, min/max and monitor layouts.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using WpfButton = System.Windows.Controls.Button;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfPlacementMode = System.Windows.Controls.Primitives.PlacementMode;
using WpfClipboard = System.Windows.Clipboard;
using WpfPath = System.Windows.Shapes.Path;
using SdiRect = System.Drawing.Rectangle;
using WinFormsDataFormats = System.Windows.Forms.DataFormats;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using WinFormsScreen = System.Windows.Forms.Screen;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using AIAssistantClient.Helpers;
using QRCoder;

namespace AIAssistantClient.Views;

public partial class MainWindow
{
    /// <summary>
    /// Both site entries pass fillsCenterCorner as true; only the route and the status text differ.
    /// </summary>
    private static readonly EmbeddedWebSite PersonaWebSite = EmbeddedWebSite.Projects.Entry("/persona", fillsCenterCorner: true, "正在打开我的分身…");
    private static readonly EmbeddedWebSite AssetsWebSite = EmbeddedWebSite.Swork.Entry("/assetLibrary", fillsCenterCorner: true, "正在打开资料库…");

    /// <summary>Pushes sidebar width to the grid column.</summary>
    private static readonly DependencyProperty SidebarWidthProperty =
        DependencyProperty.Register("SidebarWidth", typeof(double), typeof(MainWindow),
            new PropertyMetadata(280.0, (d, e) =>
            {
                // Runs on every value change, including each frame of an animation on this
                // property. It caches the value in _sidebarAnimCurrent and sets the column to that
                // many pixels. If SidebarCol is not present yet, the value is dropped.
                if (d is MainWindow w && w.SidebarCol is ColumnDefinition col)
                {
                    w._sidebarAnimCurrent = (double)e.NewValue;
                    col.Width = new GridLength(w._sidebarAnimCurrent);
                }
            }));

    private static readonly System.Windows.Media.SolidColorBrush InactiveBg = System.Windows.Media.Brushes.Transparent;

    /// <summary>Re-fits the CloudPC side panel, then clears the pending flag.</summary>
    private void RunQueuedCloudPcRefit()
    {
        // The finally clears the pending flag even if RefitCloudPc throws, so the flag cannot stay
        // set after a failure; a null _sidePanel only clears the flag.
        try
        {
            _sidePanel?.RefitCloudPc();
        }
        finally
        {
            _cloudPcRefitPending = false;
        }
    }

    /// <summary>Collapses the center host while an expense view is shown.</summary>
    private void UpdateCenterHostVisibility()
    {
        // Any one visible expense control collapses CenterHost; it is shown again only when all
        // three are not visible.
        if (_expensePreviewControl.Visibility == Visibility.Visible ||
            _expenseInvoiceDetailControl.Visibility == Visibility.Visible ||
            _expenseTransferControl.Visibility == Visibility.Visible)
        {
            CenterHost.Visibility = Visibility.Collapsed;
            return;
        }

        CenterHost.Visibility = Visibility.Visible;
    }

    #region Win32 helpers
    [StructLayout(LayoutKind.Sequential)]
    private struct WINPOINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINRECT { public int left, top, right, bottom; }

    /// <summary>
    /// Five point fields in Win32 MINMAXINFO order; reordering them would misread the native data.
    /// </summary>
    private struct MINMAXINFO
    {
        public WINPOINT ptReserved;
        public WINPOINT ptMaxSize;
        public WINPOINT ptMaxPosition;
        public WINPOINT ptMinTrackSize;
        public WINPOINT ptMaxTrackSize;
    }

    /// <summary>
    /// rcMonitor is the whole monitor rectangle, while rcWork is the work area without taskbar
    /// space.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public WINRECT rcMonitor;
        public WINRECT rcWork;
        public uint dwFlags;
    }
    #endregion

    private enum NavTab { Chat, Whale, Data, Usage, Design, DesignWeb, Office, Prefs, Knowledge, SceneHall, Assets, Docs, Persona, Projects, Experts }

    /// <summary>
    /// Field order follows Win32 WINDOWPOS: two handles, then position, size and flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPOS { public IntPtr hwnd, hwndInsertAfter; public int x, y, cx, cy; public uint flags; }

    /// <summary>保留单个文件编辑窗口，聊天文件入口会接管并绑定到当前会话。</summary>
    public async Task OpenOfficeFileFromChatSidePanelAsync(string path)
    {
        if (!AIAssistantClient.Models.SidePanelFeature.IsEnabled)
            throw new System.IO.IOException("当前未启用聊天文件侧栏");

        if (string.IsNullOrEmpty(_config.UserUnionId))
            throw new System.IO.IOException("请先登录，再在聊天侧栏打开文件");

        if (AIAssistantClient.Services.OfficeFileRoute.Parse("swork://office?path=" + System.Uri.EscapeDataString(path)) is { } routedPath)
            path = routedPath;
        else
            throw new System.IO.IOException("请选择本地普通 DOCX 或 PDF 文件");

        // Makes the path absolute before the registry lookups, the attachment registration and the
        // panel open.
        path = System.IO.Path.GetFullPath(path);
        // Tenant and user are captured before any await and compared again later, so a switch of
        // account or team while waiting aborts the open.
        var tenant = _config.TenantCode;
        var user = _config.UserUnionId;
        SelectTab(NavTab.Chat);
        var conversationId = _chat.CurrentSessionId;
        // Serializes concurrent opens so two calls cannot both register or bind the same file;
        // waiting happens after the tab switch.
        await _officeOpenGate.WaitAsync();
        try
        {
            if (_config.TenantCode != tenant || _config.UserUnionId != user)
                throw new System.IO.IOException("账号或团队已变化，请重新选择文件");

            var existing = OfficeEditorRegistry.FindCurrent(path);
            var tabId = existing?.ConversationId;
            // The file is already tied to a conversation: that conversation, its host and its
            // window are brought forward, the window is restored if minimized, and nothing is
            // rebound.
            if (tabId != null)
            {
                OfficeEditorRegistry.ActivateConversation?.Invoke(tabId);
                existing.ActivateHost?.Invoke();
                var existingWindow = System.Windows.Window.GetWindow(existing);
                if (existingWindow is { WindowState: WindowState.Minimized })
                    existingWindow.WindowState = WindowState.Normal;
                existingWindow?.Activate();
                return;
            }

            // An editor with neither conversation nor host tab is a standalone window, which must
            // be closed before the chat entry can take it.
            if (existing != null && existing.HostTabId == null)
                throw new System.IO.IOException("此文件已在独立窗口打开，请先保存并关闭，再从聊天文件入口打开");

            // Falls back to the current session, then to a new conversation; if both fail, the
            // open is rejected.
            conversationId ??= _chat.CurrentSessionId;
            if (string.IsNullOrEmpty(conversationId))
                conversationId = (await _convService.CreateConversationAsync(null, null, null))?.Id;
            if (string.IsNullOrEmpty(conversationId))
                throw new System.IO.IOException("没有建立聊天，请检查登录或网络后重试");

            // Remembering the chat awaits, so the account check is repeated before anything is
            // registered or shown.
            await OfficeEditorRegistry.RememberChatAsync(path, conversationId);
            if (_config.TenantCode != tenant || _config.UserUnionId != user)
                throw new System.IO.IOException("账号或团队已变化，请重新选择文件");
            _appState.RegisterAttachmentPath(path);

            // An editor already in a side-panel tab is bound to the conversation and its tab moved
            // to that session; otherwise a new panel owned by the session opens the file.
            if (existing?.HostTabId is { } openedTabId)
            {
                await OfficeEditorRegistry.BindToChatAsync(existing, conversationId);
                SidePanelRouter.TransferFileToSession(openedTabId, conversationId);
            }
            else
                SidePanelRouter.OpenFile(path, PanelOwner.Session(conversationId));
            RefreshSidePanel(false);
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
        finally
        {
            // Released in finally so a thrown error does not block later opens.
            _officeOpenGate.Release();
        }
    }
}
