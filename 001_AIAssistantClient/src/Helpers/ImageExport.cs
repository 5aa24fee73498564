using System.IO;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>把网上的生成结果图按所选格式存到本地。</summary>
public static class ImageExport
{
    /// <summary>
    /// 取图（先走磁盘缓存）→ convert 转成 format → 写到 savePath。失败时 Error 是给用户看的一句话。
    /// </summary>
    public static async Task<(bool Ok, string? Error)> ExportAsync(string url, string format, string savePath,
        Func<byte[], string, byte[]> convert)
    {
        var bytes = await ThumbnailDiskCache.FetchRawBytesAsync(url);
        // An empty body counts as a failed download, the same as null.
        if (bytes == null || bytes.Length == 0) return (false, "图片下载失败");
        byte[] output;
        try { output = convert(bytes, format); }
        catch (Exception ex) { return (false, "图片转换失败：" + ex.Message); }
        // An existing file at savePath is overwritten.
        try { await File.WriteAllBytesAsync(savePath, output); }
        catch (Exception ex) { return (false, "保存失败：" + ex.Message); }
        return (true, null);
    }
}
