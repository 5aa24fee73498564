using System.IO;
using System.Windows.Media.Imaging;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>图片字节 → 缩略图。</summary>
public static class ImageDecodeHelper
{
    /// <summary>
    /// 按长边不超过 maxSide 像素解码（小图按原尺寸），冻结后可跨线程用；解不开返回 null。
    /// </summary>
    public static BitmapSource? DecodeThumbnail(byte[] data, int maxSide)
    {
        if (data == null || data.Length == 0) return null;
        try
        {
            // This decoder reads only the frame size (DelayCreation). BitmapImage then gets its
            // own stream, because the two cannot share one read position.
            var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(data);
            // OnLoad decodes everything at EndInit, so the stream is not needed afterwards and
            // Freeze succeeds.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Only the longer side is set, so the decoder keeps the aspect ratio.
            if (frame.PixelWidth >= frame.PixelHeight && frame.PixelWidth > maxSide) bmp.DecodePixelWidth = maxSide;
            else if (frame.PixelHeight > frame.PixelWidth && frame.PixelHeight > maxSide) bmp.DecodePixelHeight = maxSide;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            Logger.Warn("[ImageDecode] 缩略图解码失败: " + ex.Message);
            return null;
        }
    }
}
