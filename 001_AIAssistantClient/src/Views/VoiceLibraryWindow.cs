/*
 * A dialog for choosing up to three voices, kept in the order they were clicked. The constructor
 * seeds that order from earlier picks. On load and on each search, LoadVoices fetches a list off
 * the UI thread through DesignService and hands it to ShowVoices on the dispatcher. Every change
 * redraws all rows from _selectedOrder, so a row's number is its index there plus one. _bySpeaker
 * keeps every voice seen, so confirming can still name picks that the current search no longer
 * lists. DialogResult true means SelectedVoices was filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class VoiceLibraryWindow : Window
{
    /// <summary>最终选中的音色（已按点选顺序）。</summary>
    public List<VoiceItem> SelectedVoices { get; private set; } = new();

    private readonly DesignService _design;
    /// <summary>
    /// Caps both the preselection taken in the constructor and new clicks in ToggleVoice.
    /// </summary>
    private const int MaxSelect = 3;
    /// <summary>
    /// Replaced wholesale by each fetch; rows are drawn only from this list.
    /// </summary>
    private List<VoiceItem> _allVoices = new();

    // 选中顺序：按点选先后排列的 speaker
    private readonly List<string> _selectedOrder = new();
    // speaker -> 音色完整信息（跨列表检索后仍能拿到名字）
    private readonly Dictionary<string, VoiceItem> _bySpeaker = new();

    /// <summary>
    /// preselected：上一次已选的音色（供记忆回显）。
    /// </summary>
    public VoiceLibraryWindow(DesignService design, IReadOnlyList<VoiceItem>? preselected = null)
    {
        _design = design;
        InitializeComponent();

        if (preselected != null)
        {
            foreach (var v in preselected)
            {
                // Every preselected voice is indexed, but duplicates are skipped and only the
                // first three distinct speakers enter the order, e.g. five distinct picks keep the
                // first three.
                _bySpeaker[v.Speaker] = v;
                if (!_selectedOrder.Contains(v.Speaker) && _selectedOrder.Count < MaxSelect)
                    _selectedOrder.Add(v.Speaker);
            }
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The first fetch passes no keyword.
        LoadVoices(null);
    }

    // ==================== 拉取列表 ====================

    private void LoadVoices(string? keyword)
    {
        // Shows the loading hint and clears the rows at once, before the background fetch returns.
        LoadingHint.Visibility = Visibility.Visible;
        EmptyHint.Visibility = Visibility.Collapsed;
        VoiceList.Children.Clear();

        Task.Run(async () =>
        {
            var items = await _design.FetchVoicesAsync(keyword);
            // The UI is touched only inside the dispatcher call; the fetch itself runs on a pool
            // thread.
            Dispatcher.InvokeAsync(() => ShowVoices(items));
        });
    }

    private void ShowVoices(List<VoiceItem> items)
    {
        LoadingHint.Visibility = Visibility.Collapsed;
        // _bySpeaker is added to but never cleared, so names of voices from earlier searches stay
        // available.
        _allVoices = items;
        foreach (var v in items)
            _bySpeaker[v.Speaker] = v;
        RebuildList();
    }

    /// <summary>按当前选中序号重绘列表（每行显示「序号」或空心圆）。</summary>
    private void RebuildList()
    {
        VoiceList.Children.Clear();
        // The empty hint shows exactly when the latest fetch returned no items.
        EmptyHint.Visibility = _allVoices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var v in _allVoices)
            VoiceList.Children.Add(BuildRow(v));

        RefreshFooter();
    }

    private Border BuildRow(VoiceItem v)
    {
        // For order [b, a], voice a gets idx 1 and shows "2", while b shows "1".
        int idx = _selectedOrder.IndexOf(v.Speaker);   // -1 = 未选中
        bool selected = idx >= 0;

        var row = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(selected ? 0 : 1),
            BorderBrush = selected
                ? Brushes.Transparent
                : (System.Windows.Media.Brush)FindResource("BorderBrush"),
            Background = selected
                ? new SolidColorBrush(Color.FromArgb(0x1F, 0xAF, 0x52, 0xDE))
                : (Brush)FindResource("SurfaceBrush"),
            Cursor = Cursors.Hand,
            Tag = v.Speaker
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 选中序号圆圈（左侧）
        var circle = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = selected
                ? new SolidColorBrush(HexColor("#AF52DE"))
                : new SolidColorBrush(Color.FromArgb(0x22, 0xAF, 0x52, 0xDE)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = selected ? (idx + 1).ToString() : "\uE720",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = selected ? 12 : 12,
                Foreground = selected ? Brushes.White : (Brush)new SolidColorBrush(HexColor("#AF52DE")),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
        // 选中序号用界面字体显示数字
        if (selected && circle.Child is TextBlock tb) tb.FontFamily = App.UiFontFamily;
        Grid.SetColumn(circle, 0);

        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = v.Name,
            FontSize = 13,
            FontWeight = FontWeights.Normal,
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush")
        });
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(v.GenderLabel)
                ? v.Speaker
                : $"{v.GenderLabel} · {v.Speaker}",
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush")
        });
        Grid.SetColumn(panel, 1);

        // 右侧保留一个对勾标识（选中时显示，与左侧序号互补）
        var check = new TextBlock
        {
            Text = selected ? "\uE73E" : "",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = new SolidColorBrush(HexColor("#AF52DE")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(check, 2);

        grid.Children.Add(circle);
        grid.Children.Add(panel);
        grid.Children.Add(check);
        row.Child = grid;

        // The handler captures this row's speaker, so clicking toggles that voice and then redraws
        // the whole list.
        row.MouseLeftButtonUp += (_, _) => ToggleVoice(v.Speaker);
        return row;
    }

    // ==================== 选择 ====================

    private void ToggleVoice(string speaker)
    {
        // Removing a pick shifts later ones up, e.g. [a, b, c] minus a renumbers b to 1 and c to
        // 2.
        if (_selectedOrder.Contains(speaker))
        {
            _selectedOrder.Remove(speaker);
        }
        else
        {
            // A pick beyond the cap is refused with a message box, and the list is not redrawn.
            if (_selectedOrder.Count >= MaxSelect)
            {
                MessageBox.Show(this, $"最多可选 {MaxSelect} 个音色。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _selectedOrder.Add(speaker);
        }
        RebuildList();
    }

    private void RefreshFooter()
    {
        SelectedCountText.Text = $"已选 {_selectedOrder.Count} / {MaxSelect}";
        // Confirm is enabled only when at least one voice is picked; BtnConfirm_Click checks this
        // again.
        BtnConfirm.IsEnabled = _selectedOrder.Count > 0;
    }

    // ==================== 搜索 / 操作按钮 ====================

    private void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input searches with no keyword; other input is trimmed first.
        string? kw = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
        LoadVoices(kw);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the search button handler.
        if (e.Key == Key.Enter)
            BtnSearch_Click(sender, e);
    }

    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedOrder.Count == 0) return;
        // Order is kept; a speaker missing from _bySpeaker falls back to a VoiceItem built from
        // the speaker id alone.
        SelectedVoices = _selectedOrder
            .Select(sp => _bySpeaker.TryGetValue(sp, out var v) ? v : new VoiceItem(sp, sp, ""))
            .ToList();
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel and close both leave SelectedVoices as it was, which is empty unless it was
        // confirmed earlier.
        DialogResult = false;
        Close();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static Color HexColor(string hex)
    {
        // Expects six hex digits after an optional '#'; e.g. "#102030" gives r=16, g=32, b=48,
        // always fully opaque.
        hex = hex.TrimStart('#');
        byte r = Convert.ToByte(hex.Substring(0, 2), 16);
        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Color.FromRgb(r, g, b);
    }
}
