/*
 * Carries out requests that a side-panel page sends over the bridge, once the host has admitted
 * them. Dispatch asks SidePanelBridge.Admit about the page URL, panel kind, action and API base
 * URL, and answers a refusal with "forbidden" at once. An admitted request goes to ExecuteAsync
 * without being awaited. ExecuteAsync maps the action to an Outcome, replies to the page, and only
 * then runs the Outcome's After delegate, so effects such as closing the tab or sending a chat
 * message come after the reply. Reply checks the page's current address again before a success
 * answer leaves the host.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views.SidePanel;

/// <summary>
/// 报告页面经桥发来的请求的宿主侧执行办。<see cref="SidePanelBridge.Admit"/> 是放行判定，
/// <see cref="SendMessage"/> 之类的方法只做动作本身。
/// </summary>
sealed class SidePanelBridgeHost(WebSocketChatService chat, AppState appState, ConfigManager config, ServerlessAPIClient api)
{
    private readonly WebSocketChatService _chat = chat;

    private readonly AppState _appState = appState;

    private readonly ConfigManager _config = config;

    private readonly ServerlessAPIClient _api = api;

    public void Dispatch(SidePanelBridge.Request req, string source, PanelContext ctx, CoreWebView2 core)
    {
        // Every request is judged as coming from the main frame. The verdict turns on the page
        // URL, the panel kind, the action and the configured API base URL.
        var verdict = SidePanelBridge.Admit(isMainFrame: true, pageUrl: source, kind: ctx.Kind, action: req.Action, apiBaseUrl: _config.ApiBaseUrl);
        if (!verdict.Allowed)
        {
            Logger.Warn($"[SidePanel] 🔒 拒绝 {req.Via} {req.Action}：{verdict.Why} tab={ctx.TabId} " +
                        $"kind={SidePanelKindInfo.Name(ctx.Kind)} page={SidePanelRouter.Scrub(source)}");
            Reply(req, ok: false, data: null, error: "forbidden", core: core);
            return;
        }
        // 不 await：动作里有些刻意晚于页面应答（close 必须在应答送达之后，outcome.After 在应答之后才跑）。
        _ = ExecuteAsync(req, ctx, core);
    }

    private async Task ExecuteAsync(SidePanelBridge.Request req, PanelContext ctx, CoreWebView2 core)
    {
        // 判定阶段的异常按拒绝处理，只记 warn。
        // 没有执行分支的 action 走 LogUnhandled，兜住白名单漏写分支的情况。
        var tag = $"tab={ctx.TabId} via={req.Via}";
        Outcome outcome;
        try
        {
            // Each branch only builds an Outcome, and anything with side effects is wrapped in
            // After. A set_title payload that Title cannot read falls through to the second
            // set_title arm and fails with invalid_payload.
            outcome = req.Action switch
            {
                "send_message" => SendMessage(req, ctx, tag),
                "handoff"      => Handoff(req, ctx, tag),
                "close"        => new Outcome(Ok: true, After: () => { Logger.Info($"[SidePanel] 桥 close {tag}"); SidePanelRouter.CloseTab(ctx.Owner, ctx.TabId); return Task.CompletedTask; }),
                "set_title" when SidePanelBridge.Title(req.Payload) is { } t => new Outcome(Ok: true, After: () => { SidePanelRouter.SetTitle(ctx.Owner, ctx.TabId, t); return Task.CompletedTask; }),
                "set_title" => Outcome.Fail("invalid_payload"),
                "auth.request" => GrantAuth(core, tag),
                _ => LogUnhandled(req, tag),
            };
        }
        catch (Exception ex)
        {
            Logger.Warn($"[SidePanel] 桥 {req.Action} 判定异常 {tag}: {ex.Message}");
            // A branch that throws is answered like a refusal, and nothing runs afterwards because
            // this Outcome has no After.
            outcome = Outcome.Fail("forbidden");
        }
        // After is awaited only once the reply has been sent, so a failure inside After is just
        // logged and the page has already been told ok.
        Reply(req, outcome.Ok, outcome.Data, outcome.Error, core, outcome.RequiresSynerenTokenHost);
        if (outcome.After is not null)
        {
            try { await outcome.After(); }
            catch (Exception ex) { Logger.Warn($"[SidePanel] 桥 {req.Action} 执行异常 {tag}: {ex.Message}"); }
        }
    }

    /// <summary>放进来却没有执行分支的 action。</summary>
    private static Outcome LogUnhandled(SidePanelBridge.Request req, string tag)
    {
        Logger.Error($"[SidePanel] 🛑 白名单放进来的 {req.Action} 没有执行分支 {tag}");
        return Outcome.Fail("forbidden");
    }

    /// <summary>send_message 的执行办。</summary>
    private Outcome SendMessage(SidePanelBridge.Request req, PanelContext ctx, string tag)
    {
        var text = SidePanelBridge.MessageText(req.Payload);
        // A null result from MessageText means the page gets invalid_payload and nothing is sent.
        if (text is null) { Logger.Warn($"[SidePanel] send_message 文本为空或过长 {tag}"); return Outcome.Fail("invalid_payload"); }
        // The target comes from the tab's owning session checked against the chat's current
        // session. Any non-null Refusal blocks the send and becomes the error code.
        var target = SidePanelBridge.ResolveSendTarget(owner: ctx.Owner, currentSessionId: _chat.CurrentSessionId);
        if (target.Refusal is not null)
        {
            Logger.Warn($"[SidePanel] send_message 未发：{target.Refusal} tab 所属={ctx.Owner.StorageKey} " +
                        $"当前={(_chat.CurrentSessionId is { Length: > 8 } c ? c[..8] : _chat.CurrentSessionId ?? "nil")} {tag}");
            // Only the not-in-foreground refusal shows the user a bubble. Other refusals just
            // return their code to the page.
            if (target.Refusal == "session_not_foreground")
                _appState.ShowBubble("这句要发到报告所在的会话，请先切回那个会话再点", BubbleType.Warning, 3000);
            return Outcome.Fail(target.Refusal);
        }
        // If any message in the chat is still streaming, the request is turned down with
        // session_busy instead of being queued.
        if (_chat.Messages.Any(m => m.IsStreaming)) { _appState.ShowBubble("这一轮还在回复，结束后再点", BubbleType.Warning, 3000); Logger.Warn($"[SidePanel] send_message 未发：当前会话正在流式 {tag}"); return Outcome.Fail("session_busy"); }
        Logger.Info($"[SidePanel] send_message → 会话 {target.SessionId[..Math.Min(8, target.SessionId.Length)]}（tab 所属）{tag} text={text[..Math.Min(40, text.Length)]}");
        // The page receives session_id straight away, while the message itself is sent in After,
        // after the reply.
        return new Outcome(Ok: true, Data: new JsonObject { ["session_id"] = target.SessionId }, After: () => _chat.SendToLocalAgentAsync(text, new()));
    }

    /// <summary>handoff 的执行办：经深链把报告转回它所属的会话。</summary>
    private Outcome Handoff(SidePanelBridge.Request req, PanelContext ctx, string tag)
    {
        // Missing ids become an empty array, and HandoffUrl decides whether a link can be built. A
        // null link means invalid_payload.
        var reportIds = SidePanelBridge.ReportIds(req.Payload) ?? [];
        string? link = SelfHostedReport.HandoffUrl(reportIds: reportIds, sessionId: ctx.Owner.SessionId);
        if (link is null) { Logger.Warn($"[SidePanel] handoff 未发出：没有所属会话或 id 不合法 ids={string.Join(",", reportIds)} {tag}"); _appState.ShowBubble("找不到这份报告所在的会话，没能转过去", BubbleType.Warning, 3000); return Outcome.Fail("invalid_payload"); }
        Logger.Info($"[SidePanel] handoff ids={string.Join(",", reportIds)} from={ctx.Owner.StorageKey} {tag}");
        // Routing is deferred to After, so the page is told ok even when routing then fails. In
        // that case the user only sees the bubble.
        return new Outcome(Ok: true, After: () =>
        {
            // RouteInProcess 返回 false 表示深链路由尚未就绪。
            if (!DeepLinkService.RouteInProcess(link))
            {
                Logger.Warn("[SidePanel] handoff 未发出：深链路由尚未就绪");
                _appState.ShowBubble("客户端还没准备好，稍后再点一次", BubbleType.Warning, 3000);
            }
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// 把本机设备票与租户码回给报告页面。只对自家域名的 app 页发出；
    /// <paramref name="core"/> 为空或读不到地址时按拒绝处理。
    /// </summary>
    private Outcome GrantAuth(CoreWebView2 core, string tag)
    {
        // A missing token or tenant code becomes an empty string, so the length checks below
        // reject it.
        var deviceToken = _api.GetCurrentToken() ?? "";
        var tenantCode = _config.TenantCode ?? "";
        string? src;
        try { src = core?.Source; }
        catch (Exception ex) { Logger.Warn($"[SidePanel] auth.request 读页面地址失败: {ex.Message}"); src = null; }
        // The request fails with no_credential if the page is not an own-domain app page, or if
        // the token or tenant code is empty.
        if (!PanelOriginPolicy.IsOwnDomainApp(src) || deviceToken.Length == 0 || tenantCode.Length == 0)
        {
            Logger.Warn($"[SidePanel] auth.request 拒绝：host 不收设备票或本机无身份 page={SidePanelRouter.Scrub(src)} {tag}");
            return Outcome.Fail("no_credential");
        }

        Logger.Info($"[SidePanel] auth.request → auth.grant token=len={deviceToken.Length} {tag}");
        // RequiresSynerenTokenHost makes Reply check the own-domain app page again when answering.
        // tenantId is always sent empty.
        return new Outcome(
            Ok: true,
            Data: new JsonObject
            {
                ["type"] = "auth.grant",
                ["deviceToken"] = deviceToken,
                ["tenantCode"] = tenantCode,
                ["tenantId"] = "",
            },
            RequiresSynerenTokenHost: true);
    }

    /// <summary>
    /// Fail builds a failed Outcome with no Data and no After.
    /// </summary>
    private sealed record Outcome(bool Ok, JsonObject? Data = null, string? Error = null, bool RequiresSynerenTokenHost = false, Func<Task>? After = null)
    {
        public static Outcome Fail(string error) => new(Ok: false, Error: error);
    }

    private void Reply(SidePanelBridge.Request req, bool ok, JsonObject? data, string? error, CoreWebView2 core, bool requiresSynerenTokenHost = false)
    {
        // Only requests that came through the panel and carry an Id get a reply. Other requests,
        // or a null core, are answered with silence.
        if (core is null || req.Via != SidePanelBridge.Via.Panel || req.Id is null) return;
        // 应答前再核一次 Source：async 动作可能横跨一次跳转。
        string? src;
        try { src = core.Source; }
        catch (Exception ex) { Logger.Warn($"[SidePanel] 应答前读页面地址失败: {ex.Message}"); return; }
        // Failure replies skip the tier check. Only success answers are held back when the page
        // has moved.
        if (ok)
        {
            // 成功应答只发给仍在带桥档的页面；带设备票的应答还须是自家域名的 app 页。
            var tier = PanelOriginPolicy.Tier(src, _config.ApiBaseUrl);
            // && binds tighter than ||, so the reply is dropped when the tier has no bridge, or
            // when a token host is required and the page is not an own-domain app page.
            if (!PanelOriginTierInfo.HasBridge(tier) || requiresSynerenTokenHost && !PanelOriginPolicy.IsOwnDomainApp(src))
            {
                Logger.Warn($"[SidePanel] 🔒 应答 {req.Action} 时页面已离开带桥档（{PanelOriginTierInfo.Name(tier)}），丢弃");
                return;
            }
        }
        // The script task is not awaited, so this catch only sees exceptions thrown synchronously.
        try { core.ExecuteScriptAsync(SidePanelBridge.ReplyScript(id: req.Id, ok: ok, data: data, error: error)); }
        catch (Exception ex) { Logger.Warn($"[SidePanel] 回页面失败 {req.Action}: {ex.Message}"); }
    }
}
