/*
 * Represents the result of looking up the current VIP package. A three-way status keeps a failed
 * lookup separate from a confirmed absence.
 */
namespace AIAssistantClient.Models;

public record VipActivePackage(string PackageName, string Image, string EffectiveEnd);

/// <summary>
/// VIP 当前活动套餐查询的结果。
/// 查询失败和"确实没有活动套餐"是两回事。
/// </summary>
public enum VipFetchStatus
{
    /// <summary>返回了活动套餐。</summary>
    Package,
    /// <summary>确实没有活动套餐。</summary>
    None,
    /// <summary>查询失败或返回不可信。</summary>
    Failed
}

/// <summary>
/// The factories set Package only for Found and FailureReason only for Failure. The public
/// positional constructor accepts any combination.
/// </summary>
public readonly record struct VipPackageFetchOutcome(
    VipFetchStatus Status, VipActivePackage? Package, string? FailureReason)
{
    public static VipPackageFetchOutcome Found(VipActivePackage pkg) =>
        new(VipFetchStatus.Package, pkg, null);
    public static VipPackageFetchOutcome NoPackage() =>
        new(VipFetchStatus.None, null, null);
    public static VipPackageFetchOutcome Failure(string reason) =>
        new(VipFetchStatus.Failed, null, reason);
}
