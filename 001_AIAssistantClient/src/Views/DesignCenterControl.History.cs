/*
 * Builds the design center's two history views: a compact work wall and a full-history drawer,
 * both drawing on the shared _design.HistoryItems. Filter toggle buttons set a per-view filter
 * kind from their Tag, recheck the matching buttons and rebuild that view's panel. Each rebuild
 * filters items by output file extension, groups them under local-date headers and adds cards from
 * BuildHistoryCard. The drawer lays cards out in a WrapPanel at a fixed width and builds only
 * while ShowingHistory is true, while the wall uses a two-column UniformGrid. Refresh buttons spin
 * an icon and ask _design to fetch history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.Concurrent;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    /// <summary>
    /// Plays a one-off 0 to 360 degree spin on the refresh icon as feedback, then asks _design to
    /// fetch all history; this handler rebuilds no panel itself.
    /// </summary>
    private void BtnRefreshHistory_Click(object sender, RoutedEventArgs e)
    {
        // 旋转动画
        var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.6))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        RefreshRotate.BeginAnimation(RotateTransform.AngleProperty, anim);

        _design.FetchAllHistory();
    }

    private void BtnToggleHistory_Click(object sender, RoutedEventArgs e)
    {
        // Only flips the flag on _design; the drawer visibility and feed are set in
        // ApplyShowingHistory, not here.
        _design.ShowingHistory = !_design.ShowingHistory;
    }

    private void ApplyShowingHistory()
    {
        // The side history host is always kept collapsed. Toggling history opens or closes the
        // full-history drawer and rebuilds the output feed.
        HistoryHost.Visibility = Visibility.Collapsed; // 侧栏历史已移除
        FullHistoryDrawer.Visibility = _design.ShowingHistory ? Visibility.Visible : Visibility.Collapsed;
        // UpdateFullHistory reads ShowingHistory and returns early when it is false, so the flag
        // must already hold its new value; on opening the drawer is rebuilt, on closing it is left
        // as is.
        UpdateFullHistory();
        BuildOutputFeed();
    }

    private void BtnRefreshFullHistory_Click(object sender, RoutedEventArgs e)
    {
        var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.6))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        RefreshFullRotate.BeginAnimation(RotateTransform.AngleProperty, anim);

        _design.FetchAllHistory();
    }

    private void FullHistoryFilter_Click(object sender, RoutedEventArgs e)
    {
        // A sender that is not a ToggleButton is ignored; a missing or unknown Tag falls back to
        // All.
        if (sender is not ToggleButton btn) return;
        _fullHistoryFilter = (btn.Tag?.ToString()) switch
        {
            "Image" => HistoryFilterKind.Image,
            "Video" => HistoryFilterKind.Video,
            "Music" => HistoryFilterKind.Music,
            "Audio" => HistoryFilterKind.Audio,
            _ => HistoryFilterKind.All
        };
        // All five buttons are rechecked from the chosen kind so exactly one stays checked, even
        // after a click on the already checked button, which a ToggleButton would otherwise
        // uncheck.
        FullFilterAll.IsChecked = _fullHistoryFilter == HistoryFilterKind.All;
        FullFilterImage.IsChecked = _fullHistoryFilter == HistoryFilterKind.Image;
        FullFilterVideo.IsChecked = _fullHistoryFilter == HistoryFilterKind.Video;
        FullFilterMusic.IsChecked = _fullHistoryFilter == HistoryFilterKind.Music;
        FullFilterAudio.IsChecked = _fullHistoryFilter == HistoryFilterKind.Audio;
        UpdateFullHistory();
    }

    private void UpdateFullHistory()
    {
        // Nothing is built while the drawer is hidden; ApplyShowingHistory calls this again once
        // it opens.
        if (!_design.ShowingHistory) return;
        FullHistoryPanel.Children.Clear();

        var allItems = _design.HistoryItems;
        // Classifies by OutputUrl suffix, case-insensitively: .mp4 and .mov are video, .mp3 and
        // .m4a music, .wav, .ogg, .pcm and .aac audio, and Image is everything else. For example,
        // clip.MOV passes Video, while a .png or a .flac item lands under Image. All uses the
        // source collection itself rather than a filtered list.
        var filtered = _fullHistoryFilter switch
        {
            HistoryFilterKind.Image => allItems.Where(i => !i.OutputUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".pcm", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)).ToList(),
            HistoryFilterKind.Video => allItems.Where(i => i.OutputUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)).ToList(),
            HistoryFilterKind.Music => allItems.Where(i => i.OutputUrl.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)).ToList(),
            HistoryFilterKind.Audio => allItems.Where(i => i.OutputUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".pcm", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => allItems
        };

        // The empty-state glyph changes only for the Music filter; the empty panel shows when the
        // filtered set has no items.
        FullHistoryEmptyIcon.Text = _fullHistoryFilter == HistoryFilterKind.Music ? "\uE8D6" : "\uEB9F";
        FullHistoryEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 按日期分组
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);
        var groups = new Dictionary<string, List<DesignHistoryItem>>();
        var dateOrder = new List<string>();
        foreach (var item in filtered)
        {
            // CreatedAt is converted to local time before its date is taken, so headers follow the
            // user's calendar day. Today's and yesterday's items get the labels 今天 and 昨天; an
            // older item gets its month and day in M月d日 form.
            var d = item.CreatedAt.ToLocalTime().Date;
            string label = d == today ? "今天" : d == yesterday ? "昨天" : d.ToString("M月d日");
            // dateOrder records each label when it is first seen, so headers appear in the order
            // their first item occurs in the filtered list, and every item joins its label's
            // group.
            if (!groups.ContainsKey(label))
            {
                groups[label] = new List<DesignHistoryItem>();
                dateOrder.Add(label);
            }
            groups[label].Add(item);
        }

        // 不用 UniformGrid：里面项目会竖拉成同高，图片就沉在下半截。
        foreach (var dateKey in dateOrder)
        {
            // The first header gets a smaller top margin, 4 instead of 12, because nothing sits
            // above it.
            FullHistoryPanel.Children.Add(new TextBlock
            {
                Text = dateKey, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Br("TextTertiaryBrush"),
                Margin = new Thickness(2, dateKey == dateOrder[0] ? 4 : 12, 2, 6)
            });
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var item in groups[dateKey])
                wrap.Children.Add(BuildHistoryCard(item, filtered, 200));
            FullHistoryPanel.Children.Add(wrap);
        }
    }

    // ========== 作品墙 ==========
    private void HistoryFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton btn) return;
        // Mirrors FullHistoryFilter_Click but drives the wall's own filter field and buttons, so
        // the two views filter independently.
        _historyFilter = (btn.Tag?.ToString()) switch
        {
            "Image" => HistoryFilterKind.Image,
            "Video" => HistoryFilterKind.Video,
            "Music" => HistoryFilterKind.Music,
            "Audio" => HistoryFilterKind.Audio,
            _ => HistoryFilterKind.All
        };
        FilterAll.IsChecked = _historyFilter == HistoryFilterKind.All;
        FilterImage.IsChecked = _historyFilter == HistoryFilterKind.Image;
        FilterVideo.IsChecked = _historyFilter == HistoryFilterKind.Video;
        FilterMusic.IsChecked = _historyFilter == HistoryFilterKind.Music;
        FilterAudio.IsChecked = _historyFilter == HistoryFilterKind.Audio;
        UpdateHistory();
    }

    /// <summary>
    /// Rebuilds the work wall with the same filtering and date grouping as UpdateFullHistory, but
    /// runs whatever the value of ShowingHistory and reads _historyFilter instead.
    /// </summary>
    private void UpdateHistory()
    {
        HistoryPanel.Children.Clear();
        // The wall keeps one empty-state glyph for every filter, unlike the drawer, which swaps it
        // for Music.
        HistoryEmptyIcon.Text = "\uEB9F";
        
        var allItems = _design.HistoryItems;
        var filtered = _historyFilter switch
        {
            HistoryFilterKind.Image => allItems.Where(i => !i.OutputUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".pcm", StringComparison.OrdinalIgnoreCase) && !i.OutputUrl.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)).ToList(),
            HistoryFilterKind.Video => allItems.Where(i => i.OutputUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)).ToList(),
            HistoryFilterKind.Music => allItems.Where(i => i.OutputUrl.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)).ToList(),
            HistoryFilterKind.Audio => allItems.Where(i => i.OutputUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".pcm", StringComparison.OrdinalIgnoreCase) || i.OutputUrl.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => allItems
        };

        // The empty panel shows only when the current filter leaves no items.
        HistoryEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 按日期分组
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);
        var groups = new Dictionary<string, List<DesignHistoryItem>>();
        var dateOrder = new List<string>();
        foreach (var item in filtered)
        {
            // Same local-date labelling as the drawer: 今天, 昨天, or month and day for older items.
            var d = item.CreatedAt.ToLocalTime().Date;
            string label = d == today ? "今天" : d == yesterday ? "昨天" : d.ToString("M月d日");
            if (!groups.ContainsKey(label))
            {
                groups[label] = new List<DesignHistoryItem>();
                dateOrder.Add(label);
            }
            groups[label].Add(item);
        }

        foreach (var dateKey in dateOrder)
        {
            HistoryPanel.Children.Add(new TextBlock
            {
                Text = dateKey, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Br("TextTertiaryBrush"),
                Margin = new Thickness(2, dateKey == dateOrder[0] ? 4 : 12, 2, 6)
            });
            // Two equal columns per date group; cards are built with double.NaN instead of a fixed
            // width, and each header and grid pair is appended in dateOrder.
            var grid = new UniformGrid { Columns = 2 };
            foreach (var item in groups[dateKey])
                grid.Children.Add(BuildHistoryCard(item, filtered, double.NaN));
            HistoryPanel.Children.Add(grid);
        }
    }
}
