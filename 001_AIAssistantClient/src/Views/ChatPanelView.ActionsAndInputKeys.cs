/*
 * Handles the chat panel's per-message buttons (copy, rate, regenerate, edit), the conversation
 * list's right-click and "more" menus with their rename and delete dialogs, and keys and paste in
 * the input box. The three copy handlers read text from the button's DataContext and pass it to
 * CopyWithFeedbackAsync, which swaps the button's glyph and tooltip for a short time. Menu entries
 * built by ConvContextMenu.Build call back into the rename, delete and move methods, which hand
 * the work to the _conv service. InputBox_PreviewKeyDown checks the slash popup first, then the
 * mention popup, then Enter-to-send, then Ctrl+V image paste, so an open popup takes Enter before
 * it can send. Pasted images can arrive through that key handler or through OnInputBoxPasting, and
 * both add to _pendingImages and refresh the preview strip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class ChatPanelView : UserControl
    {
        private void OnConvListRightClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to its ListBoxItem. A click on
            // empty list space finds none and returns without opening a menu.
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not ListBoxItem)
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            if (dep is not ListBoxItem item) return;
            if (item.DataContext is not ConvRowVm row) return;
            var conv = row.Conv;
            // Selects the row before the menu opens, so the right-clicked conversation is
            // highlighted while its menu is shown.
            ConvList.SelectedItem = row;
            OpenConvContextMenu(conv, item);
            e.Handled = true;
        }

        /// <summary>写入剪贴板并让按钮显示成功/失败图标约 1.5 秒</summary>
        private static async Task CopyWithFeedbackAsync(Button btn, string text, string restoreGlyph)
        {
            // Empty text returns before the button is touched, so it stays enabled and unchanged.
            if (string.IsNullOrEmpty(text)) return;
            var tb = btn.Content as TextBlock;
            // The tooltip is captured here and restored after the delay. The glyph is not
            // captured: the caller passes the glyph to restore.
            var restoreTip = btn.ToolTip;
            var iconRow = btn.Parent as UIElement;
            // Disabling the button blocks a second click during the feedback period. Without it, a
            // second call would capture the feedback tooltip as the one to restore.
            btn.IsEnabled = false;
            // Opacity is forced to 1 so the icon row stays visible while the feedback shows.
            // ClearValue at the end hands opacity back to its style or binding and does not set a
            // fixed value.
            if (iconRow != null) iconRow.Opacity = 1;
            var (ok, err) = await ClipboardHelper.TrySetTextAsync(text, 3000);
            // A successful copy shows the first glyph and a failure shows the second. The failure
            // tooltip also carries the helper's error text.
            if (tb != null) tb.Text = ok ? "\uE73E" : "\uE7BA";
            btn.ToolTip = ok ? "已复制" : "复制失败：" + err;
            await Task.Delay(1500);
            if (tb != null) tb.Text = restoreGlyph;
            btn.ToolTip = restoreTip;
            btn.IsEnabled = true;
            if (iconRow != null) iconRow.ClearValue(UIElement.OpacityProperty);
        }

        private void RateUpAiMessage_Click(object sender, RoutedEventArgs e)
            => RateAiMessage(sender, 1);

        private void RateDownAiMessage_Click(object sender, RoutedEventArgs e)
            => RateAiMessage(sender, -1);

        /// <summary>
        /// Callers pass 1 for thumbs up and -1 for thumbs down. The returned task is not awaited,
        /// so the click returns at once.
        /// </summary>
        private void RateAiMessage(object sender, int rating)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not MessageVm vm) return;
            _chat.RateMessageAsync(vm.Message, rating);
        }

        private void RegenerateAiMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not MessageVm vm) return;
            var question = vm.RegenerateSourceText;
            if (string.IsNullOrWhiteSpace(question)) return;
            // Nothing is resent while any message is still streaming. Enter-to-send uses the same
            // guard.
            if (_chat.Messages.Any(m => m.IsStreaming)) return;
            Logger.Info("[Chat] 重新生成：重发上一句提问");
            // The question is resent with an empty image list, so images attached to the original
            // question are not sent again.
            _ = _chat.SendToLocalAgentAsync(question, new List<MessageImage>());
        }

        private async void CopyAiMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var dc = btn.DataContext;
            if (dc == null) return;
            // Reflection lets this one handler serve any DataContext type. It prefers
            // CopySourceText, falls back to Text, and then to "". If CopySourceText exists but is
            // null, Text is used. The "" result makes CopyWithFeedbackAsync do nothing.
            var t = dc.GetType();
            var text = t.GetProperty("CopySourceText")?.GetValue(dc) as string
                       ?? t.GetProperty("Text")?.GetValue(dc) as string ?? "";
            await CopyWithFeedbackAsync(btn, text, "\uE8C8");
        }
        private async void CopyUserMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var dc = btn.DataContext;
            if (dc == null) return;
            var text = dc.GetType().GetProperty("Text")?.GetValue(dc) as string ?? "";
            await CopyWithFeedbackAsync(btn, text, "\uE8C8");
        }

        private void EditUserMessage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var dc = btn.DataContext;
            if (dc == null) return;
            var text = dc.GetType().GetProperty("Text")?.GetValue(dc) as string ?? "";
            if (string.IsNullOrWhiteSpace(text)) return;
            // Saves the current input so the undo pill can bring it back after the old question
            // overwrites it.
            _inputAssistUndoOriginal = InputBox.Text ?? "";
            // The flag is raised only around the programmatic Text assignment and is lowered
            // straight after it.
            _inputAssistSuppressTextChangedHide = true;
            InputBox.Text = text;
            // Puts the caret at the end so the user can keep typing after the filled-in question.
            InputBox.CaretIndex = InputBox.Text.Length;
            InputBox.Focus();
            _inputAssistSuppressTextChangedHide = false;
            InputAssistUndoLabel.Text = "已填入原提问";
            ShowInputAssistUndoPill();
            UpdateSendBtn();
        }

        private async void CopyAiMessageWithSteps_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not MessageVm vm) return;
            // Builds a step header with one bullet per step (DoneText, plus a full-width colon and
            // ResultSummary when present), then a blank line, a conclusion header and the trimmed
            // body. Example: two steps and body "OK" give the header, two bullet lines, a blank
            // line, the conclusion header and "OK".
            var sb = new StringBuilder();
            var steps = vm.ThinkingSteps;
            if (steps.Count > 0)
            {
                sb.AppendLine("[执行过程]");
                foreach (var s in steps)
                {
                    sb.Append("• ").Append(s.DoneText);
                    if (!string.IsNullOrEmpty(s.ResultSummary))
                        sb.Append("：").Append(s.ResultSummary);
                    sb.AppendLine();
                }
                sb.AppendLine();
            }
            var body = (vm.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(body))
            {
                sb.AppendLine("[结论]");
                sb.Append(body);
            }
            // TrimEnd drops the trailing blank line when the body is empty. With no steps and no
            // body the result is "", and the copy is skipped.
            var outText = sb.ToString().TrimEnd();
            await CopyWithFeedbackAsync(btn, outText, "\uE7C3");
        }

        private void ConvMoreBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button moreBtn) return;
            DependencyObject dep = moreBtn;
            while (dep != null && dep is not ListBoxItem)
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            if (dep is not ListBoxItem item) return;
            if (item.DataContext is not ConvRowVm row) return;
            // Finds the row's MoreBtn and pins its opacity to 1 while the menu is open. The
            // onClosed callback clears the opacity again.
            var more = FindNamedChild<Button>(item, "MoreBtn");
            if (more != null) more.Opacity = 1;
            // The clicked button is the placement target, so the menu opens below it. Marking the
            // event handled keeps the click from also reaching the list row.
            OpenConvContextMenu(row.Conv, moreBtn, () =>
            {
                if (more != null) more.ClearValue(UIElement.OpacityProperty);
            });
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search in pre-order. Each child's type and Name are checked before its
        /// subtree, and the first match is returned. Returns null when nothing matches.
        /// </summary>
        private static T? FindNamedChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T fe && fe.Name == name) return fe;
                var r = FindNamedChild<T>(child, name);
                if (r != null) return r;
            }
            return null;
        }

        private void OpenConvContextMenu(Conversation conv, UIElement placementTarget, Action? onClosed = null)
        {
            // The project list is copied when the menu opens. The move task is discarded, so the
            // menu closes without waiting for the move to finish.
            var menu = ConvContextMenu.Build(
                conv,
                _container.Projects.ToList(),
                onRename: () => DoRenameConv(conv),
                onDelete: () => DoDeleteConv(conv),
                onMove: (toCid, okText) => _ = MoveConvWithToastAsync(conv.Id, toCid, okText),
                placementTarget: placementTarget,
                placement: PlacementMode.Bottom);
            // A close handler is attached only when a callback is given. Right-click menus pass
            // none.
            if (onClosed != null)
                menu.Closed += (_, _) => onClosed();
            menu.IsOpen = true;
        }

        private async Task MoveConvWithToastAsync(string sessionId, string toContainerId, string okText)
        {
            // Only a successful move shows the success bubble, for 2000. A failed move shows
            // nothing here.
            bool ok = await _conv.MoveConversationAsync(sessionId, toContainerId);
            if (ok)
                _appState.ShowBubble(okText, BubbleType.Success, 2000);
        }

        private void DoRenameConv(Conversation conv)
        {
            // 自定义模态：与消息删除 / 文件重命名等弹窗一致的圆角 + 强阴影样式
            var dlg = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
            };

            // MaxLength caps a new title at 50 characters.
            var tb = new TextBox { Text = conv.Title ?? "", FontSize = 13, FontFamily = App.UiFontFamily, Margin = new Thickness(0, 0, 0, 16), MaxLength = 50 };
            tb.SelectionBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(47, 98, 208));

            var cancel = new Button { Content = "取消", Width = 68, Height = 28, Margin = new Thickness(0, 0, 6, 0), IsCancel = true, Style = (Style)Application.Current.Resources["DialogSecondaryBtn"] };
            // OK starts enabled only when the current title is non-blank. The TextChanged handler
            // keeps it disabled while the box is blank.
            var ok = new Button { Content = "确定", Width = 68, Height = 28, IsDefault = true, Style = (Style)Application.Current.Resources["DialogPrimaryBtn"], IsEnabled = !string.IsNullOrWhiteSpace(conv.Title) };
            // Setting DialogResult closes the dialog, and ShowDialog returns true. Cancel has
            // IsCancel, so it and Escape close the dialog with a non-true result.
            ok.Click += (_, _) => { dlg.DialogResult = true; };
            tb.TextChanged += (_, _) => ok.IsEnabled = !string.IsNullOrWhiteSpace(tb.Text);

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            btns.Children.Add(cancel);
            btns.Children.Add(ok);

            var card = new Border
            {
                Background = System.Windows.Application.Current.Resources["BackgroundBrush"] as System.Windows.Media.Brush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                MinWidth = 270
            };
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.18,
                BlurRadius = 20,
                ShadowDepth = 2,
            };

            var panel = new StackPanel();
            var title = new TextBlock
            {
                Text = "重命名会话",
                FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = App.UiFontFamily,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(title);
            panel.Children.Add(tb);
            panel.Children.Add(btns);
            card.Child = panel;

            // Wrap the card in a Border with padding to give shadow room
            var outer = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(8)
            };
            outer.Child = card;
            // The window has no title bar (WindowStyle None), so dragging the card area moves it.
            // DragMove is called only while the left button is down.
            outer.MouseLeftButtonDown += (_, me) =>
            {
                if (me.ButtonState == MouseButtonState.Pressed) dlg.DragMove();
            };
            dlg.Content = outer;

            // Focus and SelectAll wait for Loaded, so the title box exists on screen before it is
            // focused. Typing then replaces the old title.
            tb.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };

            if (dlg.ShowDialog() == true)
            {
                // The trimmed title is sent only if it is non-empty and differs from the current
                // title. The rename task is not awaited, and the chat title is refreshed straight
                // away.
                var newTitle = tb.Text.Trim();
                if (!string.IsNullOrEmpty(newTitle) && newTitle != conv.Title)
                {
                    _ = _conv.RenameConversationAsync(conv.Id, newTitle);
                    UpdateChatTitle();
                }
            }
        }

        private void DoDeleteConv(Conversation conv)
        {
            // 自定义模态确认：避免使用原生 MessageBox（系统 OK / 取消没有强阴影、不卡样式）
            var dlg = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
            };

            var card = new Border
            {
                Background = System.Windows.Application.Current.Resources["BackgroundBrush"] as System.Windows.Media.Brush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                MinWidth = 250, MaxWidth = 420
            };
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.18,
                BlurRadius = 20,
                ShadowDepth = 2,
            };

            var title = new TextBlock
            {
                Text = "删除会话",
                FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = App.UiFontFamily,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Uses a fallback name when the conversation has no title.
            var msg = new TextBlock
            {
                Text = $"确定要删除会话「{conv.Title ?? "会话"}」吗？",
                FontSize = 13, FontFamily = App.UiFontFamily,
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };

            var cancel = new Button { Content = "取消", Width = 68, Height = 28, Margin = new Thickness(0, 0, 6, 0), IsCancel = true, Style = (Style)Application.Current.Resources["DialogSecondaryBtn"] };
            var ok = new Button { Content = "删除", Width = 68, Height = 28, IsDefault = true, Style = (Style)Application.Current.Resources["DialogDestructiveBtn"] };
            ok.Click += (_, _) => { dlg.DialogResult = true; };

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            btns.Children.Add(cancel);
            btns.Children.Add(ok);

            var panel = new StackPanel();
            panel.Children.Add(title);
            panel.Children.Add(msg);
            panel.Children.Add(btns);
            card.Child = panel;

            var outer = new Border { Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(8) };
            outer.Child = card;
            outer.MouseLeftButtonDown += (_, me) => { if (me.ButtonState == MouseButtonState.Pressed) dlg.DragMove(); };
            dlg.Content = outer;

            // Only the delete button sets a true result. Cancel, Escape or closing the window
            // leave the conversation in place.
            if (dlg.ShowDialog() == true)
                _ = _conv.DeleteConversationAsync(conv.Id);
        }

        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Slash popup navigation
            if (SlashPopup.IsOpen)
            {
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    int count = SlashList.Items.Count;
                    if (count > 0)
                    {
                        // Wraps around in both directions. With count 5, Down from index 4 gives
                        // (4+1+5)%5=0 and Up from 0 gives (0-1+5)%5=4. With nothing selected (-1),
                        // Down gives 0 and Up gives 3. The mention list below uses the same
                        // arithmetic.
                        int next = (SlashList.SelectedIndex + (e.Key == Key.Down ? 1 : -1) + count) % count;
                        SlashList.SelectedIndex = next;
                        SlashList.ScrollIntoView(SlashList.SelectedItem);
                    }
                    e.Handled = true;
                    return;
                }
                // Tab or Enter picks the highlighted skill, or closes the popup when nothing is
                // highlighted. The key is marked handled so Enter does not also send the message.
                if (e.Key == Key.Tab || e.Key == Key.Enter)
                {
                    if (SlashList.SelectedItem is SlashSkillVm slashItem)
                        SelectSlashSkill(slashItem.Item);
                    else
                        CloseSlashPopup();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    CloseSlashPopup();
                    e.Handled = true;
                    return;
                }
            }

            // @folder popup navigation
            if (MentionPopup.IsOpen)
            {
                // Down and Up are marked handled even with an empty list, so the caret in the
                // input box does not move while the popup is open.
                if (e.Key == Key.Down)
                {
                    int count = MentionList.Items.Count;
                    if (count > 0) MentionList.SelectedIndex = (MentionList.SelectedIndex + 1) % count;
                    MentionList.ScrollIntoView(MentionList.SelectedItem);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Up)
                {
                    int count = MentionList.Items.Count;
                    if (count > 0) MentionList.SelectedIndex = (MentionList.SelectedIndex - 1 + count) % count;
                    MentionList.ScrollIntoView(MentionList.SelectedItem);
                    e.Handled = true;
                    return;
                }
                // Tab or Enter completes the highlighted folder, or closes the popup when nothing
                // is highlighted. Either way the key stops here and nothing is sent.
                if (e.Key == Key.Tab || e.Key == Key.Enter)
                {
                    if (MentionList.SelectedItem is FolderItemVm item)
                        CompleteMention(item);
                    else
                        CloseMentionPopup();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    CloseMentionPopup();
                    e.Handled = true;
                    return;
                }
            }

            // Plain Enter sends. Enter with either Shift key held is not handled here and falls
            // through to the TextBox's own handling.
            if (e.Key == Key.Enter
                && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                // The key is marked handled before the streaming check, so Enter never reaches the
                // TextBox, even when sending is refused.
                e.Handled = true;
                if (_chat.Messages.Any(m => m.IsStreaming))
                {
                    Logger.Info("[Chat] InputBox Enter ignored: 上一轮仍在流式中");
                    return;
                }
                // A message may have only images: blank text still sends when images are pending.
                // Blank text with no images does nothing.
                if (!string.IsNullOrWhiteSpace(InputBox.Text) || _pendingImages.Count > 0)
                {
                    Logger.Info($"[Chat] InputBox Enter pressed, text len={InputBox.Text.Length} pending={_pendingImages.Count}");
                    SendMessage();
                }
                return;
            }

            // Ctrl+V 粘贴图片：直接在 PreviewKeyDown 处理（TextBox 默认行为被拦截）
            if (e.Key == Key.V
                && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                // 如果剪贴板含文本，让 TextBox 走默认粘贴路径
                if (ClipboardHelper.ContainsText())
                    return;
                // Tries image data first, then pasted files, then only warns when the clipboard
                // looks like an image. Only the first two mark the key handled. Otherwise the
                // TextBox runs its normal paste, which raises the Pasting event that
                // OnInputBoxPasting handles.
                try
                {
                    if (ClipboardImageHelper.TryGetImageFromClipboard(out var pngBytes, out var mime, out var thumbB64))
                    {
                        e.Handled = true;
                        _pendingImages.Add(new PendingImageVm(pngBytes, mime, thumbB64));
                        RefreshPendingImagesUI();
                    }
                    else if (TryPasteClipboardFiles())
                    {
                        e.Handled = true;
                    }
                    else if (ClipboardImageHelper.ContainsLikelyImage(Clipboard.GetDataObject()))
                    {
                        ShowInputToast("无法识别粘贴的图片，请改用 📎 附件按钮或拖入图片文件");
                    }
                }
                catch (Exception pasteEx)
                {
                    // Any exception is reported without being awaited and is then swallowed, so a
                    // bad clipboard never breaks typing.
                    _ = ErrorReporter.Instance.ReportAsync("clipboard_image_paste_exception",
                        pasteEx.Message, pasteEx.StackTrace);
                }
            }
        }

        private void OnInputBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                if (ClipboardImageHelper.TryGetImage(e.SourceDataObject,
                        out var pngBytes, out var mime, out var thumbB64))
                {
                    // CancelCommand stops the TextBox from also inserting the pasted data as text
                    // once the image has been taken.
                    e.CancelCommand();
                    _pendingImages.Add(new PendingImageVm(pngBytes, mime, thumbB64));
                    RefreshPendingImagesUI();
                }
                else if (ClipboardImageHelper.ContainsLikelyImage(e.SourceDataObject))
                {
                    ShowInputToast("无法识别粘贴的图片，请改用 📎 附件按钮或拖入图片文件");
                    _ = ErrorReporter.Instance.ReportAsync("clipboard_image_paste_failed",
                        "clipboard reported image but extraction failed",
                        context: new Dictionary<string, string>
                        {
                            ["formats"] = SafeFormats(e.SourceDataObject),
                        });
                }
            }
            catch (Exception pasteEx)
            {
                _ = ErrorReporter.Instance.ReportAsync("clipboard_image_paste_exception",
                    pasteEx.Message, pasteEx.StackTrace);
            }
        }

        private static string SafeFormats(System.Windows.IDataObject? data)
        {
            // Returns "" for null data, and also when GetFormats throws, so building the error
            // report cannot throw itself.
            try { return data == null ? "" : string.Join(",", data.GetFormats()); }
            catch { return ""; }
        }
    }
}
