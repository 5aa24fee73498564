/*
 * Builds the URLs and JSON bodies for the cloud PC control and state endpoints and turns their
 * replies into small result records. ParseResponse counts a control reply as successful only with
 * status 200, no transport error, ok true and a recognized controller. ParseState likewise splits
 * a reply into running, closed or unknown. The remaining helpers choose UI follow-ups by comparing
 * the wanted controller with the returned one: the failure bubble, whether to enlarge the window,
 * and whether to send the handback message through the resolved send target.
 */
using System.Text.Json.Nodes;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>云电脑「谁来操作」开关的通信与分诊 —— 客户端的接口（见 backend/app/api/native_protocol.py
/// 的 CLOUD_PC_CONTROL_PATH / CLOUD_PC_STATE_PATH，字段与 reason 词表必须两边一致）。</summary>
public static class CloudPcControl
{
    public const string ControlPath = "/api/native/cloud_pc/control";
    public const string StatePath = "/api/native/cloud_pc/state";

    public const string ClosedLabel = "已关闭";

    /// <summary>切回 AI 时自动发的交接句。</summary>
    public const string HandbackMessage = "我已把云电脑的控制权交还给你，云电脑仍在运行，请继续刚才的任务";

    public const string ClosedBubble = "这台云电脑已关闭";
    public const string HandbackNotSentBubble = "已交还给 AI。回到这个对话说一声「继续」，AI 才会接着做";

    /// <summary>
    /// Any value other than User maps to "ai"; ParseController is the inverse and returns null for
    /// any other string, including other casings.
    /// </summary>
    public static string Name(this CloudPcController c) => c == CloudPcController.User ? "user" : "ai";

    public static CloudPcController? ParseController(string? s) => s switch
    {
        "user" => CloudPcController.User,
        "ai" => CloudPcController.Ai,
        _ => null,
    };

    public static string? ViewToken(string url, string apiBaseUrl)
        => PanelOriginPolicy.CloudPcViewToken(url, apiBaseUrl);

    /// <summary>
    /// TrimEnd('/') makes a base with or without a trailing slash join ControlPath with a single
    /// slash; a blank or null base yields null.
    /// </summary>
    public static string? ControlUrl(string? apiBaseUrl) =>
        string.IsNullOrWhiteSpace(apiBaseUrl) ? null : apiBaseUrl.TrimEnd('/') + ControlPath;

    public static string? StateUrl(string? apiBaseUrl) =>
        string.IsNullOrWhiteSpace(apiBaseUrl) ? null : apiBaseUrl.TrimEnd('/') + StatePath;

    public static string StateRequestBody(string viewToken) =>
        new JsonObject { ["view_token"] = viewToken }.ToJsonString();

    /// reason 缺失/形状不对一律 unknown（绝不能被读成 closed，否则一次坏响应就关窗）。
    public static StateAnswer ParseState(int status, string? body, string? transportError)
    {
        var obj = string.IsNullOrWhiteSpace(body) ? null : TryParse(body);
        // All conditions are needed: status 200, no transport error, a parsable object, and ok as
        // a JSON boolean true, so the string "true" does not count.
        var ok = status == 200 && transportError == null && obj?["ok"] is JsonValue ok1 && ok1.TryGetValue<bool>(out var okv) && okv;
        if (ok && obj?["running"] is JsonValue r && r.TryGetValue<bool>(out var running))
        {
            // A running value of false is the only path to Closed; every shape problem below stays
            // Unknown.
            if (!running) return new StateAnswer(Running: false, Controller: null, Reason: null);
            var c = obj["controller"] is JsonValue cv && cv.TryGetValue<string>(out var cs) ? ParseController(cs) : null;
            // running + 未知 controller ＝ 形状不对，按 unknown 处理（不关窗、不改开关）
            return c is null
                ? new StateAnswer(Running: null, Controller: null, Reason: "bad_controller")
                : new StateAnswer(Running: true, Controller: c, Reason: null);
        }
        // Reason fallback order is a non-empty reason string from the body, then the transport
        // error, then http_ plus the status, e.g. a 503 with an empty body gives http_503.
        var reason = obj?["reason"] is JsonValue rv && rv.TryGetValue<string>(out var rs) && rs.Length > 0
            ? rs : transportError ?? $"http_{status}";
        return new StateAnswer(Running: null, Controller: null, Reason: reason);
    }

    public static string RequestBody(string viewToken, CloudPcController want) =>
        new JsonObject { ["view_token"] = viewToken, ["controller"] = want.Name() }.ToJsonString();

    public static Result ParseResponse(int status, string? body, string? transportError)
    {
        var obj = string.IsNullOrWhiteSpace(body) ? null : TryParse(body);
        var ok = status == 200 && transportError == null && obj?["ok"] is JsonValue b && b.TryGetValue<bool>(out var okv) && okv;
        var ctrl = obj?["controller"] is JsonValue cv && cv.TryGetValue<string>(out var cs) ? ParseController(cs) : null;
        // A 200 with ok true but a missing or unrecognized controller still fails, taking the
        // body's reason or http_200.
        if (ok && ctrl is not null) return new Result(Controller: ctrl, Reason: null);
        var reason = obj?["reason"] is JsonValue rv && rv.TryGetValue<string>(out var rs) && rs.Length > 0
            ? rs : transportError ?? $"http_{status}";
        return new Result(Controller: null, Reason: reason);
    }

    /// <summary>
    /// not_running is the one reason that maps to the closed bubble; any other reason is shown
    /// inside the generic retry message.
    /// </summary>
    public static string FailureBubble(string reason) =>
        reason == "not_running" ? ClosedBubble : $"没切换成功（{reason}），请稍后再试";

    /// 切换成功后是否把窗口顶出去：切到 User ＝ 要动手了 → 顶出去；
    /// 切回 AI 不动窗口（底部的传递条才是那条路）；目标与结果不一致时为 null。
    public static bool? EnlargeAfterSwitch(CloudPcController want, CloudPcController got) =>
        want == got ? got == CloudPcController.User : null;

    /// 切回 AI 后要不要自动给它交代一句。一次按钮只做一件事：
    /// 只有真切到 AI（目标是 AI、上游也认了）才需要；切到 User 没什么可交代的。
    public static bool ShouldFollowUp(CloudPcController want, CloudPcController got) =>
        want == CloudPcController.Ai && got == CloudPcController.Ai;

    /// 交代这一句借用的继续路由：复用「继续」的那条
    /// 路 —— 从所属会话的面板发（跟着会话走），没有所属面板才退主面板；发送态回落主面板 Composer。
    public static SidePanelBridge.SendTarget HandbackFollowUp(
        Models.PanelOwner owner, string? currentSessionId, bool sessionBusy) =>
        SidePanelBridge.ApplyBusy(
            SidePanelBridge.ResolveSendTarget(owner, currentSessionId), sessionBusy);

    /// <summary>
    /// ParseState sets Running true only together with a Controller; Closed and Unknown cannot both
    /// hold.
    /// </summary>
    public readonly record struct StateAnswer(
        bool? Running, CloudPcController? Controller, string? Reason)
    { public bool Closed => Running == false; public bool Unknown => Running is null; }

    /// <summary>
    /// Ok depends on Controller alone; ParseResponse fills Reason only on the failure path.
    /// </summary>
    public readonly record struct Result(CloudPcController? Controller, string? Reason)
    { public bool Ok => Controller is not null; }

    /// 面板里带着 controller_stale_after 的消息发出去后，用状态端点纠偏的最小间隔。
    public static readonly TimeSpan StatePollInterval = TimeSpan.FromSeconds(10);

    private static JsonObject? TryParse(string body)
    {
        // Malformed JSON and a valid document whose root is not an object both give null, which
        // the parsers handle like an empty body.
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
