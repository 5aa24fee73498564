using System.Text.Json;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 参数字典（extraParams 等）按键取值：值可能是普通对象（string/bool/int/long/double），
/// 也可能是反序列化留下的 JsonElement。键不在、值为 null 或类型对不上时返回 null。
/// </summary>
public static class ParamDictionaryExtensions
{
    public static string? TryGetString(this IDictionary<string, object?> d, string key) => Get(d, key) switch
    {
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        _ => null,
    };

    /// <summary>
    /// Only a real bool or a JSON true/false counts. The string "true" gives null.
    /// </summary>
    public static bool? TryGetBool(this IDictionary<string, object?> d, string key) => Get(d, key) switch
    {
        bool b => b,
        JsonElement { ValueKind: JsonValueKind.True } => true,
        JsonElement { ValueKind: JsonValueKind.False } => false,
        _ => null,
    };

    public static int? TryGetInt(this IDictionary<string, object?> d, string key) => Get(d, key) switch
    {
        int i => i,
        long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
        double v when v == Math.Floor(v) && v is >= int.MinValue and <= int.MaxValue => (int)v,
        JsonElement { ValueKind: JsonValueKind.Number } e when e.TryGetInt32(out var i) => i,
        _ => null,
    };

    /// <summary>
    /// Numbers stored as strings are not parsed and give null.
    /// </summary>
    public static double? TryGetDouble(this IDictionary<string, object?> d, string key) => Get(d, key) switch
    {
        double v => v,
        float f => f,
        int i => i,
        long l => l,
        decimal m => (double)m,
        JsonElement { ValueKind: JsonValueKind.Number } e => e.GetDouble(),
        _ => null,
    };

    private static object? Get(IDictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) ? v : null;
}
