/*
 * Keeps the server-sent scope presets in one static list. Each preset can be built from JSON,
 * tested against the scopes the UI can render, and compared with a user's selection. Apply
 * replaces the whole list reference in one assignment, and until it runs All is empty.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>访问密钥权限范围的预设组合（由服务端下发）。</summary>
public sealed record CliKeyScopePreset(string Key, string Title, IReadOnlyList<string> Scopes, string Detail, string? Warn = null)
{
    private static IReadOnlyList<CliKeyScopePreset> _all = Array.Empty<CliKeyScopePreset>();

    /// <summary>当前全部预设。</summary>
    public static IReadOnlyList<CliKeyScopePreset> All => _all;

    /// <summary>整体替换预设列表。</summary>
    public static void Apply(IReadOnlyList<CliKeyScopePreset> presets)
    {
        _all = presets;
    }

    public static void ResetForTesting()
    {
        _all = Array.Empty<CliKeyScopePreset>();
    }

    /// <summary>预设里的每个 scope 都能渲染时才适用。</summary>
    public bool ApplicableTo(IReadOnlySet<string> renderable) => Scopes.All(renderable.Contains);

    /// <summary>所选 scope 集合与预设完全一致。</summary>
    public bool Matches(IEnumerable<string> selected) => new HashSet<string>(selected).SetEquals(Scopes);

    /// <summary>JsonElement → 预设；key/title 为空或没有有效 scope 时返回 null。</summary>
    public static CliKeyScopePreset? FromJson(JsonElement j)
    {
        var key = CliKeyScopeGrid.Str(j, "key");
        var title = CliKeyScopeGrid.Str(j, "title");
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(title)) return null;
        if (!j.TryGetProperty("scopes", out var scopesEl) || scopesEl.ValueKind != JsonValueKind.Array) return null;

        // Non-string entries are skipped, strings are trimmed, blanks dropped and duplicates
        // removed; e.g. [" a", "a", 3, ""] becomes ["a"].
        var scopes = scopesEl.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()?.Trim() ?? "")
            .Where(s => s.Length > 0)
            .Distinct()
            .ToArray();
        if (scopes.Length == 0) return null;

        var warn = CliKeyScopeGrid.Str(j, "warn");
        return new CliKeyScopePreset(key, title, scopes, CliKeyScopeGrid.Str(j, "detail") ?? "",
            string.IsNullOrWhiteSpace(warn) ? null : warn.Trim());
    }
}
