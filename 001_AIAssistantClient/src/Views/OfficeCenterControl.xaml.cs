/*
 * Shows four capability panels (PPT, blueprint, travel planning and expense) one at a time behind
 * a column of selectable cards, and shares a single history sidebar among them. The constructor
 * places the injected child controls into their panels and hooks the travel and PPT session-change
 * callbacks so their history lists re-render on the UI dispatcher. Card clicks and NavigateTo both
 * go through SelectCapCard, which sets _currentTag. The sidebar toggle, width and refresh logic
 * read _currentTag and _historyVisible, so the tag must be set before the sidebar is touched.
 * History rows are built in code, and clicking or deleting a row calls back into the owning child
 * control.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class OfficeCenterControl : UserControl
{
    /// <summary>
    /// Assigned once in the constructor. The later null-conditional calls on these fields never
    /// find them null after construction.
    /// </summary>
    private TravelCenterControl _travelControl = null!;
    private BlueprintCenterControl _blueprintControl = null!;
    private ExpenseCenterControl _expenseControl = null!;
    private SwissPptControl _swissControl = null!;
    /// <summary>
    /// Drives the title, the visible panel, the button set and which history content shows. Values
    /// compared against are "swiss_ppt", "blueprint_generate", "travel_plan" and "auto_expense".
    /// </summary>
    private string _currentTag = "swiss_ppt";
    /// <summary>
    /// The hover handlers skip this card. A local Background set by hover would otherwise override
    /// the selected Style's background.
    /// </summary>
    private Border? _selectedCard = null;
    /// <summary>
    /// One flag for the shared sidebar across all cards. It survives card switches unless
    /// SelectCapCard forces it closed (expense, travel) or forces it open (travel).
    /// </summary>
    private bool _historyVisible = false;

    public event EventHandler? NavigateToChatRequested;

    public OfficeCenterControl(
        BlueprintCenterControl blueprintControl,
        TravelCenterControl travelControl,
        ExpenseCenterControl expenseControl,
        SwissPptControl swissControl)
    {
        InitializeComponent();

        // 卡片 hover 高亮
        foreach (var c in new[] { CapAutoExpense, CapSwiss, CapBlueprint, CapTravel })
        {
            // Each card gets the same pair of handlers, which compare the sender against
            // _selectedCard.
            c.MouseEnter += CapabilityCard_MouseEnter;
            c.MouseLeave += CapabilityCard_MouseLeave;
        }

        // The child controls become panel content here. Showing or hiding them later is done only
        // through each panel's Visibility.
        BlueprintPanel.Content = blueprintControl;
        TravelPanel.Content = travelControl;
        ExpensePanel.Content = expenseControl;
        SwissPanel.Content = swissControl;

        _travelControl = travelControl;
        _blueprintControl = blueprintControl;
        _expenseControl = expenseControl;
        _swissControl = swissControl;

        // 旅行会话列表变化 → 刷新旅行历史列表
        _travelControl.OnSessionsChanged = () => Dispatcher.InvokeAsync(RenderTvSessions);

        // Same wiring as travel, but it feeds the merged PPT list.
        _swissControl.OnSessionsChanged = () => Dispatcher.InvokeAsync(RenderPptSessions);

        // 初始状态
        _currentTag = "swiss_ppt";
        // These three button states match what SelectCapCard sets for the "swiss_ppt" tag, which
        // is the initial _currentTag.
        BtnReset.Visibility = Visibility.Collapsed;
        BtnTogglePptHistory.Visibility = Visibility.Visible;
        BtnPptNew.Visibility = Visibility.Visible;
    }

    // ── 公共方法 ────────────────────────────────────────

    public void ApplyFeatureConfig(AIAssistantClient.Models.FeatureConfig cfg)
    {
        // Only card visibility changes here. _currentTag and the visible panel are left as they
        // are.
        CapBlueprint.Visibility  = cfg.IsEnabled("office_blueprint")   ? Visibility.Visible : Visibility.Collapsed;
        CapTravel.Visibility     = cfg.IsEnabled("office_travel")       ? Visibility.Visible : Visibility.Collapsed;
        CapAutoExpense.Visibility = cfg.IsEnabled("office_auto_expense") ? Visibility.Visible : Visibility.Collapsed;
        CapSwiss.Visibility      = cfg.IsEnabled("office_ppt")          ? Visibility.Visible : Visibility.Collapsed;
        // Lets the PPT control react to the same configuration after the cards are updated.
        _swissControl?.OnFeatureConfigApplied();
    }

    /// <summary>直接切换到指定能力卡</summary>
    public void NavigateTo(string capabilityId)
    {
        // "ppt_generate" silently normalizes to "swiss_ppt"
        if (capabilityId == "ppt_generate")
        {
            // After this, "ppt_generate" and "swiss_ppt" reach the same card, title and panel.
            capabilityId = "swiss_ppt";
        }
        // Any id not listed highlights the PPT card. The id string itself is still passed on as
        // the tag.
        var card = capabilityId switch
        {
            "blueprint_generate" => CapBlueprint,
            "travel_plan"        => CapTravel,
            "auto_expense"       => CapAutoExpense,
            _                    => CapSwiss,
        };
        // 直接选中对应卡片，不依赖 Visibility
        SelectCapCard(card, capabilityId);
    }

    // ── 卡片选择 ─────────────────────────────────────────

    private void CapItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card) return;
        // A card without a string Tag is passed on with an empty tag. The Tag values set on the
        // cards must equal the ids compared in SelectCapCard.
        var tag = card.Tag as string ?? "";
        SelectCapCard(card, tag);
    }

    private void SelectCapCard(Border card, string tag)
    {
        // Stored first so the hover handlers stop changing this card's background.
        _selectedCard = card;

        // All four cards are restyled on every call, so exactly one of them ends up with the
        // selected style.
        SetCardSelection(CapSwiss,      CapSwissBox,      CapSwissIcon,      CapSwissLabel,      card == CapSwiss);
        SetCardSelection(CapBlueprint,  CapBlueprintBox,  CapBlueprintIcon,  CapBlueprintLabel,  card == CapBlueprint);
        SetCardSelection(CapTravel,     CapTravelBox,     CapTravelIcon,     CapTravelLabel,     card == CapTravel);
        SetCardSelection(CapAutoExpense, CapAutoExpenseBox, CapAutoExpenseIcon, CapAutoExpenseLabel, card == CapAutoExpense);

        _currentTag = tag;

        // 更新聊天标题
        if (tag == "travel_plan")
        {
            ChatTitleIcon.Text = "\uE709"; // 旅行图标
            ChatTitle.Text     = "出差规划";
        }
        else if (tag == "blueprint_generate")
        {
            ChatTitleIcon.Text = "\uE790"; // 蓝图图标
            ChatTitle.Text     = "蓝图生成";
        }
        else if (tag == "auto_expense")
        {
            ChatTitleIcon.Text = "\uE8C7"; // 发票图标
            ChatTitle.Text     = "自动报销";
        }
        else
        {
            ChatTitleIcon.Text = "\uE7C3"; // PPT 图标
            ChatTitle.Text     = "PPT 生成";
        }

        var isExpense = tag == "auto_expense";
        var isPPT = tag == "swiss_ppt";

        // 标题栏按钮可见性
        BtnTogglePptHistory.Click -= BtnTogglePptHistory_Click;
        BtnTogglePptHistory.Click -= BtnToggleBpHistoryProxy;
        BtnTogglePptHistory.Click -= BtnToggleTvHistoryProxy;
        BtnTogglePptHistory.Click += BtnTogglePptHistory_Click;
        // Example: "auto_expense" gives true and hides the button, while "blueprint_generate"
        // gives false and shows it.
        var historyButtonHidden = isExpense || tag == "travel_plan";
        BtnTogglePptHistory.Visibility = historyButtonHidden ? Visibility.Collapsed : Visibility.Visible;

        // 报销与旅行规划隐藏历史按钮，强制关闭
        if (historyButtonHidden && _historyVisible)
        {
            // Closing here keeps the state consistent with a hidden button, so the sidebar can't
            // be left open with no way to close it.
            _historyVisible = false;
            PptHistoryIcon.Foreground = (Brush)FindResource("TextSecondaryBrush");
            ApplyOcHistoryWidth();
        }

        // 历史侧边栏：若当前可见，切换卡片时自动刷新对应类型
        if (_historyVisible)
        {
            // Reapplying the width also swaps which history content is visible for the new tag
            // before the list is refreshed.
            ApplyOcHistoryWidth();
            RefreshCurrentHistory();
        }

        // 重置 / 新建 PPT 按钮：旅行规划与 PPT 生成均不需要重置
        BtnReset.Visibility    = (isPPT || tag == "travel_plan") ? Visibility.Collapsed : Visibility.Visible;
        // The PPT card uses its own "new" button, which clears input rather than resetting a chat.
        BtnPptNew.Visibility   = isPPT ? Visibility.Visible : Visibility.Collapsed;

        // 旅行规划：历史默认展开
        if (tag == "travel_plan" && !_historyVisible)
        {
            // Trace from PPT with history open to travel: the step above first closes it, then
            // this branch reopens it. Travel therefore always ends with the sidebar shown, and
            // leaving travel for PPT keeps it open.
            _historyVisible = true;
            PptHistoryIcon.Foreground = (Brush)FindResource("AccentBrush");
            ApplyOcHistoryWidth();
            RefreshCurrentHistory();
        }

        // 旅行规划的历史面板不可关闭，隐藏关闭按钮
        BtnCloseOcHistory.Visibility = tag == "travel_plan" ? Visibility.Collapsed : Visibility.Visible;

        // 面板显示
        BlueprintPanel.Visibility = tag == "blueprint_generate" ? Visibility.Visible : Visibility.Collapsed;
        // Exactly one panel becomes visible for the four known tags. Any other tag leaves all four
        // collapsed.
        TravelPanel.Visibility    = tag == "travel_plan"         ? Visibility.Visible : Visibility.Collapsed;
        ExpensePanel.Visibility   = isExpense                    ? Visibility.Visible : Visibility.Collapsed;
        SwissPanel.Visibility     = isPPT                        ? Visibility.Visible : Visibility.Collapsed;

        // 新建会话：仅旅行规划显示（PPT 使用 BtnPptNew）
        BtnTravelNew.Visibility = tag == "travel_plan" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Applies the selected or unselected look to one card and its icon box, icon and label.
    /// </summary>
    private void SetCardSelection(Border card, Border iconBox, TextBlock iconTb, TextBlock labelTb, bool selected)
    {
        // 选中背景由 Style 控制，先清除 hover 设置的背景
        card.ClearValue(Border.BackgroundProperty);
        // 切换 Style
        card.Style = selected
            ? (Style)Resources["CapCardSelectedStyle"]
            : (Style)Resources["CapCardStyle"];
        // Unselected cards get a new translucent brush on every call instead of a shared resource.
        iconBox.Background = selected
            ? (Brush)FindResource("AccentBrush")
            : new SolidColorBrush(Color.FromArgb(26, 0x07, 0xC1, 0x60));
        // The icon colours are inverted when selected: white on accent instead of accent on
        // translucent.
        iconTb.Foreground = selected ? Brushes.White : (Brush)FindResource("AccentBrush");
        labelTb.Foreground = selected ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TextPrimaryBrush");
        labelTb.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void CapabilityCard_MouseEnter(object sender, MouseEventArgs e)
    {
        // The alpha value 13 is out of 255, which is the 0.05 in the inline comment.
        if (sender is Border b && b != _selectedCard)
            b.Background = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0)); // rgba(0,0,0,0.05)
    }

    private void CapabilityCard_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b && b != _selectedCard)
            b.Background = Brushes.Transparent;
    }

    // ── 标题栏按钮 ───────────────────────────────────────

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        // 通知当前面板重置
        if (TravelPanel.Visibility  == Visibility.Visible) _travelControl?.NewChat();
        else if (BlueprintPanel.Visibility == Visibility.Visible) _blueprintControl?.NewChat();
        // 其他面板忽略（SwissPptControl 无全局 reset）
    }

    /// <summary>
    /// For PPT, "new" only clears the Swiss control's input and does not touch sessions.
    /// </summary>
    private void BtnPptNew_Click(object sender, RoutedEventArgs e)
    {
        _swissControl?.ClearInput();
    }

    private void BtnTravelNew_Click(object sender, RoutedEventArgs e)
    {
        _travelControl?.NewChat();
    }

    // ── "PPT 历史" 按钮（共享统一历史侧边栏） ────────────────

    public void ToggleHistory()
    {
        // The public entry point shares ToggleOcHistory, so it is ignored while travel is current,
        // just like the button.
        ToggleOcHistory();
    }

    private void BtnTogglePptHistory_Click(object sender, RoutedEventArgs e)
    {
        ToggleOcHistory();
    }

    /// <summary>
    /// Only removed in SelectCapCard and never added in this file, so neither proxy is attached by
    /// this code.
    /// </summary>
    private void BtnToggleTvHistoryProxy(object sender, RoutedEventArgs e) => ToggleOcHistory();
    private void BtnToggleBpHistoryProxy(object sender, RoutedEventArgs e) => ToggleOcHistory();

    private void ToggleOcHistory()
    {
        // 旅行规划的历史面板始终展开，不响应切换
        if (_currentTag == "travel_plan") return;
        // Flipping the flag before ApplyOcHistoryWidth matters, because that method reads it to
        // size the columns.
        _historyVisible = !_historyVisible;
        PptHistoryIcon.Foreground = _historyVisible
            ? (Brush)FindResource("AccentBrush")
            : (Brush)FindResource("TextSecondaryBrush");
        // The list is refreshed only when opening, so a closed sidebar does no rendering from
        // here.
        ApplyOcHistoryWidth();
        if (_historyVisible)
            RefreshCurrentHistory();
    }

    private void BtnCloseOcHistory_Click(object sender, RoutedEventArgs e)
    {
        // 旅行规划的历史面板不可关闭
        if (_currentTag == "travel_plan") return;
        // Unlike ToggleOcHistory, this only closes the sidebar and never refreshes it.
        _historyVisible = false;
        PptHistoryIcon.Foreground = (Brush)FindResource("TextSecondaryBrush");
        ApplyOcHistoryWidth();
    }

    private void ApplyOcHistoryWidth()
    {
        // The sidebar collapses to zero width instead of being hidden. When open it is a 1-pixel
        // separator plus a 200-pixel column.
        OcHistorySepCol.Width = _historyVisible ? new GridLength(1) : new GridLength(0);
        OcHistoryCol.Width    = _historyVisible ? new GridLength(200) : new GridLength(0);
        // 各内容区通过 Visibility 切换
        TvHistoryContent.Visibility  = (_historyVisible && _currentTag == "travel_plan")   ? Visibility.Visible : Visibility.Collapsed;
        BpHistoryContent.Visibility  = (_historyVisible && _currentTag == "blueprint_generate") ? Visibility.Visible : Visibility.Collapsed;
        PptHistoryContent.Visibility = (_historyVisible && _currentTag == "swiss_ppt")    ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>根据 _currentTag 刷新对应历史列表</summary>
    private void RefreshCurrentHistory()
    {
        // "auto_expense" and any other tag fall through and render nothing.
        switch (_currentTag)
        {
            case "travel_plan":         RenderTvSessions(); break;
            case "blueprint_generate":  RefreshBpSessionList(); break;
            case "swiss_ppt":           RenderPptSessions(); break;
        }
    }

    // ── 旅行会话渲染 ────────────────────────────────────

    private void RenderTvSessions()
    {
        // An empty list shows the placeholder and returns before Items.Clear. Old rows stay in the
        // collapsed scroll area until sessions exist again.
        if (_travelControl == null) return;
        var sessions = _travelControl.GetSessions();
        if (sessions.Count == 0)
        {
            TvSessionEmpty.Visibility  = Visibility.Visible;
            TvSessionScroll.Visibility = Visibility.Collapsed;
            return;
        }

        TvSessionEmpty.Visibility  = Visibility.Collapsed;
        TvSessionScroll.Visibility = Visibility.Visible;
        TvSessionList.Items.Clear();

        foreach (var session in sessions)
        {
            // The row of the control's current session gets the highlighted look.
            var isActive = session.Id == _travelControl.CurrentSessionId;
            TvSessionList.Items.Add(BuildTvSessionRow(session, isActive));
        }
    }

    private UIElement BuildTvSessionRow(TravelSessionSummary session, bool isActive)
    {
        // Fallback order: the title, then the first non-empty line of the first user message
        // (trimmed), then "未命名行程". Example: no title and a first user message "\n去上海\n3天" gives
        // "去上海".
        var title = !string.IsNullOrWhiteSpace(session.Title) ? session.Title
            : session.Messages.FirstOrDefault(m => m.Role == "user")?.Text
              .Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
            ?? "未命名行程";
        // Cut by UTF-16 length. A 35-character title becomes its first 30 characters plus "…",
        // which is 31 in total.
        if (title.Length > 30) title = title[..30] + "…";

        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        row.Background = isActive
            ? (Brush)System.Windows.Application.Current.Resources["AccentMicroBrush"]
            : System.Windows.Media.Brushes.Transparent;

        var grid = new Grid();
        // A 3-pixel column holds the active marker bar, and the star column holds the text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var bar = new System.Windows.Shapes.Rectangle { VerticalAlignment = VerticalAlignment.Stretch };
        // A resource reference tracks later changes to AccentBrush, whereas a direct Fill would
        // not.
        if (isActive) bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentBrush");
        else bar.Fill = System.Windows.Media.Brushes.Transparent;
        Grid.SetColumn(bar, 0);
        grid.Children.Add(bar);

        var content = new StackPanel { Margin = new Thickness(10, 10, 10, 10) };
        var titleTb = new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            FontFamily = App.UiFontFamily
        };
        titleTb.SetResourceReference(TextBlock.ForegroundProperty,
            isActive ? "AccentBrush" : "TextPrimaryBrush");
        content.Children.Add(titleTb);

        // Today shows the time, for example "14:05". Yesterday shows "昨天". Anything older shows
        // month and day, for example "3月7日".
        var date = session.CreatedAt.Date == DateTime.Today ? session.CreatedAt.ToString("HH:mm")
                 : session.CreatedAt.Date == DateTime.Today.AddDays(-1) ? "昨天"
                 : session.CreatedAt.ToString("M月d日");
        var dateTb = new TextBlock
        {
            Text = date,
            FontSize = 10,
            FontFamily = App.UiFontFamily,
            Margin = new Thickness(0, 3, 0, 0)
        };
        dateTb.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
        content.Children.Add(dateTb);

        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        row.Child = grid;

        row.MouseEnter += (s, _) =>
        {
            // This compares against the same Brushes.Transparent instance assigned above, so the
            // active row's accent background is never replaced by the hover tint.
            if (((Border)s).Background == System.Windows.Media.Brushes.Transparent)
                ((Border)s).Background = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0));
        };
        row.MouseLeave += (s, _) =>
        {
            // This checks the live CurrentSessionId rather than the captured isActive, so a row
            // that became current after rendering keeps its background.
            if (_travelControl == null || session.Id != _travelControl.CurrentSessionId)
                ((Border)s).Background = System.Windows.Media.Brushes.Transparent;
        };
        row.MouseLeftButtonDown += (_, _) =>
        {
            // Restore first, then re-render, so the active highlight moves to the clicked row.
            _travelControl?.RestoreSession(session);
            RenderTvSessions();
        };

        var menu = new ContextMenu();
        var del = new MenuItem { Header = "删除" };
        // Deletion is delegated to the travel control, and this handler does not re-render the
        // list itself.
        del.Click += (_, _) => _travelControl?.DeleteSession(session);
        menu.Items.Add(del);
        row.ContextMenu = menu;

        return row;
    }

    // ── 蓝图会话渲染 ────────────────────────────────────────

    private void RefreshBpSessionList()
    {
        if (_blueprintControl == null) return;
        var sessions = _blueprintControl.GetSessions();
        // Cleared before either branch, so the placeholder and rows never stack up across
        // refreshes.
        BpSessionList.Children.Clear();

        if (sessions.Count == 0)
        {
            // Unlike the travel and PPT lists, the blueprint empty state is built in code inside
            // the same list panel.
            var tip = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
            var icon = new TextBlock { Text = "\uE823", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            var tx = new TextBlock { Text = "暂无历史记录", FontSize = 12, FontFamily = App.UiFontFamily, HorizontalAlignment = HorizontalAlignment.Center };
            tx.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            tip.Children.Add(icon); tip.Children.Add(tx);
            BpSessionList.Children.Add(tip);
            return;
        }
        foreach (var s in sessions)
            BpSessionList.Children.Add(_blueprintControl.BuildSessionRow(s));
    }

    private void BtnBpNewSession_Click(object sender, RoutedEventArgs e)
    {
        _blueprintControl?.NewChat();
    }

    // ── PPT 合并列表渲染 ─────────────────────────────────────

    private void RenderPptSessions()
    {
        if (_swissControl == null) return;
        // One list of rows, which may carry both local data and cloud tracking state.
        var rows = _swissControl.GetMergedPptRows();

        if (rows.Count == 0)
        {
            PptSessionEmpty.Visibility  = Visibility.Visible;
            PptSessionScroll.Visibility = Visibility.Collapsed;
            return;
        }

        PptSessionEmpty.Visibility  = Visibility.Collapsed;
        PptSessionScroll.Visibility = Visibility.Visible;
        // As with travel, an empty result returns earlier and leaves old children in the collapsed
        // scroll area.
        PptSessionList.Children.Clear();

        foreach (var row in rows)
            PptSessionList.Children.Add(BuildPptSessionRow(row));
    }

    private UIElement BuildPptSessionRow(MergedPptRow row)
    {
        // The title rules match the travel rows: a blank title becomes "未命名 PPT", and titles are
        // truncated at 30 characters.
        var title = string.IsNullOrWhiteSpace(row.Title) ? "未命名 PPT" : row.Title;
        if (title.Length > 30) title = title[..30] + "…";

        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = System.Windows.Media.Brushes.Transparent
        };

        var content = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };

        // 标题行
        var titleTb = new TextBlock
        {
            Text = title,
            FontSize = 12,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            FontFamily = App.UiFontFamily
        };
        titleTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        content.Children.Add(titleTb);

        // 日期行 + 云端徽章
        var dateText = row.Date == DateTime.MinValue ? "时间未知"
                     : row.Date.Date == DateTime.Today ? row.Date.ToString("HH:mm")
                     : row.Date.Date == DateTime.Today.AddDays(-1) ? "昨天"
                     : row.Date.ToString("M月d日");

        var infoPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        var dateTb = new TextBlock
        {
            Text = $"{dateText} · {row.SlideCount}页",
            FontSize = 10,
            FontFamily = App.UiFontFamily,
            VerticalAlignment = VerticalAlignment.Center
        };
        dateTb.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
        infoPanel.Children.Add(dateTb);

        // 云端状态小徽章（仅云端跟踪启用时显示）
        if (_swissControl?.ServerTrackEnabled == true)
        {
            string? badge = null;
            Color badgeColor = default;
            if (row.IsRunning)
            {
                badge = $"生成中 {row.Progress}%";
                badgeColor = Color.FromRgb(0x66, 0x7E, 0xEA);
            }
            else if (row.IsFailed)
            {
                badge = "失败";
                badgeColor = Color.FromRgb(0xE5, 0x3E, 0x3E);
            }
            else if (row.IsLocalOnly)
            {
                badge = "仅本机";
                badgeColor = Color.FromRgb(0x8A, 0x8A, 0x8A);
            }
            if (badge != null)
            {
                var badgeBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(34, badgeColor.R, badgeColor.G, badgeColor.B)),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var badgeTb = new TextBlock
                {
                    Text = badge,
                    FontSize = 9,
                    FontFamily = App.UiFontFamily,
                    Foreground = new SolidColorBrush(badgeColor)
                };
                badgeBorder.Child = badgeTb;
                infoPanel.Children.Add(badgeBorder);
            }
        }

        content.Children.Add(infoPanel);

        border.Child = content;

        // hover 效果
        border.MouseEnter += (s, _) =>
        {
            if (((Border)s).Background == System.Windows.Media.Brushes.Transparent)
                ((Border)s).Background = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0));
        };
        // PPT rows have no active state, so leaving always restores transparent.
        border.MouseLeave += (s, _) =>
        {
            ((Border)s).Background = System.Windows.Media.Brushes.Transparent;
        };

        // 点击打开
        border.MouseLeftButtonDown += (_, _) =>
        {
            // Opening may change the rows' state, so the list is rebuilt right after.
            _swissControl?.OpenRow(row);
            RenderPptSessions();
        };

        // 右键菜单
        var menu = new ContextMenu();
        // Upload is offered only when cloud tracking is on and the row exists only locally with
        // local data attached.
        if (_swissControl?.ServerTrackEnabled == true && row.IsLocalOnly && row.Local != null)
        {
            var upBtn = new MenuItem { Header = "上传到云端" };
            // The await keeps the UI responsive. The list is not re-rendered here after the
            // upload.
            upBtn.Click += async (_, _) =>
            {
                if (_swissControl != null)
                    await _swissControl.UploadRowAsync(row);
            };
            menu.Items.Add(upBtn);
        }
        var del = new MenuItem { Header = "删除" };
        // Deletion is delegated to the Swiss control, and this handler does not re-render the
        // list.
        del.Click += async (_, _) =>
        {
            if (_swissControl != null)
                await _swissControl.DeleteRowAsync(row);
        };
        menu.Items.Add(del);
        border.ContextMenu = menu;

        return border;
    }
}
