/*
 * Lists the selectable speech voices and resolves the saved choice from ConfigManager under
 * StorageKey, falling back to DefaultSpeaker. The Options list feeds the voice picker, and
 * Selected gives the id currently in effect.
 */
namespace AIAssistantClient.Services;

/// <summary>一个可选音色：音色 Id + 展示名 + 是否女声。</summary>
public sealed record VoiceOption(string Id, string Name, bool Female);

public static class VoiceCatalog
{
    /// <summary>
    /// This id is also one of the entries in Options.
    /// </summary>
    public const string DefaultSpeaker = "zh_female_tianmeixiaoyuan_moon_bigtts";

    /// <summary>本地存储键：语音模式所选音色。</summary>
    public const string StorageKey = "voiceMode.speaker";

    /// <summary>已保存的选择，没有则用默认音色。</summary>
    public static string Selected(ConfigManager config)
    {
        // A null or empty stored value yields DefaultSpeaker. A non-empty value is returned as is,
        // without checking it against Options.
        var s = config.Get<string>(StorageKey);
        return string.IsNullOrEmpty(s) ? DefaultSpeaker : s;
    }

    /// <summary>可选音色列表。</summary>
    public static readonly IReadOnlyList<VoiceOption> Options = new List<VoiceOption>
    {
        new("zh_female_wanwanxiaohe_moon_bigtts", "湾湾小何（女·台湾腔）", true),
        new("zh_female_tianmeixiaoyuan_moon_bigtts", "甜美小源（女）", true),
        new("zh_female_shuangkuaisisi_moon_bigtts", "爽快思思（女）", true),
        new("zh_female_wenrouxiaoya_moon_bigtts", "温柔小雅（女）", true),
        new("zh_female_linjianvhai_moon_bigtts", "邻家女孩（女）", true),
        new("zh_male_jingqiangkanye_moon_bigtts", "京腔侃爷（男·北京腔）", false),
        new("zh_male_beijingxiaoye_moon_bigtts", "北京小爷（男·北京腔）", false),
        new("zh_male_yangguangqingnian_moon_bigtts", "阳光青年（男）", false),
        new("zh_male_wennuanahu_moon_bigtts", "温暖阿虎（男）", false),
        new("zh_male_shaonianzixin_moon_bigtts", "少年梓辛（男）", false),
    };
}
