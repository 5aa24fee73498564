/*
 * Caches decoded video-wallpaper cover thumbnails in two places: in memory, keyed by URL, and as
 * raw image files in a LocalApplicationData folder, named by an MD5 of the URL. FetchAndCacheAsync
 * checks memory first, then shares one DownloadAsync task per URL through _inflight. That task
 * reads the disk file or fetches over HTTP, writes new bytes to disk in the background, decodes a
 * frozen bitmap and stores it in memory. TryGetMemory and TryGet never use the network, and
 * FetchRawBytesAsync returns bytes without decoding them.
 */
namespace AIAssistantClient.Services;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

/// <summary>
/// 视频壁纸"画廊缩略图"专用的磁盘缓存。
///
/// 与 ImageCacheService 的分工：
///   - 这里的 URL 是视频壁纸封面（.jpg）；
///   - 缓存到给 **用户看用的像素** —— 返回的是已经 Freeze 的解码位图，
///     调用方直接塞进 ViewModel 就能显示，不再每次 BeginInit/Download；
///   - 和 video 缓存（media_cache/videos）分开存放，避免混用造成误判。
/// </summary>
internal static class ThumbnailDiskCache
{
    /// <summary>
    /// No entry is ever removed, so decoded thumbnails stay for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> _mem = new();
    /// <summary>
    /// Holds a task only while its download runs; DownloadAsync removes its own entry when it ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<BitmapImage>> _inflight = new();
    private static readonly string _dir;
    private static readonly HttpClient _http;

    static ThumbnailDiskCache()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 8,
            EnableMultipleHttp2Connections = true,
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15), DefaultRequestVersion = HttpVersion.Version20, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower };
        // 跟 video 那边放在同一个父目录下并列，便于"清理缓存"一次性扫掉
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "AIAssistantClient", "thumb_v2");
        Directory.CreateDirectory(_dir);
    }

    private static string DiskPath(string url)
    {
        // MD5 gives 16 bytes, so each cache file name is 32 hex characters plus an extension,
        // whatever the URL's length or characters.
        var key = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url)));
        // 保留原始扩展名（.jpg 就是它，jpeg 也可能有）
        var ext = Path.GetExtension(new Uri(url).LocalPath);
        if (string.IsNullOrEmpty(ext)) ext = ".jpg";
        return Path.Combine(_dir, key + ext);
    }

    /// <summary>只查内存（绝不碰磁盘 IO）。给"滚动期间的虚拟化子项"用：
    /// 命中就用，否则画占位——等页面稳定下来再走 FetchAndCacheAsync 填补。</summary>
    public static BitmapImage? TryGetMemory(string url)
        => _mem.TryGetValue(url, out var b) ? b : null;

    /// <summary>只查缓存（不发起网络请求）。</summary>
    public static BitmapImage? TryGet(string url)
    {
        if (_mem.TryGetValue(url, out var bmp)) return bmp;
        var path = DiskPath(url);
        if (!File.Exists(path)) return null;
        try
        {
            // Decodes at width 240 regardless of any width passed to FetchAndCacheAsync; a corrupt
            // file is logged and treated as a miss.
            var b = LoadFromDisk(path);
            _mem[url] = b;
            return b;
        }
        catch (Exception ex) { Logger.Warn($"[Thumb] TryGet 失败 url={url}: {ex.Message}"); return null; }
    }

    /// <summary>直白版：只要原始字节（命中磁盘就读盘，否则 HTTP 拉取，不落盘）。
    /// **不**在这里碰 WPF 位图 —— 解码/创建要丢给 UI 线程。
    /// 设计成可以并行的 I/O 工作。</summary>
    public static async Task<byte[]?> FetchRawBytesAsync(string url)
    {
        var path = DiskPath(url);
        if (File.Exists(path))
        {
            // On a read failure this falls through to HTTP; nothing fetched here is stored on disk
            // or in memory.
            try { return await File.ReadAllBytesAsync(path).ConfigureAwait(false); }
            catch { /* 读盘失败就走 HTTP */ }
        }
        try
        {
            return await _http.GetByteArrayAsync(url).ConfigureAwait(false);
        }
        catch { return null; }
    }

    public static Task<BitmapImage> FetchAndCacheAsync(string url, int decodeWidth = 240)
    {
        if (_mem.TryGetValue(url, out var mem)) return Task.FromResult(mem);
        // inflight 去重：毫秒级同 URL 并发请求共用同一个 Task，只真正下载一次
        return _inflight.GetOrAdd(url, u => DownloadAsync(u, decodeWidth));
    }

    private static async Task<BitmapImage> DownloadAsync(string url, int decodeWidth)
    {
        try
        {
            var path = DiskPath(url);
            byte[] bytes;
            if (File.Exists(path))
            {
                bytes = await File.ReadAllBytesAsync(path);
            }
            else
            {
                bytes = await _http.GetByteArrayAsync(url);
                // 写盘别阻塞主流程（已经返回了 bytes 就可以用）
                _ = Task.Run(() => { try { File.WriteAllBytes(path, bytes); } catch { } });
            }

            // 让文件释放之前先在内存里 Freeze，后续共享位图安全
            var appStart = Environment.TickCount64;
            var bmp = LoadFromBytes(bytes, decodeWidth);
            var appEnd = Environment.TickCount64;
            // 给个轻量观测日志——压缩包场景下 decode 实际耗时也不能忽略
            if (appEnd - appStart > 80)
                Logger.Warn($"[ThumbCache] Decode {decodeWidth}px {(appEnd - appStart)}ms for {bytes.Length}B ({url})");

            _mem[url] = bmp;
            return bmp;
        }
        finally
        {
            // Runs on failure too, so the next call for the URL can retry; the exception still
            // reaches every caller awaiting the shared task.
            _inflight.TryRemove(url, out _);
        }
    }

    private static BitmapImage LoadFromDisk(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return LoadFromBytes(bytes, 240);
    }

    private static BitmapImage LoadFromBytes(byte[] bytes, int decodeWidth)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(bytes);
        // OnLoad reads the whole image during EndInit, so the MemoryStream isn't needed
        // afterwards; with only a width set, the height keeps the aspect ratio.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.DecodePixelWidth = decodeWidth;
        // Bad image bytes throw here: TryGet catches that, while DownloadAsync lets it fail the
        // shared task.
        bmp.EndInit();
        // 关键：Freeze 让位图可以跨线程访问（图片画廊场景一般不跨线程，但保证正确性）
        bmp.Freeze();
        return bmp;
    }
}
