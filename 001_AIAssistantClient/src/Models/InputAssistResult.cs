using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>
/// 智能输入助手分析结果。
/// 单向数据管线的「参数补齐」步骤：把用户的口语描述 + 本地 Skill Bundle
/// 喂给 AI，返回意图 / 已知 / 未知字段 + 反问句 + 优化后的提示词。
/// 反问印章最多 2 段，每段 8-15 字。
///
/// <para>
/// `FilledFields` 由 UI 解析自然语言响应而来，BridgeServer 原样透传给 AI 客户端，
/// 让 AI 端知道「这些字段用户已经填好，不要重复追问」。
/// </para>
/// </summary>
public record InputAssistResult(
    string Intent,                    // 用户意图推断（≤ 10 字）
    string MatchedSkill,              // "general" / "meta" / "builder" / "clip" / "nest"
    List<MissingField> MissingFields, // 模型给的提示字段（运行时可被用户回复覆盖）
    List<FilledField> FilledFields,   // 运行时填入的字段（来自 SubmitFilledFields）
    string Question,                  // 多行自然语言反问句（前端解析为印章 lines）
    string OptimizedText,             // 用户原文（通过默认 Panel 推给客户端）
    ParamPanelPush? Panel = null      // 服务端默认配置，AssistWindow 可覆盖
);
