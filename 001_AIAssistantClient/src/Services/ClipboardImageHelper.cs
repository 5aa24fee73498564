/*
 * Extracts an image from a WPF clipboard or drag-drop data object as bytes plus a MIME type and
 * file name. TryGetImage tries three sources in order: a raw PNG stream, the first supported image
 * file in a file drop, then a bitmap re-encoded as PNG. It swallows each source's errors and moves
 * on to the next. TryGetImageFromClipboard adds retries for a busy clipboard, ContainsLikelyImage
 * only checks format names, and DecodeToBitmap turns returned bytes back into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Services
{
    public static class ClipboardImageHelper
    {
        private static readonly string[] SupportedImageExts = { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp" };

        /// <summary>
        /// Outputs start at PNG defaults, so paths that set only pngData report image/png and
        /// clipboard.png.
        /// </summary>
        public static bool TryGetImage(IDataObject data, out byte[] pngData, out string mimeType, out string fileName)
        {
            pngData = Array.Empty<byte>();
            mimeType = "image/png";
            fileName = "clipboard.png";
            if (data == null) return false;

            // 优先级 0：PNG 二进制（浏览器/图像编辑器原始字节；保留 alpha）
            try
            {
                if (data.GetDataPresent("PNG"))
                {
                    // If the format is present but its data is not a Stream, or is empty, control
                    // falls through to the next source.
                    if (data.GetData("PNG") is Stream s)
                    {
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        if (ms.Length > 0)
                        {
                            pngData = ms.ToArray();
                            return true;
                        }
                    }
                }
            }
            catch { }

            // 优先级 1：文件拷贝
            try
            {
                if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    if (data.GetData(DataFormats.FileDrop) is string[] files)
                    {
                        // Only the first existing file with a supported extension is used; the
                        // rest are ignored.
                        foreach (var f in files)
                        {
                            // The extension match is case-insensitive; pngData then holds the
                            // file's own bytes, which are not necessarily PNG, and mimeType names
                            // their type.
                            var ext = Path.GetExtension(f).ToLowerInvariant();
                            if (SupportedImageExts.Contains(ext) && File.Exists(f))
                            {
                                pngData = File.ReadAllBytes(f);
                                mimeType = MimeForExt(ext);
                                fileName = Path.GetFileName(f);
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            // 优先级 2：位图，转成 PNG
            try
            {
                BitmapSource? bmp = null;
                if (data.GetDataPresent(DataFormats.Bitmap))
                {
                    bmp = data.GetData(DataFormats.Bitmap) as BitmapSource;
                }
                // Runs when the Bitmap format was absent or did not yield a BitmapSource; the
                // helper checks that same format again.
                bmp ??= SafeClipboardGetImage(data);
                if (bmp != null)
                {
                    // Re-encoding to PNG turns the bitmap into bytes; an encode failure yields
                    // empty bytes and ends in false.
                    var png = EncodePng(bmp);
                    if (png.Length > 0)
                    {
                        pngData = png;
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// 从剪贴板读取图片，剪贴板被占用时最多尝试 3 次，每次失败后等待 80ms
        /// </summary>
        public static bool TryGetImageFromClipboard(out byte[] pngData, out string mimeType, out string fileName)
        {
            pngData = Array.Empty<byte>();
            mimeType = "image/png";
            fileName = "clipboard.png";

            // Three attempts at most, so up to 240 ms of sleeping; only a COMException retries,
            // and any other exception returns false at once.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // A successful read returns on the first attempt even when no image was found.
                    return TryGetImage(Clipboard.GetDataObject(), out pngData, out mimeType, out fileName);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Thread.Sleep(80);
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>判断剪贴板数据中是否包含图片类格式（不解码，仅嗅探 DataObject 里上报的格式名）</summary>
        public static bool ContainsLikelyImage(IDataObject? data)
        {
            if (data == null) return false;
            try
            {
                // Broader than what TryGetImage reads directly: Dib and DeviceIndependentBitmapV5
                // format names also count.
                return data.GetDataPresent("PNG")
                    || data.GetDataPresent(DataFormats.Bitmap)
                    || data.GetDataPresent(DataFormats.Dib)
                    || data.GetDataPresent("DeviceIndependentBitmapV5");
            }
            catch { return false; }
        }

        public static BitmapSource? DecodeToBitmap(byte[] data)
        {
            try
            {
                using var ms = new MemoryStream(data);
                // OnLoad decodes everything before the stream is disposed when this method
                // returns; invalid bytes yield null.
                return BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }
            catch { return null; }
        }

        private static BitmapSource? SafeClipboardGetImage(IDataObject data)
        {
            try
            {
                if (data.GetDataPresent(DataFormats.Bitmap))
                {
                    if (data.GetData(DataFormats.Bitmap) is BitmapSource bs) return bs;
                }
            }
            catch { }
            return null;
        }

        private static byte[] EncodePng(BitmapSource src)
        {
            try
            {
                using var ms = new MemoryStream();
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(src));
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch { return Array.Empty<byte>(); }
        }

        /// <summary>
        /// Only extensions from SupportedImageExts reach this method, and .png falls to the
        /// default.
        /// </summary>
        private static string MimeForExt(string ext) => ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "image/png"
        };
    }
}
