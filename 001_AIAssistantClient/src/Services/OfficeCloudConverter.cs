using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AIAssistantClient.Services;

/// <summary>
/// 旧版 DOC / XLS 上传到服务端转换为 DOCX / XLSX；本地原件不动，只返回转换后的字节。
/// </summary>
internal static class OfficeCloudConverter
{
    internal static async Task<byte[]> ConvertAsync(byte[] bytes, string extension, Uri apiBase, HttpClient http, CancellationToken ct)
    {
        // The match is exact and case-sensitive, so ".DOC" or ".Xls" is rejected.
        var target = extension == ".doc" ? "docx" : extension == ".xls" ? "xlsx" : throw new IOException("只能转换 DOC / XLS");
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The content goes as opaque bytes. Only the part name carries the source extension, and
        // the target format goes in the query.
        form.Add(file, "file", "source" + extension);
        using var resp = await http.PostAsync(apiBase.OriginalString + "/api/native/office/convert?to=" + target, form, ct);
        if (!resp.IsSuccessStatusCode) throw new IOException($"云端转换失败（HTTP {(int)resp.StatusCode}），可用系统程序打开后另存为新格式");
        var result = await resp.Content.ReadAsByteArrayAsync(ct);
        // An empty or oversized reply is rejected with IOException, the same as an HTTP failure.
        if (result.Length == 0 || result.Length > OfficeLocalFile.MaxBytes) throw new IOException("云端转换结果为空或超过 50 MB");
        return result;
    }
}
