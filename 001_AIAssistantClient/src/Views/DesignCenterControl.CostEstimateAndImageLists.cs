/*
 * Computes the debounced cost estimate shown in the design form, and manages two uploaded-image
 * lists (visual-merchandising garments and video reference images), the adding of style garments,
 * and the @-mention popup for style reference images. Every estimate request shares
 * `_estimateCts`. Each new schedule cancels the previous token, waits 400 ms on a background task,
 * calls the `_design` service, and returns the result to the UI thread through `Dispatcher` only
 * if its own token was not cancelled in the meantime. Music, super-resolution, audio and the
 * remaining generation capabilities each take their own branch and parameter set. The image add
 * handlers read the picked files, re-encode them with `ConvertToJpeg`, append them to a capped
 * list and then call that list's refresh method.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;
using System.Text.Json;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>触发报价预估（防抖）。音乐/音频按能力预估；视频：分辨率+秒数+参考图数；高清放大单独预估；其余生成类：按清晰度+张数+源图数。</summary>
        private void ScheduleCostEstimate()
        {
            // Copy the selected capability into a local so the background lambdas keep the one
            // that was current when this estimate was scheduled.
            var cap = _selectedCap;
            if (cap == null) { CostEstimateBar.Visibility = Visibility.Collapsed; return; }

            if (cap.IsMusicCapability)
            {
                CostEstimateBar.Visibility = Visibility.Visible;
                // Cancelling the previous source makes any pending delay throw or any finished
                // request get discarded, so only the latest schedule can update the bar.
                _estimateCts?.Cancel();
                var musicCts = new System.Threading.CancellationTokenSource();
                _estimateCts = musicCts;
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // The cancellable 400 ms delay is the debounce: a newer schedule cancels this
                    // token, `Task.Delay` throws, and the catch returns without sending a request.
                    try { await System.Threading.Tasks.Task.Delay(400, musicCts.Token); } catch { return; }
                    // The music estimate sends no resolution, a count of 1, no source images and
                    // no duration or model, so only the capability id decides the price.
                    var m = await _design.EstimateCostAsync("", 1, false, 0, null, null, cap.Id);
                    // The request itself is not given the token, so it still completes after a
                    // cancel; this check drops its result instead of overwriting a newer estimate.
                    if (musicCts.IsCancellationRequested) return;
                    // UI elements may only be touched on the dispatcher thread, so the result is
                    // applied through `InvokeAsync` rather than from the pool thread.
                    await Dispatcher.InvokeAsync(() => ApplyCostEstimate(m));
                });
                return;
            }

            // Super-resolution hides the general cost bar and reports its price in
            // `SuperresInfoText` through its own estimate path.
            if (cap.Id == "image_superres")
            {
                CostEstimateBar.Visibility = Visibility.Collapsed;
                ScheduleSuperresEstimate();
                return;
            }

            if (cap.IsAudioCapability)
            {
                CostEstimateBar.Visibility = Visibility.Visible;
                _estimateCts?.Cancel();
                var audioCts = new System.Threading.CancellationTokenSource();
                _estimateCts = audioCts;
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await System.Threading.Tasks.Task.Delay(400, audioCts.Token); } catch { return; }
                    // Audio capabilities all estimate under the fixed id "audio_generation", with
                    // a count of 0, instead of their own `cap.Id`.
                    var a = await _design.EstimateCostAsync("", 0, false, 0, null, null, "audio_generation");
                    if (audioCts.IsCancellationRequested) return;
                    await Dispatcher.InvokeAsync(() => ApplyCostEstimate(a));
                });
                return;
            }

            CostEstimateBar.Visibility = Visibility.Visible;
            // Video is recognised only by the group name. It then uses the video resolution enum
            // instead of the image quality value, which defaults to "1K".
            var isVideo = cap.GroupName == "视频生成";
            var resolution = isVideo ? ResolveVideoResolution().ToApiString() : QualityValue("1K");
            var count = ResolveGenerationCount(cap.Id);
            // `srcCount` is the number of source images the estimate is charged for. For example,
            // `virtual_tryon` with a first image and two style garments gives 1 + 2 = 3, while an
            // unlisted capability counts only `_image1Jpeg` and `_image2Jpeg` (0 to 2).
            var srcCount = cap.Id switch
            {
                "garment_extraction" => _styleGarments.Count,
                "text_to_image" => _styleGarments.Count,
                "poster_design" => _styleGarments.Count,
                "virtual_tryon" => (_image1Jpeg != null ? 1 : 0) + _styleGarments.Count,
                "listing_images" => _styleGarments.Count,
                "product_detail_page" => _styleGarments.Count,
                "visual_merchandising" => _vmGarments.Count,
                _ => (_image1Jpeg != null ? 1 : 0) + (_image2Jpeg != null ? 1 : 0),
            };
            // 视频参考图张数
            if (isVideo && cap.NeedsImage1 && cap.Id != "video_decompose") srcCount = _videoRefImages.Count;
            // The duration is truncated to a whole number of seconds and then widened to double;
            // non-video capabilities send null for both duration and model.
            double? duration = isVideo ? (double?)(int)ResolveVideoDuration() : null;
            var model = isVideo ? ResolveVideoModel().ToApiString() : null;

            _estimateCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _estimateCts = cts;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try { await System.Threading.Tasks.Task.Delay(400, cts.Token); } catch { return; }
                // `hasSource` is derived from `srcCount`, so a zero count always sends false
                // together with 0.
                var result = await _design.EstimateCostAsync(resolution, count, srcCount > 0, srcCount, duration, model, cap.Id);
                if (cts.IsCancellationRequested) return;
                await Dispatcher.InvokeAsync(() => ApplyCostEstimate(result));
            });
        }

        private void ApplyCostEstimate(CostEstimate? r)
        {
            // A null estimate shows a dash in place of the amount and hides the discount pill.
            if (r == null) { CostEstimateText.Text = "预计消耗 — 原力"; CostDiscountPill.Visibility = Visibility.Collapsed; return; }
            // Checked before `EstimatedForce`: when the server cannot estimate a total but gives a
            // per-second rate, a per-second price is shown and the discount pill still applies.
            if (!r.Estimable && r.PerSecondForce.HasValue)
            {
                // 视频无估价维度 → 提供每秒单价/折扣，实际按时长结算
                CostEstimateText.Text = $"约 {r.PerSecondForce.Value} 原力/秒 · 按实际时长结算";
                ApplyDiscountPill(r.Discount);
                return;
            }
            // Estimable or not, a missing total falls back to the same dash placeholder as a null
            // result.
            if (!r.EstimatedForce.HasValue) { CostEstimateText.Text = "预计消耗 — 原力"; CostDiscountPill.Visibility = Visibility.Collapsed; return; }

            CostEstimateText.Text = $"预计消耗 {r.EstimatedForce.Value} 原力";
            ApplyDiscountPill(r.Discount);
        }

        private void ApplyDiscountPill(double disc)
        {
            // The pill appears only for a real discount strictly between 0 and 1; 0, 1 or more,
            // and negative values all hide it.
            if (disc > 0 && disc < 1) { CostDiscountText.Text = DiscountText(disc); CostDiscountPill.Visibility = Visibility.Visible; }
            else CostDiscountPill.Visibility = Visibility.Collapsed;
        }

        private void SuperresTierCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // `SelectionChanged` can fire while the XAML is still loading and other elements are
            // not yet built, so events before initialisation are ignored.
            if (!IsInitialized) return;
            ScheduleSuperresEstimate();
        }

        private string CurrentSuperresTier()
        {
            var item = SuperresTierCombo?.SelectedItem as ComboBoxItem;
            // With no selected item, or a Tag that is not a string, the tier defaults to "4K".
            return item?.Tag as string ?? "4K";
        }

        /// <summary>高清放大按目标档与当前图尺寸预估（防抖）。</summary>
        private void ScheduleSuperresEstimate()
        {
            // The info text may not exist yet, so the estimate is skipped entirely rather than
            // risking a null reference.
            if (SuperresInfoText == null) return;
            // The server needs the real source size, so no request is sent until the first image
            // decodes to a positive width and height.
            var (w, h) = GetImage1PixelSize();
            if (w <= 0 || h <= 0)
            {
                SuperresInfoText.Text = "上传图片后显示实际放大尺寸";
                return;
            }
            var tier = CurrentSuperresTier();
            SuperresInfoText.Text = "预估中…";
            // This shares `_estimateCts` with `ScheduleCostEstimate`, so scheduling a
            // super-resolution estimate also cancels any pending general estimate, and the
            // reverse.
            _estimateCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _estimateCts = cts;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try { await System.Threading.Tasks.Task.Delay(400, cts.Token); } catch { return; }
                var est = await _design.EstimateSuperresCostAsync(tier, w, h);
                if (cts.IsCancellationRequested) return;
                await Dispatcher.InvokeAsync(() => ApplySuperresEstimate(est));
            });
        }

        private void ApplySuperresEstimate(SuperresEstimate? r)
        {
            if (SuperresInfoText == null) return;
            // A null result is reported as a failed estimate, but generating remains allowed.
            if (r == null)
            {
                SuperresInfoText.Text = "预估失败，可直接生成（以实际消耗为准）";
                return;
            }
            // A result marked not estimable is shown as too little room to upscale, and a lower
            // target tier is suggested.
            if (!r.Estimable)
            {
                SuperresInfoText.Text = "该图已接近目标分辨率，放大空间不足（建议更低目标档）";
                return;
            }
            // The concrete output size is shown only when both dimensions are positive; otherwise
            // only the resolution label is shown.
            var sizeStr = r.OutputWidth > 0 && r.OutputHeight > 0
                ? $"实际放大到 {r.OutputWidth}×{r.OutputHeight}（{r.ActualResolution}）"
                : $"目标 {r.ActualResolution}";
            var discStr = r.Discount > 0 && r.Discount < 1 ? $" · {DiscountText(r.Discount)}" : "";
            // Without a total the size line is shown alone, and any discount suffix is dropped
            // with it.
            SuperresInfoText.Text = r.EstimatedForce.HasValue
                ? $"{sizeStr} · 预计消耗 {r.EstimatedForce.Value} 原力{discStr}"
                : sizeStr;
        }

        private static string DiscountText(double disc)
        {
            // Converts a 0–1 multiplier into the "折" notation. For example, 0.8 gives 8 (within
            // 0.01 of a whole number) and so "8折", while 0.85 gives 8.5 and so "8.5折".
            double zhe = disc * 10;
            return (Math.Abs(zhe - Math.Round(zhe)) < 0.01 ? $"{zhe:0}" : $"{zhe:0.0}") + "折";
        }

        /// <summary>读取第一张图的像素尺寸。</summary>
        private (int w, int h) GetImage1PixelSize()
        {
            // A missing or empty image reports (0, 0), which callers treat as "no image".
            if (_image1Jpeg == null || _image1Jpeg.Length == 0) return (0, 0);
            try
            {
                var bmp = new BitmapImage();
                using var ms = new MemoryStream(_image1Jpeg);
                bmp.BeginInit();
                // `OnLoad` decodes the whole image during `EndInit`, so the `MemoryStream` can be
                // disposed when the method returns.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                return (bmp.PixelWidth, bmp.PixelHeight);
            }
            catch { return (0, 0); }
        }

        private void VmAddGarment_Click(object sender, RoutedEventArgs e)
        {
            // The cap is checked before the dialog opens and again for each file, so a
            // multi-selection past the limit is truncated silently.
            if (_vmGarments.Count >= VmMaxGarments) return;
            var dialog = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            foreach (var f in dialog.FileNames)
            {
                if (_vmGarments.Count >= VmMaxGarments) break;
                try
                {
                    var bytes = File.ReadAllBytes(f);
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                    // If `ConvertToJpeg` returns null, the original file bytes are stored. Files
                    // that fail to read or decode are skipped by the empty catch.
                    _vmGarments.Add(ConvertToJpeg(bmp, 1024) ?? bytes);
                }
                catch { }
            }
            RefreshVmGarments();
        }

        private void ClearVmGarments() { _vmGarments.Clear(); RefreshVmGarments(); }

        private void RefreshVmGarments()
        {
            // The whole panel is rebuilt from `_vmGarments` on each call, so tiles always match
            // the list order.
            VmGarmentWrap.Children.Clear();
            var hasItems = _vmGarments.Count > 0;
            VmGarmentEmpty.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            VmGarmentWrap.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;

            var borderBrush = (Brush)new BrushConverter().ConvertFromString("#E2E8F0")!;
            var shadow = new System.Windows.Media.Effects.DropShadowEffect { Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D4D4D4"), Opacity = 0.25, BlurRadius = 8, ShadowDepth = 0 };

            for (int i = 0; i < _vmGarments.Count; i++)
            {
                // A per-iteration copy of the index is captured so each remove button deletes its
                // own tile's position.
                var idx = i;
                var cell = new Grid();
                try
                {
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(_vmGarments[idx]);
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                    cell.Children.Add(new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill });
                }
                catch { }
                var removeBtn = new Button { Style = (Style)FindResource("UploadRemoveButtonStyle") };
                // The bounds check guards clicks on a stale button after the list has shrunk; each
                // removal triggers a full rebuild, which re-indexes the remaining tiles.
                removeBtn.Click += (_, __) => { if (idx < _vmGarments.Count) { _vmGarments.RemoveAt(idx); RefreshVmGarments(); } };
                cell.Children.Add(removeBtn);

                VmGarmentWrap.Children.Add(new Border
                {
                    Width = 54, Height = 54, Margin = new Thickness(0, 0, 10, 10), ClipToBounds = true,
                    CornerRadius = new CornerRadius(6), Child = cell,
                    BorderBrush = borderBrush, BorderThickness = new Thickness(1),
                    Effect = shadow.Clone(), Background = System.Windows.Media.Brushes.White
                });
            }

            // The "+" tile is added only below the cap, so a full list offers no add button.
            if (_vmGarments.Count < VmMaxGarments)
            {
                var emptyBtn = new Button
                {
                    Width = 54, Height = 54, Margin = new Thickness(0, 0, 10, 10), Cursor = Cursors.Hand,
                    Content = new TextBlock { Text = "+", FontSize = 24, FontWeight = FontWeights.Normal, Foreground = (Brush)new BrushConverter().ConvertFromString("#B8BDC9")!, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    Template = BuildPlusTileTemplate()
                };
                emptyBtn.Click += VmAddGarment_Click;
                VmGarmentWrap.Children.Add(emptyBtn);
            }

            // Called after each change to the list so the generate button state can follow the
            // garment count.
            RefreshGenerateButton();
            if (VmGarmentCountText != null) VmGarmentCountText.Text = $"{_vmGarments.Count}/{VmMaxGarments}";
        }

        // ---------------- @参考图 弹窗 & 插入 ----------------

        /// <summary>列出已上传的参考图，弹出@插入选择弹窗。</summary>
        private void ShowRefMentionPopup()
        {
            if (RefMentionPopup == null || RefMentionList == null) return;
            RefMentionList.Children.Clear();
            for (int i = 0; i < _styleGarments.Count; i++)
            {
                // Popup labels are 1-based: list index 0 shows and inserts "参考图1".
                var idx = i; // 参考图编号从1开始，列表索引+1
                var itemPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
                // 主缩略图
                try
                {
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(_styleGarments[idx].Bytes);
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    itemPanel.Children.Add(new Border
                    {
                        Width = 28, Height = 28,
                        CornerRadius = new CornerRadius(4),
                        ClipToBounds = true,
                        Margin = new Thickness(0, 0, 8, 0),
                        Child = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill }
                    });
                }
                catch { }
                // 文字标签
                itemPanel.Children.Add(new TextBlock { Text = $"参考图{idx + 1}", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextPrimaryBrush") });
                var item = new Button
                {
                    Content = itemPanel,
                    Cursor = Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    FocusVisualStyle = null
                };
                item.Click += (_, __) => InsertRefMention(idx + 1);
                RefMentionList.Children.Add(item);
            }
            // The popup opens only when at least one reference image exists; with none it stays
            // closed.
            RefMentionPopup.IsOpen = RefMentionList.Children.Count > 0;
        }

        /// <summary>在末尾追加"@参考图N "，总长度不超过上限。</summary>
        private void InsertRefMention(int n)
        {
            var text = PromptBox.Text;
            // 如果最后一个字符是@，去掉它避免重复
            if (text.EndsWith("@")) text = text[..^1];
            text += $"@参考图{n} ";
            // The text is capped at `MusicCoverLyricsMax` characters. When the cap is reached, the
            // cut can shorten or remove the mention just added.
            if (text.Length > MusicCoverLyricsMax) text = text[..MusicCoverLyricsMax];
            PromptBox.Text = text;
            // Moving the caret to the end and refocusing the box lets typing continue after the
            // inserted mention.
            PromptBox.CaretIndex = PromptBox.Text.Length;
            if (RefMentionPopup != null)
                RefMentionPopup.IsOpen = false;
            PromptBox.Focus();
        }

        /// <summary>铺贴"+"按钮模板 —— 白底圆角方块。</summary>
        private static ControlTemplate BuildPlusTileTemplate()
        {
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderFactory.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.White);
            borderFactory.SetValue(Border.BorderBrushProperty, (Brush)new BrushConverter().ConvertFromString("#E2E8F0")!);

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenter);

            // The template holds only a rounded white border and a centered presenter, with no
            // triggers, so the button shows none of the default hover or press chrome.
            return new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
        }

        private void VideoRefAddImage_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the garment picker: the cap is checked before the dialog and per
            // file, and unreadable files are skipped silently.
            if (_videoRefImages.Count >= VideoMaxRefImages) return;
            var dialog = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            foreach (var f in dialog.FileNames)
            {
                if (_videoRefImages.Count >= VideoMaxRefImages) break;
                try
                {
                    var bytes = File.ReadAllBytes(f);
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                    _videoRefImages.Add(ConvertToJpeg(bmp, 1024) ?? bytes);
                }
                catch { }
            }
            RefreshVideoRefImages();
        }

        private void ClearVideoRefImages() { _videoRefImages.Clear(); RefreshVideoRefImages(); }

        private void RefreshVideoRefImages()
        {
            VideoRefWrap.Children.Clear();
            // The count text is null-checked, but the wrap and empty-state elements are used
            // directly.
            if (VideoRefCountText != null) VideoRefCountText.Text = $"{_videoRefImages.Count}/{VideoMaxRefImages}";
            var hasItems = _videoRefImages.Count > 0;
            VideoRefEmpty.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            VideoRefWrap.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;

            var borderBrush = (Brush)new BrushConverter().ConvertFromString("#E2E8F0")!;
            var shadow = new System.Windows.Media.Effects.DropShadowEffect { Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D4D4D4"), Opacity = 0.25, BlurRadius = 8, ShadowDepth = 0 };

            for (int i = 0; i < _videoRefImages.Count; i++)
            {
                var idx = i;
                var cell = new Grid();
                try
                {
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(_videoRefImages[idx]);
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                    cell.Children.Add(new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill });
                }
                catch { }
                var removeBtn = new Button { Style = (Style)FindResource("UploadRemoveButtonStyle") };
                // The index is captured per tile, and the bounds check ignores clicks that arrive
                // after the list has already shrunk.
                removeBtn.Click += (_, __) => { if (idx < _videoRefImages.Count) { _videoRefImages.RemoveAt(idx); RefreshVideoRefImages(); } };
                cell.Children.Add(removeBtn);
                VideoRefWrap.Children.Add(new Border { Width = 54, Height = 54, Margin = new Thickness(0, 0, 10, 10), ClipToBounds = true, CornerRadius = new CornerRadius(6), Child = cell, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Effect = shadow.Clone(), Background = System.Windows.Media.Brushes.White });
            }

            // The add tile appears only while fewer than `VideoMaxRefImages` images are loaded.
            if (_videoRefImages.Count < VideoMaxRefImages)
            {
                var emptyBtn = new Button
                {
                    Width = 54, Height = 54, Margin = new Thickness(0, 0, 10, 10), Cursor = Cursors.Hand,
                    Content = new TextBlock { Text = "+", FontSize = 24, FontWeight = FontWeights.Normal, Foreground = (Brush)new BrushConverter().ConvertFromString("#B8BDC9")!, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    Template = BuildPlusTileTemplate()
                };
                emptyBtn.Click += VideoRefAddImage_Click;
                VideoRefWrap.Children.Add(emptyBtn);
            }

            // The generate button is refreshed after each rebuild of the reference list.
            RefreshGenerateButton();
        }

        private void StyleAddGarment_Click(object sender, RoutedEventArgs e)
        {
            if (_styleGarments.Count >= _styleMaxGarments) return;
            var dialog = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
            if (dialog.ShowDialog() != true) return;
            foreach (var f in dialog.FileNames)
            {
                if (_styleGarments.Count >= _styleMaxGarments) break;
                try
                {
                    var bytes = File.ReadAllBytes(f);
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                    // The re-encoded or original bytes go through `CropStyleGarmentIfNeeded`; a
                    // null return skips that file without adding it.
                    var cropped = CropStyleGarmentIfNeeded(ConvertToJpeg(bmp, 1024) ?? bytes);
                    if (cropped == null) continue;
                    _styleGarments.Add(new StyleGarmentItem { Bytes = cropped });
                }
                catch { }
            }
            RefreshStyleGarments();
        }

        /// <summary>
        /// Clearing goes through `RefreshStyleGarments` so the displayed tiles match the emptied
        /// list.
        /// </summary>
        private void ClearStyleGarments() { _styleGarments.Clear(); RefreshStyleGarments(); }
    }
}
