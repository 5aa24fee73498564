/*
 * Plays an animated GIF inside a WPF control. Setting GIFPath decodes all frames once through
 * System.Drawing, scales them down to fit within 160 pixels, and stores them as frozen WPF bitmaps
 * with a delay for each frame. A single DispatcherTimer then loops through the frames and re-arms
 * itself with each frame's own delay. Visibility changes start and stop that timer. A missing file
 * clears the image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AIAssistantClient.Views;

/// <summary>
/// GIF animation player - decodes GIF frames and cycles through them.
/// </summary>
public partial class GIFPlayerControl : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty GIFPathProperty =
        DependencyProperty.Register(nameof(GIFPath), typeof(string), typeof(GIFPlayerControl),
            new PropertyMetadata(string.Empty, OnGIFPathChanged));

    public string GIFPath
    {
        get => (string)GetValue(GIFPathProperty);
        set => SetValue(GIFPathProperty, value);
    }

    private List<BitmapSource> _frames = new();
    private int _currentFrame;
    private int[] _frameDelaysMs = Array.Empty<int>();
    private DispatcherTimer? _frameTimer;
    private string _loadedPath = string.Empty;

    private const int TargetPixelSize = 160;

    public GIFPlayerControl()
    {
        InitializeComponent();
        IsVisibleChanged += OnVisibilityChanged;
    }

    private static void OnGIFPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GIFPlayerControl control)
            control.LoadGIF((string)e.NewValue);
    }

    private void LoadGIF(string path)
    {
        // _loadedPath is stored before the existence check, so a path that fails is not retried
        // until GIFPath changes to a different value.
        if (path == _loadedPath) return;
        _loadedPath = path;
        // The old timer is stopped before the frame list is replaced, so its Tick cannot advance
        // into the new frames.
        _frameTimer?.Stop();
        _frames = new();
        _currentFrame = 0;

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            FrameImage.Source = null;
            return;
        }

        // Decode exceptions are swallowed. FrameImage.Source is cleared only for a missing file or
        // zero frames, so after a throw it can still hold the previous GIF's frame.
        try
        {
            DecodeFrames(path);
            if (_frames.Count == 0)
            {
                FrameImage.Source = null;
                return;
            }

            ShowFrame(0);
            // Single-frame images stay static. A multi-frame GIF loaded while hidden starts
            // animating later, from OnVisibilityChanged.
            if (_frames.Count > 1 && IsVisible)
                ScheduleNextFrame();
        }
        catch (Exception)
        {
            // Failed to decode GIF
        }
    }

    private void DecodeFrames(string path)
    {
        var frames = new List<BitmapSource>();
        var delays = new List<int>();

        using (var image = System.Drawing.Image.FromFile(path))
        {
            var dim = new System.Drawing.Imaging.FrameDimension(image.FrameDimensionsList[0]);
            var frameCount = image.GetFrameCount(dim);

            // GetPropertyItem throws when the image has no delay property, so delayBytes stays
            // null and every frame uses the default delay.
            byte[]? delayBytes = null;
            try
            {
                var prop = image.GetPropertyItem(0x5100); // FrameDelay
                if (prop?.Value is not null)
                    delayBytes = prop.Value;
            }
            catch { }

            // Only downscaling happens. For example, 400x200 gives a scale of 0.4 and a size of
            // 160x80, while a 100x50 image keeps scale 1.0. Max(1, …) keeps each side at least one
            // pixel.
            var scale = Math.Min(1.0, (double)TargetPixelSize / Math.Max(image.Width, image.Height));
            var w = Math.Max(1, (int)Math.Round(image.Width * scale));
            var h = Math.Max(1, (int)Math.Round(image.Height * scale));

            for (int i = 0; i < frameCount; i++)
            {
                image.SelectActiveFrame(dim, i);

                using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.DrawImage(image, new Rectangle(0, 0, w, h));
                }

                // The HBITMAP is a GDI handle that the GC does not free. DeleteObject in finally
                // releases it even if the conversion throws.
                var hBitmap = bmp.GetHbitmap();
                try
                {
                    var source = Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap, IntPtr.Zero, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes each frame immutable, so the timer can reassign frames
                    // without copying them.
                    source.Freeze();
                    frames.Add(source);
                }
                finally
                {
                    DeleteObject(hBitmap);
                }

                // Read delay (in centiseconds, *10 = ms)
                int delay = delayBytes != null && delayBytes.Length >= (i + 1) * 4
                    ? BitConverter.ToInt32(delayBytes, i * 4)
                    : 10;
                // Each frame reads a 4-byte entry at offset i*4, and missing entries default to
                // 10. Values are scaled by 10 with a 20 ms floor, so 5 becomes 50 ms and 0 or 1
                // becomes 20 ms.
                delays.Add(Math.Max(delay * 10, 20)); // minimum 20ms
            }
        }

        // Fields are assigned only after the whole loop succeeds, so a throw partway through
        // leaves them untouched.
        _frames = frames;
        _frameDelaysMs = delays.ToArray();
    }

    private void ShowFrame(int index)
    {
        if (index < 0 || index >= _frames.Count) return;
        FrameImage.Source = _frames[index];
    }

    private void ScheduleNextFrame()
    {
        _frameTimer?.Stop();
        // Each call creates a fresh timer whose first interval is the delay of the current frame.
        _frameTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(_frameDelaysMs[_currentFrame])
        };
        // Each tick stops the timer, advances with wrap-around (with three frames, index 2 goes to
        // 0), and restarts it with that frame's own delay.
        _frameTimer.Tick += (_, _) =>
        {
            _frameTimer!.Stop();
            _currentFrame = (_currentFrame + 1) % _frames.Count;
            ShowFrame(_currentFrame);
            _frameTimer.Interval = TimeSpan.FromMilliseconds(_frameDelaysMs[_currentFrame]);
            _frameTimer.Start();
        };
        _frameTimer.Start();
    }

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            // Animation resumes from the current frame only for multi-frame GIFs whose timer is
            // not already running, which avoids stacking timers.
            if (_frames.Count > 1 && _frameTimer?.IsEnabled != true)
                ScheduleNextFrame();
        }
        else
        {
            _frameTimer?.Stop();
        }
    }

    /// <summary>
    /// This import is used only to release the HBITMAP handles created during decoding.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
