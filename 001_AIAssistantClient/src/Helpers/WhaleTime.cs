/*
 * Turns the server's ISO timestamps and schedule settings into short Chinese display text in
 * Shanghai time, whatever the host's time zone is. ToShanghai is the single parse point: it reads
 * with invariant culture, treats strings without an offset as UTC, and converts to the resolved
 * Shanghai zone. Short, NextRunShort and IsToday compare its date against NowSh's date.
 * ScheduleText dispatches on the trigger type to DowLabel, IntervalLabel or OnceLabel. Unparseable
 * or missing input gives an empty string or null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AIAssistantClient.Models;

namespace AIAssistantClient.Helpers;

/// <summary>鲸页里所有时间的唯一口径：后端返回带偏移的 ISO，界面只认**上海时间**。
///
/// 为什么不直接 DateTime.Parse：宿主时区不一定是上海（容器/海外机）。
/// 解析失败返回 null 或空串，绝不抛。</summary>
public static class WhaleTime
{
    // Windows 与 Linux/macOS 的上海时区 ID 不同；都找不到就现算一个 +08 自定义区，
    // 保证任何时区的机子上都显示一致的中国时间。
    static readonly TimeZoneInfo Shanghai = ResolveShanghai();

    /// <summary>
    /// The Windows ID is tried first, then the IANA ID; the first one the platform knows wins.
    /// </summary>
    static TimeZoneInfo ResolveShanghai()
    {
        foreach (var id in new[] { "China Standard Time", "Asia/Shanghai" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception) { /* 平台形态没有 */ }
        }
        // The custom zone has no adjustment rules, so it is a fixed UTC+8 with no daylight saving.
        return TimeZoneInfo.CreateCustomTimeZone("CST+8", TimeSpan.FromHours(8), "CST+8", "CST+8");
    }

    /// <summary>把服务端的 ISO 字符串换成上海时区的本地时间；坏串返回 null。</summary>
    public static DateTime? ToShanghai(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Example: 01:30 at offset +00:00 becomes 09:30 Shanghai time; 20:00 UTC becomes 04:00 on
        // the next Shanghai day.
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var dto))
            return TimeZoneInfo.ConvertTime(dto, Shanghai).DateTime;
        return null;
    }

    /// <summary>
    /// Recomputed on every read, so the day boundaries follow the clock as midnight passes in
    /// Shanghai.
    /// </summary>
    static DateTime NowSh => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Shanghai).DateTime;

    /// <summary>是不是上海日期的"今天"。</summary>
    public static bool IsToday(string? iso) => ToShanghai(iso)?.Date == NowSh.Date;

    /// <summary>面板摘要用：今天 → "HH:mm"；昨天 → "昨天"；更早 → "MM-dd"。</summary>
    public static string Short(string? iso)
    {
        var t = ToShanghai(iso);
        if (t is null) return "";
        var today = NowSh.Date;
        var d = t.Value.Date;
        if (d == today) return t.Value.ToString("HH:mm");
        // Example: at 00:10, a value from 23:50 on the previous Shanghai day shows "昨天" rather
        // than a time.
        if (d == today.AddDays(-1)) return "昨天";
        // Older days and any future day both show month-day with no year.
        return t.Value.ToString("MM-dd");
    }

    /// <summary>下次/上次运行的紧凑格式：今天 → "今天 HH:mm"；明天 → "明天 HH:mm"；
    /// 其余 → "MM-dd HH:mm"。</summary>
    public static string NextRunShort(string? iso)
    {
        var t = ToShanghai(iso);
        if (t is null) return "";
        var today = NowSh.Date;
        var d = t.Value.Date;
        if (d == today) return $"今天 {t.Value:HH:mm}";
        // Yesterday and earlier fall through to the full month-day time form.
        if (d == today.AddDays(1)) return $"明天 {t.Value:HH:mm}";
        return t.Value.ToString("MM-dd HH:mm");
    }

    /// <summary>详情抽屉用：统一 "MM-dd HH:mm"。</summary>
    public static string NextRunText(string? iso)
    {
        var t = ToShanghai(iso);
        if (t is null) return "";
        return t.Value.ToString("MM-dd HH:mm");
    }

    /// <summary>「时间」列用的摘要字符串：
    /// 有 NextRunAt → "下次 MM-dd HH:mm"；未开启 → "已暂停"；否则 "已启用"。</summary>
    public static string RoutineWhen(WhaleRoutine r)
    {
        // NextRunAt takes priority over Enabled: a disabled routine that still has a next run
        // shows "下次 …".
        var t = ToShanghai(r.NextRunAt);
        if (t is not null) return "下次 " + t.Value.ToString("MM-dd HH:mm");
        if (!r.Enabled) return "已暂停";
        return "已启用";
    }

    // dow 名 → 中文。day_of_week 是 APScheduler 标准串（mon..sun、3 字母小写、逗号相连）。
    static readonly Dictionary<string, string> DowMap = new()
    {
        ["mon"] = "周一", ["tue"] = "周二", ["wed"] = "周三", ["thu"] = "周四",
        ["fri"] = "周五", ["sat"] = "周六", ["sun"] = "周日"
    };

    /// <summary>详情「排在」那行。**按 trigger_type 分派**：cron 写「周期 HH:mm」、
    /// interval 写「每隔 N 天 M 小时」、date 写单次时间；没有可用配置时返回 null
    /// （此时调用方应隐藏这一行）。</summary>
    public static string? ScheduleText(WhaleRoutine r)
    {
        var kv = r.TriggerConfig;
        if (kv is null) return null;

        switch (r.TriggerType)
        {
            case "cron":
                // A cron config without an hour hides the row; a missing minute counts as 0, so
                // hour 7 with an empty day_of_week gives "每天 07:00".
                if (kv.Hour is not int h) return null;
                return $"{DowLabel(kv.DayOfWeek)} {h:D2}:{kv.Minute ?? 0:D2}";
            case "interval":
                return "每隔 " + IntervalLabel(kv);
            case "date":
                return OnceLabel(kv.RunDate);
            // Any other trigger type, including null, hides the row.
            default:
                return null;
        }
    }

    /// <summary>APScheduler 的 day_of_week（"mon,tue,wed"）→ 中文；"*"/空 → "每天"，
    /// 其余统一归一到 周X。</summary>
    public static string DowLabel(string? dayOfWeek)
    {
        var v = (dayOfWeek ?? "").Trim();
        if (string.IsNullOrEmpty(v) || v == "*") return "每天";

        // 切项并转小写
        var parts = v.ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // The set drops duplicates, so "mon,mon" counts as a single day.
        var set = new HashSet<string>(parts);

        // 区间语义收敛：工作日 vs 周末
        if (set.SetEquals(new[] { "mon", "tue", "wed", "thu", "fri" })) return "工作日";
        if (set.SetEquals(new[] { "sat", "sun" })) return "周末";

        // 其余集合按 mon..sun 顺序归一
        var ordered = new[] { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };
        // Only the seven three-letter names are looked up; any other token is ignored.
        var names = ordered.Where(set.Contains).Select(d => DowMap[d]).ToList();
        if (names.Count == 0) return "每天";          // 一个都认不出时兜底
        if (names.Count == 1) return "每" + names[0]; // "每周一"、"每周日"
        // Example: "wed,mon" is reordered to 周一, 周三, and the "周" is stripped from each, giving
        // "每周一、三".
        return "每周" + string.Join("、", names.Select(n => n.Replace("周", "")));
    }

    /// <summary>interval 触发的可读文本。days/hours/minutes 中大于 0 的段依次拼接，
    /// 全部缺失时兜底为「一段时间」。</summary>
    static string IntervalLabel(WhaleTriggerConfig cfg)
    {
        var parts = new List<string>();
        // Null or zero parts are skipped: days 1, hours 0, minutes 30 gives "1天30分钟".
        if (cfg.Days is > 0)    parts.Add($"{cfg.Days}天");
        if (cfg.Hours is > 0)   parts.Add($"{cfg.Hours}小时");
        if (cfg.Minutes is > 0) parts.Add($"{cfg.Minutes}分钟");
        return parts.Count > 0 ? string.Concat(parts) : "一段时间";
    }

    /// <summary>date 触发的一次性文本。服务端将时间序列化为 "yyyy-MM-dd HH:mm:ss"；
    /// 解析失败就把原串亮出来，而非空白。</summary>
    static string? OnceLabel(string? runDate)
    {
        if (string.IsNullOrWhiteSpace(runDate)) return null;
        // Exact format with no zone conversion: the run date is shown as written, not shifted to
        // Shanghai.
        if (DateTime.TryParseExact(runDate.Trim(), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return dt.ToString("MM-dd HH:mm");
        return runDate; // 兜底：解析失败也把原字串亮出来
    }
}
