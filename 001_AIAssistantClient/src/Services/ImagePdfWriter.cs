using System.IO;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Services;

/// <summary>
/// 一页一图的 PDF：每张图（PNG/JPEG 等）压成 JPEG 后交给 <see cref="SwissPdfImageWriter"/> 排成 16:9 整页。
/// </summary>
public static class ImagePdfWriter
{
    public static void Write(List<byte[]> images, string path)
    {
        var pages = images.Select(ToJpegPage).ToList();
        var pdf = SwissPdfImageWriter.Build(pages) ?? throw new InvalidOperationException("没有可导出的页");
        File.WriteAllBytes(path, pdf);
    }

    private static (byte[] JpegBytes, int Width, int Height) ToJpegPage(byte[] image)
    {
        var frame = BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        // JPEG in the PDF is declared /DeviceRGB, so the frame is converted to 24-bit RGB first.
        encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgr24, null, 0)));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return (ms.ToArray(), frame.PixelWidth, frame.PixelHeight);
    }
}
