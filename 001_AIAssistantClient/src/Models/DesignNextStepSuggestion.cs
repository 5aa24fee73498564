/*
 * Maps each capability id to the follow-up steps offered after it. Each of the three listed
 * capabilities points to the other two, and every entry has UseOutputAsInput set to true.
 */
namespace AIAssistantClient.Models;

public record DesignNextStepSuggestion(
    string Label, string TargetCapabilityId, bool UseOutputAsInput);

public static class DesignNextStepConfig
{
    /// <summary>
    /// Keyed by the capability id of the step just finished; an id that is not a key has no entry,
    /// so lookups must handle a missing key.
    /// </summary>
    public static readonly Dictionary<string, List<DesignNextStepSuggestion>> Suggestions = new()
    {
        ["change_pose"] = new()
        {
            new("换背景", "change_background", true),
            new("换装", "virtual_tryon", true),
        },
        ["change_background"] = new()
        {
            new("姿势拓展", "change_pose", true),
            new("换装", "virtual_tryon", true),
        },
        ["virtual_tryon"] = new()
        {
            new("换背景", "change_background", true),
            new("姿势拓展", "change_pose", true),
        },
    };
}
