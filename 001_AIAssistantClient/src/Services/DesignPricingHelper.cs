using System.Collections.Generic;

namespace AIAssistantClient.Services;

/// <summary>把计价估算结果转成展示用的「原力」消耗行。</summary>
public static class DesignPricingHelper
{
    /// <summary>一行消耗说明；Insufficient = 余额不够本次消耗。</summary>
    public record CostLine(string Text, bool Insufficient);

    /// <summary>
    /// 首行「预计消耗 N 原力」，余额不足时再加一行提示。估算没有给出原力数时返回空列表
    /// （调用方退回按耗时展示）。
    /// </summary>
    public static List<CostLine> BuildCreditCostLines(PricingEstimate est, int balance)
    {
        var lines = new List<CostLine>();
        if (est.EstimatedForce is not int force) return lines;
        bool insufficient = balance < force;
        lines.Add(new CostLine($"预计消耗 {force} 原力", insufficient));
        if (insufficient)
            lines.Add(new CostLine($"余额 {balance} 原力，不足本次消耗", true));
        return lines;
    }
}
