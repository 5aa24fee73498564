/*
 * Handles the audio and video parts of the design panel: it uploads voice reference audio and a
 * reference image, plays a generated audio result with word-by-word subtitle highlighting, lists
 * audio history, uploads a custom last frame for video, and reacts to the video option combos.
 * Uploads run off the UI thread and post their results back through Dispatcher.Invoke or an
 * awaited continuation before touching controls or the shared lists. Playback depends on
 * BuildSubtitleWords filling _currentWords and _wordBlocks before StartSubtitleTimer begins
 * polling them. _isUploadingAudioRef and the upload sequence counter are shared between the upload
 * paths and the clear button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl
{
    /// <summary>
    /// Generation counter for reference image uploads. Each pick and each clear increments it, and
    /// a finished upload applies its result only if the value it captured still matches, so only
    /// the latest pick can change the UI.
    /// </summary>
    private int _audioRefImageUploadSeq;
    // ───────────────────────────────────────────────────────────
    //  [1] 音色库 & 音频参考（声音克隆）
    // ───────────────────────────────────────────────────────────

    private void HandleAudioRefPicked(string path)
    {
        // Picks beyond AudioMaxRefs are dropped without a message; the empty drop area is also
        // hidden at that count, so normally this is not reached.
        if (_audioRefs.Count >= AudioMaxRefs) return;

        var fileName = Path.GetFileName(path);
        // The flag is raised before RefreshGenerateButton so that the button state already
        // reflects the pending upload.
        _isUploadingAudioRef = true;
        RefreshGenerateButton();

        // Reading and uploading run on the thread pool. Any exception from either step, such as a
        // missing file or a network error, is turned into a null URL instead of escaping the task.
        _ = Task.Run(async () =>
        {
            string? url;
            try
            {
                var data = await System.IO.File.ReadAllBytesAsync(path);
                // The content type is always sent as audio/mpeg, whatever the file's extension.
                url = await _design.UploadToOSSAsync(data, fileName, "audio/mpeg");
            }
            catch
            {
                url = null;
            }

            // The list and the controls belong to the UI thread, so the result is applied there.
            // Every completion lands here; there is no sequence check like the one for the
            // reference image.
            Dispatcher.Invoke(() =>
            {
                _isUploadingAudioRef = false;
                if (url != null)
                {
                    // References are appended in the order their uploads finish, which sets the
                    // serial numbers shown on the chips.
                    _audioRefs.Add((url, fileName));
                }
                else
                {
                    AIAssistantClient.Services.MessageBoxHelper.Show(DesignCenterStrings.AudioRefAudioUploadFailed,
                        DesignCenterStrings.ImageUploadFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                RebuildAudioRefList();
                RefreshGenerateButton();
            });
        });
    }

    /// <summary>
    /// Rebuilds all chips from _audioRefs. Serial numbers come from list position, so after a
    /// removal the rest renumber: with three references, removing the second leaves chips numbered
    /// 1 and 2.
    /// </summary>
    private void RebuildAudioRefList()
    {
        AudioRefAudioList.Children.Clear();
        bool hasAny = _audioRefs.Count > 0;
        // The drop area stays visible until the list reaches AudioMaxRefs, then it is collapsed so
        // no further reference can be added through it.
        AudioRefAudioEmpty.Visibility = _audioRefs.Count >= AudioMaxRefs ? Visibility.Collapsed : Visibility.Visible;

        for (int i = 0; i < _audioRefs.Count; i++)
        {
            var (url, fileName) = _audioRefs[i];
            int serialNo = i + 1;
            var chip = BuildAudioTokenChip(serialNo, fileName, () =>
            {
                // The chip finds its entry by URL, not by the index it was built with, because the
                // list may have changed since then. Only the first entry with that URL is removed.
                int idx = _audioRefs.FindIndex(x => x.Url == url);
                if (idx >= 0) _audioRefs.RemoveAt(idx);
                RebuildAudioRefList();
                RefreshGenerateButton();
            });
            chip.Margin = new Thickness(0, 0, 0, 6);
            AudioRefAudioList.Children.Add(chip);
        }

        // With no references the list panel collapses entirely.
        AudioRefAudioList.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnPickAudioRefImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
            Title = "选择参考图"
        };
        // The dialog is owned by the containing window, so it stays modal to it.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            HandleAudioRefImagePicked(dlg.FileName);
        }
    }

    private void AudioRefImage_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped file is used; a drop that carries no file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            HandleAudioRefImagePicked(files[0]);
    }

    private void HandleAudioRefImagePicked(string path)
    {
        var fileName = Path.GetFileName(path);
        // The old URL is cleared at once, so while the new image uploads no stale URL remains set.
        _audioRefImageUrl = null;
        // Captures this pick's generation. Example: picking A gives seq 1 and picking B gives seq
        // 2; when A finishes, 1 differs from 2 and its result is dropped.
        var seq = ++_audioRefImageUploadSeq;
        // The name and preview appear immediately, before the upload has finished.
        AudioRefImageNameText.Text = fileName;
        AudioRefImagePlaceholder.Visibility = Visibility.Collapsed;
        AudioRefImagePreview.Visibility = Visibility.Visible;
        _isUploadingAudioRef = true;
        RefreshGenerateButton();

        _ = Task.Run(async () =>
        {
            string? url;
            try
            {
                var data = await System.IO.File.ReadAllBytesAsync(path);
                // The content type is always image/jpeg, even for PNG, WebP or BMP files.
                url = await _design.UploadToOSSAsync(data, fileName, "image/jpeg");
            }
            catch
            {
                url = null;
            }

            Dispatcher.Invoke(() =>
            {
                // A stale completion returns before clearing _isUploadingAudioRef, because that
                // flag now belongs to the newer upload or to a later clear.
                if (seq != _audioRefImageUploadSeq) return;
                _isUploadingAudioRef = false;
                if (url != null)
                {
                    _audioRefImageUrl = url;
                }
                else
                {
                    // On failure _audioRefImageUrl stays null and the placeholder comes back, so
                    // the picked image looks unselected again.
                    AIAssistantClient.Services.MessageBoxHelper.Show(DesignCenterStrings.Audio_AvatarUploadFailed,
                        DesignCenterStrings.ImageUploadFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
                    // 上传失败：恢复占位
                    AudioRefImagePlaceholder.Visibility = Visibility.Visible;
                    AudioRefImagePreview.Visibility = Visibility.Collapsed;
                }
                RefreshGenerateButton();
            });
        });
    }

    private void AudioRefImageClear_Click(object sender, RoutedEventArgs e)
    {
        _audioRefImageUrl = null;
        // Clearing also drops the uploading flag; an upload still running is ignored when it
        // finishes.
        _isUploadingAudioRef = false;
        // Bumping the counter makes any upload still in flight fail the sequence check, so it
        // cannot bring back the preview or set a URL.
        _audioRefImageUploadSeq++;
        AudioRefImagePlaceholder.Visibility = Visibility.Visible;
        AudioRefImagePreview.Visibility = Visibility.Collapsed;
        RefreshGenerateButton();
    }

    // ───────────────────────────────────────────────────────────
    //  [2] 语音生成设置（语速/音量/音调 本地化滑块）
    // ───────────────────────────────────────────────────────────

    private void AudioSpeechRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label can still be null when the handler runs while the XAML is loading, before that
        // element has been created.
        if (AudioSpeechRateValue is null) return;
        // The cast truncates toward zero: 3.7 shows as 3 and -2.5 as -2.
        AudioSpeechRateValue.Text = ((int)e.NewValue).ToString();
    }

    private void AudioLoudnessRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (AudioLoudnessRateValue is null) return;
        AudioLoudnessRateValue.Text = ((int)e.NewValue).ToString();
    }

    private void AudioPitchRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (AudioPitchRateValue is null) return;
        AudioPitchRateValue.Text = ((int)e.NewValue).ToString();
    }

    // ───────────────────────────────────────────────────────────
    //  [3] 音频结果展示 / 播放
    // ───────────────────────────────────────────────────────────

    /// <summary>展示音频播放器 + 字幕同步</summary>
    private void ShowAudioPlayerInCanvas(AudioTaskResult result)
    {
        // Every other output view and toolbar is hidden first, so only the audio player shows in
        // the canvas.
        OutputMultiGrid.Visibility = Visibility.Collapsed;
        OutputImage.Visibility = Visibility.Collapsed;
        OutputVideo.Visibility = Visibility.Collapsed;
        OutputAudio.Visibility = Visibility.Collapsed;
        OutputAudioPlayer.Visibility = Visibility.Visible;
        DecomposeToolbar.Visibility = Visibility.Collapsed;
        NormalOutputToolbar.Visibility = Visibility.Visible;
        PersonWarningBar.Visibility = Visibility.Collapsed;
        NextStepPanel.Visibility = Visibility.Collapsed;

        PlayAudioResult(result);
        ShowOutputState(false, false, false, true, false);
    }

    /// <summary>核心播放方法：加载音频 + 构建字幕 + 启动计时器</summary>
    private void PlayAudioResult(AudioTaskResult result)
    {
        // The last output URL is set even when OutputUrl is null, replacing any earlier value.
        _lastOutputUrl = result.OutputUrl;

        OutputAudioPlayerTitle.Text = "音频已生成";
        // Metadata parts are joined with a dot separator. For example, a duration of 12.34, format
        // "mp3" and two speakers give "12.3s  ·  MP3  ·  2 个音色"; missing parts are simply left
        // out.
        var metaParts = new List<string>();
        if (result.AudioDurationS.HasValue)
            metaParts.Add($"{result.AudioDurationS.Value:F1}s");
        if (!string.IsNullOrEmpty(result.OutputFormat))
            metaParts.Add(result.OutputFormat.ToUpperInvariant());
        if ((result.Speakers?.Count ?? 0) > 0)
            metaParts.Add($"{result.Speakers!.Count} 个音色");
        OutputAudioPlayerMeta.Text = string.Join("  ·  ", metaParts);

        // Subtitle blocks must exist before the timer starts, because each tick indexes
        // _wordBlocks in step with _currentWords.
        BuildSubtitleWords(result.Subtitle);

        try
        {
            if (result.OutputUrl != null)
            {
                // A malformed URL throws here; the exception is only logged, so the player shows
                // its title and subtitles with nothing playing. With a null OutputUrl nothing is
                // loaded and the timer is not started.
                AudioMedia.Source = new Uri(result.OutputUrl);
                AudioMedia.Position = TimeSpan.Zero;
                AudioMedia.Play();
                _audioIsPlaying = true;
                AudioPlayPauseIcon.Text = "\uE769";
                StartSubtitleTimer();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[Audio] 播放失败: {ex.Message}");
        }
    }

    /// <summary>从后端字幕构造"字幕流"UI（一个 TextBlock 一个词，等待高亮）</summary>
    private void BuildSubtitleWords(AudioSubtitle? subtitle)
    {
        // All highlight state is reset. A _lastHighlightIndex of -1 makes the first tick that
        // finds a word repaint the blocks.
        SubtitleHost.Children.Clear();
        _wordBlocks.Clear();
        _lastHighlightIndex = -1;
        _currentWords = subtitle?.AllWords ?? [];

        // Without word timings, one wrapped block shows the full subtitle text if there is any;
        // otherwise it shows a hint in the tertiary colour, and no word blocks are created.
        if (_currentWords.Count == 0)
        {
            SubtitleHost.Children.Add(new TextBlock
            {
                Text = (subtitle?.Text is { Length: > 0 } full)
                    ? full
                    : "本次未开启字级字幕。可在「生成设置」勾选字幕后重新生成。",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = App.UiFontFamily,
                Foreground = Br((subtitle?.Text is { Length: > 0 }) ? "TextPrimaryBrush" : "TextTertiaryBrush")
            });
            return;
        }

        foreach (var w in _currentWords)
        {
            // Exactly one block per word, added in the same order, so index i in _wordBlocks
            // always matches word i in _currentWords.
            var block = new TextBlock
            {
                Text = w.Text,
                FontSize = 15,
                Margin = new Thickness(0, 2, 0, 2),
                FontFamily = App.UiFontFamily,
                Foreground = Br("TextSecondaryBrush")
            };
            _wordBlocks.Add(block);
            SubtitleHost.Children.Add(block);
        }
    }

    /// <summary>启动 60ms 轮询定时器，高亮当前词</summary>
    private void StartSubtitleTimer()
    {
        // The timer is created once and reused for every later playback.
        _subtitleTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // Removing the handler before adding it keeps exactly one subscription, however often
        // playback is restarted.
        _subtitleTimer.Tick -= SubtitleTimer_Tick;
        _subtitleTimer.Tick += SubtitleTimer_Tick;
        _subtitleTimer.Start();
    }

    private void StopSubtitleTimer()
    {
        _subtitleTimer?.Stop();
    }

    private void SubtitleTimer_Tick(object? sender, EventArgs e)
    {
        if (AudioMedia.Source is null) return;
        double posMs = AudioMedia.Position.TotalMilliseconds;
        // The duration stays 0 until the media has opened and reported its length; until then the
        // progress bar and time label are left as they are.
        double durationMs = AudioMedia.NaturalDuration.HasTimeSpan
            ? AudioMedia.NaturalDuration.TimeSpan.TotalMilliseconds : 0;

        // 更新底部进度条 + 时间标签
        if (!_audioSeekDragging && durationMs > 0)
        {
            // While the user drags the thumb the slider is not moved, so the drag is not
            // overwritten. The position is capped at the duration.
            AudioSeekSlider.Value = Math.Min(posMs, durationMs);
            AudioTimeText.Text = FormatMs(posMs) + " / " + FormatMs(durationMs);
        }

        // The highlight is skipped when there are no words or the two lists are out of step.
        if (_currentWords.Count == 0 || _wordBlocks.Count != _currentWords.Count) return;

        // Picks the first word whose range contains the position; failing that, it keeps the last
        // word already started. With words [0,400) and [500,900): 450 gives 0, 950 gives 1, and if
        // the first word starts at 100, a position of 50 gives -1, so no word is highlighted.
        int found = -1;
        for (int i = 0; i < _currentWords.Count; i++)
        {
            var w = _currentWords[i];
            if (posMs >= w.StartMs && posMs < w.EndMs)
            {
                found = i;
                break;
            }

            // 跨词边界时，"保留最近已播放过的词"
            if (posMs >= w.StartMs) found = i;
        }

        // Repainting happens only when the active word changes, not on every 60 ms tick.
        if (found == _lastHighlightIndex) return;

        // Only the found index gets the highlight brush and bold weight; all other blocks go back
        // to the secondary brush.
        var hlBrush = new SolidColorBrush(HexToColor("#AF52DE"));
        for (int i = 0; i < _wordBlocks.Count; i++)
        {
            bool active = i == found;
            _wordBlocks[i].Foreground = active ? hlBrush : Br("TextSecondaryBrush");
            _wordBlocks[i].FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
        }
        _lastHighlightIndex = found;
    }

    /// <summary>
    /// Negative values are clamped to zero. Minutes are total minutes, so 75000 ms gives "1:15" and
    /// 3725000 ms gives "62:05", not a wrapped hour.
    /// </summary>
    private static string FormatMs(double ms)
    {
        var ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
    }

    // ─── 播放器控制事件 ───
    private void BtnAudioPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Toggles based on _audioIsPlaying rather than asking the MediaElement; resuming also
        // restarts the subtitle timer that MediaEnded stopped.
        if (AudioMedia.Source is null) return;
        if (_audioIsPlaying)
        {
            AudioMedia.Pause();
            _audioIsPlaying = false;
            AudioPlayPauseIcon.Text = "\uE768"; // Play
        }
        else
        {
            AudioMedia.Play();
            _audioIsPlaying = true;
            AudioPlayPauseIcon.Text = "\uE769"; // Pause
            StartSubtitleTimer();
        }
    }

    /// <summary>
    /// The slider maximum is in milliseconds, the same unit the tick writes into the slider value.
    /// </summary>
    private void AudioMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (AudioMedia.NaturalDuration.HasTimeSpan)
        {
            AudioSeekSlider.Maximum = AudioMedia.NaturalDuration.TimeSpan.TotalMilliseconds;
            AudioTimeText.Text = "0:00 / " + FormatMs(AudioMedia.NaturalDuration.TimeSpan.TotalMilliseconds);
        }
    }

    /// <summary>
    /// At the end the player rewinds to zero and pauses, so the next play starts from the
    /// beginning. The timer stops, and the last highlighted word stays highlighted.
    /// </summary>
    private void AudioMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        _audioIsPlaying = false;
        AudioPlayPauseIcon.Text = "\uE768";
        AudioMedia.Position = TimeSpan.Zero;
        AudioMedia.Pause();
        StopSubtitleTimer();
    }

    private void AudioSeek_DragStarted(object sender, DragStartedEventArgs e)
    {
        _audioSeekDragging = true;
    }

    /// <summary>
    /// The seek is applied only when the drag is released, using the slider value in milliseconds.
    /// </summary>
    private void AudioSeek_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _audioSeekDragging = false;
        if (AudioMedia.Source is not null)
            AudioMedia.Position = TimeSpan.FromMilliseconds(AudioSeekSlider.Value);
    }

    /// <summary>
    /// Exceptions from stopping or closing the media are swallowed. The playback and subtitle state
    /// below is reset whatever happens.
    /// </summary>
    private void StopAudioPlayer()
    {
        try
        {
            StopSubtitleTimer();
            AudioMedia.Stop();
            AudioMedia.Close();
            AudioMedia.Source = null;
        }
        catch { /* 忽略 */ }
        _audioIsPlaying = false;
        _currentWords = [];
        _wordBlocks.Clear();
        _lastHighlightIndex = -1;
    }

    // ───────────────────────────────────────────────────────────
    //  [4] 音频历史
    // ───────────────────────────────────────────────────────────

    private void UpdateAudioHistory()
    {
        // Appends one card per history item to HistoryPanel; HistoryEmpty shows only when the list
        // is empty.
        var items = _design.AudioHistoryItems;
        HistoryEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The accent brush and the translucent badge background are built once and shared by all
        // cards.
        var brush = new SolidColorBrush(HexToColor("#AF52DE"));
        var badgeBg = new SolidColorBrush(Color.FromArgb(0x1A, 0xAF, 0x52, 0xDE));

        foreach (var item in items)
        {
            var border = new Border
            {
                Margin = new Thickness(3, 1, 3, 1), Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(8),
                Background = Br("SurfaceBrush"), Cursor = System.Windows.Input.Cursors.Hand
            };

            // ── 左侧：波形图标徽章 ──
            var thumbBorder = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
                Background = badgeBg
            };
            // Failed items get a different glyph drawn in grey; all others use the accent brush.
            thumbBorder.Child = new TextBlock
            {
                Text = item.Status == DesignTaskStatus.Failed ? "\uE7BA" : "\uE720",
                FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                Foreground = item.Status == DesignTaskStatus.Failed ? Brushes.Gray : brush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };

            string prompt = string.IsNullOrEmpty(item.Prompt) ? "音频生成" : item.Prompt!;
            // Status decides the second line: pending or running shows a progress text, failed
            // shows a failure text, otherwise the duration with an optional format, such as "8.0s
            // · WAV". With no duration the text is empty and the line is not added.
            var meta = item.Status is DesignTaskStatus.Pending or DesignTaskStatus.Running
                ? "生成中…"
                : item.Status == DesignTaskStatus.Failed ? "生成失败"
                : item.AudioDurationS.HasValue ? $"{item.AudioDurationS.Value:F1}s" + (string.IsNullOrEmpty(item.OutputFormat) ? "" : " · " + item.OutputFormat!.ToUpperInvariant())
                : "";

            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            infoPanel.Children.Add(new TextBlock
            {
                Text = prompt, FontSize = 11, FontWeight = FontWeights.Normal,
                Foreground = Br("TextPrimaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (!string.IsNullOrEmpty(meta))
            {
                infoPanel.Children.Add(new TextBlock
                {
                    Text = meta, FontSize = 10,
                    Foreground = item.Status == DesignTaskStatus.Failed ? Brushes.Tomato : Br("TextTertiaryBrush"),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(thumbBorder, 0);
            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(thumbBorder);
            grid.Children.Add(infoPanel);
            border.Child = grid;

            // Items without an output URL get neither a click handler nor a context menu.
            if (item.OutputUrl != null)
            {
                // Each card's handlers capture their own copy of the URL.
                var capUrl = item.OutputUrl!;
                border.MouseLeftButtonDown += (_, _) =>
                {
                    _lastOutputUrl = capUrl; ShowUrlInOutputCanvas(capUrl);
                };

                var contextMenu = new ContextMenu();
                var openItem = new MenuItem { Header = "在浏览器中打开" };
                // UseShellExecute lets the shell open the URL with its default handler, instead of
                // treating it as an executable path.
                openItem.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(capUrl) { UseShellExecute = true });
                var copyItem = new MenuItem { Header = "复制音频链接" };
                copyItem.Click += (_, _) => AIAssistantClient.Helpers.ClipboardHelper.TrySetText(capUrl);
                var downloadItem = new MenuItem { Header = "下载到本地…" };
                downloadItem.Click += (_, _) => DownloadFromContext(capUrl);
                contextMenu.Items.Add(openItem);
                contextMenu.Items.Add(copyItem);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(downloadItem);
                border.ContextMenu = contextMenu;
            }

            HistoryPanel.Children.Add(border);
        }
    }

    // ───────────────────────────────────────────────────────────
    //  [5] 视频尾帧控制
    // ───────────────────────────────────────────────────────────

    private void CustomLastFrameBorder_Click(object sender, MouseButtonEventArgs e)
    {
        // 点击"清除"按钮冒泡到这里时不打开文件选择
        if (e.OriginalSource is DependencyObject src && IsDescendantOf(src, BtnClearLastFrame)) return;
        // This dialog is shown without an owner window, unlike the reference image picker.
        var dialog = new OpenFileDialog
        {
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp",
            Title = "选择自定义尾帧图片"
        };
        if (dialog.ShowDialog() == true)
            HandleLastFrameFilePicked(dialog.FileName);
    }

    /// <summary>
    /// Walks up the visual tree from child, comparing by reference; it returns false for a null
    /// parent or when the root is reached without a match.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject child, DependencyObject parent)
    {
        if (parent is null) return false;
        for (var cur = child; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (ReferenceEquals(cur, parent)) return true;
        }

        return false;
    }

    private void CustomLastFrameBorder_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Only the first dropped file is used.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (files is { Length: > 0 })
                HandleLastFrameFilePicked(files[0]);
        }
    }

    private void CustomLastFrameBorder_DragEnter(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only when the drag carries files.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void CustomLastFrameBorder_DragLeave(object sender, DragEventArgs e) { }

    /// <summary>
    /// Clears both the URL and the selected flag, so the area goes back to its empty state.
    /// </summary>
    private void BtnClearLastFrame_Click(object sender, RoutedEventArgs e)
    {
        _customLastFrameOSSUrl = null;
        _customLastFrameSelected = false;
        CustomLastFramePlaceholder.Visibility = Visibility.Visible;
        CustomLastFrameSelected.Visibility = Visibility.Collapsed;
        RefreshGenerateButton();
    }

    /// <summary>
    /// Runs on the UI thread; awaits resume there, so controls can be set directly. While the
    /// upload runs, _customLastFrameSelected is true but the URL is still null.
    /// </summary>
    private async void HandleLastFrameFilePicked(string filePath)
    {
        _customLastFrameOSSUrl = null;
        _customLastFrameSelected = true;
        CustomLastFramePlaceholder.Visibility = Visibility.Collapsed;
        CustomLastFrameLoading.Visibility = Visibility.Visible;
        CustomLastFrameSelected.Visibility = Visibility.Collapsed;
        RefreshGenerateButton();

        byte[]? data = null;
        // Only the file read goes to the thread pool. A read failure leaves data null, and the
        // upload is then skipped.
        try { data = await Task.Run(() => System.IO.File.ReadAllBytes(filePath)); }
        catch { /* 忽略 */ }
        var fileName = Path.GetFileName(filePath);
        var url = data is null ? null : await _design.UploadToOSSAsync(data, fileName, "image/jpeg");
        // An unreadable file or a failed upload resets the area to the placeholder and clears the
        // selected state.
        if (url is null)
        {
            CustomLastFrameLoading.Visibility = Visibility.Collapsed;
            CustomLastFramePlaceholder.Visibility = Visibility.Visible;
            _customLastFrameSelected = false;
            RefreshGenerateButton();
            return;
        }

        // The URL is stored only after a successful upload, and then the file name is shown.
        _customLastFrameOSSUrl = url;
        CustomLastFrameLoading.Visibility = Visibility.Collapsed;
        CustomLastFrameSelected.Visibility = Visibility.Visible;
        CustomLastFrameFileName.Text = fileName;
        RefreshGenerateButton();
    }

    // ───────────────── 视频工作台（ComboBox SelectionChanged）─────────────────

    private void QualityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before other controls exist,
        // so the handlers wait for IsInitialized.
        if (!IsInitialized) return;
        // With no selection, quality falls back to index 1.
        _qualityIndex = QualityCombo.SelectedIndex < 0 ? 1 : QualityCombo.SelectedIndex;
        ScheduleCostEstimate();
    }

    private void VideoModelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        RefreshVideoModelHint();
        RefreshVideoDurationOptions();
        ScheduleCostEstimate();
    }

    private void VideoDurationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        ScheduleCostEstimate();
    }

    private void VideoResCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        ScheduleCostEstimate();
    }

    private void EngineCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        RefreshEngineHint();
        ScheduleCostEstimate();
    }

    /// <summary>
    /// Returns null when there is no selection, the item is not a ComboBoxItem, or its Tag is not a
    /// string.
    /// </summary>
    private static string? SelectedTag(ComboBox combo) =>
        (combo?.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>
    /// Selects the first item with a matching tag; if none matches, the current selection is left
    /// unchanged.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag)
    {
        foreach (var obj in combo.Items)
        {
            if (obj is ComboBoxItem item && (item.Tag as string) == tag)
            {
                combo.SelectedItem = item;
                break;
            }
        }
    }

    private VideoModel ResolveVideoModel() =>
        VideoModelExtensions.ModelFromApiString(SelectedTag(VideoModelCombo));

    private VideoDuration ResolveVideoDuration()
    {
        // A missing or non-numeric tag falls back to 5 seconds. The duration is then clamped to
        // what the selected model allows.
        int sec = int.TryParse(SelectedTag(VideoDurationCombo), out var s) ? s : 5;
        return VideoModelExtensions.ClampTo(VideoModelExtensions.DurationFromSeconds(sec), ResolveVideoModel());
    }

    private VideoRatio ResolveVideoRatio() =>
        VideoModelExtensions.RatioFromApiString(SelectedTag(VideoRatioCombo));

    private VideoResolution ResolveVideoResolution() =>
        VideoModelExtensions.ResolutionFromApiString(SelectedTag(VideoResCombo));

    private string ResolveEngineCode() =>
        DesignEngineCatalog.Normalize(SelectedTag(EngineCombo));

    /// <summary>按目录重建 ComboBoxItem</summary>
    private void RebuildEngineOptions()
    {
        if (EngineCombo is null) return;
        // The previous engine stays selected if the catalog still contains it; otherwise the
        // catalog default is selected.
        var keep = SelectedTag(EngineCombo);
        EngineCombo.Items.Clear();
        foreach (var o in DesignEngineCatalog.Table)
        {
            EngineCombo.Items.Add(new ComboBoxItem { Content = o.Label, Tag = o.Code });
        }
        SelectByTag(EngineCombo, DesignEngineCatalog.Table.Any(o => o.Code == keep) ? keep! : DesignEngineCatalog.DefaultCode);
        RefreshEngineHint();
    }

    private void RefreshVideoDurationOptions()
    {
        if (VideoDuration30Item is null || VideoDurationCombo is null) return;
        // The 30-second option is shown only for models with extended duration. If it was selected
        // when the model lacks support, the selection moves to "15".
        bool ext = VideoModelExtensions.SupportsExtendedDuration(ResolveVideoModel());
        VideoDuration30Item.Visibility = ext ? Visibility.Visible : Visibility.Collapsed;
        if (!ext && SelectedTag(VideoDurationCombo) == "30")
        {
            SelectByTag(VideoDurationCombo, "15");
        }
    }

    private void RefreshVideoModelHint()
    {
        if (VideoModelHint is null) return;
        VideoModelHint.Text = VideoModelExtensions.Subtitle(ResolveVideoModel());
    }

    private void RefreshEngineHint()
    {
        if (EngineHint is null) return;
        EngineHint.Text = DesignEngineCatalog.SubtitleFor(SelectedTag(EngineCombo));
    }

    /// <summary>
    /// Index 0 maps to original, 2 to 2K and 3 to 4K; index 1 and any other value return lowTier,
    /// which defaults to "standard".
    /// </summary>
    private string QualityValue(string lowTier = "standard") => _qualityIndex switch
    {
        3 => "4K",
        2 => "2K",
        0 => "original",
        _ => lowTier
    };

    /// <summary>
    /// Aspect ratio is supported by image capabilities other than video and music, except the five
    /// listed ids.
    /// </summary>
    private static bool SupportsRatio(DesignCapability cap) =>
        !cap.IsVideoCapability && !cap.IsMusicCapability &&
        cap.Id is not ("smart_resize" or "image_superres" or "background_removal" or "ai_eraser" or "image_enhance");
}
