namespace AIAssistantClient.Models;

/// <summary>一次 API 调用的最小化记录（不存 prompt / 响应正文）。</summary>
public record ApiCallRecord(
    string CalledAt,       // 调用时间 "yyyy-MM-dd HH:mm:ss"
    string Category,       // AI 规则ID 或 "___WORDTOOL___"
    string ModelOrType,    // OpenclawId 或 任务分类（兼容老日志）
    string BusinessModule, // 业务模块
    int InputTokens,       // 输入 token 数
    int OutputTokens,      // 输出 token 数
    int Force,             // 消耗原力
    double Cny,            // 人民币等值
    string DetailLabel = "",  // 场景详情（原力接口 consumeScenario*Label，如"上下文续写"）
    string TypeLabel = "")    // 任务类型（原力接口 taskTypeLabel 按需使用）。
                               // 两者均无默认兜底；原力数据不规范时返回空串，展示层直接渲染空。
{
    /// <summary>场景（优先场景详情，其次任务类型，否则占位）。</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(DetailLabel)
        ? (string.IsNullOrWhiteSpace(TypeLabel)
            ? (string.IsNullOrWhiteSpace(ModelOrType) ? "未知" : ModelOrType)
            : TypeLabel)
        : DetailLabel;

    /// <summary>展示场景化时间：MM-dd HH:mm。</summary>
    public string DisplayTime
    {
        get
        {
            // Expects "yyyy-MM-dd HH:mm:ss"; any other shape is returned unchanged rather than
            // throwing, so old or malformed log entries still display.
            var parts = CalledAt.Split(' ');
            // Exactly one space is required; a value with extra spaces or no time part falls back
            // to the raw string.
            if (parts.Length != 2) return CalledAt;
            var dateParts = parts[0].Split('-');
            var timeParts = parts[1].Split(':');
            // Seconds are optional: only hours and minutes are kept, so "2024-03-05 14:07:59"
            // becomes "03-05 14:07". Index access below is safe only after these length checks.
            if (dateParts.Length != 3 || timeParts.Length < 2) return CalledAt;
            // The year is dropped; the fields are reused as text, not parsed, so leading zeros
            // stay as logged.
            return $"{dateParts[1]}-{dateParts[2]} {timeParts[0]}:{timeParts[1]}";
        }
    }

    /// <summary>原力文本（展示用 N0）。</summary>
    public string ForceText => $"{Force:N0} 原力";

    /// <summary>类型芯片（与场景名不同时才返回，否则返回空字符串隐藏芯片）。</summary>
    public string TypeChip => !string.IsNullOrWhiteSpace(TypeLabel) && TypeLabel != DisplayName ? TypeLabel : "";
}

/// <summary>用量曲线单日记录。</summary>
public record UsageDayRecord(
    string Date,   // "yyyy-MM-dd"
    int Force,     // 当日原力消耗
    double Cny,    // 当日折算人民币
    int CallCount) // 当日调用次数
{
    /// <summary>
    /// 按 <c>yyyy-MM-dd</c> 固定口径解析 <see cref="Date"/> 为日期。
    /// 解析失败时回退为 <c>DateTime.Today</c>。
    /// </summary>
    public DateTime DateValue =>
        DateTime.TryParseExact(Date, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : DateTime.Today;
}

/// <summary>企业版接入身份。</summary>
public record EnterpriseAccount(
    string AppId,
    string Brand,
    string EnterpriseName,
    string RepresentativeTenantCode,
    IReadOnlyList<string> TenantCodes);
