namespace AIAssistantClient.Models;

/// <summary>
/// 高风险操作确认卡的数据：收到确认请求时构建，
/// 由用户在卡片上确认或取消，操作在 <see cref="ExpiresAt"/> 后失效。
/// </summary>
public class ConfirmActionData
{
    /// <summary>一次性操作 ID。</summary>
    public string HandleId { get; init; } = "";

    /// <summary>显示给用户的说明。</summary>
    public string Message { get; init; } = "";

    /// <summary>请求的服务名。</summary>
    public string Service { get; init; } = "";

    /// <summary>服务子命令。</summary>
    public string Subcommand { get; init; } = "";

    /// <summary>请求参数预览。</summary>
    public Dictionary<string, string> Params { get; init; } = new();

    /// <summary>是否为高风险操作。</summary>
    public bool HighRisk { get; init; }

    /// <summary>有效期（秒）。</summary>
    public int TtlSeconds { get; init; } = 300;

    /// <summary>过期时刻 = 收到时刻 + 有效期。</summary>
    public DateTime ExpiresAt => ReceivedAt.AddSeconds(TtlSeconds);

    /// <summary>收到时刻。</summary>
    public DateTime ReceivedAt { get; init; } = DateTime.Now;
}
