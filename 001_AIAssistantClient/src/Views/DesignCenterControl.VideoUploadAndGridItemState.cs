/*
 * Edits the style-garment and accessory category rows, uploads the inputs for video generation and
 * starts it, deletes canvas nodes off the UI thread, fetches text-edit cost estimates, and holds
 * the per-tile state for history grid items. Row handlers read the row index from the sender's Tag
 * and return early when it is past the end of the list. Uploads, deletes, estimates, copies and
 * downloads run as tasks, and they reach controls only through the Dispatcher.
 * HistoryGridItemState bundles one tile's controls and flags, so its handlers share play,
 * favourite and hover state, and they dereference those fields without checks.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    private void StyleRemove_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the row index as a boxed int, and the direct cast throws if a button was
        // created without one.
        int idx = (int)((System.Windows.FrameworkElement)sender).Tag;
        if (idx >= this._styleGarments.Count)
            return;
        // Removing an item shifts every later item down by one. For example, removing index 1 of
        // three moves the old index 2 to 1, which is why the rows are refreshed straight after.
        this._styleGarments.RemoveAt(idx);
        this.RefreshStyleGarments();
    }

    private void StyleCategory_Changed(object sender, SelectionChangedEventArgs e)
    {
        ComboBox c = (ComboBox)sender;
        // Unlike the remove handler, the pattern match quietly ignores a combo whose Tag is not an
        // int.
        if (c.Tag is not int idx || idx >= this._styleGarments.Count)
            return;
        // No selection, or an item without a string Tag, yields the empty string, which stands for
        // "no category".
        string tag = (c.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
        // Strict dedup — an empty tag is always allowed; otherwise reject when
        // another row already uses this tag. On reject, toast and revert the
        // combo's selection to the row's prior category.
        if (!string.IsNullOrEmpty(tag) &&
            this._styleGarments.Where((g, gi) => gi != idx).Any(g => g.Category == tag))
        {
            this.ShowInlineToast("已存在相同品类，请重新选择");
            // Item 0 is the empty option and item k+1 maps to _styleCategoryOptions[k]. For
            // example, a prior category equal to options[2] reselects index 3. A category missing
            // from the options gives IndexOf -1 and so index 0. Setting SelectedIndex re-raises
            // SelectionChanged, and there is no guard flag here, so this handler runs again with
            // the prior tag.
            c.SelectedIndex = string.IsNullOrEmpty(this._styleGarments[idx].Category)
                ? 0
                : Array.IndexOf(_styleCategoryOptions, this._styleGarments[idx].Category) + 1;
            return;
        }
        this._styleGarments[idx].Category = tag;
        // Only the generate button is refreshed, because the combo already shows the new choice.
        this.RefreshGenerateButton();
    }

    // ─── Accessory multi-select (mirrors style garment) ──────

    private void AccessoryRemove_Click(object sender, RoutedEventArgs e)
    {
        int idx = (int)((System.Windows.FrameworkElement)sender).Tag;
        if (idx >= this._accessories.Count) return;
        this._accessories.RemoveAt(idx);
        this.RefreshAccessories();
    }

    private void AccessoryCategory_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The flag is set around the programmatic revert below, so the SelectionChanged that the
        // revert raises is ignored here.
        if (this._accessoryCategorySyncing) return;
        var combo = (ComboBox)sender;
        if (combo.Tag is not int idx || idx >= this._accessories.Count) return;
        var tag = (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
        if (this.IsAccessoryCategoryTaken(tag, idx))
        {
            this._accessoryCategorySyncing = true;
            // This uses the same mapping as the style rows: index 0 is empty and option k is at
            // k+1, with -1 from IndexOf falling back to 0.
            combo.SelectedIndex = string.IsNullOrEmpty(this._accessories[idx].Category)
                ? 0
                : Array.IndexOf(_accessoryCategoryOptions, this._accessories[idx].Category) + 1;
            this._accessoryCategorySyncing = false;
            this.ShowInlineToast("已存在相同品类，请重新选择");
            return;
        }
        this._accessories[idx].Category = tag;
        // Defer RefreshAccessories until this SelectionChanged cycle ends.
        this.Dispatcher.BeginInvoke(new Action(this.RefreshAccessories),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Uploads the input images and reference frames, then hands off to video generation on the UI thread.</summary>
    private async Task ProcessVideoUpload(DesignCapability cap, System.Collections.Generic.List<byte[]>? videoRefSnapshot, string subjectType, VideoModel model, VideoDuration duration, VideoRatio ratio, VideoResolution resolution, string prompt)
    {
        // Each URL stays null when its image bytes were never set, which the failure check below
        // relies on.
        string? img1Url = null, img2Url = null;

        if (this._image1Jpeg != null)
            img1Url = await this._design.UploadToOSSAsync(this._image1Jpeg, "img1.jpg", "image/jpeg");

        if (this._image2Jpeg != null)
            img2Url = await this._design.UploadToOSSAsync(this._image2Jpeg, "img2.jpg", "image/jpeg");

        System.Collections.Generic.List<string>? imageUrls = null;
        if (videoRefSnapshot != null && videoRefSnapshot.Count > 0)
        {
            imageUrls = new System.Collections.Generic.List<string>();
            // At most VideoMaxRefImages frames are uploaded, one after another. With five frames
            // and a limit of three, only vref0 to vref2 are sent. A failed upload returns null and
            // is skipped, so the list can be shorter than the snapshot.
            for (int i = 0; i < videoRefSnapshot.Count && i < VideoMaxRefImages; i++)
            {
                var url = await this._design.UploadToOSSAsync(videoRefSnapshot[i], $"vref{i}.jpg", "image/jpeg");
                if (url != null) imageUrls.Add(url);
            }
            // If every reference upload failed, null is passed on rather than an empty list.
            if (imageUrls.Count == 0) imageUrls = null;
        }

        // A failed upload of a present main image aborts the whole run, while failed reference
        // frames only shrink imageUrls.
        if ((this._image1Jpeg != null && img1Url == null) ||
            (this._image2Jpeg != null && img2Url == null))
        {
            // The toast is marshalled to the UI thread and not awaited before returning.
            this.Dispatcher.InvokeAsync(() => this.ShowFeedToast("图片上传失败，请检查网络后重试"));
            return;
        }

        this.Dispatcher.InvokeAsync(() =>
        {
            // Decompose uses only image 1 and an empty prompt. It records the chosen model,
            // duration, ratio and resolution on _design before generating.
            if (cap.Id == "video_decompose")
            {
                this._design.DecomposeOriginalImageUrl = img1Url;
                this._design.DecomposeSubjectType = subjectType;
                this._design.DecomposeVideoModel = model;
                this._design.DecomposeVideoDuration = duration;
                this._design.DecomposeVideoRatio = ratio;
                this._design.DecomposeVideoResolution = resolution;
                // With a custom last frame, the full video is generated at once. Otherwise a
                // preview-only run starts after the person flag, the last frame and the alert flag
                // are reset, so the previous decompose leaves nothing behind.
                if (this._customLastFrameOSSUrl != null)
                {
                    this._design.DecomposeLastFrameUrl = this._customLastFrameOSSUrl;
                    this._design.GenerateVideo(cap, "", img1Url, null, null, null,
                        model, duration, ratio, resolution, subjectType, previewOnly: false,
                        lastFrameUrl: this._customLastFrameOSSUrl);
                }
                else
                {
                    this._design.DecomposeHasPerson = false;
                    this._design.DecomposeLastFrameUrl = null;
                    this._lastDecomposePersonAlertShown = false;
                    this._design.GenerateVideo(cap, "", img1Url, null, null, null,
                        model, duration, ratio, resolution, subjectType, previewOnly: true);
                }
            }
            else
            {
                // The current video and audio URLs are copied into locals, so the regenerate
                // closure keeps these values even if the fields change later.
                string? videoOss = this._videoOSSUrl;
                string? audioOss = this._audioOSSUrl;
                // regen is declared first so that the lambda can pass itself as regenerateAction,
                // and each regeneration hands the same action on.
                Action? regen = null;
                regen = () => this._design.GenerateVideo(cap, prompt, img1Url, img2Url, videoOss, audioOss, model, duration, ratio,
                    resolution, subjectType, previewOnly: false, imageUrls: imageUrls, regenerateAction: regen);
                this._design.GenerateVideo(cap, prompt, img1Url, img2Url, videoOss, audioOss, model, duration, ratio,
                    resolution, subjectType, previewOnly: false, imageUrls: imageUrls, regenerateAction: regen);
            }
        });
    }

    /// <summary>Deletes the node in the background so the UI thread is never blocked by network latency. The canvas is notified via the dispatcher after success.</summary>
    private void HandleCanvasFileRemoved(ViewNode node, CanvasDetailControl? canvasCtrl)
    {
        // This is fire-and-forget: nothing awaits the task, so an exception from DeleteNodeAsync
        // goes unobserved.
        _ = Task.Run(async () =>
        {
            if (this.CanvasService != null)
            {
                bool deleted = await this.CanvasService.DeleteNodeAsync(node.Id);
                // The canvas is told only when the delete reports success. Invoke blocks the
                // worker until the UI call finishes, and a null canvasCtrl makes it a no-op.
                if (deleted) this.Dispatcher.Invoke(() => canvasCtrl?.NotifyFileRemoved());
            }
        });
    }

    private void FocusTextEditPromptBox()
    {
        this.TextEditPromptBox.Focus();
    }

    // ── 询价 ──────────────────────────
    private async Task UpdateTextEditCostEstimateAsync(CancellationTokenSource cts)
    {
        // The estimate is always for a single 1K text_to_image generation, whatever the current
        // prompt is.
        var r = await this._design.EstimateCostAsync("1K", 1, true, 1, null, null, capability: "text_to_image");
        // Cancellation is checked only after the estimate returns, so a superseded request does
        // not overwrite the hint, although the request itself still runs.
        if (!cts.IsCancellationRequested)
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                // A null result or an empty EstimatedForce shows a dash placeholder instead of a
                // number.
                this.TextEditCostHint.Text = r?.EstimatedForce.HasValue == true
                    ? $"预计消耗 {r.EstimatedForce.Value} 原力"
                    : "预计消耗 — 原力";
            });
        }
    }

    // MARK: - History Grid Item

    private sealed partial class HistoryGridItemState
    {
        public bool videoPlaying;
        public MediaElement video;
        public bool videoBroken;
        public Border playOverlay;
        public string url;
        public DesignHistoryItem item;
        public DesignCenterControl control;
        public bool isFav;
        public Image favIconImg;
        public ToolTip favTip;
        public Grid container;
        public Border barBg;
        public bool isVideo;
        public Button textEditBtn;
        public double expandedWidth;
        public Border bottomBarBg;
        public Border bg;
        public IReadOnlyList<DesignHistoryItem> snapshot;

        /// <summary>
        /// Once a video fails to load, the tile is marked broken, the play overlay comes back and
        /// the error is logged with its URL.
        /// </summary>
        public void OnVideoFailed(object sender, ExceptionRoutedEventArgs args)
        {
            this.videoBroken = true;
            this.videoPlaying = false;
            if (this.playOverlay != null)
                this.playOverlay.Visibility = Visibility.Visible;
            Logger.Warn("[Design] 视频打不开 url=" + this.url + " err=" + args.ErrorException?.Message);
        }

        public void OnVideoEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and pausing makes the next play start from the beginning. Errors from a
            // media element in a bad state are swallowed, so the overlay still returns.
            try
            {
                this.video.Position = TimeSpan.Zero;
                this.video.Pause();
            }
            catch { }
            if (this.playOverlay != null)
                this.playOverlay.Visibility = Visibility.Visible;
            this.videoPlaying = false;
        }

        public void OnSubtitleExpandChanged(bool exp)
        {
            // Items without an Id cannot be tracked, so their expanded state is not kept.
            if (this.item.Id == null)
                return;
            if (exp)
            {
                // Expanded state lives in the owning control's _expandedSubtitleTaskIds, keyed by
                // task Id, so it outlives this tile.
                this.control._expandedSubtitleTaskIds.Add(this.item.Id);
                return;
            }
            this.control._expandedSubtitleTaskIds.Remove(this.item.Id);
        }

        public AudioSubtitle LookupCachedSubtitle(string tid)
        {
            // This returns null when _design has no cached subtitle for the task.
            if (!this.control._design.TryGetCachedSubtitle(tid, out AudioSubtitle cached))
                return null;
            return cached;
        }

        public void OnFavoriteClick(object sender, RoutedEventArgs e)
        {
            // This toggles the favourite. The service call, the flag, the icon and the tooltip are
            // all switched together.
            if (this.isFav)
            {
                this.control._design.RemoveFavorite(this.item.Id, this.url);
                this.isFav = false;
                this.favIconImg.Source = this.control.TryFindResource("FavStarWhiteImage") as ImageSource;
                this.favTip.Content = "添加至个人收藏夹";
                // When the pointer is not over the tile, the bar fades to 0 over 300 ms and
                // shrinks to 29, the collapsed width that the mouse-enter animation also falls
                // back to. Hit testing is switched off once the fade completes.
                if (!this.container.IsMouseOver)
                {
                    var fade = new DoubleAnimation(0d, new Duration(TimeSpan.FromMilliseconds(300d)))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    fade.Completed += this.OnBarFadeCompleted;
                    this.barBg.BeginAnimation(UIElement.OpacityProperty, fade);
                    this.barBg.BeginAnimation(FrameworkElement.WidthProperty,
                        new DoubleAnimation(29d, new Duration(TimeSpan.FromMilliseconds(280d)))
                        {
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                        });
                }
                this.control.ShowFeedToast("已取消收藏");
                return;
            }
            this.control._design.AddFavorite(this.item.Id, this.url);
            this.isFav = true;
            this.favIconImg.Source = this.control.TryFindResource("FavStarActiveImage") as ImageSource;
            this.favTip.Content = "取消收藏";
            // A favourited tile keeps its bar visible and clickable even when the pointer is not
            // over it.
            this.barBg.Opacity = 1d;
            this.barBg.IsHitTestVisible = true;
            this.control.ShowFeedToast("已添加至收藏");
        }

        private void OnBarFadeCompleted(object sender, EventArgs e)
        {
            // isFav is checked again because the user may favourite the tile during the 300 ms
            // fade, and then the bar must stay clickable.
            if (!this.isFav)
                this.barBg.IsHitTestVisible = false;
        }

        public void OnArchiveClick(object sender, RoutedEventArgs e)
        {
            if (this.control.CanvasService == null)
                return;
            // When the item has no thumbnail, the result URL is passed as the thumbnail as well.
            var picker = new ArchivePickerWindow(this.control.CanvasService, this.item.Id, this.item.CapabilityId, this.item.ThumbnailUrl ?? this.url, this.url)
            {
                Owner = Window.GetWindow(this.control)
            };
            // ShowDialog returns a nullable bool, and only an explicit true shows the confirmation
            // toast.
            if (picker.ShowDialog().GetValueOrDefault())
                this.control.ShowFeedToast("已添加至团队空间");
        }

        public void OnCopyClick(object sender, RoutedEventArgs e)
        {
            // Videos copy only their link. Images are copied by a background task that is not
            // awaited.
            if (this.isVideo)
            {
                this.control.Dispatcher.Invoke(() => ClipboardHelper.TrySetText(this.url));
                this.control.ShowFeedToast("已复制视频链接");
                return;
            }
            Task.Run(this.CopyImageToClipboardAsync);
        }

        public void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            if (this.isVideo)
            {
                try
                {
                    // The shell opens the video URL with its default handler, and any failure to
                    // launch is ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this.url) { UseShellExecute = true });
                }
                catch { }
                return;
            }
            // A null format means the dialog was cancelled.
            string format = DownloadFormatDialog.Show(Window.GetWindow(this.control));
            if (format == null)
                return;
            string downloadsDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // The file name is fixed and only the extension follows the chosen format.
            string outPath = System.IO.Path.Combine(downloadsDir, "syneren-result." + format);
            Task.Run(() => this.DownloadResultAsync(format, downloadsDir, outPath));
        }

        public void OnRemoveBackgroundClick(object sender, RoutedEventArgs e)
        {
            this.control.PreviewQuickAction("background_removal", this.url);
        }

        public void OnEnhanceClick(object sender, RoutedEventArgs e)
        {
            this.control.PreviewQuickAction("image_enhance", this.url);
        }

        public void OnTextEditClick(object sender, RoutedEventArgs e)
        {
            this.control.ShowTextEditPopover(this.textEditBtn, this.url);
        }

        public void OnMultiviewClick(object sender, RoutedEventArgs e)
        {
            // If the character_customization capability is absent, the click does nothing.
            DesignCapability cap = DesignCapability.All.FirstOrDefault(c => c.Id == "character_customization");
            if (cap == null)
                return;
            this.control._design.GenerateCharacterMultiview(cap, this.url, null);
            this.control.ShowFeedToast("已提交多视角生成");
        }

        public void OnSaveCharacterClick(object sender, RoutedEventArgs e)
        {
            this.control.SaveCharacterToLibrary(this.url);
        }

        public void OnContainerMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // The bar widens to expandedWidth over 420 ms, starting from its current width, or
            // from 29 before the first layout when ActualWidth is still 0.
            this.barBg.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(this.barBg.ActualWidth > 0d ? this.barBg.ActualWidth : 29d, this.expandedWidth,
                    new Duration(TimeSpan.FromMilliseconds(420d))) { EasingFunction = ease });
            this.barBg.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1d, new Duration(TimeSpan.FromMilliseconds(300d))) { EasingFunction = ease });
            this.barBg.IsHitTestVisible = true;
            this.bottomBarBg.Visibility = Visibility.Visible;
        }
    }
}
