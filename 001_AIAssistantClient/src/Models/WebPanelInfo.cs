namespace AIAssistantClient.Models;

/// <summary>
/// Represents information about a WebPanel instance
/// </summary>
public record WebPanelInfo(
    string Url,
    string Title,
    string? BfpToken = null,
    string? OriginUrl = null);
