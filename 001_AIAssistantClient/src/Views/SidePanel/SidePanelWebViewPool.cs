/*
 * Keeps one webview per side-panel tab, keyed by tab id. GetOrCreate builds a WebView2 inside a
 * Grid host, wraps it in H5PanelWebView, and records the creating tier. EnsureLoaded navigates
 * only when rev, url or token differ from what the slot last loaded. Mount asks NeedsMount
 * subscribers to attach the host to the window tree. Every removal goes through Evict, which
 * notifies Evicting subscribers, detaches and disposes the webview. Reconcile uses the per-tab pin
 * counts to spare tabs in use, and RemoveAll clears both slots and pins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Views.SidePanel
{
    /// <summary>侧边预览 WebView2 池：每个标签页一个 webview。
    ///
    /// <para>释放只走 <see cref="Evict"/>（档变、<see cref="Reconcile"/>、<see cref="RemoveAll"/>）；
    /// <see cref="Pin"/> 住的标签在 <see cref="Reconcile"/> 里不驱逐。</para>
    ///
    /// <para>池自己的事件用 <see cref="PushEvent"/> 推给页面，只推给源档有桥的页面。</para>
    ///
    /// <para>池持有 webview，但挂不挂进窗口树由 <see cref="NeedsMount"/> 的订阅方决定，
    /// 所以 <see cref="EnsureLoaded"/> 与 <see cref="Mount"/> 分开。</para></summary>
    internal sealed class SidePanelWebViewPool
    {
        /// <summary>
        /// Per-tab pool entry that holds the webview, its Grid host, the tier it was created with,
        /// and the last loaded rev, url and token.
        /// </summary>
        internal sealed class Slot
        {
            public Slot(string tabId, H5PanelWebView web, Grid host, PanelOriginTier tier)
            { TabId = tabId; Web = web; Host = host; Tier = tier; }
            public string            TabId { get; }
            public PanelOriginTier   Tier  { get; }      // 建 webview 时的档（档变就换池，不就地改）
            public H5PanelWebView   Web   { get; }
            public Grid             Host  { get; }
            public int              LoadedRev   { get; set; } = -1;   // 已加载的 rev（-1=没加载过）
            public string?          LoadedUrl   { get; set; }         // 已加载的 url——不只签 rev
            public string?          LoadedToken { get; set; }         // 已加载的 token（url/rev 都不变时也得签它）
        }

        public static SidePanelWebViewPool Shared { get; } = new SidePanelWebViewPool();
        private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
        /// <summary>
        /// Pin count per tab id; an entry is removed when its count reaches zero.
        /// </summary>
        private readonly Dictionary<string, int> _pinned = new(StringComparer.Ordinal);

        /// <summary>建 webview 时取依赖的工厂（按 tab id）。</summary>
        public Func<string, H5PanelWebView.Deps>? DepsFactory { get; set; }
        public event Action<Slot>? Evicting;            // 摘除 webview 前通知
        public event Action<Slot>? NeedsMount;      // 把指定 webview 挂进窗口树

        /// <summary>池内面板共用的桥。</summary>
        public SidePanelBridgeHost? Bridge { get; set; }

        /// <summary>按 tab id 查池节点（没挂也查得到）。</summary>
        public Slot? SlotOf(string tabId) => _slots.TryGetValue(tabId, out var s) ? s : null;
        /// <summary>
        /// The dictionary's live key collection, so it changes as slots are created or evicted.
        /// </summary>
        public IReadOnlyCollection<string> HeldIds => _slots.Keys;

        public Slot? GetOrCreate(SidePanelTab tab)
        {
            // The tier is derived from the tab and the current API base URL, and is compared with
            // the slot's creating tier.
            var tier = tab.Tier(SidePanelProtocol.ApiBaseUrl());
            if (_slots.TryGetValue(tab.Id, out var existing))
            {
                // Same tier reuses the slot. A different tier evicts the slot and continues to
                // build a fresh one.
                if (existing.Tier == tier) return existing;
                // 档变：换池，旧节点摘掉。
                Evict(tab.Id, "档变了 " + PanelOriginTierInfo.Name(existing.Tier) + " → " + PanelOriginTierInfo.Name(tier));
            }
            // When this returns null after a tier change, the old slot is already gone.
            if (DepsFactory == null || Bridge == null) return null;   // 没有编排上下文就别建 webview
            // A tab not held by any owner's state gets no webview.
            if (OwnerOf(tab.Id) is not { } owner) return null;
            var wv = new WebView2();
            WebView2SharedEnvironment.Configure(wv);           // 先配环境再挂窗口树（配置须在初始化之前）
            var host = new Grid();
            host.Children.Add(wv);
            Slot? self = null;
            var ctx = new PanelContext(tab.Id, owner, tab.Kind, tier, Bridge,
                url => { if (self != null) self.LoadedUrl = url; SidePanelRouter.NoteNavigated(owner, tab.Id, url); });
            var created = new Slot(tab.Id, new H5PanelWebView(wv, DepsFactory(tab.Id), false, ctx), host, tier);
            self = created;
            // Overwrites by id. Any slot with a differing tier was already evicted above.
            _slots[tab.Id] = created;
            Logger.Info($"[SidePanel] 建 webview tab={tab.Id} kind={SidePanelKindInfo.Name(tab.Kind)} tier={PanelOriginTierInfo.Name(tier)}" +
                        $"{(tab.Isolated ? " isolated" : "")} 池内={_slots.Count}");
            return created;
        }

        // 在各 owner 的面板状态里找持有该标签的那个；找不到返回 null。
        private static PanelOwner? OwnerOf(string tabId)
        {
            var store = SidePanelRouter.Store;
            if (store == null) return null;
            // Returns the first owner in store enumeration order whose state holds the tab.
            foreach (var (owner, st) in store.States)
                if (st.TabById(tabId) != null) return owner;
            return null;
        }

        /// <summary>把池节点挂进窗口树（通过 <see cref="NeedsMount"/>）。<see cref="EnsureLoaded"/> 的固定拍档。</summary>
        public void Mount(Slot slot)
        {
            // Subscriber exceptions are logged, not rethrown. With no subscribers, nothing is
            // attached.
            try { NeedsMount?.Invoke(slot); }
            catch (Exception ex) { Logger.Warn("[SidePanel] 挂 webview 失败 tab=" + slot.TabId + ": " + ex.Message); }
        }

        // ── 保活引用计数：可重入，Unpin 到 0 才取消保活。
        public void Pin(string tabId)
        { _pinned.TryGetValue(tabId, out var n); _pinned[tabId] = n + 1; }
        public void Unpin(string tabId)
        {
            // Unpin on a tab that is not pinned is ignored.
            if (!_pinned.TryGetValue(tabId, out var n)) return;
            if (n > 1) _pinned[tabId] = n - 1; else _pinned.Remove(tabId);
        }

        /// <summary>把池自己的事件推给页面。<c>tabId</c> 为 null 时推给全部，否则只推那一张；
        /// 建时源档或当前源档没有桥的页面跳过。</summary>
        public void PushEvent(string type, string? tabId)
        {
            var script = SidePanelBridge.EventScript(type);
            // An event type with no script pushes nothing.
            if (script == null) return;
            // A given tabId that is not in the pool yields an empty target list.
            var targets = tabId != null ? (SlotOf(tabId) is { } one ? new List<Slot> { one } : new List<Slot>())
                                        : _slots.Values.ToList();
            foreach (var slot in targets)
            {
                var core = slot.Web.Web.CoreWebView2;
                // Skips webviews not yet initialized and slots whose creating tier has no bridge.
                if (core == null || !PanelOriginTierInfo.HasBridge(slot.Tier)) continue;
                try
                {
                    // Rechecks the current page source, so a page that navigated to a bridgeless
                    // origin does not get the event. The script is not awaited.
                    if (!PanelOriginTierInfo.HasBridge(PanelOriginPolicy.Tier(core.Source, SidePanelProtocol.ApiBaseUrl()))) continue;
                    _ = core.ExecuteScriptAsync(script);
                }
                catch (Exception ex) { Logger.Warn($"[SidePanel] 推桥事件 {type} 失败 tab={slot.TabId}: {ex.Message}"); }
            }
        }

        public void EnsureLoaded(Slot slot, SidePanelTab tab)
        {
            // All three values must match to skip. Example: same url and rev but a new token still
            // reloads.
            if (slot.LoadedRev == tab.Rev && slot.LoadedUrl == tab.Url && slot.LoadedToken == tab.BfpToken) return;
            // The values are recorded before navigating, so a repeat call during the load does not
            // navigate again.
            slot.LoadedRev = tab.Rev;
            slot.LoadedUrl = tab.Url;
            slot.LoadedToken = tab.BfpToken;
            Logger.Info($"[SidePanel] 加载 tab={tab.Id} rev={tab.Rev} url={SidePanelRouter.Scrub(tab.Url)}");
            slot.Web.NavigateAsync(tab.Url, tab.BfpToken);
        }

        /// <summary>每张池内面板注入深色主题。</summary>
        public void InjectDarkThemeAll()
        {
            // Runs on every pooled slot, mounted or not.
            foreach (var slot in _slots.Values) slot.Web.InjectDarkTheme();
        }

        /// <summary>按 <see cref="SidePanelPoolPlan.ToEvict"/> 的结果驱逐池内 webview。</summary>
        public void Reconcile(HashSet<string> alive, HashSet<string> existing)
        {
            // 钉住的标签交给 ToEvict 排除。
            foreach (var id in SidePanelPoolPlan.ToEvict(_slots.Keys.ToList(), alive, existing,
                                                         _pinned.Keys.ToHashSet(StringComparer.Ordinal)))
                Evict(id, alive.Contains(id) ? "已不在清单里" : "出了保活");
        }

        /// <summary>切租户 / 登出：所有 webview 必须摘——它们的页面建在上个租户的身份上。</summary>
        public void RemoveAll()
        {
            // Iterates over a copy of the keys because Evict removes from _slots.
            foreach (var id in _slots.Keys.ToList()) Evict(id, "切租户/登出");
            // Pins are cleared as well, so a later Unpin for an evicted tab is a no-op.
            _pinned.Clear();
        }

        private void Evict(string id, string why)
        {
            // Removing first makes an unknown id a no-op, and subscribers see the slot already out
            // of the pool.
            if (!_slots.Remove(id, out var s)) return;
            // A subscriber failure is logged and eviction continues.
            try { Evicting?.Invoke(s); } catch (Exception ex) { Logger.Warn("[SidePanel] 摘下 webview 失败 tab=" + id + ": " + ex.Message); }
            if (s.Host.Parent is Panel p) p.Children.Remove(s.Host);   // 摘下，否则 Dispose 后 Grid 还挂着空壳
            // The Grid host is emptied before the webview is disposed.
            s.Host.Children.Clear();
            s.Web.Dispose();
            Logger.Info($"[SidePanel] 卸载 webview tab={id}（{why}） 池内={_slots.Count}");
        }
    }
}
