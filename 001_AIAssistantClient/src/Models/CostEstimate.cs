namespace AIAssistantClient.Models;

/// <summary>
/// 检查价格（image/cost-estimate）的换算结果。PerSecondCny 非空时按秒计（视频档的 ￥/s）。
/// </summary>
public record CostEstimate(
    int? EstimatedForce,
    double Discount,
    bool Estimable,
    string? BillingMode,
    int? PerSecondForce,
    string? PerSecondCny);

/// <summary>
/// 超分辨率预估（image/superres-estimate）。Estimable=false 时该档当前配置无法预估。
/// </summary>
public record SuperresEstimate(
    bool Estimable,
    int? EstimatedForce,
    double Multiple,
    int OutputWidth,
    int OutputHeight,
    string ActualResolution,
    double Discount = 1.0);
