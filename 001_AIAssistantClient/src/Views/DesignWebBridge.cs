using System.Text.Json;
using System.Text.Json.Nodes;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// <see cref="DesignWebControl"/> 脚本桥里不碰 WebView2 的一半：宿主报文、对页面请求的回执，
/// 以及页面对小鲸看板（tasks.*）与文档收件箱（docInbox.*）服务的请求。
/// </summary>
internal static class DesignWebBridge
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads for reply payloads.
    /// </summary>
    private static readonly JsonSerializerOptions ReplyJson = new(JsonSerializerDefaults.Web);

    /// <summary>宿主报文信封；payload 不是 JSON 对象时为 null（不发）。</summary>
    internal static string? Message(int v, string id, string type, string payloadJson) =>
        TodoWebChange.BuildBridgeMessage(v, id, payloadJson, type);

    /// <summary>回执：<c>type + ".result"</c>，带回请求的 requestId；不是对象的内容放在 value 里。</summary>
    internal static string? Reply(int v, string id, string requestType, IReadOnlyDictionary<string, string> req, object payload)
    {
        var node = JsonSerializer.SerializeToNode(payload, ReplyJson);
        // Arrays and scalars are wrapped as { "value": … }, so there is always an object to carry
        // requestId.
        var body = node as JsonObject ?? new JsonObject { ["value"] = node };
        // A request without requestId still gets a reply, carrying an empty requestId.
        body["requestId"] = req.TryGetValue("requestId", out var rid) ? rid : "";
        return Message(v, id, requestType + ".result", body.ToJsonString());
    }

    /// <summary>页面对服务的请求：认得的类型调用服务并返回回执内容，其余返回 null。</summary>
    internal static async Task<object?> ServeAsync(string type, JsonElement p, WhaleTasksService? tasks, CloudDocInboxService? inbox)
    {
        // Null means "not a service request": the caller then tries its other handlers and sends
        // no reply.
        if (p.ValueKind != JsonValueKind.Object) return null;
        string S(string k) => JsonRead.Str(p, k);
        // An absent or non-object key gives an empty dictionary, never null.
        Dictionary<string, object?> Obj(string k) => p.TryGetProperty(k, out var o) && o.ValueKind == JsonValueKind.Object
            ? o.Deserialize<Dictionary<string, object?>>()! : new();
        // When a service is missing, its types fall through to the final null rather than failing.
        if (tasks != null)
            switch (type)
            {
                case "tasks.action":
                    var (ok, msg) = await tasks.PerformAction(S("taskId"), S("action"), S("comment"), Obj("extra"));
                    return new { ok, msg };
                case "tasks.schedulePreview":
                    var (valid, times, schedule, execution) = await tasks.PreviewSchedule(S("triggerType"), Obj("triggerConfig"),
                        JsonRead.Int(p, "count", 3), S("taskType"), S("aiTaskPrompt"));
                    return new { ok = valid, times, schedule, execution };
                case "tasks.bindableSkills":
                    return new { groups = await tasks.FetchBindableSkills(S("triggerType"), Obj("triggerConfig")) };
                case "tasks.launchRun":
                    // The whole payload is read as the task, using the task service's own JSON
                    // options.
                    tasks.LaunchRun(p.Deserialize<WhaleTask>(WhaleJson.Options)!);
                    return new { ok = true };
                case "tasks.loadMoreDone":
                    await tasks.LoadMoreDone();
                    return new { items = tasks.DoneMore, hasMore = tasks.DoneHasMore };
            }
        if (inbox != null)
            switch (type)
            {
                // All three reply with the same mention-list snapshot, taken after the call.
                // markRead with missing or non-array mentionIds marks nothing, and null ids become
                // "".
                case "docInbox.markRead" or "docInbox.loadMoreMentions" or "docInbox.reloadMentions":
                    await (type == "docInbox.loadMoreMentions" ? inbox.LoadMoreMentionsAsync()
                        : type == "docInbox.reloadMentions" ? inbox.ReloadMentionsAsync()
                        : inbox.MarkReadAsync(p.TryGetProperty("mentionIds", out var ids) && ids.ValueKind == JsonValueKind.Array
                            ? ids.EnumerateArray().Select(i => i.GetString() ?? "").ToArray() : []));
                    return new { items = inbox.Mentions, hasMore = inbox.MentionsHasMore, unread = inbox.Unread, error = inbox.MentionsError };
                case "docInbox.reloadShared" or "docInbox.loadMoreShared":
                    await (type == "docInbox.reloadShared" ? inbox.ReloadSharedAsync() : inbox.LoadMoreSharedAsync());
                    return new { items = inbox.Shared, hasMore = inbox.SharedHasMore, error = inbox.SharedError };
                case "docInbox.loadSpaces":
                    await (JsonRead.Bool(p, "reload") ? inbox.ReloadSpacesAsync() : inbox.LoadSpacesIfNeededAsync());
                    // Spaces are not paged here, so hasMore is always false.
                    return new { items = inbox.Spaces, hasMore = false, error = inbox.SpacesError };
                case "docInbox.openSpace" or "docInbox.loadMoreSpaceDocs":
                    // openSpace without a readable space replies with an error and leaves the
                    // space list untouched.
                    if (type == "docInbox.loadMoreSpaceDocs") await inbox.LoadMoreSpaceDocsAsync();
                    else if (DocSpaceItem.From(p) is { } space) await inbox.OpenSpaceAsync(space);
                    else return new { error = "缺少空间 id" };
                    return new { items = inbox.SpaceDocs, hasMore = inbox.SpaceDocsHasMore, error = inbox.SpaceDocsError };
            }
        return null;
    }
}
