/*
 * Shows an image in its own window with toolbar buttons, cursor-centred wheel zoom between 1x and
 * 6x, drag panning once zoomed, double-click reset, and closing on Escape or a click on the empty
 * area. The zoom level lives in _scale and is copied into a ScaleTransform, which is followed by a
 * TranslateTransform in the image's render transform group. Every zoom and pan step ends in
 * ClampPan, so the image cannot be pushed fully out of view. The three mouse handlers share the
 * panning state in _isPanning and _panStart and hold mouse capture between press and release.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace AIAssistantClient.Views
{
    /// <summary>用户上传图片预览（独立 Window，避开远程桌面 + Popup + UseLayoutRounding 令内部 Image 整块空白的问题）。</summary>
    public class ChatImagePreviewWindow : Window
    {
        // 缩放/平移：鼠标滚轮以鼠标位置为中心缩放（Max=6），左键拖动平移（仅放大后启用）。
        private const double MinScale = 1.0;
        private const double MaxScale = 6.0;
        private readonly Image _image = new Image();
        private readonly ScaleTransform _scaleTransform = new ScaleTransform(1, 1);
        private readonly TranslateTransform _translateTransform = new TranslateTransform(0, 0);
        /// <summary>
        /// Current zoom factor; every change is copied into both axes of _scaleTransform.
        /// </summary>
        private double _scale = 1.0;
        private bool _isPanning;
        /// <summary>
        /// Last pointer position in window coordinates, moved on each drag step so translations add
        /// up in small increments.
        /// </summary>
        private Point _panStart;

        public ChatImagePreviewWindow(byte[] data, string mime, System.Action? onSave = null, System.Action? onOpenDesign = null)
        {
            Title = "图片预览";
            Width = 1000; Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 工具栏
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // ── 工具栏 ─────────────────────────────
            var toolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(12, 10, 12, 10),
            };
            if (onOpenDesign != null)
            {
                var designBtn = MakeToolButton("在设计中心查看");
                // The window closes before the callback runs.
                designBtn.Click += (_, _) => { Close(); onOpenDesign(); };
                toolbar.Children.Add(designBtn);
            }
            var resetBtn = MakeToolButton("复位");
            resetBtn.Click += (_, _) => ResetZoom();
            toolbar.Children.Add(resetBtn);
            if (onSave != null)
            {
                var saveBtn = MakeToolButton("保存图片…");
                saveBtn.Click += (_, _) => onSave();
                toolbar.Children.Add(saveBtn);
            }
            Grid.SetRow(toolbar, 0);
            outer.Children.Add(toolbar);
            // 内部是最朴素的 Grid（透明背景 + 图片），ClipToBounds 防放大时越界。
            // 刻意不设 UseLayoutRounding / SnapsToDevicePixels。
            var grid = new Grid { Background = Brushes.Transparent, ClipToBounds = true };
            // 透明背景遮罩：点击图片空白区关闭预览窗口
            var overlay = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
            // The nearly invisible fill gives a hit-testable surface behind the image, so clicks
            // beside the image reach this handler.
            overlay.MouseLeftButtonDown += (_, _) => Close();
            grid.Children.Add(overlay);
            _image.Stretch = Stretch.Uniform;
            _image.HorizontalAlignment = HorizontalAlignment.Center;
            _image.VerticalAlignment = VerticalAlignment.Center;
            _image.Margin = new Thickness(24);
            // Scaling happens around the image centre, and the wheel handler then corrects the
            // translation so the point under the cursor stays put.
            _image.RenderTransformOrigin = new Point(0.5, 0.5);
            var tg = new TransformGroup();
            tg.Children.Add(_scaleTransform);
            // Scale is applied before translate, so translation values are in on-screen pixels and
            // are not scaled again.
            tg.Children.Add(_translateTransform);
            _image.RenderTransform = tg;
            // A failed decode leaves the image empty, and the wheel handler then ignores zoom
            // input.
            _image.Source = Decode(data);
            _image.MouseLeftButtonDown += Image_MouseDown;
            _image.MouseMove += Image_MouseMove;
            _image.MouseLeftButtonUp += Image_MouseUp;
            // A second click resets zoom; Image_MouseDown returns early on this click so it does
            // not start a pan.
            _image.MouseDown += (_, e) =>
            {
                if (e.ClickCount == 2)
                {
                    ResetZoom();
                    e.Handled = true;
                }
            };
            grid.Children.Add(_image);
            // 滚轮缩放挂在外层 Grid 上：图片 Margin=24 四周各 24px 空白区一样能滚轮缩放，省得命中时先判断落点。
            grid.MouseWheel += ImageArea_MouseWheel;
            Grid.SetRow(grid, 1);
            outer.Children.Add(grid);
            Content = outer;
            AppTitleBar.Install(this, 6);
            // ESC 关闭
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }
        private static Button MakeToolButton(string text)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                BorderThickness = new Thickness(0),
            };
            return b;
        }
        private static BitmapImage? Decode(byte[] data)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(data);
                // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                // immutable; any decode exception is swallowed and returns null.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
        private void ResetZoom()
        {
            _scale = 1.0;
            // Clearing the flag also stops an in-progress drag from moving the image.
            _isPanning = false;
            _scaleTransform.ScaleX = 1.0;
            _scaleTransform.ScaleY = 1.0;
            _translateTransform.X = 0;
            _translateTransform.Y = 0;
        }
        private void ImageArea_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_image.Source == null) return;
            var old = _scale;
            // Each notch multiplies or divides by 1.1 and is clamped, so from 5.9 a zoom-in gives
            // 6.49, clamped to 6. Another zoom-in at 6 changes nothing and returns early.
            var factor = e.Delta > 0 ? 1.1 : 1 / 1.1;
            _scale = System.Math.Clamp(_scale * factor, MinScale, MaxScale);
            if (System.Math.Abs(_scale - old) < 0.0001) return;
            // 以鼠标位置为中心缩放：当前平移跟随缩放比例，并按鼠标相对图片中心的偏移修正 translate。
            var pos = e.GetPosition(_image);
            var imageCenterX = _image.ActualWidth / 2;
            var imageCenterY = _image.ActualHeight / 2;
            var ratio = _scale / old;
            // This is the cursor's on-screen offset from the untransformed centre. Scaling the
            // translation about that offset keeps the cursor point fixed: at 1x with no
            // translation and the cursor 100px right of centre, zooming to 1.1 gives
            // (0-100)*1.1+100 = -10, and 100*1.1-10 is still 100.
            var offsetX = (pos.X - imageCenterX) * old + _translateTransform.X;
            var offsetY = (pos.Y - imageCenterY) * old + _translateTransform.Y;
            _translateTransform.X = (_translateTransform.X - offsetX) * ratio + offsetX;
            _translateTransform.Y = (_translateTransform.Y - offsetY) * ratio + offsetY;
            // At minimum scale the translation is zeroed so rounding cannot leave the image off
            // centre.
            if (_scale <= MinScale + 0.0001)
            {
                _translateTransform.X = 0;
                _translateTransform.Y = 0;
            }
            _scaleTransform.ScaleX = _scale;
            _scaleTransform.ScaleY = _scale;
            ClampPan();
            e.Handled = true;
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Panning is only possible while zoomed in.
            if (_scale <= MinScale + 0.0001) return;
            // The second click of a double click is left to the MouseDown handler, which resets zoom.
            if (e.ClickCount == 2) return;
            _isPanning = true;
            // Window coordinates are used because the image moves under the pointer;
            // image-relative positions would shift with every translation.
            _panStart = e.GetPosition(this);
            _image.CaptureMouse();
            _image.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }
        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning) return;
            var pos = e.GetPosition(this);
            // Adds only the movement since the last event, then clamps.
            _translateTransform.X += pos.X - _panStart.X;
            _translateTransform.Y += pos.Y - _panStart.Y;
            _panStart = pos;
            ClampPan();
        }
        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning) return;
            _isPanning = false;
            _image.ReleaseMouseCapture();
            _image.Cursor = Cursors.Arrow;
        }
        private void ClampPan()
        {
            // 限制平移：放大后只能看到图片的一部分，不能拖到图片完全移出窗口。
            var maxX = System.Math.Max(0, (_image.ActualWidth * _scale - _image.ActualWidth) / 2);
            var maxY = System.Math.Max(0, (_image.ActualHeight * _scale - _image.ActualHeight) / 2);
            _translateTransform.X = System.Math.Clamp(_translateTransform.X, -maxX, maxX);
            _translateTransform.Y = System.Math.Clamp(_translateTransform.Y, -maxY, maxY);
        }
    }
}
