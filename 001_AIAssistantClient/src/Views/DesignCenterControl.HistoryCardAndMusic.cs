/*
 * Builds the thumbnail cards of the design history and handles the music panel's tabs, lyrics box
 * and format picker. BuildHistoryCard chooses the card body from the output URL's suffix, stacks
 * the overlays, and wires selection, preview, copy, download and drag on each card. Only one card
 * is highlighted at a time: each card's click clears the border of the card in
 * _selectedHistoryCard, then records itself there and in _design.SelectedHistoryItem. The music
 * handlers keep the lyrics box within a limit that depends on whether the cover capability is
 * selected.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The snapshot is the list the preview window pages through. A NaN width leaves the width to
    /// the parent layout, while the height is fixed at 180.
    /// </summary>
    private Border BuildHistoryCard(DesignHistoryItem item,
        IReadOnlyList<DesignHistoryItem> snapshot, double cardWidth = double.NaN)
    {
        // Only the URL suffix decides the media kind, and the two suffix lists share no entry, so
        // a URL is never both video and audio.
        bool isVideo = item.OutputUrl.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                    || item.OutputUrl.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);
        bool isAudio = item.OutputUrl.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                    || item.OutputUrl.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)
                    || item.OutputUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                    || item.OutputUrl.EndsWith(".aac", StringComparison.OrdinalIgnoreCase);
        // A result with two or more output URLs shows as a grid. A null list counts as zero, so it
        // falls through to the single-image path.
        bool isGroup = (item.OutputUrls?.Count ?? 0) >= 2;
        // 视频/音频：缩略图优先，没有则显示图标占位；图片：原图
        string? displayUrl = (isVideo || isAudio) ? item.ThumbnailUrl : item.OutputUrl;
        // Only images get a fallback: if the full image fails to load, LoadFeedImage can use the
        // thumbnail instead.
        string? fallbackUrl = (isVideo || isAudio) ? null : item.ThumbnailUrl;
        var card = new Border
        {
            Height = 180,
            Margin = new Thickness(3), CornerRadius = new CornerRadius(6),
            ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Hand,
            Background = Br("SurfaceDimBrush"),
        };
        // Width is set only when a value was passed, so NaN never overrides the layout's own
        // sizing.
        if (!double.IsNaN(cardWidth)) card.Width = cardWidth;

        UIElement content;
        if (isGroup)
        {
            var grid4 = new System.Windows.Controls.Primitives.UniformGrid
            {
                Rows = 2, Columns = 2, Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0))
            };
            // At most four URLs fill the 2×2 grid. With 6 URLs only the first four show; with 3,
            // the fourth cell stays an empty tinted border.
            var urls = item.OutputUrls!.Take(4).ToList();
            for (int i = 0; i < 4; i++)
            {
                var cellImg = new Image { Stretch = Stretch.UniformToFill };
                if (i < urls.Count)
                {
                    var u = urls[i];
                    // The image for each cell is fetched at 240 pixels and is not awaited, so the
                    // card returns right away and the cells fill in as downloads finish.
                    _ = ThumbnailDiskCache.FetchAndCacheAsync(u, 240).ContinueWith(t =>
                    {
                        // A null result leaves that cell blank and keeps its background.
                        if (t.Result == null) return;
                        // The continuation can run off the UI thread, so the Image source is set
                        // through the Dispatcher.
                        Dispatcher.Invoke(() => cellImg.Source = t.Result);
                    });
                }
                grid4.Children.Add(new Border
                {
                    ClipToBounds = true, Margin = new Thickness(1),
                    Background = new SolidColorBrush(Color.FromArgb(48, 34, 34, 34)),
                    Child = cellImg
                });
            }
            content = grid4;
        }
        else if (displayUrl != null)
        {
            var thumbImg = new Image { Stretch = Stretch.Uniform };
            // Images load the full output with the thumbnail as fallback; video and audio load
            // only their thumbnail.
            LoadFeedImage(thumbImg, displayUrl, fallbackUrl);
            content = thumbImg;
        }
        else
        {
            // This placeholder glyph is used when a video or audio result has no thumbnail URL.
            // Audio uses a different colour from the other kinds.
            content = new TextBlock
            {
                Text = isVideo ? "\uE768" : isAudio ? "\uE8D6" : "\uEB9F",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 28,
                Foreground = isAudio
                    // 音符占位用橙色
                    ? new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0x6B, 0x35))
                    : new SolidColorBrush(Color.FromArgb(0x60, 0xBB, 0xBB, 0xBB)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        // 底部信息覆盖层（始终可见，梯度遮罩）
        var infoBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(7, 0, 7, 5) };
        // Only video cards get the small badge in front of the capability name.
        if (isVideo)
        {
            infoBar.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Bottom,
                Child = new TextBlock { Text = "\uE768", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9, Foreground = Brushes.White }
            });
        }
        infoBar.Children.Add(new TextBlock
        {
            Text = item.CapabilityName, FontSize = 10, FontWeight = FontWeights.Normal,
            Foreground = new SolidColorBrush(Color.FromArgb(0xE5, 0xFF, 0xFF, 0xFF)),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Bottom
        });

        var gradBar = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom, Height = 32,
            Background = new LinearGradientBrush(
                Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0x8C, 0, 0, 0),
                new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)),
            Child = infoBar
        };
        // The URL is captured once so the buttons, the menu items and their lambdas all act on the
        // same output URL.
        var url = item.OutputUrl;
        var openBtn = CreateIconButton("\uE8A7");
        var copyBtn = CreateIconButton("\uE8C8");
        // Marking the event handled stops it from bubbling to the card's own left-button handler.
        // Without that, pressing the button would also select the card and open the preview.
        openBtn.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // UseShellExecute is needed for a URL to open in the system's default handler instead
            // of being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        };
        copyBtn.MouseLeftButtonDown += (_, e) => { e.Handled = true; ClipboardHelper.TrySetText(url); };
        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        actionRow.Children.Add(openBtn);
        actionRow.Children.Add(new Border { Width = 6 });
        actionRow.Children.Add(copyBtn);
        // The star column gives the date all free width and pushes the auto-sized button row to
        // the right edge.
        var metaGrid = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 左：日期
        var dateText = new TextBlock
        {
            Text = item.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd"),
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(dateText, 0);
        Grid.SetColumn(actionRow, 1);
        metaGrid.Children.Add(dateText);
        metaGrid.Children.Add(actionRow);

        var promptRow = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 8, 8)
        };
        // The prompt text is added only when there is one. Its MaxHeight of 32 limits the wrapped
        // text to about two small lines before the ellipsis.
        if (!string.IsNullOrEmpty(item.Prompt))
            promptRow.Children.Add(new TextBlock
            {
                Text = item.Prompt, FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 32,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
        promptRow.Children.Add(metaGrid);
        // The overlay starts collapsed and is shown only while the mouse is over the card, so the
        // prompt, date and buttons appear on hover.
        var hoverOverlay = new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = new LinearGradientBrush(
                Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0xA9, 0, 0, 0),
                new System.Windows.Point(0, 0.3), new System.Windows.Point(0, 1)),
            Visibility = Visibility.Collapsed,
            Child = promptRow
        };

        // 选中高亮叠层
        var selOverlay = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2),
            BorderBrush = System.Windows.Media.Brushes.Transparent
        };

        // The order of the children matters. Later children draw on top, and the click handler
        // finds the selection border as the last Border in this grid, so selOverlay has to stay
        // the last child added.
        var inner = new Grid();
        inner.Children.Add(content);
        inner.Children.Add(gradBar);
        inner.Children.Add(hoverOverlay);
        inner.Children.Add(selOverlay);
        card.Child = inner;

        card.MouseEnter += (_, _) => hoverOverlay.Visibility = Visibility.Visible;
        card.MouseLeave += (_, _) => hoverOverlay.Visibility = Visibility.Collapsed;

        // 构造完成后，若已选中则即时应用选中样式
        if (_design.SelectedHistoryItem?.Id == item.Id)
        {
            // When a card is rebuilt for the item that is already selected, it gets its highlight
            // and becomes the current card, so the highlight survives a list refresh. The border
            // uses the capability's accent colour, or #4176E6 when no capability is selected.
            selOverlay.BorderBrush = new SolidColorBrush(HexToColor(_selectedCap?.GroupAccentHex ?? "#4176E6"));
            _selectedHistoryCard = card;
        }

        // 左键：选中 + 打开大图预览（支持上下条目切换）
        var capItem = item;
        // Set on press and cleared on release or when a drag starts, so the preview opens only for
        // a press and release that stayed a click.
        bool previewPending = false;
        card.MouseLeftButtonDown += (_, e) =>
        {
            // Clears the border of the previously selected card, which may belong to an older list
            // that has since been rebuilt.
            if (_selectedHistoryCard is { } prev && prev.Child is Grid prevGrid)
            {
                // LastOrDefault relies on selOverlay being the last Border child in each card's
                // grid.
                var prevOverlay = prevGrid.Children.OfType<Border>().LastOrDefault();
                if (prevOverlay != null)
                    prevOverlay.BorderBrush = System.Windows.Media.Brushes.Transparent;
            }
            selOverlay.BorderBrush = new SolidColorBrush(HexToColor(_selectedCap?.GroupAccentHex ?? "#4176E6"));
            _selectedHistoryCard = card;
            _design.SelectedHistoryItem = capItem;

            // Every left click, single or double, opens the preview on release, unless it became a drag.
            if (e.ClickCount >= 1) previewPending = true;
        };
        // The preview opens on release, not on press, so the drag handler has a chance to cancel
        // it first.
        card.MouseLeftButtonUp += (_, _) =>
        {
            if (previewPending)
            {
                previewPending = false;
                // The item is found by Id in the snapshot. If it is no longer there, the preview
                // starts at index 0.
                var idx = snapshot.ToList().FindIndex(x => x.Id == capItem.Id);
                if (idx < 0) idx = 0;
                // ShowDialog is modal, so this handler waits here until the preview window is
                // closed.
                var preview = new DesignHistoryPreviewWindow(snapshot, idx, _design.FetchSubtitleAsync)
                {
                    Owner = System.Windows.Window.GetWindow(this),
                    CanvasService = CanvasServiceIfCanvasEnabled,
                    QuickAction = (prompt, auto) => PreviewQuickAction(prompt, auto)
                };
                preview.ShowDialog();
            }
        };

        // 右键菜单
        var ctx = new ContextMenu();
        var miOpen = new MenuItem { Header = "在浏览器中打开" };
        miOpen.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        var miCopy = new MenuItem { Header = "复制链接" };
        miCopy.Click += (_, _) => ClipboardHelper.TrySetText(url);
        var separator = new Separator();
        var miDownload = new MenuItem { Header = "下载到本地…" };
        // Download first asks for a format or a path, so it is handled by DownloadFromContext
        // instead of inline.
        miDownload.Click += (_, _) => DownloadFromContext(url);
        ctx.Items.Add(miOpen); ctx.Items.Add(miCopy); ctx.Items.Add(separator); ctx.Items.Add(miDownload);
        card.ContextMenu = ctx;

        // 拖出保存（图片允许，视频/音频跳过）
        if (!isVideo && !isAudio)
        {
            System.Windows.Point dragStart = default;
            bool tracking = false;
            // The Preview (tunnelling) event fires before the card's own MouseLeftButtonDown
            // handler, so the start point is recorded even when a hover button handles the click.
            card.PreviewMouseLeftButtonDown += (_, e) =>
            {
                dragStart = e.GetPosition(card);
                tracking = true;
            };
            card.PreviewMouseLeftButtonUp += (_, _) => { tracking = false; };
            card.PreviewMouseMove += (_, e) =>
            {
                if (!tracking) return;
                var pos = e.GetPosition(card);
                // A drag starts only after the pointer moves past the system minimum drag distance
                // on either axis. Smaller movements still count as a click.
                if (Math.Abs(pos.X - dragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(pos.Y - dragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    tracking = false;
                    // Clearing the pending flag stops the button release at the end of the drag
                    // from opening the preview.
                    previewPending = false;
                    var data = new DataObject(DataFormats.UnicodeText, item.OutputUrl);
                    // The drag carries the output URL as plain Unicode text and offers only Copy.
                    // DoDragDrop blocks until the drop ends.
                    DragDrop.DoDragDrop(card, data, DragDropEffects.Copy);
                }
            };
        }

        return card;
    }

    /// <summary>
    /// Video and audio are saved as they are; images first go through a format choice.
    /// </summary>
    private void DownloadFromContext(string url)
    {
        // This suffix list matches the card's, so an .aac URL is treated as audio here.
        bool isAudio = url.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                    || url.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                    || url.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)
                    || url.EndsWith(".aac", StringComparison.OrdinalIgnoreCase);
        bool isVideo  = !isAudio && (url.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                   || url.EndsWith(".mov", StringComparison.OrdinalIgnoreCase));
        // The format dialog is shown only for images. A null result means the user cancelled, and
        // the method then stops before the save dialog.
        string? fmt = (isVideo || isAudio) ? null : DownloadFormatDialog.Show(System.Windows.Window.GetWindow(this));
        if (!isVideo && !isAudio && fmt == null) return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存文件",
            Filter = isVideo ? "MP4 视频|*.mp4"
                   : isAudio ? "MP3 音频|*.mp3"
                   : $"{fmt!.ToUpper()} 图片|*.{fmt}",
            FileName = isVideo ? "output.mp4"
                     : isAudio ? "output.mp3"
                     : $"syneren-result.{fmt}"
        };
        // Anything but a confirmed save ends the method without downloading.
        if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;

        // A non-null format appears only on the image path, so it alone chooses export over a
        // direct download. Neither call is awaited.
        if (fmt != null)
            ExportImageAsync(url, fmt, dlg.FileName);
        else
            DownloadAndSaveAsync(url, dlg.FileName);
    }

    /// <summary>
    /// The cover capability has its own lyrics and prompt limits; all other capabilities use the
    /// general music limits.
    /// </summary>
    private bool IsMusicCover => _selectedCap?.Id == "music_cover";
    private int MusicLyricsLimit => IsMusicCover ? MusicCoverLyricsMax : MusicLyricsMax;
    private int MusicPromptLimit => IsMusicCover ? MusicCoverPromptMax : MusicPromptMax;

    /// <summary>
    /// Switches the music capability from the Tag of the clicked tab.
    /// </summary>
    private void MusicTab_Click(object sender, RoutedEventArgs e)
    {
        // Only ToggleButtons whose Tag is a capability Id string are handled.
        if (sender is not ToggleButton tb || tb.Tag is not string capId) return;
        // 生成中 / 已选中时不响应切换（生成中的上下文要保留）
        if (_selectedCap?.Id == capId || _design.IsSingleCanvasGenerating)
        {
            // A ToggleButton flips its own IsChecked before this runs, so both tabs are set back
            // to match the capability that is really selected. Otherwise clicking the active tab
            // would uncheck it.
            MusicTabFromText.IsChecked = _selectedCap?.Id == "music_from_text";
            MusicTabCover.IsChecked = _selectedCap?.Id == "music_cover";
            return;
        }
        // An unknown Id matches no capability and leaves the selection unchanged.
        var cap = DesignCapability.All.FirstOrDefault(c => c.Id == capId);
        if (cap != null) SelectCapability(cap);
    }

    private void ChkMusicLyricsEnabled_Changed(object sender, RoutedEventArgs e)
    {
        bool on = ChkMusicLyricsEnabled.IsChecked == true;
        MusicLyricsInputPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Clear raises TextChanged, which updates the counter.
        if (!on) MusicLyricsBox.Clear();   // 取消开关即丢弃草稿
        // Re-evaluates the generate button, since turning lyrics on or off can change whether
        // input is complete.
        RefreshGenerateButton();
    }

    private void MusicLyricsBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The limit is read on every change because it depends on the currently selected
        // capability.
        int limit = MusicLyricsLimit;
        if (MusicLyricsBox.Text.Length > limit)
        {
            // 超限硬截断
            int caret = MusicLyricsBox.CaretIndex;
            // Setting Text raises TextChanged again, but the new length is within the limit, so
            // the second pass does not truncate again.
            MusicLyricsBox.Text = MusicLyricsBox.Text[..limit];
            // Replacing the text resets the caret, so its old position is restored but clamped.
            // With a limit of 100 and a paste ending at 120, the caret lands at 100.
            MusicLyricsBox.CaretIndex = Math.Min(caret, limit);
        }
        UpdateMusicLyricsCounter();
    }

    private void UpdateMusicLyricsCounter()
    {
        // The guard lets this run before the counter element exists.
        if (MusicLyricsCounter == null) return;
        // Shows the count against the current limit, for example 42/100.
        MusicLyricsCounter.Text = $"{MusicLyricsBox.Text.Length}/{MusicLyricsLimit}";
    }

    private void MusicFormatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before MusicPcmHint is
        // assigned.
        if (MusicPcmHint == null) return;
        // With no selection the format counts as mp3, so the hint is hidden.
        string fmt = MusicSelectedTag(MusicFormatCombo, "mp3");
        MusicPcmHint.Visibility = fmt == "pcm" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the selected ComboBoxItem's string Tag. It returns the fallback when nothing is
    /// selected, when the item is not a ComboBoxItem, or when its Tag is not a string.
    /// </summary>
    private static string MusicSelectedTag(System.Windows.Controls.ComboBox combo, string fallback)
        => (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? fallback;

    /// <summary>
    /// Parses the selected item's Tag as an integer. A Tag of "30" gives 30; a missing or
    /// non-numeric Tag gives the fallback.
    /// </summary>
    private static int MusicSelectedInt(System.Windows.Controls.ComboBox combo, int fallback)
        => int.TryParse((combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string, out int v) ? v : fallback;

    /// <summary>
    /// 智能歌词：按提示词生成符合音乐风格的歌词草稿；失败给明确原因。
    /// </summary>
    private async void BtnSmartLyrics_Click(object sender, RoutedEventArgs e)
    {
        string prompt = PromptBox.Text.Trim();
        // An empty prompt is rejected before the button is disabled, so nothing needs restoring on
        // that path.
        if (string.IsNullOrEmpty(prompt))
        {
            ShowMusicLyricsError("请先描述音乐风格，AI 将自动创作歌词");
            return;
        }
        MusicLyricsError.Visibility = Visibility.Collapsed;
        // Disabling the button while awaiting prevents overlapping lyric requests.
        BtnSmartLyrics.IsEnabled = false;
        BtnSmartLyrics.Content = "创作中…";
        try
        {
            string lyrics = await _design.GenerateLyricsAsync(prompt);
            // A blank result counts as a failure. The return inside try still runs the finally
            // block that restores the button.
            if (string.IsNullOrWhiteSpace(lyrics))
            {
                ShowMusicLyricsError("歌词生成失败，请稍后重试");
                return;
            }
            int limit = MusicLyricsLimit;
            // Long results are cut to the current limit. Assigning Text raises TextChanged, which
            // refreshes the counter.
            MusicLyricsBox.Text = lyrics.Length > limit ? lyrics[..limit] : lyrics;
        }
        catch (Exception ex)
        {
            // Only DesignApiException messages reach the user as they are; any other error shows
            // the generic retry text.
            ShowMusicLyricsError(ex is DesignApiException ? ex.Message : "歌词生成失败，请稍后重试");
        }
        finally
        {
            BtnSmartLyrics.IsEnabled = true;
            BtnSmartLyrics.Content = "✨ 智能歌词";
        }
    }

    private void ShowMusicLyricsError(string msg)
    {
        MusicLyricsError.Text = msg;
        MusicLyricsError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns null when the file passes, or a message to show when it fails.
    /// </summary>
    private static string? ValidateMusicRefAudio(string path)
    {
        // The extension is lowercased before lookup, so "Song.MP3" is checked as ".mp3".
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (Array.IndexOf(MusicRefAudioExts, ext) < 0)
            return "不支持的音频格式（支持 mp3 / wav / flac）";
        try
        {
            // If the file's length cannot be read, the exception is swallowed and the size check
            // is skipped, so the method goes on to return null.
            if (new FileInfo(path).Length > MusicRefAudioMaxBytes)
                return "参考音频不能超过 50MB";
        }
        catch { }
        return null;
    }
}
