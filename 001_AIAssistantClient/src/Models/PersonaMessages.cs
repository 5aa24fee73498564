/*
 * Models the persona_* realtime frames and the host messages derived from them. Each frame class
 * reads its fields through PdJson, so a missing or mistyped field is simply null. The draft frame
 * also chooses its handling by tenant and builds the notice text, and the tab notice resolves its
 * tab against PersonaWebRoute. The changed and tasks messages flatten to string payloads, while
 * PersonaResumeThrottle is a separate stateful gate for resume pushes.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// persona_draft 帧：分身拟好的一条回复草稿。
/// </summary>
public sealed class PersonaDraftFrame
{
    public string? DraftId { get; init; }
    public string? MatterId { get; init; }
    public string? Kind { get; init; }
    public string? DocTitle { get; init; }
    public string? ActorName { get; init; }
    public string? TenantCode { get; init; }
    public string? Snippet { get; init; }

    /// <summary>
    /// Every field is optional, and ids accept either a string or a number.
    /// </summary>
    public static PersonaDraftFrame From(JsonElement el) => new()
    {
        DraftId = PdJson.Id(el, "draftId"),
        MatterId = PdJson.Id(el, "matterId"),
        Kind = PdJson.Str(el, "kind"),
        DocTitle = PdJson.Str(el, "docTitle"),
        ActorName = PdJson.Str(el, "actorName"),
        TenantCode = PdJson.Str(el, "tenantCode"),
        Snippet = PdJson.Str(el, "snippet"),
    };

    /// <summary>当前公司判据——两边租户码都不为空且相同才算</summary>
    public static bool IsForCurrentTenant(string? frameTenant, string currentTenant) =>
        !string.IsNullOrEmpty(currentTenant)
        && !string.IsNullOrEmpty(frameTenant)
        && string.Equals(frameTenant, currentTenant, StringComparison.Ordinal);

    /// <summary>
    /// Frames for another tenant only refresh, whether seen before or not; a same-tenant frame
    /// notifies on first sight and is a Duplicate afterwards.
    /// </summary>
    public static PersonaDraftFrameAction Decide(bool sameTenant, bool firstSeen) =>
        sameTenant
            ? (firstSeen ? PersonaDraftFrameAction.NotifyAndRefresh : PersonaDraftFrameAction.Duplicate)
            : PersonaDraftFrameAction.RefreshOnly;

    /// <summary>通知标题 + 正文：有摘录用摘录，否则提示谁在等回复</summary>
    public (string Title, string Body) ComposeNotice()
    {
        // A blank DocTitle gives the plain title; " Q3 plan " gives the title ending in 《Q3 plan》.
        var title = string.IsNullOrWhiteSpace(DocTitle)
            ? "分身给你拟了一条回复"
            : $"分身给你拟了一条回复：《{DocTitle.Trim()}》";
        // The body falls back in order: trimmed snippet, then the line naming who is waiting, then
        // the bare prompt.
        var body = !string.IsNullOrWhiteSpace(Snippet)
            ? Snippet.Trim()
            : !string.IsNullOrWhiteSpace(ActorName)
                ? $"{ActorName.Trim()} 在等你回，点开看草稿"
                : "点开看草稿";
        return (title, body);
    }
}

/// <summary>
/// 其他 persona_* 帧（不是草稿、也不是页签提醒）：只带 draftId / matterId / status / reason。
/// </summary>
public sealed class PersonaOtherFrame
{
    public string Type { get; init; } = "";
    public string? DraftId { get; init; }
    public string? MatterId { get; init; }
    public string? Status { get; init; }
    public string? Reason { get; init; }
    public string? TenantCode { get; init; }

    /// <summary>
    /// Type is taken from the caller, not read from the JSON.
    /// </summary>
    public static PersonaOtherFrame From(string type, JsonElement el) => new()
    {
        Type = type,
        DraftId = PdJson.Id(el, "draftId"),
        MatterId = PdJson.Id(el, "matterId"),
        Status = PdJson.Str(el, "status"),
        Reason = PdJson.Str(el, "reason"),
        TenantCode = PdJson.Str(el, "tenantCode"),
    };
}

/// <summary>
/// 带页签的提醒帧（如 persona_talk）：标题、正文和要打开的页签。
/// </summary>
public sealed class PersonaTabNoticeFrame
{
    /// <summary>帧类型；不在 Types 里的帧不会走到这里</summary>
    public string Type { get; init; } = "";

    /// <summary>归一小写的页签名；认不出时回落到该帧类型的默认页签，<see cref="TabFellBack"/> 为真</summary>
    public string Tab { get; init; } = "";
    public bool TabFellBack { get; init; }
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";

    /// <summary>帧所属公司的租户码</summary>
    public string? TenantCode { get; init; }

    /// <summary>导航目标；页签解不出路径时回落到「我的分身」首页</summary>
    public string Path => PersonaWebRoute.ForTab(Tab) ?? PersonaWebRoute.Path;

    /// <summary>帧类型 → 默认页签</summary>
    public static readonly IReadOnlyDictionary<string, string> Types =
        new Dictionary<string, string> { ["persona_talk"] = "talk" };

    /// <summary>
    /// Returns null for any type missing from Types, which makes the router send that frame down
    /// its other-frame path instead.
    /// </summary>
    public static PersonaTabNoticeFrame? From(string? type, JsonElement el)
    {
        if (type == null || !Types.TryGetValue(type, out var tab)) return null;
        // 声明的页签认不出（空、已删、拼错）一律回落到类型默认页签，不丢这条提醒
        var declared = PdJson.Str(el, "tab")?.Trim().ToLowerInvariant();
        // Only current WebTabs names pass, so " Talk " normalizes to talk, while a legacy name
        // such as criteria is not in WebTabs and falls back.
        var resolved = !string.IsNullOrEmpty(declared) && PersonaWebRoute.WebTabs.Contains(declared)
            ? declared
            : tab;
        var title = PdJson.Str(el, "title")?.Trim();
        var body = PdJson.Str(el, "body")?.Trim();
        // TabFellBack compares resolved with declared, so it is also true when no tab field was
        // sent and declared is null.
        return new PersonaTabNoticeFrame
        {
            Type = type,
            Tab = resolved,
            TabFellBack = resolved != declared,
            Title = string.IsNullOrEmpty(title) ? "分身找你" : title!,
            Body = string.IsNullOrEmpty(body) ? "点开看看它说了什么" : body!,
            TenantCode = PdJson.Str(el, "tenantCode"),
        };
    }
}

/// <summary>
/// 分身数据变化的宿主消息：草稿、发送结果，或页面重新可见时的补推。
/// </summary>
public sealed class PersonaChangedMessage
{
    public const string BridgeType = "persona.changed";
    public const string SendResultType = "persona_send_result";

    /// <summary>draft / send_result / resume</summary>
    public string Kind { get; init; } = "";

    public string? MatterId { get; init; }
    public string? DraftId { get; init; }

    /// <summary>persona_draft / persona_send_result 帧 → 变化消息；其他帧返回 null</summary>
    public static PersonaChangedMessage? FromFrame(string type, JsonElement el)
    {
        // Only draft and send_result frames produce a message; every other type returns null and
        // the router emits nothing.
        var kind = type switch
        {
            PersonaFrameRouter.DraftType => "draft",
            SendResultType => "send_result",
            _ => null,
        };
        if (kind == null) return null;
        return new PersonaChangedMessage
        {
            Kind = kind,
            MatterId = PdJson.Id(el, "matterId"),
            DraftId = PdJson.Id(el, "draftId"),
        };
    }

    /// <summary>页面重新可见时补推的一条</summary>
    public static PersonaChangedMessage Resume() => new() { Kind = "resume" };

    /// <summary>IPC 载荷；为空的字段不放</summary>
    public IReadOnlyDictionary<string, string> ToPayload()
    {
        // kind is always present, even if empty; PdJson.Id never yields empty strings, so a null
        // check is enough for the ids.
        var d = new Dictionary<string, string> { ["kind"] = Kind };
        if (MatterId != null) d["matterId"] = MatterId;
        if (DraftId != null) d["draftId"] = DraftId;
        return d;
    }
}

/// <summary>
/// 小鲸任务清单变化的宿主消息。
/// </summary>
public sealed record WhaleTasksChangedMessage(
    string Event,
    string Source,
    string? TaskId,
    string? Title)
{
    public const string BridgeType = "tasks.changed";

    /// <summary>IPC 载荷；空白字段不放</summary>
    public IReadOnlyDictionary<string, string> ToPayload()
    {
        var d = new Dictionary<string, string>();
        // Whitespace-only values are dropped like nulls, so even event or source can be absent
        // from the payload.
        void Put(string k, string? v) { if (!string.IsNullOrWhiteSpace(v)) d[k] = v!; }
        Put("event", Event);
        Put("source", Source);
        Put("taskId", TaskId);
        Put("title", Title);
        return d;
    }
}

/// <summary>
/// 页面恢复补推的节流：第一次只记下时间不推；之后距上次不足 Window 的不推。
/// </summary>
public sealed class PersonaResumeThrottle
{
    /// <summary>
    /// Holds the time of the first call or of the last successful push, and is null until
    /// ShouldPush first runs.
    /// </summary>
    private TimeSpan? _last;

    public TimeSpan Window { get; }

    public PersonaResumeThrottle(TimeSpan window)
    {
        Window = window;
    }

    /// <summary>
    /// With a 5s window, a first call at 10s records and returns false, 12s returns false without
    /// moving the mark, and 16s returns true and records 16s.
    /// </summary>
    public bool ShouldPush(TimeSpan now)
    {
        if (_last is not { } last)
        {
            _last = now;
            return false;
        }
        // Refused calls leave _last unchanged, so the window counts from the last push rather than
        // from the last attempt.
        if (now - last < Window) return false;
        _last = now;
        return true;
    }
}
