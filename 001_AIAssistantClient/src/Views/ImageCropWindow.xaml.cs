/*
 * Decodes JPEG bytes, lets the user frame a crop over them in a modal window, and returns the crop
 * re-encoded as JPEG bytes or null. CropImage decodes the bytes and opens the window. Once it has
 * loaded, LayoutImage fits the image into the canvas and records its offset and drawn size, and
 * BuildSelection adds a selection rectangle and eight handles covering the full image. Mouse drags
 * update _sel in canvas coordinates, kept inside the drawn image, and UpdateSelectionVisual moves
 * the shapes after each change. On confirm, CropToJpeg maps _sel back to source pixels using the
 * same offset and drawn size, so LayoutImage must run before any drag or confirm.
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
    /// <summary>
    /// Modal image-crop editor.
    /// The user drags/resizes a rectangular selection over the source image, then
    /// confirms to produce a JPEG crop.  Close (X) cancels without producing output.
    /// </summary>
    public partial class ImageCropWindow : Window
    {
        /// <summary>
        /// Decoded, frozen source image; its pixel size sets both the on-screen fit and the mapping
        /// of the crop back to pixels.
        /// </summary>
        private readonly BitmapSource _source;

        // Crop-area selection state
        private Rectangle _selRect;
        private Rect      _sel;            // selection rect in *canvas* pixels
        private double    _imgOffsetX;     // image left edge inside the canvas
        private double    _imgOffsetY;     // image top edge inside the canvas
        private double    _imgDrawW;       // displayed image width in canvas pixels
        private double    _imgDrawH;       // displayed image height in canvas pixels

        // Drag state
        private Point _dragStart;
        private int   _activeHandle = -1;   // 0..7 corner/edge; -1 = move
        private bool  _dragging;

        // Result
        private byte[]? _result;

        // ── Static factory ────────────────────────────────────────────────────

        private ImageCropWindow(BitmapSource source)
        {
            InitializeComponent();
            _source = source;
            CropImageView.Source = source;
            // Layout and selection wait for Loaded because the canvas ActualWidth and ActualHeight
            // are zero until the window is measured.
            Loaded += OnLoaded;
        }

        public static byte[]? CropImage(System.Windows.Window owner, byte[] sourceJpeg)
        {
            BitmapSource source;
            // Any decode failure returns null without opening the window.
            try
            {
                // Use CacheOption=OnLoad so the stream can be disposed after init
                using var ms = new MemoryStream(sourceJpeg);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                source = bmp;
            }
            catch { return null; }

            var win = new ImageCropWindow(source) { Owner = owner };
            // The crop is returned only when the dialog ends with true, which BtnConfirm_Click
            // sets only after a successful encode.
            return win.ShowDialog() == true ? win._result : null;
        }

        // ── Layout & selection ────────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LayoutImage();
            BuildSelection();
        }

        private void LayoutImage()
        {
            // Scales the image uniformly to fit the canvas and centres it. Example: a 600 by 400
            // canvas and a 1200 by 600 image give scale min(0.5, 0.667) = 0.5, a drawn size of 600
            // by 300 and offsets (0, 50). If any size is zero it returns early and leaves the
            // fields unchanged.
            double cw = CropCanvas.ActualWidth;
            double ch = CropCanvas.ActualHeight;
            double iw = _source.PixelWidth;
            double ih = _source.PixelHeight;
            if (cw <= 0 || ch <= 0 || iw <= 0 || ih <= 0) return;

            double scale = Math.Min(cw / iw, ch / ih);
            _imgDrawW = iw * scale;
            _imgDrawH = ih * scale;
            _imgOffsetX = (cw - _imgDrawW) / 2.0;
            _imgOffsetY = (ch - _imgDrawH) / 2.0;

            CropImageView.Width  = _imgDrawW;
            CropImageView.Height = _imgDrawH;
            Canvas.SetLeft(CropImageView, _imgOffsetX);
            Canvas.SetTop(CropImageView,  _imgOffsetY);
        }

        private void BuildSelection()
        {
            // Start with the full image as the selection
            _sel = new Rect(_imgOffsetX, _imgOffsetY, _imgDrawW, _imgDrawH);

            // Selection border + fill
            _selRect = new Rectangle
            {
                Stroke      = new SolidColorBrush(Color.FromRgb(65, 118, 230)),
                StrokeThickness = 2,
                Fill        = new SolidColorBrush(Color.FromArgb(32, 65, 118, 230))
            };
            // A press inside the selection starts a move, marked by handle index -1.
            _selRect.MouseLeftButtonDown += (_, e) => StartDrag(e, -1);
            CropCanvas.Children.Add(_selRect);

            // 8 corner/edge handles
            for (int i = 0; i < 8; i++)
            {
                // Copies the loop variable so each handler keeps its own handle number.
                int idx = i;
                var h = new Rectangle { Width = 10, Height = 10,
                    Fill = Brushes.White,
                    Stroke = new SolidColorBrush(Color.FromRgb(65, 118, 230)),
                    StrokeThickness = 1,
                    Cursor = Cursors.SizeAll
                };
                h.MouseLeftButtonDown += (_, e) => StartDrag(e, idx);
                _handles[i] = h;
                // Handles are added after the selection rectangle so they draw above it and get
                // the press where the two overlap.
                CropCanvas.Children.Add(h);
            }

            // Move and release are handled on the canvas, which StartDrag has the mouse captured
            // to, so a drag keeps working when the pointer leaves a handle or the canvas.
            CropCanvas.MouseMove  += OnCanvasMouseMove;
            CropCanvas.MouseLeftButtonUp += OnCanvasMouseUp;

            UpdateSelectionVisual();
        }

        // ── Drag logic ────────────────────────────────────────────────────────

        private void StartDrag(MouseButtonEventArgs e, int handleIdx)
        {
            _activeHandle = handleIdx;
            _dragStart    = e.GetPosition(CropCanvas);
            _dragging     = true;
            CropCanvas.CaptureMouse();
            // Marks the press handled so handlers further up the element tree do not also act on
            // it.
            e.Handled = true;
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point cur = e.GetPosition(CropCanvas);
            double dx = cur.X - _dragStart.X;
            double dy = cur.Y - _dragStart.Y;
            // The start point follows the pointer, so dx and dy are the change since the last move
            // event rather than since the press.
            _dragStart = cur;

            var r = _sel;

            if (_activeHandle == -1)
            {
                // Move whole selection
                r.X += dx; r.Y += dy;
            }
            else
            {
                // Resize from handle
                bool left   = _activeHandle is 0 or 3 or 7;
                // Handle numbers match UpdateSelectionVisual: 0 to 3 are the corners TL, TR, BR,
                // BL, and 4 to 7 are the edges T, R, B, L, so each handle moves only its own
                // sides. Dragging handle 0 by dx = 10 adds 10 to X and takes 10 from Width, which
                // keeps the right edge in place.
                bool right  = _activeHandle is 1 or 2 or 5;
                bool top    = _activeHandle is 0 or 1 or 4;
                bool bottom = _activeHandle is 2 or 3 or 6;

                if (left)   { r.X += dx; r.Width  -= dx; }
                if (right)  {            r.Width  += dx; }
                if (top)    { r.Y += dy; r.Height -= dy; }
                if (bottom) {            r.Height += dy; }
            }

            // Enforce minimum size (20 px) and clamp to image bounds
            double minSize = 20;
            if (r.Width  < minSize) r.Width  = minSize;
            if (r.Height < minSize) r.Height = minSize;
            // Clamping runs in order: minimum size first, then left and top inside the image, then
            // shifting right and bottom back inside, and finally capping the size at the drawn
            // image. For example, a 50 wide selection moved past the right edge of a 600 wide
            // image at offset 0 ends with X = 550.
            if (r.X < _imgOffsetX)  r.X = _imgOffsetX;
            if (r.Y < _imgOffsetY)  r.Y = _imgOffsetY;
            if (r.X + r.Width  > _imgOffsetX + _imgDrawW) r.X = Math.Max(_imgOffsetX, _imgOffsetX + _imgDrawW - r.Width);
            if (r.Y + r.Height > _imgOffsetY + _imgDrawH) r.Y = Math.Max(_imgOffsetY, _imgOffsetY + _imgDrawH - r.Height);
            if (r.Width > _imgDrawW)  r.Width = _imgDrawW;
            if (r.Height > _imgDrawH) r.Height = _imgDrawH;

            _sel = r;
            UpdateSelectionVisual();
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            CropCanvas.ReleaseMouseCapture();
        }

        // ── Visuals ───────────────────────────────────────────────────────────

        private void UpdateSelectionVisual()
        {
            Canvas.SetLeft(_selRect,   _sel.X);
            Canvas.SetTop(_selRect,    _sel.Y);
            _selRect.Width  = _sel.Width;
            _selRect.Height = _sel.Height;

            // Handle positions: TL, TR, BR, BL, T, R, B, L
            double cx = _sel.X, cy = _sel.Y;
            double r  = _sel.X + _sel.Width, b = _sel.Y + _sel.Height;
            double mx = _sel.X + _sel.Width / 2.0, my = _sel.Y + _sel.Height / 2.0;
            var positions = new[]
            {
                new Point(cx, cy), new Point(r, cy), new Point(r, b), new Point(cx, b),
                new Point(mx, cy), new Point(r,  my), new Point(mx, b), new Point(cx, my),
            };
            for (int i = 0; i < 8; i++)
            {
                // Each handle is centred on its point by subtracting half its size, so a 10 px
                // handle sits 5 px on each side of its corner or edge midpoint.
                Canvas.SetLeft(_handles[i],  positions[i].X - _handles[i].Width  / 2.0);
                Canvas.SetTop(_handles[i],   positions[i].Y - _handles[i].Height / 2.0);
            }
        }

        // ── Button handlers ───────────────────────────────────────────────────

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            _result = CropToJpeg();
            // A failed encode sets DialogResult to false, which closes the dialog as well;
            // CropImage then returns null.
            DialogResult = _result is not null;
        }

        private byte[]? CropToJpeg()
        {
            try
            {
                // Ratio of source pixels to drawn canvas pixels, which undoes LayoutImage's scale.
                // Example: a 1200 pixel wide image drawn 600 wide gives scaleX = 2, so a selection
                // at canvas X = 100 with offset 0 starts at source x = 200.
                double scaleX = _source.PixelWidth  / _imgDrawW;
                double scaleY = _source.PixelHeight / _imgDrawH;

                int x = (int)Math.Round((_sel.X - _imgOffsetX) * scaleX);
                int y = (int)Math.Round((_sel.Y - _imgOffsetY) * scaleY);
                int w = (int)Math.Round(_sel.Width  * scaleX);
                int h = (int)Math.Round(_sel.Height * scaleY);

                // Clamp
                x = Math.Clamp(x, 0, _source.PixelWidth  - 1);
                y = Math.Clamp(y, 0, _source.PixelHeight - 1);
                // Clamping after rounding keeps the rectangle inside the source and at least 1 by
                // 1 pixel, so the CroppedBitmap rectangle always fits the image.
                w = Math.Clamp(w, 1, _source.PixelWidth  - x);
                h = Math.Clamp(h, 1, _source.PixelHeight - y);

                var cropped = new CroppedBitmap(_source, new Int32Rect(x, y, w, h));
                // Encodes the crop at JPEG quality 92; any exception during mapping or encoding is
                // caught and returns null.
                var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                using var out_ = new MemoryStream();
                encoder.Save(out_);
                return out_.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Handle shapes indexed 0 to 7 in the same order as UpdateSelectionVisual's position list;
        /// filled by BuildSelection.
        /// </summary>
        private readonly Rectangle[] _handles = new Rectangle[8];
    }
}
