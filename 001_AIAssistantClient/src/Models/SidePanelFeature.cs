/*
 * Resolves the side-panel flag from a stored JSON value, where only a JSON boolean counts and
 * anything else falls back to true. Initialize keeps the first resolved value, and TestOverride,
 * when set, wins over it.
 */
using System.Text.Json;

namespace AIAssistantClient.Models
{
    public static class SidePanelFeature
    {
        public const string ConfigKey = "side_panel_container";
        public const bool DefaultValue = true;

        public static bool Resolve(JsonElement? stored)
            => stored?.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false,
                                          _ => DefaultValue };

        private static bool? _launchValue;
        public static void Initialize(JsonElement? stored)
            => _launchValue ??= Resolve(stored);

        public static bool? TestOverride { get; set; }
        public static bool IsEnabled => TestOverride ?? _launchValue ?? DefaultValue;
    }
}
