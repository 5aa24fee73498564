/*
 * Takes images into the design center from library and goods-picker dialogs, from dropped files
 * and from dropped text used as a URL, and runs the word-library popup for virtual try-on prompts.
 * Each image path decodes the bytes and, on most paths, re-encodes them through ConvertToJpeg to
 * at most 1024 px. It then stores them in _image1Jpeg, _referenceImageJpeg, _styleGarments or
 * _vmGarments and refreshes the matching preview and the generate button. Downloads run inside
 * Task.Run, and every later change to controls or those fields is marshalled back through
 * Dispatcher.InvokeAsync. Garment additions are checked against _styleMaxGarments and
 * VmMaxGarments, and style garments go through a crop step when the local_restyle capability is
 * selected. The word popup is rebuilt from scratch on each change, driven by
 * _vmLexiconEditingCategory (the one category with an open editor) and _vmLexiconPendingDelete (a
 * deletion awaiting confirmation).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl : UserControl
    {
        /// <summary>
        /// Applies the single result of the model library dialog: a chosen image URL wins over a
        /// local file path, and a cancelled dialog or a result with neither leaves the current
        /// model image untouched.
        /// </summary>
        private void BtnModelLibrary_Click(object sender, RoutedEventArgs e)
        {
            var win = new ModelLibraryWindow(_design.Api) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() != true) return;

            if (!string.IsNullOrEmpty(win.SelectedImageUrl))
            {
                // URL picks are handed to LoadImageFromUrl; only the local-file branch below
                // decodes and updates the preview itself.
                LoadImageFromUrl(win.SelectedImageUrl);
            }
            else if (!string.IsNullOrEmpty(win.LocalFilePath))
            {
                var jpeg = LoadFileAsJpeg(win.LocalFilePath);
                // A null from LoadFileAsJpeg stops here, so an unreadable file keeps the previous
                // _image1Jpeg and preview.
                if (jpeg == null) return;
                _image1Jpeg = jpeg;
                // The preview is decoded from the same bytes just stored in _image1Jpeg, so what
                // is shown matches what is held.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(jpeg);
                // OnLoad makes EndInit read the whole stream at once, so the bitmap is complete as
                // soon as initialisation ends.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                Image1Preview.Source = bmp;
                Image1Preview.Visibility = Visibility.Visible;
                Image1Placeholder.Visibility = Visibility.Collapsed;
                Image1ClearBtn.Visibility = Visibility.Visible;
                // Refreshing only after the field and the preview are set keeps the model count
                // and the generate button in step with the new image.
                UpdateModelCount();
                RefreshGenerateButton();
            }
        }

        /// <summary>
        /// 局部修改(local_restyle)服装图：弹出裁剪窗口由用户框选换装区域；
        /// 其它能力不裁剪，直接使用原图。
        /// </summary>
        private byte[] CropStyleGarmentIfNeeded(byte[] jpeg)
        {
            // Null input from a failed load or encode comes back as null, so callers skip the item
            // with their single null check.
            if (jpeg == null) return null;
            // With no capability selected, _selectedCap?.Id is null, which differs from
            // "local_restyle", so the image passes through uncropped.
            if (_selectedCap?.Id != "local_restyle") return jpeg;
            // The crop dialog is owned by the hosting window; every caller treats a null result
            // here as "add nothing".
            return ImageCropWindow.CropImage(Window.GetWindow(this), jpeg);
        }

        private void BtnStyleGoodsLibrary_Click(object sender, RoutedEventArgs e)
        {
            // The picker is limited to the free slots: with _styleMaxGarments of 4 and 3 garments
            // held, MaxSelect is 1; a full list returns before any dialog opens.
            int remaining = _styleMaxGarments - _styleGarments.Count;
            if (remaining <= 0) return;

            var win = new GoodsPickerWindow(_design.Api) { Owner = Window.GetWindow(this), MaxSelect = remaining };
            if (win.ShowDialog() != true) return;

            // 本地选文件库导入
            if (!string.IsNullOrEmpty(win.LocalFilePath))
            {
                // The local file is loaded, then cropped for local_restyle; the count is checked
                // again before adding, and a null from either step adds nothing.
                var jpeg = CropStyleGarmentIfNeeded(LoadFileAsJpeg(win.LocalFilePath));
                if (jpeg != null && _styleGarments.Count < _styleMaxGarments)
                {
                    _styleGarments.Add(new StyleGarmentItem { Bytes = jpeg });
                    RefreshStyleGarments();
                    RefreshGenerateButton();
                }
                return;
            }

            // An empty URL selection ends here, before the button is disabled.
            var urls = win.SelectedPicUrls.ToList();
            if (urls.Count == 0) return;

            // The button stays disabled while downloads run and is re-enabled only inside the
            // UI-thread callback below.
            BtnStyleGoodsLibrary.IsEnabled = false;
            _ = Task.Run(async () =>
            {
                var jpegs = new List<byte[]>();
                // URLs are downloaded one after another on a worker thread; null results are
                // logged and skipped, so the kept images stay in picker order.
                foreach (var url in urls)
                {
                    var bytes = await DownloadJpegAsync(url);
                    AIAssistantClient.Services.Logger.Info($"[StyleGoods] download {bytes?.Length.ToString() ?? "null"} <- {url}");
                    if (bytes != null) jpegs.Add(bytes);
                }
                // Adding to _styleGarments and showing crop dialogs happen back on the UI thread,
                // where the list and the windows are used by every other handler.
                await Dispatcher.InvokeAsync(() =>
                {
                    BtnStyleGoodsLibrary.IsEnabled = true;
                    foreach (var jpeg in jpegs)
                    {
                        // Capacity is checked per image because drops can add garments while
                        // downloads run; with 2 free slots and 3 downloads, only the first 2 are
                        // kept.
                        if (_styleGarments.Count >= _styleMaxGarments) break;
                        // Each image gets its own crop dialog under local_restyle; cancelling one
                        // skips only that image, and the next is still tried.
                        var finalJpeg = CropStyleGarmentIfNeeded(jpeg);
                        if (finalJpeg != null) _styleGarments.Add(new StyleGarmentItem { Bytes = finalJpeg });
                    }
                    RefreshStyleGarments();
                    RefreshGenerateButton();
                });
            });
        }

        /// <summary>
        /// Same flow as the style picker, but for try-on garments limited by VmMaxGarments, with no
        /// crop step; the JPEG byte arrays go straight into _vmGarments.
        /// </summary>
        private void BtnVmGoodsLibrary_Click(object sender, RoutedEventArgs e)
        {
            int remaining = VmMaxGarments - _vmGarments.Count;
            if (remaining <= 0) return;

            var win = new GoodsPickerWindow(_design.Api) { Owner = Window.GetWindow(this), MaxSelect = remaining };
            if (win.ShowDialog() != true) return;

            // 选文件库导入：直接读取本地文件
            if (!string.IsNullOrEmpty(win.LocalFilePath))
            {
                var jpeg = LoadFileAsJpeg(win.LocalFilePath);
                // The count is checked again before adding; a null from LoadFileAsJpeg adds
                // nothing.
                if (jpeg != null && _vmGarments.Count < VmMaxGarments)
                {
                    _vmGarments.Add(jpeg);
                    RefreshVmGarments();
                    RefreshGenerateButton();
                }
                return;
            }

            var urls = win.SelectedPicUrls.ToList();
            if (urls.Count == 0) return;

            // Disabled until the UI-thread callback below runs, after every download has been
            // attempted.
            BtnVmGoodsLibrary.IsEnabled = false;
            _ = Task.Run(async () =>
            {
                var jpegs = new List<byte[]>();
                foreach (var url in urls)
                {
                    var bytes = await DownloadJpegAsync(url);
                    if (bytes != null) jpegs.Add(bytes);
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    BtnVmGoodsLibrary.IsEnabled = true;
                    foreach (var jpeg in jpegs)
                    {
                        // Checked per image on the UI thread, since drops during the downloads may
                        // already have filled the list.
                        if (_vmGarments.Count >= VmMaxGarments) break;
                        _vmGarments.Add(jpeg);
                    }
                    RefreshVmGarments();
                    RefreshGenerateButton();
                });
            });
        }

        // ─────────────────────────────────────────
        // 虚拟试衣 - 词库弹窗
        // ─────────────────────────────────────────
        private void BtnVmLexicon_Click(object sender, RoutedEventArgs e)
        {
            // Opening always starts clean, with no category in edit mode and no staged deletion,
            // so state left from the last time the popup was open does not reappear.
            _vmLexiconEditingCategory = null;
            _vmLexiconPendingDelete = null;
            if (VmLexiconDeleteConfirm != null) VmLexiconDeleteConfirm.Visibility = Visibility.Collapsed;
            BuildVmLexiconPopup();
            // The overlay is shown with the popup; clicking it closes both through
            // CloseVmLexiconPopup.
            VmLexiconOverlay.Visibility = Visibility.Visible;
            VmLexiconPopup.IsOpen = true;
        }


        private void VmLexiconPopup_Close(object sender, RoutedEventArgs e) => CloseVmLexiconPopup();
        private void VmLexiconOverlay_Click(object sender, MouseButtonEventArgs e) => CloseVmLexiconPopup();
        /// <summary>
        /// Closing also drops any staged deletion and hides its confirmation bar; the editing
        /// category is reset the next time the popup opens.
        /// </summary>
        private void CloseVmLexiconPopup()
        {
            VmLexiconPopup.IsOpen = false;
            VmLexiconOverlay.Visibility = Visibility.Collapsed;
            _vmLexiconPendingDelete = null;
            if (VmLexiconDeleteConfirm != null) VmLexiconDeleteConfirm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the whole popup from scratch; entering or leaving edit mode, adding and
        /// deleting all call it again instead of patching chips. For each category from
        /// LexiconPresetsFor it adds a header and a wrap panel of preset chips followed by that
        /// category's custom words. After that it adds either the inline editor or a "+ 自定义" link.
        /// </summary>
        private void BuildVmLexiconPopup()
        {
            VmLexiconContent.Children.Clear();
            var uiFont = App.UiFontFamily;
            // Presets depend on the selected capability id; with no capability selected,
            // LexiconPresetsFor receives null.
            var presetGroups = LexiconPresetsFor(_selectedCap?.Id);
            foreach (var (category, presets) in presetGroups)
            {
                var header = new TextBlock
                {
                    Text = category, FontSize = 12, FontWeight = FontWeights.SemiBold, FontFamily = uiFont,
                    Foreground = (Brush)FindResource("DesignLabelBrush"),
                    Margin = new Thickness(0, 8, 0, 6)
                };
                VmLexiconContent.Children.Add(header);

                var wp = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var word in presets)
                {
                    var chip = CreateLexiconChip(word, isCustom: false, category, uiFont);
                    wp.Children.Add(chip);
                }
                // Custom words are looked up by preset category name, so only categories returned
                // for the current capability show their custom words.
                if (_vmLexiconCustom.TryGetValue(category, out var customs))
                {
                    foreach (var word in customs)
                    {
                        var chip = CreateLexiconChip(word, isCustom: true, category, uiFont);
                        wp.Children.Add(chip);
                    }
                }
                VmLexiconContent.Children.Add(wp);

                var capturedCategory = category;
                // Only the category equal to _vmLexiconEditingCategory gets the editor; because it
                // is a single field, opening another category's editor closes this one.
                if (_vmLexiconEditingCategory == category)
                {
                    var editor = BuildCustomWordEditor(capturedCategory, uiFont);
                    VmLexiconContent.Children.Add(editor);
                }
                else
                {
                    var addBtn = new TextBlock
                    {
                        Text = "+ 自定义", FontSize = 11, FontFamily = uiFont,
                        Foreground = new SolidColorBrush(Color.FromRgb(65, 118, 230)),
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    // Clicking the link puts this category in edit mode and rebuilds, which
                    // replaces the link with the editor.
                    addBtn.MouseLeftButtonUp += (_, _) =>
                    {
                        _vmLexiconEditingCategory = capturedCategory;
                        BuildVmLexiconPopup();
                    };
                    VmLexiconContent.Children.Add(addBtn);
                }
            }
        }

        /// <summary>
        /// Builds the inline add-word row: a text box, then Cancel and Save. Enter and Save take
        /// the same save path; Escape and Cancel both leave edit mode without saving.
        /// </summary>
        private FrameworkElement BuildCustomWordEditor(string category, FontFamily uiFont)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            var input = new TextBox
            {
                Width = 160, Height = 28,
                FontSize = 12, FontFamily = uiFont,
                Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            input.KeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Return)
                {
                    // Input is trimmed, and blank input is ignored, leaving the editor open.
                    var word = input.Text.Trim();
                    if (!string.IsNullOrEmpty(word))
                    {
                        AddCustomWord(category, word);
                        // Edit mode is cleared before the rebuild, so the refreshed popup shows
                        // the new chip and the "+" link again instead of the editor.
                        _vmLexiconEditingCategory = null;
                        BuildVmLexiconPopup();
                    }
                }
                else if (ke.Key == Key.Escape)
                {
                    _vmLexiconEditingCategory = null;
                    BuildVmLexiconPopup();
                }
            };
            // The box is created before it is part of the rebuilt popup, so focus is requested
            // once it has loaded.
            input.Loaded += (_, _) => input.Focus();

            var cancelBtn = new Button
            {
                Content = "取消", Width = 48, Height = 28,
                FontSize = 12, FontFamily = uiFont, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0)
            };
            cancelBtn.Click += (_, _) =>
            {
                _vmLexiconEditingCategory = null;
                BuildVmLexiconPopup();
            };

            var confirmBtn = new Button
            {
                Content = "保存", Width = 48, Height = 28,
                FontSize = 12, FontFamily = uiFont, Cursor = Cursors.Hand
            };
            confirmBtn.Click += (_, _) =>
            {
                // Same trimming and blank check as the Enter key path.
                var word = input.Text.Trim();
                if (!string.IsNullOrEmpty(word))
                {
                    AddCustomWord(category, word);
                    _vmLexiconEditingCategory = null;
                    BuildVmLexiconPopup();
                }
            };

            panel.Children.Add(input);
            panel.Children.Add(cancelBtn);
            panel.Children.Add(confirmBtn);
            return panel;
        }

        /// <summary>
        /// Creates one clickable word chip. Clicking it inserts the word into VmPromptBox, and
        /// custom chips also carry a × that stages their deletion.
        /// </summary>
        private Border CreateLexiconChip(string word, bool isCustom, string category, FontFamily uiFont)
        {
            // Each chip gets its own brush instance, so the hover handlers below recolor only this
            // chip.
            var chipBg = new SolidColorBrush(IsDark ? Color.FromRgb(51, 51, 51) : Color.FromRgb(242, 242, 242));
            var label = new TextBlock
            {
                Text = word, FontSize = 11, FontFamily = uiFont,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var chip = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = chipBg,
                Padding = new Thickness(7, 0, 7, 0),
                MinHeight = 24,
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand
            };
            // IsDark is read on every hover event, so the hover and rest colors follow the theme
            // current at that moment.
            chip.MouseEnter += (_, _) => chipBg.Color = IsDark ? Color.FromRgb(58, 58, 58) : Color.FromRgb(219, 232, 253);
            chip.MouseLeave += (_, _) => chipBg.Color = IsDark ? Color.FromRgb(51, 51, 51) : Color.FromRgb(242, 242, 242);

            var capturedWord = word;
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // Words are joined with a full-width comma, e.g. a prompt "red" plus a click on
                // "long sleeve" gives "red，long sleeve"; an empty or whitespace-only prompt is
                // replaced by the word.
                VmPromptBox.Text = string.IsNullOrWhiteSpace(VmPromptBox.Text)
                    ? capturedWord
                    : VmPromptBox.Text + "，" + capturedWord;
                // Caret at the end plus focus lets the user keep typing right after the inserted
                // word.
                VmPromptBox.CaretIndex = VmPromptBox.Text.Length;
                VmPromptBox.Focus();
            };

            if (isCustom)
            {
                var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(label);
                var capturedCategory = category;
                var del = new TextBlock
                {
                    Text = "×", FontSize = 13, FontFamily = uiFont,
                    Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                    TextAlignment = TextAlignment.Center
                };
                del.MouseLeftButtonUp += (_, me) =>
                {
                    // Marking the event handled keeps the click on × from also reaching the chip's
                    // own handler, which would insert the word into the prompt.
                    me.Handled = true;
                    // This only stages the deletion; the word stays until the confirmation button
                    // is pressed.
                    RemoveCustomWord(capturedCategory, capturedWord);
                };
                inner.Children.Add(del);
                chip.Child = inner;
            }
            else
            {
                chip.Child = label;
            }
            return chip;
        }

        /// <summary>
        /// Asks before deleting. A word not found under its category is ignored; otherwise the pair
        /// is stored and the bar shows the word. Only one deletion can be staged, so a second ×
        /// click replaces the first.
        /// </summary>
        private void RemoveCustomWord(string category, string word)
        {
            if (!_vmLexiconCustom.TryGetValue(category, out var words) || !words.Contains(word)) return;
            _vmLexiconPendingDelete = (category, word);
            VmLexiconDeleteConfirmText.Text = $"确定删除自定义标签\"{word}\"吗？";
            VmLexiconDeleteConfirm.Visibility = Visibility.Visible;
        }

        private void VmLexiconDeleteCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only forgets the staged pair; the custom word lists are not touched.
            _vmLexiconPendingDelete = null;
            VmLexiconDeleteConfirm.Visibility = Visibility.Collapsed;
        }

        private void VmLexiconDeleteConfirm_Click(object sender, RoutedEventArgs e)
        {
            VmLexiconDeleteConfirm.Visibility = Visibility.Collapsed;
            // Returns when nothing is staged; otherwise the tuple is split into its category and
            // word.
            if (_vmLexiconPendingDelete is not var (cat, word)) return;
            // The staged pair is cleared whether or not the removal below succeeds.
            _vmLexiconPendingDelete = null;
            // Saving and rebuilding happen only when a word was really removed; if it is already
            // gone from the list, nothing is written.
            if (_vmLexiconCustom.TryGetValue(cat, out var words) && words.Remove(word))
            {
                SaveVmLexiconCustom();
                VmLexiconContent.Children.Clear();
                BuildVmLexiconPopup();
            }
        }

        /// <summary>
        /// Picks one goods image for the second picker; it continues only when the dialog is
        /// confirmed and SelectedPicUrl is non-empty.
        /// </summary>
        private void BtnGoodsPicker2_Click(object sender, RoutedEventArgs e)
        {
            var win = new GoodsPickerWindow(_design.Api) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true && !string.IsNullOrEmpty(win.SelectedPicUrl))
            {
                LoadImageFromUrl2(win.SelectedPicUrl);
            }
        }

        private void LoadImageFromUrl2(string url)
        {
            // Download on a background thread, touch the preview controls on the UI thread only.
            PickerButtonsPanel2.IsEnabled = false;
            _ = Task.Run(async () =>
            {
                try
                {
                    // This download uses its own client with a 30-second timeout, disposed when
                    // the task body ends.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var bytes = await http.GetByteArrayAsync(url);
                    if (bytes.Length == 0) return;

                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            // Disposing the stream at the end of the lambda is possible because
                            // the OnLoad cache has already decoded it during EndInit.
                            using var ms = new MemoryStream(bytes);
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                            // The stored bytes are a JPEG whose longer side is at most 1024 px; if
                            // re-encoding fails, the downloaded bytes are kept unchanged, in
                            // whatever format they came.
                            _image1Jpeg = ConvertToJpeg(bmp, maxSide: 1024) ?? bytes;

                            Image1Preview.Source = bmp;
                            Image1Preview.Visibility = Visibility.Visible;
                            Image1Placeholder.Visibility = Visibility.Collapsed;
                            Image1ClearBtn.Visibility = Visibility.Visible;
                            UpdateModelCount();
                            RefreshGenerateButton();
                        }
                        finally
                        {
                            // The finally block re-enables the picker buttons even when decoding
                            // throws.
                            PickerButtonsPanel2.IsEnabled = true;
                        }
                    });
                }
                catch
                {
                    // A failed download or decode ends here; only the buttons are re-enabled and
                    // the previous image stays.
                    await Dispatcher.InvokeAsync(() => PickerButtonsPanel2.IsEnabled = true);
                }
            });
        }

        /// <summary>Encode WPF BitmapImage → JPEG, downscaling to maxSide. Must be called on STA thread.</summary>
        private static byte[] ConvertToJpeg(BitmapImage bmp, int maxSide = 1024)
        {
            // Scales only when the longer side exceeds maxSide, using one uniform factor. A
            // 2048×1536 image with maxSide 1024 gets a scale of 0.5 and becomes 1024×768, while an
            // 800×600 image is only re-encoded. Any exception returns null, which every caller
            // here replaces with the original bytes.
            try
            {
                BitmapSource toEncode = bmp;
                int w = bmp.PixelWidth, h = bmp.PixelHeight;
                if (Math.Max(w, h) > maxSide)
                {
                    double scale = (double)maxSide / Math.Max(w, h);
                    toEncode = new TransformedBitmap(bmp, new ScaleTransform(scale, scale));
                }
                // Every output is encoded at quality level 85, including images that needed no
                // scaling.
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(toEncode));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        private void CapSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows at most two decimals: 0.5 gives "0.5", 1.236 gives "1.24" and 2 gives "2". The
            // null check covers value changes raised before the text block exists.
            if (SliderValueText != null)
                SliderValueText.Text = e.NewValue.ToString("0.##");
        }

        private void ImageZone_DragOver(object sender, DragEventArgs e)
        {
            // Accepts a drag only when it carries files or text (the text is later used as a URL).
            // The effect is Copy, and marking it handled makes this effect the one used for the
            // zone.
            bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            bool hasUrl = e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text);
            e.Effects = (hasFile || hasUrl) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Image1Zone_Drop(object sender, DragEventArgs e)
        {
            // Files take priority over text, and only the first dropped file is used because this
            // slot holds a single image.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                LoadImage1(files[0]);
                return;
            }
            var url = GetUrlFromDragData(e.Data);
            if (!string.IsNullOrEmpty(url)) LoadImageFromUrl(url);
        }

        private void Image2Zone_Drop(object sender, DragEventArgs e)
        {
            // Same priority as the first zone: the first file goes to LoadImage2, otherwise the
            // text goes to LoadImageFromUrl2.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                LoadImage2(files[0]);
                return;
            }
            var url = GetUrlFromDragData(e.Data);
            if (!string.IsNullOrEmpty(url)) LoadImageFromUrl2(url);
        }

        private void RefImageZone_Drop(object sender, DragEventArgs e)
        {
            // Same priority again: the first file replaces the reference image, otherwise the
            // dropped text is downloaded.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                LoadReferenceImage(files[0]);
                return;
            }
            var url = GetUrlFromDragData(e.Data);
            if (!string.IsNullOrEmpty(url)) LoadReferenceImageFromUrl(url);
        }

        /// <summary>
        /// Replaces the reference image from a URL through SharedHttpClient. Download errors and
        /// empty responses are dropped silently, and decode errors on the UI thread are swallowed,
        /// so the previous reference image stays. No control is disabled while the download runs.
        /// </summary>
        private void LoadReferenceImageFromUrl(string url)
        {
            _ = Task.Run(async () =>
            {
                byte[] bytes;
                try
                {
                    bytes = await SharedHttpClient.GetByteArrayAsync(url);
                }
                catch { return; }
                if (bytes.Length == 0) return;

                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        using (var ms = new MemoryStream(bytes))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }
                        // Same fallback as the other paths: a JPEG capped at 1024 px, or the raw
                        // download if encoding fails.
                        _referenceImageJpeg = ConvertToJpeg(bmp, maxSide: 1024) ?? bytes;
                        RefImagePreview.Source = bmp;
                        RefImagePlaceholder.Visibility = Visibility.Collapsed;
                        RefImagePreviewZone.Visibility = Visibility.Visible;
                        // The reference count and generate button are refreshed only after the new
                        // bytes and preview are in place.
                        UpdateVmRefCount();
                        RefreshGenerateButton();
                    }
                    catch { }
                });
            });
        }

        private void StyleGarmentZone_DragOver(object sender, DragEventArgs e)
        {
            bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            bool hasUrl = e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text);
            e.Effects = (hasFile || hasUrl) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void StyleGarmentZone_Drop(object sender, DragEventArgs e)
        {
            // Each dropped file is tried in order until the list is full. Unreadable or
            // undecodable files are skipped, and a cancelled crop leaves the slot free for the
            // next file. With 2 free slots and files A, B and C, where A's crop is cancelled, B
            // and C are added.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                foreach (var file in files)
                {
                    if (_styleGarments.Count >= _styleMaxGarments) break;
                    try
                    {
                        var raw = File.ReadAllBytes(file);
                        var bmp = new BitmapImage();
                        using (var ms = new MemoryStream(raw))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }
                        // The image is re-encoded before cropping, so the crop dialog works on the
                        // capped JPEG, or on the raw bytes if encoding failed.
                        var jpeg = CropStyleGarmentIfNeeded(ConvertToJpeg(bmp, maxSide: 1024) ?? raw);
                        if (jpeg == null) continue;
                        _styleGarments.Add(new StyleGarmentItem { Bytes = jpeg });
                    }
                    catch { }
                }
                RefreshStyleGarments();
                return;
            }

            var url = GetUrlFromDragData(e.Data);
            if (!string.IsNullOrEmpty(url)) AddStyleGarmentFromUrl(url);
        }

        private void AddStyleGarmentFromUrl(string url)
        {
            // Capacity is checked before the download starts; a full list skips the network call
            // entirely.
            if (_styleGarments.Count >= _styleMaxGarments) return;
            _ = Task.Run(async () =>
            {
                byte[] bytes;
                try
                {
                    bytes = await SharedHttpClient.GetByteArrayAsync(url);
                }
                catch { return; }
                if (bytes.Length == 0) return;

                // Decoding, cropping and adding all run on the UI thread, where the crop dialog
                // and _styleGarments are used.
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        using (var ms = new MemoryStream(bytes))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }
                        var jpeg = CropStyleGarmentIfNeeded(ConvertToJpeg(bmp, maxSide: 1024) ?? bytes);
                        if (jpeg == null) return;  // user cancelled crop
                        _styleGarments.Add(new StyleGarmentItem { Bytes = jpeg });
                        RefreshStyleGarments();
                    }
                    catch { }
                });
            });
        }

        private void VmGarmentZone_DragOver(object sender, DragEventArgs e)
        {
            bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
            bool hasUrl = e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text);
            e.Effects = (hasFile || hasUrl) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Same multi-file handling as the style zone, without cropping; every successfully decoded
        /// file takes a slot until VmMaxGarments is reached.
        /// </summary>
        private void VmGarmentZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                foreach (var file in files)
                {
                    if (_vmGarments.Count >= VmMaxGarments) break;
                    try
                    {
                        var raw = File.ReadAllBytes(file);
                        var bmp = new BitmapImage();
                        using (var ms = new MemoryStream(raw))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }
                        // Falls back to the raw file bytes when JPEG encoding fails.
                        var jpeg = ConvertToJpeg(bmp, maxSide: 1024) ?? raw;
                        _vmGarments.Add(jpeg);
                    }
                    catch { }
                }
                RefreshVmGarments();
                return;
            }

            var url = GetUrlFromDragData(e.Data);
            if (!string.IsNullOrEmpty(url)) AddVmGarmentFromUrl(url);
        }

        private void AddVmGarmentFromUrl(string url)
        {
            // The first check avoids a download when the list is already full.
            if (_vmGarments.Count >= VmMaxGarments) return;
            _ = Task.Run(async () =>
            {
                byte[] bytes;
                try
                {
                    bytes = await SharedHttpClient.GetByteArrayAsync(url);
                }
                catch { return; }
                if (bytes.Length == 0) return;

                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Checked again on the UI thread because garments may have been added
                        // while this download was running; a full list discards the downloaded
                        // image.
                        if (_vmGarments.Count >= VmMaxGarments) return;
                        var bmp = new BitmapImage();
                        using (var ms = new MemoryStream(bytes))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }
                        var jpeg = ConvertToJpeg(bmp, maxSide: 1024) ?? bytes;
                        _vmGarments.Add(jpeg);
                        RefreshVmGarments();
                    }
                    catch { }
                });
            });
        }

        /// <summary>
        /// Reads the dragged text (Unicode first, then plain text) and returns it
        /// trimmed, or null when there is none.
        /// </summary>
        private static string GetUrlFromDragData(IDataObject data)
        {
            // The text is not parsed, so any non-blank dragged text is returned and callers pass
            // it straight to their download step.
            var urlStr = (data.GetData(DataFormats.UnicodeText) as string
                       ?? data.GetData(DataFormats.Text) as string)?.Trim();
            if (!string.IsNullOrEmpty(urlStr)) return urlStr;
            return null;
        }

        /// <summary>
        /// Switches every feed drop-zone border together, animating it to the theme blue while a
        /// drag is active and back to InputBorderRest otherwise.
        /// </summary>
        private void SetFeedDragHighlight(bool active)
        {
            var on = Color.FromRgb(65, 118, 230);    // theme blue
            var off = InputBorderRest;
            // Add a new drop-zone? Add it here too (name = the content zone's brush).
            foreach (var b in new[] { Image1DropBrush, Image2DropBrush, StyleGarmentDropBrush, VmGarmentDropBrush, RefImageDropBrush })
                AnimateInputBorder(b, active ? on : off);
        }

    }
}
