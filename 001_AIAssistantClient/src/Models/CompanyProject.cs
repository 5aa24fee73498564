/*
 * Parses project list entries from JSON and maps a status code to a label and a light or dark
 * color. From requires id and status and then fills the optional fields. The unread badge, hint
 * and status label are computed from those fields on each read. LabelOf and ColorOf both scan the
 * one Table in order and fall back when a status is not listed.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>项目列表的一条。</summary>
public sealed class CompanyProject
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Code { get; init; }
    public string Status { get; init; } = "";
    public string? Kind { get; init; }
    public string? GoalTitle { get; init; }
    public int? UnreadMentions { get; init; }

    /// <summary>状态的显示文字。</summary>
    public string StatusLabel => CompanyProjectStatus.LabelOf(Status, Kind);

    /// <summary>未读 @ 徽章文字（超过 99 显示 99+）；没有未读时为 null。</summary>
    public string? UnreadBadgeText
    {
        get
        {
            // Worked values: 5 gives "@5", 150 gives "@99+", and 0, a negative number or null
            // gives null, which also makes HasUnreadBadge false.
            if (UnreadMentions is int n && n > 0)
                return "@" + (n > 99 ? "99+" : n.ToString());
            return null;
        }
    }

    public bool HasUnreadBadge => UnreadBadgeText != null;

    /// <summary>「编号 · 目标：标题」提示；都没有时为 null。</summary>
    public string? Hint
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Code)) parts.Add(Code);
            if (!string.IsNullOrEmpty(GoalTitle)) parts.Add("目标：" + GoalTitle);
            // Code "P-1" with GoalTitle "Ship" gives "P-1 · 目标：Ship"; with only one of them set,
            // just that part is returned.
            return parts.Count != 0 ? string.Join(" · ", parts) : null;
        }
    }

    /// <summary>JsonElement → 项目；id/status 缺失时返回 null。</summary>
    public static CompanyProject? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var id = Str(el, "id");
        var status = Str(el, "status");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(status)) return null;

        string? goalTitle = null;
        // A goal that is missing or not an object leaves GoalTitle null, and so does a goal object
        // without a string title.
        if (el.TryGetProperty("goal", out var goal) && goal.ValueKind == JsonValueKind.Object)
            goalTitle = Str(goal, "title");

        int? unread = null;
        // TryGetInt32 rejects numbers that have a fraction or do not fit an int, which leaves
        // UnreadMentions null.
        if (el.TryGetProperty("unread_mentions", out var um) && um.ValueKind == JsonValueKind.Number && um.TryGetInt32(out var n))
            unread = n;

        var title = Str(el, "title");
        return new CompanyProject
        {
            Id = id,
            Title = !string.IsNullOrEmpty(title) ? title : Str(el, "code") ?? id,
            Code = Str(el, "code"),
            Status = status,
            Kind = Str(el, "kind"),
            GoalTitle = goalTitle,
            UnreadMentions = unread,
        };
    }

    private static string? Str(JsonElement el, string name)
    {
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }
}

/// <summary>项目状态 → 显示文字与颜色（浅色 / 深色主题）。</summary>
public static class CompanyProjectStatus
{
    public static readonly (string Status, string Label, string Light, string Dark)[] Table =
    [
        ("lead", "领先", "#1f7a4d", "#3ddc84"),
        ("ok", "在轨", "#2fa36b", "#5fd39a"),
        ("behind", "落后", "#e8762b", "#ff9a4d"),
        ("nodata", "缺数", "#9aa0ad", "#7f8bb0"),
        ("busy", "在忙没产出", "#d9a400", "#ffd166"),
        ("stall", "停滞", "#8a8f9c", "#8b93a8"),
        ("blocked", "受阻", "#e0432f", "#ff6b5c"),
        ("fresh", "刚开始", "#8a5fd6", "#c3a3ff"),
        ("not_started", "未开始", "#c3c7d1", "#4b5370"),
        ("no_container", "无工作间", "#b3b8c4", "#5c6480"),
        ("unknown", "待量", "#c3c7d1", "#4b5370"),
        ("ended", "已结束", "#6b7280", "#9aa3b8"),
        ("ended_achieved", "达成", "#1f6b45", "#3ddc84"),
        ("ended_missed", "未达成", "#b4530a", "#ff9a4d"),
    ];

    public static string LabelOf(string status, string? kind)
    {
        // This check runs before the table lookup, so "ok" with kind "process" shows "推进中" while
        // any other kind shows the table's "在轨".
        if (status == "ok" && kind == "process") return "推进中";
        foreach (var row in Table)
        {
            if (row.Status == status) return row.Label;
        }
        // A status that is not in the table is shown as its raw code.
        return status;
    }

    public static string ColorOf(string status, bool dark)
    {
        foreach (var row in Table)
        {
            if (row.Status == status) return dark ? row.Dark : row.Light;
        }
        // An unlisted status gets the same two colors as the "unknown" and "not_started" rows.
        return dark ? "#4b5370" : "#c3c7d1";
    }

    public static bool IsHollow(string status) => status == "nodata";
}
