using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Helpers;

/// <summary>图片转码：任意 WPF 能解的图 → jpg / png。</summary>
public static class ImageTranscoder
{
    /// <summary>
    /// format 为 "jpg"/"jpeg" 时出 JPEG（透明处铺白底，JPEG 没有透明通道），其余出 PNG。
    /// </summary>
    public static byte[] Convert(byte[] source, string format)
    {
        // PreservePixelFormat keeps the alpha channel, so the PNG output stays transparent.
        var frame = BitmapFrame.Create(new MemoryStream(source), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapEncoder encoder;
        if (format.Equals("jpg", StringComparison.OrdinalIgnoreCase) || format.Equals("jpeg", StringComparison.OrdinalIgnoreCase))
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The rectangle uses pixel sizes and the target is 96 DPI, so one unit is one
                // pixel. The image fills the target whatever DPI the source declares.
                var rect = new Rect(0, 0, frame.PixelWidth, frame.PixelHeight);
                dc.DrawRectangle(Brushes.White, null, rect);
                dc.DrawImage(frame, rect);
            }
            var flat = new RenderTargetBitmap(frame.PixelWidth, frame.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            flat.Render(visual);
            encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(flat));
        }
        else
        {
            encoder = new PngBitmapEncoder();
            // The PNG path encodes the decoded frame as it is, with no white fill.
            encoder.Frames.Add(frame);
        }
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
