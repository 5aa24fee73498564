/*
 * Shows the chat's pending action card in one of three forms: hidden when there is none, a small
 * collapsed pill, or the full card with a message, a countdown and one button per action.
 * RenderActionCard is the single place that builds this UI. The minimize and pill handlers flip
 * _actionCardCollapsed and call it again. A one-second DispatcherTimer only refreshes the
 * countdown text until the card expires, and then re-renders it into its expired form. The
 * collapsed flag and the set of opened links belong to the card instance last rendered, and both
 * reset when a different instance shows up.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using TextBlock = System.Windows.Controls.TextBlock;

namespace AIAssistantClient.Views;

public partial class ChatPanelView
{
    // 当前这张卡是否处于“最小化成小药丸”状态——只隐藏卡片，不清掉 PendingActionCard。
    // 纯 UI 状态，换新卡时重置。
    private bool _actionCardCollapsed = false;
    /// <summary>
    /// Shared countdown timer, created on first need. It is stopped at the start of every render
    /// and restarted only for a card whose deadline is still ahead. Removing Tick before adding it
    /// keeps exactly one subscription of ActionCardTicker_Tick, however many renders happen.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _actionCardTicker;
    // 用来检测 PendingActionCard 是不是换过一张新卡（用引用比较）
    private Models.ActionCardData? _actionCardLastRendered = null;
    // 被点过一次的 open_url 按钮——换新卡自动清空
    private System.Collections.Generic.HashSet<Models.ActionButton> _actionCardOpenedActions = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Can be called any number of times for the same card: it clears and rebuilds the button row,
    /// restarts the timer only while a deadline is pending, and keeps per-card state unless the
    /// card instance changed.
    /// </summary>
    private void RenderActionCard()
    {
        var card = _chat.PendingActionCard;
        if (card == null)
        {
            // With no card, everything is torn down and the per-card state is reset, so a later
            // card starts expanded with no links marked as opened.
            _actionCardTicker?.Stop();
            ActionCardHost.Visibility = Visibility.Collapsed;
            ActionCardButtons.Children.Clear();
            _actionCardLastRendered = null;
            _actionCardCollapsed = false;   // 关联操作结束 → 下次出新卡仍是完整形态
            _actionCardOpenedActions.Clear();
            return;
        }
        // Re-rendering the same instance keeps the collapsed and opened state. A new instance
        // resets that state even when its contents equal the old card's.
        if (!ReferenceEquals(card, _actionCardLastRendered))
        {
            _actionCardLastRendered = card;
            _actionCardCollapsed = false;   // PendingActionCard 换成新卡 → 新一轮确认从完整形态开始
            _actionCardOpenedActions.Clear(); // open_url 的“已点过”标记只在同一张卡内有效
        }

        // 已最小化：只渲染一个可复查的小药丸，卡片本身先不展开
        if (_actionCardCollapsed)
        {
            _actionCardTicker?.Stop();
            // No timer is started when ExpiresAt is null or already past. A card without a
            // deadline therefore never ticks, and an expired one is drawn once in its final state.
            if (card.ExpiresAt != null && !card.IsExpired(DateTimeOffset.Now))
            {
                _actionCardTicker ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _actionCardTicker.Tick -= ActionCardTicker_Tick;
                _actionCardTicker.Tick += ActionCardTicker_Tick;
                _actionCardTicker.Start();
            }
            var pillExpired = card.IsExpired(DateTimeOffset.Now);
            ActionCardPillIcon.Text = pillExpired ? "\uE7BA" : "\uE930";   // ⏱ 过期 / 📋 重新查看
            ActionCardPillIcon.SetResourceReference(TextBlock.ForegroundProperty, pillExpired ? "WarningTextBrush" : "AccentBrush");
            ActionCardPillTitle.Text = pillExpired ? "确认已过期" : (string.IsNullOrEmpty(card.Title) ? "待处理" : card.Title);
            var pillSeconds = card.RemainingSeconds(DateTimeOffset.Now);
            // A null or non-positive remaining time hides the countdown instead of showing "0s".
            ActionCardPillCountdown.Visibility = pillSeconds is > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (pillSeconds is > 0) ActionCardPillCountdown.Text = $"{pillSeconds}s";
            ActionCardFullContent.Visibility = Visibility.Collapsed;
            ActionCardPillBtn.Visibility = Visibility.Visible;
            ActionCardHost.Visibility = Visibility.Visible;
            return;
        }

        // 完整卡片形态
        ActionCardFullContent.Visibility = Visibility.Visible;
        ActionCardPillBtn.Visibility = Visibility.Collapsed;

        // 倒计时节拍
        _actionCardTicker?.Stop();
        if (card.ExpiresAt != null && !card.IsExpired(DateTimeOffset.Now))
        {
            _actionCardTicker ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _actionCardTicker.Tick -= ActionCardTicker_Tick;
            _actionCardTicker.Tick += ActionCardTicker_Tick;
            _actionCardTicker.Start();
        }

        ActionCardTitle.Text = card.Title;
        ActionCardSource.Text = card.Source;
        ActionCardSource.Visibility = string.IsNullOrEmpty(card.Source) ? Visibility.Collapsed : Visibility.Visible;

        // 消息主体
        ActionCardMessage.Text = card.Message;
        var hasMessage = !string.IsNullOrEmpty(card.Message);
        ActionCardMessageScroll.Visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;
        // >8 行时给消息区高度上限，长预览滚动查看
        var messageLineCount = hasMessage ? card.Message.Split('\n').Length : 0;
        ActionCardMessageScroll.MaxHeight = messageLineCount > 8 ? 240 : double.PositiveInfinity;
        // A Layout of "options" in any letter case stacks the buttons vertically with numbered
        // badges. Any other value, including null, puts them in one horizontal row.
        var stacked = string.Equals(card.Layout, "options", StringComparison.OrdinalIgnoreCase);
        ActionCardButtons.Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal;

        var expired = card.IsExpired(DateTimeOffset.Now);
        ActionCardExpiredNotice.Visibility = expired ? Visibility.Visible : Visibility.Collapsed;
        // 可重提的卡过期：按钮区换成"确认已过期 + 重新发起"，不凭空消失
        ActionCardReproposeButton.Visibility =
            card.Repropose ? Visibility.Visible : Visibility.Collapsed;
        // Puts the repropose button back to idle on every render, undoing the busy label and
        // disabled state set by ActionCardRepropose_Click.
        ActionCardReproposeButton.IsEnabled = true;
        ActionCardReproposeButton.Content = "重新发起";
        ActionCardExpiredText.Text = card.Repropose
            ? "确认已过期"
            : "确认已过期，请重新发起该操作";
        ActionCardButtons.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;

        // Fills the countdown right away so it is correct before the first tick, one second later.
        UpdateActionCardCountdown(card);

        ActionCardButtons.Children.Clear();
        // The old buttons were just cleared, so an expired card shows only the expired notice and
        // the repropose option.
        if (expired)
        {
            ActionCardHost.Visibility = Visibility.Visible;
            return;
        }

        var optionIndex = 0;
        foreach (var action in card.Actions)
        {
            var kind = action.Kind;
            // Only these five kinds get a clickable button. An action of any other kind still
            // appears, but disabled.
            var enabled = kind is "open_url" or "reply" or "confirm" or "dismiss" or "enable_cloud_pc";
            var isPrimary = string.Equals(action.Style, "primary", StringComparison.OrdinalIgnoreCase);
            // Only open_url actions can count as opened. A confirm action in the set would still
            // render normally.
            var isOpened = action.Kind == "open_url" && _actionCardOpenedActions.Contains(action);
            var button = new Button
            {
                Tag = action,
                Style = (Style)TryFindResource(isPrimary ? "PrimaryButtonStyle" : "SecondaryButtonStyle"),
                IsEnabled = enabled && !isOpened,
                MinWidth = 72,
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = stacked ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 8, 0),
                HorizontalAlignment = stacked ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            // Badge numbers are 1-based and count every action, disabled ones included. For
            // example, three actions show 1, 2 and 3.
            if (stacked)
            {
                content.Children.Add(new Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = isPrimary
                        ? (Brush)FindResource("AccentBrush")
                        : (Brush)FindResource("SurfaceDimBrush"),
                    Child = new TextBlock
                    {
                        Text = (optionIndex + 1).ToString(),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = isPrimary
                            ? System.Windows.Media.Brushes.White
                            : (Brush)FindResource("TextSecondaryBrush"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
            // 点过的链接：✓ + “已打开”
            var icon = isOpened ? "\uE73E" : kind switch
            {
                "open_url" => "\uE8A7",    // 外部链接
                "confirm" => "\uE73E",     // 对勾
                "dismiss" => "\uE711",     // 关闭
                _ => ""
            };
            // Kinds with no icon here, such as reply, enable_cloud_pc or unknown kinds, show only
            // their label.
            if (!string.IsNullOrEmpty(icon))
            {
                content.Children.Add(new TextBlock
                {
                    Text = icon,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            content.Children.Add(new TextBlock
            {
                Text = isOpened ? "已打开" : action.Label,
                VerticalAlignment = VerticalAlignment.Center
            });
            button.Content = content;
            // Every render makes new button instances. The previous ones, with their handlers, are
            // dropped by Children.Clear above.
            button.Click += ActionCardButton_Click;
            ActionCardButtons.Children.Add(button);
            optionIndex++;
        }

        ActionCardHost.Visibility = Visibility.Visible;
    }

    // 最小化：只收成小药丸，不清 PendingActionCard
    private void ActionCardMinimize_Click(object sender, RoutedEventArgs e)
    {
        // Only the UI flag changes. The card stays pending, and its timer keeps running in pill
        // form while the deadline is ahead.
        _actionCardCollapsed = true;
        RenderActionCard();
    }

    // 点击小药丸 → 展开回完整卡片
    private void ActionCardPill_Click(object sender, RoutedEventArgs e)
    {
        _actionCardCollapsed = false;
        RenderActionCard();
    }

    // "稍后处理"：关闭操作卡
    private void ActionCardClose_Click(object sender, RoutedEventArgs e)
    {
        // No local state is reset here. RenderActionCard resets it when it next finds no pending
        // card.
        _chat.CancelActionCard();
    }

    // "重新发起"：取过期卡上 confirm 按钮的 handle 重新发起一遍；
    // 返回提示文本时显示出来并恢复按钮。
    private async void ActionCardRepropose_Click(object sender, RoutedEventArgs e)
    {
        var card = _chat.PendingActionCard;
        if (card == null) return;
        // Takes the first confirm action that carries a HandleId. With actions [dismiss,
        // confirm(h1), confirm(h2)], the result is h1.
        var handleId = card.Actions.FirstOrDefault(a => a.Kind == "confirm" && !string.IsNullOrEmpty(a.HandleId))?.HandleId;
        if (string.IsNullOrEmpty(handleId))
        {
            ActionCardExpiredText.Text = "这张卡缺少重新发起所需的信息，请重说一遍该操作";
            ActionCardReproposeButton.Visibility = Visibility.Collapsed;
            return;
        }
        // The button is disabled for the whole await, so a second click cannot start a second
        // request.
        ActionCardReproposeButton.IsEnabled = false;
        ActionCardReproposeButton.Content = "重新发起中…";
        var busy = await _chat.ReproposeActionCardAsync(handleId);
        // An empty result leaves the button disabled with its busy label. The next
        // RenderActionCard call restores it.
        if (string.IsNullOrEmpty(busy)) return;
        ActionCardExpiredText.Text = busy;
        ActionCardReproposeButton.IsEnabled = true;
        ActionCardReproposeButton.Content = "重新发起";
    }

    /// <summary>
    /// Each second the tick does one of three things: stops if the card is gone, re-renders once
    /// the card has expired, or otherwise updates only the countdown for the current form.
    /// </summary>
    private void ActionCardTicker_Tick(object? sender, EventArgs e)
    {
        var card = _chat.PendingActionCard;
        if (card == null)
        {
            _actionCardTicker?.Stop();
            return;
        }
        // Expiry calls for a full render, because the button row must be swapped for the expired
        // notice, or the pill must switch to its expired text.
        if (card.IsExpired(DateTimeOffset.Now))
        {
            _actionCardTicker?.Stop();
            RenderActionCard();
            return;
        }
        if (_actionCardCollapsed)
        {
            // 药丸形态只更新它自己的倒计时，别重渲染整张卡
            var seconds = card.RemainingSeconds(DateTimeOffset.Now);
            ActionCardPillCountdown.Visibility = seconds is > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (seconds is > 0) ActionCardPillCountdown.Text = $"{seconds}s";
        }
        else
        {
            UpdateActionCardCountdown(card);
        }
    }

    /// <summary>
    /// Examples: 45 seconds left shows "45s" in the secondary brush, 30 shows "30s" in the warning
    /// brush, and 0 or null hides the label.
    /// </summary>
    private void UpdateActionCardCountdown(ActionCardData card)
    {
        var seconds = card.RemainingSeconds(DateTimeOffset.Now);
        if (seconds is not > 0)
        {
            ActionCardCountdown.Visibility = Visibility.Collapsed;
            return;
        }
        ActionCardCountdown.Text = $"{seconds}s";
        // SetResourceReference keeps the colour bound to the resource key, so it follows a later
        // change of that resource.
        ActionCardCountdown.SetResourceReference(TextBlock.ForegroundProperty, seconds <= 30 ? "WarningTextBrush" : "TextSecondaryBrush");
        ActionCardCountdown.Visibility = Visibility.Visible;
    }
}
