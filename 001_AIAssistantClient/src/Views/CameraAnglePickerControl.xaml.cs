/*
 * A camera-angle picker for a product shot that tracks azimuth, pitch and a three-way distance.
 * Dragging on the orbit canvas changes only the live angles and redraws. Releasing the mouse
 * commits the live angles and re-highlights whichever preset matches. Preset toggles set the
 * committed and live angles together. UpdateOrbitVisuals projects the live angles onto an ellipse,
 * an axis line, a pitch dot, the product image transforms, a camera icon and text labels. It runs
 * on load, on resize, during a drag, on a preset click and on reset. The public Azimuth and Pitch
 * report committed values only, so callers do not see a drag in progress until it ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Views
{
    public partial class CameraAnglePickerControl : UserControl
    {
        // ── 轨道参数 ──
        private const double OrbitHalfW   = 100;
        /// <summary>
        /// PhotoSize is also used as the vertical centre of the orbit, the axis and the pitch dot,
        /// not only as a size.
        /// </summary>
        private const double PhotoSize     = 120;

        // ── 拖拽灵敏度 ──
        private const double AzSensitivity   = 0.8;
        /// <summary>
        /// These are degrees per pixel: a 100-pixel horizontal drag turns azimuth by 80°, and a
        /// 100-pixel vertical drag changes pitch by 40°.
        /// </summary>
        private const double PitchSensitivity  = 0.4;

        // ── 状态 ──
        private double _committedAzimuth;
        /// <summary>
        /// The committed angles are the drag base and the public values; the live angles drive
        /// drawing; the two pairs are equal whenever no drag is active.
        /// </summary>
        private double _committedPitch;
        private double _liveAzimuth;
        private double _livePitch;
        private bool   _isDragging;
        private Point  _dragStart;
        /// <summary>
        /// The angles at mouse-down are kept so each move is computed from the start point, rather
        /// than summed step by step.
        /// </summary>
        private double _dragStartAz;
        private double _dragStartPitch;

        /// <summary>
        /// The order must match _presetValues, because one index is shared between the two arrays.
        /// </summary>
        private ToggleButton[] _presetButtons;

        // ══════════════════════════════════════════════════════════════════
        // 公开 API
        // ══════════════════════════════════════════════════════════════════
        public double Azimuth  => _committedAzimuth;
        public double Pitch    => _committedPitch;
        public string Distance
        {
            get
            {
                // Close is checked first, then far; when neither is checked, the result is
                // "medium".
                if (DistClose.IsChecked == true)  return "close";
                if (DistFar.IsChecked == true)    return "wide";
                return "medium";
            }
        }

        public void SetProductImage(System.Windows.Media.Imaging.BitmapSource? src)
        {
            ProductImg.Source = src;
            ProductBorder.Visibility = src != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Reset()
        {
            _committedAzimuth = _liveAzimuth    = 0;
            _committedPitch   = _livePitch      = 0;
            // All toggles are cleared before the front preset is checked, which matches the zeroed
            // angles.
            foreach (var b in _presetButtons) b.IsChecked = false;
            PresetFront.IsChecked = true;
            DistMedium.IsChecked  = true;
            Dispatcher.InvokeAsync(UpdateOrbitVisuals);
        }

        // ══════════════════════════════════════════════════════════════════
        // 预设数据：(azimuth, pitch)
        // ══════════════════════════════════════════════════════════════════
        private readonly (double Az, double Pitch)[] _presetValues =
        {
            (0, 0),       // 正面
            (45, 0),     // 45° 侧面
            (0, 45),      // 正顶视
            (0, -25)      // 仰拍
        };

        public CameraAnglePickerControl()
        {
            InitializeComponent();
            _presetButtons = new[] { PresetFront, PresetRight45, PresetTop, PresetLow };
            // The first draw waits for Loaded because UpdateOrbitVisuals does nothing while the
            // canvas has no width.
            Loaded += (_, _) => { PresetFront.IsChecked = true; UpdateOrbitVisuals(); };
        }

        // ── 鼠标拖拽 ──
        private void OrbitCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            _isDragging      = true;
            _dragStart       = e.GetPosition(OrbitCanvas);
            _dragStartAz     = _committedAzimuth;
            _dragStartPitch  = _committedPitch;
            // Capturing the mouse keeps move and up events arriving even after the pointer leaves
            // the canvas.
            OrbitCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void OrbitCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            var p = e.GetPosition(OrbitCanvas);
            double dx = p.X - _dragStart.X;
            double dy = p.Y - _dragStart.Y;
            // Dragging right lowers azimuth and dragging down lowers pitch; for example, from 0/0,
            // moving 50 pixels right and 100 down gives azimuth -40 and pitch -40, and pitch is
            // clamped to the range -45 to 60.
            _liveAzimuth  = NormalizeAngle(_dragStartAz - dx * AzSensitivity);
            _livePitch    = Math.Max(-45, Math.Min(60, _dragStartPitch - dy * PitchSensitivity));
            UpdateOrbitVisuals();
        }

        private void OrbitCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            CommitDrag();
        }

        private void OrbitCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // A leave event commits only if the button is already released; while the button is
            // held, the drag goes on.
            if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                CommitDrag();
        }

        private void CommitDrag()
        {
            _isDragging       = false;
            _committedAzimuth = _liveAzimuth;
            _committedPitch   = _livePitch;
            OrbitCanvas.ReleaseMouseCapture();
            // The preset highlight is recomputed from the committed angles, so a drag ending near
            // a preset checks that preset.
            SyncPresetHighlight();
        }

        // ── 预设按钮 ──
        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            var btn = (ToggleButton)sender;
            int idx = Array.IndexOf(_presetButtons, btn);
            // A sender that is not one of the four preset toggles is ignored.
            if (idx < 0) return;

            // Clicking an already-checked toggle unchecks it, and the angles stay where they are;
            // only the redraw still happens.
            if (btn.IsChecked == true)
            {
                foreach (var b in _presetButtons) if (b != btn) b.IsChecked = false;
                _committedAzimuth = _liveAzimuth = _presetValues[idx].Az;
                _committedPitch   = _livePitch   = _presetValues[idx].Pitch;
            }
            UpdateOrbitVisuals();
        }

        // ── 画布尺寸变化时自适应 ──
        private void OrbitCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateOrbitVisuals();
        }

        // ══════════════════════════════════════════════════════════════════
        // 轨道投影计算
        // ══════════════════════════════════════════════════════════════════
        private void UpdateOrbitVisuals()
        {
            double W = OrbitCanvas.ActualWidth;
            // Before layout the width is zero, and nothing can be placed yet.
            if (W <= 0) return;
            double cx          = W / 2;
            double orbitHalfW  = OrbitHalfW;
            // The orbit height grows with pitch, so looking from above opens the ellipse and
            // looking from below flattens it.
            double orbitHalfH  = OrbitHeightFor(_livePitch);

            // ── 水平椭圆轨道 ──
            Canvas.SetLeft(HorzOrbit, cx - orbitHalfW);
            Canvas.SetTop(HorzOrbit,  PhotoSize - orbitHalfH);
            HorzOrbit.Width  = orbitHalfW * 2;
            HorzOrbit.Height = orbitHalfH * 2;

            // ── 垂直轴线 ──
            AxisLine.X1 = AxisLine.X2 = cx;
            AxisLine.Y1 = PhotoSize - orbitHalfH - 8;
            AxisLine.Y2 = PhotoSize + orbitHalfH + 8;

            // ── 垂直侧弧 ──
            Canvas.SetLeft(VertOrbit, cx - 18);
            Canvas.SetTop(VertOrbit,  20);

            // ── 小点位置 ──
            double ptRad = _livePitch * Math.PI / 180.0;
            // The dot rides an arc: x moves up to 18 pixels from the axis, and y rises by
            // 100·sin(pitch); at pitch 30, dotY = 120 − 50 = 70.
            double dotX  = cx + 18 * Math.Cos(ptRad);
            double dotY  = PhotoSize - orbitHalfW * Math.Sin(ptRad);
            Canvas.SetLeft(PitchDot, dotX - 4);
            Canvas.SetTop(PitchDot, dotY - 4);

            // ── 产品照片：模拟旋转效果 ──
            double azRad = _liveAzimuth * Math.PI / 180.0;
            // At azimuth 90, the image shifts 14 pixels left and ScaleX is 0, so it is drawn
            // edge-on; at 180, ScaleX is −1 and the image is mirrored.
            double imgOffX = -Math.Sin(azRad) * 14;
            double imgOffY = Math.Sin(_livePitch * Math.PI / 180.0) * 8;
            Canvas.SetLeft(ProductBorder, cx - 60 + imgOffX);
            Canvas.SetTop(ProductBorder,  60 + imgOffY);

            ProductScaleTransform.ScaleX = Math.Cos(azRad);
            // Pitch shrinks the image height by up to 15% and skews it by 0.3° per degree of
            // pitch.
            ProductScaleTransform.ScaleY = 1 - Math.Abs(Math.Sin(_livePitch * Math.PI / 180.0)) * 0.15;
            ProductSkewTransform.AngleY = -_livePitch * 0.3;

            // ── 相机图标 ──
            double camRad = (90 - _liveAzimuth) * Math.PI / 180.0;
            Canvas.SetLeft(CameraIcon, cx + Math.Cos(camRad) * orbitHalfW - 7);
            Canvas.SetTop(CameraIcon,  PhotoSize + Math.Sin(camRad) * orbitHalfH - 7);

            // ── 标签 ──
            AzimuthLabel.Text = AzimuthLabelFor(_liveAzimuth);
            PitchLabel.Text   = PitchLabelFor(_livePitch);
        }

        // ── 工具 ──
        private static double OrbitHeightFor(double pitch)
        {
            // Pitch −45 to 60 maps onto t = 0 to 1; the height is 65·t, with a floor of 14, so
            // pitch 0 gives about 27.9 and −45 gives 14.
            double t = (pitch + 45) / 105.0;
            return Math.Max(14, 65 * t);
        }

        private static double NormalizeAngle(double a)
        {
            // C# remainder keeps the sign of the dividend, so −200 stays −200 and is shifted to
            // 160, while 250 becomes −110; results lie between −180 and 180.
            double m = a % 360;
            if (m > 180) m -= 360;
            if (m < -180) m += 360;
            return m;
        }

        private static string AzimuthLabelFor(double az)
        {
            // Within 10° of 0 reads as front and beyond 170° reads as back; other values are
            // truncated, so −40.8 shows as "左 40°".
            if (Math.Abs(az) < 10) return "正面 0°";
            if (Math.Abs(az) > 170) return "背面 180°";
            if (az < 0) return $"左 {(int)(-az)}°";
            return $"右 {(int)(az)}°";
        }

        private static string PitchLabelFor(double pitch)
        {
            // Pitch within 5° of level shows "水平"; negative values are labelled 仰 and positive
            // values 俯.
            if (Math.Abs(pitch) < 5) return "水平";
            if (pitch < 0) return $"仰 {(int)(-pitch)}°";
            return $"俯 {(int)(pitch)}°";
        }

        // ── 预设高亮同步 ──
        private void SyncPresetHighlight()
        {
            for (int i = 0; i < _presetButtons.Length; i++)
            {
                var (az, pt) = _presetValues[i];
                // A preset is checked only when both committed angles are within 10° of it; the
                // presets are at least 25° apart on some axis, so at most one can match, and none
                // is checked when the angles are off every preset.
                bool match = Math.Abs(_committedAzimuth - az) < 10 && Math.Abs(_committedPitch - pt) < 10;
                _presetButtons[i].IsChecked = match;
            }
        }
    }
}
