namespace AIAssistantClient.Models;

/// <summary>AI 助手原力额度状态。</summary>
public enum ForceQuotaState
{
    /// <summary>未拿到具体额度，不展示掌控进度。</summary>
    Unknown,

    /// <summary>聚合场景，不作内部额度限制。</summary>
    Unlimited,

    /// <summary>已拿到品牌租户的具体日额度。</summary>
    Allocated,

    /// <summary>已识别到品牌租户，但暂未获取具体日额度。</summary>
    Unallocated
}

/// <summary>今日 AI 助手原力消耗统计。</summary>
/// <remarks>
/// <para><b>口径定义：</b></para>
/// <para>· 当日原力消耗 = 本地日志中所有 InputTokens + OutputTokens 的原始累加（不折减、不封顶）</para>
/// <para>· 原力掌控度 = 当日原力消耗 ÷ 当日额度原力上限（百分比）</para>
/// <para>展示侧据此渲染"原力掌控度"进度圈（无上限态只显示消耗数值，
/// 不显示百分比且进度圈恒满圈）。</para>
/// </remarks>
public record TokenUsageStats(
    int TodayForceUsed,        // 今日总消耗原力
    int? DailyForceLimit,      // 当日额度原力上限；无上限档次为 null
    int? DailyForceRemaining,  // 当日剩余原力；无上限档次为 null
    double TodayCny = 0,       // 人民币等值
    int ApiCallCount = 0,      // 今日 API 调用次数
    bool IsSufficient = true,  // 账户原力额度是否充足
    bool? IsUnlimited = null)  // RefreshQuotaAsync 已合并（Unlimited）显式值；与 Limit==null 冲突时优先此值
{
    /// <summary>当日原力状态（无上限 / 已分配额度 / 未获取额度）。</summary>
    public ForceQuotaState QuotaState => (IsUnlimited ?? DailyForceLimit is null)
        ? ForceQuotaState.Unlimited
        : DailyForceLimit is > 0 ? ForceQuotaState.Allocated : ForceQuotaState.Unallocated;

    /// <summary>明确已分配额度才显示掌控进度。</summary>
    public bool HasDailyLimit => QuotaState == ForceQuotaState.Allocated;

    /// <summary>已识别品牌租户但尚未获取具体额度。</summary>
    public bool IsUnallocated => QuotaState == ForceQuotaState.Unallocated;

    /// <summary>
    /// 当日原力掌控度（0~1 比例；用于进度圈）。
    /// 已分配额度 = TodayForceUsed / DailyForceLimit（钳制 0~1）。
    /// 无上限或未分配额度时恒 0（无上限态及未拿到额度兜底态由调用方决定是否渲染进度圈）。
    /// </summary>
    public double DailyUsedPercent =>
        DailyForceLimit is > 0 and var limit
            ? Math.Clamp(TodayForceUsed / (double)limit, 0.0, 1.0)
            : 0.0;
}
