/*
 * Routes every side-panel entry through one static router to the store: reports, files, web tabs,
 * tab moves and closes, and session, tenant and logout changes. Each public entry first checks the
 * feature gate and that Store is set. It then picks a PanelOwner, calls the store, logs through
 * Host, and calls AfterChange so that Changed fires with false. Tenant reload and logout first
 * push a bridge event and then raise Changed with true. Nothing works until Configure has set
 * Store. ClosingTabs and ClosingGroups are shared static sets that keep async closes from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>reason 枚举的叫法。</summary>
public static class ReasonInfo
{
    /// <summary>
    /// Maps each reason to its snake_case wire name; any value not listed here falls through to
    /// "origin_isolation".
    /// </summary>
    public static string Name(this SidePanelProtocol.Reason r) => r switch
    {
        SidePanelProtocol.Reason.UntrustedOrigin => "untrusted_origin",
        SidePanelProtocol.Reason.NoSidePanel => "no_side_panel",
        SidePanelProtocol.Reason.TabLimit => "tab_limit",
        SidePanelProtocol.Reason.UnsupportedKind => "unsupported_kind",
        SidePanelProtocol.Reason.InvalidPayload => "invalid_payload",
        SidePanelProtocol.Reason.TabNotFound => "tab_not_found",
        SidePanelProtocol.Reason.TabNotWeb => "tab_not_web",
        _ => "origin_isolation"
    };
}

/// <summary>副面板的入口总控，所有入口都经过这里调 <see cref="SidePanelStore"/>。
/// 每个 UI 事件的归属者（<see cref="PanelOwner"/>）在这里定。</summary>
public static class SidePanelRouter
{
    /// <summary>仓库。null 即整个面板关闭。</summary>
    public static SidePanelStore Store { get; private set; }

    /// <summary>UI 那一侧。</summary>
    public static ISidePanelHost Host { get; private set; }

    /// <summary>当前归属者。宿主没有交代时连仓库都不碰。</summary>
    static PanelOwner? CurrentOwner => Host?.CurrentOwner;

    /// <summary>
    /// Sets both references with no check, so passing a null store makes every entry below return
    /// its do-nothing default.
    /// </summary>
    public static void Configure(SidePanelStore store, ISidePanelHost host)
    {
        Store = store;
        Host = host;
    }

    /// <summary>内容可能变了，UI 这一侧重新看一遍。</summary>
    public static event Action<bool> Changed;

    /// <summary>推给页面的桥事件。参数是 (事件类型, tabId)。</summary>
    public static event Action<string, string> BridgeEvent;

    // ---------------------------------------------------------------- 报告

    /// <summary>报告出来了（guid-ready）。</summary>
    public static void PlaceReport(string targetSessionId, string url, string title, string bfpToken)
    {
        // The owner is always the named session, whichever session is on screen;
        // foreground/background is only computed for the log, and Created picks "新开" versus "刷新"
        // there.
        if (!SidePanelFeature.IsEnabled || Store == null) return;

        // With no session to attach to, the report is dropped and logged with the error flag
        // rather than attached elsewhere.
        if (string.IsNullOrEmpty(targetSessionId))
        {
            Host?.Log("报告没有可挂的会话（未点名、当前也没有），不开 url=" + Scrub(url), true);
            return;
        }

        var owner = PanelOwner.Session(targetSessionId);
        var res = Store.Open(owner, SidePanelKeys.Report(targetSessionId), SidePanelKind.Report,
            url, title, SidePanelOpener.Server, bfpToken, activate: true);
        Host?.Log($"报告 → {owner.StorageKey} tab={res.Id} {(res.Created ? "新开" : "刷新")} " +
                  $"place={(targetSessionId == Host?.CurrentSessionId ? "foreground" : "background")}");
        AfterChange();
    }

    public static void CloseReport(string sessionId)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        // An empty sessionId falls back to the session on screen; Changed is raised even when
        // there was no report tab to close.
        var sid = string.IsNullOrEmpty(sessionId) ? Host?.CurrentSessionId : sessionId;
        if (string.IsNullOrEmpty(sid)) return;
        var tab = Store.CloseKey(PanelOwner.Session(sid), SidePanelKeys.Report(sid));
        if (tab != null) Host?.Log("关报告 s:" + sid + " tab=" + tab.Id);
        AfterChange();
    }

    // ---------------------------------------------------------------- 会话

    public static void DidSwitchSession(string sid)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || string.IsNullOrEmpty(sid)) return;
        // ValidateLiveOwnership returns a message only when it finds something to report; that is
        // logged as an error before the session is touched as active.
        var differential = Store.ValidateLiveOwnership(sid);
        if (differential != null) Host?.Log(differential, true);
        Store.TouchActive(PanelOwner.Session(sid));
        AfterChange();
    }

    /// <summary>在那个会话里用本机 Excel 打开了文件。</summary>
    public static void SyncSessionExcel(string sid, string path)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || string.IsNullOrEmpty(sid)) return;
        Store.SyncSessionExcel(sid, path);
        AfterChange();
    }

    public static void ReloadForTenant(string tenant)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        // The bridge event goes out before the store reloads, so the page hears of the tenant
        // change before the panel content is replaced; resetPool true then tells the UI to rebuild
        // its pool.
        PushBridgeEvent("tenantChanged", null);
        Store.Reload(tenant);
        Raise(resetPool: true);
    }

    public static void ClearForLogout()
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        // Same order as the tenant reload: the page is told first, then every owner's tabs are
        // cleared.
        PushBridgeEvent("authRevoked", null);
        Store.ClearAll();
        Raise(resetPool: true);
    }

    // ---------------------------------------------------------------- 文件

    /// <summary>左下文件区双击。归属者是荧幕前的那个，工作目录也按它判。
    /// 返回 false 表示没有开，由 UI 走旧的内置 Excel。</summary>
    public static bool OpenFile(string fullPath)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return false;
        // The owner comes from the host's current context; with none, false makes the UI fall back
        // to the built-in Excel.
        if (CurrentOwner is not { } owner)
        {
            Host?.Log("文件预览不开：此刻没有归属者（不在会话也不在项目里） file=" + SidePanelPaths.FileName(fullPath));
            return false;
        }
        // Only files under the host's ContextFolder open here; anything else also returns false
        // for the fallback.
        if (!SidePanelPaths.Contains(fullPath, Host?.ContextFolder))
        {
            Host?.Log("文件预览不开：不在 " + owner.StorageKey + " 的工作目录里 file=" + SidePanelPaths.FileName(fullPath));
            return false;
        }
        OpenFile(fullPath, owner);
        return true;
    }

    /// <summary>显式归属。操作它自己的条在激活它的那一刻正身处另一个上下文，不能按屏幕判。</summary>
    public static void OpenFile(string fullPath, PanelOwner owner)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        // The path is standardized once and used for both key and url, so CloseFile and
        // IsPreviewing, which standardize too, produce the same file key.
        var p = SidePanelPaths.Standardize(fullPath);
        var res = Store.Open(owner, SidePanelKeys.File(p), SidePanelKind.File,
            p, SidePanelPaths.FileName(p), SidePanelOpener.User, null, activate: true);
        Host?.Log($"文件 → {owner.StorageKey} tab={res.Id} {(res.Created ? "新开" : "激活")} {SidePanelPaths.FileName(p)}");
        AfterChange();
    }

    public static void CloseFile(string? path = null)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || CurrentOwner is not { } owner) return;
        // A null path means "the active tab, if it is a file"; otherwise the key is built from the
        // standardized path. The close then goes through CloseTab, so the BeforeCloseFile save
        // hook still runs.
        var key = path == null
            ? (Store.State(owner).ActiveTab is { Kind: SidePanelKind.File } t ? t.Key : null)
            : SidePanelKeys.File(SidePanelPaths.Standardize(path));
        if (key == null) return;
        var tab = Store.State(owner).TabByKey(key);
        if (tab != null) CloseTab(owner, tab.Id);
    }

    public static bool IsPreviewing(string path)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || CurrentOwner is not { } owner) return false;
        var st = Store.State(owner);
        // True only when the container is showing and its active tab is this exact file; a file
        // open in a background tab returns false.
        return st.IsShowing
            && st.ActiveTab?.Key == SidePanelKeys.File(SidePanelPaths.Standardize(path));
    }

    /// <summary>当前显示的文件页，没有则 null。给左下文件区标蓝用。</summary>
    public static string VisibleFilePath()
    {
        if (!SidePanelFeature.IsEnabled || Store == null || CurrentOwner is not { } owner) return null;
        if (!Store.State(owner).IsShowing) return null;
        return Store.ActiveFilePath(owner);
    }

    // ---------------------------------------------------------------- 网页

    /// <summary>人主动开网页——市场、"在页内打开"。</summary>
    public static void OpenWeb(string url, string title)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        if (CurrentOwner is not { } owner)
        {
            Host?.Log("网页 tab 不开：此刻没有归属者");
            return;
        }
        // Web keys are numbered per owner, so two owners can each have web:1.
        var key = NextWebKey(owner);
        var res = Store.Open(owner, key, SidePanelKind.Web, url, title, SidePanelOpener.User,
            null, activate: true);
        Host?.Log($"网页 → {owner.StorageKey} tab={res.Id} key={key} url={Scrub(url)}");
        AfterChange();
    }

    /// <summary>下一个 web:N。N 是该归属者现有 tab 里的最大值 + 1。</summary>
    public static string NextWebKey(PanelOwner owner)
    {
        // Keys that start with "web:" but have a non-numeric suffix, and all other kinds, count as
        // 0. Example: web:1, web:3 and a file tab give max 3 and return web:4. No tabs, or no
        // Store, gives web:1.
        var max = (Store?.State(owner).Tabs ?? Enumerable.Empty<SidePanelTab>())
            .Select(t => t.Key.StartsWith("web:", StringComparison.Ordinal)
                && int.TryParse(t.Key.AsSpan(4), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return SidePanelKeys.Web(max + 1);
    }

    /// <summary>运行中的网页自己开子页（window.open）。<paramref name="fromTabId"/> 标来源网页。
    ///
    /// <paramref name="activate"/> 缺省时按来源 tab 是否正被 AI 操作判：AI 在操作则开在后台。</summary>
    public static string OpenIsolated(PanelOwner owner, string url, string fromTabId,
        bool? activate = null)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return null;
        // An unknown or missing source tab counts as not AI-operating, so the new page opens in
        // front. The opener is User when in front and Server when in the background. The title is
        // the URL's host, or the fixed fallback when there is no host.
        var from = fromTabId == null ? null : Store.State(owner).TabById(fromTabId);
        var fg = activate ?? (!(from?.AiOperating ?? false));
        var key = NextWebKey(owner);
        var title = Uri.TryCreate(url, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host)
            ? u.Host : "网页";
        var res = Store.Open(owner, key, SidePanelKind.Web, url, title,
            fg ? SidePanelOpener.User : SidePanelOpener.Server, null, activate: fg, isolated: true);
        Host?.Log($"隔离 → {owner.StorageKey} 新 third_party tab={res.Id} key={key} from={fromTabId ?? "nil"} " +
                  $"activate={fg} url={Scrub(url)}");
        AfterChange();
        return res.Id;
    }

    /// <summary>助手命令入口。</summary>
    public static SidePanelState.UpsertResult OpenServerTab(PanelOwner owner, string key, SidePanelKind kind,
        string url, string title, string bfpToken, bool activate)
    {
        // Returns null when gated off, so callers must handle a null result; unlike OpenIsolated,
        // the key comes from the caller.
        if (!SidePanelFeature.IsEnabled || Store == null) return null;
        var res = Store.Open(owner, key, kind, url, title, SidePanelOpener.Server, bfpToken,
            activate, isolated: false);
        Host?.Log($"open_panel_tab → {owner.StorageKey} tab={res.Id} {(res.Created ? "新开" : "替换")} key={key} " +
                  $"activate={activate} url={Scrub(url)}");
        AfterChange();
        return res;
    }

    /// <summary>页面自己跳转了，把 tab 记的 url 跟上否则下次恢复是旧页。返回 false 表示没有更新。</summary>
    public static bool NoteNavigated(PanelOwner owner, string tabId, string url)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return false;
        // Only the stored url is updated; no Changed is raised, because nothing shown in the tab
        // bar depends on it here.
        if (!Store.UpdateUrl(owner, tabId, url)) return false;
        Host?.Log($"tab {tabId} 页面自己跳到 {Scrub(url)}，持久化 url 跟上");
        return true;
    }

    public static bool SetTitle(PanelOwner owner, string tabId, string title)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return false;
        // Returns true whenever the tab exists, even if the title was unchanged; Changed is raised
        // only when the store reports a real change.
        if (Store.State(owner).TabById(tabId) == null) return false;
        if (Store.SetTitle(owner, tabId, title)) AfterChange();
        return true;
    }

    public static void SetAiOperating(PanelOwner owner, string tabId, bool on)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        var tab = Store.State(owner).TabById(tabId);
        // Missing tab or no actual flip: nothing is written and no Changed is raised.
        if (tab == null || tab.AiOperating == on) return;
        Store.SetAiOperating(owner, tabId, on);
        AfterChange();
    }

    // ---------------------------------------------------------------- tab

    /// <summary>挪一下。delta -1 左 +1 右，按归属者的那一组挪。</summary>
    public static void MoveTab(PanelOwner owner, string id, int delta)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        var tabs = Store.State(owner).Tabs;
        // Example with three tabs: from 0 with delta -1 gives -1, and from 2 with delta +1 gives
        // 3; both are rejected, so moves never wrap.
        var from = tabs.FindIndex(t => t.Id == id);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= tabs.Count) return;
        Store.Move(owner, from, to);
        AfterChange();
    }

    /// <summary>拖拽排序。只在同一归属者内挪——store 不跨归属者。after 表示插到目标之后。</summary>
    public static void ReorderTab(PanelOwner owner, string id, string targetId, bool after)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || id == targetId) return;
        var tabs = Store.State(owner).Tabs;
        var from = tabs.FindIndex(t => t.Id == id);
        var rawTo = tabs.FindIndex(t => t.Id == targetId);
        if (from < 0 || rawTo < 0) return;
        // Converts "before/after target" into a final index after the moved tab is taken out. Tabs
        // A,B,C,D, moving A after C: from 0, rawTo 2, to 3, then 2, giving B,C,A,D. Moving D
        // before B: from 3, to 1 unchanged, giving A,D,B,C.
        var to = rawTo + (after ? 1 : 0);
        if (from < to) to--;
        if (from == to) return;
        Store.Move(owner, from, to);
        AfterChange();
    }

    public static void ActivateTab(PanelOwner owner, string id)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        // The old active id is read before activating. Bridge events fire only when the active tab
        // really changes, with "deactivated" before "activated"; Changed is raised either way.
        var oldActive = Store.State(owner).ActiveId;
        Store.Activate(owner, id);
        AfterChange();
        if (oldActive == id) return;
        if (oldActive != null) PushBridgeEvent("deactivated", oldActive);
        PushBridgeEvent("activated", id);
    }

    /// <summary>找这个 tab 属于谁。ID 全局唯一，归属者不在入参里——IPC 和删草稿只带 id。</summary>
    public static PanelOwner? OwnerOfTab(string id)
    {
        // Linear scan of every owner's state, returning the first that holds the id; null if none,
        // or if Store is unset.
        if (Store != null)
            foreach (var (owner, st) in Store.States)
                if (st.TabById(id) != null) return owner;
        return null;
    }

    /// <summary>把文件页挪到指定会话。id 用原值，这里只迁所有权。</summary>
    public static void TransferFileToSession(string id, string sessionId)
    {
        // If the id belongs to no owner, nothing moves and no Changed is raised.
        if (!SidePanelFeature.IsEnabled || Store == null || OwnerOfTab(id) is not { } from) return;
        Store.TransferFile(from, PanelOwner.Session(sessionId), id);
        AfterChange();
    }

    /// <summary>文件页被 Excel 另存为改过路径。见 <see cref="SidePanelStore.RebindFile"/>。</summary>
    public static void RebindFile(PanelOwner owner, string id, string path, string title)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        Store.RebindFile(owner, id, path, title);
        AfterChange();
    }

    /// <summary>关文件页之前由 UI 这一侧先存盘。参数是 (url, tabId)；
    /// 返回 false 表示存盘没成，取消关闭。</summary>
    public static Func<string, string, System.Threading.Tasks.Task<bool>> BeforeCloseFile { get; set; }

    /// <summary>操作它自己的条在关闭那一刻正身处另一个上下文，不能按屏幕判。</summary>
    public static void CloseTab(PanelOwner owner, string id) => _ = CloseTabAsync(owner, id);

    /// <summary>
    /// Tab ids with a close in flight; a second close on the same id fails instead of running
    /// twice.
    /// </summary>
    private static readonly HashSet<string> ClosingTabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Owners with a left/right close batch in flight.
    /// </summary>
    private static readonly HashSet<PanelOwner> ClosingGroups = new();

    public static async Task<bool> CloseTabAsync(PanelOwner owner, string id)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return false;
        // Store and tenant are captured before any await, so the checks after the save can tell
        // whether the panel was reloaded or cleared meanwhile.
        var store = Store;
        var tab0 = store.State(owner).TabById(id);
        var tenant = store.Tenant;
        // A tab that is already gone counts as closed, so batch closes carry on past it.
        if (tab0 == null) return true;
        var key = tab0.Key;
        var url = tab0.Url;
        if (!ClosingTabs.Add(id)) return false;
        try
        {
            // Only file tabs wait for the UI save hook; false from the hook cancels the close.
            if (tab0.Kind == SidePanelKind.File && BeforeCloseFile != null
                && !await BeforeCloseFile(url, id))
                return false;
            var current = store.State(owner).TabById(id);
            // After the await, the close is abandoned if the gate went off, Store was replaced,
            // the tenant changed, or the tab vanished or was rebound to another key or url. This
            // stops a stale close from removing something else.
            if (!SidePanelFeature.IsEnabled || !ReferenceEquals(Store, store)
                || store.Tenant != tenant || current == null
                || current.Key != key || current.Url != url)
                return false;
            var orphan = store.Close(owner, id);
            if (orphan != null)
                Host?.Log($"关 tab {owner.StorageKey} {orphan.Id}({SidePanelKindInfo.Name(orphan.Kind)})");
            AfterChange();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the hook or the store are logged and reported as a failed close;
            // finally always frees the id.
            Host?.Log("关闭标签失败：" + ex.Message, true);
            return false;
        }
        finally { ClosingTabs.Remove(id); }
    }

    /// <summary>关闭此标签左侧/右侧全部标签。同一所属面板一次只允许一出删除批次，直到批次实际结束。
    /// 串行 await：逐个关闭，哪一张关闭失败（比如存盘没成）就停在哪，不继续往下删。
    /// 全部关完后激活此标签。</summary>
    public static async Task CloseRelatedTabsAsync(PanelOwner owner, string id, bool rightOnly)
    {
        // A second batch for the same owner while one is running returns at once without doing
        // anything.
        if (!SidePanelFeature.IsEnabled || Store == null || !ClosingGroups.Add(owner)) return;
        var store = Store;
        try
        {
            var st = store.State(owner);
            var tenant = store.Tenant;
            if (st.TabById(id) == null) return;
            // The list of related ids is taken once before the loop. Each step re-checks that the
            // anchor tab, the store and the tenant are unchanged, and the first close that fails
            // ends the batch.
            foreach (var relatedId in st.RelatedTabIds(id, rightOnly))
            {
                var current = store.State(owner);
                if (!ReferenceEquals(Store, store) || current.TabById(id) == null || store.Tenant != tenant)
                    return;
                if (!await CloseTabAsync(owner, relatedId)) return;
            }
            // The anchor is activated only if it survived and the store and tenant are still the
            // ones the batch started with.
            if (ReferenceEquals(Store, store) && store.State(owner).TabById(id) != null
                && store.Tenant == tenant)
                ActivateTab(owner, id);
        }
        finally { ClosingGroups.Remove(owner); }
    }

    public static void SetVisible(PanelOwner owner, bool on)
    {
        if (!SidePanelFeature.IsEnabled || Store == null) return;
        Store.SetVisible(owner, on);
        AfterChange();
    }

    /// <summary>池调度：这个 tab 配不配持有 WebView。
    /// tab 是它归属者的激活 tab，或在保活集合里。</summary>
    public static bool MayHoldWebView(PanelOwner owner, string tabId)
    {
        // The active tab always qualifies; any other tab must be in the keep-alive set that
        // SidePanelKeepAlive computes over all owners.
        if (!SidePanelFeature.IsEnabled || Store == null) return false;
        var st = Store.State(owner);
        if (st.TabById(tabId) == null) return false;
        return st.ActiveId == tabId
            || SidePanelKeepAlive.AliveIds(Store.States, owner, 3).Contains(tabId);
    }

    /// <summary>调度要的两组东西一起拿：保活名单和全仓 tab id。</summary>
    public static (HashSet<string> Alive, HashSet<string> AllIds) PoolPlan()
    {
        if (!SidePanelFeature.IsEnabled || Store == null)
            return (new HashSet<string>(), new HashSet<string>());
        // States is read once so both sets come from the same snapshot. The keep-alive set is for
        // the current owner, which may be null, and all ids are compared ordinally.
        var states = Store.States;
        return (SidePanelKeepAlive.AliveIds(states, CurrentOwner, 3),
            states.Values.SelectMany(s => s.Tabs).Select(t => t.Id).ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>副面板容器本身是否展开。</summary>
    public static bool IsContainerShowing(PanelOwner? owner)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || owner is not { } o) return false;
        return Store.State(o).IsShowing;
    }

    /// <summary>副面板有 tab 但被折起来了。</summary>
    public static bool IsContainerCollapsed(PanelOwner? owner)
    {
        if (!SidePanelFeature.IsEnabled || Store == null || owner is not { } o) return false;
        var st = Store.State(o);
        // Collapsed means there are tabs but the container is hidden; an empty panel is never
        // reported as collapsed.
        return !st.IsEmpty && !st.Visible;
    }

    /// <summary>全量状态摘要，诊断用。</summary>
    public static string Summary(PanelOwner? owner)
    {
        // Gate off or no Store gives "gate=off", and no owner gives "owner=nil". Otherwise one
        // line such as "key visible=1 active=id tabs=2 [id:kind,id:kind]".
        if (!SidePanelFeature.IsEnabled || Store == null) return "gate=off";
        if (owner is not { } o) return "owner=nil";
        var st = Store.State(o);
        return $"{o.StorageKey} visible={(st.Visible ? 1 : 0)} active={st.ActiveId ?? "nil"} tabs={st.Tabs.Count} " +
               "[" + string.Join(",", st.Tabs.Select(t => t.Id + ":" + SidePanelKindInfo.Name(t.Kind))) + "]";
    }


    // ------------------------------------------------------------- 内部

    private static void AfterChange() => Raise(resetPool: false);

    private static void PushBridgeEvent(string type, string tabId)
    {
        // Listener exceptions are caught and logged so that the store change that follows still
        // happens.
        try { BridgeEvent?.Invoke(type, tabId); }
        catch (Exception ex) { Host?.Log("推桥事件 " + type + " 失败: " + ex.Message, true); }
    }

    private static void Raise(bool resetPool)
    {
        // Only the gate is checked here, not Store.
        if (!SidePanelFeature.IsEnabled) return;
        Changed?.Invoke(resetPool);
    }

    /// <summary>脱 token 后的 URL，落日志一律过这道。</summary>
    public static string Scrub(string url)
    {
        // Only scheme, host and path are kept, so query, fragment and port never reach the log. A
        // relative or invalid string logs as the placeholder.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "<非 URL>";
        var path = u.AbsolutePath;
        const string vp = "/api/native/cloud_pc/v/";
        var i = path.IndexOf(vp, StringComparison.Ordinal);
        // Everything after the cloud_pc/v/ prefix, further segments included, is cut to its first
        // 6 characters plus "...". Example: /api/native/cloud_pc/v/abcdefgh12 becomes
        // /api/native/cloud_pc/v/abcdef...; a rest of 6 characters or fewer stays whole.
        if (i >= 0)
        {
            var start = i + vp.Length;
            var rest = path[start..];
            path = path[..start] + (rest.Length > 6 ? rest[..6] + "..." : rest);
        }
        return u.Scheme + "://" + u.Host + path;
    }
}
