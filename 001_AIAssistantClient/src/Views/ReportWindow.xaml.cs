/*
 * Opens a report URL in a WebView2 window and keeps the open windows in a static dictionary keyed
 * by report id. Open fills that dictionary, and each window's Closed event empties its own entry.
 * Once the window loads, InitWebAsync takes the shared WebView2 environment, hooks the navigation
 * and new-window events, installs a purge script for the API origin and navigates, adding a bearer
 * header when a device token exists. Navigations to cloud-doc URLs, and to hosts outside the
 * in-flow domain list, are cancelled and passed to ExternalLink. If setup fails, the URL goes to
 * the system browser and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Core;

namespace AIAssistantClient.Views;

/// <summary>
/// 自托管报告窗口：加载 <c>{APIBaseUrl}/r/{rid}</c>，有设备 token 时带
/// <c>Authorization: Bearer 设备token</c> 直接拿页面。
/// <para>按 rid 单键窗口 <see cref="_open"/>：有则前置，无则新建——同一报告有且只有一个窗口，禁多实例。</para>
/// <para>窗口内点「在线查看」云端文档链接交给 <see cref="ExternalLink"/> 处理；其它外域链接走系统浏览器。</para>
/// </summary>
public partial class ReportWindow : Window
{
    /// <summary>
    /// Keyed by ReportId; Open adds entries and each window's Closed handler removes its own.
    /// </summary>
    private static readonly Dictionary<string, ReportWindow> _open = new();

    private readonly string _url;
    private readonly string _token;
    private readonly ConfigManager _config;

    private ReportWindow(string url, string token, ConfigManager config)
    {
        InitializeComponent();
        _url = url;
        _token = token;
        _config = config;
        // Setup is deferred to Loaded, and InitWebAsync catches its own failures and closes the
        // window.
        Loaded += async (_, _) => await InitWebAsync();
    }

    /// <summary>这条地址是不是咱们自托管报告（消息路由先判它再走外链）。</summary>
    public static bool IsReportUrl(string url, ConfigManager config)
        => SelfHostedReport.IsReportUrl(url, config.ApiBaseUrl);

    /// <summary>
    /// The rid is the second path segment, e.g. /r/abc/x gives "abc"; a live report /r/live/{session}
    /// is keyed "live/{session}". Unparsable URLs use the whole string as the key, and short paths
    /// use the full path.
    /// </summary>
    private static string ReportId(string url)
    {
        // A relative or malformed string becomes its own key, so two identical strings still share
        // a window.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return url;
        if (SidePanelPaths.LiveSessionIdOf(url) is { Length: > 0 } sid) return "live/" + sid;
        var segs = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For example, "/r/abc/x" splits into r, abc and x and yields "abc", while "/r" yields
        // "/r" itself; the first segment is not checked.
        return segs.Length >= 2 ? segs[1] : u.AbsolutePath;
    }

    /// <summary>同一报告有且只有一个窗口：按 rid 复用——有则前置，无则新建。
    /// owner 为发起窗口（一般是报告依附的主窗口），先挂上 Owner 再打开：保证置顶面板不会把它压到后面，
    /// 关闭时焦点也会回到 owner 而非别处。</summary>
    public static void Open(string url, ConfigManager config, CredentialManager cred, Window? owner = null)
    {
        var rid = ReportId(url);
        if (_open.TryGetValue(rid, out var existing))
        {
            // An entry that is no longer visible is treated as stale and replaced by a new window.
            if (existing.IsVisible)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                Logger.Info($"[Report] 前置已有报告窗口 rid={rid}");
                return;
            }
            _open.Remove(rid);   // 前次关闭但关闭事件兜底残留
        }

        // An empty or null token leads to a plain navigation without the header.
        var token = cred.LoadDeviceToken();
        if (string.IsNullOrEmpty(token))
            Logger.Info("[Report] 无 device_token，报告窗口将走服务端授权页");

        var win = new ReportWindow(url, token ?? "", config);
        // The owner is attached only when it is visible.
        if (owner != null && owner.IsVisible && owner != win)
            win.Owner = owner;
        _open[rid] = win;
        // Registered before Show, so a window that closes during setup still removes its key.
        win.Closed += (_, _) => _open.Remove(rid);
        win.Show();
        Logger.Info($"[Report] 打开报告窗口 rid={rid}");
    }

    private async Task InitWebAsync()
    {
        try
        {
            // 用全局共享环境（已显式校验 Runtime），裸 CreateAsync 会取到异常的系统级 WebView2（水泡符号报错）
            var env = await WebView2SharedEnvironment.GetAsync(true);
            await Web.EnsureCoreWebView2Async(env);
            Web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            Web.CoreWebView2.NavigationStarting += OnNavigationStarting;
            Web.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                var t = Web.CoreWebView2.DocumentTitle;
                // Blank titles are ignored, so the window keeps its previous title.
                if (!string.IsNullOrWhiteSpace(t))
                    Title = t;
            };

            // 业务数据在 localStorage，清本域残留（卸载/重装后与服务端失步）。
            // 只清不写：写的话会不知不觉把本域当数据存储用起来。
            if (BfpLocalStorage.ReportOriginPurgeScript(_config.ApiBaseUrl) is { } purge)
                await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(purge);
            else
                Logger.Warn("[Report] ApiBaseUrl 解析不出源，没挂报告域 BFP 残留清理脚本");

            if (!string.IsNullOrEmpty(_token))
            {
                // The bearer header is attached to this initial GET request.
                var request = env.CreateWebResourceRequest(_url, "GET", null,
                    "Authorization: Bearer " + _token);
                Web.CoreWebView2.NavigateWithWebResourceRequest(request);
            }
            else
            {
                Web.CoreWebView2.Navigate(_url);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[Report] 报告窗口初始化失败: " + ex.Message);
            // As a fallback, the report opens in the system browser, and Close fires Closed, which
            // removes the rid entry.
            ExternalLink.OpenInSystemBrowser(_url);
            Close();
        }
    }

    /// <summary>云文档 URL：由 <see cref="CloudDocWindow"/> 按配置解析。</summary>
    internal static bool IsCloudDocUrl(string? uri, ConfigManager config)
        => CloudDocWindow.TryParseDocUrl(uri, config, out _);

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // 报告内点「在线查看」的云文档链接 → 交给外链处理（不在报告窗口内跳转）
        if (IsCloudDocUrl(e.Uri, _config))
        {
            e.Cancel = true;
            ExternalLink.Open(e.Uri);
            return;
        }
        // In-flow URLs are allowed to navigate inside the window.
        if (IsInFlow(e.Uri))
            return;
        // 报告字段里的公开链接 → 系统浏览器
        e.Cancel = true;
        ExternalLink.Open(e.Uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is set first, so WebView2 opens no popup window of its own in any branch.
        e.Handled = true;
        if (IsCloudDocUrl(e.Uri, _config))
        {
            ExternalLink.Open(e.Uri);
            return;
        }
        // In-flow links replace the current page in this window instead of opening another one.
        if (IsInFlow(e.Uri))
            Web.CoreWebView2.Navigate(e.Uri);
        else
            ExternalLink.Open(e.Uri);
    }

    private static bool IsInFlow(string? uri)
    {
        // Unparsable or relative URIs count as in-flow and are left to WebView2.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u))
            return true;
        return IsHostOrSubdomain(u.Host, "lorvetra.com")
               || IsHostOrSubdomain(u.Host, "feishu.cn")
               || IsHostOrSubdomain(u.Host, "larksuite.com");
    }

    /// <summary>
    /// With domain "a.com", the hosts "a.com" and "x.a.com" match but "ba.com" does not, because
    /// the suffix must include the dot; case is ignored.
    /// </summary>
    internal static bool IsHostOrSubdomain(string host, string domain)
        => host.Equals(domain, StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}
