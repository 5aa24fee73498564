/*
 * Turns a bridge command's tab_id into a WebView2 lease. Acquire first resolves the target on the
 * UI dispatcher, which yields a legacy, empty, refused or per-tab lease. For a per-tab lease it
 * raises the shared per-tab operation count, pins the pool slot, and recreates a missing webview.
 * It then blocks the caller, outside the dispatcher, for up to 15 seconds while that webview
 * loads. Dispose reverses the count and the pin on the dispatcher, and the operating indicator
 * goes out only after a short linger with no new borrower.
 */
using System.Text.Json;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Wpf;
using static AIAssistantClient.Services.SidePanelProtocol;

namespace AIAssistantClient.Views.SidePanel
{
    /// <summary>把 js 桥指令（<c>tab_id</c> 参数）解析成落脚的 WebView2。
    ///
    /// 解析 → 失败就拒收（把 <see cref="Refusal"/> 回给发起方，带工具名和 tab，只进日志）。
    ///
    /// 解析为旧版语义时落脚 <c>WebViewRegistry.CurrentWebView</c>（可能为 null）。
    ///
    /// 「卸载」= 池里没有这张 tab 的 webview：先建并按 url 加载 → 等加载完成 → 再执行。
    /// 等 15 秒还没加载完就照样执行。
    ///
    /// webview 引用用 <c>Dispatcher.Invoke</c> 现取；加载等待在 Dispatcher 之外做。</summary>
    internal sealed class SidePanelWebLease : IDisposable
    {
        public WebView2?           Web      { get; private init; }
        public string?             TabId    { get; private init; }  // 解析出的点：有它才有「操作归还」这件事
        public PanelOwner?         Owner    { get; private init; }
        /// <summary>从池里拉起来的（刚建/刚重载）——填进回执上的 <c>tab_reloaded</c>。</summary>
        public bool                Reloaded { get; private init; }
        /// <summary>
        /// Non-null only for a Refuse resolution or when the resolved tab is not in the store.
        /// </summary>
        public Reason?             Refusal  { get; private init; }
        public bool                IsLegacy { get; private init; }

        /// <summary>解析 → 取 webview → 摘下的先建/重载 → 「AI 正在操作」标记。</summary>
        public static SidePanelWebLease Acquire(IReadOnlyDictionary<string, JsonElement> p, string action)
        {
            // Each dispatcher call here is a synchronous Invoke, so Acquire waits for each UI step
            // before continuing.
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            var target = WebTarget.Legacy;
            dispatcher.Invoke(() => target = ResolveWebTarget(p));    // 纯路由推导，毫秒级

            switch (target.Kind)
            {
                case WebTargetKind.Legacy:
                    WebView2? legacy = null;
                    dispatcher.Invoke(() => legacy = WebViewRegistry.Shared.CurrentWebView);  // 按旧版语义，可能 null
                    return new SidePanelWebLease { Web = legacy, IsLegacy = true };
                case WebTargetKind.None:
                    // An empty lease has no Web, no Refusal and no TabId, so Dispose has nothing
                    // to release.
                    return new SidePanelWebLease();                                          // 软失败
                case WebTargetKind.Refuse:
                    Logger.Warn($"[NativeAPI] {action} 拒绝：{ReasonInfo.Name(target.Refusal!.Value)}" +
                                $" tab_id={(p.TryGetValue("tab_id", out var t) ? t.ToString() : "nil")}");
                    return new SidePanelWebLease { Refusal = target.Refusal };
                default: break;
            }

            // Only the per-tab kind reaches this point, so Owner and TabId are expected to be set.
            var owner = target.Owner!.Value;
            var id = target.TabId!;
            // Set by a one-shot navigation handler on the UI thread and waited on after Invoke
            // returns, so the dispatcher is never blocked by the wait.
            var loaded = new ManualResetEventSlim(false);
            SidePanelWebLease? lease = null;
            dispatcher.Invoke(() =>
            {
                // A missing store and a missing tab both produce TabNotFound. BeginOperation has
                // not run yet, so nothing needs undoing.
                var tab = SidePanelRouter.Store?.State(owner).TabById(id);
                if (tab == null)
                {
                    lease = new SidePanelWebLease { Refusal = Reason.TabNotFound }; return;
                }
                // The indicator lights before recreation and loading, so it covers the reload wait
                // too.
                BeginOperation(owner, id);    // 摘下 / 等加载都是等待，先亮灯
                var pool = SidePanelWebViewPool.Shared;
                var reloaded = false;
                var slot = pool.SlotOf(id);
                if (slot == null)
                {
                    slot = pool.GetOrCreate(tab);
                    // If the pool cannot build a slot (no deps, no bridge, or no owner), the count
                    // and pin are undone immediately and an empty lease is returned.
                    if (slot == null) { EndOperation(owner, id); lease = new SidePanelWebLease(); return; }
                    reloaded = true;
                    Action? onLoaded = null;
                    // The handler removes itself, so it fires once. It is declared as null first
                    // so the lambda can refer to itself.
                    onLoaded = () => { slot.Web.NavigationCompletedUi -= onLoaded; loaded.Set(); };
                    slot.Web.NavigationCompletedUi += onLoaded;
                    // Mount runs before EnsureLoaded because the webview must be in the window
                    // tree for NavigationCompleted to arrive.
                    pool.Mount(slot);                         // 先把 webview 托住（不然等不到 NavigationCompleted）
                    pool.EnsureLoaded(slot, tab);
                    Logger.Info($"[NativeAPI] {action}：tab {id} 已卸载，先按 url 重载再执行");
                }
                // A slot already in the pool keeps Reloaded false, so Acquire skips the load wait.
                lease = new SidePanelWebLease { Web = slot.Web.Web, TabId = id, Owner = owner, Reloaded = reloaded };
            });
            // The wait applies only to a recreated webview. A timeout is just logged, and the
            // lease is still returned.
            if (lease != null && lease.Reloaded && !loaded.Wait(TimeSpan.FromSeconds(15)))
                Logger.Warn($"[NativeAPI] ⚠️ {action}：tab {id} 重载 15 秒没加载完，照样执行");
            return lease ?? new SidePanelWebLease();
        }

        /// <summary>
        /// Stamps the reply with this lease's TabId and reload flag; non-tab leases pass a null
        /// TabId.
        /// </summary>
        public Dictionary<string, object> Decorate(Dictionary<string, object> d)
            => SidePanelProtocol.Decorate(d, TabId, Reloaded);

        /// <summary>「AI 正在操作」可重叠：按 tab 做<b>引用计数</b>，全部归还才灭灯，
        /// 灭灯前再等 <see cref="AiMarkLinger"/>，期间又有人借用就不灭。必须在 Dispatcher 线程调用。</summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Operating = new(StringComparer.Ordinal);
        /// <summary>
        /// How long the indicator stays on after the last borrower returns.
        /// </summary>
        private static readonly TimeSpan AiMarkLinger = TimeSpan.FromSeconds(1.5);

        private static void BeginOperation(PanelOwner owner, string tabId)
        {
            // Example: two overlapping Acquire calls on the same tab give a count of 2, and only
            // the first turns the indicator on.
            Operating[tabId] = (Operating.TryGetValue(tabId, out var n) ? n : 0) + 1;
            // Each Begin pins once and each End unpins once, so the pool's pin count follows the
            // operating count.
            SidePanelWebViewPool.Shared.Pin(tabId);   // 操作期间不驱逐，EndOperation 再取消
            if (Operating[tabId] == 1)
            {
                SidePanelRouter.SetAiOperating(owner, tabId, true);
                Logger.Info("[SidePanel] AI 正在操作 tab=" + tabId + " 圆点亮");
            }
        }

        private static void EndOperation(PanelOwner owner, string tabId)
        {
            SidePanelWebViewPool.Shared.Unpin(tabId);
            // A missing entry counts as 1, so an unmatched End removes the entry and starts the
            // clear. Example: a count of 2 becomes 1 and the indicator stays on.
            var n = (Operating.TryGetValue(tabId, out var c) ? c : 1) - 1;
            if (n > 0) { Operating[tabId] = n; return; }
            Operating.Remove(tabId);
            // Started without awaiting. Because it begins on the dispatcher, the delayed part
            // resumes there too.
            LingerThenClearAsync(owner, tabId);
        }

        private static async System.Threading.Tasks.Task LingerThenClearAsync(PanelOwner owner, string tabId)
        {
            await System.Threading.Tasks.Task.Delay(AiMarkLinger);
            // A Begin during the delay re-adds the key, and that borrower's own End will schedule
            // the clear.
            if (Operating.ContainsKey(tabId)) return;   // 余辉期间又有人摘下——归还方灭灯
            SidePanelRouter.SetAiOperating(owner, tabId, false);
            Logger.Info("[SidePanel] AI 操作结束 tab=" + tabId + " 圆点灭");
        }

        public void Dispose()
        {
            // _released makes Dispose idempotent. Leases without a tab and owner never called
            // BeginOperation.
            if (_released || TabId == null || Owner == null) return;   // legacy / 拒绝 / None：没什么要归还
            _released = true;
            var owner = Owner.Value;                         // 状态灯按借用时的 owner 亮灭，不看消费时的 CurrentOwner
            var id = TabId;
            // InvokeAsync lets Dispose run from any thread without blocking, while still keeping
            // the operating dictionary on the dispatcher thread.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() => EndOperation(owner, id));
        }
        private bool _released;
    }
}
