/*
 * Shows a knowledge-base chat: a scrolling message list, a panel of source cards for the latest
 * answer, and an input box whose one button either sends or stops a stream. The control subscribes
 * to the service's events on Loaded and unsubscribes on Unloaded, and each event is queued onto
 * the UI dispatcher. SyncMessages then brings the bound VM collection, the empty-state views, the
 * send button and the source panel up to date. When scrolling near the top loads older history,
 * the list height from before the load is recorded so the next sync can hold the reader's view in
 * place.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIAssistantClient.Views;

public partial class KnowledgeCenterControl : UserControl
{
    private readonly KnowledgeService _kn;
    /// <summary>
    /// Set on the first Loaded, so that EnsureSessionAsync runs once even if Loaded fires again
    /// after the control is re-attached to the tree.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Being non-null also tells the scroll handler that a history load is still pending, which
    /// blocks a second load.
    /// </summary>
    private double? _restoreFromExtent;   // 历史分页前高度，恢复用
    private string? _lastTailId;          // 最新消息 Id，用于决定是否滚到底部

    public KnowledgeCenterControl(KnowledgeService kn)
    {
        _kn = kn;
        InitializeComponent();
        KnMsgList.ItemsSource = _msgVms;

        // Subscriptions live between Loaded and Unloaded so a detached control stops receiving
        // service events. SyncMessages runs at once to pick up anything the service gained while
        // the control was not loaded.
        Loaded += async (_, _) =>
        {
            _kn.MessagesReplaced  += OnMessagesReplaced;
            _kn.MessageAppended   += OnMessageAppended;
            _kn.PropertyChanged   += OnServiceChanged;
            SyncMessages();
            if (!_initialized) { _initialized = true; await _kn.EnsureSessionAsync(); }
        };

        Unloaded += (_, _) =>
        {
            _kn.MessagesReplaced  -= OnMessagesReplaced;
            _kn.MessageAppended   -= OnMessageAppended;
            _kn.PropertyChanged   -= OnServiceChanged;
        };
    }

    // ═══════════════════════════════════════════════════════════════
    // Service 事件 → 同步 VM 列表
    // ═══════════════════════════════════════════════════════════════

    /// <summary>新 Session 替换了消息列表（重置时）</summary>
    private void OnMessagesReplaced()
    {
        // Handlers touch controls, so the work is queued onto this control's dispatcher rather
        // than run where the event was raised.
        Dispatcher.InvokeAsync(() => SyncMessages());
    }

    /// <summary>有新消息追加</summary>
    private void OnMessageAppended()
    {
        Dispatcher.InvokeAsync(() => SyncMessages());
    }

    /// <summary>Service 属性变更（ErrorMessage / IsStreaming / HasMoreOlder）</summary>
    private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The args object is captured, and each property name is checked against the one UI piece
        // it affects.
        Dispatcher.InvokeAsync(() =>
        {
            if (e.PropertyName == nameof(KnowledgeService.ErrorMessage))
                UpdateErrorBanner();
            if (e.PropertyName == nameof(KnowledgeService.IsStreaming))
                UpdateSendButton();
            if (e.PropertyName == nameof(KnowledgeService.HasMoreOlder))
                KnLoadOlderRow.Visibility = _kn.HasMoreOlder ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    // ═══════════════════════════════════════════════════════════════
    // 消息列表同步
    //
    // 核心原则：每条消息有独立 VM（KnMsgVm），属性变化用 INotifyPropertyChanged 驱动
    // Control 层只负责 Add/Remove VM，不碰 UI 元素
    // ═══════════════════════════════════════════════════════════════
    private readonly ObservableCollection<KnMsgVm> _msgVms = new();

    /// <summary>
    /// Reconciles the VM list by position, not by identity. Example: VMs [A,B] and service
    /// [X,Y,A,B] after a history load: the first loop appends VMs for A and B at indexes 2 and 3.
    /// The reference check then replaces indexes 0 and 1 with X and Y, giving [X,Y,A,B]. A shrunken
    /// list is trimmed from the end. Views that depend on the list are updated next, and then the
    /// scroll position is handled.
    /// </summary>
    private void SyncMessages()
    {
        // ① 同步 VM 列表（增/减）
        for (int i = _msgVms.Count; i < _kn.Messages.Count; i++)
            _msgVms.Add(new KnMsgVm(_kn.Messages[i]));
        while (_msgVms.Count > _kn.Messages.Count)
            _msgVms.RemoveAt(_msgVms.Count - 1);

        // ② 同位置的消息对象已变化时替换对应 VM
        for (int i = 0; i < _kn.Messages.Count; i++)
            if (_msgVms[i].Model != _kn.Messages[i])
                _msgVms[i] = new KnMsgVm(_kn.Messages[i]);

        // ③ 空态
        bool hasMessages = _kn.Messages.Count > 0;
        KnEmptyGuide.Visibility  = hasMessages ? Visibility.Collapsed : Visibility.Visible;
        KnChatScroll.Visibility  = hasMessages ? Visibility.Visible : Visibility.Collapsed;
        KnLoadOlderRow.Visibility = _kn.HasMoreOlder ? Visibility.Visible : Visibility.Collapsed;

        UpdateSendButton();
        UpdateSourcePanel();

        // A pending history load takes precedence over scroll-to-end, so adding older messages
        // never jumps the view to the bottom.
        if (_restoreFromExtent is { } before)
        {
            _restoreFromExtent = null;
            // Background priority lets layout finish first, so ExtentHeight includes the newly
            // added items. Example: height 1000 before and 1600 after gives a delta of 600. The
            // offset moves down by 600 and the same content stays in view.
            Dispatcher.InvokeAsync(() =>
            {
                double delta = KnChatScroll.ExtentHeight - before;
                if (delta > 0) KnChatScroll.ScrollToVerticalOffset(KnChatScroll.VerticalOffset + delta);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        else
        {
            // 只在尾部消息 Id 变化时滚动（表示有新消息/新的一轮对话）
            string? tailId = _kn.Messages.LastOrDefault()?.Id;
            // The tail Id changes only when a message is appended or the list is replaced. A
            // repeat sync with the same tail, for example after a history load, leaves the scroll
            // position alone.
            if (tailId != null && tailId != _lastTailId)
            {
                _lastTailId = tailId;
                Dispatcher.InvokeAsync(() => KnChatScroll.ScrollToEnd(),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // 顶栏状态
    // ═══════════════════════════════════════════════════════════════
    private void UpdateErrorBanner()
    {
        // An empty or null message hides the banner but keeps the old text, which is overwritten
        // the next time an error is shown.
        if (!string.IsNullOrEmpty(_kn.ErrorMessage))
        {
            KnErrorText.Text = _kn.ErrorMessage;
            KnErrorBanner.Visibility = Visibility.Visible;
        }
        else
        {
            KnErrorBanner.Visibility = Visibility.Collapsed;
        }
    }



    // ═══════════════════════════════════════════════════════════════
    // 输入区
    // ═══════════════════════════════════════════════════════════════
    private void UpdateSendButton()
    {
        bool hasText = !string.IsNullOrWhiteSpace(KnInputBox.Text);
        bool isStreaming = _kn.IsStreaming;
        // While streaming the button stays enabled even with an empty box, because it then acts as
        // the stop button.
        KnSendBtn.IsEnabled = hasText || isStreaming;
        KnSendIcon.Text = isStreaming ? "\uE71A" : "\uE768";  // Stop : Send
    }

    // ═══════════════════════════════════════════════════════════════
    // Source panel
    // ═══════════════════════════════════════════════════════════════
    private void UpdateSourcePanel()
    {
        // Sources come from the most recent assistant message that has any chunks. An older
        // answer's sources stay visible if the latest answer has none.
        var chunks = _kn.Messages.LastOrDefault(m => m.IsAssistant && m.SourceChunks.Count > 0)?.SourceChunks
                     ?? new();

        // The panel is rebuilt from scratch on every sync, so the cards always match the current
        // chunk list.
        KnSourceList.Children.Clear();

        if (chunks.Count == 0)
        {
            KnSourceEmpty.Visibility = Visibility.Visible;
            KnSourceScroll.Visibility = Visibility.Collapsed;
            KnSourceCountBadge.Visibility = Visibility.Collapsed;
            return;
        }

        KnSourceEmpty.Visibility = Visibility.Collapsed;
        KnSourceScroll.Visibility = Visibility.Visible;
        KnSourceCountBadge.Visibility = Visibility.Visible;
        KnSourceCount.Text = chunks.Count.ToString();

        foreach (var chunk in chunks)
            KnSourceList.Children.Add(BuildSourceCard(chunk));
    }

    /// <summary>
    /// Builds a bordered card: a header row with the title and an optional link button, then
    /// optional category and preview lines. Colours use resource references so they follow theme
    /// changes.
    /// </summary>
    private UIElement BuildSourceCard(KnowledgeSourceChunk chunk)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            Text = string.IsNullOrEmpty(chunk.DocTitle) ? "未命名文档" : chunk.DocTitle,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontFamily = App.UiFontFamily,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        titleText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(titleText, 0);
        headerGrid.Children.Add(titleText);

        // The link button is only created when the chunk has a URL.
        if (!string.IsNullOrEmpty(chunk.FeishuUrl))
        {
            var linkBtn = new Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2),
                ToolTip = "在飞书中打开",
                Content = new TextBlock { Text = "\uE71B", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 11 }
            };
            ((System.Windows.Controls.TextBlock)linkBtn.Content).SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentBrush");
            // The URL is copied into a local so the click handler does not read the chunk later.
            var url = chunk.FeishuUrl;
            linkBtn.Click += (_, _) =>
            {
                // Only absolute http or https URIs are opened; any other scheme or malformed
                // string makes the click do nothing.
                if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
                    || (uri.Scheme != System.Uri.UriSchemeHttps && uri.Scheme != System.Uri.UriSchemeHttp))
                    return;
                // The shell opens the URI with the default handler, and any launch exception is
                // swallowed so a failed open does not crash the UI.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            };
            Grid.SetColumn(linkBtn, 1);
            headerGrid.Children.Add(linkBtn);
        }
        panel.Children.Add(headerGrid);

        if (!string.IsNullOrEmpty(chunk.Category))
        {
            var catText = new TextBlock
            {
                Text = chunk.Category,
                FontSize = 10,
                FontFamily = App.UiFontFamily,
                Margin = new Thickness(0, 2, 0, 0)
            };
            catText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextTertiaryBrush");
            panel.Children.Add(catText);
        }

        if (!string.IsNullOrEmpty(chunk.ContentPreview))
        {
            var preview = new TextBlock
            {
                Text = chunk.ContentPreview,
                FontSize = 11,
                FontFamily = App.UiFontFamily,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 54,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 0)
            };
            preview.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
            panel.Children.Add(preview);

            // The expand toggle is only added for previews longer than 80 characters. Shorter ones
            // are assumed to fit within the 54-pixel cap.
            if (chunk.ContentPreview.Length > 80)
            {
                var toggleBtn = new Button
                {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FocusVisualStyle = null
                };
                var toggleText = new TextBlock
                {
                    Text = "展开",
                    FontSize = 10,
                    FontFamily = App.UiFontFamily
                };
                toggleText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentBrush");
                toggleBtn.Content = toggleText;
                toggleBtn.Click += (_, _) =>
                {
                    // The expanded state is read back from MaxHeight itself (infinite means
                    // expanded), so the card keeps no separate flag.
                    bool expanded = double.IsPositiveInfinity(preview.MaxHeight);
                    preview.MaxHeight = expanded ? 54 : double.PositiveInfinity;
                    preview.TextTrimming = expanded
                        ? System.Windows.TextTrimming.CharacterEllipsis
                        : System.Windows.TextTrimming.None;
                    toggleText.Text = expanded ? "展开" : "收起";
                };
                panel.Children.Add(toggleBtn);
            }
        }

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1),
            Child = panel
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "BackgroundBrush");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");
        return card;
    }

    // ═══════════════════════════════════════════════════════════════
    // UI 事件
    // ═══════════════════════════════════════════════════════════════

    private void KnChatScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only upward scrolls that end within 8 pixels of the top can trigger a load. Downward
        // moves and extent-only changes return here.
        if (e.VerticalChange >= 0) return;
        if (KnChatScroll.VerticalOffset > 8) return;
        // Loads are skipped when there is no older history, one is already running, or an earlier
        // load has not yet been restored.
        if (!_kn.HasMoreOlder || _kn.IsLoadingOlder || _restoreFromExtent != null) return;

        // The extent before the load is stored for SyncMessages to compute how much content was
        // added above.
        _restoreFromExtent = e.ExtentHeight;

        // Fire-and-forget: the result comes back through the service's events, not through this
        // task.
        _ = _kn.LoadOlderMessagesAsync();
    }

    private void KnInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends; with either Shift key held the key is not handled here and goes on to
        // the text box.
        if (e.Key == Key.Return && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
        {
            e.Handled = true;
            SendOrCancel();
        }
    }

    private void KnInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSendButton();
    }

    private void KnSend_Click(object sender, RoutedEventArgs e) => SendOrCancel();

    private void SendOrCancel()
    {
        // During a stream the action only cancels it, and any typed text stays in the box.
        if (_kn.IsStreaming) { _kn.CancelStream(); return; }
        var text = KnInputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // The box is cleared before Ask so the send button goes back to disabled through
        // TextChanged.
        KnInputBox.Clear();
        _kn.Ask(text);
    }

    private void BtnNewChat_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the VMs and the tail Id first means the next sync rebuilds every VM and scrolls
        // to the end for the new session's first message.
        _msgVms.Clear();
        _lastTailId = null;
        _ = _kn.NewSessionAsync();
    }
}

/// <summary>
/// 每条消息的 ViewModel，订阅 KnowledgeMessage.PropertyChanged 驱动 UI
/// </summary>
public class KnMsgVm : INotifyPropertyChanged
{
    public KnowledgeMessage Model { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsUser => Model.IsUser;
    public bool IsAssistant => Model.IsAssistant;
    public string Text => Model.Text;
    public bool IsStreaming => Model.IsStreaming;

    /// <summary>
    /// HasText and IsStreamingEmpty are derived from the model, so the constructor raises change
    /// events for them when their source properties change.
    /// </summary>
    public bool HasText => !string.IsNullOrEmpty(Model.Text);
    public bool IsStreamingEmpty => Model.IsStreaming && string.IsNullOrEmpty(Model.Text);

    public KnMsgVm(KnowledgeMessage msg)
    {
        Model = msg;
        // Each model change is forwarded under the same property name, and the derived properties
        // are raised as well. Example: a Text change raises Text, HasText and IsStreamingEmpty; an
        // IsStreaming change raises IsStreaming and IsStreamingEmpty.
        msg.PropertyChanged += (_, e) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
            if (e.PropertyName == nameof(KnowledgeMessage.Text))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStreamingEmpty)));
            }
            if (e.PropertyName == nameof(KnowledgeMessage.IsStreaming))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStreamingEmpty)));
        };
    }
}
