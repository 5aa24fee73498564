/*
 * Builds the scrolling output feed of the design center and restores history records into the
 * workbench for another run. BuildFeedRecordCard turns a history item into a card: a header, input
 * thumbnails with the prompt, a grid of results and two action pills. BuildFeedGeneratingCard
 * draws the placeholder shown while a job runs, is retried or has failed. The scroll and size
 * handlers trigger lazy image checks, loading more history and a delayed rebuild of the feed.
 * Re-editing stores pending extra parameters, selects the capability, clears the input slots and
 * fills the prompt. It then downloads the recorded inputs one by one and routes each into a slot,
 * but only while that capability stays selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl : UserControl, IComponentConnector
    {
        /// <summary>
        /// Returns a placeholder card for a job that has no result yet. It has three visual states
        /// chosen by the flags: failed (red label, error text and a retry button), retrying (orange
        /// label and retryMessage) and generating (blue label). isFailed takes precedence over
        /// retrying. The 260x180 body matches the size used for both branches, so switching state
        /// does not change the layout height of the card.
        /// </summary>
        private FrameworkElement BuildFeedGeneratingCard(DesignCapability cap, bool isFailed, string errorMsg, string failureId = null, bool retrying = false, string retryMessage = null)
        {
            FontFamily feedFont = App.UiFontFamily;
            StackPanel card = new StackPanel { Margin = new Thickness(0.0, 0.0, 0.0, 28.0) };
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0.0, 0.0, 0.0, 12.0) };
            header.Children.Add(new TextBlock
            {
                Text = cap.Name,
                FontSize = 14.0,
                FontWeight = FontWeights.Normal,
                FontFamily = feedFont,
                Foreground = Br("DesignLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
            });
            header.Children.Add(new TextBlock
            {
                Text = isFailed ? "生成失败" : retrying ? "重试中" : "生成中",
                FontSize = 12.0,
                FontFamily = feedFont,
                Foreground = isFailed ? new SolidColorBrush(Color.FromRgb(229,77,77)) : (retrying ? new SolidColorBrush(Color.FromRgb(255,156,0)) : Br("DesignBlueBrush")),
                VerticalAlignment = VerticalAlignment.Center
            });
            card.Children.Add(header);
            if (isFailed)
            {
                StackPanel failedContent = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                TextBlock crossIcon = new TextBlock
                {
                    Text = "",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 26.0,
                    Foreground = new SolidColorBrush(Color.FromRgb(229, 77, 77)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
                };
                failedContent.Children.Add(crossIcon);
                failedContent.Children.Add(new TextBlock
                {
                    Text = (string.IsNullOrWhiteSpace(errorMsg) ? "生成失败，请重试" : errorMsg),
                    FontSize = 12.0,
                    FontFamily = feedFont,
                    Foreground = Br("DesignTimeBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    MaxWidth = 228.0,
                    Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                Button retryBtn = new Button
                {
                    Content = "重新生成",
                    FontFamily = feedFont,
                    FontSize = 12.0,
                    Height = 30.0,
                    Padding = new Thickness(16.0, 0.0, 16.0, 0.0),
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromRgb(65, 118, 230)),
                    BorderThickness = new Thickness(0.0),
                    Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // Retry only does something when a failureId was supplied. Without one the button
                // stays visible but clicking it has no effect.
                retryBtn.Click += delegate (object _, RoutedEventArgs _)
                {
                    if (failureId != null)
                    {
                        // RegenerateFailure reports whether the failed job could be resubmitted.
                        // When it could not, the capability is selected again and a toast asks the
                        // user to check the inputs and press generate themselves. The returned
                        // reason is not shown.
                        var (ok, reason) = _design.RegenerateFailure(failureId);
                        if (!ok)
                        {
                            SelectCapability(cap);
                            ShowFeedToast("已切回" + cap.Name + "，请重新确认输入后点击生成");
                        }
                    }
                };
                failedContent.Children.Add(retryBtn);
                card.Children.Add(new Border
                {
                    Width = 260.0,
                    Height = 180.0,
                    CornerRadius = new CornerRadius(8.0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = Br("DesignFieldBrush"),
                    Child = failedContent
                });
            }
            else
            {
                // An empty retryMessage while retrying falls back to a generic retrying text, and
                // the non-retrying state always shows the fixed creating text.
                string loadingMsg = retrying
                    ? (string.IsNullOrEmpty(retryMessage) ? "正在重试…" : retryMessage)
                    : "AI 正在创作…";
                Border bg = new Border
                {
                    Width = 260.0,
                    Height = 180.0,
                    CornerRadius = new CornerRadius(8.0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = Br("DesignFieldBrush"),
                    Child = new TextBlock
                    {
                        Text = loadingMsg,
                        FontSize = 12.0,
                        Foreground = Br("DesignTimeBrush"),
                        FontFamily = feedFont,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        MaxWidth = 228.0,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                card.Children.Add(bg);
            }

            return card;
        }

        /// <summary>
        /// Reacts to feed scrolling. It hides the text-edit popover, loads more history near the
        /// bottom and re-checks which lazy images should load.
        /// </summary>
        private void OutputFeed_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (OutputFeed.Visibility != Visibility.Visible)
                return;
            // The popover is hidden before the source check, so scroll events bubbling up from
            // nested scroll viewers inside cards also close it.
            HideTextEditPopover();
            // Only scroll events raised by the feed's own ScrollViewer go on to paging and lazy
            // loading.
            if (!ReferenceEquals(e.OriginalSource, OutputFeed))
                return;

            // A change counts when the offset moved by more than half a pixel, or when all content
            // fits in the viewport (extent no more than viewport plus 1). The second case lets a
            // short feed keep paging even though it cannot be scrolled.
            bool contentGrew = Math.Abs(e.VerticalChange) > 0.5;
            bool extentShrank = e.ExtentHeight <= e.ViewportHeight + 1.0;
            if (!contentGrew && !extentShrank)
                return;

            // Loads more history once the viewport bottom is within 200 px of the end. For
            // example, with extent 2000, viewport 600 and offset 1250: 1250 + 600 = 1850 ≥ 1800,
            // so more history is requested.
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 200.0)
                _design.LoadMoreHistory();
            EvaluateLazyImages(false);
        }

        /// <summary>
        /// Caches the usable feed width and re-checks lazy images, then schedules a debounced
        /// rebuild so the result grid column count can follow the new width.
        /// </summary>
        private void OutputFeed_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0.0)
            {
                // The 32 px subtracted here is the same horizontal allowance BuildFeedRecordCard
                // subtracts from ViewportWidth. The cached value is its fallback when the viewport
                // width is not yet usable.
                _cachedFeedWidth = OutputFeed.ViewportWidth - 32.0;
            }

            EvaluateLazyImages(false);

            // No rebuild is scheduled while the feed is hidden or the team canvas is open. Lazy
            // images are still evaluated above.
            if (OutputFeed.Visibility != Visibility.Visible || _teamCanvasOpen)
                return;

            // Each size change throws away the pending timer and starts a new 150 ms one. A
            // drag-resize therefore rebuilds the feed only once, after sizes stop changing for 150
            // ms.
            _feedResizeTimer?.Stop();
            _feedResizeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150.0)
            };
            _feedResizeTimer.Tick += delegate (object _, EventArgs _)
            {
                // The timer is stopped and cleared before rebuilding, so it fires only once and
                // the next size change starts from a null timer.
                _feedResizeTimer?.Stop();
                _feedResizeTimer = null;
                BuildOutputFeed();
            };
            _feedResizeTimer.Start();
        }

        /// <summary>
        /// Builds the card for one finished history record. The layout is a header with icon,
        /// capability name and time, then an optional row of input thumbnails and prompt, then a
        /// uniform grid of outputs, an optional long-image entry and the action pills. snapshot is
        /// passed through to each result image.
        /// </summary>
        private FrameworkElement BuildFeedRecordCard(DesignHistoryItem item, IReadOnlyList<DesignHistoryItem> snapshot)
        {
            FontFamily segoeFont = new FontFamily("Segoe MDL2 Assets");
            FontFamily feedFont = App.UiFontFamily;
            StackPanel root = new StackPanel { Margin = new Thickness(0.0, 0.0, 0.0, 28.0) };

            // The card fades in only the first time its id is added to _feedFadedIds. Later feed
            // rebuilds (paging, resize) add the same id again, get false and show the card at full
            // opacity without animating.
            bool isNewCard = _feedFadedIds.Add(item.Id);
            if (isNewCard)
            {
                root.Opacity = 0.0;
                // The animation starts on Loaded rather than immediately, so the fade runs once
                // the card is actually in the visual tree.
                root.Loaded += delegate (object _, RoutedEventArgs _)
                {
                    root.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromSeconds(0.3))));
                };
            }
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0.0, 0.0, 0.0, 8.0) };
            header.Children.Add(new Image
            {
                Source = TryFindResource("ImgIconImage") as ImageSource,
                Width = 16.0,
                Height = 16.0,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0.0, 0.0, 7.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            });
            header.Children.Add(new TextBlock
            {
                Text = item.CapabilityName,
                FontSize = 14.0,
                FontWeight = FontWeights.Normal,
                FontFamily = feedFont,
                Foreground = Br("DesignLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            header.Children.Add(new TextBlock
            {
                Text = FormatFeedTime(item.CreatedAt),
                FontSize = 12.0,
                FontFamily = feedFont,
                Foreground = Br("DesignTimeBrush"),
                Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            });
            root.Children.Add(header);

            IReadOnlyList<DesignInputImage> inputs = item.InputImages ?? new List<DesignInputImage>();
            bool hasPrompt = !string.IsNullOrWhiteSpace(item.Prompt);
            // The thumbnail/prompt row appears when the record has input images or a non-blank
            // prompt. The thumbnails themselves come from BuildInputPreviewItems, not directly
            // from InputImages.
            if (inputs.Count > 0 || hasPrompt)
            {
                DockPanel dock = new DockPanel
                {
                    LastChildFill = hasPrompt,
                    Margin = new Thickness(0, 0, 0, 12),
                    VerticalAlignment = VerticalAlignment.Center
                };
                IReadOnlyList<InputPreviewItem> previews = BuildInputPreviewItems(item);
                // At most four input thumbnails are shown in the row, and any further previews are
                // left out.
                foreach (InputPreviewItem pi in previews.Take(4))
                {
                    string thumbUrl = pi.Url;

                    Grid thumbGrid = new Grid
                    {
                        Width = 28,
                        Height = 28,
                        Margin = new Thickness(0, 0, 6, 0)
                    };

                    Image thumbBase = new Image
                    {
                        Stretch = Stretch.UniformToFill
                    };
                    Border thumbBaseBorder = new Border
                    {
                        Background = Br("DesignFieldBrush"),
                        CornerRadius = new CornerRadius(5),
                        ClipToBounds = true,
                        Child = thumbBase
                    };
                    thumbGrid.Children.Add(thumbBaseBorder);
                    // Thumbnails are registered for lazy loading rather than loaded now.
                    // EvaluateLazyImages, called from the scroll and size handlers, decides when
                    // they fetch.
                    RegisterLazyImage(thumbBaseBorder, thumbBase, thumbUrl, null);

                    // When the preview has an overlay, a second transparent image is stacked in
                    // the same grid cell above the base, with the same 5 px rounded clip.
                    if (pi.OverlayUrl != null)
                    {
                        Image thumbOverlay = new Image
                        {
                            Stretch = Stretch.UniformToFill
                        };
                        Border thumbOverlayBorder = new Border
                        {
                            Background = System.Windows.Media.Brushes.Transparent,
                            CornerRadius = new CornerRadius(5),
                            ClipToBounds = true,
                            Child = thumbOverlay
                        };
                        thumbGrid.Children.Add(thumbOverlayBorder);
                        RegisterLazyImage(thumbOverlayBorder, thumbOverlay, pi.OverlayUrl, null);
                    }

                    InputPreviewItem capturedPi = pi;
                    // Hovering a thumbnail opens the larger preview for that input item, and
                    // leaving it hides the preview.
                    thumbGrid.MouseEnter += (object? _, MouseEventArgs _) =>
                    {
                        ShowInputPreview(thumbGrid, capturedPi);
                    };
                    thumbGrid.MouseLeave += (object? _, MouseEventArgs _) =>
                    {
                        HideInputPreview();
                    };

                    DockPanel.SetDock(thumbGrid, Dock.Left);
                    dock.Children.Add(thumbGrid);
                }
                if (hasPrompt)
                {
                    // Runs of whitespace, including line breaks, collapse to single spaces before
                    // trimming. For example, "red\n\n  dress " becomes "red dress", which keeps
                    // the single-line trimmed text readable.
                    string promptText = Regex.Replace(item.Prompt, "\\s+", " ").Trim();
                    dock.Children.Add(new TextBlock
                    {
                        Text = promptText,
                        FontSize = 12.0,
                        FontFamily = feedFont,
                        Foreground = Br("DesignDescBrush"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        TextWrapping = TextWrapping.NoWrap,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }
                root.Children.Add(dock);
            }

            List<string> outputUrls;
            // With zero or one entry in OutputUrls, the grid shows just item.OutputUrl. For
            // example, an empty OutputUrls list still yields one cell from OutputUrl. Only two or
            // more URLs use the list itself.
            if (item.OutputUrls == null || item.OutputUrls.Count <= 1)
            {
                outputUrls = new List<string> { item.OutputUrl };
            }
            else
            {
                outputUrls = new List<string>(item.OutputUrls);
            }
            // The width comes from the live viewport less 32 px when that is larger than 32,
            // otherwise the cached width, otherwise 340.
            var feedWidth = OutputFeed.ViewportWidth > 32.0 ? (OutputFeed.ViewportWidth - 32.0) : (_cachedFeedWidth > 0.0 ? _cachedFeedWidth : 340.0);
            string firstUrl = (outputUrls.Count > 0 ? outputUrls[0] : "").ToLowerInvariant();
            // Audio outputs (judged by the lowercased first URL ending in .mp3, .m4a or .wav)
            // always use one column. Otherwise there is one column per 200 px, clamped to 1..4.
            // For example, width 700 gives (int)3.5 = 3 columns, width 150 gives 0, raised to 1,
            // and width 1000 gives 5, capped at 4.
            int columns = (firstUrl.EndsWith(".mp3") || firstUrl.EndsWith(".m4a") || firstUrl.EndsWith(".wav")) ? 1 : Math.Max(1, Math.Min(4, (int)(feedWidth / 200.0)));
            UniformGrid grid = new UniformGrid
            {
                Columns = columns,
                Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
            };
            foreach (string outputUrl in outputUrls)
            {
                grid.Children.Add(BuildFeedResultImage(item, outputUrl, snapshot));
            }
            root.Children.Add(grid);

            if (!string.IsNullOrEmpty(item.LongImageUrl))
            {
                root.Children.Add(BuildLongImageEntry(item.LongImageUrl));
            }

            root.Children.Add(BuildFeedRecordActions(item));
            return root;
        }

        private FrameworkElement BuildFeedRecordActions(DesignHistoryItem item)
        {
            // Two pills sit under every record card: regenerate, which submits again from the
            // stored record, and re-edit, which loads the record back into the workbench. The
            // re-edit pill ignores the bool returned by ReeditHistoryRecord.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0),
                Children = { MakeFeedActionPill("\ue72c", "重新生成", delegate
                {
                    RegenerateHistoryRecord(item);
                }), MakeFeedActionPill("\ue70f", "重新编辑", delegate
                {
                    ReeditHistoryRecord(item);
                }) }
            };
        }

        /// <summary>
        /// Builds a fixed 82x30 clickable pill with an icon glyph and a label. Hover swaps the
        /// background between two brushes, and onClick runs when the left button is released over
        /// the pill.
        /// </summary>
        private FrameworkElement MakeFeedActionPill(string glyph, string label, Action onClick)
        {
            FontFamily font = App.UiFontFamily;
            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11.0,
                Foreground = Br("DesignLabelBrush"),
                Margin = new Thickness(0.0, 0.0, 4.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11.0,
                FontFamily = font,
                Foreground = Br("DesignLabelBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            Border pill = new Border
            {
                Width = 82.0,
                Height = 30.0,
                CornerRadius = new CornerRadius(8.0),
                Background = Br("DesignFieldBrush"),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
                Child = content
            };
            pill.MouseEnter += delegate (object _, MouseEventArgs _)
            {
                pill.Background = Br("DesignPanelBorderBrush");
            };
            pill.MouseLeave += delegate (object _, MouseEventArgs _)
            {
                pill.Background = Br("DesignFieldBrush");
            };
            pill.MouseLeftButtonUp += delegate (object _, MouseButtonEventArgs _)
            {
                onClick();
            };
            return pill;
        }

        /// <summary>
        /// Tries to resubmit a history record directly. If that is not possible and no reason is
        /// given, it falls back to re-editing so the user can submit by hand.
        /// </summary>
        private async void RegenerateHistoryRecord(DesignHistoryItem item)
        {
            // RegenerateFromHistoryAsync returns submitted plus an optional reason. A reason is
            // shown as-is, and a null reason means the record lacked what was needed to resubmit.
            var (submitted, reason) = await _design.RegenerateFromHistoryAsync(item);
            if (submitted)
            {
                ShowFeedToast("已提交，正在生成");
            }
            else if (reason != null)
            {
                ShowFeedToast(reason);
            }
            else if (ReeditHistoryRecord(item))
            {
                ShowFeedToast("这条记录缺少原始参数，已回填工作台，确认后点生成");
            }
        }

        /// <summary>
        /// Puts a history record back into the workbench and returns false only when its capability
        /// is not among RenderableCapabilities. Input images are restored in the background after
        /// this returns true.
        /// </summary>
        private bool ReeditHistoryRecord(DesignHistoryItem item)
        {
            DesignCapability cap = _design.RenderableCapabilities.FirstOrDefault((DesignCapability c) => c.Id == item.CapabilityId);
            if (cap == null)
            {
                ShowFeedToast("该能力当前不可用，无法重新编辑");
                return false;
            }
            // The pending extra parameters must be set before SelectCapability, because they are
            // meant to pre-fill that capability's options when it is selected. Setting them after
            // would miss that selection. A null value means no pre-fill.
            _design.PendingExtraParams = BuildReeditExtraParams(item);
            SelectCapability(cap);
            // The image 1, image 2 and reference slots are emptied before restoring, so images
            // from the previous session do not mix with the record's inputs.
            Image1Clear_Click(this, new RoutedEventArgs());
            Image2Clear_Click(this, new RoutedEventArgs());
            ClearReferenceImage();
            PromptBox.Text = item.Prompt ?? "";
            // The restore task is started and not awaited. The method returns at once while the
            // downloads continue, and the selected-capability checks inside the task guard against
            // the user switching away meanwhile.
            RestoreReeditInputsAsync(item, cap);
            return true;
        }

        // 把历史记录上的画质/尺寸等参数整理成 extra 字段，供重新编辑后选能力时预填。
        private static Dictionary<string, object> BuildReeditExtraParams(DesignHistoryItem item)
        {
            // Starts from the resolution parameters for this capability, or an empty dictionary
            // when there are none. Each other field is added only when it is present or non-empty.
            Dictionary<string, object> extras = DesignCenterControl.BuildResolutionExtraParams(item.CapabilityId, item.Resolution) ?? new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(item.GarmentType))
            {
                extras["garment_type"] = item.GarmentType;
            }
            if (!string.IsNullOrEmpty(item.ColorHex))
            {
                extras["color_hex"] = item.ColorHex;
            }
            if (!string.IsNullOrEmpty(item.ExtractionMode))
            {
                extras["extraction_mode"] = item.ExtractionMode;
            }
            if (item.SliderValue.HasValue)
            {
                extras["slider_value"] = item.SliderValue.Value;
            }
            if (item.SmartCutout.HasValue)
            {
                extras["smart_cutout"] = item.SmartCutout.Value;
            }
            // The output count is copied only for multi-output records. For example, a record with
            // four OutputUrls adds count = 4, while a single-output record leaves the capability's
            // default.
            if (item.OutputUrls != null && item.OutputUrls.Count > 1)
            {
                extras["count"] = item.OutputUrls.Count;
            }
            // Returns null instead of an empty dictionary when nothing was collected, which
            // matches the case where no pending parameters need applying.
            return extras.Count > 0 ? extras : null;
        }

        /// <summary>
        /// 下载历史记录的输入图，并按能力类型回填到对应的输入槽位。
        /// </summary>
        private async Task RestoreReeditInputsAsync(DesignHistoryItem item, DesignCapability cap)
        {
            // Keeps only inputs that carry an image URL, dropping mask and video entries. Those
            // are not restored into image slots.
            List<DesignInputImage> inputs = (from x in item.InputImages ?? new List<DesignInputImage>()
                                             where !string.IsNullOrEmpty(x.Image) && x.Type != "mask" && x.Type != "video"
                                             select x).ToList();
            // Records with no usable InputImages fall back to the two single-URL fields, typed as
            // person and garment so ApplyReeditSlot routes them as image 1 and garment inputs.
            if (inputs.Count == 0)
            {
                if (!string.IsNullOrEmpty(item.InputImage1Url))
                {
                    inputs.Add(new DesignInputImage(item.InputImage1Url, "person", null));
                }
                if (!string.IsNullOrEmpty(item.InputImage2Url))
                {
                    inputs.Add(new DesignInputImage(item.InputImage2Url, "garment", null));
                }
            }

            // 历史图是异步下载的：若用户在完成前切换了能力，迟到的回填会把新能力的输入槽位
            // 染成历史图，所以逐图确认选中能力仍是这个 cap。
            foreach (DesignInputImage input in inputs)
            {
                // Checked before each download so a switch made during an earlier image stops the
                // remaining downloads.
                if (_selectedCap?.Id != cap.Id)
                {
                    return;
                }
                // Images are downloaded one at a time in input order, so multi-image slots fill in
                // the recorded order. A failed download (null) skips only that image.
                byte[] jpeg = await DownloadJpegAsync(input.Image!);
                if (jpeg == null)
                {
                    continue;
                }
                // Checked again after the await because the user may have switched capability
                // while this image was downloading.
                if (_selectedCap?.Id != cap.Id)
                {
                    return;
                }
                ApplyReeditSlot(cap, input, jpeg);
            }
            // The generate button is refreshed only when the loop finishes. An early return for a
            // capability switch skips it.
            RefreshGenerateButton();
        }

        /// <summary>
        /// Routes one downloaded input into a workbench slot according to the capability id and the
        /// input's recorded type. Msg is passed as the category only for the garment-type
        /// capabilities and virtual_tryon/face_swap items. Any input of a capability not listed
        /// here goes through the default rules.
        /// </summary>
        private void ApplyReeditSlot(DesignCapability cap, DesignInputImage input, byte[] jpeg)
        {
            switch (cap.Id)
            {
                case "virtual_tryon":
                    if (input.Type == "accessory")
                    {
                        AddAccessoryBytes(jpeg, input.Msg);
                    }
                    else if (input.Type == "garment")
                    {
                        AddStyleGarmentBytes(jpeg, input.Msg);
                    }
                    else
                    {
                        ApplyImage1Bytes(jpeg);
                    }
                    break;
                case "face_swap":
                    if (input.Type == "accessory")
                    {
                        AddAccessoryBytes(jpeg, input.Msg);
                    }
                    else if (input.Type == "source")
                    {
                        AddSourceBytes(jpeg);
                    }
                    else
                    {
                        ApplyImage1Bytes(jpeg);
                    }
                    break;
                case "garment_extraction":
                case "listing_images":
                case "product_detail_page":
                    AddStyleGarmentBytes(jpeg, input.Msg);
                    break;
                case "studio_photography":
                    ApplyImage1Bytes(jpeg);
                    break;
                case "text_to_image":
                case "poster_design":
                    // Text-to-image and poster inputs all go into the style-garment list without a
                    // category.
                    AddStyleGarmentBytes(jpeg);
                    break;
                case "local_restyle":
                    if (input.Type == "reference")
                    {
                        AddStyleGarmentBytes(jpeg);
                    }
                    else
                    {
                        ApplyImage1Bytes(jpeg);
                    }
                    break;
                case "visual_merchandising":
                    if (input.Type == "reference")
                    {
                        ApplyReferenceBytes(jpeg);
                    }
                    else
                    {
                        AddVmGarmentBytes(jpeg);
                    }
                    break;
                default:
                    // Video capabilities that need image 1, except video_decompose, send every
                    // input to the video reference list whatever its type.
                    if (cap.IsVideoCapability && cap.NeedsImage1 && cap.Id != "video_decompose")
                    {
                        AddVideoRefBytes(jpeg);
                    }
                    else if (input.Type == "person" || input.Type == "model" || input.Type == "source")
                    {
                        ApplyImage1Bytes(jpeg);
                    }
                    else if (input.Type == "reference" && ReferenceImagePanel.Visibility == Visibility.Visible)
                    {
                        ApplyReferenceBytes(jpeg);
                    }
                    else
                    {
                        ApplyImage2Bytes(jpeg);
                    }
                    break;
            }
        }

        /// <summary>
        /// Decodes the bytes and fills the image 1 slot, and does nothing when decoding fails. In
        /// that case _image1Jpeg keeps its previous value, so the stored bytes and the preview
        /// never disagree.
        /// </summary>
        private void ApplyImage1Bytes(byte[] jpeg)
        {
            System.Windows.Media.Imaging.BitmapImage bmp = BytesToBitmapImage(jpeg);
            if (bmp == null)
            {
                return;
            }
            _image1Jpeg = jpeg;
            Image1Preview.Source = bmp;
            Image1Preview.Visibility = Visibility.Visible;
            Image1Placeholder.Visibility = Visibility.Collapsed;
            Image1ClearBtn.Visibility = Visibility.Visible;
            // The camera angle picker receives the same frozen bitmap so its product view matches
            // the image 1 slot.
            CameraAnglePicker.SetProductImage(bmp);
            // For image_inpaint, mask strokes and the redo stack are cleared because they were
            // drawn over the previous image. The mask canvas is then updated for the new one.
            if (_selectedCap?.Id == "image_inpaint")
            {
                MaskInkCanvas.Strokes.Clear();
                _maskRedoStack.Clear();
                UpdateMaskCanvasImage();
            }
            UpdateModelCount();
            RefreshGenerateButton();
        }

        private void ApplyImage2Bytes(byte[] jpeg)
        {
            System.Windows.Media.Imaging.BitmapImage bmp = BytesToBitmapImage(jpeg);
            if (bmp == null)
            {
                return;
            }
            _image2Jpeg = jpeg;
            Image2Preview.Source = bmp;
            Image2Preview.Visibility = Visibility.Visible;
            Image2Placeholder.Visibility = Visibility.Collapsed;
            Image2ClearBtn.Visibility = Visibility.Visible;
            // Image 2 is a single slot, so a successful load always shows 1/1. The null check
            // covers layouts where the count text is absent.
            if (Image2CountText != null)
            {
                Image2CountText.Text = "1/1";
            }
            RefreshGenerateButton();
        }

        /// <summary>
        /// Fills the reference slot after a successful decode, the same way as image 1, and updates
        /// the reference count.
        /// </summary>
        private void ApplyReferenceBytes(byte[] jpeg)
        {
            System.Windows.Media.Imaging.BitmapImage bmp = BytesToBitmapImage(jpeg);
            if (bmp == null)
            {
                return;
            }
            _referenceImageJpeg = jpeg;
            RefImagePreview.Source = bmp;
            RefImagePlaceholder.Visibility = Visibility.Collapsed;
            RefImagePreviewZone.Visibility = Visibility.Visible;
            UpdateVmRefCount();
            RefreshGenerateButton();
        }

        /// <summary>
        /// Appends to the style-garment list only below _styleMaxGarments. At capacity the image is
        /// dropped without notice. The other Add methods below follow the same rule with their own
        /// limits.
        /// </summary>
        private void AddStyleGarmentBytes(byte[] jpeg, string category = null)
        {
            if (_styleGarments.Count < _styleMaxGarments)
            {
                _styleGarments.Add(new StyleGarmentItem
                {
                    Bytes = jpeg,
                    Category = category
                });
                RefreshStyleGarments();
            }
        }

        private void AddAccessoryBytes(byte[] jpeg, string category = null)
        {
            if (_accessories.Count < AccessoryMax)
            {
                _accessories.Add(new StyleGarmentItem
                {
                    Bytes = jpeg,
                    Category = category
                });
                RefreshAccessories();
            }
        }

        private void AddSourceBytes(byte[] jpeg)
        {
            if (_sources.Count < SourceMax)
            {
                _sources.Add(jpeg);
                RefreshSources();
            }
        }

        private void AddVmGarmentBytes(byte[] jpeg)
        {
            if (_vmGarments.Count < VmMaxGarments)
            {
                _vmGarments.Add(jpeg);
                RefreshVmGarments();
            }
        }

        private void AddVideoRefBytes(byte[] jpeg)
        {
            if (_videoRefImages.Count < VideoMaxRefImages)
            {
                _videoRefImages.Add(jpeg);
                RefreshVideoRefImages();
            }
        }

        /// <summary>
        /// Decodes JPEG bytes into a frozen BitmapImage and returns null on any failure, including
        /// null or undecodable bytes.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage BytesToBitmapImage(byte[] bytes)
        {
            try
            {
                System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad makes EndInit read the whole stream immediately, so disposing the
                    // MemoryStream when the using block ends does not break the bitmap.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared by several
                    // controls, for example the image 1 preview and the camera angle picker.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
