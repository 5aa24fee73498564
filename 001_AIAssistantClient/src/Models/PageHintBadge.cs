/*
 * Positional record tying a page name and ID to a tool list that stays mutable.
 */
using System.Collections.Generic;

namespace AIAssistantClient.Models
{
    public record PageHintBadge(string PageName, string PageId, List<PageToolSchema> Tools);
}
