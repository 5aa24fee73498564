/*
 * Holds one side panel's ordered tab list, the active tab id and whether the panel is shown.
 * Upsert reuses the tab with the same key or appends a new one, then trims the list to a maximum.
 * Close, Activate and Move reshape the list. Activating a tab stamps it with a tick from the
 * supplied clock, and eviction order reads that stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models
{
    public sealed class SidePanelState
    {
        public List<SidePanelTab> Tabs { get; } = new();
        public string? ActiveId { get; internal set; }
        public bool Visible { get; internal set; }
        public bool IsEmpty => Tabs.Count == 0;

        public SidePanelTab? ActiveTab
            => ActiveId is null ? null : Tabs.FirstOrDefault(t => t.Id == ActiveId);

        /// <summary>
        /// Visible alone is not enough, because an ActiveId that matches no tab shows nothing.
        /// </summary>
        public bool IsShowing => Visible && ActiveTab is not null;

        public SidePanelTab? TabById(string id) => Tabs.FirstOrDefault(t => t.Id == id);
        public SidePanelTab? TabByKey(string key) => Tabs.FirstOrDefault(t => t.Key == key);

        public string[] RelatedTabIds(string id, bool rightOnly)
        {
            var i = Tabs.FindIndex(t => t.Id == id);
            if (i < 0) return Array.Empty<string>();
            // Returns every other tab, or only those right of the given one when rightOnly is set.
            return Tabs.Where((t, idx) => t.Id != id && (!rightOnly || idx > i))
                       .Select(t => t.Id).ToArray();
        }

        public SidePanelState Clone()
        {
            var s = new SidePanelState { ActiveId = ActiveId, Visible = Visible };
            s.Tabs.AddRange(Tabs.Select(t => t.Clone()));
            return s;
        }

        public sealed record UpsertResult(string Id, bool Created,
            IReadOnlyList<SidePanelTab> Evicted);

        public UpsertResult Upsert(string key, SidePanelKind kind, string url, string title,
            SidePanelOpener opener, string? bfpToken, bool activate, SidePanelClock clock,
            int maxTabs = 8, bool isolated = false, Func<SidePanelTab, bool>? canEvict = null)
        {
            var existing = Tabs.FindIndex(t => t.Key == key);
            if (existing >= 0)
            {
                var t = Tabs[existing];
                // An existing key keeps its id, opener and isolation, and Rev is bumped on each
                // upsert; a null token keeps the old one.
                t.Url = url; t.Title = title; t.Kind = kind; t.Rev++;
                if (bfpToken != null) t.BfpToken = bfpToken;
                if (activate) ActivateIndex(existing, clock);
                return new UpsertResult(t.Id, Created: false, Array.Empty<SidePanelTab>());
            }

            var tick = clock.Tick();
            // The id comes from the same tick as the activation stamp. An unactivated tab gets
            // stamp 0, which keep-alive skips and eviction takes first.
            var tab = new SidePanelTab("t" + tick, key, kind, url, title, opener,
                                       activatedSeq: activate ? tick : 0UL)
                      { BfpToken = bfpToken, Isolated = isolated };
            Tabs.Add(tab);
            if (activate)
            {
                ActiveId = tab.Id;
                Visible = true;
            }
            else if (ActiveId == null)
            {
                // An inactive new tab is selected only when nothing else is, and it does not show
                // the panel.
                ActiveId = tab.Id;
            }

            var evicted = new List<SidePanelTab>();
            // maxTabs below 1 acts as 1. With maxTabs 8, a ninth tab evicts the lowest-stamped
            // tab, other than the active and new ones, that canEvict allows; if none qualify, the
            // list stays over the limit.
            while (Tabs.Count > Math.Max(1, maxTabs))
            {
                var victim = Tabs.Where(t => t.Id != ActiveId && t.Id != tab.Id &&
                                             (canEvict is null || canEvict(t)))
                                  .OrderBy(t => t.ActivatedSeq).FirstOrDefault();
                if (victim == null) break;
                Tabs.Remove(victim);
                evicted.Add(victim);
            }
            return new UpsertResult(tab.Id, Created: true, evicted);
        }

        public SidePanelTab? Close(string id, SidePanelClock clock)
        {
            var i = Tabs.FindIndex(t => t.Id == id);
            if (i < 0) return null;
            var tab = Tabs[i];
            Tabs.RemoveAt(i);
            if (ActiveId == id)
            {
                // Closing the active tab activates the tab that slid into its slot, or the new
                // last tab when it was last.
                if (Tabs.Count == 0) ActiveId = null;
                else ActivateIndex(i < Tabs.Count ? i : Tabs.Count - 1, clock);
            }
            if (Tabs.Count == 0) Visible = false;
            return tab;
        }

        public bool Activate(string id, SidePanelClock clock)
        {
            var i = Tabs.FindIndex(t => t.Id == id);
            if (i < 0) return false;
            ActivateIndex(i, clock);
            return true;
        }

        public void Move(int from, int to)
        {
            if (from < 0 || from >= Tabs.Count) return;
            var t = Tabs[from];
            Tabs.RemoveAt(from);
            // The target is clamped against the shortened list, so any too-large index moves the
            // tab to the end.
            Tabs.Insert(Math.Clamp(to, 0, Tabs.Count), t);
        }

        /// <summary>
        /// The panel can't be shown with no tabs.
        /// </summary>
        public void SetVisible(bool on) => Visible = on && Tabs.Count > 0;

        private void ActivateIndex(int i, SidePanelClock clock)
        {
            Tabs[i].ActivatedSeq = clock.Tick();
            ActiveId = Tabs[i].Id;
            Visible = true;
        }
    }
}
