/*
 * Models for image, video and audio design generation. DesignTask is a mutable record of a running
 * task, and its computed properties read Status, Retrying, RetryMessage and OutputUrl again on
 * every access. DesignHistoryItem is an immutable record of a finished generation that holds its
 * inputs and favorite state, and it builds a display summary from whichever optional parameters
 * are set. DesignInputImage and GoodsSummaryInfo are plain data records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Models;

/// <summary>
/// The caller updates this state while polling. ProgressText shows the retry message first, then
/// "排队中" (queued) while Queued, and "生成中" (generating) for any other status.
/// </summary>
public class DesignTask
{
    public string Id { get; set; } = "";
    public string CapabilityId { get; set; } = "";
    public DesignTaskStatus Status { get; set; } = DesignTaskStatus.Queued;
    /// <summary>
    /// Set from local time (DateTime.Now), not UTC, when the object is created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string? OutputUrl { get; set; }
    /// <summary>
    /// IsVideoOutput checks only the single OutputUrl, never these URLs.
    /// </summary>
    public List<string>? OutputUrls { get; set; }
    /// <summary>长图展示 URL</summary>
    public string? LongImageUrl { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// 网关正在重试。
    /// </summary>
    public bool Retrying { get; set; }
    /// <summary>Retrying 期间的提示文案</summary>
    public string? RetryMessage { get; set; }
    /// <summary>
    /// “重新生成”回调。
    /// </summary>
    public Action? RegenerateAction { get; set; }
    /// <summary>
    /// 轮询连续取不到任务详情的次数。
    /// </summary>
    public int PollFailStreak { get; set; }

    /// <summary>
    /// 是否为视频任务。
    /// </summary>
    public bool IsVideoTask { get; set; }

    /// <summary>
    /// 是否为音乐任务。
    /// </summary>
    public bool IsMusicTask { get; set; }

    /// <summary>
    /// 是否为音频任务（文字转语音等）。
    /// </summary>
    public bool IsAudioTask { get; set; }

    /// <summary>OutputUrl 是否为视频（.mp4 / .mov）</summary>
    public bool IsVideoOutput =>
        OutputUrl?.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) == true
        || OutputUrl?.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>顶部状态字：随 Status/Retrying/RetryMessage 变化。</summary>
    public string ProgressText =>
        Retrying ? string.IsNullOrEmpty(RetryMessage) ? "正在重试…" : RetryMessage
        : Status == DesignTaskStatus.Queued ? "排队中"
        : "生成中";
}

/// <summary>历史记录项</summary>
public record DesignHistoryItem(
    string Id,
    string CapabilityId,
    string CapabilityName,
    string? OutputUrl,
    IReadOnlyList<string>? OutputUrls,
    string? ThumbnailUrl,
    DateTime CreatedAt,
    string? Prompt = null,
    string? InputImage1Url = null,
    string? InputImage2Url = null,
    string? GarmentType = null,
    string? ColorHex = null,
    double? SliderValue = null,
    bool? SmartCutout = null,
    string? ExtractionMode = null,
    IReadOnlyList<DesignInputImage>? InputImages = null,
    bool IsFavorite = false,
    IReadOnlyList<string>? FavoriteImageUrls = null,
    string? Resolution = null,
    string? LongImageUrl = null
)
{
    /// <summary>参数摘要，按顺序拼接存在则出现的字段。</summary>
    public string ExtraParamsSummary
    {
        get
        {
            var parts = new List<string>();
            // Each field is added only when it is present, and always in this fixed order:
            // garment, color, mode, cutout, strength.
            if (GarmentType is not null)
            {
                // Values other than the three known codes are shown unchanged.
                var g = GarmentType switch { "top" => "上装", "bottom" => "下装", "dress" => "连身服", _ => GarmentType };
                parts.Add($"服装：{g}");
            }
            // A '#' is always added in front, so ColorHex is expected without one.
            if (ColorHex is not null) parts.Add($"配色：#{ColorHex}");
            if (ExtractionMode is not null)
                parts.Add($"模式：{(ExtractionMode == "pattern" ? "图案" : ExtractionMode == "print" ? "印花" : ExtractionMode)}");
            // A false or null SmartCutout adds nothing. HasInputInfo uses the same rule.
            if (SmartCutout == true) parts.Add("智能抠图");
            // The int cast truncates the value, so SliderValue 0.756 gives 75.6 and shows as
            // "强度：75%".
            if (SliderValue is not null)
                parts.Add($"强度：{(int)(SliderValue.Value * 100)}%");
            // Parts are joined with two spaces, so the result is an empty string when no fields
            // are set.
            return string.Join("  ", parts);
        }
    }

    /// <summary>判断指定 url 是否已收藏。</summary>
    public bool IsImageFavorite(string url) => FavoriteImageUrls?.Contains(url) == true;

    /// <summary>整条或其中任一张图已收藏。</summary>
    public bool IsAnyFavorite => IsFavorite || FavoriteImageUrls?.Count > 0;

    /// <summary>是否有输入参数面板可展示（图片/颜色/滑块/模式等）。</summary>
    public bool HasInputInfo =>
        InputImage1Url != null ||
        InputImage2Url != null ||
        (InputImages?.Count ?? 0) > 0 ||
        GarmentType != null ||
        ColorHex != null ||
        SliderValue != null ||
        SmartCutout == true ||
        ExtractionMode != null;
}

/// <summary>单轮输入图片数据</summary>
public record DesignInputImage(
    string Image,
    string Type,
    string? Msg = null
);

/// <summary>商品摘要</summary>
public record GoodsSummaryInfo(string GoodsCode, string GoodsName, string PicUrl);
