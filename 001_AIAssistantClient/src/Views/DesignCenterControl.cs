/*
 * Builds and refreshes the settings area of the design panel for the selected capability. It picks
 * which shared combo boxes and panels apply, lays them out two per row, and adjusts the 4K quality
 * item and ratio list to match. It also renumbers the visible input sections, puts dividers
 * between them, and builds two segmented pickers whose sliding thumb follows a stored index.
 * Recommendation chips append words to the prompt box, and timed toasts show short messages. The
 * Build methods create the thumbs, transforms and label lists that the Refresh methods read, so a
 * Refresh call made before its Build returns without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl
    {
        /// <summary>
        /// Treats the first three quality items as fixed and any item past index 2 as the 4K one,
        /// then adds it at the end or trims it so the list matches cap.Supports4K; when the two
        /// already agree nothing changes.
        /// </summary>
        private void SyncQuality4KItem(DesignCapability cap)
        {
            bool has4K = QualityCombo.Items.Count > 3;
            if (cap.Supports4K == has4K)
                return;

            if (cap.Supports4K)
            {
                QualityCombo.Items.Add(new ComboBoxItem { Content = "超清4K", Tag = "4K" });
                return;
            }

            // Moves the selection back to index 1 before removing anything, so a combo that had 4K
            // selected keeps a valid choice once that item is gone.
            if (QualityCombo.SelectedIndex >= 3)
                QualityCombo.SelectedIndex = 1;
            while (QualityCombo.Items.Count > 3)
                QualityCombo.Items.RemoveAt(QualityCombo.Items.Count - 1);
        }

        private void BuildRatioCombo(DesignCapability cap)
        {
            RatioCombo.Items.Clear();
            // Filters _allRatios on each pair's second element, which becomes the item Tag:
            // listing and detail-page capabilities lose "original", pose and color change lose
            // "16:9", and every other id keeps the full list.
            IEnumerable<(string, string)> ratios = cap.Id switch
            {
                "listing_images" or "product_detail_page" => _allRatios.Where(r => r.Item2 != "original"),
                "change_pose" or "color_change" => _allRatios.Where(r => r.Item2 != "16:9"),
                _ => _allRatios
            };
            foreach (var (label, value) in ratios)
            {
                RatioCombo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            }
            // Every rebuild selects the first remaining ratio, so an earlier choice is not carried
            // over between capabilities.
            RatioCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds GenSettingsGrid from scratch for a capability: collects the applicable existing
        /// controls in a fixed order, then places them in a two-column grid; image_superres hides
        /// the whole panel.
        /// </summary>
        private void PopulateGenSettings(DesignCapability cap)
        {
            GenSettingsGrid.Children.Clear();
            GenSettingsGrid.RowDefinitions.Clear();
            if (cap.Id == "image_superres")
            {
                GenSettingsPanel.Visibility = Visibility.Collapsed;
                return;
            }

            var items = new List<FrameworkElement>();
            if (cap.Id is "listing_images" or "product_detail_page")
                items.Add(PlatformCombo);
            if (cap.Id == "xiaohongshu_set")
                items.Add(SocialPlatformCombo);
            if (cap.Id == "image_outpainting")
                items.Add(FillModeCombo);
            if (cap.Id == "smart_resize")
                items.Add(SizeCombo);
            if (cap.Id == "change_pose")
                items.Add(PoseCombo);
            if (cap.Id is "virtual_tryon" or "face_swap")
            {
                // The engine options are rebuilt before EnginePanel is shown so they match the
                // capability now selected.
                RebuildEngineOptions();
                items.Add(EnginePanel);
            }
            if (SupportsRatio(cap))
            {
                BuildRatioCombo(cap);
                items.Add(RatioCombo);
            }
            // Quality applies to every capability except video, music and image_inpaint.
            if (!cap.IsVideoCapability && !cap.IsMusicCapability && cap.Id != "image_inpaint")
            {
                SyncQuality4KItem(cap);
                items.Add(QualityCombo);
            }
            if (cap.Id == "listing_images")
                items.Add(ListingCountCombo);

            // 两列排布；奇数个时最后一项横跨两列
            for (int i = 0; i < items.Count; i++)
            {
                FrameworkElement element = items[i];
                (LogicalTreeHelper.GetParent(element) as Panel)?.Children.Remove(element);
                // With five items, indices 0 and 1 fill row 0, indices 2 and 3 fill row 1, and
                // index 4 takes row 2 across both columns; with an even count no item spans.
                bool spanLast = i == items.Count - 1 && items.Count % 2 == 1;
                int row = i / 2;
                if (GenSettingsGrid.RowDefinitions.Count <= row)
                    GenSettingsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(element, row);
                Grid.SetColumn(element, spanLast ? 0 : i % 2);
                Grid.SetColumnSpan(element, spanLast ? 2 : 1);
                // Only left-column cells get the 6-unit right gap that separates the two columns;
                // every cell gets an 8-unit bottom gap.
                element.Margin = new Thickness(0, 0, (spanLast || i % 2 == 1) ? 0 : 6, 8);
                GenSettingsGrid.Children.Add(element);
            }
            // The panel collapses when no setting applies, for example for image_inpaint when it
            // matches none of the other checks.
            GenSettingsPanel.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Renumbers step titles and redraws dividers across the visible children of
        /// InputPanelHost, skipping _eitherOrTip; it can be run again after any visibility change
        /// because it first removes every divider it inserted before.
        /// </summary>
        private void RefreshSectionChrome()
        {
            // Does nothing until the host panel exists.
            if (InputPanelHost == null)
                return;

            foreach (Border divider in _sectionDividers)
                (LogicalTreeHelper.GetParent(divider) as Panel)?.Children.Remove(divider);

            List<FrameworkElement> sections = InputPanelHost.Children
                .OfType<FrameworkElement>()
                .Where(e => e.Visibility == Visibility.Visible && !ReferenceEquals(e, _eitherOrTip))
                .ToList();

            int step = 0;
            foreach (FrameworkElement section in sections)
            {
                // Sections without a step title get no number and do not advance the counter, so
                // numbering stays continuous over the titled ones.
                TextBlock title = FindStepTitle(section);
                if (title != null)
                    WriteStepTitle(title, ++step);
            }

            // Dividers come from the _sectionDividers pool, which grows only when more gaps are
            // needed; pool entry i always fills the gap after section i.
            for (int i = 0; i < sections.Count - 1; i++)
            {
                while (_sectionDividers.Count <= i)
                {
                    var divider = new Border { Height = 1, Margin = new Thickness(0, 20, 0, 20) };
                    divider.SetResourceReference(Border.BackgroundProperty, "DesignHairlineBrush");
                    _sectionDividers.Add(divider);
                }

                // The index is looked up again on each pass because every earlier insertion shifts
                // the positions of the later children.
                int index = InputPanelHost.Children.IndexOf(sections[i]);
                if (index < 0)
                    continue;
                // When the either-or tip directly follows a section, no divider goes in there, so
                // the tip stays adjacent to that section.
                if (index + 1 >= InputPanelHost.Children.Count
                    || !ReferenceEquals(InputPanelHost.Children[index + 1], _eitherOrTip))
                {
                    InputPanelHost.Children.Insert(index + 1, _sectionDividers[i]);
                }
            }
        }

        /// <summary>
        /// Depth-first search of the logical tree for the first TextBlock tagged "step"; a hidden
        /// element and everything under it are skipped, and children that are not dependency
        /// objects, such as plain content strings, end the search on that branch.
        /// </summary>
        private static TextBlock FindStepTitle(object node)
        {
            if (node is FrameworkElement fe && fe.Visibility != Visibility.Visible)
                return null;

            if (node is TextBlock tb)
                return tb.Tag as string == "step" ? tb : null;

            if (node is not DependencyObject dep)
                return null;

            foreach (object child in LogicalTreeHelper.GetChildren(dep))
            {
                TextBlock found = FindStepTitle(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// When StepPrefixRe matches, match.Length characters are cut from the start of the text,
        /// then the title is written as a bold blue two-digit number plus the rest; step 3 with
        /// "Upload" gives "03 Upload".
        /// </summary>
        private static void WriteStepTitle(TextBlock tb, int step)
        {
            string text = tb.Text ?? string.Empty;
            var match = StepPrefixRe.Match(text);
            if (match.Success)
                text = text.Substring(match.Length);

            tb.Inlines.Clear();
            var number = new Run($"{step:00} ") { FontWeight = FontWeights.Bold };
            number.SetResourceReference(TextElement.ForegroundProperty, "DesignBlueBrush");
            tb.Inlines.Add(number);
            tb.Inlines.Add(new Run(text));
        }

        /// <summary>
        /// Builds the count picker: one equal-width column per option, with a single thumb spanning
        /// all columns and moved by a TranslateTransform rather than by changing its column.
        /// </summary>
        private void BuildCountSegmented()
        {
            FontFamily font = App.UiFontFamily;
            CountHost.Children.Clear();
            _countLabels.Clear();
            int count = _countOptions.Length;

            var outer = new Border
            {
                Height = 29,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            // Resource references, unlike FindResource lookups, keep following the brush if the
            // resource is later replaced.
            outer.SetResourceReference(Border.BackgroundProperty, "DesignFieldBrush");
            outer.SetResourceReference(Border.BorderBrushProperty, "DesignPanelBorderBrush");

            var grid = new Grid { Margin = new Thickness(1) };
            for (int i = 0; i < count; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());

            _countThumbTransform = new TranslateTransform();
            _countThumb = new Border
            {
                Height = 25,
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = _countThumbTransform,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(15, 23, 42),
                    Opacity = 0.08,
                    BlurRadius = 3,
                    ShadowDepth = 1,
                    Direction = 270
                }
            };
            _countThumb.SetResourceReference(Border.BackgroundProperty, "SegmentThumbBrush");
            Grid.SetColumnSpan(_countThumb, count);
            // The thumb is added before the cells, so it draws underneath the labels.
            grid.Children.Add(_countThumb);

            for (int i = 0; i < count; i++)
            {
                // Each handler gets its own copy of the index, because a for loop variable is
                // shared by every closure made in the loop.
                int idx = i;
                var label = new TextBlock
                {
                    Text = _countOptions[i],
                    FontSize = 12,
                    FontFamily = font,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var cell = new Border
                {
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Child = label
                };
                Grid.SetColumn(cell, i);
                cell.MouseLeftButtonUp += (_, _) => SetCountIndex(idx);
                _countLabels.Add(label);
                grid.Children.Add(cell);
            }

            outer.Child = grid;
            CountHost.Children.Add(outer);
            // A resize repositions the thumb instantly without animation so it stays aligned with
            // its column.
            grid.SizeChanged += (_, _) => RefreshCountThumb(false);
            RefreshCountVisual();
        }

        /// <summary>
        /// Same construction as the count picker, bound to the extraction-mode options, labels,
        /// thumb and index.
        /// </summary>
        private void BuildExtractionModeSegmented()
        {
            FontFamily font = App.UiFontFamily;
            ExtractionModeHost.Children.Clear();
            _extractionModeLabels.Clear();
            int count = _extractionModeOptions.Length;

            var outer = new Border
            {
                Height = 29,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            outer.SetResourceReference(Border.BackgroundProperty, "DesignFieldBrush");
            outer.SetResourceReference(Border.BorderBrushProperty, "DesignPanelBorderBrush");

            var grid = new Grid { Margin = new Thickness(1) };
            for (int i = 0; i < count; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());

            _extractionModeThumbTransform = new TranslateTransform();
            _extractionModeThumb = new Border
            {
                Height = 25,
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = _extractionModeThumbTransform,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(15, 23, 42),
                    Opacity = 0.08,
                    BlurRadius = 3,
                    ShadowDepth = 1,
                    Direction = 270
                }
            };
            _extractionModeThumb.SetResourceReference(Border.BackgroundProperty, "SegmentThumbBrush");
            Grid.SetColumnSpan(_extractionModeThumb, count);
            grid.Children.Add(_extractionModeThumb);

            for (int i = 0; i < count; i++)
            {
                int idx = i;
                var label = new TextBlock
                {
                    Text = _extractionModeOptions[i],
                    FontSize = 12,
                    FontFamily = font,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var cell = new Border
                {
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Child = label
                };
                Grid.SetColumn(cell, i);
                cell.MouseLeftButtonUp += (_, _) => SetExtractionModeIndex(idx);
                _extractionModeLabels.Add(label);
                grid.Children.Add(cell);
            }

            outer.Child = grid;
            ExtractionModeHost.Children.Add(outer);
            grid.SizeChanged += (_, _) => RefreshExtractionModeThumb(false);
            RefreshExtractionModeVisual();
        }

        private void SetExtractionModeIndex(int i)
        {
            // Unlike SetCountIndex this does not schedule a cost estimate.
            _extractionModeIndex = i;
            RefreshExtractionModeVisual();
            RefreshExtractionModeThumb(true);
        }

        private void RefreshExtractionModeVisual()
        {
            for (int i = 0; i < _extractionModeLabels.Count; i++)
            {
                _extractionModeLabels[i].Foreground = Br(i == _extractionModeIndex ? "DesignLabelBrush" : "TextSecondaryBrush");
            }
        }

        private void RefreshExtractionModeThumb(bool animate)
        {
            // Returns until BuildExtractionModeSegmented has produced the thumb and its host
            // content.
            if (_extractionModeThumb == null || _extractionModeThumbTransform == null || ExtractionModeHost.Children.Count == 0)
                return;

            var grid = (ExtractionModeHost.Children[0] as Border)?.Child as Grid;
            if (grid == null || grid.ColumnDefinitions.Count == 0)
                return;

            double width = grid.ActualWidth;
            // Before the first layout pass the width is zero, so the work is queued again at
            // Loaded priority; the count picker instead waits for its SizeChanged handler.
            if (width <= 0)
            {
                // 尚未布局完成，等 Loaded 优先级再算一次
                Dispatcher.InvokeAsync(() => RefreshExtractionModeThumb(false), DispatcherPriority.Loaded);
                return;
            }

            // Each segment is an equal share of the width: 240 wide with three options gives 80,
            // so index 2 puts the thumb at x = 160.
            double segment = width / _extractionModeOptions.Length;
            _extractionModeThumb.Width = segment;
            double x = segment * _extractionModeIndex;
            if (animate)
            {
                var anim = new DoubleAnimation(x, new Duration(TimeSpan.FromMilliseconds(180)))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                _extractionModeThumbTransform.BeginAnimation(TranslateTransform.XProperty, anim);
                return;
            }
            // Clearing the animation first is required, because a finished animation keeps holding
            // X and would override the value set directly.
            _extractionModeThumbTransform.BeginAnimation(TranslateTransform.XProperty, null);
            _extractionModeThumbTransform.X = x;
        }

        private void SetCountIndex(int i)
        {
            _countIndex = i;
            RefreshCountVisual();
            RefreshCountThumb(true);
            // The count feeds ResolveGenerationCount, so a new choice re-runs the cost estimate.
            ScheduleCostEstimate();
        }

        private void RefreshCountVisual()
        {
            for (int i = 0; i < _countLabels.Count; i++)
            {
                _countLabels[i].Foreground = Br(i == _countIndex ? "DesignLabelBrush" : "TextSecondaryBrush");
            }
        }

        private void RefreshCountThumb(bool animate)
        {
            // Returns until BuildCountSegmented has run; a zero width also returns and relies on
            // the grid's SizeChanged to position the thumb later.
            if (_countThumb == null || _countThumbTransform == null || CountHost.Children.Count == 0)
                return;

            var grid = ((Border)CountHost.Children[0]).Child as Grid;
            if (grid == null)
                return;

            double width = grid.ActualWidth;
            if (width <= 0)
                return;

            double segment = width / _countOptions.Length;
            _countThumb.Width = segment;
            double x = segment * _countIndex;
            if (animate)
            {
                // The count thumb eases in and out over 250 ms, while the extraction-mode thumb
                // eases out over 180 ms.
                var anim = new DoubleAnimation(x, new Duration(TimeSpan.FromSeconds(0.25)))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                _countThumbTransform.BeginAnimation(TranslateTransform.XProperty, anim);
                return;
            }
            _countThumbTransform.BeginAnimation(TranslateTransform.XProperty, null);
            _countThumbTransform.X = x;
        }

        /// <summary>
        /// Fills the three chip hosts for the current capability, with an empty list for every host
        /// that does not apply, so chips left over from another capability are removed; only the
        /// inpaint host's visibility is switched here.
        /// </summary>
        private void RefreshRecommendationChips()
        {
            string[] promptWords = _selectedCap?.Id switch
            {
                "change_pose" => _poseRecommendations,
                "virtual_tryon" => _tryonRecommendations,
                _ => Array.Empty<string>()
            };
            BuildRecoChips(PromptRecoHost, promptWords, PromptBox);
            BuildRecoChips(ColorRecoHost, _selectedCap?.Id == "color_change" ? _colorRecommendations : Array.Empty<string>(), PromptBox);

            bool isInpaint = _selectedCap?.Id == "image_inpaint";
            BuildRecoChips(InpaintRecoHost, isInpaint ? _inpaintRecommendations : Array.Empty<string>(), PromptBox);
            InpaintRecoHost.Visibility = isInpaint ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Brushes are looked up once with FindResource, so existing chips keep their brushes until
        /// this method rebuilds them.
        /// </summary>
        private void BuildRecoChips(WrapPanel host, string[] words, TextBox target)
        {
            host.Children.Clear();
            FontFamily font = App.UiFontFamily;
            foreach (string w in words)
            {
                string word = w;
                var text = new TextBlock
                {
                    Text = word,
                    FontSize = 11,
                    FontFamily = font,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = (Brush)FindResource("DesignFieldBrush"),
                    Padding = new Thickness(7, 0, 7, 0),
                    MinHeight = 24,
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = Cursors.Hand,
                    Child = text
                };
                chip.MouseLeftButtonUp += (_, _) => AppendRecommendation(target, word);
                host.Children.Add(chip);
            }
        }

        /// <summary>
        /// Sets the text to the word when the box is empty; otherwise appends it after a full-width
        /// comma unless the text already contains it. The check is a plain substring test.
        /// </summary>
        private void AppendRecommendation(TextBox target, string word)
        {
            string current = target.Text ?? "";
            if (string.IsNullOrEmpty(current))
            {
                target.Text = word;
                return;
            }
            if (!current.Contains(word))
                target.Text = current + "，" + word;
        }

        private void ShowFeedToast(string message)
        {
            // Stopping the previous timer keeps an earlier tick from hiding the new message too
            // soon; each call starts a fresh 2-second timer.
            _feedToastTimer?.Stop();
            FeedToastText.Text = message;
            FeedToastBorder.Visibility = Visibility.Visible;
            _feedToastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
            _feedToastTimer.Tick += (_, _) =>
            {
                FeedToastBorder.Visibility = Visibility.Collapsed;
                _feedToastTimer.Stop();
            };
            _feedToastTimer.Start();
        }

        private void ShowInlineToast(string message)
        {
            // Same pattern as the feed toast, with its own timer and a 3-second display time.
            _toastTimer?.Stop();
            InlineToastText.Text = message;
            InlineToastBorder.Visibility = Visibility.Visible;
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
            _toastTimer.Tick += (_, _) =>
            {
                InlineToastBorder.Visibility = Visibility.Collapsed;
                _toastTimer.Stop();
            };
            _toastTimer.Start();
        }

        /// <summary>
        /// Centres the tooltip horizontally on the target and puts it 8 units above: a 120-wide
        /// target with an 80×30 popup gives x = 20 and y = -38.
        /// </summary>
        private CustomPopupPlacement[] PlaceGenerateTooltip(Size popupSize, Size targetSize, Point offset)
        {
            double x = (targetSize.Width - popupSize.Width) / 2;
            double y = -popupSize.Height - 8;
            return new[] { new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>
        /// Returns how many images a run produces: fixed counts for listing_images (7) and
        /// xiaohongshu_set (4), picker selections floored at 1 for multi-view and detail-page
        /// modules, the segmented count index plus one for the listed capabilities (index 0 means
        /// 1), and 1 otherwise.
        /// </summary>
        private int ResolveGenerationCount(string capId)
        {
            return capId switch
            {
                "listing_images" => 7,
                "xiaohongshu_set" => 4,
                "studio_photography" => Math.Max(1, MultiViewPicker.SelectedCount),
                "product_detail_page" => Math.Max(1, _detailSelectedModules.Count),
                "fashion_with_print" or "ip_image_generation" or "change_background" or "sketch_to_garment"
                    or "material_transfer" or "visual_merchandising" or "local_restyle" or "accessory_design"
                    or "character_customization" => _countIndex + 1,
                _ => 1
            };
        }
    }
}
