/*
 * Draws a navigation rail beside the message list, with one thin tick per user message in the
 * current chat: ticks near the pointer grow and darken, and a preview card floats beside the
 * hovered one. RebuildRail gathers user messages from _chat.Messages into _railItems and calls
 * DrawRail, which recreates every tick and its transparent hit area on the MsgRail canvas. Pointer
 * moves only resize and recolour the existing ticks through RefreshRailTicks, which depends on
 * _railTicks staying index-aligned with _railItems. Clicking a tick scrolls the matching message
 * to the middle of the viewport, highlights it briefly, and suspends rail following until the
 * user-message count changes. The class also holds state for many other panel features, plus a
 * helper that collapses the third-column views.
 */
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using AIAssistantClient.Views.SidePanel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AIAssistantClient.Views;

public partial class ChatPanelView : UserControl
{
    private readonly WebSocketChatService _chat;
    private readonly ConversationService _conv;
    private readonly AppState _appState;
    private readonly ServerlessAPIClient _api;
    private readonly MenuService _menuService;
    private readonly DesignService _designService;
    private readonly ConfigManager _config;
    private readonly ContainerService _container;
    private readonly VoiceModeController _voice;
    private readonly ExpertService _experts;
    private bool _pendingMessagesUpdate;
    private System.Collections.Generic.IList<ThinkingStep> _lastThinkingStepsRef;
    private bool _lastThinkingStreaming;
    private bool _convListRebuildPending;
    private bool _convListRebuilding;
    private bool _initialized;
    private bool _loadInProgress;
    private string _forcedSkillSessionId;
    private SceneHallItem _forcedSkillItem;
    private DispatcherTimer _browserBridgeTicker;
    private DynamicOptionsState _dynamicOptionsState;
    private System.Threading.CancellationTokenSource _mentionCts;
    private DispatcherTimer _loadingStatusTimer;
    private readonly ArtifactService _artifacts;
    private ScrollViewer _messageScroll;
    private MessageVirtualizingPanel _messagePanel;
    private bool _contextBackButtonsHidden;
    private bool _internalSidebarHidden;
    private bool _inputExpanded;
    private int _prevTextLength;
    private const double InputMaxHeightNormal = 180;
    private const double InputMaxHeightExpanded = 480;
    private string _pendingModelSelection;
    private bool? _pendingThinkingSelection;
    private string _hoveredVendorCode;
    private bool _inputAssistLoading;
    private bool _inputAssistSuppressTextChangedHide;
    private DispatcherTimer _inputAssistUndoTimer;
    private const int ArtifactVisibleRowCap = 5;
    private const double ArtifactPeekHeight = 14;
    private const double ArtifactFadeHeight = 22;
    private ProjectFilesPopupHost _chatFilesPopup;
    private bool _wasStreamingForFiles;
    public Action _previewControlRefreshHook;
    private bool _slashLoading;
    private const int SlashLimit = 8;
    private const string PanelDateFormat = "yyyy-MM-dd HH:mm:ss";
    private const string PanelDateRelativePrefix = "@today";
    private const int InlineEnumMaxOptions = 5;
    private const int InlineEnumMaxLabelChars = 10;
    private const int InlineEnumMaxTotalChars = 24;
    private const int DigestMax = 48;
    private const int DigestSingleFieldMax = 16;
    private double? _h5UserPanelWidth;
    private H5PanelWebView _mainWeb;
    private ExcelPanelWebView _excelWeb;
    private string _webOriginUrl;
    private bool _automationExpanded;
    /// <summary>
    /// 33554432 bytes is 32 × 1024 × 1024, i.e. 32 MiB.
    /// </summary>
    private const int RemoteImageMaxBytes = 33554432;

    // ===== 消息导航轨道：每条用户消息一枚刻线，指针靠近时刻线变长、变深，旁边浮出预览卡 =====

    /// <summary>轨道上的一枚锚点（只活在轨道里，不存进消息）。</summary>
    private sealed record RailItem(string Id, int Index, string Preview);

    /// <summary>光标在轨道 Canvas 里的 Y（null 时没有光标）。</summary>
    private double? _railPointerY;
    /// <summary>
    /// Id whose preview card is showing; null while no card is shown. MouseMove returns early while
    /// the pointer stays on this item, so the card is not re-measured on every move.
    /// </summary>
    private string _railLastHoveredId;
    /// <summary>
    /// Id of the last jump target, whose tick is painted with the primary text brush. Cleared by
    /// the jump timer only if no later jump replaced it.
    /// </summary>
    private string _railHighlightId;
    /// <summary>跳转后暂停轨道跟随。</summary>
    private bool _railFollowSuspended;

    private const double RailBaseW = 7;
    private const double RailMaxW = 18;

    /// <summary>按当前会话里的用户消息重建轨道。</summary>
    private void RebuildRail()
    {
        // Index counts user messages only and starts at 1, e.g. user, assistant, user gives Index
        // 1 and 2.
        _railItems.Clear();
        int idx = 0;
        foreach (var m in _chat.Messages)
        {
            if (m.Role != MessageRole.User) continue;
            idx++;
            _railItems.Add(new RailItem(m.Id, idx, RailPreview(m)));
        }

        // 用户消息数变了 = 切了会话 / 重载了历史，上一轮的跟随暂停作废
        if (_railLastUserCount >= 0 && _railItems.Count != _railLastUserCount) _railFollowSuspended = false;
        // The comparison above is skipped while the stored count is still negative, so the first
        // rebuild never resets following.
        _railLastUserCount = _railItems.Count;
        DrawRail();
    }

    /// <summary>一条消息在轨道预览卡里的内容。</summary>
    private static string RailPreview(ChatMessage m) =>
        ChatRailGeometry.Preview(m.Text, m.Images.Count > 0);

    /// <summary>是否还有更早的消息没加载。</summary>
    private bool RailHasEarlier => _chat.HasMoreMessages;

    /// <summary>每枚锚点占的带高。</summary>
    private double RailBand(double height) => ChatRailGeometry.Band(_railItems.Count, height);

    /// <summary>一枚锚点的中心 Y。</summary>
    private double RailCenter(int idx, double height) =>
        ChatRailGeometry.Center(idx, _railItems.Count, height, RailHasEarlier);

    /// <summary>一枚锚点的刻线宽度：按指针位置算。</summary>
    private double RailWidthAt(double center) => ChatRailGeometry.WidthAt(_railPointerY, center);

    private void DrawRail()
    {
        // Every child and every tick reference is discarded each draw, which keeps _railTicks
        // aligned with _railItems index for index.
        MsgRail.Children.Clear();
        _railTicks.Clear();

        double height = MsgRail.ActualHeight;
        // A rail not yet laid out, or one with fewer than two user messages, stays empty;
        // _railTicks is then empty too, so RefreshRailTicks bails on its count check.
        if (height <= 0 || _railItems.Count < 2) return;

        double band = RailBand(height);

        // 还有更早的消息没加载：顶部放一枚省略锚点
        if (RailHasEarlier)
        {
            var stub = new TextBlock
            {
                Text = "···",
                FontSize = 9,
                Foreground = RailLineBrush,
                TextAlignment = TextAlignment.Center,
                Width = 16,
                ToolTip = "更早的消息还没加载——把列表滚到顶部会自动加载，之后才会出现在这条轨道上"
            };
            Canvas.SetLeft(stub, 0);
            // The stub sits 12px above the top edge of the first anchor's band, clamped so it
            // never goes above the canvas.
            Canvas.SetTop(stub, Math.Max(0, RailCenter(0, height) - band / 2 - 12));
            MsgRail.Children.Add(stub);
        }

        for (int i = 0; i < _railItems.Count; i++)
        {
            var it = _railItems[i];
            double center = RailCenter(i, height);
            // Width depends on the pointer position; while no pointer is over the rail,
            // _railPointerY is null and WidthAt receives null.
            double w = RailWidthAt(center);

            var tick = new Border
            {
                Height = 2,                  // 视觉上一枚极细的时间线刻度
                Width = w,
                CornerRadius = new CornerRadius(1),
                Background = RailTickBrush(it, center),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // 命中区：整块透明背景，光靠刻线那 2px 高根本点不中
            var hit = new Border
            {
                Width = 16,
                Height = band,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = it.Id,
                Child = tick,
            };
            // The handler reads the message id back from hit.Tag.
            hit.MouseLeftButtonUp += RailTick_Click;
            Canvas.SetLeft(hit, 0);
            // Centres the band-tall hit area on the tick, e.g. center 100 with band 20 gives top
            // 90.
            Canvas.SetTop(hit, center - band / 2);
            MsgRail.Children.Add(hit);

            _railTicks.Add(tick);
        }
    }

    /// <summary>
    /// Falls back to gray when the theme resource is missing, like the other brush lookups here.
    /// </summary>
    private Brush RailLineBrush => (TryFindResource("TimelineLineColor") as Brush) ?? Brushes.Gray;

    /// <summary>刻线颜色：高亮的最深；被指针聚焦的加深；其余用基线色。</summary>
    private Brush RailTickBrush(RailItem item, double center)
    {
        if (item.Id == _railHighlightId) return (TryFindResource("TextPrimaryBrush") as Brush) ?? Brushes.Black;
        return ChatRailGeometry.IsFocused(RailWidthAt(center))
            ? ((TryFindResource("TextSecondaryBrush") as Brush) ?? Brushes.DimGray)
            : RailLineBrush;
    }

    /// <summary>只刷新刻线（宽度、颜色），不动卡片/命中层；hover 时用。</summary>
    private void RefreshRailTicks()
    {
        double height = MsgRail.ActualHeight;
        // A count mismatch means DrawRail has not produced ticks for the current items, so
        // indexing both lists together would go out of step; nothing is refreshed then.
        if (height <= 0 || _railTicks.Count != _railItems.Count) return;
        for (int i = 0; i < _railTicks.Count; i++)
        {
            double center = RailCenter(i, height);
            _railTicks[i].Width = RailWidthAt(center);
            _railTicks[i].Background = RailTickBrush(_railItems[i], center);
        }
    }

    private void MsgRail_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Tick positions and band heights depend only on height, so width-only changes do not
        // redraw.
        if (e.HeightChanged) DrawRail();
    }

    private void MsgRail_MouseMove(object sender, MouseEventArgs e)
    {
        double height = MsgRail.ActualHeight;
        if (height <= 0 || _railItems.Count < 2) return;

        double py = e.GetPosition(MsgRail).Y;
        // Stored before refreshing so every tick width reflects the new pointer position.
        _railPointerY = py;
        RefreshRailTicks();

        // A negative result means the pointer is over no anchor, which hides any visible card.
        int hit = ChatRailGeometry.HitIndex(py, _railItems.Count, height, RailHasEarlier);
        RailItem item = hit >= 0 ? _railItems[hit] : null;
        double anchor = hit >= 0 ? RailCenter(hit, height) : 0;

        if (item == null)
        {
            if (_railLastHoveredId != null) HideRailCard();
            return;
        }
        // Same anchor as last time: the card is already correct, so it is not re-measured.
        if (item.Id == _railLastHoveredId) return;

        _railLastHoveredId = item.Id;
        ShowRailCard(item.Preview, anchor, height);
    }

    private void MsgRail_MouseLeave(object sender, MouseEventArgs e)
    {
        _railPointerY = null;
        RefreshRailTicks();
        HideRailCard();
    }

    private void ShowRailCard(string text, double anchorY, double railHeight)
    {
        RailCardText.Text = text;
        RailCard.Visibility = Visibility.Visible;

        // 先按卡片自然高度量出位置，再放
        RailCard.Margin = new Thickness(8, 0, 0, 0);
        // Fixed width and unbounded height give the card's natural height for its wrapped text,
        // which CardTop uses with the anchor and rail height to place it.
        RailCard.Measure(new Size(RailCard.Width, double.PositiveInfinity));
        double h = RailCard.DesiredSize.Height;
        double top = ChatRailGeometry.CardTop(anchorY, h, railHeight);
        RailCard.Margin = new Thickness(8, top, 0, 0);
    }

    private void HideRailCard()
    {
        // Clearing the id lets the next hover over the same anchor show the card again.
        _railLastHoveredId = null;
        RailCard.Visibility = Visibility.Collapsed;
    }

    private void RailTick_Click(object sender, MouseButtonEventArgs e)
    {
        // Only the hit Borders built in DrawRail carry a string Tag with the message id.
        if ((sender as Border)?.Tag is string id) JumpToUserMessage(id);
    }

    /// <summary>
    /// 跳到指定的用户消息，使其落在视口垂直中央，并短暂高亮。
    /// </summary>
    private void JumpToUserMessage(string id)
    {
        int itemIndex = -1;
        // A linear search by id; if ItemsSource is not a MessageVmCollection or the id is absent,
        // the index stays -1 and the jump is only logged.
        if (MessageList.ItemsSource is MessageVmCollection coll)
        {
            for (int i = 0; i < coll.Count; i++)
            {
                if (coll[i].Id == id)
                {
                    itemIndex = i;
                    break;
                }
            }
        }
        if (itemIndex < 0)
        {
            Logger.Info($"[Rail] 跳转失败：消息 {id} 不在当前列表里");
            return;
        }

        SetRailHighlight(id);
        // Suspends rail following so the jump position is kept; RebuildRail lifts this once the
        // user-message count changes.
        _railFollowSuspended = true;

        // The item may not be realized by the virtualizing panel, so its container is requested by
        // index; null ends the jump.
        var element = EnsureMessageContainer(itemIndex);
        if (element == null)
        {
            Logger.Info($"[Rail] 跳转失败：第 {itemIndex} 条实体化不出来");
            return;
        }

        // 跳到它正好落在视口垂直中央
        var now = element.TransformToAncestor(MessageScroll).Transform(new Point(0, 0)).Y;
        // Gap that centres the element, e.g. viewport 600 and element 100 give 250; an element
        // taller than the viewport gets 0 and is top-aligned.
        var mid = Math.Max(0, (MessageScroll.ViewportHeight - element.ActualHeight) / 2);
        // With those numbers the target is 1000 + 900 − 250 = 1650, leaving the element's top
        // 250px below the viewport top.
        var target = Math.Max(0, MessageScroll.VerticalOffset + now - mid);

        Logger.Info($"[Rail] 跳第 {itemIndex + 1} 条 共{_railItems.Count}枚 更早未加载={RailHasEarlier} "
            + $"偏移 {MessageScroll.VerticalOffset:F0}→{target:F0} 视口={MessageScroll.ViewportHeight:F0}");

        MessageScroll.ScrollToVerticalOffset(target);

        // 短暂闪一下目标行
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.8) };
        // One-shot timer: it stops itself on its first tick.
        t.Tick += (_, __) =>
        {
            t.Stop();
            // Clears only if this jump's id is still highlighted, so an earlier timer cannot
            // remove a newer jump's highlight.
            if (_railHighlightId == id) SetRailHighlight(null);
        };
        t.Start();
    }

    /// <summary>设置/清除跳转高亮。</summary>
    private void SetRailHighlight(string id)
    {
        _railHighlightId = id;
        if (MessageList.ItemsSource is MessageVmCollection coll)
        {
            // Every item's flag is recomputed, so the previous target loses its highlight; a null
            // id clears all of them.
            foreach (var m in coll) m.IsJumpHighlighted = id != null && m.Id == id;
        }
        // Repaints the ticks so the highlighted one uses the primary brush.
        RefreshRailTicks();
    }

    private void ApplyThirdPanelModeWithSidePanel()
    {
        // Collapses the web, Excel and thinking views and their splitter, returns to a single chat
        // column and hides the H5 panel and folder chip; the no-session overlay is updated last,
        // after these visibility changes.
        WebPanelBorder.Visibility = Visibility.Collapsed;
        ExcelPanelBorder.Visibility = Visibility.Collapsed;
        ThinkingPanel.Visibility = Visibility.Collapsed;
        ThirdPanelSplitter.Visibility = Visibility.Collapsed;
        SetSingleChatColumn();
        SetH5PanelShown(false);
        FolderChip.Visibility = Visibility.Collapsed;
        UpdateNoSessionOverlay();
    }
}
