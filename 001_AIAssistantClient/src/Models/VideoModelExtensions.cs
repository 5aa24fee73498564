/*
 * Maps the video model, duration, aspect ratio and resolution enums to the strings sent to the API
 * and the labels shown in the UI, and parses API strings back. Each switch ends in a fallback
 * branch, so unknown input never throws and resolves to a default value. ClampTo keeps a duration
 * valid for the chosen model.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 视频生成的档位 / 时长 / 画幅 / 分辨率 枚举的 API 字符串与显示文字映射。
/// </summary>
public static class VideoModelExtensions
{
    public static string ToApiString(this VideoModel m) => m switch
    {
        VideoModel.Seedance20Fast => "seedance-2.0-fast",
        VideoModel.Seedance25 => "seedance-2.5",
        _ => "standard",
    };

    public static string DisplayName(this VideoModel m) => m switch
    {
        VideoModel.Seedance20Fast => "2.0 快速",
        VideoModel.Seedance25 => "2.5 高质量",
        _ => "2.0 高质量",
    };

    public static string Subtitle(this VideoModel m) => m switch
    {
        VideoModel.Seedance20Fast => "出片更快",
        VideoModel.Seedance25 => "效果更好 · 可选 30 秒 · 更贵",
        _ => "默认 · 画质与消耗均衡",
    };

    /// <summary>
    /// Any unrecognised string maps to Seedance20, including "standard", which is what ToApiString
    /// emits for its fallback branch.
    /// </summary>
    public static VideoModel ModelFromApiString(string s) => s switch
    {
        "seedance-2.0-fast" => VideoModel.Seedance20Fast,
        "seedance-2.5" => VideoModel.Seedance25,
        _ => VideoModel.Seedance20,
    };

    public static bool SupportsExtendedDuration(this VideoModel m) => m == VideoModel.Seedance25;

    /// <summary>
    /// Only Seedance25 keeps Extended. For example, Extended with Seedance20Fast becomes Long,
    /// while Extended with Seedance25 is returned unchanged.
    /// </summary>
    public static VideoDuration ClampTo(this VideoDuration d, VideoModel m)
        => (d == VideoDuration.Extended && !m.SupportsExtendedDuration()) ? VideoDuration.Long : d;

    /// <summary>
    /// Only 10, 15 and 30 are recognised; any other count, such as 5 or 20, becomes Short.
    /// </summary>
    public static VideoDuration DurationFromSeconds(int seconds) => seconds switch
    {
        10 => VideoDuration.Medium,
        15 => VideoDuration.Long,
        30 => VideoDuration.Extended,
        _ => VideoDuration.Short,
    };

    /// <summary>
    /// Uses the enum's underlying number, so this and DisplayName differ only by the trailing "s".
    /// </summary>
    public static string ToApiString(this VideoDuration d) => ((int)d).ToString();
    public static string DisplayName(this VideoDuration d) => $"{(int)d}s";

    public static string ToApiString(this VideoRatio r) => r switch
    {
        VideoRatio.Portrait => "9:16",
        VideoRatio.Square => "1:1",
        _ => "16:9",
    };
    public static string DisplayName(this VideoRatio r) => r switch
    {
        VideoRatio.Portrait => "9:16",
        VideoRatio.Square => "1:1",
        _ => "16:9",
    };
    public static VideoRatio RatioFromApiString(string s) => s switch
    {
        "9:16" => VideoRatio.Portrait,
        "1:1" => VideoRatio.Square,
        _ => VideoRatio.Landscape,
    };

    public static string ToApiString(this VideoResolution r) => r switch
    {
        VideoResolution.HD => "720P",
        VideoResolution.FHD => "1080P",
        _ => "480P",
    };
    /// <summary>
    /// Unrecognised strings fall back to HD, while ToApiString's fallback branch emits "480P".
    /// </summary>
    public static VideoResolution ResolutionFromApiString(string s) => s switch
    {
        "1080P" => VideoResolution.FHD,
        "480P" => VideoResolution.SD,
        _ => VideoResolution.HD,
    };
    public static string DisplayName(this VideoResolution r) => r switch
    {
        VideoResolution.HD => "720P",
        VideoResolution.FHD => "1080P（高清）",
        _ => "480P",
    };
}
