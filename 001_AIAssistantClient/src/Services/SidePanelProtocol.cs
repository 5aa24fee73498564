/*
 * Implements the client side of the side-panel protocol. It advertises the current session's tabs
 * as a capability entry, parses and runs the server's open/close tab actions with JSON receipts,
 * and resolves which web tab a webview_* action targets. Everything checks the SidePanelFeature
 * gate first. State is shared through SidePanelRouter's Store and Host and through the
 * host-assigned RunOnUi, BfpToken and ApiBaseUrl delegates. Payloads are validated on the calling
 * thread, and panel state is changed only inside RunOnUi, where a closure captures the receipt
 * that is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

public static class SidePanelProtocol
{
    /// <summary>
    /// CapKey names the capability object that ClientCaps appends and Describe searches for, and
    /// CapVersion is sent as its "v" field.
    /// </summary>
    public const string CapKey = "side_panel";
    public const int CapVersion = 1;

    public const string OpenTabAction = "open_panel_tab";
    public const string CloseTabAction = "close_panel_tab";
    public static readonly IReadOnlySet<string> DispatchActions =
        new HashSet<string>(StringComparer.Ordinal) { OpenTabAction, CloseTabAction };

    /// <summary>
    /// ParseOpenTab refuses any kind outside this set with UnsupportedKind, even if
    /// SidePanelKindInfo.Parse recognises it.
    /// </summary>
    public static readonly IReadOnlySet<SidePanelKind> DispatchableKinds =
        new HashSet<SidePanelKind> { SidePanelKind.Report, SidePanelKind.Web, SidePanelKind.CloudPc };

    public static bool IsEnabled => SidePanelFeature.IsEnabled;

    /// <summary>
    /// With the gate off, only open_h5_panel counts as session-scoped; turning it on adds the tab
    /// and webview_* actions.
    /// </summary>
    private static readonly IReadOnlySet<string> SessionScopedLegacy =
        new HashSet<string>(StringComparer.Ordinal) { "open_h5_panel" };
    private static readonly IReadOnlySet<string> SessionScopedWhenEnabled =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "open_h5_panel", OpenTabAction, CloseTabAction,
            "webview_eval", "webview_call_tool", "webview_debug_tools",
            "webview_url", "webview_navigate", "webview_screenshot", "webview_get_hints",
        };

    public static IReadOnlySet<string> SessionScopedActions =>
        IsEnabled ? SessionScopedWhenEnabled : SessionScopedLegacy;

    /// <summary>
    /// The default runs the action inline. A replacement must finish the action before returning,
    /// because OpenTab and CloseTab read the captured receipt right after this call and fall back
    /// to a NoSidePanel refusal when it is still null.
    /// </summary>
    public static Action<Action> RunOnUi { get; set; } = a => a();

    /// <summary>
    /// Read only when an opened tab's URL passes PanelOriginPolicy.IsBfpApp; the default yields no
    /// token.
    /// </summary>
    public static Func<string> BfpToken { get; set; } = () => null;

    public static Func<string> ApiBaseUrl { get; set; } = () => null;

    /// <summary>
    /// Copies the base caps as JSON strings and appends the side_panel object only when the gate is
    /// on, e.g. ["a"] becomes ["a",{"side_panel":{"v":1,"tabs":[...]}}].
    /// </summary>
    public static JsonArray ClientCaps(IEnumerable<string> baseCaps, string sessionId)
    {
        JsonArray list = new(baseCaps.Select(c => (JsonNode)JsonValue.Create(c)).ToArray());
        if (!IsEnabled) return list;
        list.Add(new JsonObject { [CapKey] = CapEntry(sessionId) });
        return list;
    }

    public static JsonObject CapEntry(string sessionId)
    {
        // A missing session id or store yields a fresh empty state, so the entry is still sent
        // with an empty tabs array.
        SidePanelState state = string.IsNullOrEmpty(sessionId) || SidePanelRouter.Store == null
            ? new SidePanelState()
            : SidePanelRouter.Store.State(PanelOwner.Session(sessionId));
        return new JsonObject
        {
            ["v"] = CapVersion,
            ["tabs"] = CapTabs(state, ApiBaseUrl()),
        };
    }

    /// <summary>
    /// Each tab becomes five fields, and "active" is true only for the tab whose Id equals
    /// state.ActiveId.
    /// </summary>
    public static JsonArray CapTabs(SidePanelState state, string apiBaseUrl) =>
        new(state.Tabs.Select(t => (JsonNode)new JsonObject
        {
            ["id"] = t.Id,
            ["kind"] = SidePanelKindInfo.Name(t.Kind),
            ["origin"] = t.OriginLabel(apiBaseUrl),
            ["title"] = t.DisplayTitle,
            ["active"] = t.Id == state.ActiveId,
        }).ToArray());

    public static string Describe(JsonArray caps)
    {
        // Takes the first object in the list whose side_panel value is an object with a tabs
        // array; if there is none, it returns the fixed absence string.
        if (caps.OfType<JsonObject>().Select(o => o[CapKey]).OfType<JsonObject>().FirstOrDefault()?["tabs"]
                is not JsonArray tabs)
            return "side_panel=缺席";
        // Produces text like "side_panel v=1 tabs=2 [id1:kind/origin*,id2:kind/origin]", with "*"
        // marking the tab whose active flag is boolean true; the v shown is the local constant,
        // not read from caps.
        return $"side_panel v={CapVersion} tabs={tabs.Count} [" +
               string.Join(",", tabs.OfType<JsonObject>().Select(t =>
                   $"{t["id"]}:{t["kind"]}/{t["origin"]}" +
                   (t["active"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out bool a) && a ? "*" : ""))) + "]";
    }

    public sealed record OpenTabRequest(
        string Key, SidePanelKind Kind, string Url, string Title, bool Activate, string SessionId);

    /// <summary>
    /// Returns either a request or a refusal, never both. The checks run in this order: required
    /// strings, then optional title and activate types, then kind, then key prefix, then origin. A
    /// payload with both a bad key and an unknown kind is therefore refused as InvalidPayload.
    /// </summary>
    public static (OpenTabRequest request, Reason? refusal) ParseOpenTab(
        IReadOnlyDictionary<string, JsonElement> p, string apiBaseUrl)
    {
        // key, kind and url must be non-empty JSON strings, and key is capped at 512 characters.
        if (!Str(p, "key", out string key) || key.Length == 0 || key.Length > 512 ||
            !Str(p, "kind", out string kindRaw) || kindRaw.Length == 0 ||
            !Str(p, "url", out string url) || url.Length == 0)
            return (null, Reason.InvalidPayload);

        string title = "";
        if (p.TryGetValue("title", out JsonElement t))
        {
            if (t.ValueKind != JsonValueKind.String) return (null, Reason.InvalidPayload);
            title = t.GetString() ?? "";
        }

        // An absent activate means true, and a present non-boolean value is a refusal rather than
        // a default.
        bool activate = true;
        if (p.TryGetValue("activate", out JsonElement a))
        {
            if (a.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return (null, Reason.InvalidPayload);
            activate = a.GetBoolean();
        }

        SidePanelKind? kind = SidePanelKindInfo.Parse(kindRaw);
        if (kind is not { } known || !DispatchableKinds.Contains(known)) return (null, Reason.UnsupportedKind);

        string prefix = SidePanelKindInfo.Name(known) + ":";
        // The key must begin with the kind's name plus ":" and contain something after it, so a
        // key equal to the bare prefix is refused.
        if (!key.StartsWith(prefix, StringComparison.Ordinal) || key.Length <= prefix.Length)
            return (null, Reason.InvalidPayload);

        // CloudPc tabs need a cloud-PC view URL, while other kinds pass with any origin class
        // except Other.
        bool originOk = known == SidePanelKind.CloudPc
            ? PanelOriginPolicy.IsCloudPcViewUrl(url, apiBaseUrl)
            : PanelOriginPolicy.Classify(url, apiBaseUrl) != PanelOrigin.Other;
        if (!originOk) return (null, Reason.UntrustedOrigin);

        // A missing, non-string or empty session_id becomes null, leaving OpenTab to fall back to
        // the host's current session.
        string sessionId = Str(p, "session_id", out string s) && s.Length > 0 ? s : null;
        return (new OpenTabRequest(key, known, url, title, activate, sessionId), null);
    }

    public static JsonObject OpenedReceipt(string tabId, bool foreground) =>
        new()
        {
            ["ok"] = true, ["opened"] = true, ["tab_id"] = tabId, ["foreground"] = foreground,
        };

    public static JsonObject NotOpenedReceipt(Reason reason) =>
        new()
        {
            ["ok"] = false, ["opened"] = false, ["reason"] = ReasonInfo.Name(reason),
            ["error"] = "open_panel_tab 未打开（" + ReasonInfo.Name(reason) + "）：服务端派发动作，不要重试",
        };

    public static JsonObject ClosedReceipt() =>
        new() { ["ok"] = true, ["closed"] = true };

    public static JsonObject NotClosedReceipt(Reason reason) =>
        new()
        {
            ["ok"] = false, ["closed"] = false, ["reason"] = ReasonInfo.Name(reason),
            ["error"] = "close_panel_tab 未关闭（" + ReasonInfo.Name(reason) + "）",
        };

    /// <summary>
    /// An unknown action gets ok=false with an error but no reason field, unlike the typed
    /// receipts.
    /// </summary>
    public static JsonObject Handle(string action, IReadOnlyDictionary<string, JsonElement> p) =>
        action switch
        {
            OpenTabAction => OpenTab(p),
            CloseTabAction => CloseTab(p),
            _ => new JsonObject { ["ok"] = false, ["error"] = "unknown side panel action " + action },
        };

    public static JsonObject OpenTab(IReadOnlyDictionary<string, JsonElement> p)
    {
        if (!IsEnabled)
        {
            SidePanelRouter.Host?.Log("open_panel_tab：容器闸关着，回 no_side_panel", true);
            return NotOpenedReceipt(Reason.NoSidePanel);
        }
        (OpenTabRequest req, Reason? refusal) = ParseOpenTab(p, ApiBaseUrl());
        if (req == null)
        {
            // Because parsing failed, the key and the scrubbed URL are re-read from the raw
            // payload, and "nil" is logged when they are absent.
            SidePanelRouter.Host?.Log(
                $"open_panel_tab 拒绝：{ReasonInfo.Name(refusal!.Value)} key={(Str(p, "key", out string kk) ? kk : "nil")} " +
                $"url={SidePanelRouter.Scrub(Str(p, "url", out string ku) ? ku : null)}", true);
            return NotOpenedReceipt(refusal!.Value);
        }

        JsonObject receipt = null;
        RunOnUi(() =>
        {
            ISidePanelHost host = SidePanelRouter.Host;
            (string sessionId, bool switched) = SelfHostedReport.Place(req.SessionId, host?.CurrentSessionId);
            if (string.IsNullOrEmpty(sessionId))
            {
                host?.Log("open_panel_tab：没有可挂的会话（帧没带、当前也没有）", true);
                receipt = NotOpenedReceipt(Reason.InvalidPayload);
                return;
            }
            PanelOwner owner = PanelOwner.Session(sessionId);

            string bfpToken = PanelOriginPolicy.IsBfpApp(req.Url) ? BfpToken() : null;
            string title = req.Title.Length > 0 ? req.Title :
                req.Kind == SidePanelKind.Report ? "报告页" :
                req.Kind == SidePanelKind.CloudPc ? "云电脑" :
                Uri.TryCreate(req.Url, UriKind.Absolute, out Uri pu) && pu.Host.Length > 0 ? pu.Host : "网页";
            // A null upsert result is reported as NoSidePanel, not as a payload error.
            SidePanelState.UpsertResult r = SidePanelRouter.OpenServerTab(
                owner, req.Key, req.Kind, req.Url, title, bfpToken, req.Activate);
            if (r == null)
            {
                receipt = NotOpenedReceipt(Reason.NoSidePanel);
                return;
            }
            SidePanelState state = SidePanelRouter.Store.State(owner);
            // Foreground is true only when Place switched sessions, the panel is showing and the
            // opened tab is the active one.
            bool foreground = switched && state.IsShowing && state.ActiveId == r.Id;
            receipt = OpenedReceipt(r.Id, foreground);
        });
        return receipt ?? NotOpenedReceipt(Reason.NoSidePanel);
    }

    public static JsonObject CloseTab(IReadOnlyDictionary<string, JsonElement> p)
    {
        // Unlike OpenTab, refusals here are not logged, except a missing tab inside the UI
        // callback.
        if (!IsEnabled) return NotClosedReceipt(Reason.NoSidePanel);
        if (!Str(p, "key", out string key) || key.Length == 0) return NotClosedReceipt(Reason.InvalidPayload);
        string requested = Str(p, "session_id", out string s) && s.Length > 0 ? s : null;

        JsonObject receipt = null;
        RunOnUi(() =>
        {
            // Without a session_id in the payload, the current session is read at UI time, not at
            // parse time.
            string sessionId = requested ?? SidePanelRouter.Host?.CurrentSessionId;
            // A missing session or store is reported as TabNotFound rather than NoSidePanel.
            if (string.IsNullOrEmpty(sessionId) || SidePanelRouter.Store == null)
            {
                receipt = NotClosedReceipt(Reason.TabNotFound);
                return;
            }
            PanelOwner owner = PanelOwner.Session(sessionId);
            // The tab is found by its server key, but SidePanelRouter.CloseTab is given the tab's
            // Id.
            SidePanelTab tab = SidePanelRouter.Store.State(owner).TabByKey(key);
            if (tab == null)
            {
                SidePanelRouter.Host?.Log("close_panel_tab：" + owner.StorageKey + " 没有 key=" + key, false);
                receipt = NotClosedReceipt(Reason.TabNotFound);
                return;
            }
            SidePanelRouter.CloseTab(owner, tab.Id);
            receipt = ClosedReceipt();
        });
        return receipt ?? NotClosedReceipt(Reason.NoSidePanel);
    }

    /// <summary>
    /// ReasonInfo.Name turns these into the "reason" strings of receipts and refusals.
    /// </summary>
    public enum Reason
    {
        UntrustedOrigin,
        NoSidePanel,
        TabLimit,
        UnsupportedKind,
        InvalidPayload,
        TabNotFound,
        TabNotWeb,
        OriginIsolation,
    }

    /// <summary>
    /// Legacy means the gate is off, None means no web tab is available, Refuse carries a Reason,
    /// and Tab names a concrete owner and tab.
    /// </summary>
    public enum WebTargetKind { Legacy, None, Refuse, Tab }

    /// <summary>
    /// Owner and TabId are set only by At, and Refusal only by Refused.
    /// </summary>
    public readonly record struct WebTarget(
        WebTargetKind Kind, PanelOwner? Owner = null, string TabId = null, Reason? Refusal = null)
    {
        public static readonly WebTarget Legacy = new(WebTargetKind.Legacy);
        public static readonly WebTarget None = new(WebTargetKind.None);
        public static WebTarget Refused(Reason r) => new(WebTargetKind.Refuse, Refusal: r);
        public static WebTarget At(PanelOwner o, string id) => new(WebTargetKind.Tab, o, id);
    }

    /// <summary>
    /// An explicit non-null tab_id must be a string naming an existing web tab; a number is refused
    /// as TabNotFound. Otherwise the web tab with the highest ActivatedSeq wins, so of tabs with
    /// seq 3 and 7 the 7 is picked.
    /// </summary>
    public static WebTarget PickWebTab(SidePanelState state, PanelOwner owner, JsonElement? tabId)
    {
        if (tabId is JsonElement id && id.ValueKind != JsonValueKind.Null)
        {
            SidePanelTab t = id.ValueKind == JsonValueKind.String ? state.TabById(id.GetString()) : null;
            if (t == null) return WebTarget.Refused(Reason.TabNotFound);
            if (t.Kind != SidePanelKind.Web) return WebTarget.Refused(Reason.TabNotWeb);
            return WebTarget.At(owner, t.Id);
        }
        SidePanelTab active = state.Tabs.Where(t => t.Kind == SidePanelKind.Web)
            .OrderByDescending(t => t.ActivatedSeq).FirstOrDefault();
        return active != null ? WebTarget.At(owner, active.Id) : WebTarget.None;
    }

    /// <summary>
    /// A non-empty session_id wins; otherwise the host's current owner is used, which may be null.
    /// </summary>
    public static PanelOwner? OwnerFor(IReadOnlyDictionary<string, JsonElement> p) =>
        Str(p, "session_id", out string s) && s.Length > 0
            ? PanelOwner.Session(s)
            : SidePanelRouter.Host?.CurrentOwner;

    public static WebTarget ResolveWebTarget(IReadOnlyDictionary<string, JsonElement> p)
    {
        if (!IsEnabled) return WebTarget.Legacy;
        JsonElement raw = p.TryGetValue("tab_id", out JsonElement r) ? r : default;
        // Keeps an absent tab_id (null) separate from a present JSON null, which PickWebTab treats
        // the same as absent.
        JsonElement? tabId = p.ContainsKey("tab_id") ? raw : null;
        // With no owner or store, an explicit tab_id is refused and an absent one yields None.
        if (OwnerFor(p) is not { } owner || SidePanelRouter.Store == null)
            return tabId is JsonElement id && id.ValueKind != JsonValueKind.Null ? WebTarget.Refused(Reason.TabNotFound) : WebTarget.None;
        return PickWebTab(SidePanelRouter.Store.State(owner), owner, tabId);
    }

    public static JsonObject WebviewRefusal(Reason reason, string action) =>
        new()
        {
            ["ok"] = false,
            ["reason"] = ReasonInfo.Name(reason),
            ["error"] = action + "：" + (reason == Reason.TabNotWeb
                ? "tab_id 指向的不是网页 tab（只有 kind=web 能被 webview_* 操作）"
                : "tab_id 不在本会话"),
        };

    /// <summary>
    /// Mutates and returns the same dictionary, adding tab_id only when it is non-null and reloaded
    /// only when it is true.
    /// </summary>
    public static Dictionary<string, object> Decorate(Dictionary<string, object> d, string tabId, bool reloaded)
    {
        if (tabId != null) d["tab_id"] = tabId;
        if (reloaded) d["reloaded"] = true;
        return d;
    }

    /// <summary>
    /// A null return tells the caller to navigate normally. A non-null return means the URL was
    /// opened in a new isolated tab instead, leaving the targeted tab untouched.
    /// </summary>
    public static JsonObject NavigateAcrossTiers(IReadOnlyDictionary<string, JsonElement> p, string url)
    {
        if (!IsEnabled || SidePanelRouter.Store == null) return null;
        WebTarget target = ResolveWebTarget(p);
        if (target.Kind != WebTargetKind.Tab) return null;
        PanelOwner owner = target.Owner.Value;
        SidePanelTab tab = SidePanelRouter.Store.State(owner).TabById(target.TabId);
        if (tab == null) return null;

        // Despite its name, this local holds the API base URL used for the tier comparisons.
        string state = ApiBaseUrl();
        if (!PanelNavigationPolicy.NeedsIsolation(tab.Tier(state), url, state)) return null;

        // The isolated tab opens without being activated, and a null id falls back to normal
        // navigation.
        string id = SidePanelRouter.OpenIsolated(owner, url, tab.Id, activate: false);
        if (id == null) return null;
        SidePanelRouter.Host?.Log(
            $"webview_navigate 跨档（{PanelOriginTierInfo.Name(tab.Tier(state))} → {PanelOriginTierInfo.Name(PanelOriginPolicy.Tier(url, state))}）：" +
            $"tab {tab.Id} 不动，新开 third_party tab {id} url={SidePanelRouter.Scrub(url)}", false);
        return new()
        {
            ["ok"] = true,
            ["navigating"] = url,
            ["tab_id"] = id,
            ["moved_to_new_tab"] = true,
            ["reason"] = ReasonInfo.Name(Reason.OriginIsolation),
        };
    }

    /// <summary>
    /// On failure value is "", and true is returned for any JSON string including an empty one,
    /// which is why callers also check Length.
    /// </summary>
    internal static bool Str(IReadOnlyDictionary<string, JsonElement> p, string name, out string value)
    {
        value = "";
        if (!p.TryGetValue(name, out JsonElement v) || v.ValueKind != JsonValueKind.String) return false;
        value = v.GetString() ?? "";
        return true;
    }
}
