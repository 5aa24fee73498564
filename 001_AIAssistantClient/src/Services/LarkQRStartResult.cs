using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>Lark (International) App Registration 扫码 Init 返回</summary>
    public record LarkQRStartResult(string SessionId, string VerificationUrl, int ExpiresIn);
}
