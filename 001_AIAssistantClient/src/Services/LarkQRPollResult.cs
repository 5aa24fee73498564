namespace AIAssistantClient.Services
{
    /// <summary>
    /// 轮询结果，包含状态、设备令牌和用户信息
    /// </summary>
    public record LarkQRPollResult(
        string Status,
        string? DeviceToken,
        string? DeviceId,
        string? UserName,
        string? UserUnionId,
        string? AvatarUrl,
        string? TenantName,
        string? Error
    );
}
