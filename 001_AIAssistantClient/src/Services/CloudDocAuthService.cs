/*
 * Obtains a one-time bootstrap code by POSTing an empty body to the docs auth endpoint, after
 * first checking locally for a device token and a tenant code. The response JSON is read for a
 * numeric business code, a message and data.code. The request succeeds only when the HTTP status
 * is a success, the business code is 0 and the returned code passes IsWellFormedCode. Failures
 * from sending, reading or parsing come back as a CodeResult with an error code and a user-facing
 * message instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AIAssistantClient.Services;

/// <summary>
/// 按次换发的一次性入场凭证 code 的来源。
///
/// 换票要求这台客户端已登录（带设备令牌）并且有租户上下文；条件不满足时
/// 不发请求，直接返回带原因的失败结果，由调用处提示用户。
/// </summary>
public class CloudDocAuthService
{
    private readonly ConfigManager _config;
    private readonly CredentialManager _credentials;

    public CloudDocAuthService(ConfigManager config, CredentialManager credentials)
    {
        _config = config;
        _credentials = credentials;
    }

    /// <summary>向客户端登录态换一枚一次性入场凭证 code。</summary>
    public async Task<CodeResult> FetchBootstrapCodeAsync()
    {
        // 没带设备令牌时直接判失败，省掉无谓的网络请求
        if (string.IsNullOrEmpty(_credentials.LoadDeviceToken()))
            return CodeResult.Fail("not_logged_in", "客户端未登录");

        // A missing tenant code also fails before any request is sent.
        if (string.IsNullOrEmpty(_config.TenantCode))
            return CodeResult.Fail("no_tenant", "缺少租户上下文，请重新登录或切换一次租户");

        var url = _config.ApiBaseUrl + "/api/docs/auth/code";
        try
        {
            using var http = ApiHttp.Create(TimeSpan.FromSeconds(15), true);
            using var resp = await http.PostAsync(url, new ByteArrayContent(Array.Empty<byte>()));
            var body = await resp.Content.ReadAsStringAsync();
            string? code = null, msg = null;
            // The default of -1 makes a body without a numeric "code" field, or one that is not
            // JSON at all, count as a rejection below.
            int bizCode = -1;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("code", out var bc) && bc.ValueKind == JsonValueKind.Number) bizCode = bc.GetInt32();
                if (root.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String) msg = m.GetString();
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    code = c.GetString();
            }
            catch (JsonException) { /* 下面按非 JSON 处理 */ }

            // The error code echoes the HTTP status even when that status succeeded, so a 200
            // response with business code 1 yields "http_200".
            if (!resp.IsSuccessStatusCode || bizCode != 0 || string.IsNullOrEmpty(code))
            {
                Logger.Info($"[CloudDoc] 换 code 被拒 status={(int)resp.StatusCode} msg={msg}");
                return CodeResult.Fail($"http_{(int)resp.StatusCode}",
                    string.IsNullOrEmpty(msg) ? "服务端拒绝了这次请求" : msg);
            }

            if (!IsWellFormedCode(code))
            {
                Logger.Warn($"[CloudDoc] 换 code 形状异常 len={code.Length}");
                return CodeResult.Fail("bad_payload", "服务端返回的凭证格式不对");
            }

            // Slicing the first six characters stays in range because IsWellFormedCode guarantees
            // at least 16.
            Logger.Info("[CloudDoc] 已取得 bootstrap code（前缀 " + code[..6] + "…）");
            return CodeResult.Ok(code);
        }
        catch (Exception ex)
        {
            // Exceptions raised while sending the request or reading the body all become a
            // "network" failure here.
            Logger.Warn($"[CloudDoc] 换 code 失败 {url}: {ex.Message}");
            return CodeResult.Fail("network", "网络异常：" + ex.Message);
        }
    }

    /// <summary>16–128 个 URL 安全字符（字母、数字、'-'、'_'）。</summary>
    public static bool IsWellFormedCode(string code)
        => !string.IsNullOrEmpty(code)
           && code.Length >= 16 && code.Length <= 128
           && code.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                          || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_');

    public readonly record struct CodeResult(string? Code, string? ErrorCode, string? Message)
    {
        public static CodeResult Ok(string code) => new(code, null, null);
        public static CodeResult Fail(string errorCode, string message) => new(null, errorCode, message);
        /// <summary>
        /// Success depends only on Code being non-empty, and Fail always leaves Code null.
        /// </summary>
        public bool Success => !string.IsNullOrEmpty(Code);
    }
}
