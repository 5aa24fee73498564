/*
 * Turns granted experts into plus-menu entries for starting a new session, leaving out the expert
 * that is already the current agent.
 */
namespace AIAssistantClient.Models;

public sealed record PlusMenuExpertItem(Expert Expert)
{
    public const string FallbackSubtitle = "新开一个和这位专家的会话";

    /// <summary>
    /// High-sensitivity experts get a marker after their name.
    /// </summary>
    public string Title => Expert.IsHighSensitivity
        ? $"{Expert.Name} · 高敏感"
        : Expert.Name;

    public string Subtitle => string.IsNullOrWhiteSpace(Expert.Description)
        ? FallbackSubtitle
        : Expert.Description.Trim();

    public string Glyph => Expert.Glyph;

    public static List<PlusMenuExpertItem> Pickable(IEnumerable<Expert> granted, string? currentAgentId)
    {
        // A null current id becomes empty and is trimmed; ExpertId is compared ordinally and
        // untrimmed.
        var current = (currentAgentId ?? "").Trim();
        return granted.Where(x => !string.Equals(x.ExpertId, current, StringComparison.Ordinal))
            .Select(x => new PlusMenuExpertItem(x))
            .ToList();
    }
}
