/*
 * Completes phone-code sign-in by forwarding the code and device details to the API, then writing
 * the returned identity into config, credentials and app state. VerifyLoginAsync rejects
 * incomplete responses before delegating to ApplyLoginResult, and ApplyIdentity is the shared
 * final step that marks the app authenticated. Order matters: the previous authentication flag is
 * read before ApplyIdentity overwrites it, and the token is saved before that flag flips.
 */
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 手机号验证码登录：租户选择 → 发码 → 校码 → 落定 DeviceToken / 身份 / 托管状态。
/// </summary>
public class PhoneLoginManager
{
    private readonly ServerlessAPIClient _api;
    private readonly ConfigManager _config;
    private readonly CredentialManager _credentials;
    private readonly AppState _appState;

    public PhoneLoginManager(ServerlessAPIClient api, ConfigManager config, CredentialManager credentials, AppState appState)
    {
        _api = api;
        _config = config;
        _credentials = credentials;
        _appState = appState;
    }

    /// <returns>(ok, error)</returns>
    public Task<(bool Ok, string? Error)> SendCodeAsync(string phone) => _api.PhoneSendCodeAsync(phone);

    /// <returns>(ok, error)</returns>
    public async Task<(bool Ok, string? Error)> VerifyLoginAsync(string phone, string code, string? tenantCode)
    {
        // Sends the hardware fingerprint, a fixed "windows" platform, the OS version and the
        // machine name with the code, and an empty tenant code goes out as null.
        var (result, error) = await _api.PhoneVerifyLoginAsync(
            phone,
            code,
            HardwareFingerprint.Generate(),
            "windows",
            System.Environment.OSVersion.VersionString,
            System.Environment.MachineName,
            string.IsNullOrEmpty(tenantCode) ? null : tenantCode);

        if (result == null)
        {
            // A null result falls back to a generic message when the API gave no error text.
            return (false, string.IsNullOrEmpty(error) ? "登录失败，请重试" : error);
        }

        // Both token and device id must be present before anything is persisted, so a partial
        // response leaves config and credentials untouched.
        if (string.IsNullOrEmpty(result.DeviceToken) || string.IsNullOrEmpty(result.DeviceId))
        {
            return (false, "登录响应格式错误");
        }

        ApplyLoginResult(result, tenantCode);
        return (true, "");
    }

    /// <summary>
    /// 身份进内存和配置，DeviceToken 进凭据。飞书扫码登录（FeishuQRLoginManager）也经这里落定。
    /// </summary>
    internal void ApplyLoginResult(PhoneLoginResult result, string? tenantCode)
    {
        // Reads IsAuthenticated before ApplyIdentity sets it to true; read afterwards it would
        // always be true and the reauthentication event would fire on every login.
        var wasHostingUnmanaged = _appState.IsAuthenticated;

        _config.DeviceId = result.DeviceId;
        _config.UserName = result.UserName;
        _config.UserUnionId = result.UserUnionId;
        // Tenant code, tenant name and avatar overwrite config only when non-empty, otherwise
        // values from an earlier login are kept.
        if (!string.IsNullOrEmpty(tenantCode))
        {
            _config.TenantCode = tenantCode;
        }
        if (!string.IsNullOrEmpty(result.TenantName))
        {
            _config.TenantName = result.TenantName;
        }
        if (!string.IsNullOrEmpty(result.AvatarUrl))
        {
            _config.UserAvatarUrl = result.AvatarUrl;
            // Runs after the tenant code update above, so it receives the newly given tenant code
            // when there is one.
            ConfigManager.TryCacheAvatarAsync(result.AvatarUrl, _config.TenantCode);
        }

        _credentials.SaveDeviceToken(result.DeviceToken);

        ApplyIdentity(_appState, result.DeviceId, result.UserName, result.UserUnionId, result.AvatarUrl, result.TenantName);
        _appState.ShowBubble("登录成功，欢迎使用！", BubbleType.Success, 4000);

        // 拿到 DeviceToken 就是恢复的证据：解除托管不可用态。
        if (wasHostingUnmanaged)
        {
            _appState.RaiseAccountReauthenticated();
        }
    }

    /// <summary>身份进 AppState，最后置已登录；登录成功与启动时恢复已存登录（App.RestoreLogin）都经这里。</summary>
    internal static void ApplyIdentity(AppState appState, string? deviceId, string? userName, string? unionId,
        string? avatarUrl, string? tenantName)
    {
        appState.DeviceId = deviceId;
        appState.UserName = userName ?? "用户";
        appState.UserUnionId = unionId;
        appState.UserAvatarUrl = avatarUrl;
        if (!string.IsNullOrEmpty(tenantName))
        {
            appState.TenantName = tenantName;
        }
        // Set last so anything reacting to IsAuthenticated finds the identity fields already
        // filled in.
        appState.IsAuthenticated = true;
    }
}
