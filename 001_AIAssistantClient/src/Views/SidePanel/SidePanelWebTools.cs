using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Views.SidePanel
{
    /// <summary>
    /// 本机工具服务的 webview_* 页面工具：按 <c>tab_id</c> 借到落脚的网页（<see cref="SidePanelWebLease"/>），
    /// 在它的 UI 线程上读地址、导航、跑脚本、调页面工具或截图。页面工具是页面挂在 <c>window.sworkTools</c>
    /// 上的函数，名字即它 sworkRegister 上报的工具名（<see cref="WebViewRegistry.CurrentPageConfig"/>）。
    /// </summary>
    internal static class SidePanelWebTools
    {
        public static async Task<object> ExecuteAsync(string action, IReadOnlyDictionary<string, JsonElement> p)
        {
            SidePanelProtocol.Str(p, "url", out var url);
            if (action == "webview_navigate")
            {
                if (!PanelOriginPolicy.IsNavigableScheme(url))
                    return new JsonObject { ["ok"] = false, ["error"] = "webview_navigate 只能打开 http(s) 网址" };
                // 跨档的目标另开 tab，原 tab 不动。
                JsonObject? moved = null;
                SidePanelProtocol.RunOnUi(() => moved = SidePanelProtocol.NavigateAcrossTiers(p, url));
                if (moved != null) return moved;
            }
            // Acquire 自己上 Dispatcher 解析并等重载，只能在 UI 线程之外调。
            using var lease = await Task.Run(() => SidePanelWebLease.Acquire(p, action));
            if (lease.Web is not { } web)
                return lease.Refusal is { } reason ? SidePanelProtocol.WebviewRefusal(reason, action)
                    : new JsonObject { ["ok"] = false, ["code"] = "no_web_tab", ["error"] = action + "：本会话没有打开的网页 tab" };
            var ui = web.Dispatcher;
            var d = new Dictionary<string, object> { ["ok"] = true };
            switch (action)
            {
                case "webview_url":
                    d["url"] = await ui.InvokeAsync(() => web.Source?.AbsoluteUri ?? "");
                    break;
                case "webview_navigate":
                    await ui.InvokeAsync(() => web.CoreWebView2.Navigate(url));
                    d["navigating"] = url;
                    break;
                case "webview_eval":
                    SidePanelProtocol.Str(p, "script", out var script);
                    d["result"] = await EvalAsync(web, script);
                    break;
                case "webview_call_tool":
                    var toolInput = p.TryGetValue("tool_input", out var ti) ? ti.GetRawText() : "{}";
                    SidePanelProtocol.Str(p, "tool_name", out var toolName);
                    d["result"] = await EvalAsync(web, $"window.sworkTools[{JsonSerializer.Serialize(toolName)}]({toolInput})");
                    break;
                case "webview_get_hints" or "webview_debug_tools":
                    d["hints"] = await ui.InvokeAsync(() => WebViewRegistry.Shared.CurrentPageConfig) ?? new() { ["registered"] = false };
                    if (action == "webview_debug_tools") d["page_tools"] = await EvalAsync(web, "Object.keys(window.sworkTools || {})");
                    break;
                case "webview_screenshot":
                    var shot = Path.Combine(Path.GetTempPath(), "AIAssistantClient", "screenshots", $"webview_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                    Directory.CreateDirectory(Path.GetDirectoryName(shot)!);
                    await using (var file = File.Create(shot))
                        await ui.InvokeAsync(() => web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file)).Task.Unwrap();
                    d["path"] = shot;
                    break;
                default:
                    return new JsonObject { ["ok"] = false, ["code"] = "unsupported_action", ["error"] = "本机不支持这个动作：" + action };
            }
            return lease.Decorate(d);
        }

        /// <summary>在页面里求值（等 Promise 落定），回 JSON 值；页面抛错则抛出。</summary>
        private static async Task<JsonElement?> EvalAsync(WebView2 web, string expression)
        {
            var args = JsonSerializer.Serialize(new { expression, awaitPromise = true, returnByValue = true });
            var reply = JsonSerializer.Deserialize<JsonElement>(await web.Dispatcher
                .InvokeAsync(() => web.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", args)).Task.Unwrap());
            if (reply.TryGetProperty("exceptionDetails", out var error))
                throw new InvalidOperationException(error.TryGetProperty("exception", out var e) && e.TryGetProperty("description", out var text) ? text.GetString() : error.GetRawText());
            return reply.GetProperty("result").TryGetProperty("value", out var value) ? value : null;
        }
    }
}
