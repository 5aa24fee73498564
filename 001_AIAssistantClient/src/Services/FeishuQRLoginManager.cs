using QRCoder;

namespace AIAssistantClient.Services;

/// <summary>
/// 飞书扫码登录（企业码）：LarkQRStartAsync 拿到飞书的 verification_url → 生成二维码 →
/// 每 2 秒 LarkQRPollAsync 直到 success / failed / expired；success 的身份经
/// PhoneLoginManager.ApplyLoginResult 落定（同手机号登录）。
/// 状态每变一次触发 <see cref="StateChanged"/>；在 UI 线程 Start，回调也回到 UI 线程。
/// </summary>
public sealed class FeishuQRLoginManager
{
    public enum QRState { Idle, Starting, WaitingScan, Success, Failed, Expired }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly ServerlessAPIClient _api;
    private readonly PhoneLoginManager _login;
    private CancellationTokenSource? _cts;

    public FeishuQRLoginManager(ServerlessAPIClient api, PhoneLoginManager login)
    {
        _api = api;
        _login = login;
    }

    public event Action? StateChanged;

    public QRState State { get; private set; } = QRState.Idle;
    /// <summary>二维码 PNG（WaitingScan 时有值）。</summary>
    public byte[]? QRImagePng { get; private set; }
    /// <summary>二维码里的飞书授权链接（也可直接在浏览器打开）。</summary>
    public string? VerificationUrl { get; private set; }
    /// <summary>Failed / Expired 时给用户看的原因。</summary>
    public string? Message { get; private set; }

    /// <summary>开始一轮扫码；已有一轮在跑就先作废它。</summary>
    public void Start(string? tenantCode)
    {
        Cancel();
        var cts = _cts = new CancellationTokenSource();
        _ = RunAsync(string.IsNullOrWhiteSpace(tenantCode) ? null : tenantCode.Trim(), cts.Token);
    }

    /// <summary>取消扫码，回到 Idle。</summary>
    public void Cancel()
    {
        _cts?.Cancel();
        _cts = null;
        if (State != QRState.Idle) SetState(QRState.Idle);
    }

    private async Task RunAsync(string? tenantCode, CancellationToken ct)
    {
        SetState(QRState.Starting);
        var (start, error) = await _api.LarkQRStartAsync(tenantCode, HardwareFingerprint.Generate(), "windows",
            Environment.OSVersion.VersionString, Environment.MachineName);
        if (ct.IsCancellationRequested) return;
        if (start == null) { SetState(QRState.Failed, string.IsNullOrEmpty(error) ? "启动扫码登录失败" : error); return; }

        VerificationUrl = start.VerificationUrl;
        QRImagePng = PngByteQRCodeHelper.GetQRCode(start.VerificationUrl, QRCodeGenerator.ECCLevel.M, 8);
        SetState(QRState.WaitingScan);

        var deadline = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
        while (true)
        {
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { return; }
            if (DateTime.UtcNow > deadline) { SetState(QRState.Expired, "二维码已过期，请重新获取"); return; }
            // null = 这次没问到（网络抖动等），接着轮询。
            var poll = await _api.LarkQRPollAsync(start.SessionId);
            if (ct.IsCancellationRequested) return;
            switch (poll?.Status)
            {
                case "success":
                    if (string.IsNullOrEmpty(poll.DeviceToken) || string.IsNullOrEmpty(poll.DeviceId))
                    {
                        SetState(QRState.Failed, "登录响应格式错误");
                        return;
                    }
                    _login.ApplyLoginResult(new PhoneLoginResult
                    {
                        DeviceId = poll.DeviceId,
                        DeviceToken = poll.DeviceToken,
                        UserName = poll.UserName,
                        UserUnionId = poll.UserUnionId,
                        AvatarUrl = poll.AvatarUrl,
                        TenantName = poll.TenantName,
                    }, tenantCode);
                    SetState(QRState.Success);
                    return;
                case "failed":
                    SetState(QRState.Failed, string.IsNullOrEmpty(poll.Error) ? "登录失败，请重试" : poll.Error);
                    return;
                case "expired":
                    SetState(QRState.Expired, "二维码已过期，请重新获取");
                    return;
            }
        }
    }

    private void SetState(QRState state, string? message = null)
    {
        State = state;
        Message = message;
        if (state is QRState.Idle or QRState.Starting) { QRImagePng = null; VerificationUrl = null; }
        StateChanged?.Invoke();
    }
}
