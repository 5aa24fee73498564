using System.Diagnostics;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 账号授权（登录服务的简单替身）：
/// StartAuthFlowAsync = 在系统浏览器里打开服务端的飞书授权页，然后等服务端确认已授权（最多 3 分钟）；
/// Logout = 删设备令牌、清本机身份、把 AppState 置为未登录（界面随 AuthenticationChanged 回到登录页）。
/// 登录本身走 PhoneLoginManager / FeishuQRLoginManager。
/// </summary>
public sealed class OAuthManager
{
    /// <summary>
    /// The delay runs before each status check, so the first check comes 3 s after the page opens.
    /// That gives about 60 checks within the 3 minutes.
    /// </summary>
    private static readonly TimeSpan WaitForGrant = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly ServerlessAPIClient _api;
    private readonly ConfigManager _config;
    private readonly CredentialManager _credentials;
    private readonly AppState _appState;

    public OAuthManager(ServerlessAPIClient api, ConfigManager config, CredentialManager credentials, AppState appState)
    {
        _api = api;
        _config = config;
        _credentials = credentials;
        _appState = appState;
    }

    /// <summary>飞书授权：打开授权页，等到服务端报已授权或超时。结果由调用方再查一次状态来呈现。</summary>
    public async Task StartAuthFlowAsync(string? tenant)
    {
        // A null tenant or device id is sent as an empty query value. Both values are URI-escaped.
        var url = $"{_config.ApiBaseUrl}/api/native/feishu_oauth/authorize?tenant_code={Uri.EscapeDataString(tenant ?? "")}"
                  + $"&device_id={Uri.EscapeDataString(_config.DeviceId ?? "")}";
        Logger.Info("[OAuth] 打开飞书授权页 tenant=" + tenant);
        // UseShellExecute is needed to hand a URL to the default browser. Without it,
        // Process.Start would try to run the URL as an executable.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        var deadline = DateTime.UtcNow + WaitForGrant;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(PollInterval);
            var (authorized, _) = await _api.FetchFeishuAuthStatusAsync();
            if (!authorized) continue;
            _appState.FeishuAuthorized = true;
            Logger.Info("[OAuth] 飞书授权完成 tenant=" + tenant);
            return;
        }
        // A timeout does not throw and leaves FeishuAuthorized unchanged. The caller reads the
        // status again to show the result.
        Logger.Warn("[OAuth] 等待飞书授权超时 tenant=" + tenant);
    }

    /// <summary>退出登录：令牌与身份清掉，企业码留着方便再次登录。</summary>
    public void Logout()
    {
        _credentials.DeleteDeviceToken();
        _config.UserName = null;
        _config.UserUnionId = null;
        _config.UserAvatarUrl = null;
        _appState.UserName = "未登录";
        _appState.UserUnionId = null;
        _appState.UserAvatarUrl = null;
        // This is set last, after the identity fields are cleared, so anything reacting to it sees
        // them already empty.
        _appState.IsAuthenticated = false;
        Logger.Info("[OAuth] 已退出登录");
    }
}
