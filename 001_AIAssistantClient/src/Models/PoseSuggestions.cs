/*
 * Provides a fixed set of ten pose presets. Each preset has an id, a label, a prompt text and an
 * image name. The set is built once as a static array and exposed as IReadOnlyList, so callers can
 * enumerate it or index it but cannot add entries through that type.
 */
namespace AIAssistantClient.Models;

public record PoseSuggestion(string Id, string Label, string Prompt, string ImageName);

public static class PoseSuggestions
{
    /// <summary>
    /// The order of entries here is the order callers see. Each ImageName is its Id prefixed with
    /// "pose_", so natural_stand maps to pose_natural_stand.
    /// </summary>
    public static readonly IReadOnlyList<PoseSuggestion> All = new[]
    {
        new PoseSuggestion("natural_stand", "自然站姿",   "自然站姿，双手自然垂放，正面",               "pose_natural_stand"),
        new PoseSuggestion("hands_on_hips",  "双手叉腰",   "双手叉腰，自信姿态，正面",                   "pose_hands_on_hips"),
        new PoseSuggestion("look_back",      "回眸侧身",   "3/4侧身，回头看镜头",                       "pose_look_back"),
        new PoseSuggestion("walking",        "行走动态",   "行走姿势，侧面，自然动态",                   "pose_walking"),
        new PoseSuggestion("sitting",        "坐姿",       "坐姿，双手放腿上，正面",                     "pose_sitting"),
        new PoseSuggestion("lean_wall",      "靠墙",       "侧身靠墙，单手撑墙，休闲姿态",               "pose_lean_wall"),
        new PoseSuggestion("hands_pocket",   "手插口袋",   "单腿微弯，双手插口袋，放松姿态",             "pose_hands_pocket"),
        new PoseSuggestion("back_view",      "背对镜头",   "背对镜头，微微回头",                         "pose_back_view"),
        new PoseSuggestion("arms_up",        "手举向上",   "双手向上伸展，活力动态",                     "pose_arms_up"),
        new PoseSuggestion("crossed_legs",   "交叉腿站",   "站姿交叉腿，手自然垂放，优雅姿态",           "pose_crossed_legs"),
    };
}
