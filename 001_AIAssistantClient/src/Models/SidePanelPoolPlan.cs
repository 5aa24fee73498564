/*
 * Plans web view pool upkeep. ToEvict lists held ids whose tab no longer exists or that are
 * neither alive nor pinned, in ordinal order. RegistryCandidates lists a state's Web tabs, then
 * its Report tabs, each most recently activated first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models
{
    public static class SidePanelPoolPlan
    {
        /// <summary>
        /// An id missing from existing is evicted even if alive or pinned.
        /// </summary>
        public static List<string> ToEvict(IEnumerable<string> held,
            ISet<string> alive, ISet<string> existing, ISet<string>? pinned = null)
            => held.Where(id => !existing.Contains(id) ||
                                (!alive.Contains(id) && !(pinned?.Contains(id) ?? false)))
                   .OrderBy(id => id, StringComparer.Ordinal).ToList();

        public static List<string> RegistryCandidates(SidePanelState s)
            => s.Tabs.Where(t => t.Kind == SidePanelKind.Web)
                    .OrderByDescending(t => t.ActivatedSeq)
                    .Concat(s.Tabs.Where(t => t.Kind == SidePanelKind.Report)
                                 .OrderByDescending(t => t.ActivatedSeq))
                    .Select(t => t.Id).ToList();
    }
}
