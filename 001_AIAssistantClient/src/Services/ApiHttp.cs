/*
 * Builds every backend HttpClient from one static factory. Init stores the shared ConfigManager
 * and CredentialManager. Create then wraps a plain HttpClientHandler in an AuthTenantHandler built
 * from them. On every send that handler adds auth, device, tenant, request-id and capability
 * headers, but only those the caller has not already set. If Create runs before Init, it still
 * returns a working client, but that client has no header injection.
 */
using System.Net;
using System.Net.Http;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>对后端的 HTTPS 调用工厂。
    ///
    /// 认证/防护请求头在 <see cref="AuthTenantHandler"/> 里对每个后端调用统一注入，
    /// 任何新增的后端调用只要走 <see cref="Create"/> 就自动带上。
    ///
    /// <see cref="Init"/> 须在建任何调用方之前完成。</summary>
    public static class ApiHttp
    {
        /// <summary>
        /// Set only by Init and read by every later Create. Both must be non-null for the header
        /// handler to be placed in the pipeline.
        /// </summary>
        private static ConfigManager? _config;
        private static CredentialManager? _credentials;

        public static void Init(ConfigManager config, CredentialManager credentials)
        { _config = config; _credentials = credentials; }

        /// <param name="timeout">HttpClient 超时。</param>
        /// <param name="allowAutoRedirect">关掉时 3xx 原样交回调用方。</param>
        /// <param name="authless">不带登录 token / 设备 ID。</param>
        public static HttpClient Create(TimeSpan timeout, bool allowAutoRedirect = true, bool authless = false)
        {
            // The fallback logs an error and returns a usable client rather than throwing, so a
            // startup-order mistake shows up as missing headers instead of a crash.
            if (_config == null || _credentials == null)
            {
                // 启动时序 bug：在 Init 之前建的调用方不会带租户/认证头——必须把根因记下来。
                Logger.Error("[ApiHttp] Create 在 Init 之前被调用——该 client 将不带租户/认证头，请检查启动时序");
                // Only the redirect setting and the timeout carry over to this fallback client.
                return new HttpClient(new HttpClientHandler { AllowAutoRedirect = allowAutoRedirect }) { Timeout = timeout };
            }
            // Each client gets its own handler chain: AuthTenantHandler adds the headers, and the
            // inner HttpClientHandler does the transport and applies the redirect setting.
            var handler = new AuthTenantHandler(_config, _credentials)
            { Authless = authless, InnerHandler = new HttpClientHandler { AllowAutoRedirect = allowAutoRedirect } };
            return new HttpClient(handler) { Timeout = timeout };
        }
    }

    /// <summary>认证/防护头集中切面。</summary>
    public sealed class AuthTenantHandler : DelegatingHandler
    {
        private readonly ConfigManager _config;
        private readonly CredentialManager _credentials;
        public AuthTenantHandler(ConfigManager config, CredentialManager credentials)
        {
            _config = config;
            _credentials = credentials;
        }

        /// <summary>
        /// When true, the Authorization, X-Device-Token and X-Device-ID headers are skipped, but
        /// tenant, request-id and capability headers are still added.
        /// </summary>
        public bool Authless { get; init; }

        /// <summary>
        /// Every header is added only if absent, so a value the caller set on the request always
        /// wins.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // 每次请求现取 token（凭据可能刚被更新）。
            if (!Authless && request.Headers.Authorization == null)
            {
                // The token is read on each send, so updated credentials apply to the next request
                // without rebuilding the client.
                var token = _credentials.LoadDeviceToken();
                if (!string.IsNullOrEmpty(token))
                {
                    // The same token goes out twice, as a Bearer credential and as X-Device-Token.
                    // If the token is empty, neither header is sent.
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    if (!request.Headers.Contains("X-Device-Token"))
                        request.Headers.TryAddWithoutValidation("X-Device-Token", token);
                }
                // 设备 ID（可能为空）。
                var devId = _config.DeviceId;
                // This sits inside the no-Authorization branch, so a caller-supplied Authorization
                // header also suppresses X-Device-ID.
                if (!string.IsNullOrEmpty(devId) && !request.Headers.Contains("X-Device-ID"))
                    request.Headers.TryAddWithoutValidation("X-Device-ID", devId);
            }

            // 租户标识。
            if (!request.Headers.Contains("User-Tenant-Code"))
            {
                // A null or empty tenant code leaves the header out instead of sending an empty
                // value.
                var tenant = _config.TenantCode;
                if (!string.IsNullOrEmpty(tenant))
                    request.Headers.TryAddWithoutValidation("User-Tenant-Code", tenant);
            }

            // 每个请求都带 X-Request-Id（调用方已带的不覆盖）。
            if (!request.Headers.Contains("X-Request-Id"))
                request.Headers.TryAddWithoutValidation("X-Request-Id", Guid.NewGuid().ToString());

            // 客户端参数控件集。
            if (!request.Headers.Contains("X-Client-Param-Controls"))
                request.Headers.TryAddWithoutValidation("X-Client-Param-Controls", SceneParamControls.HeaderValue);

            // 客户端支持的设计面板能力集，由 DesignCapability 供给。
            if (!request.Headers.Contains("X-Client-Design-Caps"))
                request.Headers.TryAddWithoutValidation("X-Client-Design-Caps", DesignCapability.SupportedDesignPanelsHeader);

            // The request continues to the inner handler only after all headers are in place.
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
