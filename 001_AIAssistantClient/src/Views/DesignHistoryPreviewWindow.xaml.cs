/*
 * Shows one design-history result in a preview window: an image (or a strip of several), a video,
 * or an inline audio player, with favourite, copy, download, archive, remove and quick-edit
 * actions. ShowItem is the hub: it reads the item at _index, resets zoom, fills the header and
 * prompt, builds the reference row and thumbnail strip, and picks which preview surface to show.
 * Images are fetched on background tasks with HttpClient, frozen, and handed to the UI thread
 * through the Dispatcher. A swappable CancellationTokenSource keeps a slow earlier download from
 * overwriting the current preview. The host supplies behaviour through optional delegate
 * properties, and the related buttons and sections appear only when those are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.Http;
using Microsoft.Win32;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class DesignHistoryPreviewWindow : Window
    {
        /// <summary>
        /// When set, ShowItem shows the archive button, and BtnArchive_Click passes this service to
        /// the archive picker dialog.
        /// </summary>
        internal CanvasService? CanvasService { get; set; }
        /// <summary>
        /// Receives a capability id and the item's OutputUrl; InvokeQuickAction calls it and then
        /// closes the window, so the host takes over from there.
        /// </summary>
        internal Action<string, string>? QuickAction { get; set; }  // (capId, url)
        /// <summary>
        /// Called after the star is toggled locally, with the item and its OutputUrl; the UI state
        /// has already flipped before this runs.
        /// </summary>
        internal Func<DesignHistoryItem, string, Task>? ToggleFavAsync { get; set; }
        /// <summary>
        /// When set, the remove button is visible; the window closes only after the returned task
        /// completes.
        /// </summary>
        internal Func<Task>? RemoveAsync { get; set; }

        // 音频行内播放需要的字幕数据源。
        // 为 null 时音频播放器仍可用，只是不加载字幕。
        internal Func<string, Task<AudioSubtitle?>>? SubtitleLoader { get; set; }

        /// <summary>
        /// The whole list being browsed; _index selects the item currently shown.
        /// </summary>
        private IReadOnlyList<DesignHistoryItem> _items;
        private int _index;
        /// <summary>
        /// Position inside the current item's OutputUrls; it only has meaning when the item has two
        /// or more images, and ShowItem resets it to 0.
        /// </summary>
        private int _activeImageIndex;
        /// <summary>
        /// Local favourite flag driving the star icon; ShowItem derives it from the item and
        /// BtnFav_Click flips it.
        /// </summary>
        private bool _isFav;
        /// <summary>
        /// Set only when an audio item is shown; BtnOpenAudio_Click hands it to the shell.
        /// </summary>
        private string _audioUrl = "";
        /// <summary>
        /// Kept so a new toast can stop the previous timer and get its own full display time.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _toastTimer;

        // 预览图取消：切换时取消进行中的图片下载
        private CancellationTokenSource _loadCts = new();

        // 预览图缩放与拖拽（滚轮缩放 + 放大后拖拽）
        private const double MinScale = 1.0;
        private const double MaxScale = 6.0;
        /// <summary>
        /// Current zoom factor, always kept between MinScale and MaxScale by the wheel handler.
        /// </summary>
        private double _scale = 1.0;
        /// <summary>
        /// True only between a mouse-down on a zoomed image and the matching mouse-up.
        /// </summary>
        private bool _isPanning;
        /// <summary>
        /// Last pointer position in window coordinates; each move applies only the delta since this
        /// point.
        /// </summary>
        private System.Windows.Point _panStart;

        /// <summary>
        /// Properties assigned after the constructor returns are not yet visible to this first
        /// ShowItem call; Window_Loaded runs ShowItem again so button and section visibility
        /// reflect them.
        /// </summary>
        public DesignHistoryPreviewWindow(IReadOnlyList<DesignHistoryItem> items, int startIndex, Func<string, Task<AudioSubtitle?>>? subtitleLoader = null)
        {
            InitializeComponent();
            _items = items;
            _index = startIndex;
            SubtitleLoader = subtitleLoader;
            ShowItem();
        }

        // ── 核心逻辑 ───────────────────────────────

        private void ShowItem()
        {
            // With an empty list there is nothing to index, so the window keeps its designer
            // state.
            if (_items.Count == 0) return;
            // Zoom and pan belong to the previous picture, so they are cleared before anything new
            // is shown.
            ResetZoom();
            var item = _items[_index];
            _activeImageIndex = 0;

            TbCapability.Text = item.CapabilityName;
            // The stored time is converted to the local time zone before formatting.
            TbDate.Text = item.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

            ToolGlyph.Text = "";  // 不显示图标文字

            // A missing OutputUrls list counts as one image, so the pager and next button stay
            // off.
            int imgCount = item.OutputUrls?.Count ?? 1;
            BtnPrev.IsEnabled = false;  // always starts at first image
            BtnNext.IsEnabled = imgCount >= 2;
            PagerBadge.Visibility = imgCount >= 2 ? Visibility.Visible : Visibility.Collapsed;
            TbPager.Text = imgCount >= 2 ? $"1 / {imgCount}" : "";

            // 优先用用户提示词，没有时用参数摘要
            var extra = item.ExtraParamsSummary;
            // Falls back in order: the user prompt, then the parameter summary, then a fixed
            // placeholder text.
            TbPrompt.Text = !string.IsNullOrEmpty(item.Prompt) ? item.Prompt
                          : !string.IsNullOrEmpty(extra)       ? extra
                          : "暂无创意描述";

            // An item counts as favourite if it is flagged as a whole or if any of its individual
            // images is favourited.
            _isFav = item.IsFavorite || (item.FavoriteImageUrls?.Count > 0);
            UpdateFavDisplay();
            // Archive and remove depend on the host having supplied the matching service or
            // callback.
            BtnArchive.Visibility = CanvasService != null ? Visibility.Visible : Visibility.Collapsed;
            BtnRemove.Visibility = RemoveAsync != null ? Visibility.Visible : Visibility.Collapsed;

            BuildSummaryRow(item);

            // ---- 快捷操作（仅图片任务显示）----
            var url = item.OutputUrl;
            bool multiImage = (item.OutputUrls?.Count ?? 0) >= 2;
            // Media kind is decided only from the extension at the end of OutputUrl, compared
            // case-insensitively.
            bool isVideo = url.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);
            bool isAudio = url.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)
                        || url.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".aac", StringComparison.OrdinalIgnoreCase);
            BuildThumbnails(item, multiImage, isVideo, isAudio);
            // Use actions are offered only for a single still image, while edit actions also stay
            // available for multi-image results.
            bool useSectionVisible = !isVideo && !isAudio && !multiImage && QuickAction != null;
            UseSection.Visibility = useSectionVisible ? Visibility.Visible : Visibility.Collapsed;
            bool editSectionVisible = !isVideo && !isAudio && QuickAction != null;
            EditSection.Visibility = editSectionVisible ? Visibility.Visible : Visibility.Collapsed;

            // ---- 预览区 ----
            _loadCts.Cancel();
            // Cancels any image download still running for the previous item before the preview
            // area is cleared.
            _loadCts = new CancellationTokenSource();
            // Stops a previous video so it does not keep playing behind the new content.
            PreviewVideo.Stop();
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewVideo.Visibility = Visibility.Collapsed;
            AudioPanel.Visibility = Visibility.Collapsed;
            // Drops the previous audio player so a new one can be built from scratch.
            AudioPanel.Child = null;
            PlaceholderIcon.Visibility = Visibility.Collapsed;

            if (isAudio)
            {
                _audioUrl = url;
                // Only the two generation capabilities get a kind label; for any other audio the
                // label is null and the last flag passed to Build is true.
                bool isCover = item.CapabilityId == "music_cover";
                bool isGenerate = isCover || item.CapabilityId == "music_from_text";
                string? genKind = isGenerate ? (isCover ? "翻唱" : "文生曲") : null;
                // The theme is keyed on the item id, falling back to the audio URL when the id is
                // empty.
                var theme = AudioInlinePlayer.ThemeFor(string.IsNullOrEmpty(item.Id) ? url : item.Id);
                AudioPanel.Background = new SolidColorBrush(theme.CardBg);
                AudioPanel.Child = AudioInlinePlayer.Build(url, item.Prompt, genKind, theme,
                    this, true, !isGenerate, item.Id, SubtitleLoader);
                AudioPanel.Visibility = Visibility.Visible;
            }
            else if (isVideo)
            {
                PreviewVideo.Visibility = Visibility.Visible;
                // A malformed URL makes the Uri constructor throw, in which case the placeholder
                // icon is shown instead of the player.
                try { PreviewVideo.Source = new Uri(url); PreviewVideo.Play(); }
                catch { PlaceholderIcon.Visibility = Visibility.Visible; }
            }
            else
            {
                // Multi-image items load their first image through ShowImageAtIndex so the pager
                // text and highlight are set too; the early return skips the single-image load
                // below.
                if (multiImage) { ShowImageAtIndex(item, 0); return; }
                LoadPreviewImage(url);
            }
        }

        // 缩略图切换
        private void ShowImageAtIndex(DesignHistoryItem item, int imgIdx)
        {
            var urls = item.OutputUrls;
            // Out-of-range requests are ignored, so the prev and next handlers can call this
            // without bounds checks of their own.
            if (imgIdx < 0 || imgIdx >= urls.Count) return;
            _activeImageIndex = imgIdx;

            // update thumbnail border highlight
            for (int k = 0; k < ThumbnailsPanel.Children.Count; k++)
                if (ThumbnailsPanel.Children[k] is Border b)
                    b.BorderBrush = k == imgIdx ? new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6)) : Brushes.Transparent;

            // Example with three images at index 1: both buttons are enabled and the pager reads
            // "2 / 3".
            BtnPrev.IsEnabled = imgIdx > 0;
            BtnNext.IsEnabled = imgIdx < urls.Count - 1;
            TbPager.Text = $"{imgIdx + 1} / {urls.Count}";

            LoadPreviewImage(urls[imgIdx]);
        }

        private string GetCurrentImageUrl()
        {
            var item = _items[_index];
            // Returns the selected image from a multi-image result, otherwise the single
            // OutputUrl; this is what the copy button puts on the clipboard.
            return (item.OutputUrls?.Count ?? 0) >= 2 ? item.OutputUrls[_activeImageIndex] : item.OutputUrl;
        }

        private void LoadPreviewImage(string url)
        {
            // Clears the old picture and its clip first so a stale image is never shown while the
            // new one downloads.
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Visible;
            PreviewImage.Clip = null;
            // Remove first to prevent stacking when ShowItem is called multiple times
            PreviewImage.SizeChanged -= OnPreviewImageSizeChanged;
            PreviewImage.SizeChanged += OnPreviewImageSizeChanged;
            // Even when ShowItem has just cancelled, switching thumbnails reaches here directly,
            // so the previous download is cancelled again.
            _loadCts.Cancel();
            _loadCts = new CancellationTokenSource();
            var cts = _loadCts;
            // The token is captured before the download starts; each later load swaps _loadCts for
            // a new source, so a late result from an earlier image sees its own cancelled token and
            // never replaces the current preview.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient();
                    var bytes = await http.GetByteArrayAsync(url, cts.Token);
                    // The download may finish just after a newer load cancelled it, so the result
                    // is dropped before any decoding.
                    if (cts.IsCancellationRequested) return;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(bytes);
                    // OnLoad reads the whole stream during EndInit, so the bitmap no longer needs
                    // the memory stream afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap usable from the UI thread even though it was built
                    // on a thread-pool thread.
                    bmp.Freeze();
                    Dispatcher.Invoke(() =>
                    {
                        // Checked again on the UI thread because a newer load can cancel between
                        // decoding and this dispatch.
                        if (!cts.IsCancellationRequested)
                            PreviewImage.Source = bmp;
                    });
                }
                catch { Dispatcher.Invoke(() => { if (!cts.IsCancellationRequested) PlaceholderIcon.Visibility = Visibility.Visible; }); }
            }, cts.Token);
        }

        private void OnPreviewImageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Clips the image to its rendered size with 12-pixel rounded corners, redone every
            // time the layout size changes.
            double w = e.NewSize.Width, h = e.NewSize.Height;
            if (w > 0 && h > 0)
                PreviewImage.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 12, 12);
        }

        // 构建缩略图条
        private void BuildThumbnails(DesignHistoryItem item, bool isMulti, bool isVideo, bool isAudio)
        {
            ThumbnailsPanel.Children.Clear();
            // Videos and audio have no thumbnail strip at all.
            if (isAudio || isVideo) { ThumbnailsPanel.Visibility = Visibility.Collapsed; return; }
            ThumbnailsPanel.Visibility = Visibility.Visible;

            // A single image still gets one thumbnail built from OutputUrl, but it is not
            // clickable.
            var imgUrls = isMulti ? item.OutputUrls : new[] { item.OutputUrl };
            for (int i = 0; i < imgUrls.Count; i++)
            {
                // Copies the loop counter so each click handler captures its own index rather than
                // the final loop value.
                int idx = i;
                string thumbUrl = imgUrls[idx];
                var img = new Image { Stretch = Stretch.UniformToFill };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);
                var thumb = new Border
                {
                    Width = 101, Height = 101,
                    BorderBrush = idx == 0 ? new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6)) : Brushes.Transparent,
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(10),
                    ClipToBounds = true,
                    Cursor = isMulti ? Cursors.Hand : Cursors.Arrow,
                    Margin = new Thickness(0, 0, 8, 8),
                    Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEF, 0xF2)),
                    Child = img
                };
                // Thumbnail downloads have no cancellation token; failures leave the grey
                // background and are otherwise ignored.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var http = new HttpClient();
                        var bytes = await http.GetByteArrayAsync(thumbUrl);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = new MemoryStream(bytes);
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        Dispatcher.Invoke(() => img.Source = bmp);
                    }
                    catch { }
                });
                if (isMulti)
                {
                    // Clicking a thumbnail swaps the large preview through the same path as the
                    // prev and next buttons.
                    thumb.MouseLeftButtonUp += (_, _2) => ShowImageAtIndex(item, idx);
                }
                ThumbnailsPanel.Children.Add(thumb);
            }
        }

        // 智能参考微缩图
        private void BuildSummaryRow(DesignHistoryItem item)
        {
            SummaryRow.Children.Clear();
            // The reference row appears only when the item has a first input image; otherwise it
            // stays empty.
            if (string.IsNullOrEmpty(item.InputImage1Url)) return;

            string inputUrl = item.InputImage1Url;

            // 缩略图
            var thumb = new Image { Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.Fant);
            var thumbBorder = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(4),
                ClipToBounds = true, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEF, 0xF2)),
                Child = thumb
            };
            // Clicking the small thumbnail opens the input image URL with the shell's default
            // handler.
            thumbBorder.MouseLeftButtonUp += (_, _2) =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(inputUrl) { UseShellExecute = true });
            _ = Task.Run(async () =>
            {
                try { using var http = new HttpClient(); var bytes = await http.GetByteArrayAsync(inputUrl); var bmp = new BitmapImage(); bmp.BeginInit(); bmp.StreamSource = new MemoryStream(bytes); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze(); Dispatcher.Invoke(() => thumb.Source = bmp); } catch { }
            });

            // hover 浮层（大图预览）
            bool popLoaded = false;
            var popImg = new Image { Height = 150, Stretch = Stretch.Uniform };
            var popImgBorder = new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)), Child = popImg,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.18, Color = Color.FromRgb(0x12, 0x15, 0x1D) } };
            var thumbPopTip = new ToolTip
            {
                Content = popImgBorder,
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(0),
                HasDropShadow = false
            };
            // Runs on the UI thread when the tooltip opens; the download is awaited without
            // blocking and the result is assigned through the Dispatcher.
            thumbPopTip.Opened += async (_, _2) =>
            {
                if (popLoaded) return; popLoaded = true;
                try
                {
                    using var http = new HttpClient();
                    var bytes = await http.GetByteArrayAsync(inputUrl);
                    var bmp = new BitmapImage(); bmp.BeginInit(); bmp.StreamSource = new MemoryStream(bytes);
                    bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
                    await Dispatcher.InvokeAsync(() => popImg.Source = bmp);
                }
                catch { }
            };
            ToolTipService.SetToolTip(thumbBorder, thumbPopTip);
            // A 200 ms delay means the preview opens only when the pointer rests on the thumbnail.
            ToolTipService.SetInitialShowDelay(thumbBorder, 200);
            ToolTipService.SetPlacement(thumbBorder, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            ToolTipService.SetVerticalOffset(thumbBorder, -8);

            SummaryRow.Children.Add(thumbBorder);
            // The three labels are fixed texts; none of them is read from the item.
            SummaryRow.Children.Add(MkSummaryTb("智能参考", Color.FromRgb(0x8A, 0x8A, 0x8A)));
            SummaryRow.Children.Add(MkSep());
            SummaryRow.Children.Add(MkSummaryTb("原图比例", Color.FromRgb(0x8A, 0x8A, 0x8A), new Thickness(0)));
            SummaryRow.Children.Add(MkSep());
            SummaryRow.Children.Add(MkSummaryTb("1K", Color.FromRgb(0x8A, 0x8A, 0x8A), new Thickness(0)));
        }

        // 摘要文字样式
        private static TextBlock MkSummaryTb(string text, Color color, Thickness? margin = null) =>
            new TextBlock
            {
                Text = text,
                FontSize = 11.0,
                Foreground = new SolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margin ?? new Thickness(0)
            };

        // 分隔线
        private static Border MkSep() =>
            new Border
            {
                Width = 1,
                Background = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Height = 10.0
            };

        private void UpdateFavDisplay()
        {
            // Both star images are looked up in resources; if a key is not found, the icon source
            // becomes null.
            FavGlyph.Source = _isFav
                ? (TryFindResource("FavStarActiveImage") as ImageSource)
                : (TryFindResource("FavStarDarkImage") as ImageSource);
        }

        private void ShowToast(string message)
        {
            // Stopping the previous timer keeps an old tick from hiding a newly shown message
            // early.
            _toastTimer?.Stop();
            DetailToastText.Text = message;
            DetailToastBorder.Visibility = System.Windows.Visibility.Visible;
            _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.0) };
            // Each toast disappears two seconds after its own start, and the timer stops itself so
            // it fires once.
            _toastTimer.Tick += (_, _) =>
            {
                DetailToastBorder.Visibility = System.Windows.Visibility.Collapsed;
                _toastTimer!.Stop();
            };
            _toastTimer.Start();
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            var item = _items[_index];
            // Only multi-image items page, and only when not already on the first image.
            if ((item.OutputUrls?.Count ?? 0) >= 2 && _activeImageIndex > 0)
                ShowImageAtIndex(item, _activeImageIndex - 1);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            var item = _items[_index];
            // Moves forward only while a later image exists; for three images that means indexes 0
            // and 1.
            if ((item.OutputUrls?.Count ?? 0) >= 2 && _activeImageIndex < item.OutputUrls!.Count - 1)
                ShowImageAtIndex(item, _activeImageIndex + 1);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOpenAudio_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_audioUrl))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_audioUrl) { UseShellExecute = true });
        }

        private async void BtnFav_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            // The star and toast update at once, before the host callback runs, and the callback
            // always receives OutputUrl rather than the selected image.
            _isFav = !_isFav;
            UpdateFavDisplay();
            ShowToast(_isFav ? "已添加至收藏" : "已取消收藏");
            if (ToggleFavAsync != null)
                await ToggleFavAsync(_items[_index], _items[_index].OutputUrl);
        }

        private void BtnCopyAction_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            if (AIAssistantClient.Helpers.ClipboardHelper.TrySetText(GetCurrentImageUrl(), out var copyErr))
                ShowToast("已复制到剪贴板");
            else
                ShowToast("复制失败：" + copyErr);
        }

        private void InvokeQuickAction(string capId)
        {
            if (_items.Count == 0) return;
            // If no QuickAction was supplied, the window still closes.
            QuickAction?.Invoke(capId, _items[_index].OutputUrl);
            Close();
        }

        private void BtnQuickCutout_Click(object sender, RoutedEventArgs e) => InvokeQuickAction("background_removal");

        private void BtnQuickEnhance_Click(object sender, RoutedEventArgs e) => InvokeQuickAction("image_enhance");

        private void BtnReedit_Click(object sender, RoutedEventArgs e)
        {
            // Re-edit reuses the item's own capability id, so the host reopens the tool that made
            // the result.
            if (_items.Count > 0) InvokeQuickAction(_items[_index].CapabilityId);
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) return;
            var url = _items[_index].OutputUrl;
            // The extension is taken from the end of the URL, lower-cased and without its dot.
            var ext = Path.GetExtension(url).TrimStart('.').ToLower();

            var isVideo = ext is "mp4" or "mov";
            // Same audio extensions as ShowItem, so an aac result skips the image format dialog.
            var isAudio = ext is "mp3" or "m4a" or "wav" or "aac";
            // Only images ask for a target format; cancelling that dialog returns null and aborts
            // the whole download.
            var imageFormat = (isVideo || isAudio) ? null : DownloadFormatDialog.Show(this);
            if (!isVideo && !isAudio && imageFormat == null) return;

            // Example: an mp4 URL gives the filter "*.mp4"; a png chosen in the format dialog
            // gives "PNG 图片|*.png".
            string filter = isVideo ? $"视频文件 (*.{ext})|*.{ext}"
                          : isAudio ? $"音频文件 (*.{ext})|*.{ext}"
                          : $"{imageFormat!.ToUpper()} 图片|*.{imageFormat}";
            // Images get a fixed default name with the chosen extension, while video and audio
            // keep the file name from the URL.
            var dlg = new SaveFileDialog { FileName = imageFormat != null ? $"syneren-result.{imageFormat}" : Path.GetFileName(url), Filter = filter };
            if (dlg.ShowDialog() == true)
            {
                var savePath = dlg.FileName;
                if (imageFormat != null)
                    _ = Task.Run(async () =>
                    {
                        // Images go through the export helper with the chosen format and the
                        // transcoder; its result reports success or an error text.
                        var r = await AIAssistantClient.Helpers.ImageExport.ExportAsync(
                            url, imageFormat, savePath, AIAssistantClient.Helpers.ImageTranscoder.Convert);
                        if (!r.Ok)
                            Logger.Warn($"[DesignHistoryPreview] 图片导出失败 url={url.Split('?')[0]} reason={r.Error}");
                        Dispatcher.Invoke(() => ShowToast(r.Ok ? "已下载" : r.Error!));
                    });
                else
                    _ = Task.Run(async () => {
                        try
                        {
                            using var http = new HttpClient();
                            var bytes = await http.GetByteArrayAsync(url);
                            await File.WriteAllBytesAsync(savePath, bytes);
                            Dispatcher.Invoke(() => ShowToast("已下载"));
                        }
                        catch (Exception ex)
                        {
                            Dispatcher.Invoke(() => ShowToast("下载失败：" + ex.Message));
                        }
                    });
            }
        }

        private void BtnArchive_Click(object sender, RoutedEventArgs e)
        {
            if (CanvasService == null || _items.Count == 0) return;
            var item = _items[_index];
            // Falls back to the output itself when the item has no separate thumbnail.
            var thumb = item.ThumbnailUrl ?? item.OutputUrl;
            var dlg = new ArchivePickerWindow(
                CanvasService, item.Id,
                item.CapabilityId, thumb, item.OutputUrl);
            dlg.Owner = this;
            // The toast is shown only when the dialog reports success.
            if (dlg.ShowDialog() == true)
                ShowToast("已添加至团队空间");
        }

        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (RemoveAsync == null) return;
            await RemoveAsync();
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fits the window to the screen work area before the second ShowItem pass.
            AIAssistantClient.Helpers.WindowFitHelper.FitToWorkArea(this, Width, Height);
            ShowItem();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_items.Count == 0) return;
            var item = _items[_index];
            var urls = item.OutputUrls;
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                // The arrow keys page only inside a multi-image item, with the same bounds as the
                // prev and next buttons.
                case Key.Left when (urls?.Count ?? 0) >= 2 && _activeImageIndex > 0:
                    ShowImageAtIndex(item, _activeImageIndex - 1);
                    break;
                case Key.Right when (urls?.Count ?? 0) >= 2 && _activeImageIndex < urls!.Count - 1:
                    ShowImageAtIndex(item, _activeImageIndex + 1);
                    break;
            }
        }

        // ── 预览图缩放与拖拽 ───────────────────────────────

        private void ContentArea_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Zoom applies only to a loaded still image; video, audio and an empty preview ignore
            // the wheel.
            if (PreviewImage.Visibility != Visibility.Visible || PreviewImage.Source == null) return;

            double oldScale = _scale;
            // Each wheel notch scales by 1.1 or 1/1.1, so going from 1.0 to the 6.0 limit takes
            // about 19 notches.
            double factor = e.Delta > 0 ? 1.1 : (1.0 / 1.1);
            _scale = Math.Clamp(_scale * factor, MinScale, MaxScale);
            // At either limit the clamp leaves the scale unchanged, and the event is not handled.
            if (Math.Abs(_scale - oldScale) < 0.0001) return;

            // 以鼠标位置为中心缩放
            var p = e.GetPosition(PreviewImage);
            double cx = PreviewImage.ActualWidth / 2, cy = PreviewImage.ActualHeight / 2;
            double factorApplied = _scale / oldScale;
            // Keeps the point under the cursor in place, measured from the image centre. Example:
            // scale from 1.0 to 1.1, X at 0, cursor 100 px right of centre gives (0 - 100) * 1.1 +
            // 100 = -10.
            PreviewTranslate.X = (PreviewTranslate.X - (p.X - cx)) * factorApplied + (p.X - cx);
            PreviewTranslate.Y = (PreviewTranslate.Y - (p.Y - cy)) * factorApplied + (p.Y - cy);

            // Back at 1x, the offset is zeroed so rounding cannot leave the image slightly
            // shifted.
            if (_scale <= MinScale + 0.0001) { PreviewTranslate.X = 0; PreviewTranslate.Y = 0; }

            ApplyTransform();
            // Example with a 400 px wide image at 1.1x: the overflow limit is 20 px, so the -10
            // from the zoom step is kept.
            ClampPan();
            e.Handled = true;
        }

        private void PreviewImage_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Panning starts only when the image is zoomed in; at 1x the click passes on.
            if (_scale <= MinScale + 0.0001) return;
            _isPanning = true;
            // Window coordinates are used because the image itself moves while dragging.
            _panStart = e.GetPosition(this);
            // Capturing the mouse keeps move and up events arriving even when the pointer leaves
            // the image.
            PreviewImage.CaptureMouse();
            PreviewImage.Cursor = System.Windows.Input.Cursors.SizeAll;
            e.Handled = true;
        }

        private void PreviewImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isPanning) return;
            var p = e.GetPosition(this);
            PreviewTranslate.X += p.X - _panStart.X;
            PreviewTranslate.Y += p.Y - _panStart.Y;
            // Storing the new point makes each move apply only the distance since the last event.
            _panStart = p;
            ClampPan();
        }

        private void PreviewImage_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_isPanning) return;
            _isPanning = false;
            PreviewImage.ReleaseMouseCapture();
            PreviewImage.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void ApplyTransform()
        {
            PreviewScale.ScaleX = _scale;
            PreviewScale.ScaleY = _scale;
        }

        private void ClampPan()
        {
            // The offset may be at most half the extra size, so an image edge never moves inside
            // the frame. Example: 400 px at 2x allows ±200 px.
            double maxX = Math.Max(0, (PreviewImage.ActualWidth * _scale - PreviewImage.ActualWidth) / 2);
            double maxY = Math.Max(0, (PreviewImage.ActualHeight * _scale - PreviewImage.ActualHeight) / 2);
            PreviewTranslate.X = Math.Clamp(PreviewTranslate.X, -maxX, maxX);
            PreviewTranslate.Y = Math.Clamp(PreviewTranslate.Y, -maxY, maxY);
        }

        private void ResetZoom()
        {
            _scale = MinScale;
            _isPanning = false;
            // The transforms are null-checked before use, so an unset transform is skipped instead
            // of throwing.
            if (PreviewScale != null) { PreviewScale.ScaleX = 1; PreviewScale.ScaleY = 1; }
            if (PreviewTranslate != null) { PreviewTranslate.X = 0; PreviewTranslate.Y = 0; }
        }

    }
}
