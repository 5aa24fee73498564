/*
 * Builds the feed cards for generated results and runs two floating popovers over the feed: a
 * hover preview of an input image and a text-edit prompt anchored to a card button.
 * BuildFeedResultImage uses the URL suffix to choose between an inline video player, an audio
 * player and a lazily loaded image. It then layers a top action bar and, for images only, a bottom
 * bar whose clicks go through a per-card HistoryGridItemState or this control's methods. The
 * _inlineVideo fields are shared by every card so that only one video plays at a time.
 * _textEditImageUrl ties each card's text-edit button to the open popover so a second click closes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Window = System.Windows.Window;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    /// <summary>
    /// Loads the source image and, when present, its overlay image, then shows the preview centred
    /// above the anchor. This happens only if no newer show or hide has run and the pointer is
    /// still over the anchor, so a slow load for an earlier hover never pops up late.
    /// </summary>
    private async void ShowInputPreview(FrameworkElement anchor, InputPreviewItem pi)
    {
        // The token is taken before the awaits. HideInputPreview and every newer call increment
        // _inputPreviewToken, so the check after the loads fails for this call and its images are
        // dropped.
        var token = ++_inputPreviewToken;
        var srcImg = await LoadImageAsync(pi.Url);
        // The overlay image is loaded only when OverlayUrl is non-null, and it is loaded after the
        // source image rather than in parallel.
        var overImg = pi.OverlayUrl == null ? null : await LoadImageAsync(pi.OverlayUrl);
        if (token != _inputPreviewToken || !anchor.IsMouseOver) return;
        InputPreviewSrcImg.Source = srcImg;
        InputPreviewOverImg.Source = overImg;
        InputPreviewOverImg.Visibility = overImg != null ? Visibility.Visible : Visibility.Collapsed;
        InputPreviewOverlay.Visibility = Visibility.Visible;
        // Forcing layout here makes ActualWidth and ActualHeight reflect the newly assigned
        // images; without it the position would be computed from the previous content's size.
        InputPreviewHost.UpdateLayout();
        var w = InputPreviewHost.ActualWidth;
        var h = InputPreviewHost.ActualHeight;
        var pos = anchor.TransformToVisual(InputPreviewOverlay).Transform(new Point(0, 0));
        // Centres the host on the anchor and places it 8 px above it, e.g. anchor X=100 and width
        // 40 with host width 200 gives left = 100 + 20 - 100 = 20.
        var left = pos.X + anchor.ActualWidth / 2 - w / 2;
        var top = pos.Y - h - 8;
        // Clamps the host inside the overlay with a 4 px margin: for overlay width 500 and host
        // width 200, left stays within 4..296. If the overlay is narrower than the host plus 8,
        // Max pins it to 4.
        left = Math.Max(4, Math.Min(left, InputPreviewOverlay.ActualWidth - w - 4));
        // When there is no room above the anchor, the host flips to 8 px below the anchor's bottom
        // edge instead.
        if (top < 4) top = pos.Y + anchor.ActualHeight + 8;
        Canvas.SetLeft(InputPreviewHost, left);
        Canvas.SetTop(InputPreviewHost, top);
    }

    /// <summary>
    /// Incrementing the token invalidates any ShowInputPreview still awaiting its images, and
    /// clearing both sources lets the previewed bitmaps go.
    /// </summary>
    private void HideInputPreview()
    {
        _inputPreviewToken++;
        InputPreviewOverlay.Visibility = Visibility.Collapsed;
        InputPreviewSrcImg.Source = null;
        InputPreviewOverImg.Source = null;
    }

    /// <summary>
    /// Opens the text-edit popover for one image URL, positions it beside the anchor like the input
    /// preview, focuses the prompt box and starts a background cost estimate that fills the hint
    /// line.
    /// </summary>
    private void ShowTextEditPopover(FrameworkElement anchor, string imageUrl)
    {
        // This URL is what the submit button sends and what the card's text-edit button compares
        // against to toggle the popover.
        _textEditImageUrl = imageUrl;
        TextEditPromptBox.Text = "";
        TextEditCostHint.Text = "预计消耗 … 原力";
        TextEditDismissLayer.Visibility = Visibility.Visible;
        TextEditOverlay.Visibility = Visibility.Visible;
        TextEditHost.UpdateLayout();
        // Width falls back to 260 when layout has not produced a size yet; height has no fallback,
        // so a zero height only leaves the 8 px gap above the anchor.
        var w = TextEditHost.ActualWidth > 0 ? TextEditHost.ActualWidth : 260;
        var pos = anchor.TransformToVisual(TextEditOverlay).Transform(new Point(0, 0));
        var left = pos.X + anchor.ActualWidth / 2 - w / 2;
        var top = pos.Y - TextEditHost.ActualHeight - 8;
        left = Math.Max(4, Math.Min(left, TextEditOverlay.ActualWidth - w - 4));
        if (top < 4) top = pos.Y + anchor.ActualHeight + 8;
        Canvas.SetLeft(TextEditHost, left);
        Canvas.SetTop(TextEditHost, top);
        // Focus is queued through the dispatcher so it runs after the overlay has become visible
        // and laid out; focusing a collapsed element would not take.
        _ = Dispatcher.BeginInvoke(new Action(() => TextEditPromptBox.Focus()));
        // Cancelling the previous estimate and swapping in a fresh source means only the estimate
        // for the current popover can write the hint.
        _textEditEstimateCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _textEditEstimateCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // The text box can only be read on the UI thread, so its trimmed length is fetched
                // through Dispatcher.Invoke from inside the worker task.
                var textLen = Dispatcher.Invoke(() => TextEditPromptBox.Text.Trim().Length);
                // Describes a single-image text edit with no compute mode, no turbo or HD option,
                // no duration and a render multiplier of 1, as the pricing request body.
                var brief = new
                {
                    scheme = "image_text",
                    text_length = textLen,
                    image_count = 1,
                    compute_mode = (string?)null,
                    dimension_turbo = false,
                    dimension_hd = false,
                    duration_seconds = (int?)null,
                    render_multiplier = 1.0m
                };
                var est = await _design.PostPricingEstimateAsync(brief, cts.Token);
                // Re-checked after the await so that a popover closed or reopened during the
                // request does not get a stale hint.
                if (cts.IsCancellationRequested) return;
                // Any status other than "ok" puts back the placeholder hint rather than showing
                // partial figures.
                if (est.Status != "ok")
                {
                    Dispatcher.Invoke(() => TextEditCostHint.Text = "预计消耗 … 原力");
                    return;
                }
                // The first line built from the estimate and current balance is shown; if none is
                // built, the hint falls back to the estimated seconds, using 45 when the estimate
                // gives none.
                var balanceValue = _design.GetBalance();
                var lines = DesignPricingHelper.BuildCreditCostLines(est, balanceValue);
                Dispatcher.Invoke(() =>
                {
                    TextEditCostHint.Text = lines != null && lines.Count > 0
                        ? lines[0].Text
                        : $"预计消耗 {est.EstimatedSeconds ?? 45}秒 × 1 个产物";
                });
            }
            catch (OperationCanceledException) { }
            catch { }
        });
    }

    /// <summary>
    /// Returns early when already hidden, so repeated dismiss calls do nothing. Clearing
    /// _textEditImageUrl is what lets the same card's button reopen the popover on its next click.
    /// </summary>
    private void HideTextEditPopover()
    {
        if (TextEditOverlay.Visibility != Visibility.Visible) return;
        _textEditEstimateCts?.Cancel();
        TextEditDismissLayer.Visibility = Visibility.Collapsed;
        TextEditOverlay.Visibility = Visibility.Collapsed;
        _textEditImageUrl = null;
    }

    private void TextEditDismissLayer_Click(object sender, MouseButtonEventArgs e)
    {
        HideTextEditPopover();
    }

    /// <summary>
    /// Requires both a non-empty trimmed prompt and a stored image URL. The URL is copied first
    /// because HideTextEditPopover sets the field to null.
    /// </summary>
    private void TextEditSubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        var editText = TextEditPromptBox.Text.Trim();
        var editUrl = _textEditImageUrl;
        if (string.IsNullOrEmpty(editText) || string.IsNullOrEmpty(editUrl)) return;
        HideTextEditPopover();
        _design.GenerateQuickTextEdit(editUrl, editText);
        ShowFeedToast("已提交，正在生成");
    }
    /// <summary>
    /// Builds one result card for a URL of a history item, as a Grid holding the media, a top
    /// action bar and, for images, a bottom bar, and wires hover, drag and click behaviour. The
    /// snapshot is passed through to TryOpenFromFeed when an image card is clicked.
    /// </summary>
    private FrameworkElement BuildFeedResultImage(DesignHistoryItem item, string url,
        IReadOnlyList<DesignHistoryItem> snapshot)
    {
        // Media type comes only from the lower-cased URL suffix: ".mp4" or ".mov" means video,
        // ".mp3", ".m4a", ".wav" or ".aac" means audio, and anything else is treated as an image.
        var isVideo = url.ToLowerInvariant().EndsWith(".mp4") || url.ToLowerInvariant().EndsWith(".mov");
        var isAudio = url.ToLowerInvariant().EndsWith(".mp3") || url.ToLowerInvariant().EndsWith(".m4a")
                      || url.ToLowerInvariant().EndsWith(".wav") || url.ToLowerInvariant().EndsWith(".aac");
        var container = new Grid
        {
            MinHeight = 150,
            Margin = new Thickness(0, 0, 4, 4),
            Cursor = Cursors.Hand
        };

        var bg = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = isVideo
                ? new SolidColorBrush(Color.FromRgb(17, 24, 39))
                : Br("DesignFieldBrush")
        };

        // These locals are captured by the handlers below, so each card keeps its own player,
        // overlay and playing/broken flags.
        MediaElement? video = null;
        Border? playOverlay = null;
        var videoPlaying = false;
        var videoBroken = false;
        if (isVideo)
        {
            video = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = Stretch.Uniform,
                ScrubbingEnabled = true
            };
            // A URL that is not a valid absolute URI leaves Source null; the play click tries to
            // set it again before playing.
            try { video.Source = new Uri(url); } catch { }

            // On the first open only, the player is stopped and, for clips longer than 0.2 s,
            // sought to 0.15 s. With ScrubbingEnabled this renders that frame while paused, so it
            // acts as the card's poster.
            var posterDone = false;
            video.MediaOpened += (_, _) =>
            {
                if (posterDone) return;
                posterDone = true;
                try
                {
                    video.Stop();
                    if (video.NaturalDuration.HasTimeSpan && video.NaturalDuration.TimeSpan.TotalSeconds > 0.2)
                        video.Position = TimeSpan.FromSeconds(0.15);
                }
                catch { }
            };
            // Once a failure is recorded, MediaEnded does nothing for this card.
            video.MediaFailed += (_, ex) =>
            {
                videoBroken = true;
                System.Diagnostics.Debug.WriteLine($"[Feed video] MediaFailed: {ex.ErrorException?.Message}");
            };

            var playGlyph = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 34,
                Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Text = "\uE768"
            };
            // A translucent dark layer (alpha 85 of 255) holding the play glyph sits above the
            // player until playback starts.
            playOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)),
                Child = playGlyph
            };

            // The player sits under the overlay in this grid; the play click later detaches the
            // player from it and the grid is remembered as the player's owner.
            var vStack = new Grid();
            vStack.Children.Add(video);
            vStack.Children.Add(playOverlay);
            bg.Child = vStack;

            // When playback ends, the card goes back to a stopped look: overlay visible, player
            // closed and replaced by a poster image built from the same URL and decoded at 240 px
            // wide.
            video.MediaEnded += (_, _) =>
            {
                if (videoBroken) return;
                videoPlaying = false;
                bg.Background = new SolidColorBrush(Color.FromRgb(17, 24, 39));
                playOverlay.Visibility = Visibility.Visible;
                var stopped = new BitmapImage();
                stopped.BeginInit();
                stopped.UriSource = new Uri(url);
                stopped.DecodePixelWidth = 240;
                stopped.CacheOption = BitmapCacheOption.OnLoad;
                stopped.EndInit();
                try { video.Close(); } catch { }
                var poster = new Image
                {
                    Source = stopped,
                    Stretch = Stretch.UniformToFill
                };
                // Both elements are removed from their current panels first because a WPF element
                // can have only one parent; the overlay is then reused in the new grid.
                if (video.Parent is Panel p) p.Children.Remove(video);
                if (playOverlay.Parent is Panel op) op.Children.Remove(playOverlay);
                bg.Child = new Grid { Children = { poster, playOverlay } };
            };
        }

        // Audio cards get a badge only for the two music capabilities, one label for "music_cover"
        // and another for "music_from_text". Subtitles are shown only for other audio, and the
        // colour theme is chosen from item.Id, or from the URL when Id is empty.
        if (isAudio)
        {
            var isMusicCover = item.CapabilityId == "music_cover";
            var isMusicText = isMusicCover || item.CapabilityId == "music_from_text";
            var badge = isMusicText ? (isMusicCover ? "翻唱" : "文生曲") : null;
            var theme = AudioInlinePlayer.ThemeFor(string.IsNullOrEmpty(item.Id) ? url : item.Id);
            bg.Background = new SolidColorBrush(theme.CardBg);
            bg.Child = AudioInlinePlayer.Build(url, prompt: item.Prompt, modeLabel: badge,
                theme: theme, fontOwner: this, detail: false, showSubtitle: !isMusicText,
                taskId: item.Id, subtitleLoader: _design.FetchSubtitleAsync,
                subtitleExpanded: item.Id != null && _expandedSubtitleTaskIds.Contains(item.Id),
                onSubtitleToggle: expanded =>
                {
                    // Items without an Id are not tracked. Otherwise the expanded set is updated
                    // and saved, which is what makes subtitleExpanded at build time restore the
                    // last state.
                    if (item.Id == null) return;
                    if (expanded) _expandedSubtitleTaskIds.Add(item.Id);
                    else _expandedSubtitleTaskIds.Remove(item.Id);
                    AIAssistantClient.Services.FeedExpansionStore.Save(
                        _expandedSubtitleTaskIds);
                },
                subtitleCache: taskId => _design.TryGetCachedSubtitle(taskId, out var cached) ? cached : null);
        }
        else if (!isVideo)
        {
            // Image loading is handed to RegisterLazyImage with the item's thumbnail as the
            // fallback source.
            var img = new Image { Stretch = Stretch.Uniform };
            RegisterLazyImage(container, img, url, item.ThumbnailUrl);
            bg.Child = img;
        }

        container.Children.Add(bg);

        // A card counts as favourite when this URL is favourited, or when the whole item is
        // favourited and has no per-image list. E.g. IsFavorite true with FavoriteImageUrls null
        // marks every image of the item; with a list of one URL, only that image is marked.
        var isFav = item.IsImageFavorite(url) || (item.IsFavorite && (item.FavoriteImageUrls?.Count ?? 0) == 0);
        var barStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The top bar starts 29 px wide, the width of one button, and ClipToBounds hides every
        // button after the favourite one until hover widens it.
        var barBg = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            Padding = new Thickness(0),
            Height = 29,
            ClipToBounds = true,
            Child = barStack,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0)
        };
        // The active star replaces the white star when the card is already a favourite.
        var imgFavIcon = TryFindResource("FavStarWhiteImage") as ImageSource;
        if (isFav) imgFavIcon = TryFindResource("FavStarActiveImage") as ImageSource;

        var favIconImg = new Image
        {
            Source = imgFavIcon,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform
        };
        var favToolTip = new ToolTip
        {
            Content = isFav ? "取消收藏" : "添加至个人收藏夹",
            Style = TryFindResource("FeedActionTooltipStyle") as Style
        };
        var favBtn = new Button
        {
            Content = favIconImg,
            Width = 29,
            Height = 29,
            Cursor = Cursors.Hand
        };
        if (TryFindResource("FeedActionBtnStyle") is Style favBtnStyle)
            favBtn.Style = favBtnStyle;
        // The card's favourite, team-space, copy, image-download, remove-background, HD and
        // multi-view clicks run on its HistoryGridItemState.
        var st = new HistoryGridItemState { control = this, item = item, url = url, isFav = isFav, isVideo = isVideo,
            favIconImg = favIconImg, favTip = favToolTip, container = container, barBg = barBg };
        // The favourite button builds its tooltip by hand instead of through SetFeedTooltip
        // because the same ToolTip instance is stored in the card state as favTip.
        ToolTipService.SetToolTip(favBtn, favToolTip);
        ToolTipService.SetPlacement(favBtn, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        ToolTipService.SetInitialShowDelay(favBtn, 400);
        // Handled is set so the click does not bubble to the container and open the item.
        favBtn.Click += (s, ev) =>
        {
            ev.Handled = true;
            st.OnFavoriteClick(s, ev);
        };
        barStack.Children.Add(favBtn);

        var canvasAddBtn = FeedImgIconBtn("AddIconWhiteImage", "添加至团队空间", System.Windows.Controls.Primitives.PlacementMode.Bottom);
        // The team-space button is collapsed unless the "tab_canvas" feature is enabled.
        canvasAddBtn.Visibility = _featureConfig.IsEnabled("tab_canvas") ? Visibility.Visible : Visibility.Collapsed;
        canvasAddBtn.Click += (s, ev) =>
        {
            ev.Handled = true;
            st.OnArchiveClick(s, ev);
        };
        barStack.Children.Add(canvasAddBtn);

        var copyTip = isVideo ? "复制视频链接" : "点击复制→打开您需要使用的工具→按下 Ctrl+V，可继续编辑当前图片";
        var copyIconBtn = FeedImgIconBtn("CopyIconWhiteImage", copyTip, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        copyIconBtn.Click += (s, ev) =>
        {
            ev.Handled = true;
            st.OnCopyClick(s, ev);
        };
        barStack.Children.Add(copyIconBtn);

        var downloadIconBtn = FeedImgIconBtn("DownloadIconWhiteImage", isVideo ? "下载视频" : "下载图片", System.Windows.Controls.Primitives.PlacementMode.Bottom);
        // Downloads go by media type: videos through DownloadVideoAsync, audio through
        // DownloadFromContext and images through the card state.
        downloadIconBtn.Click += async (s, ev) =>
        {
            ev.Handled = true;
            if (isVideo) await DownloadVideoAsync(url);
            else if (isAudio) DownloadFromContext(url);
            else st.OnDownloadClick(s, ev);
        };
        barStack.Children.Add(downloadIconBtn);

        // Counts every button in the top bar, including a collapsed team-space button, so with
        // four buttons the expanded width is 4 × 29 = 116.
        var expandedWidth = barStack.Children.Count * 29.0;
        barBg.Width = 29;
        // Favourite cards keep the one-button bar visible and clickable at all times; other cards
        // hide it until the pointer enters.
        barBg.Opacity = isFav ? 1d : 0d;
        barBg.IsHitTestVisible = isFav;
        container.Children.Add(barBg);

        var bottomBarStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The bottom bar starts collapsed; it is added to the card only for images, and hover
        // shows it.
        var bottomBarBg = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            Padding = new Thickness(0),
            Height = 29,
            Child = bottomBarStack,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 8, 8),
            Visibility = Visibility.Collapsed
        };
        var removeBgBtn = FeedImgIconBtn("RemoveBgIconWhiteImage", "去背景", System.Windows.Controls.Primitives.PlacementMode.Top);
        removeBgBtn.Click += (s, ev) =>
        {
            ev.Handled = true;
            st.OnRemoveBackgroundClick(s, ev);
            // After the action is started from the card, the view switches to the design tab; the
            // enhance and multi-view buttons do the same.
            SetTab("design");
        };
        bottomBarStack.Children.Add(removeBgBtn);

        var hdBtn = FeedImgIconBtn("HdIconWhiteImage", "变高清", System.Windows.Controls.Primitives.PlacementMode.Top);
        hdBtn.Click += (s, ev) =>
        {
            ev.Handled = true;
            st.OnEnhanceClick(s, ev);
            SetTab("design");
        };
        bottomBarStack.Children.Add(hdBtn);

        var textEditBtn = FeedImgIconBtn("DialogueIconWhiteImage", "输入文本描述修改图片", System.Windows.Controls.Primitives.PlacementMode.Top);
        textEditBtn.Click += (s, ev) =>
        {
            ev.Handled = true;
            // A second click on the card whose image is already being edited closes the popover. A
            // click on another card's button reopens the popover for that image and replaces the
            // stored URL.
            if (_textEditImageUrl == url)
            {
                HideTextEditPopover();
                return;
            }
            ShowTextEditPopover(textEditBtn, url);
        };
        bottomBarStack.Children.Add(textEditBtn);

        // Only character customization results get the multi-view and save-to-library buttons.
        if (item.CapabilityId == "character_customization")
        {
            var threeViewBtn = FeedGlyphBtn("\uE8B9", "生成多视角（正/侧/背/45°）", System.Windows.Controls.Primitives.PlacementMode.Top);
            threeViewBtn.Click += (s, ev) =>
            {
                ev.Handled = true;
                st.OnMultiviewClick(s, ev);
                SetTab("design");
            };
            bottomBarStack.Children.Add(threeViewBtn);

            var saveMyBtn = FeedGlyphBtn("\uE74E", "存入个人模特库", System.Windows.Controls.Primitives.PlacementMode.Top);
            saveMyBtn.Click += (s, ev) =>
            {
                ev.Handled = true;
                SaveCharacterToLibrary(url);
            };
            bottomBarStack.Children.Add(saveMyBtn);
        }

        if (!isVideo && !isAudio)
            container.Children.Add(bottomBarBg);

        // Skipped for favourite cards, whose bar stays fixed at one button, and when the bar is
        // already within 1 px of full width. Otherwise the bar widens from its current, possibly
        // mid-animation, width to the expanded width over 180 ms and fades in over 120 ms.
        container.MouseEnter += (_, _) =>
        {
            if (item.IsImageFavorite(url) || (item.IsFavorite && (item.FavoriteImageUrls?.Count ?? 0) == 0)) return;
            if (barBg.Width >= expandedWidth - 1) return;
            barBg.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                From = barBg.Width,
                To = expandedWidth,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            });
            barBg.BeginAnimation(System.Windows.UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(120)
            });
            barBg.IsHitTestVisible = true;

            if (!isVideo && !isAudio)
            {
                // Passing null removes any running fade on the bottom bar so its opacity returns
                // to its base value before it is shown.
                bottomBarBg.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                bottomBarBg.Visibility = Visibility.Visible;
                bottomBarBg.IsHitTestVisible = true;
            }
        };
        // Skipped for favourite cards and when the bar is already collapsed (29 px, tested as ≤
        // 30). Otherwise the bar shrinks back to one button over 180 ms.
        container.MouseLeave += (_, _) =>
        {
            if (item.IsImageFavorite(url) || (item.IsFavorite && (item.FavoriteImageUrls?.Count ?? 0) == 0)) return;
            if (barBg.Width <= 30) return;
            barBg.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, new System.Windows.Media.Animation.DoubleAnimation
            {
                From = barBg.Width,
                To = 29,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            });
            // The fade starts 30 ms after leave and lasts 150 ms. Hit testing is switched off only
            // when it completes, so the buttons stay clickable while the bar is still fading.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                BeginTime = TimeSpan.FromMilliseconds(30)
            };
            fadeOut.Completed += (_, _) =>
            {
                barBg.IsHitTestVisible = false;
            };
            barBg.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeOut);

            if (!isVideo && !isAudio)
            {
                // The bottom bar shares the same fade. If it is already invisible it collapses at
                // once; otherwise a one-shot 200 ms timer, longer than the 180 ms fade, collapses
                // it after the fade has run.
                bottomBarBg.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeOut);
                if (bottomBarBg.Opacity <= 0.01) bottomBarBg.Visibility = Visibility.Collapsed;
                else
                {
                    var hideTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(200)
                    };
                    hideTimer.Tick += (_, _) =>
                    {
                        bottomBarBg.Visibility = Visibility.Collapsed;
                        hideTimer.Stop();
                    };
                    hideTimer.Start();
                }
            }
        };

        if (!isVideo && !isAudio)
        {
            // Image cards support dragging out as a file. The press records its origin, and a move
            // of 5 px or more on either axis while the left button is held starts one drag per
            // press; e.g. press at (10,10) and move to (14,16) starts a drag because Y moved 6.
            Point dragOrigin = default;
            var dragged = false;
            container.MouseLeftButtonDown += (s, ev) =>
            {
                dragOrigin = ev.GetPosition(container);
                dragged = false;
            };
            container.MouseMove += async (s, ev) =>
            {
                if (ev.LeftButton != MouseButtonState.Pressed || dragged) return;
                var p = ev.GetPosition(container);
                if (Math.Abs(p.X - dragOrigin.X) < 5 && Math.Abs(p.Y - dragOrigin.Y) < 5) return;
                dragged = true;
                // The image is downloaded to a temporary file first because the drop data carries
                // a file path. A failed download returns null and no drag starts.
                var path = await DownloadToTempForDragAsync(url);
                if (path == null) return;
                var files = new System.Collections.Specialized.StringCollection();
                files.Add(path);
                var data = new DataObject();
                data.SetData(DataFormats.FileDrop, files, true);
                try { DragDrop.DoDragDrop(container, data, DragDropEffects.Copy | DragDropEffects.Move); } catch { }
            };
        }

        // Audio cards ignore the click, video cards toggle inline playback, and image cards open
        // the item through TryOpenFromFeed with the feed snapshot.
        container.MouseLeftButtonUp += (s, ev) =>
        {
            if (isAudio) return;
            if (isVideo)
            {
                if (video == null || playOverlay == null) return;
                // Starts playback when this card is not playing or another card owns the shared
                // player.
                if (!videoPlaying || !ReferenceEquals(_inlineVideo, video))
                {
                    // Only one inline video plays across the whole feed. Starting a new card first
                    // returns the previous player to its layered grid, stops it and clears its
                    // Source. The previous card's play overlay and dark background are then
                    // restored so it reads as stopped.
                    if (_inlineVideo != null && !ReferenceEquals(_inlineVideo, video))
                    {
                        if (_inlineVideoOwnerBg != null)
                            _inlineVideoOwnerBg.Background = new SolidColorBrush(Color.FromRgb(17, 24, 39));

                        if (_inlineVideoOwnerBg != null && _inlineVideoOwner != null
                            && ReferenceEquals(_inlineVideoOwnerBg.Child, _inlineVideo))
                        {
                            _inlineVideoOwnerBg.Child = null;
                            _inlineVideoOwner.Children.Insert(0, _inlineVideo);
                            _inlineVideoOwnerBg.Child = _inlineVideoOwner;
                        }
                        _inlineVideo.Stop();
                        _inlineVideo.Source = null;

                        if (_inlineVideoOwnerPlayOverlay != null)
                            _inlineVideoOwnerPlayOverlay.Visibility = Visibility.Visible;
                    }

                    _inlineVideo = video;
                    // The owner grid is recorded only while the card still shows its layered grid.
                    // When the player is already the direct child, as on a replay, the previously
                    // recorded owner is kept.
                    if (!ReferenceEquals(bg.Child, video)) _inlineVideoOwner = bg.Child as Panel;
                    _inlineVideoOwnerBg = bg;
                    _inlineVideoOwnerPlayOverlay = playOverlay;

                    if (_inlineVideoOwner != null)
                        _inlineVideoOwner.Children.Remove(video);

                    // While playing, the player becomes the card border's direct child in place of
                    // the layered grid.
                    bg.Child = video;
                    bg.Background = new SolidColorBrush(Color.FromRgb(17, 24, 39));

                    video.UnloadedBehavior = MediaState.Manual;
                    // Source may have been cleared when another card took over, or never set
                    // because of a bad URL, so it is set again before playback restarts from zero.
                    if (video.Source == null) try { video.Source = new Uri(url); } catch { }
                    video.Stop();
                    video.Position = TimeSpan.Zero;
                    video.Play();
                    playOverlay.Visibility = Visibility.Collapsed;
                    playOverlay.IsHitTestVisible = false;
                    videoPlaying = true;
                    return;
                }
                // Clicking the card that is already playing stops it. Handled is set so the click
                // does not also start another action.
                ev.Handled = true;
                video.Stop();
                playOverlay.Visibility = Visibility.Visible;
                videoPlaying = false;
                return;
            }
            TryOpenFromFeed(item, snapshot, url);
        };

        return container;
    }

    /// <summary>
    /// Builds a 29 px square action button that shows a tinted icon-font glyph, with the shared
    /// feed button style and, when text is given, a bottom tooltip.
    /// </summary>
    private Button FeedIconBtn(string glyph, Color tint, string? tip = null)
    {
        var text = new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = new SolidColorBrush(tint),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var btn = new Button
        {
            Content = text,
            Width = 29,
            Height = 29,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (TryFindResource("FeedActionBtnStyle") is Style btnStyle)
            btn.Style = btnStyle;

        if (tip != null)
            SetFeedTooltip(btn, tip, System.Windows.Controls.Primitives.PlacementMode.Bottom);

        return btn;
    }

    /// <summary>
    /// Builds a 29 px action button that shows a 16 px image taken from a resource key. A missing
    /// resource leaves the image empty rather than failing; the style and tooltip are applied only
    /// when found or given.
    /// </summary>
    private Button FeedImgIconBtn(string resourceKey, string? tip = null,
        System.Windows.Controls.Primitives.PlacementMode tipPlacement = System.Windows.Controls.Primitives.PlacementMode.Bottom)
    {
        var imgIconSource = TryFindResource(resourceKey) as ImageSource;
        var icon = new Image
        {
            Source = imgIconSource,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var btn = new Button
        {
            Content = icon,
            Width = 29,
            Height = 29,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (TryFindResource("FeedActionBtnStyle") is Style btnStyle)
            btn.Style = btnStyle;

        if (tip != null)
            SetFeedTooltip(btn, tip, tipPlacement);

        return btn;
    }

    /// <summary>
    /// Like FeedImgIconBtn, but the button shows a white icon-font glyph at size 15 in place of an
    /// image resource.
    /// </summary>
    private Button FeedGlyphBtn(string glyph, string? tip = null,
        System.Windows.Controls.Primitives.PlacementMode tipPlacement = System.Windows.Controls.Primitives.PlacementMode.Bottom)
    {
        var text = new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 15,
            Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var btn = new Button
        {
            Content = text,
            Width = 29,
            Height = 29,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (TryFindResource("FeedActionBtnStyle") is Style btnStyle)
            btn.Style = btnStyle;

        if (tip != null)
            SetFeedTooltip(btn, tip, tipPlacement);

        return btn;
    }

    /// <summary>
    /// Saves the image as a character model under a name stamped with the local month, day and
    /// time, e.g. "0309 14:05" after the prefix. The result toast is raised back on the UI thread.
    /// </summary>
    private void SaveCharacterToLibrary(string imageUrl)
    {
        if (string.IsNullOrEmpty(imageUrl)) return;
        var name = $"我的模特 {DateTime.Now:MMdd HH:mm}";
        // The character spec is read on the UI thread before the task starts, so later changes to
        // _lastCharacterSpec do not affect this save.
        var character = _lastCharacterSpec;
        _ = Task.Run(async () =>
        {
            var ok = await _design.SaveCharacterModelAsync(name, imageUrl, character);
            Dispatcher.Invoke(() => ShowFeedToast(ok ? "已存入个人模特库" : "存入失败，请重试"));
        });
    }

    /// <summary>
    /// Gives each button its own ToolTip using the shared feed tooltip style, with the chosen
    /// placement and a 400 ms delay before showing.
    /// </summary>
    private void SetFeedTooltip(Button btn, string text, System.Windows.Controls.Primitives.PlacementMode placement)
    {
        var style = TryFindResource("FeedActionTooltipStyle") as Style;
        var tip = new ToolTip
        {
            Content = text,
            Style = style
        };

        ToolTipService.SetToolTip(btn, tip);
        ToolTipService.SetPlacement(btn, placement);
        ToolTipService.SetInitialShowDelay(btn, 400);
    }

    /// <summary>
    /// Shows the image from the memory cache when it is there. Otherwise the fallback is shown
    /// first, from memory or fetched at width 240, while the main URL is fetched at width 300.
    /// </summary>
    private void LoadFeedImage(Image img, string url, string? fallbackUrl = null)
    {
        var cached = ThumbnailDiskCache.TryGetMemory(url);
        if (cached != null) { img.Source = cached; return; }

        if (!string.IsNullOrEmpty(fallbackUrl) && fallbackUrl != url)
        {
            var fbCached = ThumbnailDiskCache.TryGetMemory(fallbackUrl);
            if (fbCached != null) { img.Source = fbCached; }
            else _ = ThumbnailDiskCache.FetchAndCacheAsync(fallbackUrl, 240).ContinueWith(t =>
            {
                // The fallback fetch only fills an empty image, so it never covers the main image
                // if that arrived first.
                if (t.Result != null)
                    Dispatcher.Invoke(() => { if (img.Source == null) img.Source = t.Result; });
            });
        }

        // The main fetch always overwrites, so it replaces the fallback whenever it finishes
        // later.
        _ = ThumbnailDiskCache.FetchAndCacheAsync(url, 300).ContinueWith(t =>
        {
            if (t.Result != null)
                Dispatcher.Invoke<ImageSource>(() => img.Source = t.Result);
        });
    }
}
