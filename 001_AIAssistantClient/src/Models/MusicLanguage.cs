/*
 * Parses server-sent JSON entries for music languages and MiniMax voices into records, returning
 * null for entries that lack their key field. Languages also have a built-in fallback list, and
 * AudioWord holds a timed text span.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// 配乐可用语言（来自服务器 SettingKey=Music.AllowedLanguages，仅作展示参考）
/// </summary>
public record AudioLanguageItem(string Code, string Name, bool IsDefault)
{
    public static AudioLanguageItem? FromJson(JsonElement d)
    {
        var code = d.TryGetProperty("code", out var c) ? c.GetString() : null;
        // Null is returned when the code is missing, null or empty, so callers can skip the entry.
        if (string.IsNullOrEmpty(code)) return null;
        // A missing or null name shows the code instead.
        var name = d.TryGetProperty("name", out var n) ? n.GetString() ?? code : code;
        // Only the JSON literal true marks the default; a string "true" or the number 1 counts as
        // false.
        var isDefault = d.TryGetProperty("isDefault", out var def) && def.ValueKind == JsonValueKind.True;
        return new AudioLanguageItem(code, name, isDefault);
    }

    /// <summary>客户端兜底：服务器尚未下发语言列表时用</summary>
    public static IReadOnlyList<AudioLanguageItem> Fallback { get; } = new[]
    {
        new AudioLanguageItem("zh", "中文", true),
        new AudioLanguageItem("en", "英语", false),
    };
}

/// <summary>
/// MiniMax 可用音色（来自服务器 SettingKey=Music.VoicesByLanguage[languageCode]）
/// </summary>
public record VoiceItem(string Speaker, string Name, string Gender)
{
    /// <summary>
    /// Any gender value other than "female" or "male", including empty, shows no label.
    /// </summary>
    public string GenderLabel => Gender switch
    {
        "female" => "女",
        "male" => "男",
        _ => ""
    };

    public static VoiceItem? FromJson(JsonElement d)
    {
        var speaker = d.TryGetProperty("speaker", out var s) ? s.GetString() : null;
        if (string.IsNullOrEmpty(speaker)) return null;
        // The name falls back to the speaker id, and a missing gender becomes empty, which
        // GenderLabel then renders as blank.
        var name = d.TryGetProperty("name", out var n) ? n.GetString() ?? speaker : speaker;
        var gender = d.TryGetProperty("gender", out var g) ? g.GetString() ?? "" : "";
        return new VoiceItem(speaker, name, gender);
    }
}

/// <summary>
/// 音轨时间戳（来自 processingDetailJson.MusicResult.MusicWords）
/// </summary>
public record AudioWord(int StartMs, int EndMs, string Text);
