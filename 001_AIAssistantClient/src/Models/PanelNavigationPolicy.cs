using AIAssistantClient.Services;

namespace AIAssistantClient.Models;

// WebView2 主帧导航判定、纯函数（不碰 UI / WebView2 / 网络）。
//
// 判定表：
// 1. 非主帧导航一律放行；
// 2. 非 http(s) 导航取消（原因里记 scheme）；
// 3. 普通 tab 按原域档位判定：目标档位与 tab 档位相同则放行，否则隔离打开；
// 4. Cloud PC tab 按白名单判定：本 Cloud PC 视图页与阿里云域放行，其余隔离打开。

/// <summary>主帧导航判定结果：裁决 + 可选原因。</summary>
public readonly record struct PanelNavigationDecision(PanelNavigationVerdict Verdict, string? Reason = null)
{
    /// <summary>放行。</summary>
    public static readonly PanelNavigationDecision Allow = new(PanelNavigationVerdict.Allow);

    /// <summary>不信任目标 → 隔离打开。</summary>
    public static readonly PanelNavigationDecision OpenIsolated = new(PanelNavigationVerdict.OpenIsolated);
}

/// <summary>
/// 面板主帧导航策略：按 tab 原域档位或 Cloud PC 白名单决定放行、取消或隔离打开。
/// </summary>
public static class PanelNavigationPolicy
{
    /// <summary>
    /// 主帧导航守卫：非主帧、<paramref name="tabTier"/> 为空或该档位不受守卫约束 → 放行；
    /// 非 http(s) → 取消；目标档位与 tab 档位不同 → 隔离打开，同档放行。
    /// </summary>
    public static PanelNavigationDecision Decide(
        PanelOriginTier? tabTier, string? target, bool isMainFrame, string apiBaseUrl)
    {
        // This check runs before the scheme check. Subframes and tabs whose tier has no bridge
        // (ThirdParty, local, or a null tier) are allowed even for non-http(s) targets.
        if (!isMainFrame || tabTier is not { } tier || !tier.HasBridge()) return PanelNavigationDecision.Allow;
        // The reason records only the scheme, so no path or token from the target ends up in logs.
        if (!PanelOriginPolicy.IsNavigableScheme(target))
            return new(PanelNavigationVerdict.Cancel, $"scheme={SchemeOf(target)}");
        return !NeedsIsolation(tier, target, apiBaseUrl)
            ? PanelNavigationDecision.Allow
            : PanelNavigationDecision.OpenIsolated;
    }

    /// <summary>
    /// Cloud PC 视图页主帧导航判定：非主帧放行；非 http(s) 取消；
    /// 本 Cloud PC 视图页（<see cref="PanelOriginPolicy.CloudPcViewPath"/>）或阿里云域放行，其余隔离打开。
    /// </summary>
    public static PanelNavigationDecision DecideCloudPc(
        string? target, bool isMainFrame, string apiBaseUrl)
    {
        // Cloud PC tabs have no tier check, so every main-frame http(s) target goes through the
        // allow-list below.
        if (!isMainFrame) return PanelNavigationDecision.Allow;
        if (!PanelOriginPolicy.IsNavigableScheme(target))
            return new(PanelNavigationVerdict.Cancel, $"scheme={SchemeOf(target)}");
        return !PanelOriginPolicy.CloudPcMayNavigate(target, apiBaseUrl)
            ? PanelNavigationDecision.OpenIsolated
            : PanelNavigationDecision.Allow;
    }

    /// <summary>
    /// 按面板种类分流的主帧导航判定：<see cref="SidePanelKind.CloudPc"/> tab 走
    /// <see cref="DecideCloudPc"/>，其余走 <see cref="Decide"/>。
    /// </summary>
    public static PanelNavigationDecision DecideForTab(
        SidePanelKind kind, PanelOriginTier tabTier, string? target, bool isMainFrame, string apiBaseUrl)
    {
        // tabTier is ignored for Cloud PC tabs.
        return kind == SidePanelKind.CloudPc
            ? DecideCloudPc(target, isMainFrame, apiBaseUrl)
            : Decide(tabTier, target, isMainFrame, apiBaseUrl);
    }

    /// <summary>
    /// tab 档位受守卫约束且目标档位与之不同时须隔离打开。
    /// </summary>
    public static bool NeedsIsolation(PanelOriginTier tabTier, string? target, string apiBaseUrl)
        => tabTier.HasBridge() && PanelOriginPolicy.Tier(target, apiBaseUrl) != tabTier;

    /// <summary>取 URL 的 scheme 写进原因：空串为 nil，取不到为 ?，不暴露路径。</summary>
    private static string SchemeOf(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "nil";
        var i = url.IndexOf(':');
        // A colon at index 0, or no colon at all, gives "?". For example, "mailto:x" gives
        // "mailto" and ":x" gives "?".
        return i > 0 ? url[..i] : "?";
    }
}

// 顶栏原点档位的辅助扩展。
public static class PanelOriginTierInfo
{
    /// <summary>档位的文本名。</summary>
    public static string Name(this PanelOriginTier t) => t switch
    {
        PanelOriginTier.OwnReport => "own_report",
        PanelOriginTier.OwnApp => "own_app",
        PanelOriginTier.ThirdParty => "third_party",
        _ => "local"
    };

    /// <summary>自家报告 / 自家应用档位受导航守卫约束。</summary>
    public static bool HasBridge(this PanelOriginTier t)
        => t is PanelOriginTier.OwnReport or PanelOriginTier.OwnApp;
}

/// <summary>
/// 顶栏原点分类策略（纯函数）：把 URL 分到 <see cref="PanelOrigin"/> / <see cref="PanelOriginTier"/>。
/// </summary>
public static class PanelOriginPolicy
{
    /// <summary>
    /// This host is in both BfpAppHosts and OwnDomainAppHosts. The other BFP hosts are only in the
    /// trusted set.
    /// </summary>
    private const string OwnBfpHost = "bfp.studio-one.example";

    /// <summary>Cloud PC 视图页路径前缀。</summary>
    public const string CloudPcViewPath = "/api/native/cloud_pc/v/";

    /// <summary>
    /// url 在 <see cref="PanelOriginTier"/> 上的档位：自部署报告 → OwnReport，信任应用 → OwnApp，其余 → ThirdParty。
    /// </summary>
    public static PanelOriginTier Tier(string? url, string apiBaseUrl) => Classify(url, apiBaseUrl) switch
    {
        PanelOrigin.OwnReport => PanelOriginTier.OwnReport,
        PanelOrigin.OwnApp => PanelOriginTier.OwnApp,
        _ => PanelOriginTier.ThirdParty
    };

    /// <summary>判定内核：自部署报告（<see cref="SelfHostedReport.IsReportUrl"/>）优先，其次精确 host 信任槽，其余为 Other。</summary>
    public static PanelOrigin Classify(string? url, string? apiBaseUrl)
    {
        // The report check runs first, so a report URL on a trusted host is classed OwnReport, not
        // OwnApp.
        if (SelfHostedReport.IsReportUrl(url, apiBaseUrl)) return PanelOrigin.OwnReport;
        return !IsTrustedApp(url) ? PanelOrigin.Other : PanelOrigin.OwnApp;
    }

    /// <summary>信任槽判定：https、默认端口、无 userinfo，host 精确落在 <see cref="TrustedAppHosts"/> 里。</summary>
    public static bool IsTrustedApp(string? url) => TrustedHost(url) is { } h && TrustedAppHosts.Contains(h);

    /// <summary>自家域窄集：host 精确落在 <see cref="OwnDomainAppHosts"/> 里。</summary>
    public static bool IsOwnDomainApp(string? url) => TrustedHost(url) is { } h && OwnDomainAppHosts.Contains(h);

    /// <summary>BFP 后端域：host 精确落在 <see cref="BfpAppHosts"/> 里。</summary>
    public static bool IsBfpApp(string? url) => TrustedHost(url) is { } h && BfpAppHosts.Contains(h);

    /// <summary>BFP 后端 URL 的顶域 <c>https://host</c>（不带路径），不在 <see cref="BfpAppHosts"/> 里即 null。</summary>
    public static string? BfpOriginOf(string? url)
        => TrustedHost(url) is { } h && BfpAppHosts.Contains(h) ? $"https://{h}" : null;

    /// <summary>是否为本服务的 Cloud PC 视图 URL（能取出 token 即是）。</summary>
    public static bool IsCloudPcViewUrl(string? url, string? apiBaseUrl)
        => CloudPcViewToken(url, apiBaseUrl) != null;

    /// <summary>取 Cloud PC 视图 URL 的 token 段：须与 apiBaseUrl 同 scheme/host/port，无 userinfo、查询串与片段，路径在 <see cref="CloudPcViewPath"/> 下。</summary>
    public static string? CloudPcViewToken(string? url, string? apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(apiBaseUrl)) return null;
        // The raw string is checked before parsing because Uri would turn '\' into '/' and split
        // off the query and fragment, which would hide them from the later checks.
        if (url.IndexOfAny(new[] { '?', '#', '\\' }) >= 0) return null;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var b)) return null;
        if (!string.Equals(u.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0) return null;
        // IdnHost compares hosts in punycode form, so a Unicode host and its ASCII form count as
        // equal.
        if (u.IdnHost.Length == 0 || !string.Equals(u.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase)) return null;
        // Port is the effective port, so an explicit ":443" on https matches a base URL with no
        // port.
        if (u.Port != b.Port) return null;

        // 原文路径须与解析后的路径逐字一致，防转义或规范化后混入。
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        var slash = schemeEnd < 0 ? -1 : url.IndexOf('/', schemeEnd + 3);
        if (slash < 0) return null;
        var urlPath = url[slash..];
        // Uri collapses dot segments and may re-escape characters. For example,
        // "/api/native/cloud_pc/v/../x" parses to "/api/native/cloud_pc/x", which no longer equals
        // the raw path, so the URL is rejected.
        if (!string.Equals(urlPath, u.AbsolutePath, StringComparison.Ordinal)) return null;

        if (!urlPath.StartsWith(CloudPcViewPath, StringComparison.Ordinal)) return null;
        // The token is the whole rest of the path, so any extra '/' fails the character check.
        var token = urlPath[CloudPcViewPath.Length..];
        return IsCloudPcToken(token) ? token : null;
    }

    private static bool IsCloudPcToken(string t)
    {
        // The token must be 32 to 64 characters from A-Z, a-z, 0-9, '-' and '_'.
        if (t.Length is < 32 or > 64) return false;
        return t.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_');
    }

    /// <summary>
    /// Cloud PC tab 可放行的目标：本 Cloud PC 视图页，或 https 的阿里云域（<c>*.aliyun.com</c> / <c>*.aliyuncs.com</c>）。
    /// </summary>
    public static bool CloudPcMayNavigate(string? url, string? apiBaseUrl)
    {
        if (IsCloudPcViewUrl(url, apiBaseUrl)) return true;
        // The host is lowercased before the suffix check. Because of the leading dot, the bare
        // "aliyun.com" and lookalikes such as "evilaliyun.com" do not match.
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            && u.IdnHost.ToLowerInvariant() is var h
            && (h.EndsWith(".aliyun.com", StringComparison.Ordinal)
                || h.EndsWith(".aliyuncs.com", StringComparison.Ordinal));
    }

    /// <summary>绝对 http(s) URL 才可导航。</summary>
    public static bool IsNavigableScheme(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>BFP 服务端门面域（精确 host）。</summary>
    public static readonly IReadOnlySet<string> BfpAppHosts = new HashSet<string>(StringComparer.Ordinal)
    {
        OwnBfpHost,
        "bfp.client-a.example",
        "bfp-12.client-a.example",
        "bfp-13.client-b.example",
        "bfp-15.client-b.example",
        "bfp.client-c.example",
        "bfp.client-d.example",
        "bfp.client-e.example",
    };

    /// <summary>自家 web 前端域（精确 host）。</summary>
    private static readonly string[] OwnWebFrontHosts =
    {
        "docs.studio-one.example",
        "design.studio-one.example",
        "projects.studio-one.example",
        "sworkweb.studio-one.example",
    };

    /// <summary>信任槽全集：<see cref="BfpAppHosts"/> + <see cref="OwnWebFrontHosts"/>。</summary>
    public static readonly IReadOnlySet<string> TrustedAppHosts =
        new HashSet<string>(BfpAppHosts.Concat(OwnWebFrontHosts), StringComparer.Ordinal);

    /// <summary>自家域窄集：<see cref="OwnWebFrontHosts"/> + 自家 BFP 服务端域。</summary>
    public static readonly IReadOnlySet<string> OwnDomainAppHosts =
        new HashSet<string>(OwnWebFrontHosts.Append(OwnBfpHost), StringComparer.Ordinal);

    private static string? TrustedHost(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        if (u.Scheme != Uri.UriSchemeHttps) return null;
        if (!u.IsDefaultPort) return null;
        if (u.UserInfo.Length > 0) return null;
        // The host is lowercased because the host sets use ordinal comparison and list their hosts
        // in lowercase.
        return u.IdnHost.ToLowerInvariant();
    }
}
