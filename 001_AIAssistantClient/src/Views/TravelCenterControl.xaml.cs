/*
 * Binds a TravelService conversation to a WPF chat panel. Each service message gets a TvMsgVm
 * wrapper in an ObservableCollection. The wrappers relay streaming text changes and expose flags
 * for the typing indicator. Service events arrive through the Dispatcher and trigger a full resync
 * by count, and they also refresh the send button and error banner. Session history lives in the
 * shared TravelSessionStore, and changes there are reported to the host through OnSessionsChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>TravelService 中一条消息的视图包装，订阅其变化实现流式更新。</summary>
public class TvMsgVm : INotifyPropertyChanged
{
    /// <summary>
    /// Underlying service message; every property reads through to it, so wrappers hold no copies.
    /// </summary>
    private readonly TravelMessage _msg;

    public TvMsgVm(TravelMessage msg)
    {
        _msg = msg;
        // Relays every change, and also raises derived flags. A Text change affects HasText and
        // IsStreamingEmpty; an IsStreaming change affects IsStreamingEmpty. Example: streaming
        // starts with empty text, so IsStreamingEmpty is true; the first text chunk makes it
        // false.
        msg.PropertyChanged += (_, e) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
            if (e.PropertyName == nameof(TravelMessage.Text))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStreamingEmpty)));
            }
            if (e.PropertyName == nameof(TravelMessage.IsStreaming))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStreamingEmpty)));
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsUser         => _msg.IsUser;
    public bool IsAssistant    => _msg.IsAssistant;
    public string Text         => _msg.Text;
    public bool IsStreaming    => _msg.IsStreaming;
    public bool HasText        => !string.IsNullOrEmpty(_msg.Text);
    public bool IsStreamingEmpty => _msg.IsStreaming && string.IsNullOrEmpty(_msg.Text); // 流式中且尚无内容 → 三点动画
}

/// <summary>
/// 旅游中心的主面板。
///
/// <para>无消息时显示 4 个快捷卡片（点击即发送示例 prompt），有消息后显示 AI 对话流。</para>
/// </summary>
public partial class TravelCenterControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// 旅游助手：入口方法实现
    /// 已接入 TravelService。
    /// </summary>
    public TravelCenterControl(TravelService travel)
    {
        _travel = travel;
        InitializeComponent();

        // The list binds to the local wrapper collection, not to the service's messages directly.
        TvMsgList.ItemsSource = _msgVms;

        // Collection changes are posted to the UI thread. SyncMessages then reconciles by count,
        // ignoring the event details.
        _travel.Messages.CollectionChanged += (_, _) => Dispatcher.InvokeAsync(SyncMessages);
        _travel.PropertyChanged += OnServiceChanged;

        // 订阅 Store 会话列表变化，实时刷新侧边栏历史
        _store.PropertyChanged += (_, e) =>
        {
            // Only changes to the session list are forwarded to the host's sidebar callback.
            if (e.PropertyName == nameof(TravelSessionStore.Sessions))
                Dispatcher.InvokeAsync(() => OnSessionsChanged?.Invoke());
        };

        // The first sync shows any messages the service already holds and sets the empty-guide
        // visibility.
        SyncMessages();

        // The input border colour is set on Loaded and on every theme change, because
        // InputBorderRest depends on dark mode.
        Loaded += (_, _) => TvInputBorderBrush.Color = InputBorderRest;

        // 主题切换时刷新边框颜色
        ThemeManager.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode))
                Dispatcher.InvokeAsync(() => TvInputBorderBrush.Color = InputBorderRest);
        };
    }

    private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Service notifications may come from other threads, so all UI updates are marshalled to
        // the Dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            if (e.PropertyName == nameof(TravelService.ErrorMessage)) UpdateErrorBanner();
            if (e.PropertyName == nameof(TravelService.IsLoading))    UpdateSendButton();
        });
    }

    private void SyncMessages()
    {
        // Wrappers are matched to messages by index. Missing ones are added at the end and extras
        // removed from the end; existing wrappers are kept. Example: with 3 messages and 1
        // wrapper, wrappers are added for indexes 1 and 2.
        for (int i = _msgVms.Count; i < _travel.Messages.Count; i++)
            _msgVms.Add(new TvMsgVm(_travel.Messages[i]));
        while (_msgVms.Count > _travel.Messages.Count)
            _msgVms.RemoveAt(_msgVms.Count - 1);

        // The empty guide and the chat view are mutually exclusive, depending on whether any
        // message exists.
        TvEmptyGuide.Visibility = _travel.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TvChatScroll.Visibility = _travel.Messages.Count > 0  ? Visibility.Visible : Visibility.Collapsed;

        UpdateSendButton();
        // After each sync, the view jumps to the newest message.
        TvChatScroll.ScrollToEnd();
    }

    private void UpdateErrorBanner()
    {
        if (!string.IsNullOrEmpty(_travel.ErrorMessage))
        {
            TvErrorText.Text             = _travel.ErrorMessage;
            TvErrorBanner.Visibility     = Visibility.Visible;
        }
        else
        {
            TvErrorBanner.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateSendButton()
    {
        bool hasText    = !string.IsNullOrWhiteSpace(TvInputBox.Text);
        bool isLoading  = _travel.IsLoading;
        // During loading the button stays enabled even with empty input, because it then acts as
        // the stop control.
        TvSendBtn.IsEnabled = hasText || isLoading;
        TvSendIcon.Text = isLoading ? "\uE71A" : "\uE768";   // Stop / Send
    }

    // ── 输入卡片悬停效果 ────────────────────────────────────────────────
    private Color InputBorderRest  => ThemeManager.Shared.IsDarkMode
        ? Color.FromRgb(0x3C, 0x3C, 0x3F)
        : Color.FromRgb(0xDE, 0xE2, 0xE6);
    /// <summary>
    /// Hover colour used by the mouse-enter animation; it also depends on the current theme.
    /// </summary>
    private Color InputBorderHover => ThemeManager.Shared.IsDarkMode
        ? Color.FromArgb(0x50, 0x40, 0xA9, 0xFF)
        : Color.FromArgb(0x7F, 0x66, 0x7E, 0xEA);

    private void AnimateInputBorder(SolidColorBrush brush, Color to)
    {
        // A 180 ms ease-out animation; starting a new one on the same property replaces the one
        // already running.
        var anim = new ColorAnimation(to, new Duration(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    private void TvInputCard_MouseEnter(object sender, MouseEventArgs e) =>
        AnimateInputBorder(TvInputBorderBrush, InputBorderHover);
    private void TvInputCard_MouseLeave(object sender, MouseEventArgs e) =>
        AnimateInputBorder(TvInputBorderBrush, InputBorderRest);

    private void TvInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends or stops; with either Shift key down, the key is left unhandled here.
        if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
        {
            // Marking the key as handled stops the TextBox from inserting the Enter.
            e.Handled = true;
            SendOrCancel();
        }
    }

    private void TvInput_TextChanged(object sender, TextChangedEventArgs e) => UpdateSendButton();
    private void TvSend_Click       (object sender, RoutedEventArgs e)      => SendOrCancel();

    private void SendOrCancel()
    {
        // While a reply is loading, the same action cancels it, and nothing is sent.
        if (_travel.IsLoading) { _travel.Cancel(); return; }
        string text = TvInputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // The box is cleared before sending; its TextChanged handler then refreshes the send
        // button.
        TvInputBox.Clear();
        _travel.SendMessage(text);
    }

    private void SugCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Suggestion cards carry their prompt in Tag and send it directly, without touching the
        // input box.
        if ((sender as Border)?.Tag is string text)
            _travel.SendMessage(text);
    }

    // ── 供 MainWindow 调用的公开方法（卡片面板接口）────────────────────

    public void NewChat()
    {
        // The wrappers and panels are reset here directly, rather than waiting for a resync from
        // the service.
        _travel.Reset();
        _msgVms.Clear();
        TvEmptyGuide.Visibility = Visibility.Visible;
        TvChatScroll.Visibility = Visibility.Collapsed;
        TvErrorBanner.Visibility = Visibility.Collapsed;
        OnSessionsChanged?.Invoke();
    }

    public void ClearInput()
    {
        TvInputBox.Text = "";
        UpdateSendButton();
    }

    // ── 供 MainWindow 调用的公开方法（历史记录）────────────────────────

    /// <summary>历史记录发生变化时由控件触发，MainWindow 负责刷新侧边栏。</summary>
    public Action? OnSessionsChanged { get; set; }

    /// <summary>返回全部会话摘要（供侧边栏初始化）。</summary>
    public IReadOnlyList<TravelSessionSummary> GetSessions() => _store.Sessions;

    /// <summary>当前运行中的会话 id。</summary>
    public Guid CurrentSessionId => _travel.CurrentSessionId;

    /// <summary>从本地存储恢复指定会话；重放历史消息到旅游中心。</summary>
    public void RestoreSession(TravelSessionSummary session)
    {
        // Old wrappers are dropped first, because SyncMessages compares only counts. A restored
        // session the same length as the current one would otherwise keep showing the old
        // messages.
        _travel.RestoreSession(session);
        _msgVms.Clear();
        SyncMessages();
        OnSessionsChanged?.Invoke();
    }

    /// <summary>删除本地某条会话记录。</summary>
    public void DeleteSession(TravelSessionSummary session)
    {
        // Deleting the running session resets the service first, so it no longer points at a
        // removed record.
        if (session.Id == _travel.CurrentSessionId)
            _travel.Reset();
        // Any Sessions notification the store raises reaches the sidebar through the handler set
        // up in the constructor.
        _store.Delete(session);
    }

    private void BtnNewChat_Click(object sender, RoutedEventArgs e) => NewChat();

    // ── 成员字段（用于绑定列表）─────────────────────────────────────────
    private readonly TravelService      _travel;
    /// <summary>
    /// All instances share the single store, so history is common to every control.
    /// </summary>
    private readonly TravelSessionStore _store = TravelSessionStore.Instance;
    private readonly ObservableCollection<TvMsgVm> _msgVms = new();
}
