/*
 * Turns one key-table entry from server JSON into an immutable CliAccessKey, and pairs such a row
 * with its one-time plaintext in CliKeyPlaintext. FromJson checks the shape first and returns null
 * rather than a partial row: the entry must be an object with a numeric keyId and a non-empty
 * status string. Every other field is optional and falls back to an empty string, an empty list,
 * null or false through the small readers below.
 */
namespace AIAssistantClient.Models;

using System.Text.Json;

/// <summary>一个已签发的 AI 访问密钥（对运维页就是那一行）。
/// 这里永远进不来明文——服务端只回前缀。要看明文，用 <see cref="CliKeyPlaintext"/> 另一个类型，
/// 调用方没法把它拆成普通行。</summary>
public sealed class CliAccessKey
{
    public int KeyId { get; init; }
    public string KeyPrefix { get; init; } = "";
    public string Label { get; init; } = "";
    public CliKeyStatus Status { get; init; }
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();
    public string TenantCode { get; init; } = "";
    public CliKeyTime? ExpiresAt { get; init; }
    public CliKeyTime? LastUsedAt { get; init; }
    /// <summary>还在有效期、未被吊销的密钥可以续期；过期或已吊销的要重新签发。
    /// 这一位由服务端算好给出来，UI 不要自己拿 ExpiresAt 去判断——否则会和服务端对「过期」的判定打架。</summary>
    public bool Renewable { get; init; }
    /// <summary>即将过期（由服务端判定）。</summary>
    public bool ExpiringSoon { get; init; }

    public static CliAccessKey? FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // A keyId sent as a string, such as "12", fails the Number check and drops the whole row.
        if (!e.TryGetProperty("keyId", out var id) || id.ValueKind != JsonValueKind.Number) return null;
        if (!e.TryGetProperty("status", out var st) || st.ValueKind != JsonValueKind.String) return null;
        // 状态是这一行的灵魂：拿不到就当没有，别乱猜一个徽章出来。
        var status = st.GetString();
        // An empty status string is rejected too, so CliKeyStatus.From always receives non-empty
        // text.
        if (string.IsNullOrEmpty(status)) return null;
        // Renewable and ExpiringSoon are true only for the JSON literal true; a missing field,
        // null or the string "true" all read as false.
        return new CliAccessKey
        {
            KeyId = id.GetInt32(),
            KeyPrefix = Str(e, "keyPrefix"),
            Label = Str(e, "label"),
            Status = CliKeyStatus.From(status),
            Scopes = StrList(e, "scopes"),
            TenantCode = Str(e, "tenantCode"),
            ExpiresAt = CliKeyTime.Parse(StrOrNull(e, "expiresAt")),
            LastUsedAt = CliKeyTime.Parse(StrOrNull(e, "lastUsedAt")),
            Renewable = e.TryGetProperty("renewable", out var rn) && rn.ValueKind == JsonValueKind.True,
            ExpiringSoon = e.TryGetProperty("expiringSoon", out var es) && es.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>
    /// Str yields "" for a missing or non-string field, while StrOrNull keeps that case as null,
    /// which is what the two time fields receive.
    /// </summary>
    private static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static string? StrOrNull(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static IReadOnlyList<string> StrList(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Non-string and empty elements are dropped and the rest keep their order, so ["doc:read",
        // 3, ""] becomes ["doc:read"].
        return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToArray();
    }
}

/// <summary>刚签发出来的那一次返回在任何其他时候都拿不到的明文。报完即忘：调用方拷到剪贴板
/// 之后就得让它离开视线。</summary>
public sealed class CliKeyPlaintext
{
    /// <summary>明文。这是整个对象存在的理由——签发那一刻的唯一一次机会。</summary>
    public string Key { get; }
    /// <summary>密钥表里登记的那一行。</summary>
    public CliAccessKey Row { get; }

    /// <summary>
    /// Stores both as given; ToString below prints only Row.KeyPrefix and never Key.
    /// </summary>
    public CliKeyPlaintext(string key, CliAccessKey row) { Key = key; Row = row; }

    /// <summary>明文不得进日志。</summary>
    public override string ToString() => $"CliKeyPlaintext({Row.KeyPrefix}…明文已隐去)";
}
