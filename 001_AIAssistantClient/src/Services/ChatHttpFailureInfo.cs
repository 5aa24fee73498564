/*
 * Turns a failed chat HTTP response's status and body into a record. The record says whether the
 * server sent a usable "detail" message, holds that message, and keeps a preview of the body
 * capped at BodyPreviewChars characters. UserHint then picks the text to show: the server detail
 * if there is one, otherwise a fixed message chosen by status. ReportExtra flattens the record
 * plus request context into string pairs, and RequestBytes measures the serialized body in UTF-8.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace AIAssistantClient.Services;

public sealed record ChatHttpFailureInfo(int Status, bool HasServerDetail, string Detail, string BodyPreview);

public static class ChatHttpFailure
{
    public static readonly JsonSerializerOptions RequestBodyJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public const int BodyPreviewChars = 300;

    public static string SerializeRequestBody(object body) =>
        JsonSerializer.Serialize(body, RequestBodyJsonOptions);

    public static ChatHttpFailureInfo Parse(int status, string body)
    {
        var preview = Preview(body);
        if (string.IsNullOrWhiteSpace(body))
        {
            return new ChatHttpFailureInfo(status, false, "", preview);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only a top-level object with a "detail" property counts; arrays, scalars or objects
            // without it fall through to the no-detail result.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out var dv))
            {
                switch (dv.ValueKind)
                {
                    case JsonValueKind.Undefined:
                    case JsonValueKind.Null:
                        break;
                    case JsonValueKind.String:
                    {
                        var s = dv.GetString() ?? "";
                        // A whitespace-only string is kept as Detail but flagged as no server
                        // detail, so UserHint uses its fallback text.
                        return new ChatHttpFailureInfo(status, !string.IsNullOrWhiteSpace(s), s, preview);
                    }
                    default:
                        // A non-string detail (object, array, number or boolean) reports the raw
                        // body cut to 200 characters, not the detail element itself.
                        return new ChatHttpFailureInfo(status, true, Truncate(body, 200), preview);
                }
            }
        }
        catch (JsonException)
        {
        }

        // Reached for a null detail, a missing detail and unparsable JSON.
        return new ChatHttpFailureInfo(status, false, "", preview);
    }

    public static string UserHint(ChatHttpFailureInfo f)
    {
        if (f.HasServerDetail)
        {
            return f.Detail;
        }

        // Only 401 and 403 get the re-login wording; any other status, e.g. 400, gets the
        // security-gateway wording.
        return f.Status is 401 or 403
            ? $"请求被拒绝（{f.Status}），请稍后再试或重新登录。"
            : $"请求被拒绝（{f.Status}）：请求可能被安全网关拦截，常见于对话里含命令行/代码内容；可新开一个会话再试。";
    }

    /// <summary>
    /// 举报的客户端侧补充信号。<c>body_preview</c> 即服务端返回的错误正文，
    /// 取头部 <see cref="BodyPreviewChars"/> 字符。
    /// </summary>
    public static Dictionary<string, string> ReportExtra(
        ChatHttpFailureInfo f, string path, long requestBytes,
        string sessionId, string requestId, int attempt,
        int messageCount, string contentType
    ) => new()
    {
        ["status"] = f.Status.ToString(),
        ["path"] = path,
        ["request_bytes"] = requestBytes.ToString(),
        ["message_count"] = messageCount.ToString(),
        ["has_detail"] = f.HasServerDetail ? "true" : "false",
        ["body_preview"] = f.BodyPreview,
        ["content_type"] = contentType ?? "",
        ["session_id"] = sessionId ?? "",
        ["request_id"] = requestId ?? "",
        ["attempt"] = attempt.ToString(),
    };

    public static long RequestBytes(string bodyJson) => Encoding.UTF8.GetByteCount(bodyJson);

    private static string Preview(string? body) =>
        string.IsNullOrEmpty(body) ? "" : Truncate(body, BodyPreviewChars);

    /// <summary>
    /// Counts UTF-16 chars, so a 500-char body gives its first 300 as a preview.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
