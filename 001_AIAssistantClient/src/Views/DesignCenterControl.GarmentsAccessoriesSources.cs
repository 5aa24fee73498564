/*
 * Maintains three image lists on the design panel and their thumbnail galleries: style garments,
 * try-on accessories and source images. Images arrive from a file dialog, from dropped files, or
 * from a dragged URL downloaded on a background task. Each path decodes the bytes into a bitmap,
 * re-encodes it with ConvertToJpeg at a 1024 px longest side (keeping the raw bytes if that
 * returns null), appends it and calls the matching Refresh method. Each Refresh method discards
 * and rebuilds its whole panel, so every add, removal or category change must be followed by one.
 * Garments and accessories are exclusive under the try-on content toggle, and accessory categories
 * are unique across cards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIAssistantClient.Models;
using Microsoft.Win32;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl : UserControl
    {
        /// <summary>
        /// Rebuilds the garment gallery from _styleGarments. Each entry gets a 108×108 card holding
        /// its thumbnail and a remove button, plus a category dropdown when _showsStyleCategory is
        /// set, then the generate button and the count text are updated.
        /// </summary>
        private void RefreshStyleGarments()
        {
            StyleGarmentWrap.Children.Clear();
            // Despite the name, this is true while there is still room, so the StyleGarmentEmpty
            // element stays visible until the list reaches _styleMaxGarments. With a maximum of 4,
            // three garments show it alongside the wrap and four hide it.
            var empty = _styleGarments.Count < _styleMaxGarments;
            var hasGarments = _styleGarments.Count > 0;
            StyleGarmentEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            StyleGarmentWrap.Visibility = hasGarments ? Visibility.Visible : Visibility.Collapsed;
            // The brush and shadow are built once per refresh, and each card's border gets its own
            // shadow.Clone() rather than sharing this instance.
            var borderBrush = (Brush)new BrushConverter().ConvertFromString("#E2E8F0");
            var shadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#D4D4D4"),
                Opacity = 0.25, BlurRadius = 8, ShadowDepth = 0
            };
            for (int i = 0; i < _styleGarments.Count; i++)
            {
                // Copies the loop variable so each remove and selection lambda captures its own
                // position; capturing i directly would leave every handler seeing the final loop
                // value.
                var idx = i;
                var thumb = new Grid();

                // If the bytes fail to decode, the card keeps only its remove button, so a bad
                // entry still shows and can be deleted.
                try
                {
                    var bmp = new BitmapImage();
                    using (var ms = new System.IO.MemoryStream(_styleGarments[idx].Bytes))
                    {
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, which is why the
                        // MemoryStream can be disposed when the using block ends.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        thumb.Children.Add(new System.Windows.Controls.Image { Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform });
                    }
                }
                catch { }

                var removeBtn = new Button { Style = (Style)FindResource("UploadRemoveButtonStyle") };
                removeBtn.Click += (_, _) =>
                {
                    // Indices shift after a removal, but the rebuild that follows creates fresh
                    // handlers. Removing index 1 of 3 turns the old index 2 into index 1. The
                    // bounds check stops a stale handler from indexing past the end.
                    if (idx < _styleGarments.Count) { _styleGarments.RemoveAt(idx); RefreshStyleGarments(); }
                };
                thumb.Children.Add(removeBtn);

                var border = new Border
                {
                    Width = 108, Height = 108, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                    Child = thumb, BorderBrush = borderBrush, BorderThickness = new Thickness(1),
                    Effect = shadow.Clone(), Background = System.Windows.Media.Brushes.White
                };

                // 2 列布局：item 会撑满列宽，这里加右外边距把 item 缩成与原先一致。
                var stack = new StackPanel { Margin = new Thickness(0, 0, 6, 14) };

                stack.Children.Add(border);

                // 显示类目选择器时给每张图附一个类目下拉（上装/下装/套装）。
                if (_showsStyleCategory)
                {
                    var combo = new ComboBox
                    {
                        Style = (Style)FindResource("DesignComboStyle"),
                        Width = 108, Height = 29,
                        Margin = new Thickness(0, 8, 0, 0),
                        FontSize = 12,
                    };
                    // The placeholder's Tag is an empty string, so choosing it stores "" as the
                    // garment's category, not null.
                    combo.Items.Add(new ComboBoxItem { Content = "请选择", Tag = "" });
                    foreach (var opt in _styleCategoryOptions)
                        combo.Items.Add(new ComboBoxItem { Content = opt, Tag = opt });
                    // Offset by one for the placeholder: with options [A, B, C] and category B,
                    // IndexOf gives 1 and the selection is 2. A category missing from the options
                    // gives -1 + 1 = 0, the placeholder.
                    combo.SelectedIndex = string.IsNullOrEmpty(_styleGarments[idx].Category)
                        ? 0
                        : Array.IndexOf(_styleCategoryOptions, _styleGarments[idx].Category) + 1;
                    // Attached after the initial SelectedIndex, so setting the starting selection
                    // does not write back. Garment categories are stored without a uniqueness
                    // check and without rebuilding the gallery.
                    combo.SelectionChanged += (_, _) =>
                    {
                        if (idx < _styleGarments.Count && combo.SelectedItem is ComboBoxItem item)
                            _styleGarments[idx].Category = item.Tag as string;
                    };
                    stack.Children.Add(combo);
                }

                StyleGarmentWrap.Children.Add(stack);
            }
            RefreshGenerateButton();
            // The null check covers the count text not existing yet.
            if (GarmentCountText != null) GarmentCountText.Text = $"{_styleGarments.Count}/{_styleMaxGarments}";
            // 图像编辑：清空涂鸦画布 + 重新装载预览图
            if (_selectedCap?.Id == "image_inpaint")
            {
                // Any change to the garment list, removals included, therefore discards the
                // strokes drawn so far in image-edit mode.
                MaskInkCanvas.Strokes.Clear();
                UpdateMaskCanvasImage();
            }
        }

        private void SwapMode_Checked(object sender, RoutedEventArgs e)
        {
            // Radio buttons without a string Tag leave _swapMode unchanged.
            if (sender is RadioButton rb && rb.Tag is string mode) _swapMode = mode;
        }

        // 试穿 - 试穿内容 单选切换「服装 / 配饰」面板。
        private void TryonContentMode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before these panels exist, so the
            // handler does nothing until both are available.
            if (StyleGarmentPanel == null || AccessoryPanel == null) return;
            if (sender is not RadioButton rb || rb.Tag as string is not string tag) return;
            var acc = tag == "accessory";
            // Re-checking the mode that is already active returns here, so the current images are
            // not cleared.
            if (_tryonAccessoryMode == acc) return;
            _tryonAccessoryMode = acc;
            // 服装与配饰互斥，切模式时清空旧子类目的图集与类目，避免残留。
            if (acc) ClearStyleGarments(); else ClearAccessories();
            StyleGarmentPanel.Visibility = acc ? Visibility.Collapsed : Visibility.Visible;
            AccessoryPanel.Visibility = acc ? Visibility.Visible : Visibility.Collapsed;
            // The asterisk marks accessories as required in accessory mode; in garment mode the
            // label reads as optional.
            if (AccessoryHeaderLabel != null) AccessoryHeaderLabel.Text = acc ? "配饰 *" : "配饰（可选）";
            RefreshSectionChrome();
            RefreshGenerateButton();
        }

        // 配饰类目 → 提交给后端的值（空白时为 null）。
        private static string? MapAccessoryCategory(string? cat)
        {
            // Only blank input becomes null; anything else is returned as is, without trimming, so
            // "  " gives null while " x " stays " x ".
            if (string.IsNullOrWhiteSpace(cat)) return null;
            return cat;
        }

        // 配饰类目是否已被其他卡片占用（同一个类目只能选一次）。
        private bool IsAccessoryCategoryTaken(string category, int exceptIndex)
        {
            // An empty category never counts as taken, so any number of cards can stay on the
            // placeholder at once.
            if (string.IsNullOrEmpty(category)) return false;
            // Linear scan that skips the card being edited, so a card never conflicts with its own
            // current category.
            for (int i = 0; i < _accessories.Count; i++)
                if (i != exceptIndex && _accessories[i].Category == category) return true;
            return false;

        }

        private void AccessoryAdd_Click(object sender, RoutedEventArgs e)
        {
            // Returns before opening the dialog when the list is already full.
            if (_accessories.Count >= AccessoryMax) return;
            var dlg = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            foreach (var f in dlg.FileNames)
            {
                // The limit is checked again for each file. If more files are picked than there
                // are free slots, the files after the limit are dropped.
                if (_accessories.Count >= AccessoryMax) break;
                // Decoding first rejects files that are not readable images; any read or decode
                // failure skips that file silently. New items start with no category.
                try
                {
                    var bytes = File.ReadAllBytes(f);
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        bmp.BeginInit();
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                    }
                    var jpg = ConvertToJpeg(bmp, maxSide: 1024) ?? bytes;
                    _accessories.Add(new StyleGarmentItem { Bytes = jpg });
                }
                catch { }
            }
            RefreshAccessories();
        }

        // 试穿配饰：接受手机/网页拖入（本地文件 + 图片 URL）
        private void AccessoryZone_DragOver(object sender, DragEventArgs e)
        {
            // Accepts any text payload as a possible URL; the text is only parsed on drop.
            var hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            var hasUrl = e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text);
            // Marking the event handled lets this handler's effect stand.
            e.Effects = (hasFile || hasUrl) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void AccessoryZone_Drop(object sender, DragEventArgs e)
        {
            // Dropped files take precedence; the dragged text is only read as a URL when no file
            // list is present.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                foreach (var f in files)
                {
                    if (_accessories.Count >= AccessoryMax) break;
                    try
                    {
                        var bytes = File.ReadAllBytes(f);
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        using (var ms = new System.IO.MemoryStream(bytes))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }
                        var jpg = ConvertToJpeg(bmp, maxSide: 1024) ?? bytes;
                        _accessories.Add(new StyleGarmentItem { Bytes = jpg });
                    }
                    catch { }
                }
                RefreshAccessories();
                return;
            }
            var url = GetUrlFromDragData(e.Data);
            // An empty result from GetUrlFromDragData means nothing is added.
            if (!string.IsNullOrEmpty(url)) AddAccessoryFromUrl(url);
        }

        // 从图片 URL 抓图并加入配饰列表（手机拖链接过来）
        private void AddAccessoryFromUrl(string url)
        {
            // An early check that skips the download when the list is already full. The count is
            // checked again on the UI thread, because other adds can finish while the download
            // runs.
            if (_accessories.Count >= AccessoryMax) return;
            // Fire-and-forget: the download runs off the UI thread and every network or decode
            // failure is swallowed, so a bad link just adds nothing.
            _ = Task.Run(async () =>
            {
                try
                {
                    var bytes = await SharedHttpClient.GetByteArrayAsync(url);
                    // A zero-length response is ignored.
                    if (bytes.Length == 0) return;
                    // The list and the controls are only touched through the dispatcher, because
                    // this code runs on a thread-pool thread.
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            using (var ms = new System.IO.MemoryStream(bytes))
                            {
                                bmp.BeginInit();
                                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                bmp.StreamSource = ms;
                                bmp.EndInit();
                            }
                            // Checked after decoding, so a full list or an undecodable payload
                            // leaves the list unchanged.
                            if (_accessories.Count >= AccessoryMax) return;
                            var jpg = ConvertToJpeg(bmp, maxSide: 1024) ?? bytes;
                            _accessories.Add(new StyleGarmentItem { Bytes = jpg });
                            RefreshAccessories();
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }

        private void ClearAccessories()
        {
            // Clearing goes through RefreshAccessories so the panel, the count and the generate
            // button follow the empty list.
            _accessories.Clear();
            RefreshAccessories();
        }

        /// <summary>
        /// Builds the accessory gallery the same way as the garment gallery, but every card always
        /// has a category dropdown, and options held by other cards are disabled.
        /// </summary>
        private void RefreshAccessories()
        {
            // Returns before the wrap panel exists, since clearing can run from the mode toggle
            // during loading.
            if (AccessoryWrap == null) return;
            AccessoryWrap.Children.Clear();
            var empty = _accessories.Count < AccessoryMax;
            var hasAcc = _accessories.Count > 0;
            AccessoryEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            AccessoryWrap.Visibility = hasAcc ? Visibility.Visible : Visibility.Collapsed;
            var borderBrush = (Brush)new BrushConverter().ConvertFromString("#E2E8F0");
            var shadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#D4D4D4"),
                Opacity = 0.25, BlurRadius = 8, ShadowDepth = 0
            };
            for (int i = 0; i < _accessories.Count; i++)
            {
                var idx = i;
                var thumb = new Grid();
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new System.IO.MemoryStream(_accessories[idx].Bytes))
                    {
                        bmp.BeginInit();
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        thumb.Children.Add(new System.Windows.Controls.Image { Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform });
                    }
                }
                catch { }
                var rm = new Button { Style = (Style)FindResource("UploadRemoveButtonStyle") };
                rm.Click += (_, _) =>
                {
                    if (idx < _accessories.Count) { _accessories.RemoveAt(idx); RefreshAccessories(); }
                };
                thumb.Children.Add(rm);
                var border = new Border
                {
                    Width = 108, Height = 108, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                    Child = thumb, BorderBrush = borderBrush, BorderThickness = new Thickness(1),
                    Effect = shadow.Clone(), Background = System.Windows.Media.Brushes.White
                };
                var stack = new StackPanel { Margin = new Thickness(0, 0, 6, 14) };
                stack.Children.Add(border);
                var combo = new ComboBox
                {
                    Style = (Style)FindResource("DesignComboStyle"),
                    Width = 108, Height = 29,
                    Margin = new Thickness(0, 8, 0, 0),
                    FontSize = 12,
                };
                combo.Items.Add(new ComboBoxItem { Content = "请选择", Tag = "" });
                foreach (var opt in _accessoryCategoryOptions)
                {
                    var item = new ComboBoxItem { Content = opt, Tag = opt };
                    // For example, if card 0 holds X, then X is disabled in card 1's list, while
                    // card 0's own X stays enabled because its index is passed as exceptIndex.
                    item.IsEnabled = !IsAccessoryCategoryTaken(opt, idx);
                    combo.Items.Add(item);
                }
                // Set before SelectionChanged is attached, so the initial selection does not
                // trigger a rebuild.
                combo.SelectedIndex = string.IsNullOrEmpty(_accessories[idx].Category)
                    ? 0
                    : Array.IndexOf(_accessoryCategoryOptions, _accessories[idx].Category) + 1;
                combo.SelectionChanged += (_, _) =>
                {
                    if (idx >= _accessories.Count || combo.SelectedItem is not ComboBoxItem selected) return;
                    var newCat = selected.Tag as string;
                    // Choosing the placeholder stores null, unlike the garment dropdown, then
                    // rebuilds so the freed category is enabled again on the other cards.
                    if (string.IsNullOrEmpty(newCat)) { _accessories[idx].Category = null; RefreshAccessories(); return; }
                    // Backs up the disabled items. Setting SelectedIndex back here raises
                    // SelectionChanged again with the card's previous value; that value is not
                    // taken by other cards, so the nested call stores it again and rebuilds.
                    if (IsAccessoryCategoryTaken(newCat, idx))
                    {
                        var prev = _accessories[idx].Category;
                        combo.SelectedIndex = string.IsNullOrEmpty(prev)
                            ? 0 : Array.IndexOf(_accessoryCategoryOptions, prev) + 1;
                        return;
                    }
                    // Rebuilding after each change keeps the disabled options on every other card
                    // in step with the new choice.
                    _accessories[idx].Category = newCat;
                    RefreshAccessories();
                };
                stack.Children.Add(combo);
                AccessoryWrap.Children.Add(stack);
            }
            if (AccessoryCountText != null) AccessoryCountText.Text = $"{_accessories.Count}/{AccessoryMax}";
            RefreshGenerateButton();
        }

        private void SourceAdd_Click(object sender, RoutedEventArgs e)
        {
            // Sources are plain byte arrays with no category, so they go through the same decode
            // and convert steps without wrapping them in an item.
            if (_sources.Count >= SourceMax) return;
            var dlg = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            foreach (var f in dlg.FileNames)
            {
                // Files past SourceMax are dropped, as in the accessory picker.
                if (_sources.Count >= SourceMax) break;
                try
                {
                    var bytes = File.ReadAllBytes(f);
                    var bmp = new BitmapImage();
                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                    }
                    _sources.Add(ConvertToJpeg(bmp, maxSide: 1024) ?? bytes);
                }
                catch { }
            }
            RefreshSources();
        }

        // 素材/图片库：接受手机/网页拖进来的本地文件 + 图片链接
        private void SourceZone_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            var hasFile = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);
            var hasUrl = e.Data.GetDataPresent(System.Windows.DataFormats.UnicodeText) || e.Data.GetDataPresent(System.Windows.DataFormats.Text);
            e.Effects = (hasFile || hasUrl) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void SourceZone_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Dropped files take precedence over any URL text, the same rule as for accessories.
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                foreach (var f in files)
                {
                    if (_sources.Count >= SourceMax) break;
                    try
                    {
                        var bytes = System.IO.File.ReadAllBytes(f);
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        using (var ms = new System.IO.MemoryStream(bytes))
                        {
                            bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                        }
                        _sources.Add(ConvertToJpeg(bmp, maxSide: 1024) ?? bytes);
                    }
                    catch { }
                }
                RefreshSources();
                return;
            }

            var url = GetUrlFromDragData(e.Data);
            if (!string.IsNullOrEmpty(url)) AddSourceFromUrl(url);
        }

        private void AddSourceFromUrl(string url)
        {
            // An early check that avoids a download when full; the count is checked again on the
            // UI thread before adding.
            if (_sources.Count >= SourceMax) return;
            // The download runs off the UI thread; any failure, including an empty or undecodable
            // response, leaves the list unchanged.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var bytes = await SharedHttpClient.GetByteArrayAsync(url);
                    if (bytes.Length == 0) return;
                    // The source list and panel are only updated through the dispatcher.
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            using (var ms = new System.IO.MemoryStream(bytes))
                            {
                                bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                            }
                            if (_sources.Count >= SourceMax) return;
                            _sources.Add(ConvertToJpeg(bmp, maxSide: 1024) ?? bytes);
                            RefreshSources();
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }

        private void ClearSources()
        {
            // Clearing goes through RefreshSources so the count text and the generate button
            // update too.
            _sources.Clear();
            RefreshSources();
        }

        /// <summary>
        /// Rebuilds the source gallery. It has no dropdown, so the card border is added directly
        /// and carries the outer margin itself.
        /// </summary>
        private void RefreshSources()
        {
            if (SourceWrap == null) return;
            SourceWrap.Children.Clear();
            // True while below SourceMax, which keeps the SourceEmpty element visible next to the
            // thumbnails until the limit is reached.
            var empty = _sources.Count < SourceMax;
            var has = _sources.Count > 0;
            SourceEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            SourceWrap.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            var borderBrush = (Brush)new BrushConverter().ConvertFromString("#E2E8F0");
            var shadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#D4D4D4"),
                Opacity = 0.25, BlurRadius = 8, ShadowDepth = 0
            };
            for (int i = 0; i < _sources.Count; i++)
            {
                var idx = i;
                var thumb = new Grid();
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new System.IO.MemoryStream(_sources[idx]))
                    {
                        bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                        thumb.Children.Add(new System.Windows.Controls.Image { Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform });
                    }
                }
                catch { }
                var rm = new Button { Style = (Style)FindResource("UploadRemoveButtonStyle") };
                rm.Click += (_, _) =>
                {
                    // Removal goes through the same bounds check and full rebuild as the other
                    // galleries, so indices are reassigned after each delete.
                    if (idx < _sources.Count) { _sources.RemoveAt(idx); RefreshSources(); }
                };
                thumb.Children.Add(rm);
                var border = new Border
                {
                    Width = 108, Height = 108, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                    Child = thumb, BorderBrush = borderBrush, BorderThickness = new Thickness(1),
                    Effect = shadow.Clone(), Background = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 6, 14)
                };
                SourceWrap.Children.Add(border);
            }
            if (SourceCountText != null) SourceCountText.Text = $"{_sources.Count}/{SourceMax}";
            // Called last so the generate button sees the rebuilt source list.
            RefreshGenerateButton();
        }
    }
}
