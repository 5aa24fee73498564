using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Helpers;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views.SidePanel;

/// <summary>
/// Excel 工作表面板的 WebView2 外壳：本地打包的 Luckysheet 页面导航 + 首次加载时的一次性设置
/// （JS 对话框抑制、虚拟主机→本地文件夹映射）+ 把 /v1/excel/* 请求从 WebView2 转给本地 HTTP 服务。
/// </summary>
internal sealed class ExcelPanelWebView
{
    public WebView2 Web { get; }
    /// <summary>
    /// Set only after core initialisation succeeds, so the request handler is subscribed once per
    /// instance and is not attached again on later navigations.
    /// </summary>
    private bool _initialized;

    /// <summary>后台转发 Excel API 请求用的 HttpClient（独立于 UI 流程）。</summary>
    private static readonly HttpClient _excelProxyClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public ExcelPanelWebView(WebView2 web)
    {
        Web = web;
    }

    public async Task NavigateAsync(string filePath)
    {
        try
        {
            await Web.EnsureCoreWebView2Async(await WebView2SharedEnvironment.GetAsync(true));
        }
        catch (Exception ex)
        {
            Logger.Error($"[ChatPanel] Web 初始化失败: {ex.Message}");
            // Returning here leaves _initialized false, so the next call retries both
            // initialisation and setup.
            return;
        }

        // 第一次进来做一次性设置（之后面板一直复用这个实例）
        if (!_initialized)
        {
            _initialized = true;
            Web.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;

            var luckysheetDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "luckysheet");
            // Maps the host luckysheet.local to Resources/luckysheet under the app base directory,
            // which is where the https URL built below is served from.
            Web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "luckysheet.local", luckysheetDir, CoreWebView2HostResourceAccessKind.Allow);

            // 拦截 /v1/excel/* 请求，转发给本地 HTTP 服务（127.0.0.1:9123）。
            Web.CoreWebView2.AddWebResourceRequestedFilter(
                "http://127.0.0.1:9123/v1/excel/*", CoreWebView2WebResourceContext.All);
            Web.CoreWebView2.WebResourceRequested += OnExcelApiRequested;
        }

        // The path is percent-escaped into the query, e.g. a space becomes %20, so separators and
        // spaces survive as one parameter.
        var escaped = Uri.EscapeDataString(filePath);
        var url = $"https://luckysheet.local/excel.html?path={escaped}&port=9123";
        Web.CoreWebView2.Navigate(url);
    }

    /// <summary>拦截到 /v1/excel/* 请求，离开 UI 线程转发给本地 C# HTTP 服务，再把响应喂回 WebView2。</summary>
    private async void OnExcelApiRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The deferral keeps WebView2 waiting across the awaits below; the finally completes it on
        // both the success and the error path.
        var deferral = e.GetDeferral();
        try
        {
            // 转发：复用同一份 HttpClient，不阻塞 UI 线程。
            var resp = await _excelProxyClient.GetAsync(e.Request.Uri);
            var body = await resp.Content.ReadAsByteArrayAsync();
            var ms = new MemoryStream(body);
            // The response is always labelled JSON with a permissive CORS header, whatever the
            // upstream sent; a null reason phrase becomes "OK".
            e.Response = Web.CoreWebView2.Environment.CreateWebResourceResponse(
                ms, (int)resp.StatusCode, resp.ReasonPhrase ?? "OK",
                "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Excel] API 代理失败: {ex.Message}");
            // The exception message is placed inside an error field of a small JSON body returned
            // with status 502.
            var errBody = Encoding.UTF8.GetBytes("{\"error\":\"" + ex.Message + "\"}");
            e.Response = Web.CoreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(errBody), 502, "Bad Gateway",
                "Content-Type: application/json\r\nAccess-Control-Allow-Origin: *");
        }
        finally
        {
            deferral.Complete();
        }
    }
}
