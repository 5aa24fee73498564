namespace AIAssistantClient.Models;

/// <summary>
/// 跨端记忆库中的单条事实。
/// <para>
/// 来源：Mac 端 BridgeServer 的 GetMemoryResult / AddMemoryResult / DeleteMemoryResult
/// 响应里的 MemoryFactDTO（见 Mac 端 BridgeServer.swift::MemoryFactDTO）。
/// 字段是 camelCase。
/// </para>
/// <para>
/// 这了里一层不变量：只有 source == "user" 才能被编辑 / 删除 ——
/// 自动提取的事实由 AI 压缩对话后产生，带溯源链；用户在此新增的来源一律是 "user"。
/// 这条不变量由 Mac 端服务端强校验，客户端只描述数据形状、不做规则判断。
/// </para>
/// </summary>
public record MemoryFact(
    string? Id,
    string Text,
    /// <summary>来源："user"（用户手写，可编辑/删除）或其它（自动提取，只读）。</summary>
    string? Source,
    /// <summary>最后更新时间（ISO8601，带小数秒）。</summary>
    string? UpdatedAt
)
{
    /// <summary>用户手写的事实——UI 为这类事实展示编辑/删除入口。</summary>
    public bool IsUserWritten => Source == "user";

    /// <summary>来源徽标文案（稳定输出）。</summary>
    public string SourceBadge => IsUserWritten ? "我说的" : "";

    /// <summary>
    /// This follows IsUserWritten so the badge only shows when SourceBadge has text; a source of
    /// "auto" gives false and an empty badge.
    /// </summary>
    public bool HasSourceBadge => IsUserWritten;
    /// <summary>
    /// Both null and "" count as having no time, so the UI hides the timestamp for either.
    /// </summary>
    public bool HasUpdatedAt => !string.IsNullOrEmpty(UpdatedAt);

    /// <summary>
    /// 列表行稳定标识：优先 id；老版行无 id 时退化为 "text:"+文本。
    /// 见 Mac 端 BridgeServer.MemoryFactDTO.rowKey 同一语义。
    /// </summary>
    public string RowKey => !string.IsNullOrEmpty(Id) ? Id! : "text:" + Text;
}
