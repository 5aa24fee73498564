namespace AIAssistantClient.Models
{
    /// <summary>
    /// How a model exposes its extended-reasoning control.
    /// 模型对"深度思考"的控制形态。
    /// </summary>
    public enum ThinkingControl
    {
        /// <summary>Caller may toggle reasoning on/off freely.</summary>
        Toggle,
        /// <summary>Effort level only; off is valid.</summary>
        Effort,
        /// <summary>Reasoning fixed on; caller must not disable it.</summary>
        AlwaysOn,
    }

    /// <summary>
    /// Maps server tags to the reasoning control form. Parsing is exact and case-sensitive, so
    /// "Toggle" or "ALWAYS_ON" also falls back to Toggle.
    /// </summary>
    public static class ThinkingControlParser
    {
        /// <summary>
        /// Parses an API tag (返回类型 `ThinkingControl`). Unknown tags fall back
        /// to `Toggle` (the most permissive form).
        /// 未知 tag 降级为 toggle（最宽松）。
        /// </summary>
        /// <param name="raw">服务端下发的 tag 字符串</param>
        public static ThinkingControl Parse(string raw) => raw switch
        {
            "toggle" => ThinkingControl.Toggle,
            "effort" => ThinkingControl.Effort,
            "always_on" => ThinkingControl.AlwaysOn,
            _ => ThinkingControl.Toggle,
        };

        /// <summary>True when the model supports toggling reasoning off.
        /// 模型是否允许关闭思考。</summary>
        /// <param name="c">当前控制类型</param>
        public static bool IsUserToggleable(this ThinkingControl c) => c != ThinkingControl.AlwaysOn;
    }
}
