/*
 * Holds the catalog of key permissions. A built-in table of twelve entries is in force until the
 * server's catalog arrives; callers build that catalog element by element with FromCatalogJson,
 * and ApplyCatalog then swaps the static All reference to it. DefaultSelection, Added, Removed,
 * DisplayName, RiskOf and TagOf all read All at call time, so their answers change after
 * ApplyCatalog or ResetCatalog. CatalogIsStale records which table is in force. Because this state
 * is static and process-wide, tests reset it so that one test's catalog does not carry into the
 * next.
 */
namespace AIAssistantClient.Models;

using System.Text.Json;

/// <summary>一个密钥权限：机器 ID + 这个值在界面上的写法 + 一句大白话 + 风险等级，
/// 以及撤掉这格会怎样的说明和卡片角标。</summary>
public sealed record CliKeyScope(
    string Id, string Title, string Detail, CliKeyRisk Risk,
    string? Consequence = null, string? Tag = null, bool IsDefault = false)
{
    /// <summary>云文档只读(doc:read)。</summary>
    public static CliKeyScope Read => Builtin[0];
    /// <summary>云文档可操作(doc:write)。</summary>
    public static CliKeyScope Write => Builtin[1];

    // ---------------- 目录:内置兜底,可被服务端下发的目录顶替 ----------------

    public static CliKeyScope FeishuRead => Builtin[2];
    /// <summary>飞书发消息（含只读）。</summary>
    public static CliKeyScope Im => Builtin[3];
    /// <summary>
    /// Like the other named accessors, this indexes Builtin by position rather than All. It keeps
    /// returning the built-in entry after a server catalog is applied, and reordering Builtin
    /// changes which scope each accessor returns.
    /// </summary>
    public static CliKeyScope TaskRead => Builtin[4];

    /// <summary>云电脑(cloud_pc)。</summary>
    public static CliKeyScope CloudPc => Builtin[11];

    /// <summary>客户端内置的兜底目录。</summary>
    public static readonly IReadOnlyList<CliKeyScope> Builtin = new CliKeyScope[]
    {
        new CliKeyScope("doc:read", "云文档（只读）", "列出文档、读正文、读评论", CliKeyRisk.Safe, null, null, true),
        new CliKeyScope("doc:write", "云文档（可操作）", "改正文、发评论、删文档、改协作者与分享范围、让 AI 审阅改写（含只读）", CliKeyRisk.Danger,
            "AI 工具能直接改你云文档里的正文、删掉整篇文档（删除没有恢复入口）、改协作者和分享范围，改之前不会再问你一次；还能替你发起 AI 任务，走你的原力额度、真的花钱。",
            "能改能删、会花钱", false),
        new CliKeyScope("feishu:read", "飞书（只读）", "以你本人身份读飞书文档和知识库、读你所在群的消息和成员名单（belvadex feishu doc / belvadex im read / belvadex im members）", CliKeyRisk.Caution,
            "AI 工具能读到你有权访问的飞书文档，以及你所在群里别人发的消息，包括你没参与的那些对话和这些群的成员名单。它发不出任何消息。",
            "能读飞书文档和群消息", false),
        new CliKeyScope("im", "飞书（可操作）", "以你本人身份给同事和群发消息、发文件（belvadex im send，含只读）", CliKeyRisk.Danger,
            "AI 工具能以你的名义给同事和群发消息，发出去撤不回，而且不会再问你一次；它也含只读那一格，能读到你所在群里别人发的消息和成员名单，以及你有权访问的飞书文档。",
            "会以你的名义发消息", false),
        new CliKeyScope("task:read", "任务台（只读）", "读你的任务台：等我处理、进行中、搞定了、定时例程", CliKeyRisk.Caution,
            "AI 工具能读到你任务台里的内容，包括别人提给你审批的单据详情。它改不了任何东西，也审批不了。",
            "能看审批内容", false),
        new CliKeyScope("goals:read", "公司目标（只读）", "读项目详情、读数、待办、总览、复盘、会议纪要、答应的事、周报、群聊摘要、项目记忆（belvadex goals list / show / overview / meeting …）", CliKeyRisk.Caution,
            "AI 工具能读到你看得见的项目进展、指标读数和待办，会议纪要、项目群聊天的每日摘要、答应的事及其原话出处和项目记忆。它改不了任何东西。",
            "能看项目、会议和群摘要", false),
        new CliKeyScope("goals:items", "公司目标（可操作）", "建项目和待办、改阶段和成员、推动同事、发会议决定、绑项目群、在项目会话里发言和 @小鲸（belvadex goals item / stage / nudge / chat …，含只读）", CliKeyRisk.Danger,
            "AI 工具能以你的名义改你负责或参与的项目，给同事发推动卡片、把会议决定私信给每个与会人、往项目群里发通知、在项目会话里发言，发出去撤不回，也不会再问你一次；@小鲸 那一轮走你的原力额度、真的花钱。",
            "会改项目、会替你发飞书", false),
        new CliKeyScope("persona:read", "分身（只读）", "读分身替你盯着的那些事、以及它起草的回信（belvadex persona list / show）", CliKeyRisk.Caution,
            "AI 工具能读到别人在云文档和飞书群里 @ 你时说的原话，以及分身替你起草的回信正文和它这次用到的你的原则。它发不出去任何东西，也改不了分身的设置。",
            "能看别人@你说的话", false),
        new CliKeyScope("persona:act", "分身（可操作）", "把分身起草的内容以你的名义发出去、弃稿、追问、改成私聊、归档（belvadex persona send / discard / followup / to-dm / archive，含只读）", CliKeyRisk.Danger,
            "AI 工具能以你的名义，把分身起草的内容发到云文档的评论里、发到飞书群里、或者私聊发给当初 @ 你的那个人，发出去撤不回。其中「追问」这一档按你的默认设置是不再问你就直接发的。发出去的内容末尾会注明由分身起草。它改不了分身的开关和授权设置。",
            "会以你的名义发出去", false),
        new CliKeyScope("bfp:read", "场景馆（只读）", "搜索场景馆技能、查看参数、执行只读查询", CliKeyRisk.Caution,
            "AI 工具能以你的身份搜索场景馆技能、查看参数、执行只读查询，读到你在场景馆里有权看的数据。它提交不了任何写操作。",
            "能查场景馆数据", false),
        new CliKeyScope("bfp:act", "场景馆（可操作）", "以你的身份在场景馆提交写操作，如授权、改数据（含只读）", CliKeyRisk.Danger,
            "AI 工具能以你的身份在场景馆提交写操作（如授权、改数据），每次需先预览再用一次性句柄确认；它也含只读那一格。",
            "会以你的身份改数据", false),
        new CliKeyScope("cloud_pc", "云电脑（可操作）", "开关云电脑、执行命令、操作桌面和读取截图", CliKeyRisk.Danger,
            "AI 工具能直接操作你的云电脑和其中登录的账号，按开机时长扣原力、真的花钱。",
            "会花原力", false),
    };

    /// <summary>当期目录。未收到服务端目录时是内置兜底;调用 <see cref="ApplyCatalog"/> 后被服务端给的值顶替。
    /// **静态可变**。</summary>
    public static IReadOnlyList<CliKeyScope> All => _all;
    /// <summary>
    /// ApplyCatalog and ResetCatalog replace this reference as a whole; the lists themselves are
    /// not edited here.
    /// </summary>
    private static IReadOnlyList<CliKeyScope> _all = Builtin;

    /// <summary>当前目录是不是<b>收到服务端那一份前兜底的内置表</b>。</summary>
    public static bool CatalogIsStale { get; private set; } = true;

    /// <summary>用服务端下发的目录顶替当前目录。空表时照常保留当前那一份,不清空。</summary>
    public static void ApplyCatalog(IReadOnlyList<CliKeyScope> entries)
    {
        // An empty list is ignored, so All and CatalogIsStale both stay as they were; a non-empty
        // list is stored as given, with no dedup or checks.
        if (entries.Count == 0) return;
        _all = entries;
        CatalogIsStale = false;
    }
    /// <summary>回到内置兜底,并把目录标回未刷新。</summary>
    public static void ResetCatalog() { _all = Builtin; CatalogIsStale = true; }
    /// <summary>
    /// Does the same as ResetCatalog, under a name meant for test teardown.
    /// </summary>
    public static void ResetCatalogForTesting() => ResetCatalog();

    /// <summary>把下发的风险字符串译成枚举。**不认识就按 <see cref="CliKeyRisk.Danger"/>**。</summary>
    public static CliKeyRisk ParseRisk(string? raw) => raw switch
    {
        "safe" => CliKeyRisk.Safe,
        "caution" => CliKeyRisk.Caution,
        "billed" => CliKeyRisk.Billed,
        _ => CliKeyRisk.Danger,
    };

    /// <summary>默认勾上的权限 ID:当前目录里 <c>IsDefault</c> 的那几格。</summary>
    public static IReadOnlySet<string> DefaultSelection =>
        new HashSet<string>(All.Where(s => s.IsDefault).Select(s => s.Id));

    /// <summary>在当前目录里找出 <paramref name="after"/> 比 <paramref name="before"/> 多出 / 少了的权限。
    /// 目录里没有的 ID 不计入。</summary>
    public static IReadOnlyList<CliKeyScope> Added(IEnumerable<string> before, IEnumerable<string> after)
    {
        // Inputs become sets, so duplicates collapse, and the output follows catalog order. For
        // example, before {doc:read} and after {doc:read, doc:write, x:y} give [doc:write]; x:y is
        // dropped because All has no such entry.
        var was = new HashSet<string>(before);
        var now = new HashSet<string>(after);
        return All.Where(s => now.Contains(s.Id) && !was.Contains(s.Id)).ToList();
    }
    public static IReadOnlyList<CliKeyScope> Removed(IEnumerable<string> before, IEnumerable<string> after)
    {
        var was = new HashSet<string>(before);
        var now = new HashSet<string>(after);
        // Mirror of Added: before {doc:read, doc:write} and after {doc:read} give [doc:write].
        return All.Where(s => was.Contains(s.Id) && !now.Contains(s.Id)).ToList();
    }

    /// <summary>这一把钥匙的权限改了没有:两边先去重成集合再比。</summary>
    public static bool ScopesChanged(IEnumerable<string> before, IEnumerable<string> after) =>
        !new HashSet<string>(before).SetEquals(after);

    /// <summary>按机器 ID 在当前目录里找显示名;目录里没有时原样返回 ID——
    /// 不能给未知权限编一个名字。</summary>
    public static string DisplayName(string id) => All.FirstOrDefault(s => s.Id == id)?.Title ?? id;

    /// <summary>按机器 ID 在当前目录里找风险等级;目录里没有时返回 <c>null</c>。</summary>
    public static CliKeyRisk? RiskOf(string id) => All.FirstOrDefault(s => s.Id == id)?.Risk;

    /// <summary>按机器 ID 在当前目录里找卡片角标;目录里没有时返回 <c>null</c>。</summary>
    public static string? TagOf(string id) => All.FirstOrDefault(s => s.Id == id)?.Tag;

    /// <summary>从下发目录的一个元素组出一行。缺 <c>key</c>/<c>title</c> 的元素返回 null。</summary>
    public static CliKeyScope? FromCatalogJson(JsonElement j)
    {
        // Key and title are tested for whitespace but kept untrimmed, unlike consequence and tag,
        // which Wording trims.
        var key = Str(j, "key");
        var title = Str(j, "title");
        // A missing or blank key or title rejects the element rather than making up a name.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(title)) return null;
        // Only the JSON literal true marks a default; DefaultSelection later collects these IDs.
        var isDefault = j.TryGetProperty("default", out var d) && d.ValueKind == JsonValueKind.True;
        // A missing detail becomes "", a missing or unknown risk becomes Danger through ParseRisk,
        // and a blank consequence or tag becomes null.
        return new CliKeyScope(key, title, Str(j, "detail") ?? "",
            ParseRisk(Str(j, "risk")), Wording(Str(j, "consequence")), Wording(Str(j, "tag")), isDefault);
    }
    /// <summary>
    /// Returns null for an absent or non-string property; because it calls TryGetProperty directly,
    /// it expects e to be a JSON object.
    /// </summary>
    internal static string? Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>空白就是没有(<c>null</c>),否则去掉首尾空白。</summary>
    internal static string? Wording(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
