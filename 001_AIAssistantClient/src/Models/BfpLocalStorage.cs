/*
 * Builds a JavaScript snippet that deletes a fixed list of token keys from localStorage and stores
 * the number removed in a window global. The snippet is produced only when the API base URL yields
 * an http(s) origin. That origin is embedded in the script, so it exits without action inside
 * frames or on any other origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models;

/// <summary>
/// 生成脚本,把存在 localStorage 里的 BFP token **抹掉**。
/// </summary>
public static class BfpLocalStorage
{
    /// <summary>脚本写入移除计数的全局变量名。</summary>
    public const string PurgedCountGlobal = "__" + "synerenBfpPurged";

    /// <summary>需移除的本地 token 键。</summary>
    public static readonly IReadOnlyList<string> Keys = new[]
    {
        "token", "access_token", "accessToken", "Authorization", "AUTHORIZATION",
        "bfp_token", "userToken", "user_token", "PSM.token",
    };

    /// <summary>
    /// Yields a JS array literal like ['token','access_token',...]. Keys are quoted but not
    /// escaped, so no key may contain a single quote.
    /// </summary>
    public static string KeysJsArray =>
        "[" + string.Join(",", Keys.Select(k => "'" + k + "'")) + "]";

    /// <summary>
    /// 仅当页面为顶层窗口且当前 origin == API 域时移除;
    /// 当前 origin 与 API 不同源时不移除。
    /// </summary>
    public static string? ReportOriginPurgeScript(string apiBaseUrl)
    {
        var apiOrigin = OriginOf(apiBaseUrl);
        // An empty or non-http(s) apiBaseUrl yields no script at all.
        if (apiOrigin == null) return null;
        // Each removal sits in its own try/catch, so a storage error skips only that key. Only
        // keys that actually existed are counted.
        return
@"(function() {
    if (window.top !== window.self || location.origin !== '" + apiOrigin + @"') return;
    var keys = " + KeysJsArray + @";
    var n = 0;
    keys.forEach(function(k) {
        try { if (localStorage.getItem(k) !== null) { localStorage.removeItem(k); n++; } } catch(e){}
    });
    window." + PurgedCountGlobal + @" = n;
})();";
    }

    /// <summary>
    /// URL → origin(scheme://host[:port]),host 统一小写。
    /// 空/非 http(s) 返回 null。
    /// </summary>
    public static string? OriginOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
        var host = u.IdnHost.ToLowerInvariant();
        return u.IsDefaultPort ? $"{u.Scheme}://{host}" : $"{u.Scheme}://{host}:{u.Port}";
    }
}
