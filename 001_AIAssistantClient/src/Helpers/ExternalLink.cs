using System.Diagnostics;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 外链出口：swork:// 链接交给本进程的深链路由，其余地址交给系统默认浏览器。
/// </summary>
public static class ExternalLink
{
    public static void Open(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // The prefix match ignores case.
        if (url.StartsWith("swork://", StringComparison.OrdinalIgnoreCase))
        {
            // Returns false when no router is set yet. The link is then dropped and is not passed
            // to the browser.
            if (!DeepLinkService.RouteInProcess(url))
                Logger.Warn("[ExternalLink] 深链路由尚未就绪，丢弃 " + url.Split('?')[0]);
            return;
        }
        OpenInSystemBrowser(url);
    }

    public static void OpenInSystemBrowser(string url)
    {
        if (!TryOpenInSystemBrowser(url, out var why))
            Logger.Warn($"[ExternalLink] 系统浏览器打开失败 url={url?.Split('?')[0]} why={why}");
    }

    public static bool TryOpenInSystemBrowser(string url, out string why)
    {
        why = "";
        try
        {
            // UseShellExecute must be true for .NET to open a URL with the system's default
            // handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return false;
        }
    }
}
