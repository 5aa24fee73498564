/*
 * Chooses which tab ids keep a pooled web view alive. The current owner's active tab comes first
 * if it uses the pool, then the most recently activated pooled tabs across all owners, until the
 * limit is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models
{
    public static class SidePanelKeepAlive
    {
        public static HashSet<string> AliveIds(
            System.Collections.Generic.IReadOnlyDictionary<PanelOwner, SidePanelState> all,
            PanelOwner? current, int limit = 3)
        {
            var alive = new HashSet<string>(StringComparer.Ordinal);
            // The active tab is added before any limit check, so even limit 0 returns it.
            if (current is { } owner && all.TryGetValue(owner, out var s) && s.ActiveTab is { } act
                && SidePanelKindInfo.UsesPooledWebView(act.Kind))
                alive.Add(act.Id);

            foreach (var tab in all.Values.SelectMany(s => s.Tabs)
                .Where(t => SidePanelKindInfo.UsesPooledWebView(t.Kind) && t.ActivatedSeq != 0UL)
                .OrderByDescending(t => t.ActivatedSeq))
            {
                if (alive.Count >= limit) break;
                alive.Add(tab.Id);
            }
            return alive;
        }
    }
}
