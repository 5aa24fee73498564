using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 场景馆：分页列出技能卡片；「用」交给宿主（在对话里用 / 直接用）。
/// </summary>
public sealed class SceneHallControl : UserControl
{
    private const int PageSize = 20;
    private readonly ServerlessAPIClient _api;
    private readonly StackPanel _list = new() { Margin = new Thickness(16) };
    private readonly Button _more = new() { Content = "加载更多", Margin = new Thickness(16, 0, 16, 16), Visibility = Visibility.Collapsed };
    private readonly TextBlock _status = new() { Margin = new Thickness(16, 16, 16, 0) };
    private int? _nextCursor = 0;
    private bool _loading;

    /// <summary>(条目, 是否在对话中使用)。</summary>
    public event EventHandler<(SceneHallItem Item, bool UseInChat)>? UseRequested;

    public SceneHallControl(ServerlessAPIClient api)
    {
        _api = api;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        _more.Click += async (_, _) => await LoadPageAsync();
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { _status, _list, _more } },
        };
        Loaded += async (_, _) => { if (_list.Children.Count == 0) await LoadPageAsync(); };
    }

    /// <summary>切换团队：清空，下次可见时按新团队重拉。</summary>
    public void ResetForTenantSwitch()
    {
        _list.Children.Clear();
        _nextCursor = 0;
        _more.Visibility = Visibility.Collapsed;
        if (IsLoaded) _ = LoadPageAsync();
    }

    private async Task LoadPageAsync()
    {
        if (_loading || _nextCursor is not { } cursor) return;
        _loading = true;
        _status.Text = "正在加载…";
        try
        {
            var page = await _api.GetSceneHallCatalogAsync(PageSize, cursor, forceReload: cursor == 0);
            if (page == null) { _status.Text = "场景馆暂时打不开，请稍后再试。"; return; }
            foreach (var item in page.Items) _list.Children.Add(BuildCard(item));
            _nextCursor = page.NextCursor;
            _status.Text = _list.Children.Count == 0 ? "暂无可用技能" : "";
        }
        catch (Exception ex)
        {
            Logger.Warn($"[SceneHall] 拉取目录失败: {ex.Message}");
            _status.Text = "场景馆暂时打不开，请稍后再试。";
        }
        finally
        {
            _loading = false;
            _more.Visibility = _nextCursor != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private FrameworkElement BuildCard(SceneHallItem item)
    {
        var inChat = new Button { Content = "在对话中使用", Margin = new Thickness(0, 0, 8, 0) };
        var use = new Button { Content = item.Locked ? "未开通" : "使用" };
        inChat.Click += (_, _) => UseRequested?.Invoke(this, (item, true));
        use.Click += (_, _) => UseRequested?.Invoke(this, (item, false));
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = $"{item.Category} · 使用 {item.UsageText}", Opacity = 0.6 },
                    new TextBlock { Text = item.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) },
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { inChat, use } },
                },
            },
        };
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return card;
    }
}
