/*
 * Asks the server which side controls a cloud PC and asks it to switch that control, over HTTP.
 * CloudPcControl builds the token, URLs and bodies, parses replies and makes the follow-up
 * decisions. Outcomes go into the CloudPcControlState passed in by the caller. Both calls take a
 * view token from the tab URL and the configured API base, and send nothing if the token or the
 * URL comes back null. RequestAsync brackets its request with TryBegin and End on that state, so a
 * second click on the same token is dropped while one is pending. A successful switch may record
 * an enlarge flag and run the supplied reconnect callback, and may send one follow-up chat
 * message.
 */
using System.Net.Http;
using System.Text;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views.SidePanel;

/// <summary>
/// 「当前由谁控制云电脑」这块网络调用的门面：问服务端要控制方（<see cref="PollAsync"/>）与切控制方
/// （<see cref="RequestAsync"/>）。规则都在 <see cref="CloudPcControl"/>（状态的读法、失败文案、切换后要不要放大、
/// 交还后发什么），本类只负责把它们用起来 + HTTP + 气泡/日志 + 交还后补发那一句。
/// </summary>
internal sealed class CloudPcControlHost
{
    private readonly WebSocketChatService _chat;
    private readonly AppState _appState;
    private readonly ConfigManager _config;
    private readonly CloudPcControlState _state;
    /// <summary>问服务端的两个调用（轮询当前控制方 / 切控制方）共用的通道。</summary>
    private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(10), true);

    /// <summary>
    /// The state object comes from the caller rather than being created here, so whoever shares
    /// that instance sees what polls and switches write into it.
    /// </summary>
    public CloudPcControlHost(WebSocketChatService chat, AppState appState, ConfigManager config,
        CloudPcControlState state)
    {
        _chat = chat;
        _appState = appState;
        _config = config;
        _state = state;
    }

    /// <summary>问服务端「这台云电脑现在由谁控制」一次，落到 <see cref="CloudPcControlState"/>。
    /// 返回这一次是否发现云电脑刚被关掉。</summary>
    public async Task<bool> PollAsync(SidePanelTab tab)
    {
        string? apiBase = _config.ApiBaseUrl;
        string? token = CloudPcControl.ViewToken(tab.Url, apiBase);
        string? url = CloudPcControl.StateUrl(apiBase);
        // 不是云电脑 tab，或者这台云电脑已经关了，就不再问。
        if (token == null || url == null || _state.IsClosed(token)) return false;

        // Status stays -1 and body stays null when SendAsync throws, so the parser receives -1
        // together with the exception type name.
        int status = -1;
        string? body = null;
        string? transportError = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(CloudPcControl.StateRequestBody(token), Encoding.UTF8,
                    "application/json")
            };
            using var resp = await _http.SendAsync(req);
            status = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            transportError = e.GetType().Name;   // 只记异常类型；e.Message 可能带地址
        }

        // The same status/body/error triple feeds the parser whether the call failed or succeeded;
        // an Unknown answer writes nothing to the state.
        var answer = CloudPcControl.ParseState(status, body, transportError);
        if (answer.Unknown)
        {
            // 服务端没答出 → 保留上一次已知状态
            Logger.Warn($"[CloudPC] 问云电脑状态没拿到答复 tab={tab.Id} reason={answer.Reason}（不改显示，下一轮再问）");
            return false;
        }
        // Apply reports whether this answer turned the token to closed, and that bool goes
        // straight back to the caller.
        bool turnedClosed = _state.Apply(token, answer);
        // 云电脑关掉这一下记一行日志
        if (turnedClosed) Logger.Info($"[CloudPC] 云电脑已关 tab={tab.Id}（服务端 running:false）→ 切到已关闭页、停止轮询");
        return turnedClosed;
    }

    /// <summary>把指定云电脑的控制权切给「用户」或「AI」。
    /// 服务端答应就把状态切过去，答不应就提示。</summary>
    public async Task RequestAsync(CloudPcController want, SidePanelTab tab, PanelOwner owner,
        Action reconnectViewer)
    {
        var apiBase = _config.ApiBaseUrl;
        string? token = CloudPcControl.ViewToken(tab.Url, apiBase);
        string? url = CloudPcControl.ControlUrl(apiBase);
        if (token == null || url == null)
        {
            Logger.Warn($"[CloudPC] ⚠️ 控制请求没发：tab {tab.Id} 的地址不是云电脑派发地址 url={SidePanelRouter.Scrub(tab.Url)}");
            _appState.ShowBubble("这个页面不是云电脑，没法接管", BubbleType.Warning, 3000);
            return;
        }
        if (!_state.TryBegin(token)) return;   // 这一问还没答完（连点时会连发），这一下作废
        int status = -1;
        string? body = null;
        string? transportError = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(CloudPcControl.RequestBody(token, want), Encoding.UTF8,
                    "application/json")
            };
            using var resp = await _http.SendAsync(req);
            status = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            transportError = e.GetType().Name;
            Logger.Warn($"[CloudPC] 控制请求异常 want={CloudPcControl.Name(want)} tab={tab.Id}: {e.Message}");
        }

        var result = CloudPcControl.ParseResponse(status, body, transportError);
        // End is called before the success check, so the failure branch below also closes the
        // bracket opened by TryBegin.
        _state.End(token, result.Controller);      // 这一问答完了
        // A null Controller means the switch did not happen; Reason then picks the bubble text
        // through FailureBubble.
        if (result.Controller is not { } ctrl)
        {
            Logger.Warn($"[CloudPC] ⚠️ 切换控制失败 want={CloudPcControl.Name(want)} tab={tab.Id} status={status} reason={result.Reason}");
            _appState.ShowBubble(CloudPcControl.FailureBubble(result.Reason), BubbleType.Warning, 3000);
            return;
        }
        Logger.Info($"[CloudPC] 控制方 → {CloudPcControl.Name(ctrl)} tab={tab.Id}");
        // 切换后按需记下放大状态，并重连查看器。
        bool? enlarge = CloudPcControl.EnlargeAfterSwitch(want, ctrl);
        // A null result leaves the enlarged flag alone and skips the reconnect; only a concrete
        // true/false updates the state and reconnects the viewer.
        if (enlarge is { } enlargeAfter)
        {
            _state.SetEnlarged(token, enlargeAfter);
            reconnectViewer();
        }
        if (!CloudPcControl.ShouldFollowUp(want, ctrl)) return;

        // 控制权交还给 AI：看对话里是否还有消息在流式输出，交给 CloudPcControl 判定要不要补发一句「继续」。
        bool aiIsWorking = _chat.Messages.Any(m => m.IsStreaming);
        // The result carries either a Refusal note, which means nothing is sent, or the SessionId
        // to report.
        var handback = CloudPcControl.HandbackFollowUp(owner, _chat.CurrentSessionId, aiIsWorking);
        if (handback.Refusal is { } note)
        {
            // 没发这句——说出来，免得用户以为「归还成功但 AI 没反应」。
            Logger.Warn($"[CloudPC] 交还后那句没发：{note} tab 所属={owner.StorageKey}");
            _appState.ShowBubble("已交还给 AI。回到这个对话说一声「继续」，AI 才会接着做", BubbleType.Info, 3000);
            return;
        }
        string followSession = handback.SessionId;
        // Only the first 8 characters of a longer session id are logged; an id of 8 characters or
        // fewer is logged whole.
        Logger.Info($"[CloudPC] 交还后发一句 → 会话 {(followSession.Length > 8 ? followSession[..8] : followSession)}");
        // A send failure is only logged; the switch itself has already been applied and reported
        // above.
        try { await _chat.SendToLocalAgentAsync("我已把云电脑的控制权交还给你，云电脑仍在运行，请继续刚才的任务", new List<MessageImage>()); }
        catch (Exception e) { Logger.Warn($"[CloudPC] 交还后发消息失败: {e.Message}"); }
    }
}
