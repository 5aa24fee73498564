/*
 * Turns an HTTP status and raw body into a PersonaApiResult of JsonElement, and supplies PdJson,
 * the lenient field readers the persona frame models use. Unwrap parses once and then branches on
 * status. Failing statuses are searched for a message, and 501 or a bare 404 becomes the not-wired
 * result. 2xx bodies are read either as a code/msg/data envelope or as a bare object, and cloned
 * before return.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 授权相关接口共用的返回体拆包，包含「服务端还没接就别报错」这一刀。
/// 返回的 JSON 体只读不持有（调用方复制要用的标量就完了）。
/// </summary>
public static class PersonaDelegateEnvelope
{
    /// <summary>尾窗空态与指引区的「没接上服务端」原话</summary>
    public const string NotWiredText = "服务端还没接——这一块等服务端上线后才有内容，不是你这边设置的问题。";

    /// <summary>
    /// httpCode：传输层状态码；body：原始体。
    /// 成功时读法兼容 code/msg/data 信封或裸体。
    /// </summary>
    public static PersonaApiResult<JsonElement> Unwrap(int httpCode, string body)
    {
        JsonDocument? doc = null;
        // The body is parsed before the status check so that error bodies can still supply a
        // message; invalid JSON just leaves doc null.
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { }

        if (httpCode < 200 || httpCode >= 300)
        {
            // 错误体：detail 可能是普通字符串，也可能是带 message 的对象；都没有再退到 msg
            string? msg = null;
            if (doc is { RootElement.ValueKind: JsonValueKind.Object } d)
            {
                var root = d.RootElement;
                // The order is a string detail, then detail.message, then msg; for example
                // {"detail":{"message":"x"}} yields x.
                msg = PdJson.Str(root, "detail")
                    ?? (PdJson.Obj(root, "detail") is { } det ? PdJson.Str(det, "message") : null)
                    ?? PdJson.Str(root, "msg");
            }
            // && binds tighter than ||, so every 501 counts as not wired, while a 404 only does
            // when its message is blank or exactly "Not Found".
            if (httpCode is 501 || httpCode is 404 && (string.IsNullOrWhiteSpace(msg) || msg == "Not Found"))
                return PersonaApiResult<JsonElement>.Fail(NotWiredText, httpCode, true);
            return PersonaApiResult<JsonElement>.Fail(
                string.IsNullOrWhiteSpace(msg) ? $"服务端拒绝了这次请求（HTTP {httpCode}）" : msg!,
                httpCode);
        }

        if (doc is null) return PersonaApiResult<JsonElement>.Fail("服务端返回了读不懂的内容", httpCode);
        var el = doc.RootElement;
        if (el.ValueKind != JsonValueKind.Object)
            return PersonaApiResult<JsonElement>.Fail("返回体不是预期结构", httpCode);

        // A numeric code marks the envelope form: {"code":0,"data":{...}} returns data and
        // {"code":7} fails with code=7. A code that doesn't fit an int skips the rejection and
        // goes on to the data check.
        if (el.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number)
        {
            if (code.TryGetInt32(out var n) && n != 0)
            {
                var msg = PdJson.Str(el, "msg");
                return PersonaApiResult<JsonElement>.Fail(
                    string.IsNullOrEmpty(msg) ? $"服务端拒绝了这次请求（code={n}）" : msg!,
                    httpCode);
            }
            // In envelope form data must be an object, so a null or array data is a structure
            // failure.
            if (PdJson.Obj(el, "data") is not { } d)
                return PersonaApiResult<JsonElement>.Fail("返回体不是预期结构", httpCode);
            return PersonaApiResult<JsonElement>.Success(d.Clone());
        }
        // Without a numeric code (absent, or a string) the whole root is the payload; Clone keeps
        // it usable apart from the parsed document.
        return PersonaApiResult<JsonElement>.Success(el.Clone());
    }
}

/// <summary>取各端点返回体里的标量——类型不对一律当没有</summary>
internal static class PdJson
{
    public static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// id 可能是字符串也可能是数字（数字原样取文本），空串当没有
    public static string? Id(JsonElement el, string name)
    {
        // A number comes back as its raw JSON text, so 42 becomes "42" and 1.0 stays "1.0".
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() is { Length: > 0 } s ? s : null,
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Returns null for non-numbers and for numbers that are fractional or outside int range.
    /// </summary>
    public static int? Int(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n)
            ? n
            : null;

    public static JsonElement? Obj(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Object
            ? v
            : null;
}
