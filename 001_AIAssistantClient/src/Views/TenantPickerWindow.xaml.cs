/*
 * Shows one clickable card per team and records the team the user picks. The constructor builds
 * all cards, applying an optional preselection. Clicking a card moves the highlight to it and
 * stores its code and name. Confirm closes the dialog with DialogResult true, and the caller then
 * reads SelectedCode and SelectedName.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIAssistantClient.Views;

/// <summary>
/// 团队卡片选择窗口（首字母图标 + 团队名 + 灰色代码）。
/// 有多个可加入团队时弹出，用户点击卡片选中后点"确认选择"。
/// </summary>
public partial class TenantPickerWindow : Window
{
    /// <summary>
    /// Code/name pairs in the order their cards are stacked.
    /// </summary>
    private readonly List<(string code, string name)> _tenants;
    /// <summary>
    /// Code of the card to highlight on open; null or empty means none.
    /// </summary>
    private readonly string? _preselectCode;
    /// <summary>
    /// Card currently highlighted; null until the first selection, and used to undo the previous
    /// highlight.
    /// </summary>
    private Border? _selectedCard;

    /// <summary>用户选中的团队代码。</summary>
    public string? SelectedCode { get; private set; }
    /// <summary>用户选中的团队名称。</summary>
    public string? SelectedName { get; private set; }

    public TenantPickerWindow(List<(string code, string name)> tenants, string? preselectCode = null)
    {
        _tenants = tenants;
        _preselectCode = preselectCode;
        // Must run before BuildCards, since TenantListPanel and ConfirmBtn come from the XAML it
        // loads.
        InitializeComponent();
        BuildCards();
    }

    // ── 构建卡片列表 ────────────────────────────────────────────────────────

    private void BuildCards()
    {
        // Clearing first keeps the list in step with _tenants if cards are built again.
        TenantListPanel.Children.Clear();
        foreach (var (code, name) in _tenants)
        {
            // Each card captures its own code and name, so selection needs no lookup back into
            // _tenants.
            var card = CreateCard(code, name);
            // If several entries share the preselected code, each one selects in turn and
            // deselects the last, so only the final match stays highlighted.
            TenantListPanel.Children.Add(card);

            // 预选卡片
            if (!string.IsNullOrEmpty(_preselectCode) && code == _preselectCode)
                SelectCard(card, code, name);
        }
    }

    /// <summary>
    /// Builds a three-column grid: a 48-pixel avatar, the name and code filling the middle, and an
    /// auto-width check mark.
    /// </summary>
    private Border CreateCard(string code, string name)
    {
        var card = new Border
        {
            CornerRadius    = new CornerRadius(14),
            BorderThickness = new Thickness(1.5),
            Padding         = new Thickness(20, 18, 20, 18),
            Margin          = new Thickness(0, 0, 0, 14),
            Cursor          = Cursors.Hand,
            Background      = (Brush)FindResource("SurfaceBrush"),
            BorderBrush     = (Brush)FindResource("BorderBrush"),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 头像区：首字母圆形图标
        var avatar = new Border
        {
            Width  = 40, Height = 40,
            CornerRadius = new CornerRadius(20),
            Background   = (Brush)FindResource("AccentBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The avatar shows the first UTF-16 character of the name, or "团" when the name is null or
        // empty.
        var initial = new TextBlock
        {
            Text       = string.IsNullOrEmpty(name) ? "团" : name.Substring(0, 1),
            Foreground = Brushes.White,
            FontSize   = 16,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center
        };
        avatar.Child = initial;
        Grid.SetColumn(avatar, 0);
        grid.Children.Add(avatar);

        // 文字区
        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) };
        textPanel.Children.Add(new TextBlock
        {
            Text       = name,
            FontSize   = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        textPanel.Children.Add(new TextBlock
        {
            Text       = "团队代码：" + code,
            FontSize   = 12,
            Margin     = new Thickness(0, 3, 0, 0),
            Foreground = (Brush)FindResource("TextTertiaryBrush")
        });
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        // 右侧选中指示
        var check = new TextBlock
        {
            Text       = "✓",
            FontSize   = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("AccentBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Name       = "Check"
        };
        // SetCardCheckVisible finds this element by its Name "Check", so that value must stay in
        // step with it.
        Grid.SetColumn(check, 2);
        grid.Children.Add(check);

        card.Child = grid;
        // Clicking a card selects it on mouse-button release.
        card.MouseLeftButtonUp += (_, _) => SelectCard(card, code, name);
        return card;
    }

    /// <summary>
    /// Re-clicking the selected card skips the deselect step and simply reapplies the highlight.
    /// </summary>
    private void SelectCard(Border card, string code, string name)
    {
        // 取消之前选中的
        if (_selectedCard != null && _selectedCard != card)
            DeselectCard(_selectedCard);

        _selectedCard = card;
        SelectedCode  = code;
        SelectedName  = name;

        card.BorderBrush     = (Brush)FindResource("AccentBrush");
        card.Background      = (Brush)FindResource("AccentLightBrush");
        card.BorderThickness = new Thickness(2);

        SetCardCheckVisible(card, true);
        // Nothing here disables the button again; once any card is selected, Confirm stays
        // available.
        ConfirmBtn.IsEnabled = true;
    }

    private void DeselectCard(Border card)
    {
        card.BorderBrush     = (Brush)FindResource("BorderBrush");
        card.Background      = (Brush)FindResource("SurfaceBrush");
        card.BorderThickness = new Thickness(1.5);
        SetCardCheckVisible(card, false);
    }

    /// <summary>
    /// Walks the card's grid for the TextBlock named Check and toggles it. It does nothing if the
    /// card's child is not a Grid or has no such element.
    /// </summary>
    private static void SetCardCheckVisible(Border card, bool visible)
    {
        if (card.Child is Grid g)
        {
            foreach (UIElement child in g.Children)
                if (child is TextBlock tb && tb.Name == "Check")
                {
                    tb.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }
        }
    }

    // ── 事件处理 ────────────────────────────────────────────────────────────

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // With no selection, Confirm leaves the dialog open.
        if (string.IsNullOrEmpty(SelectedCode)) return;
        // DialogResult true tells the ShowDialog caller that SelectedCode and SelectedName are
        // valid.
        DialogResult = true;
        Close();
    }

    private void OnDragHeader(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down; otherwise WPF throws, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
