/*
 * Holds one design template tied to a capability id, along with its scene parameters and two flags
 * derived from its fields.
 */
namespace AIAssistantClient.Models;

public sealed record DesignTemplate(
    string Key,
    string CapabilityId,
    string DisplayName,
    string OneLiner,
    string CoverUrl,
    string SourceImage,
    int SortOrder,
    IReadOnlyList<SceneParam> Params,
    IReadOnlyList<string> DroppedParamKeys)
{
    /// <summary>
    /// This is an exact, case-sensitive match.
    /// </summary>
    public bool NeedsSourceImage => SourceImage == "required";

    /// <summary>
    /// A single dropped key makes the template unusable.
    /// </summary>
    public bool IsUsableOnThisClient => DroppedParamKeys.Count == 0;
}
