using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>
/// 场景大厅单项。
///
/// 这层 DTO 不直接对应服务端协议原始字段，而是把“大厅一张卡片需要的展示语义”
/// 固定下来，避免 View / ViewModel / Markdown 各自重新拼一遍标签逻辑。
/// </summary>
public sealed record SceneHallItem(
    string Id,
    string Skill,
    string Name,
    string Category,
    string Description,
    string Example,
    string Output,
    string Icon,
    bool IsExpert,
    bool PostAction,
    int Usage,
    int UsageDays,
    IReadOnlyList<SceneInput> Inputs,
    bool Locked,
    string Expert,
    string ExpertScope,
    string Source,
    string CapabilityId,
    string IconUrl,
    IReadOnlyList<SceneParam> Params,
    string ParamsLead,
    string SourceImage,
    string PromptHint,
    bool PromptRequired,
    IReadOnlyList<SceneSlot> SourceSlots,
    string DescriptionFull = "",
    IReadOnlyList<string>? Examples = null)
{
    /// <summary>
    /// 详情页展示用的示例列表，统一交给 <see cref="SceneExamples"/> 处理。
    /// </summary>
    public IReadOnlyList<string> DetailExamples => SceneExamples.ForDetail(Examples);

    /// <summary>
    /// 详情页的说明文本：优先用服务端返回的详细说明，缺失时退回卡片摘要。
    /// </summary>
    public string DetailText => DescriptionFull.Length > 0 ? DescriptionFull : Description;

    /// <summary>
    /// 参数面板是否已经有内容可渲染。
    /// 这里不用 `ParamsLead` 直接判断，是为了照顾 source_slots 这类只有槽位没有 lead 的老形状。
    /// </summary>
    public bool HasParamPanel => Params.Count > 0 || SourceImage.Length > 0 || SourceSlots.Count > 0;

    /// <summary>
    /// 是否可以不输入自由文本直接发送。
    /// 当前显式锁定为："面板自身有引导 + 没有内容约束"。
    /// </summary>
    public bool CanSendWithoutText => ParamsLead.Length > 0 && !PromptRequired;

    /// <summary>
    /// 热度数值展示文本。
    ///
    /// 统一收口成短文字，避免 WebView 和原生层分别拼接。
    /// </summary>
    public string UsageText => Usage < 1000 ? Usage.ToString() : (Usage / 1000.0).ToString("0.0") + "k";
}
