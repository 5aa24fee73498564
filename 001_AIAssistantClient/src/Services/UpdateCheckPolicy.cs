/*
 * Decides when to check for an app update and what the exit handler should do with a staged
 * package. ExitPlan first chooses between installing the staged version directly and revalidating
 * with the server. When revalidating, the server's answer is wrapped in an UpdateRevalidateCheck
 * and passed to Decide. Decide combines it with the current and staged versions to pick a
 * decision. Installs and Name then translate that decision for the caller and for telemetry. Every
 * version comparison goes through UpdateVersion.Compare, and the timing limits live in
 * UpdateCheckSchedule.
 */
namespace AIAssistantClient.Services;

/// <summary>退出前即时重验的判定（纯逻辑，可单测）。Kind 是验过后期望发生的事，Version 只在 Latest 时有意义。</summary>
public readonly record struct UpdateRevalidateCheck(UpdateRevalidateKind Kind, string? Version = null)
{
    /// <summary>服务端确认没有可用更新。</summary>
    public static readonly UpdateRevalidateCheck NoUpdate = new(UpdateRevalidateKind.NoUpdate);

    /// <summary>验证没做成。</summary>
    public static readonly UpdateRevalidateCheck Failed = new(UpdateRevalidateKind.Failed);

    /// <summary>
    /// Carries the version the server reported. Decide treats a blank version here as withdrawal,
    /// not as a failure.
    /// </summary>
    public static UpdateRevalidateCheck Latest(string version) => new(UpdateRevalidateKind.Latest, version);

    /// <summary>遥测维度字符串：有版本带版本号，没有更新记 none，否则记 unknown。</summary>
    public string Dimension => Kind switch { UpdateRevalidateKind.Latest => Version ?? "", UpdateRevalidateKind.NoUpdate => "none", _ => "unknown" };
}

/// <summary>退出点要落地的动作。纯决策，可单测；副作用由调用方按结果做。</summary>
public static class UpdateInstallDecider
{
    public static UpdateInstallDecision Decide(string current, string? staged, UpdateRevalidateCheck check)
    {
        // The server confirmed nothing is available, so even an already staged package is not
        // installed.
        if (check.Kind == UpdateRevalidateKind.NoUpdate) return UpdateInstallDecision.AbortWithdrawn;
        // If revalidation failed, a staged package is still installed but flagged as unverified.
        // With nothing staged, there is nothing to install.
        if (check.Kind == UpdateRevalidateKind.Failed)
            return staged != null ? UpdateInstallDecision.InstallStagedUnverified : UpdateInstallDecision.AbortWithdrawn;

        var latest = check.Version;
        // Latest must be strictly newer than current. For example, latest "1.2" against current
        // "1.2.0" compares equal (0), so the install is aborted.
        if (string.IsNullOrWhiteSpace(latest) || UpdateVersion.Compare(latest, current) <= 0)
            return UpdateInstallDecision.AbortWithdrawn;
        // Versions are matched by comparison, not string equality, so staged "v1.3" and latest
        // "1.3.0" count as the same. An older, different or missing staged version falls through
        // to a download.
        if (staged != null && UpdateVersion.Compare(latest, staged) == 0)
            return UpdateInstallDecision.InstallStaged;
        return UpdateInstallDecision.DownloadLatest;
    }

    /// <summary>遥测 install_decision 的取值。</summary>
    public static string Name(UpdateInstallDecision d) => d switch
    {
        UpdateInstallDecision.InstallStaged => "install_staged",
        UpdateInstallDecision.InstallStagedUnverified => "install_staged_unverified",
        UpdateInstallDecision.DownloadLatest => "download_latest",
        UpdateInstallDecision.AbortWithdrawn => "abort_withdrawn",
        _ => "unknown",
    };

    /// <summary>是否落地更新。两个 staged 分支都安装。</summary>
    public static bool Installs(UpdateInstallDecision d)
        => d is UpdateInstallDecision.InstallStaged or UpdateInstallDecision.InstallStagedUnverified;

    /// <summary>纯决策，可单测；副作用由退出处理器按计划做。</summary>
    public static UpdateExitPlan ExitPlan(DateTimeOffset? lastCheckedAt, DateTimeOffset now, string? staged, string? latest)
    {
        // With no recorded check there is nothing to trust, so revalidate first.
        if (lastCheckedAt is not { } t) return UpdateExitPlan.CheckFirst;
        // The boundary is inclusive. A check exactly 30 minutes ago forces a recheck, while one 29
        // minutes ago can lead to InstallDirect.
        if (now - t >= UpdateCheckSchedule.ExitFreshWindow) return UpdateExitPlan.CheckFirst;
        // Direct install needs both versions known and equal. A null on either side forces a
        // check.
        if (staged == null || latest == null || UpdateVersion.Compare(staged, latest) != 0)
            return UpdateExitPlan.CheckFirst;
        return UpdateExitPlan.InstallDirect;
    }
}

/// <summary>版本号比较：可带 v 前缀，按 . 分段，每段取开头的数字（取不到记 0），缺的段按 0 补齐。</summary>
public static class UpdateVersion
{
    /// <summary>
    /// Returns -1, 0 or 1. The shorter list is padded with zeros, so "1.2" equals "1.2.0". Segments
    /// compare as numbers, so "1.10" is greater than "1.9".
    /// </summary>
    public static int Compare(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    private static int[] Parts(string v)
    {
        var s = (v ?? "").Trim();
        // Only one leading v or V is removed.
        if (s.StartsWith('v') || s.StartsWith('V')) s = s.Substring(1);
        // Each segment keeps only its leading digits: "3-beta" gives 3, and "rc1" gives 0. An
        // empty string yields the single segment 0. Digits too large for an int fail TryParse and
        // also count as 0.
        return s.Split('.')
            .Select(seg => int.TryParse(new string(seg.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
    }
}

/// <summary>更新检查的时间常量与补查判定，都可单测。</summary>
public static class UpdateCheckSchedule
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromHours(2);
    /// <summary>
    /// ShouldCatchUp uses a strict greater-than, so a check exactly one hour ago does not trigger a
    /// catch-up.
    /// </summary>
    public static readonly TimeSpan CatchUpAfter = TimeSpan.FromHours(1);
    public static readonly TimeSpan RevalidateTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used by ExitPlan as the limit on how old the last check can be before a direct install is
    /// refused.
    /// </summary>
    public static readonly TimeSpan ExitFreshWindow = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan ExitCheckTimeout = TimeSpan.FromMilliseconds(2500);

    /// <summary>从没查过（null）或距上次检查超过 CatchUpAfter 时补查。</summary>
    public static bool ShouldCatchUp(DateTimeOffset? lastCheckedAt, DateTimeOffset now)
        => lastCheckedAt is not { } t || now - t > CatchUpAfter;
}

/// <summary>用户看到的更新提示文案。</summary>
public static class UpdateCopy
{
    /// <summary>提示："将从 v当前 直接更新到 v目标"。</summary>
    public static string DirectUpdate(string current, string target) => $"将从 v{current} 直接更新到 v{target}";

    /// <summary>即时重验发现更新的版本时的提示。</summary>
    public static string RevalidateFoundNewer(string latest) => $"发现更新的版本 v{latest}，正在下载，完成后自动安装";
}
