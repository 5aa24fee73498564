/*
 * Manages the image inputs of the design panel: two image slots, a try-on reference image, an
 * inpaint reference image and the inpaint mask canvas. Images come from a file dialog, a clipboard
 * paste, drag and drop, or a URL download. They are kept as JPEG byte arrays in fields such as
 * _image1Jpeg, _image2Jpeg, _referenceImageJpeg and _inpaintRefJpeg, while the matching preview,
 * placeholder, clear button and count text are switched together. Load and clear paths end with
 * RefreshGenerateButton. The mask canvas draws over image 1, or the first style garment, and keeps
 * its own redo stack; its strokes are exported at the image's pixel size as a base64 PNG.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;
public partial class DesignCenterControl
{
    /// <summary>
    /// Handles Ctrl+V with Control as the only modifier, so Ctrl+Shift+V passes through; the key is
    /// marked handled only when an image was actually placed, so every other paste keeps working.
    /// </summary>
    private void DesignControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        // 只在焦点不在文本框时拦截（文本框内仍允许粘贴文字）
        if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is RichTextBox) return;
        if (PasteImageFromClipboard()) e.Handled = true;
    }

    /// <summary>
    /// Returns true only when the clipboard held a decodable image and a visible slot took it. Slot
    /// order: an empty visible slot 1, then an empty visible slot 2, then a visible slot 1 is
    /// replaced. Example: slot 1 filled and slot 2 visible and empty, so the paste goes to slot 2.
    /// If slot 1 is hidden and slot 2 is hidden or filled, nothing loads.
    /// </summary>
    private bool PasteImageFromClipboard()
    {
        // Only the raw bytes are used; the mime and the third output are discarded, and the bytes
        // are decoded again into a BitmapSource.
        if (!ClipboardImageHelper.TryGetImageFromClipboard(out var bytes, out var mime, out _)) return false;
        var bmpSrc = ClipboardImageHelper.DecodeToBitmap(bytes);
        if (bmpSrc == null) return false;

        // 优先填到图1位置；图1已有图则填图2
        if (Image1Panel.Visibility == Visibility.Visible && _image1Jpeg == null)
        {
            LoadImage1FromBitmap(bmpSrc);
        }
        else if (Image2Panel.Visibility == Visibility.Visible && _image2Jpeg == null)
        {
            LoadImage2FromBitmap(bmpSrc);
        }
        else if (Image1Panel.Visibility == Visibility.Visible)
        {
            // 图1和图2都有时替换图1
            LoadImage1FromBitmap(bmpSrc);
        }
        else
        {
            return false;
        }
        return true;
    }

    /// <summary>从剪贴板 BitmapSource 加载图1（缩放+JPEG编码，复用 LoadImage1 逻辑）</summary>
    private void LoadImage1FromBitmap(System.Windows.Media.Imaging.BitmapSource src)
    {
        // The pasted bitmap is re-encoded to JPEG with its longer side capped at 1024; on failure
        // the method returns before any field or control changes.
        var bytes = BitmapSourceToJpeg(src);
        if (bytes == null) return;
        // 局部微调裁切
        BitmapImage? cropSrcImg = null;
        // In local_restyle the user crops the encoded JPEG; cancelling returns before _image1Jpeg
        // changes, so the previous image stays. The preview is then decoded from the cropped bytes
        // with OnLoad, which reads everything in EndInit, so the stream can be disposed when the
        // using block ends.
        if (_selectedCap?.Id == "local_restyle")
        {
            var cropped = ImageCropWindow.CropImage(Window.GetWindow(this), bytes);
            if (cropped == null) return;
            bytes = cropped;
            cropSrcImg = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(bytes))
            { cropSrcImg.BeginInit(); cropSrcImg.CacheOption = BitmapCacheOption.OnLoad; cropSrcImg.StreamSource = ms; cropSrcImg.EndInit(); }
        }
        _image1Jpeg = bytes;
        // Without cropping, the preview is a lossless PNG round trip of the pasted bitmap rather
        // than the stored JPEG.
        var img = cropSrcImg ?? ToBitmapImage(src);
        Image1Preview.Source = img;
        Image1Preview.Visibility = Visibility.Visible;
        Image1Placeholder.Visibility = Visibility.Collapsed;
        Image1ClearBtn.Visibility = Visibility.Visible;
        CameraAnglePicker.SetProductImage(img);
        // In image_inpaint, strokes drawn for the previous image would not fit the new one, so
        // they are cleared and the canvas background is reloaded from the new _image1Jpeg.
        if (_selectedCap?.Id == "image_inpaint")
        {
            MaskInkCanvas.Strokes.Clear();
            UpdateMaskCanvasImage();
        }
        UpdateModelCount();
        RefreshGenerateButton();
    }

    /// <summary>
    /// Slot 2 has no cropping and no mask link; the preview and buttons are updated only when the
    /// JPEG encode succeeded.
    /// </summary>
    private void LoadImage2FromBitmap(System.Windows.Media.Imaging.BitmapSource src)
    {
        _image2Jpeg = BitmapSourceToJpeg(src);
        if (_image2Jpeg == null) return;
        Image2Preview.Source = ToBitmapImage(src);
        Image2Preview.Visibility = Visibility.Visible;
        Image2Placeholder.Visibility = Visibility.Collapsed;
        Image2ClearBtn.Visibility = Visibility.Visible;
        if (Image2CountText != null) Image2CountText.Text = "1/1";
        RefreshGenerateButton();
    }

    /// <summary>
    /// Scales uniformly only when the longer side exceeds maxSide, then encodes JPEG at quality 82.
    /// Example: 3000x2000 with maxSide 1024 gives scale 0.3413, about 1024x683; an 800x600 image
    /// keeps its size. Any exception returns null, which callers treat as no image.
    /// </summary>
    private static byte[]? BitmapSourceToJpeg(System.Windows.Media.Imaging.BitmapSource src, int maxSide = 1024)
    {
        try
        {
            int w = src.PixelWidth, h = src.PixelHeight;
            BitmapSource cur = src;
            if (Math.Max(w, h) > maxSide)
            {
                double scale = (double)maxSide / Math.Max(w, h);
                cur = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            }
            var enc = new JpegBitmapEncoder { QualityLevel = 82 };
            enc.Frames.Add(BitmapFrame.Create(cur));
            using var ms = new System.IO.MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Turns any BitmapSource into a frozen BitmapImage through an in-memory PNG, so no pixels are
    /// lost; Freeze makes it immutable and usable from other threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage ToBitmapImage(System.Windows.Media.Imaging.BitmapSource src)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        // Rewinds after Save; otherwise BitmapImage would start reading at the end of the stream.
        ms.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private void Image1Zone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => PickImage(LoadImage1);
    private void Image2Zone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => PickImage(LoadImage2);

    /// <summary>
    /// Shared picker for the image inputs: a modal dialog owned by the hosting window, and the
    /// loader runs with the chosen path only when the user confirms; cancelling does nothing.
    /// </summary>
    private void PickImage(Action<string> loader)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
            Title = "选择图片"
        };
        var owner = Window.GetWindow(this);
        if (dlg.ShowDialog(owner) == true)
            loader(dlg.FileName);
    }

    /// <summary>
    /// Same steps as LoadImage1FromBitmap but reading from a file; with no cropping, the preview is
    /// loaded from the path itself.
    /// </summary>
    private void LoadImage1(string path)
    {
        var bytes = LoadJpeg(path, 1024);
        if (bytes == null) return;
        // 局部微调：弹出裁切窗口，裁出产品区域
        BitmapImage? cropSrcImg = null;
        if (_selectedCap?.Id == "local_restyle")
        {
            var cropped = ImageCropWindow.CropImage(Window.GetWindow(this), bytes);
            // Cancelling the crop leaves _image1Jpeg and the preview exactly as they were.
            if (cropped == null) return;  // 用户取消
            bytes = cropped;
        }
        _image1Jpeg = bytes;
        // 局部微调：preview 用 bytes（裁切结果），其他场景用原始 path
        if (_selectedCap?.Id == "local_restyle")
        {
            cropSrcImg = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(_image1Jpeg!))
            { cropSrcImg.BeginInit(); cropSrcImg.CacheOption = BitmapCacheOption.OnLoad; cropSrcImg.StreamSource = ms; cropSrcImg.EndInit(); }
        }
        var srcImg = cropSrcImg ?? LoadBitmap(path);
        Image1Preview.Source      = srcImg;
        Image1Preview.Visibility  = Visibility.Visible;
        Image1Placeholder.Visibility = Visibility.Collapsed;
        Image1ClearBtn.Visibility = Visibility.Visible;
        CameraAnglePicker.SetProductImage(srcImg);
        // 局部重绘：换了图片时清空已绘制的遮罩，并更新画布图片
        if (_selectedCap?.Id == "image_inpaint")
        {
            MaskInkCanvas.Strokes.Clear();
            UpdateMaskCanvasImage();
        }
        UpdateModelCount();
        RefreshGenerateButton();
    }

    private void LoadImage2(string path)
    {
        _image2Jpeg = LoadJpeg(path, 1024);
        if (_image2Jpeg == null) return;
        Image2Preview.Source      = LoadBitmap(path);
        Image2Preview.Visibility  = Visibility.Visible;
        Image2Placeholder.Visibility = Visibility.Collapsed;
        Image2ClearBtn.Visibility = Visibility.Visible;
        if (Image2CountText != null) Image2CountText.Text = "1/1";
        RefreshGenerateButton();
    }

    /// <summary>
    /// Returns slot 1 to its empty state. In image_inpaint, strokes and redo entries are dropped,
    /// and UpdateMaskCanvasImage then falls back to the first style garment or shows the upload
    /// hint.
    /// </summary>
    private void Image1Clear_Click(object sender, RoutedEventArgs e)
    {
        _image1Jpeg = null;
        Image1Preview.Source = null;
        Image1Preview.Visibility  = Visibility.Collapsed;
        Image1Placeholder.Visibility = Visibility.Visible;
        Image1ClearBtn.Visibility = Visibility.Collapsed;
        CameraAnglePicker.SetProductImage(null);
        // 局部重绘：清图后重置遮罩画布占位提示
        if (_selectedCap?.Id == "image_inpaint")
        {
            MaskInkCanvas.Strokes.Clear();
            _maskRedoStack.Clear();
            UpdateMaskCanvasImage();
        }
        UpdateModelCount();
        RefreshGenerateButton();
    }

    /// <summary>
    /// Clears slot 2 and resets its count to 0/1.
    /// </summary>
    private void Image2Clear_Click(object sender, RoutedEventArgs e)
    {
        _image2Jpeg = null;
        Image2Preview.Source = null;
        Image2Preview.Visibility  = Visibility.Collapsed;
        Image2Placeholder.Visibility = Visibility.Visible;
        Image2ClearBtn.Visibility = Visibility.Collapsed;
        if (Image2CountText != null) Image2CountText.Text = "0/1";
        RefreshGenerateButton();
    }

    // ───────────────────── 模特数量 ─────────────────────

    private void UpdateModelCount()
    {
        // The text shows 1/1 when slot 1 holds an image and 0/1 otherwise.
        if (ModelCountText != null)
        {
            // 0 / 1
            ModelCountText.Text = $"{(_image1Jpeg != null ? 1 : 0)}/1";
        }
    }

    // ───────────────────── 虚拟试穿参考图 ─────────────────────

    private void RefImagePick_Click(object sender, RoutedEventArgs e)
        => PickImage(LoadReferenceImage);

    private void RefImageClear_Click(object sender, RoutedEventArgs e)
        => ClearReferenceImage();

    /// <summary>
    /// Try-on reference image: stored as JPEG, with the preview loaded straight from the file.
    /// </summary>
    private void LoadReferenceImage(string path)
    {
        _referenceImageJpeg = LoadJpeg(path, 1024);
        if (_referenceImageJpeg == null) return;
        RefImagePreview.Source       = LoadBitmap(path);
        RefImagePreviewZone.Visibility = Visibility.Visible;
        RefImagePlaceholder.Visibility = Visibility.Collapsed;
        UpdateVmRefCount();
        RefreshGenerateButton();
    }

    /// <summary>
    /// Each control is null-checked, so the call has no effect on controls that are absent.
    /// </summary>
    private void ClearReferenceImage()
    {
        _referenceImageJpeg = null;
        if (RefImagePreview != null) RefImagePreview.Source = null;
        if (RefImagePreviewZone != null) RefImagePreviewZone.Visibility = Visibility.Collapsed;
        if (RefImagePlaceholder != null) RefImagePlaceholder.Visibility = Visibility.Visible;
        UpdateVmRefCount();
        RefreshGenerateButton();
    }

    private void UpdateVmRefCount()
    {
        // The text shows 1/1 when a reference image is set and 0/1 otherwise.
        if (RefImageCountText == null) return;
        RefImageCountText.Text = $"{(_referenceImageJpeg != null ? 1 : 0)}/1";
    }

    /// <summary>虚拟试穿 / 局部重绘模式下重排输入面板顺序</summary>
    private void ReorderInputPanels(bool isVm, bool isInpaint = false)
    {
        if (InputPanelHost == null) return;
        // Outside both modes, the children are rebuilt from _inputPanelOriginalOrder; when both
        // flags are true, the inpaint order wins.
        if (!isVm && !isInpaint)
        {
            // 恢复原始顺序
            InputPanelHost.Children.Clear();
            foreach (var c in _inputPanelOriginalOrder) InputPanelHost.Children.Add(c);
            return;
        }

        // The children are copied to a list before Clear, because Clear empties the collection.
        // Clear also detaches each panel, so it can be added again. The five named panels go first
        // in fixed order, and the rest keep their previous relative order.
        if (isInpaint)
        {
            // 局部重绘：款式图 / 重绘区域 / 参考图 / 提示词 / 生成设置 排在最前，其余在后
            var all = InputPanelHost.Children.Cast<UIElement>().ToList();
            var ordered = new UIElement[] { Image1Panel, InpaintMaskPanel, InpaintRefPanel, PromptPanel, GenSettingsPanel };
            var others = all.Where(c => !ordered.Contains(c)).ToList();
            InputPanelHost.Children.Clear();
            foreach (var o in ordered) InputPanelHost.Children.Add(o);
            foreach (var c in others) InputPanelHost.Children.Add(c);
            return;
        }

        // 虚拟试穿：服装 / 产品参照图 / 提示词 排在最前，其余输入框排在后面
        var allChildren = InputPanelHost.Children.Cast<UIElement>().ToList();
        var others2 = allChildren.Where(c => c != VmGarmentPanel && c != ReferenceImagePanel && c != PromptPanel).ToList();
        InputPanelHost.Children.Clear();
        InputPanelHost.Children.Add(VmGarmentPanel);
        InputPanelHost.Children.Add(ReferenceImagePanel);
        InputPanelHost.Children.Add(PromptPanel);
        foreach (var c in others2) InputPanelHost.Children.Add(c);
    }

    /// <summary>
    /// Editing the colour prompt can change whether generation is allowed, so the button state is
    /// re-evaluated.
    /// </summary>
    private void ColorPromptBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RefreshGenerateButton();
    }

    // ───────────────────── 局部重绘（AI 照片修改）交互逻辑 ─────────────────────

    /// <summary>将当前款式图载入遮罩画布的背景（优先用 _image1Jpeg，否则用款式库第一件）</summary>

    private void UpdateMaskCanvasImage()
    {
        // 优先 _image1Jpeg，其次本件单款（_styleGarments[0]），保证「调整上传的原图」后可直接局部重绘
        var jpeg = _image1Jpeg ?? (_styleGarments.Count > 0 ? _styleGarments[0].Bytes : null);
        // With no image: the border is hidden, the hint is shown and drawing is disabled. The size
        // fields are zeroed, so AdjustMaskCanvasHeight skips and ExportMaskBase64 falls back to
        // the canvas size.
        if (jpeg == null)
        {
            MaskSourceImage.Source = null;
            MaskCanvasBorder.Visibility = Visibility.Collapsed;
            _maskImageAspect = 0;
            _maskImagePixelWidth = 0;
            _maskImagePixelHeight = 0;
            MaskHintText.Text = "请先上传款式图";
            MaskHintText.Visibility = Visibility.Visible;
            MaskInkCanvas.IsEnabled = false;
            return;
        }
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new System.IO.MemoryStream(jpeg);
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            MaskSourceImage.Source = bmp;
            _maskImagePixelWidth = bmp.PixelWidth;
            _maskImagePixelHeight = bmp.PixelHeight;
            // Aspect is height over width, e.g. 1024x768 gives 0.75; a zero width yields 0, which
            // disables height adjustment.
            _maskImageAspect = bmp.PixelWidth > 0 ? (double)bmp.PixelHeight / bmp.PixelWidth : 0;
            MaskCanvasBorder.Visibility = Visibility.Visible;
            MaskHintText.Visibility = Visibility.Collapsed;
            MaskInkCanvas.IsEnabled = true;
            // Unsubscribing first keeps repeated calls from attaching the handler twice, which
            // would run every change handler twice.
            MaskInkCanvas.Strokes.StrokesChanged -= OnMaskStrokesChanged;
            MaskInkCanvas.Strokes.StrokesChanged += OnMaskStrokesChanged;
            ApplyMaskDrawingAttributes();
            AdjustMaskCanvasHeight();
        }
        catch { /* ignore */ }
    }

    /// <summary>根据图片宽高比调整画布高度（横图变矮，竖图变高，确保完整显示）</summary>
    private void AdjustMaskCanvasHeight()
    {
        // Height follows width times aspect, e.g. width 400 at 0.75 gives 300. It is skipped when
        // there is no image or before layout, when ActualWidth is 0; the SizeChanged handler runs
        // it again later.
        if (_maskImageAspect <= 0) return;
        double w = MaskCanvasBorder.ActualWidth;
        if (w <= 0) return;
        MaskCanvasBorder.Height = w * _maskImageAspect;
    }

    /// <summary>容器宽度变化时重新调整高度</summary>
    private void MaskCanvasBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes count; setting Height raises SizeChanged again with just
        // HeightChanged, and ignoring that stops the handler from re-entering itself.
        if (e.WidthChanged)
            AdjustMaskCanvasHeight();
    }

    /// <summary>
    /// Every stroke change refreshes the generate button. The redo stack is dropped only when a new
    /// stroke is added outside undo and redo, which set _maskSuppressRedoReset around their own
    /// edits; point erasing removes strokes and leaves the stack alone.
    /// </summary>
    private void OnMaskStrokesChanged(object? sender, System.Windows.Ink.StrokeCollectionChangedEventArgs e)
    {
        RefreshGenerateButton();
        if (!_maskSuppressRedoReset && e.Added.Count > 0)
            _maskRedoStack.Clear();  // 新操作后清空重做栈
    }

    /// <summary>根据粗细滑块配置笔刷的 DrawingAttributes</summary>
    private void ApplyMaskDrawingAttributes()
    {
        // Builds a new white elliptical brush at the slider size; strokes already drawn keep their
        // own attributes, so earlier strokes do not resize.
        if (MaskInkCanvas == null) return;
        double size = BrushSizeSlider.Value;
        MaskInkCanvas.DefaultDrawingAttributes = new System.Windows.Ink.DrawingAttributes
        {
            Color = System.Windows.Media.Colors.White,
            Width = size,
            Height = size,
            StylusTip = System.Windows.Ink.StylusTip.Ellipse,
            IsHighlighter = false,
        };
    }

    private void BtnMaskBrush_Click(object sender, RoutedEventArgs e)
    {
        _maskIsEraser = false;
        MaskInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
        ApplyMaskDrawingAttributes();
    }

    private void BtnMaskEraser_Click(object sender, RoutedEventArgs e)
    {
        // _maskIsEraser tells the slider handler whether to resize the eraser or the brush.
        _maskIsEraser = true;
        // 橡皮工具：设 EditingMode=EraseByPoint 并同步设置 EraserShape 大小，避免设置值无效
        MaskInkCanvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
        MaskInkCanvas.EraserShape = new System.Windows.Ink.EllipseStylusShape(BrushSizeSlider.Value, BrushSizeSlider.Value);
    }

    private void BtnMaskUndo_Click(object sender, RoutedEventArgs e)
    {
        // Undo takes the newest stroke in the collection and pushes it for redo; with no strokes
        // it does nothing.
        if (MaskInkCanvas.Strokes.Count == 0) { return; }
        var last = MaskInkCanvas.Strokes[MaskInkCanvas.Strokes.Count - 1];
        _maskSuppressRedoReset = true;
        MaskInkCanvas.Strokes.Remove(last);
        _maskSuppressRedoReset = false;
        _maskRedoStack.Push(last);
    }

    /// <summary>
    /// Redo re-adds the popped stroke; the flag stops OnMaskStrokesChanged from treating this
    /// addition as new drawing and wiping the remaining redo entries.
    /// </summary>
    private void BtnMaskRedo_Click(object sender, RoutedEventArgs e)
    {
        if (_maskRedoStack.Count == 0) return;
        var stroke = _maskRedoStack.Pop();
        _maskSuppressRedoReset = true;
        MaskInkCanvas.Strokes.Add(stroke);
        _maskSuppressRedoReset = false;
    }

    /// <summary>
    /// Removes every stroke and every redo entry, so this step cannot be undone.
    /// </summary>
    private void BtnMaskClear_Click(object sender, RoutedEventArgs e)
    {
        MaskInkCanvas.Strokes.Clear();
        _maskRedoStack.Clear();
    }

    private void BrushSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while XAML is still initializing, before the label or canvas
        // exists; the guard skips that call.
        if (BrushSizeLabel == null || MaskInkCanvas == null)
            return;
        // The label truncates the value, e.g. 12.7 shows as 12px.
        BrushSizeLabel.Text = $"{(int)e.NewValue}px";
        if (_maskIsEraser)
            MaskInkCanvas.EraserShape = new System.Windows.Ink.EllipseStylusShape(e.NewValue, e.NewValue);
        else
            ApplyMaskDrawingAttributes();
    }

    private void InpaintRefPick_Click(object sender, RoutedEventArgs e)
        => PickImage(LoadInpaintRefImage);

    /// <summary>
    /// Inpaint reference from a file: stored as JPEG, with the preview loaded from the path.
    /// </summary>
    private void LoadInpaintRefImage(string path)
    {
        _inpaintRefJpeg = LoadJpeg(path, 1024);
        if (_inpaintRefJpeg == null) return;
        InpaintRefPreview.Source       = LoadBitmap(path);
        InpaintRefPreviewZone.Visibility = Visibility.Visible;
        InpaintRefPlaceholder.Visibility = Visibility.Collapsed;
        UpdateInpaintRefCount();
        RefreshGenerateButton();
    }

    /// <summary>
    /// Only the first dropped file is used. When no file list is present, a URL is extracted from
    /// the drag data and downloaded instead.
    /// </summary>
    private void InpaintRefZone_Drop(object sender, DragEventArgs e)
    {
        // 优先处理本地文件拖拽
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            LoadInpaintRefImage(files[0]);
            return;
        }

        // 处理从浏览器/网页拖拽的图片 URL（CF_HTML / UniformResourceLocator / 纯文本）
        string? imgUrl = GetUrlFromDragData(e.Data);
        if (!string.IsNullOrEmpty(imgUrl))
        {
            LoadInpaintRefImageFromUrl(imgUrl);
        }
    }

    /// <summary>从 URL 异步下载图片并加载为局部重绘参考图。</summary>
    private void LoadInpaintRefImageFromUrl(string url)
    {
        // Downloads on the thread pool with the shared HttpClient, fire and forget. Empty
        // responses and any exception are dropped silently, and the controls and fields are
        // touched only inside Dispatcher.InvokeAsync on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var data = await SharedHttpClient.GetByteArrayAsync(url);
                if (data.Length == 0) return;

                _ = Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        using (var ms = new System.IO.MemoryStream(data))
                        {
                            bmp.BeginInit();
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                        }

                        // The stored bytes are ConvertToJpeg's result, or the raw download when it
                        // returns null; the preview is the bitmap decoded from the download.
                        _inpaintRefJpeg = ConvertToJpeg(bmp, 1024) ?? data;
                        InpaintRefPreview.Source       = bmp;
                        InpaintRefPlaceholder.Visibility = Visibility.Collapsed;
                        InpaintRefPreviewZone.Visibility = Visibility.Visible;
                        UpdateInpaintRefCount();
                        RefreshGenerateButton();
                    }
                    catch { }
                });
            }
            catch { }
        });
    }

    private void InpaintRefClear_Click(object sender, RoutedEventArgs e)
    {
        // Clears the inpaint reference and shows its placeholder again.
        _inpaintRefJpeg = null;
        InpaintRefPreview.Source       = null;
        InpaintRefPreviewZone.Visibility = Visibility.Collapsed;
        InpaintRefPlaceholder.Visibility = Visibility.Visible;
        UpdateInpaintRefCount();
        RefreshGenerateButton();
    }

    private void UpdateInpaintRefCount()
    {
        // The text shows 1/1 when an inpaint reference is set and 0/1 otherwise.
        if (InpaintRefCountText != null)
            InpaintRefCountText.Text = _inpaintRefJpeg != null ? "1/1" : "0/1";
    }

    private void BtnInpaintRefGoodsLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Opens the goods picker as a modal dialog; the chosen picture URL goes through the same
        // download path only when the dialog returns true and the URL is not empty.
        var win = new GoodsPickerWindow(_design.Api) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true && !string.IsNullOrEmpty(win.SelectedPicUrl))
        {
            LoadInpaintRefImageFromUrl(win.SelectedPicUrl);
        }
    }

    /// <summary>导出遮罩画布为 base64 PNG（白色=重绘区，透明=保持原样）。返回 null 表示无涂抹内容。</summary>

    private string? ExportMaskBase64()
    {
        var ink = MaskInkCanvas;
        // No strokes means no mask, so null is returned.
        if (ink.Strokes.Count == 0) return null;

        // 优先使用原图像素尺寸输出遮罩
        int outW = _maskImagePixelWidth > 0 ? _maskImagePixelWidth : (int)ink.ActualWidth;
        int outH = _maskImagePixelHeight > 0 ? _maskImagePixelHeight : (int)ink.ActualHeight;
        double srcW = MaskSourceImage.ActualWidth > 0 ? MaskSourceImage.ActualWidth : ink.ActualWidth;
        double srcH = MaskSourceImage.ActualHeight > 0 ? MaskSourceImage.ActualHeight : ink.ActualHeight;
        // Before layout, sizes are 0 and no scale can be computed.
        if (srcW <= 0 || srcH <= 0) return null;
        double scaleX = outW / srcW;
        double scaleY = outH / srcH;

        // At 96 DPI one device-independent unit is one pixel; areas without strokes stay
        // transparent.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            outW, outH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.PushTransform(new System.Windows.Media.ScaleTransform(scaleX, scaleY));
            foreach (var s in ink.Strokes)
            {
                // Each stroke is cloned so that changing its colour for export leaves the strokes
                // on screen untouched.
                var drawn = s.Clone();
                drawn.DrawingAttributes.Color = System.Windows.Media.Colors.White;
                drawn.Draw(dc);
            }
            dc.Pop();
        }
        rtb.Render(dv);
        // 转为 Bgra32 后编码为 PNG
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            rtb, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(converted));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    // ─── 视频生成 Tab ───

    private void VideoFilePick_Click(object sender, RoutedEventArgs e) => PickVideoFile();

    /// <summary>
    /// Passes to PickAudioFile; the matching drop handler below takes the first dropped file.
    /// </summary>
    private void AudioFilePick_Click(object sender, RoutedEventArgs e) => PickAudioFile();

    /// <summary>
    /// Only the first dropped file is passed on; drops without a file list are ignored.
    /// </summary>
    private void VideoFile_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            HandleVideoFilePicked(files[0]);
    }

    /// <summary>
    /// Only the first dropped file is passed on; drops without a file list are ignored.
    /// </summary>
    private void AudioFile_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            HandleAudioFilePicked(files[0]);
    }
}
