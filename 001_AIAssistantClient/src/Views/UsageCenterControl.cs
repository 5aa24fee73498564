using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 用量中心：今日原力与额度、今日调用明细、近 30 天每日用量。每次显示时重拉。
/// </summary>
public sealed class UsageCenterControl : UserControl
{
    private const int HistoryDays = 30;
    private readonly AppState _appState;
    private readonly ServerlessAPIClient _api;
    private readonly Func<Task> _refreshUsage;
    private readonly TextBlock _today = new() { FontSize = 16, FontWeight = FontWeights.SemiBold };
    private readonly StackPanel _calls = new();
    private readonly StackPanel _history = new();

    /// <param name="refreshUsage">侧栏的今日用量重拉（写 AppState.TokenStats）。</param>
    public UsageCenterControl(AppState appState, ServerlessAPIClient api, Func<Task> refreshUsage)
    {
        _appState = appState;
        _api = api;
        _refreshUsage = refreshUsage;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    _today,
                    new TextBlock { Text = "今日调用", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) },
                    _calls,
                    new TextBlock { Text = $"近 {HistoryDays} 天", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) },
                    _history,
                },
            },
        };
        IsVisibleChanged += async (_, e) => { if (e.NewValue is true) await RefreshAsync(); };
    }

    private async Task RefreshAsync()
    {
        var unionId = _appState.UserUnionId;
        if (string.IsNullOrEmpty(unionId)) { _today.Text = "登录后查看用量"; return; }
        try
        {
            await _refreshUsage();
            if (_appState.TokenStats is { } stats)
            {
                _today.Text = stats.HasDailyLimit
                    ? $"今日已用 {stats.TodayForceUsed:N0} / {stats.DailyForceLimit:N0} 原力"
                    : $"今日已用 {stats.TodayForceUsed:N0} 原力";
            }
            var (detailEnabled, records) = await _api.GetTodayCallsAsync(unionId);
            _calls.Children.Clear();
            if (!detailEnabled) _calls.Children.Add(Line("当前团队未开放调用明细"));
            foreach (var r in records) _calls.Children.Add(Line($"{r.DisplayTime}  {r.DisplayName}  {r.ForceText}"));
            var days = await _api.GetUsageHistoryAsync(unionId, HistoryDays);
            _history.Children.Clear();
            foreach (var d in days.OrderByDescending(d => d.DateValue))
                _history.Children.Add(Line($"{d.Date}  {d.Force:N0} 原力  ¥{d.Cny:0.00}  {d.CallCount} 次"));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Usage] 拉取用量失败: {ex.Message}");
            _today.Text = "用量暂时拉取失败，请稍后再试";
        }
    }

    private static TextBlock Line(string text) => new() { Text = text, Margin = new Thickness(0, 2, 0, 2) };
}
