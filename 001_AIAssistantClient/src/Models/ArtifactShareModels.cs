/*
 * Turns JSON elements from the sharing service into three view models: shared items, spaces, and
 * mention inbox rows. Each From factory first rejects elements that are not objects or that lack
 * their id field or fields, and returns null so a caller can skip bad rows. It then reads every
 * field through JsonRead, which returns "" or null for missing or mistyped strings, false for
 * booleans and a fallback for ints. The display properties are recomputed from the stored strings
 * on each read, and no instance shares state with another.
 */
using System.Text.Json;
using AIAssistantClient.Helpers;

namespace AIAssistantClient.Models;

/// <summary>
/// 共享对象列表的一条 —— 对应 docs-svc 返回的共享条目。
///
/// 可空字段（ownerUid/ownerName 等）为 null 时可能缺省整个属性，所以
/// 用 <see cref="JsonRead.StrOrNull"/> 按属性是否存在 / 是否为字符串判定，
/// 而不是无条件 `GetString()`。
///
/// `CreatedAt/UpdatedAt` 是 ISO UTC，经 `WhaleTime.Short` 转成徽章文字。
/// </summary>
public class SharedDocItem
{
    /// <summary>对象 id（`docId`）。</summary>
    public string DocId { get; init; } = "";

    /// <summary>标题（`title`）。</summary>
    public string Title { get; init; } = "";

    /// <summary>owner uid（`ownerUid`）。</summary>
    public string? OwnerUid { get; init; }

    /// <summary>owner 显示名（`ownerName`）；缺省为 null，此时
    /// <see cref="DisplayOwner"/> 退到 uid。</summary>
    public string? OwnerName { get; init; }

    /// <summary>创建时间（ISO UTC）。</summary>
    public string CreatedAt { get; init; } = "";

    /// <summary>最近更新时间（ISO UTC）；徽章用这个。</summary>
    public string UpdatedAt { get; init; } = "";

    /// <summary>显示标题；为空时退到 <see cref="AssetKinds.Untitled"/>。</summary>
    public string DisplayTitle
    {
        get
        {
            // IsNullOrWhiteSpace means a title made only of spaces, e.g. "  ", also falls back to
            // the untitled text, not just an empty one.
            if (!string.IsNullOrWhiteSpace(Title)) return Title;
            return AssetKinds.Untitled("doc");
        }
    }

    /// <summary>若没有 name，用 owner uid 兜底。</summary>
    public string DisplayOwner
    {
        get
        {
            // Name is checked before uid: OwnerName "  " with OwnerUid "u1" gives "u1", and when
            // both are blank the result is "", so the owner text can render empty.
            if (!string.IsNullOrWhiteSpace(OwnerName)) return OwnerName!;
            if (!string.IsNullOrWhiteSpace(OwnerUid)) return OwnerUid!;
            return "";
        }
    }

    /// <summary>更新时间徽章。</summary>
    public string WhenText => WhaleTime.Short(UpdatedAt);

    /// <summary><see cref="JsonElement"/> → 强类型对象；字段类型不对时用 fallback
    /// （字符串 "" / 可空走 <see cref="JsonRead.StrOrNull"/>）。docId 缺失时返回 null。</summary>
    public static SharedDocItem? From(JsonElement el)
    {
        // TryGetProperty only works on object elements, so this check must come before any
        // JsonRead call; arrays, strings and JSON null give null here instead of failing inside
        // the reads.
        if (el.ValueKind != JsonValueKind.Object) return null;
        var id = JsonRead.Str(el, "docId");
        // Str returns "" both when docId is missing and when it is not a string, e.g. the number
        // 42, so either case drops the row.
        if (id.Length == 0) return null;
        return new SharedDocItem
        {
            DocId = id,
            Title = JsonRead.Str(el, "title"),
            OwnerUid = JsonRead.StrOrNull(el, "ownerUid"),
            OwnerName = JsonRead.StrOrNull(el, "ownerName"),
            CreatedAt = JsonRead.Str(el, "createdAt"),
            UpdatedAt = JsonRead.Str(el, "updatedAt"),
        };
    }
}

/// <summary>空间概要 —— 对应 `listArtifactSpaces` 返回的一条。</summary>
public class DocSpaceItem
{
    /// <summary>空间 id。</summary>
    public string Id { get; init; } = "";

    /// <summary>空间显示名；为空时走「未命名空间」。</summary>
    public string Name { get; init; } = "";

    /// <summary>owned = true 表示这是自己创建的。</summary>
    public bool Owned { get; init; }

    /// <summary>共享对象数。</summary>
    public int DocCount { get; init; }

    /// <summary>成员数。</summary>
    public int MemberCount { get; init; }

    /// <summary>Name 为空时显示的兜底标题。</summary>
    public string DisplayName
    {
        get
        {
            // Uses the same whitespace rule as SharedDocItem.DisplayTitle, but the fallback is a
            // fixed literal rather than AssetKinds.Untitled.
            if (!string.IsNullOrWhiteSpace(Name)) return Name;
            return "未命名空间";
        }
    }

    /// <summary>「N 篇 · N 位成员」副标题。</summary>
    public string SubtitleText => $"{DocCount} 篇 · {MemberCount} 位成员";

    /// <summary>同 SharedDocItem.From；id 缺失时返回 null。</summary>
    public static DocSpaceItem? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var id = JsonRead.Str(el, "id");
        if (id.Length == 0) return null;
        return new DocSpaceItem
        {
            Id = id,
            Name = JsonRead.Str(el, "name"),
            Owned = JsonRead.Bool(el, "owned"),
            DocCount = JsonRead.Int(el, "docCount"),
            MemberCount = JsonRead.Int(el, "memberCount"),
        };
    }
}

/// <summary>@提及收件箱的一条 —— 对应 docs-svc `listDocMentions` 的单条 mention 行。
/// `ActorName` 可能为 null。</summary>
public class DocMentionItem
{
    /// <summary>mention id。</summary>
    public string MentionId { get; init; } = "";

    /// <summary>被提及对象的 id。</summary>
    public string DocId { get; init; } = "";

    /// <summary>来源租户。</summary>
    public string TenantCode { get; init; } = "";

    /// <summary>被提及对象的标题。</summary>
    public string DocTitle { get; init; } = "";

    /// <summary>提及者 uid。</summary>
    public string? ActorUid { get; init; }

    /// <summary>提及者显示名；可能为 null。</summary>
    public string? ActorName { get; init; }

    /// <summary>mention 来源。</summary>
    public string Source { get; init; } = "";

    /// <summary>对应会话 id；可能为 null。</summary>
    public string? ThreadId { get; init; }

    /// <summary>对应消息块 id；可能为 null。</summary>
    public string? BlockId { get; init; }

    /// <summary>正文摘录。</summary>
    public string Snippet { get; init; } = "";

    /// <summary>是否已读。</summary>
    public bool Read { get; init; }

    /// <summary>到达时间（ISO UTC）。</summary>
    public string CreatedAt { get; init; } = "";

    /// <summary>显示标题；为空时退到 <see cref="AssetKinds.Untitled"/>。</summary>
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DocTitle)) return DocTitle;
            return AssetKinds.Untitled("doc");
        }
    }

    /// <summary>提及者显示名；没有 name 时用 uid，都没有时为「有人」。</summary>
    public string DisplayActor
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ActorName))
                return string.IsNullOrWhiteSpace(ActorUid) ? "有人" : ActorUid!;
            return ActorName!;
        }
    }

    /// <summary>到达时间徽章。</summary>
    public string WhenText => WhaleTime.Short(CreatedAt);

    /// <summary>同 <see cref="SharedDocItem.From"/>；mentionId/docId 缺失返回 null。</summary>
    public static DocMentionItem? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var mid = JsonRead.Str(el, "mentionId");
        var did = JsonRead.Str(el, "docId");
        // Both ids must be non-empty strings: a row with a mentionId but no string docId is
        // dropped as well.
        if (mid.Length == 0 || did.Length == 0) return null;
        return new DocMentionItem
        {
            MentionId = mid,
            DocId = did,
            TenantCode = JsonRead.Str(el, "tenantCode"),
            DocTitle = JsonRead.Str(el, "docTitle"),
            ActorUid = JsonRead.StrOrNull(el, "actorUid"),
            ActorName = JsonRead.StrOrNull(el, "actorName"),
            Source = JsonRead.Str(el, "source"),
            ThreadId = JsonRead.StrOrNull(el, "threadId"),
            BlockId = JsonRead.StrOrNull(el, "blockId"),
            Snippet = JsonRead.Str(el, "snippet"),
            Read = JsonRead.Bool(el, "read"),
            CreatedAt = JsonRead.Str(el, "createdAt"),
        };
    }
}

/// <summary>共享工具 —— 解析 JsonElement 用，避免每个调用方各写一份。</summary>
internal static class JsonRead
{
    /// <summary>
    /// Returns "" for a missing property, a non-string value or JSON null, so callers can test
    /// Length == 0 instead of checking for null.
    /// </summary>
    public static string Str(JsonElement el, string name)
    {
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Unlike Str, this keeps absent and present apart: a missing or non-string property gives
    /// null, while a present "" stays "".
    /// </summary>
    public static string? StrOrNull(JsonElement el, string name)
    {
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    public static bool Bool(JsonElement el, string name)
    {
        // Only JsonValueKind.True gives true; false, a missing property, null, "true" and 1 all
        // give false.
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }

    public static int Int(JsonElement el, string name, int fallback = 0)
    {
        // GetInt32 is called only when the value is a JSON number; a missing or non-number
        // property returns fallback, which is 0 unless the caller passes another value.
        return el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
    }
}
