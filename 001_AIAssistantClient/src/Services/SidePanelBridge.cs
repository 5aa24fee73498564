/*
 * Holds the rules for a side panel's web-message bridge, with no host dependency and no state.
 * Classify turns raw inbound JSON into a Request, whose Action and Payload are what Admit,
 * MessageText, ReportIds and Title take. ResolveSendTarget and ApplyBusy choose the session a
 * message goes to. ReplyScript and EventScript build the scripts sent back to the page, and Plan
 * gives the WebView setup for each origin tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIAssistantClient.Models;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIAssistantClient.Services;

/// <summary>侧边 WebView 的桥协议与可测的纯逻辑，不依赖 WebView2/WPF。
/// 信道协议 v1：同一信道、JSON 封套 {channel,v,action,id?,payload?}；应答/推送各一脚本入口；
/// 信封非法即拒绝。</summary>
public static class SidePanelBridge
{
    /// <summary>
    /// Inbound JSON must carry exactly this string in "channel" to be read as a panel envelope; any
    /// other channel value makes the message NotOurs.
    /// </summary>
    public const string Channel = "synerenPanel";
    /// <summary>
    /// Classify compares "v" as a double, so 1 and 1.0 both pass, while the string "1" fails the
    /// number check and is Malformed.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// MessageText rejects trimmed text longer than this, whereas Title truncates to
    /// MaxTitleLength.
    /// </summary>
    public const int MaxTextLength = 4000;
    public const int MaxTitleLength = 80;

    /// <summary>宿主标记脚本：仅在顶层窗口设置 window.__synerenPanelHost = {v:1}。</summary>
    public const string HostMarkerScript = "(function(){if(window.top!==window)return;window.__synerenPanelHost={v:1};})();";

    /// <summary>
    /// Ordinal comparison makes action names case-sensitive, so "Close" does not match "close".
    /// </summary>
    public static readonly IReadOnlySet<string> ActionsV1 = new HashSet<string>(StringComparer.Ordinal)
        {"send_message","handoff","close","set_title","auth.request"};
    /// <summary>
    /// EventScript emits only these types; any other type yields null.
    /// </summary>
    public static readonly IReadOnlySet<string> EventTypes = new HashSet<string>(StringComparer.Ordinal)
        {"tenantChanged","authRevoked","activated","deactivated"};

    /// <summary>按 origin tier × 面板种类求实际可达的 action 白名单；无桥 tier 与云端计算机恒空。</summary>
    public static IReadOnlySet<string> AllowedActions(SidePanelKind kind, PanelOriginTier tier)
    {
        // A tier without a bridge or a CloudPc panel gets an empty set, so Admit refuses every
        // action for it.
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (!PanelOriginTierInfo.HasBridge(tier)) return set;
        if (kind == SidePanelKind.CloudPc) return set;
        // For example, a Web panel on OwnReport gets only close and set_title, while a Report
        // panel on OwnApp gets all five actions.
        set.Add("close"); set.Add("set_title");   // 宿主侧 UX
        // send_message is reachable from any bridged report panel, but a web panel needs
        // the OwnApp tier.
        if (kind == SidePanelKind.Report || (kind == SidePanelKind.Web && tier == PanelOriginTier.OwnApp))
            set.Add("send_message");
        if (kind == SidePanelKind.Report) set.Add("handoff");
        if (tier == PanelOriginTier.OwnApp) set.Add("auth.request");
        return set;
    }

    /// <summary>
    /// Why is null when allowed and a short reason code when refused.
    /// </summary>
    public readonly record struct Verdict(bool Allowed, string? Why)
    {
        public static readonly Verdict Allow = new(true, null);
        public static Verdict Forbidden(string why) => new(false, why);
    }

    /// <summary>入口裁决的可测核：主框架之外恒拒；origin tier 不带桥时拒；
    /// action 不在 origin×kind 可达白名单内即拒。</summary>
    public static Verdict Admit(
        bool isMainFrame, string? pageUrl, SidePanelKind kind, string action, string? apiBaseUrl)
    {
        // The frame check runs first, so a subframe is refused before its URL is ever classified.
        if (!isMainFrame) return Verdict.Forbidden("not_main_frame");
        var tier = PanelOriginPolicy.Tier(pageUrl, apiBaseUrl);
        if (!PanelOriginTierInfo.HasBridge(tier))
            return Verdict.Forbidden($"origin={PanelOriginTierInfo.Name(tier)}");
        var allowed = AllowedActions(kind, tier);
        if (!allowed.Contains(action))
            return Verdict.Forbidden($"action_not_allowed({action} for {SidePanelKindInfo.Name(kind)}/{PanelOriginTierInfo.Name(tier)})");
        return Verdict.Allow;
    }

    /// <summary>面板请求：action、payload 与来源；Id 缺失或非法时为 null。</summary>
    public sealed record Request(string? Id, string Action, JsonObject Payload, Via Via);

    /// <summary>信道分类结果：NotOurs 不归本信道；Malformed 为本信道但信封非法；
    /// Request 为合法请求。</summary>
    public enum InboundKind { NotOurs, Malformed, Request }

    public enum Via { Panel, LegacyLive }

    public sealed record Inbound(InboundKind Kind, Request? Request = null, string? Why = null);

    /// <summary>入站消息单点裁决：空/解析失败/非对象/channel 不符 → NotOurs；
    /// v 非数值 1、缺 action、payload 非对象 → Malformed；无 channel 的老 live 消息
    /// （publish/handoff）转写为请求。不做 payload 内容校验。</summary>
    public static Inbound Classify(string? webMessageAsJson)
    {
        if (string.IsNullOrWhiteSpace(webMessageAsJson)) return new(InboundKind.NotOurs);
        JsonNode? root;
        try { root = JsonNode.Parse(webMessageAsJson); }
        catch (JsonException) { return new(InboundKind.NotOurs); }
        if (root is not JsonObject obj) return new(InboundKind.NotOurs);

        // If the key "channel" is present, the envelope path is taken; a non-string or different
        // channel returns NotOurs and never falls through to the legacy path.
        if (obj.TryGetPropertyValue("channel", out var rawChannel))
        {
            if (rawChannel is not JsonValue cv || !cv.TryGetValue<string>(out var ch) || ch != Channel)
                return new(InboundKind.NotOurs);
            // v 须是 JSON 数且 == 1
            if (obj["v"] is not JsonValue vv || KindOf(vv) != JsonValueKind.Number || !vv.TryGetValue<double>(out var vd) || vd != Version)
                return new(InboundKind.Malformed, null, "v≠1");
            if (obj["action"] is not JsonValue av || !av.TryGetValue<string>(out var action) || string.IsNullOrEmpty(action))
                return new(InboundKind.Malformed, null, "缺 action");
            JsonObject payload;
            if (!obj.TryGetPropertyValue("payload", out var rp) || rp == null)
                payload = new JsonObject();
            else if (rp is JsonObject po) { obj.Remove("payload"); payload = po; }
            else return new(InboundKind.Malformed, null, "payload 不是对象");
            // A missing or unusable id does not reject the request; it just leaves Id null.
            return new(InboundKind.Request, new Request(IdOf(obj["id"]), action, payload, Via.Panel));
        }

        // 老 live 消息（无 channel，action 为 publish/handoff）：发布转写为 send_message，交接转写为 handoff。
        var legacyAction = obj["action"] as JsonValue;
        if (legacyAction != null && legacyAction.TryGetValue<string>(out var la)
            && la is "publish" or "handoff")
        {
            // The whole raw string is parsed again by the legacy parser; if that returns null, the
            // message is Malformed.
            var legacy = SelfHostedReport.ParseMessage(webMessageAsJson);
            if (legacy == null) return new(InboundKind.Malformed, null, "老消息体 reportIds 不合法");
            var ids = new JsonArray(legacy.ReportIds.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
            // Legacy requests always have a null Id and are marked Via.LegacyLive, so they can be
            // told apart from panel envelopes.
            return legacy.Kind == SelfHostedReport.LiveActionKind.Publish
                ? new(InboundKind.Request, new Request(null, "send_message",
                    new JsonObject { ["text"] = SelfHostedReport.PublishMessageText(legacy.ReportIds) }, Via.LegacyLive))
                : new(InboundKind.Request, new Request(null, "handoff",
                    new JsonObject { ["reportIds"] = ids }, Via.LegacyLive));
        }
        return new(InboundKind.NotOurs); // 不归本信道
    }

    private static string? IdOf(JsonNode? raw)
    {
        if (raw is not JsonValue jv) return null;
        if (jv.TryGetValue<string>(out var s)) return s;                 // 字符串
        // A numeric id is returned as its JSON text, for example 7 becomes "7".
        if (KindOf(jv) == JsonValueKind.Number) return jv.ToJsonString(); // 数字
        return null;                                                     // null/对象/数组/布尔 → 非法
    }

    private static JsonValueKind KindOf(JsonValue v)
        => v.TryGetValue<JsonElement>(out var el) ? el.ValueKind : JsonValueKind.Undefined;

    /// <summary>发送目标裁决：面板 owner 无会话 → no_session；owner 会话非当前前台会话 →
    /// session_not_foreground；否则以 owner 会话为目标。</summary>
    public readonly record struct SendTarget(string? SessionId, string? Refusal);

    public static SendTarget ResolveSendTarget(PanelOwner? owner, string? currentSessionId)
    {
        // A null owner or an empty SessionId gives no_session. For example, owner "a" with current
        // session "b" gives session_not_foreground.
        var sid = owner?.SessionId;
        if (string.IsNullOrEmpty(sid)) return new(null, "no_session");
        if (!string.Equals(sid, currentSessionId, StringComparison.Ordinal)) return new(null, "session_not_foreground");
        return new(sid, null);
    }

    /// <summary>目标合法且会话忙时拒收（session_busy），不排队。</summary>
    public static SendTarget ApplyBusy(SendTarget target, bool sessionBusy)
        => target.Refusal == null && sessionBusy ? new(null, "session_busy") : target;

    /// <summary>send_message 文本：缺/空白/超 MaxTextLength → null；否则返回去除首尾空白后的文本。</summary>
    public static string? MessageText(JsonObject payload)
    {
        // A missing or non-string text is treated as empty and so yields null.
        var s = payload["text"] is JsonValue v && v.TryGetValue<string>(out var t) ? t.Trim() : "";
        var len = s.Length;
        // The length is checked after trimming: 4001 characters gives null, and 4000 is accepted.
        return len is > 0 and <= MaxTextLength ? s : null;
    }

    /// <summary>handoff 的 reportIds：须为数组且元素全为字符串，否则 null；空数组照样返回。</summary>
    public static IReadOnlyList<string>? ReportIds(JsonObject payload)
    {
        if (payload["reportIds"] is not JsonArray array) return null;
        var ids = new List<string>();
        foreach (var node in array)
        {
            // One non-string element voids the whole list rather than being skipped.
            if (node is not JsonValue value || !value.TryGetValue<string>(out var id)) return null;
            ids.Add(id);
        }
        return ids;
    }

    /// <summary>set_title 标题：缺/空白 → null；超 MaxTitleLength 截断。</summary>
    public static string? Title(JsonObject payload)
    {
        var s = payload["title"] is JsonValue v && v.TryGetValue<string>(out var t) ? t.Trim() : "";
        if (s.Length == 0) return null;
        // For example, a 100-character title keeps its first 80 UTF-16 code units.
        return s.Length <= MaxTitleLength ? s : s[..MaxTitleLength];
    }

    /// <summary>回帖脚本：id/ok/data/error；页面未挂 window.__synerenPanelReply 时脚本返回 false。</summary>
    public static string? ReplyScript(string id, bool ok, JsonObject? data, string? error)
    {
        var r = new JsonObject { ["id"] = id, ["ok"] = ok };
        // data is copied by serializing and parsing it again, so the caller's node is never given
        // a new parent.
        if (data != null) r["data"] = JsonNode.Parse(data.ToJsonString());
        if (error != null) r["error"] = error;
        // The reply object is embedded as a literal argument. The script returns whether the
        // page's reply callback existed.
        return "(function(r){var f=window.__synerenPanelReply;if(typeof f!=='function')return false;f(r);return true;})("
             + r.ToJsonString() + ");";
    }

    /// <summary>推送脚本。type 不在 v1 四枚 → null（宿主丢弃）。</summary>
    public static string? EventScript(string type)
    {
        // Unknown types give null, so no script is built for them.
        if (!EventTypes.Contains(type)) return null;
        return "(function(e){var f=window.__synerenPanelEvent;if(typeof f==='function')f(e);})("
             + new JsonObject { ["type"] = type }.ToJsonString() + ");";
    }

    /// <summary>
    /// The flags describe profile isolation and which scripts and channels the host enables. Plan
    /// maps a null tier to the legacy live setup, OwnReport and OwnApp to the panel bridge with the
    /// host marker, and every other tier to an isolated InPrivate profile without messaging or
    /// credentials.
    /// </summary>
    public sealed record WebViewPlan(
        string? ProfileName, bool InPrivate, bool WebMessageEnabled,
        bool SynerenDom, bool HostMarker, bool PanelBridge, bool LegacyLiveBridge, bool Credentials);

    /// <summary>WebView 构造配置（纯数据）：无 tier 时开老 live 兼容面；带桥 tier 注 host marker
    /// 与面板桥；其余走隔离的第三方 profile（InPrivate、无 web message、无 credentials）。</summary>
    public static WebViewPlan Plan(PanelOriginTier? tier) => tier switch
    {
        null
            => new(null, false, true, true, false, false, true, true),
        PanelOriginTier.OwnReport or PanelOriginTier.OwnApp
            => new(null, false, true, true, true, true, false, true),
        _
            => new(ThirdPartyProfileName, true, false, false, false, false, false, false),
    };

    /// <summary>
    /// Profile name that Plan uses for every tier other than null, OwnReport and OwnApp.
    /// </summary>
    public const string ThirdPartyProfileName = "SyneRenThirdParty";
}
