/*
 * Shows a bordered button that opens a popup list of options, fetched page by page from
 * AutoExpenseService for one source key, with an optional search box. Opening the popup, or
 * pressing Enter in the search box, calls Reload. Reload bumps a generation counter, clears the
 * list and loads page 1, and scrolling near the bottom loads the next page while the server
 * reports more. LoadPage merges the caller's extraQuery context with keyword, page and size, and
 * drops any response whose generation is stale. Picking an item stores its value and label,
 * redraws the button and raises Selected, while RefreshParentState disables the control whenever
 * missingParent reports that the parent is unset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 远端数据源下拉（动态选项 / 级联选项）。代码构建 Border+Popup+ListBox+搜索框；
/// 远端选项随 keyword / 上级 分页拉取。
/// </summary>
public class RemoteSelectControl : Border
{
    /// <summary>
    /// Value of the chosen option; it starts as initValue and Clear resets it to empty.
    /// </summary>
    public string CurrentValue { get; private set; } = "";
    public string CurrentLabel { get; private set; } = "";
    public event Action<OptionItem>? Selected;

    private readonly AutoExpenseService _svc;
    private readonly string _source;
    private readonly bool _searchable;
    /// <summary>
    /// Called on every page load, so parent choices made after construction are picked up; a null
    /// result is replaced with an empty dictionary.
    /// </summary>
    private readonly Func<Dictionary<string, string>> _extraQuery;   // 上级 / 维度上下文
    /// <summary>
    /// When null, the control is never treated as missing a parent.
    /// </summary>
    private readonly Func<bool>? _missingParent;                     // 级联：上级未选
    private readonly Button _button = new();
    private readonly Popup _popup = new();
    private readonly TextBox _search = new();
    private readonly ListBox _list = new();
    private readonly TextBlock _hint = new();
    /// <summary>
    /// 1-based page number sent as "current"; Reload resets it and OnScroll advances it.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// _hasMore comes from the last response's hasMore flag; _loading blocks a second LoadPage
    /// while one is still awaiting.
    /// </summary>
    private bool _hasMore, _loading;
    /// <summary>
    /// Generation counter: each Reload increments it, and a LoadPage whose captured value no longer
    /// matches discards its response.
    /// </summary>
    private int _gen;

    public RemoteSelectControl(AutoExpenseService svc, string source, bool searchable,
        string initValue, string initLabel,
        Func<Dictionary<string, string>> extraQuery, Func<bool>? missingParent = null)
    {
        _svc = svc; _source = source; _searchable = searchable;
        _extraQuery = extraQuery; _missingParent = missingParent;
        CurrentValue = initValue; CurrentLabel = initLabel;

        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        SetResourceReference(BorderBrushProperty, "BorderBrush");
        SetResourceReference(BackgroundProperty, "SurfaceBrush");

        _button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _button.Background = Brushes.Transparent;
        _button.BorderThickness = new Thickness(0);
        _button.Padding = new Thickness(10, 8, 10, 8);
        _button.Click += (_, _) => OpenPopup();
        Child = _button;
        BuildPopup();
        // Renders the initial button content, since the button has none until this runs, and
        // applies the disabled state if the parent is already missing.
        RefreshParentState();
    }

    private string DisplayText()
    {
        // The label wins over the value, so an option with only a value still shows text; with
        // both empty the placeholder is used.
        if (!string.IsNullOrEmpty(CurrentLabel)) return CurrentLabel;
        if (!string.IsNullOrEmpty(CurrentValue)) return CurrentValue;
        return "请选择";
    }

    /// <summary>
    /// Callers must invoke this after a parent selection changes, because the control does not
    /// watch the parent itself.
    /// </summary>
    public void RefreshParentState()
    {
        bool missing = _missingParent?.Invoke() ?? false;
        _button.IsEnabled = !missing;
        Opacity = missing ? 0.55 : 1;
        ToolTip = missing ? "请先选择上级" : null;
        RenderButtonContent(missing);
    }

    private void RenderButtonContent(bool missing)
    {
        string text = missing ? "请先选择上级" : DisplayText();
        // Placeholder styling with the secondary brush applies when the parent is missing or
        // nothing is selected.
        bool placeholder = missing || (string.IsNullOrEmpty(CurrentValue) && string.IsNullOrEmpty(CurrentLabel));
        // The content is rebuilt from scratch on each call rather than updated in place.
        var dock = new DockPanel { LastChildFill = true };
        var arrow = new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        arrow.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // The arrow is docked right before the label is added, so LastChildFill gives the label
        // the remaining width and lets it trim with an ellipsis.
        DockPanel.SetDock(arrow, Dock.Right);
        dock.Children.Add(arrow);
        var label = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, placeholder ? "TextSecondaryBrush" : "TextPrimaryBrush");
        dock.Children.Add(label);
        _button.Content = dock;
    }

    private void BuildPopup()
    {
        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(0) };
        var popupBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            MinWidth = 260,
            MaxHeight = 320,
            Child = panel
        };
        popupBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        popupBorder.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        // When not searchable, the search box is never added to the popup, and LoadPage sends no
        // keyword.
        if (_searchable)
        {
            var searchBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8, 8, 8, 4),
                Padding = new Thickness(8, 4, 8, 4),
                Child = _search
            };
            searchBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            DockPanel.SetDock(searchBorder, Dock.Top);
            _search.BorderThickness = new Thickness(0);
            _search.Background = Brushes.Transparent;
            _search.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            // Enter reloads from page 1 with the new keyword; marking the key handled keeps it
            // from reaching other handlers.
            _search.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; _ = Reload(); } };
            panel.Children.Add(searchBorder);
        }
        _hint.Margin = new Thickness(10, 4, 10, 6);
        _hint.FontSize = 11;
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // The hint is docked to the bottom before the list is added, so the list fills the space
        // that remains.
        DockPanel.SetDock(_hint, Dock.Bottom);
        panel.Children.Add(_hint);
        _list.BorderThickness = new Thickness(0);
        _list.Background = Brushes.Transparent;
        _list.MaxHeight = 240;
        _list.SelectionChanged += OnPick;
        ScrollViewer.SetVerticalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        // ScrollChanged is handled on the list because it bubbles up from the ListBox's internal
        // ScrollViewer.
        _list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScroll));
        panel.Children.Add(_list);

        _popup.Child = popupBorder;
        // With StaysOpen false, a click outside the popup closes it.
        _popup.StaysOpen = false;
        _popup.Placement = PlacementMode.Bottom;
        _popup.PlacementTarget = _button;
        _popup.AllowsTransparency = true;
        _popup.PopupAnimation = PopupAnimation.Fade;
    }

    private void OpenPopup()
    {
        // Makes the popup at least as wide as the button.
        _popup.MinWidth = _button.ActualWidth;
        _popup.IsOpen = true;
        // Every opening refetches page 1, so the options reflect the current parent context and
        // search text.
        _ = Reload();
        if (_searchable) _search.Focus();
    }

    /// <summary>
    /// Resetting _loading lets the new page-1 load start even while an older request is awaiting;
    /// the generation bump makes that older response be discarded.
    /// </summary>
    private async Task Reload() { _gen++; _loading = false; _page = 1; _list.Items.Clear(); await LoadPage(); }

    /// <summary>
    /// A second request while one is in flight is dropped rather than queued, so scrolling during
    /// a load does not fetch the same page twice or interleave pages. Reload supersedes a load in flight.
    /// </summary>
    private async Task LoadPage()
    {
        if (_loading) return;
        _loading = true; _hint.Text = "加载中…";
        int gen = _gen;
        // The keyword, current and size keys are written into the dictionary the callback returns,
        // overwriting any of those keys it already holds.
        var q = _extraQuery() ?? new Dictionary<string, string>();
        if (_searchable) q["keyword"] = _search.Text?.Trim() ?? "";
        q["current"] = _page.ToString(); q["size"] = "20";
        var res = await _svc.FetchOptionsAsync(_source, q);
        // A stale response after a Reload returns without touching _loading, the list or the hint,
        // since the newer load owns them.
        if (gen != _gen) return;
        _loading = false;
        // On failure, already loaded items stay in the list and _hasMore keeps its value from the
        // previous page.
        if (res is not { ValueKind: System.Text.Json.JsonValueKind.Object }) { _hint.Text = "加载失败"; return; }
        int got = 0;
        if (res.Value.TryGetProperty("options", out var opts) && opts.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var o in opts.EnumerateArray())
            {
                // Scalar keeps numbers as their raw JSON text, so 12.50 stays "12.50"; other kinds
                // give an empty value.
                string v = o.TryGetProperty("value", out var vv) ? Scalar(vv) : "";
                // A JSON null label falls back to the value.
                string l = o.TryGetProperty("label", out var ll) ? (ll.GetString() ?? v) : v;
                _list.Items.Add(new OptionItem(v, l)); got++;
            }
        // Only a literal true counts; a missing flag or any other kind ends paging.
        _hasMore = res.Value.TryGetProperty("hasMore", out var hm) && hm.ValueKind == System.Text.Json.JsonValueKind.True;
        // For example, 20 items with hasMore true shows the scroll prompt, while 7 items with
        // hasMore false shows the count 7.
        _hint.Text = _list.Items.Count == 0 ? "无匹配项" : (_hasMore ? "下滑加载更多…" : $"共 {_list.Items.Count} 项");
    }

    private async void OnScroll(object sender, ScrollChangedEventArgs e)
    {
        if (!_hasMore || _loading) return;
        // Triggers within 4 pixels of the bottom: an offset of 196 plus a viewport of 240 gives
        // 436, which meets an extent of 440 minus 4. The ExtentHeight check skips the empty list.
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 4 && e.ExtentHeight > 0) { _page++; await LoadPage(); }
    }

    private void OnPick(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedItem to null below raises SelectionChanged again, and this check makes
        // that second call return.
        if (_list.SelectedItem is not OptionItem it) return;
        CurrentValue = it.Value; CurrentLabel = it.Label;
        RenderButtonContent(false);
        // Clearing the selection lets the same item be picked again next time.
        _popup.IsOpen = false; _list.SelectedItem = null;
        Selected?.Invoke(it);
    }

    public void Clear()
    {
        CurrentValue = "";
        CurrentLabel = "";
        // Renders as not missing without consulting missingParent; call RefreshParentState
        // afterwards to restore the disabled look if needed.
        RenderButtonContent(false);
    }

    private static string Scalar(System.Text.Json.JsonElement v) => v.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => v.GetString() ?? "",
        System.Text.Json.JsonValueKind.Number => v.GetRawText(),
        _ => ""
    };
}
