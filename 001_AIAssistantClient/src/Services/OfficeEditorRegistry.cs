using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using AIAssistantClient.Models;
using AIAssistantClient.Views;

namespace AIAssistantClient.Services;

/// <summary>
/// 打开中的 Office 编辑器登记表：按路径找编辑器、按会话关编辑器、文件⇄聊天的关联
/// （OfficeConversationBindings 持久化），以及给聊天轮次附上当前文档状态。
/// </summary>
internal static class OfficeEditorRegistry
{
    private static readonly object Gate = new();
    private static readonly List<OfficeFileEditorControl> Editors = new();
    /// <summary>每个会话最后获得焦点的文件（null 会话记在空键下）。</summary>
    private static readonly Dictionary<string, string> ActivePaths = new(StringComparer.Ordinal);

    internal static ConfigManager? Config { get; private set; }
    internal static ConversationService? Conversations { get; set; }
    internal static AppState? AppState { get; set; }
    /// <summary>主窗口接线：在聊天里打开一个文件。</summary>
    internal static Func<string, Task>? OpenInChatRequested { get; set; }
    /// <summary>主窗口接线：切到这个会话。</summary>
    internal static Action<string>? ActivateConversation { get; set; }

    internal static string BindingFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIAssistantClient", "office-conversations.json");

    internal static void Configure(ConfigManager config) => Config = config;

    /// <summary>
    /// Without configuration, the key falls back to the "local" tenant and the Windows user name.
    /// Bindings then land in a different bucket than after login.
    /// </summary>
    private static string Key(string path) => OfficeLocalFile.Key(Config?.TenantCode ?? "local", Config?.UserUnionId ?? Environment.UserName, path);

    /// <summary>
    /// Callers iterate and await on a copy outside the lock. PrepareCloseAsync can unregister
    /// editors while the loop runs.
    /// </summary>
    private static OfficeFileEditorControl[] Snapshot() { lock (Gate) return Editors.ToArray(); }

    internal static void Register(OfficeFileEditorControl editor) { lock (Gate) Editors.Add(editor); }

    internal static void Unregister(OfficeFileEditorControl editor) { lock (Gate) Editors.Remove(editor); }

    /// <summary>
    /// Closed editors never hold a path. Comparison is case-insensitive and covers both FilePath
    /// and OwnedPath.
    /// </summary>
    private static bool Holds(OfficeFileEditorControl editor, string path)
        => !editor.IsClosed && (editor.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase) || editor.OwnedPath.Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>当前账号下持有这个路径的编辑器。</summary>
    internal static OfficeFileEditorControl? FindCurrent(string path)
    {
        // Normalising first lets relative or differently spelled paths match the stored full
        // paths.
        path = Path.GetFullPath(path);
        return Snapshot().FirstOrDefault(e => e.IsCurrentIdentity && Holds(e, path));
    }

    /// <summary>任一未关闭的编辑器（不分账号）持有这个路径。</summary>
    internal static bool IsHeld(string path)
    {
        path = Path.GetFullPath(path);
        return Snapshot().Any(e => Holds(e, path));
    }

    internal static bool OtherHolds(string path, OfficeFileEditorControl self)
    {
        path = Path.GetFullPath(path);
        return Snapshot().Any(e => !ReferenceEquals(e, self) && Holds(e, path));
    }

    internal static void SetActive(string? conversationId, string path)
    {
        lock (Gate) ActivePaths[conversationId ?? ""] = Path.GetFullPath(path);
    }

    internal static Task OpenInChatAsync(string path) => OpenInChatRequested?.Invoke(path) ?? Task.CompletedTask;

    internal static Task RememberChatAsync(string path, string conversationId)
        => Task.Run(() => OfficeConversationBindings.Bind(Key(path), conversationId, BindingFile));

    internal static async Task BindToChatAsync(OfficeFileEditorControl editor, string conversationId)
    {
        // The binding is persisted before the editor's fields change. If saving throws, the editor
        // keeps its old conversation.
        await RememberChatAsync(editor.FilePath, conversationId);
        editor.ConversationId = conversationId;
        editor.HasDedicatedConversation = true;
        SetActive(conversationId, editor.FilePath);
    }

    /// <summary>另存为改了路径：关联从旧路径搬到新路径。</summary>
    internal static Task RebindConversationAsync(OfficeFileEditorControl editor, string oldPath)
    {
        var session = editor.ConversationId;
        if (session == null) return Task.CompletedTask;
        // Both keys are computed now, before Task.Run, so a later path change cannot alter which
        // binding moves.
        var key = Key(editor.FilePath);
        var oldKey = Key(oldPath);
        return Task.Run(() => OfficeConversationBindings.Bind(key, session, BindingFile, oldKey));
    }

    /// <summary>
    /// 把编辑器接到一个聊天并切过去：指定的会话；或（非新任务时）它当前的会话、这个文件上次关联的会话；
    /// 都没有就新建一个。
    /// 侧栏里的文件页随之挪到这个会话下。
    /// </summary>
    internal static async Task AttachConversationAsync(OfficeFileEditorControl editor, bool newTask = false, string? conversationId = null)
    {
        if (editor.IsClosed || !editor.IsCurrentIdentity) throw new IOException("文件或账号已变化，请重新打开");
        // Precedence is an explicit id, then (unless newTask) the editor's current conversation,
        // then the stored binding, and otherwise a new conversation.
        var id = conversationId ?? (newTask ? null : editor.ConversationId
            ?? await Task.Run(() => OfficeConversationBindings.Find(Key(editor.FilePath), BindingFile)));
        if (id == null)
        {
            var conversations = Conversations ?? throw new IOException("客户端会话尚未就绪");
            id = (await conversations.CreateConversationAsync(null, null, null))?.Id;
            if (string.IsNullOrEmpty(id)) throw new IOException("没有建立聊天，请检查登录或网络后重试");
        }
        // This check repeats because the awaits above may have let the editor close or the account
        // switch.
        if (editor.IsClosed || !editor.IsCurrentIdentity) throw new IOException("文件或账号已变化，请重新打开");
        await BindToChatAsync(editor, id);
        if (editor.HostTabId is { } tabId) SidePanelRouter.TransferFileToSession(tabId, id);
        ActivateConversation?.Invoke(id);
    }

    private static async Task<bool> CloseEachAsync(IEnumerable<OfficeFileEditorControl> editors)
    {
        // This stops at the first editor that refuses to close. Editors before it stay closed.
        foreach (var editor in editors)
            if (!await editor.PrepareCloseAsync()) return false;
        return true;
    }

    internal static Task<bool> CloseAllAsync() => CloseEachAsync(Snapshot());

    internal static Task<bool> CloseConversationAsync(string conversationId)
        => CloseEachAsync(Snapshot().Where(e => e.OwnsConversation(conversationId)));

    /// <summary>侧栏关文件页之前：这个页签里（或持有这个路径）的编辑器须先关成功。</summary>
    internal static Task<bool> ClosePathAsync(string path, string tabId)
    {
        var editor = Snapshot().FirstOrDefault(e => !e.IsClosed && e.HostTabId == tabId) ?? FindCurrent(path);
        return editor == null ? Task.FromResult(true) : editor.PrepareCloseAsync();
    }

    /// <summary>托盘「退出」：所有编辑器都关成功才退出程序。</summary>
    internal static async Task RequestExitAsync()
    {
        if (await CloseAllAsync()) Application.Current.Shutdown();
    }

    /// <summary>AI 的工具改过磁盘后，让这个会话的编辑器立即复查外部改动。</summary>
    internal static void RefreshExternalFiles(string? sessionId)
    {
        // A null sessionId refreshes every editor. The checks are queued on each editor's
        // dispatcher and not awaited.
        foreach (var editor in Snapshot().Where(e => sessionId == null || e.OwnsConversation(sessionId)))
            _ = editor.Dispatcher.InvokeAsync(() => editor.CheckExternalAsync(true));
    }

    /// <summary>主聊天的一轮：附上这个会话当前（最后获得焦点）的编辑器状态。</summary>
    internal static Task<string?> ContextAsync(string sessionId)
    {
        string? active;
        lock (Gate) active = ActivePaths.GetValueOrDefault(sessionId);
        var owned = Snapshot().Where(e => !e.IsClosed && e.IsCurrentIdentity && e.ConversationId == sessionId).ToList();
        // The last-focused file is preferred. If it is closed or belongs elsewhere, the first
        // owned editor is used instead.
        var editor = owned.FirstOrDefault(e => active != null && e.FilePath.Equals(active, StringComparison.OrdinalIgnoreCase)) ?? owned.FirstOrDefault();
        return editor == null ? Task.FromResult<string?>(null) : ContextForEditorAsync(editor, sessionId, () => true, false);
    }

    /// <summary>
    /// 编辑器此刻的身份、修订与选区引用（引用随本轮取走），加上 office_editor 的调用约定。
    /// 任一步后会话已变（<paramref name="current"/> 为 false）或编辑器未就绪时返回 null。
    /// </summary>
    internal static async Task<string?> ContextForEditorAsync(OfficeFileEditorControl editor, string sessionId, Func<bool> current, bool documentChat)
    {
        // Document chats match on DocumentConversationId and main chats on ConversationId. A
        // mismatch yields null before any editor call.
        if (!(documentChat ? editor.DocumentConversationId == sessionId : editor.ConversationId == sessionId)) return null;
        try
        {
            var state = await editor.Dispatcher.InvokeAsync(() => editor.SendAsync("get_state", new())).Task.Unwrap();
            // current() is re-checked after every await. A conversation switched mid-call gets no
            // stale context.
            if (!current() || editor.IsClosed) return null;
            // A missing revision is treated as 0.
            var revision = state["revision"]?.GetValue<int>() ?? 0;
            var format = OfficeLocalFile.Format(editor.FilePath);
            var context = new JsonObject
            {
                ["path"] = editor.FilePath,
                ["format"] = format,
                ["instanceId"] = editor.InstanceId,
                ["documentKey"] = editor.DocumentKey,
                ["revision"] = revision,
                ["dirty"] = state["dirty"]?.GetValue<bool>() ?? false,
                ["readOnly"] = editor.IsReadOnly,
                ["references"] = editor.References.Take(editor.InstanceId, editor.DocumentKey, revision),
                ["contract"] = OfficeEditorPayload.Contract(),
            };
            if (format == "pdf")
            {
                var capabilities = await editor.Dispatcher.InvokeAsync(() => editor.SendAsync("read_context", new() { ["expectedRevision"] = revision, ["query"] = "capabilities" })).Task.Unwrap();
                if (!current()) return null;
                // If the reply has no "capabilities" object, the whole reply is used as the
                // capabilities.
                context["guidance"] = OfficePdfPolicy.Guidance(capabilities["capabilities"] as JsonObject ?? capabilities);
            }
            return "当前打开的本地文档（用 office_editor 工具按 path 操作，写入须带 instanceId/documentKey/expectedRevision）：\n" + context.ToJsonString(CriteriaExtractor.RequestJson);
        }
        catch (IOException ex)
        {
            Logger.Warn("[OfficeEditor] 文档状态不可用：" + ex.Message);
            return null;
        }
    }
    /// <summary>
    /// 本机工具 office_editor：{path, command, payload}。找到持有该路径的编辑器，会话须判得出
    /// 文件夹或拥有这个编辑器；除首次 get_state 外须带当前 instanceId/documentKey，再转给编辑器页面。
    /// </summary>
    internal static async Task<string> ExecuteToolAsync(string toolInputJson, string sessionId, FolderBinding binding)
    {
        var request = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(toolInputJson) ?? new();
        // Fields that are absent or not strings count as missing.
        string? Str(string name) => request.TryGetValue(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
        var path = Str("path") ?? "";
        var command = Str("command") ?? "";
        // An empty path never looks up an editor and reports editor_not_open.
        var editor = path.Length == 0 ? null : FindCurrent(path);
        if (editor == null)
            return new JsonObject { ["ok"] = false, ["code"] = "editor_not_open", ["error"] = "这个文件没有在编辑器中打开：" + path }.ToJsonString(CriteriaExtractor.RequestJson);
        // The scope check runs before the payload is parsed, so a denied session learns nothing
        // about the payload.
        if (NativeCallScope.DenyReason("office_editor", binding, editor.OwnsConversation(sessionId)) is { } deny)
            return new JsonObject { ["ok"] = false, ["code"] = "session_folder_unresolved", ["error"] = deny }.ToJsonString(CriteriaExtractor.RequestJson);
        JsonObject payload;
        try { payload = OfficeEditorPayload.Read(request, out _); }
        catch (IOException ex) { return OfficeEditorPayload.Failure(path, request, ex.Message).ToJsonString(CriteriaExtractor.RequestJson); }
        // get_state is exempt so the model can learn the current instanceId and documentKey before
        // its first write.
        if (command != "get_state" && !OfficeEditorTarget.Matches(editor.InstanceId, editor.DocumentKey, payload))
            return new JsonObject { ["ok"] = false, ["code"] = "stale_identity", ["error"] = "instanceId/documentKey 与当前编辑器不一致，请先 get_state", ["command"] = command,
                ["diagnostic"] = OfficeEditorTarget.Diagnose(editor.InstanceId, editor.DocumentKey, payload) }.ToJsonString(CriteriaExtractor.RequestJson);
        try
        {
            var result = await editor.Dispatcher.InvokeAsync(() => editor.SendAsync(command, OfficeEditorTarget.AdapterPayload(payload))).Task.Unwrap();
            // The current identity is stamped on every successful result for the next call to
            // reuse.
            result["instanceId"] = editor.InstanceId;
            result["documentKey"] = editor.DocumentKey;
            return result.ToJsonString(CriteriaExtractor.RequestJson);
        }
        catch (Exception ex) { return OfficeEditorPayload.ExecutionFailure(path, command, ex).ToJsonString(CriteriaExtractor.RequestJson); }
    }
}
