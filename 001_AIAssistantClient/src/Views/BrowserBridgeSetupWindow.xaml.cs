/*
 * Lets the user edit the extension IDs of the shared browser bridge and watch its connection
 * state. On open, the text box is filled from the bridge's current IDs and the window subscribes
 * to bridge changes, detaching when it closes; every change re-renders the status on the window's
 * dispatcher. Saving splits the box into IDs and passes them to UpdateExtensionIds. On success,
 * the box is rewritten from the list the bridge now holds and a hint is shown. On an exception,
 * the message is shown as a warning and the box is left as typed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class BrowserBridgeSetupWindow : Window
    {
        private readonly BrowserBridgeService _bridge = BrowserBridgeService.Shared;

        public BrowserBridgeSetupWindow()
        {
            InitializeComponent();
            TbIds.Text = string.Join(Environment.NewLine, _bridge.ExtensionIds);
            _bridge.PropertyChanged += OnBridgeChanged;
            // Without this detach, the shared service's event would keep calling into a window
            // that has already closed.
            Closed += (_, _) => _bridge.PropertyChanged -= OnBridgeChanged;
            UpdateStatus();
        }

        private void OnBridgeChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Queuing onto the dispatcher means a change raised on any thread updates the controls
            // on the window's own thread.
            Dispatcher.InvokeAsync(UpdateStatus);
        }

        private void UpdateStatus()
        {
            var connected = _bridge.ExtensionConnected;
            TbStatusDot.SetResourceReference(TextBlock.ForegroundProperty,
                connected ? "SuccessBrush" : "TextTertiaryBrush");
            if (connected)
            {
                // A connection with no effective actions yet is reported as waiting for the
                // handshake; otherwise the actions are listed.
                TbStatus.Text = _bridge.EffectiveActions.Count == 0
                    ? "扩展已连接，等待握手"
                    : "扩展已连接 · 可用动作 " + string.Join("、", _bridge.EffectiveActions);
            }
            else
            {
                // An empty ID list is reported as the bridge being disabled rather than just not
                // connected.
                TbStatus.Text = _bridge.ExtensionIds.Count == 0 ? "已清空扩展 ID · 桥已停用" : "扩展未连接";
            }
            var err = _bridge.LastError;
            TbLastError.Text = err ?? "";
            // The error line takes no space when there is no error text.
            TbLastError.Visibility = string.IsNullOrEmpty(err) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnOpenStore(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo(BrowserBridgeService.StoreListingUrl) { UseShellExecute = true }); }
            catch (Exception ex) { ShowHint($"打不开商店页：{ex.Message}", warning: true); }
        }

        private void OnRestoreDefault(object sender, RoutedEventArgs e)
        {
            // Restoring writes the store ID into the box and saves immediately, so a single click
            // re-enables the bridge.
            TbIds.Text = BrowserBridgeService.StoreExtensionId;
            Save();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Save()
        {
            // Commas, spaces, tabs and line breaks all separate IDs, and empty pieces are dropped;
            // for example, "abc, def\r\nghi" becomes the three IDs abc, def and ghi.
            var ids = TbIds.Text.Split(new[] { '\r', '\n', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim())
                                .Where(s => s.Length > 0)
                                .ToArray();
            try
            {
                _bridge.UpdateExtensionIds(ids);
            }
            catch (Exception ex)
            {
                ShowHint(ex.Message, warning: true);
                return;
            }
            // The box is rebuilt from the bridge's own list, so it shows what was actually stored,
            // one ID per line.
            TbIds.Text = string.Join(Environment.NewLine, _bridge.ExtensionIds);
            ShowHint(_bridge.ExtensionIds.Count == 0
                ? "已清空并删掉 host manifest，扩展从此连不上。点「恢复默认」可以再打开。"
                : "已写入 host manifest。回 chrome://extensions 点一下扩展的「重新加载」，让它重新连一次。",
                warning: false);
            UpdateStatus();
        }

        private void ShowHint(string text, bool warning)
        {
            TbSaveHint.Text = text;
            TbSaveHint.SetResourceReference(TextBlock.ForegroundProperty,
                warning ? "WarningTextBrush" : "TextTertiaryBrush");
            TbSaveHint.Visibility = Visibility.Visible;
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void OnTitleBarDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs a pressed mouse button, so release events do not start a drag.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
    }
}
