/*
 * Keeps the chat sidebar's conversation list and the open conversation's messages in step with a
 * cloud sessions API, with local disk caches as a fallback. LoadConversationsAsync first paints
 * the list from a cache, then merges a server page, keeping sessions that are still pending
 * locally and the current one. Per-session edits change Conversations on the UI dispatcher first,
 * then send a PATCH and roll back if it fails. SwitchConversation resets chat state, loads the
 * message page and sets up the third panel. Message rows are rebuilt into ChatMessage records,
 * with attachments downloaded in the background.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using AIAssistantClient.Models;
using AIAssistantClient.Helpers;

namespace AIAssistantClient.Services;

/// <summary>
/// Raises PropertyChanged for the loading and paging flags and for CurrentSessionId so bound views
/// refresh. Writes to Conversations and to the chat's Messages are marshalled through
/// Application.Current.Dispatcher.Invoke, because WPF collections bound to views may only be
/// changed on the UI thread.
/// </summary>
public class ConversationService : INotifyPropertyChanged
{
    private readonly ConfigManager _config;
    private readonly CredentialManager _credentials;
    private readonly WebSocketChatService _chat;
    private readonly Models.AppState _appState;
    /// <summary>
    /// Ten-second client used for every session, message and model call; MakeCloudRequest builds a
    /// fresh request for each call, since an HttpRequestMessage cannot be sent twice.
    /// </summary>
    private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(10), true);
    /// <summary>
    /// Separate client with a twenty-second timeout, used only by RequestInputAssistAsync.
    /// </summary>
    private readonly HttpClient _assistHttp = ApiHttp.Create(TimeSpan.FromSeconds(20), true);
    private readonly MenuService _menuService;

    public ObservableCollection<Conversation> Conversations { get; } = new();
    /// <summary>
    /// Ids that came from the cache paint or from a server page. In this class ids are only ever
    /// added here, in three places, and never removed.
    /// </summary>
    public HashSet<string> ServerLoadedIds { get; } = new();
    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
    private bool _loadFailed;
    public bool LoadFailed { get => _loadFailed; private set { _loadFailed = value; OnPropertyChanged(nameof(LoadFailed)); } }
    /// <summary>
    /// Until this UTC time, LoadCloudAsync throws SessionsRateLimitedException without making a
    /// request. The backoff applies only while TenantCode still equals _sessionsBackoffTenant, so a
    /// tenant switch sends the next load through right away.
    /// </summary>
    private DateTime _sessionsBackoffUntil = DateTime.MinValue;
    private string _sessionsBackoffTenant;

    /// <summary>
    /// _pushRefreshQueued is true while a RunPushRefreshLoopAsync loop is running.
    /// _pushRefreshDirty records that another refresh was asked for during that run. Both flags,
    /// and _lastPushRefreshAt, are read and written only under _pushRefreshLock.
    /// </summary>
    private bool _pushRefreshQueued;
    private bool _pushRefreshDirty;
    private DateTime _lastPushRefreshAt = DateTime.MinValue;
    private static readonly TimeSpan PushRefreshMinInterval = TimeSpan.FromSeconds(2);
    private readonly object _pushRefreshLock = new();

    /// <summary>
    /// Serves three roles: the page size sent to the server, the full-page test behind
    /// SessionsHasMore (30 or more rows means there may be more), and the number of rows saved in
    /// the index snapshot.
    /// </summary>
    private const int SessionPageSize = 30;
    private const string IndexCacheKey = "all";
    private const int MessagePageSize = 30;
    /// <summary>
    /// Highest server message page fetched for the current session. SwitchToConversation,
    /// LoadMessagesAsync and ReloadCurrentMessagesAsync reset it to 1; LoadMoreMessagesAsync
    /// advances it only when a page returns rows.
    /// </summary>
    private int _messagePage = 1;
    /// <summary>
    /// ReloadCurrentMessagesAsync tries up to five times, waiting ReloadRetryDelayMs between tries.
    /// The same 3000 ms value is also passed as the display time of the error bubbles.
    /// </summary>
    public const int ReloadMaxAttempts = 5;
    public const int ReloadRetryDelayMs = 3000;
    private int _sessionPage = 1;
    private bool _isLoadingMoreSessions;
    private bool _sessionsHasMore = true;
    public bool IsLoadingMoreSessions { get => _isLoadingMoreSessions; private set { _isLoadingMoreSessions = value; OnPropertyChanged(nameof(IsLoadingMoreSessions)); } }
    public bool SessionsHasMore { get => _sessionsHasMore; private set { _sessionsHasMore = value; OnPropertyChanged(nameof(SessionsHasMore)); } }

    /// <summary>
    /// Sessions created on this client that no server list page has returned yet.
    /// LoadConversationsAsync keeps them through a refresh so a new conversation does not vanish,
    /// and drops an id once the server lists it.
    /// </summary>
    private readonly HashSet<string> _pendingLocalSessionIds = new();

    public string CurrentSessionId => _chat.CurrentSessionId;

    private void NotifyCurrentSessionChanged() => OnPropertyChanged(nameof(CurrentSessionId));

    private string CloudBaseUrl => _config.ApiBaseUrl;

    /// <summary>
    /// All four paths sit under one folder in the user's local application data. The messages
    /// directory holds one JSON file per session id. The attachments directory holds one blob file
    /// per stored attachment.
    /// </summary>
    private static readonly string H5CacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "h5PanelCache.json");
    private static readonly string SidePanelFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "sidePanel.json");
    private static readonly string SessionMessagesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "sessionMessages");
    private static readonly string SessionAttachmentsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "sessionAttachments");
    public SidePanelStore SidePanels { get; }
    private readonly H5PanelSessionCache _h5Panels;

    /// <summary>
    /// Converts the AppState preview record to the cache's entry type; a null input gives null.
    /// </summary>
    private static H5PanelEntry ToEntry(Models.AppState.H5PreviewInfo info) =>
        info is null ? null : new H5PanelEntry(info.Url, info.Title, info.BfpToken);

    /// <summary>
    /// Reverse of ToEntry; a null entry gives null, which clears the preview panel when assigned.
    /// </summary>
    private static Models.AppState.H5PreviewInfo ToInfo(H5PanelEntry entry) =>
        entry is null ? null : new Models.AppState.H5PreviewInfo(entry.Url, entry.Title, entry.BfpToken);

    private static string SessionMessagesFile(string sessionId) =>
        Path.Combine(SessionMessagesDir, sessionId + ".json");

    /// <summary>
    /// Writes the finished messages (not streaming, with a non-empty Id) of a session to its JSON
    /// file. Each attachment is stored as a separate blob named "{messageId}_{index}_{safeName}",
    /// so the second image "a/b.png" of message "m1" becomes "m1_1_a_b.png". Any exception, whether
    /// per blob or for the whole write, is swallowed, so callers never see a failure.
    /// </summary>
    private static void PersistMessagesToDisk(string sessionId, List<ChatMessage> msgs)
    {
        try
        {
            var persisted = msgs
                .Where(m => !m.IsStreaming && !string.IsNullOrEmpty(m.Id))
                .Select(m =>
                {
                    var atts = new List<PersistedAttachment>();
                    for (int i = 0; i < m.Images.Count; i++)
                    {
                        var img = m.Images[i];
                        // Slashes and backslashes become underscores so a file name cannot point
                        // into another directory; an empty name becomes "img".
                        string safeName = (string.IsNullOrEmpty(img.FileName) ? "img" : img.FileName)
                            .Replace('/', '_').Replace('\\', '_');
                        string storeName = $"{m.Id}_{i}_{safeName}";
                        try
                        {
                            Directory.CreateDirectory(SessionAttachmentsDir);
                            string blobPath = Path.Combine(SessionAttachmentsDir, storeName);
                            // An existing blob is left as it is, so a blob keeps the bytes from
                            // its first write even when the message is persisted again.
                            if (!File.Exists(blobPath))
                                File.WriteAllBytes(blobPath, img.Data ?? Array.Empty<byte>());
                        }
                        catch { }
                        // Uses the length of the bytes in memory when there are any; otherwise
                        // falls back to the server-reported RemoteSize, which placeholder file
                        // attachments carry.
                        int realSize = img.Data?.Length ?? 0;
                        atts.Add(new PersistedAttachment(
                            string.IsNullOrEmpty(img.FileName) ? null : img.FileName,
                            img.MimeType, storeName,
                            string.IsNullOrWhiteSpace(img.SourcePath) ? null : img.SourcePath,
                            realSize > 0 ? realSize : img.RemoteSize));
                    }
                    return new PersistedMessage(
                        m.Id, (int)m.Role, m.Text, m.Timestamp,
                        atts.Count > 0 ? atts : null);
                })
                .ToList();
            // With nothing to persist, the method returns before touching disk, so an earlier file
            // for the session stays.
            if (persisted.Count == 0) return;
            Directory.CreateDirectory(SessionMessagesDir);
            File.WriteAllText(SessionMessagesFile(sessionId), JsonSerializer.Serialize(persisted));
        }
        catch { }
    }

    /// <summary>
    /// Reverses PersistMessagesToDisk. Attachments whose blob is missing or unreadable are dropped
    /// from the message, not failed on. A missing file, bad JSON or any other error gives an empty
    /// list. It is read only as the page-1 fallback in LoadMessagesCloudAsync.
    /// </summary>
    private static List<ChatMessage> LoadMessagesFromDisk(string sessionId)
    {
        try
        {
            var file = SessionMessagesFile(sessionId);
            if (!File.Exists(file)) return new();
            var persisted = JsonSerializer.Deserialize<List<PersistedMessage>>(File.ReadAllText(file));
            if (persisted == null || persisted.Count == 0) return new();
            return persisted.Select(r => new ChatMessage
            {
                Id = r.Id,
                Role = (MessageRole)r.Role,
                Text = r.Text,
                IsStreaming = false,
                Timestamp = r.Timestamp,
                Images = (r.Attachments ?? new()).Select(a =>
                {
                    try
                    {
                        var p = Path.Combine(SessionAttachmentsDir, a.File);
                        return File.Exists(p)
                            ? new MessageImage(File.ReadAllBytes(p), a.Mime,
                                a.Name ?? "", SourcePath: a.Source, RemoteSize: a.Size)
                            : null;
                    }
                    catch { return null; }
                }).Where(x => x != null).Select(x => x!).ToList()
            }).ToList();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Raised after the model catalog is replaced, and also when the model of a conversation
    /// outside the list changes, so pickers re-read their source.
    /// </summary>
    public event EventHandler SelectableModelsChanged;

    public List<SelectableModel> SelectableModels { get; private set; } = new();
    public List<ModelVendorGroup> ModelVendors { get; private set; } = new();

    /// <summary>
    /// Empty until LoadSelectableModelsAsync succeeds; EffectiveModelId returns it for
    /// conversations with no model of their own.
    /// </summary>
    public string DefaultModelId { get; private set; } = "";

    /// <summary>
    /// Kept in ConfigManager under this key. A null assignment is stored as "", and the getter
    /// turns a missing value into "".
    /// </summary>
    private const string StickyModelKey = "native_chat_sticky_model";
    public string StickyModelId
    {
        get => _config.Get<string>(StickyModelKey) ?? "";
        set => _config.Set(StickyModelKey, value ?? "");
    }

    /// <summary>
    /// The H5 panel cache gets delegates, not values, so each call reads the current tenant code
    /// and the live AppState preview panel. The side panel store is given the H5 cache path as well
    /// as its own file.
    /// </summary>
    public ConversationService(ConfigManager config, CredentialManager credentials,
        WebSocketChatService chat, Models.AppState appState, MenuService menuService)
    {
        _config = config;
        _credentials = credentials;
        _chat = chat;
        _appState = appState;
        _menuService = menuService;
        _h5Panels = new H5PanelSessionCache(
            H5CacheFilePath,
            () => _config.TenantCode,
            () => ToEntry(_appState.H5PreviewPanel),
            e => _appState.H5PreviewPanel = ToInfo(e));
        SidePanels = new SidePanelStore(SidePanelFilePath, H5CacheFilePath,
            () => _config.TenantCode,
            msg => AppLogger.Info("SidePanel", msg));
    }

    public void StartSyncEventListener() { }
    public void StopSyncEventListener() { }

    /// <summary>
    /// On success, the three catalog properties are swapped and the event raised in one dispatcher
    /// call, so handlers see a consistent set. A non-success status, a null catalog or any
    /// exception leaves the previous lists in place.
    /// </summary>
    public async Task LoadSelectableModelsAsync()
    {
        try
        {
            var req = MakeCloudRequest(HttpMethod.Get, $"{CloudBaseUrl}/api/native/models");
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var catalog = Models.ModelCatalog.Parse(doc.RootElement);
            if (catalog == null) return;
            var models = catalog.Models;
            var vendors = catalog.Vendors;
            var defId = catalog.DefaultModel;
            Application.Current.Dispatcher.Invoke(() =>
            {
                SelectableModels = models;
                ModelVendors = vendors;
                DefaultModelId = defId;
                SelectableModelsChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        catch { }
    }

    /// <summary>
    /// Searches the list first. A session outside the list is found only when it is the last
    /// conversation passed to SwitchConversation, through the _switchedConversation mirror.
    /// </summary>
    public Conversation? FindConversation(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;
        var conv = Conversations.FirstOrDefault(c => c.Id == sessionId);
        if (conv == null)
        {
            if (_switchedConversation?.Id != sessionId) return null;
            conv = _switchedConversation;
        }
        return conv;
    }

    /// <summary>
    /// Optimistic update. The sticky model is written first, when the agent's policy allows it, and
    /// is not restored if the server call fails. An empty or null model is stored as null locally
    /// but sent as "" to the server. On failure, the previous value is restored and an error bubble
    /// is shown.
    /// </summary>
    public async Task<bool> SetModelAsync(string sessionId, string? model,
        bool updateSticky = true)
    {
        if (updateSticky && Models.ExpertModelPolicy.UpdatesStickyModel(FindConversation(sessionId)?.AgentId))
            StickyModelId = model ?? "";
        var newValue = string.IsNullOrEmpty(model) ? null : model;
        // FirstOrDefault returns null when no row matches, and IndexOf(null) then gives -1, so one
        // expression covers both the found and missing cases.
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        var oldValue = idx >= 0 ? Conversations[idx].Model : FindConversation(sessionId)?.Model;
        // The row is replaced with a copy made by "with" instead of being changed in place, so the
        // ObservableCollection raises a Replace notification and the bound row redraws.
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { Model = newValue });
        else
            SetOffListModel(sessionId, newValue);

        try
        {
            var req = MakeCloudRequest(new HttpMethod("PATCH"), $"{CloudBaseUrl}/api/native/sessions/{sessionId}");
            req.Content = new StringContent(JsonSerializer.Serialize(new { model = model ?? "" }),
                Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                RollbackModel(sessionId, oldValue);
                _appState.ShowBubble("切换模型失败，请重试", BubbleType.Error, ReloadRetryDelayMs);
                return false;
            }
            return true;
        }
        catch
        {
            RollbackModel(sessionId, oldValue);
            _appState.ShowBubble("切换模型失败，请重试", BubbleType.Error, ReloadRetryDelayMs);
            return false;
        }
    }

    // 深度思考—会话级偏好（null/false=关，true=开；与 Model 同构）
    public async Task<bool> SetThinkingAsync(string sessionId, bool thinking)
    {
        // Same optimistic pattern as SetModelAsync, but only rows in the list are updated. For a
        // session outside the list, oldValue is null and nothing local changes, yet the PATCH is
        // still sent.
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        var oldValue = idx >= 0 ? Conversations[idx].Thinking : (bool?)null;
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { Thinking = thinking });

        try
        {
            var req = MakeCloudRequest(new HttpMethod("PATCH"), $"{CloudBaseUrl}/api/native/sessions/{sessionId}");
            req.Content = new StringContent(JsonSerializer.Serialize(new { thinking }),
                Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                RollbackThinking(sessionId, oldValue);
                _appState.ShowBubble("切换深度思考失败，请重试", BubbleType.Error, ReloadRetryDelayMs);
                return false;
            }
            return true;
        }
        catch
        {
            RollbackThinking(sessionId, oldValue);
            _appState.ShowBubble("切换深度思考失败，请重试", BubbleType.Error, ReloadRetryDelayMs);
            return false;
        }
    }

    /// <summary>
    /// Looks the index up again because the list may have changed while the request was in flight;
    /// a row removed by then is not restored.
    /// </summary>
    private void RollbackThinking(string sessionId, bool? oldValue)
    {
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { Thinking = oldValue });
    }

    private void RollbackModel(string sessionId, string? oldValue)
    {
        // A fresh lookup again. When the row is no longer in the list, the old value goes to the
        // off-list mirror instead.
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { Model = oldValue });
        else
            SetOffListModel(sessionId, oldValue);
    }

    // 错误列表会话不进 Conversations，镜像存 _switchedConversation 让切换按钮有展示源
    private void SetOffListModel(string sessionId, string? value)
    {
        // Acts only when the mirror still holds this session; a later switch to another
        // conversation turns the call into a no-op. The event makes the model picker read the
        // mirror's new Model.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_switchedConversation?.Id != sessionId) return;
            _switchedConversation = _switchedConversation with { Model = value };
            SelectableModelsChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Set by the owner of this service. It maps a container id to its project folder and is read
    /// when a conversation moves out of a project; while unset, the old FolderPath is kept.
    /// </summary>
    public Func<string, string> ProjectFolderLookup { get; set; }
    public Func<string, (bool active, string folder)> ProjectLookup { get; set; }

    /// <summary>
    /// Resolves the working folder from the conversation's web url, container, container folder and
    /// own folder, with ProjectLookup passed through.
    /// </summary>
    public ConversationFolder WorkingFolderFor(Models.Conversation c)
        => NativeCallScope.WorkingFolderOf(c.WebUrl,
            c.ContainerId, c.ContainerFolderPath, c.FolderPath, ProjectLookup);

    /// <summary>
    /// Moves a session into a container, or out of one when toContainerId is empty after trimming.
    /// It returns false if the row is not in the list, and true without a request if the container
    /// does not change. Moving in clears FolderPath. Moving out sets FolderPath to the project's
    /// folder when the lookup gives one, and keeps the old path otherwise. So a row in container
    /// "p1" whose lookup gives folder F ends up with ContainerId null and FolderPath F.
    /// </summary>
    public async Task<bool> MoveConversationAsync(string sessionId, string? toContainerId)
    {
        string target = (toContainerId ?? "").Trim();
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        if (idx < 0) return false;
        string oldContainerId = Conversations[idx].ContainerId;
        string oldFolderPath = Conversations[idx].FolderPath;
        if ((oldContainerId ?? "") == target) return true;
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (target.Length == 0)
            {
                string projFolder = oldContainerId == null ? null : ProjectFolderLookup?.Invoke(oldContainerId);
                Conversations[idx] = Conversations[idx] with
                {
                    ContainerId = null,
                    FolderPath = string.IsNullOrEmpty(projFolder) ? oldFolderPath : projFolder
                };
            }
            else
            {
                Conversations[idx] = Conversations[idx] with { ContainerId = target, FolderPath = null };
            }
        });
        try
        {
            var req = MakeCloudRequest(new HttpMethod("PATCH"), $"{CloudBaseUrl}/api/native/sessions/{sessionId}");
            // An empty container_id is what tells the server to take the session out of its
            // project.
            req.Content = new StringContent(JsonSerializer.Serialize(new { container_id = target }),
                Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req);
            if (resp.IsSuccessStatusCode)
            {
                Logger.Info($"[Conversation] 会话归属迁移成功 session={sessionId} → {(target.Length == 0 ? "普通会话" : target)}");
                return true;
            }
            // Puts the old container and folder back; the bubble text differs for moving out and
            // moving in.
            RollbackMove(sessionId, oldContainerId, oldFolderPath);
            Logger.Warn($"[Conversation] 会话归属迁移失败 session={sessionId} code={(int)resp.StatusCode}");
            _appState.ShowBubble(target.Length == 0 ? "移出项目失败，已撤回" : "移入项目失败，已撤回",
                BubbleType.Error, ReloadRetryDelayMs);
            return false;
        }
        catch (Exception ex)
        {
            RollbackMove(sessionId, oldContainerId, oldFolderPath);
            Logger.Warn($"[Conversation] 会话归属迁移异常 session={sessionId} err={ex.Message}");
            _appState.ShowBubble(target.Length == 0 ? "移出项目失败，已撤回" : "移入项目失败，已撤回",
                BubbleType.Error, ReloadRetryDelayMs);
            return false;
        }
    }

    /// <summary>
    /// Restores both fields together. A fresh index is used, and a row removed meanwhile is
    /// skipped.
    /// </summary>
    private void RollbackMove(string sessionId, string? oldContainerId, string? oldFolderPath)
    {
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { ContainerId = oldContainerId, FolderPath = oldFolderPath });
    }

    /// <summary>
    /// Local only: no request is sent. The dispatcher call is skipped when the model is already
    /// null.
    /// </summary>
    public void ClearSessionModelLocal(string sessionId)
    {
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == sessionId));
        if (idx >= 0 && Conversations[idx].Model != null)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { Model = null });
    }

    /// <summary>
    /// A null conversation or an empty Model falls back to DefaultModelId, which is "" until the
    /// catalog has loaded.
    /// </summary>
    public string EffectiveModelId(Conversation conv)
    {
        if (string.IsNullOrEmpty(conv?.Model)) return DefaultModelId;
        return conv.Model;
    }

    /// <summary>
    /// A null id, or an id not in the list, resolves to DefaultModelId.
    /// </summary>
    public string EffectiveModelId(string sessionId) =>
        EffectiveModelId(sessionId == null ? null : Conversations.FirstOrDefault(c => c.Id == sessionId));

    /// <summary>
    /// Returns the catalog's display name, or the raw id when the model is not in the current
    /// catalog.
    /// </summary>
    public string DisplayName(string id)
    {
        var m = SelectableModels.FirstOrDefault(x => x.Model == id);
        return m is null ? id : m.Name;
    }

    /// <summary>
    /// Does nothing when no sticky model is stored. It also skips a sticky model missing from a
    /// loaded catalog. While the catalog is still empty, the sticky id is applied without that
    /// check. The call is not awaited and passes updateSticky true, so it writes the same sticky
    /// value back.
    /// </summary>
    private void ApplyStickyModel(string sessionId)
    {
        string sticky = StickyModelId;
        if (string.IsNullOrEmpty(sticky)) return;
        if (SelectableModels.Count > 0 && !SelectableModels.Any(m => m.Model == sticky)) return;
        _ = SetModelAsync(sessionId, sticky);
    }

    /// <summary>
    /// Asks the cloud input assistant to classify the text and report missing or filled parameters.
    /// It returns null for blank text, a non-success status, a non-zero numeric code, a missing
    /// data object, or any exception, which is also logged. Absent string fields become "".
    /// </summary>
    public async Task<InputAssistResult?> RequestInputAssistAsync(string text, string sessionId = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // Unlike the session endpoints, this call goes to the base URL itself with an action
            // query parameter.
            var req = MakeCloudRequest(HttpMethod.Post, $"{CloudBaseUrl}?action=native_input_assist");
            var payload = new Dictionary<string, object>
            {
                ["text"] = text,
                ["client_caps"] = new[] { "param_panel" },
            };
            // session_id and tenant_code are sent only when they have values; client_caps always
            // announces param_panel support.
            if (!string.IsNullOrEmpty(sessionId)) payload["session_id"] = sessionId;
            var tenantCode = _config.TenantCode;
            if (!string.IsNullOrEmpty(tenantCode)) payload["tenant_code"] = tenantCode;
            var json = JsonSerializer.Serialize(payload);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var resp = await _assistHttp.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var raw = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Only a numeric non-zero code rejects the response; a missing code, or one that is
            // not a number, lets parsing continue.
            if (root.TryGetProperty("code", out var codeElem) &&
                codeElem.ValueKind == JsonValueKind.Number && codeElem.GetInt32() != 0) return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;

            var intent = data.TryGetProperty("intent", out var i) ? i.GetString() ?? "" : "";
            var matchedSkill = data.TryGetProperty("matched_skill", out var ms) ? ms.GetString() ?? "" : "";
            var question = data.TryGetProperty("question", out var q) ? q.GetString() ?? "" : "";
            var optimized = data.TryGetProperty("optimized_text", out var ot) ? ot.GetString() ?? "" : "";

            var missing = new List<MissingField>();
            if (data.TryGetProperty("missing_fields", out var mf) && mf.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in mf.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    // A missing or empty label falls back to the name. An entry is dropped only
                    // when both name and label are empty.
                    var label = item.TryGetProperty("label", out var l) && l.GetString() is { Length: > 0 } lv ? lv : name;
                    if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(label))
                        missing.Add(new MissingField(name, label));
                }
            }

            var filled = new List<FilledField>();
            if (data.TryGetProperty("filled_fields", out var ff) && ff.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in ff.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    var label = item.TryGetProperty("label", out var l) && l.GetString() is { Length: > 0 } lv ? lv : name;
                    var fvalue = item.TryGetProperty("value", out var fv) ? fv.GetString() ?? "" : "";
                    if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(label))
                        filled.Add(new FilledField(name, label, fvalue));
                }
            }

            ParamPanelPush panel = null;
            // A panel is built only when it names a non-empty skill. Prefilled keeps strings and
            // numbers (a number as its raw JSON text) and drops other kinds and empty values. So
            // {"city":"x","n":3,"ok":true} gives city "x" and n "3", and ok is dropped.
            if (data.TryGetProperty("panel", out var pp) && pp.ValueKind == JsonValueKind.Object)
            {
                var skill = pp.TryGetProperty("skill", out var psk) ? psk.GetString() ?? "" : "";
                if (!string.IsNullOrEmpty(skill))
                {
                    var prefilled = new Dictionary<string, string>();
                    if (pp.TryGetProperty("prefilled", out var pre) && pre.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in pre.EnumerateObject())
                        {
                            string v = prop.Value.ValueKind switch
                            {
                                JsonValueKind.String => prop.Value.GetString() ?? "",
                                JsonValueKind.Number => prop.Value.ToString(),
                                _ => "",
                            };
                            if (v.Length > 0) prefilled[prop.Name] = v;
                        }
                    }
                    var message = pp.TryGetProperty("message", out var pm) ? pm.GetString() ?? "" : "";
                    panel = new ParamPanelPush(skill, prefilled, message);
                }
            }

            return new InputAssistResult(intent, matchedSkill, missing, filled, question, optimized, panel);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("InputAssist", "请求输入助手失败", new Dictionary<string, string> { ["error"] = ex.Message });
            return null;
        }
    }

    /// <summary>
    /// Coalesces refresh requests. If a loop is already running, it only marks the loop dirty.
    /// Otherwise it claims the queued flag under the lock and starts the loop outside it, so at
    /// most one loop runs at a time.
    /// </summary>
    public void RequestPushRefresh()
    {
        lock (_pushRefreshLock)
        {
            if (_pushRefreshQueued)
            {
                _pushRefreshDirty = true;
                return;
            }
            _pushRefreshQueued = true;
        }
        _ = RunPushRefreshLoopAsync();
    }

    /// <summary>
    /// Each pass waits until two seconds have passed since the last refresh ended, runs
    /// LoadConversationsAsync, then exits unless a new request arrived meanwhile. For example, if
    /// the last refresh ended 0.5 s ago, the pass waits 1.5 s.
    /// </summary>
    private async Task RunPushRefreshLoopAsync()
    {
        try
        {
            while (true)
            {
                TimeSpan wait;
                lock (_pushRefreshLock)
                {
                    var elapsed = DateTime.UtcNow - _lastPushRefreshAt;
                    wait = elapsed >= PushRefreshMinInterval
                        ? TimeSpan.Zero
                        : PushRefreshMinInterval - elapsed;
                    // Dirty is cleared before the wait, so a request that arrives during the wait
                    // or the load sets it again and forces one more pass.
                    _pushRefreshDirty = false;
                }
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait);

                // InvokeAsync with an async delegate yields a DispatcherOperation whose result is
                // the load task itself; Unwrap makes this await cover the whole load, not only its
                // start.
                await Application.Current.Dispatcher.InvokeAsync(LoadConversationsAsync).Task.Unwrap();

                lock (_pushRefreshLock)
                {
                    // The timestamp is taken after the load finishes, so the two-second gap is
                    // measured from the end of one refresh to the start of the next.
                    _lastPushRefreshAt = DateTime.UtcNow;
                    if (!_pushRefreshDirty)
                    {
                        _pushRefreshQueued = false;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Both flags are reset so the next RequestPushRefresh can start a fresh loop, not find
            // the queued flag stuck at true.
            lock (_pushRefreshLock)
            {
                _pushRefreshQueued = false;
                _pushRefreshDirty = false;
            }
            Logger.Warn("[PushRefresh] 刷新异常 " + ex.Message);
        }
    }

    public async Task LoadConversationsAsync()
    {
        // 已有内容（推送驱动的刷新）保持不闪 loading
        bool hasContent = Conversations.Count > 0;

        // 本地零会话时先用缓存铺屏
        if (!hasContent)
        {
            // The cache is keyed by the "index" bucket, IndexCacheKey, the union id and the
            // tenant, so another user's or tenant's list is never painted.
            var (uid, tenant) = CacheIdentity;
            var cached = SessionListCache.Load("index", IndexCacheKey, uid, tenant);
            if (cached != null && cached.Count > 0)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var c in cached)
                    {
                        Conversations.Add(c);
                        ServerLoadedIds.Add(c.Id);
                    }
                });
                hasContent = true;
                Logger.Info($"[Conversation] 会话列表缓存铺屏 {cached.Count} 条");
            }
        }

        // The loading spinner shows only when nothing is on screen yet; a refresh over cached or
        // existing rows stays silent.
        IsLoading = !hasContent;
        LoadFailed = false;

        try
        {
            try
            {
                // LoadCloudAsync returns an empty list when the device or union id is missing. The
                // merge below then removes every row except pending and current sessions.
                var items = await LoadCloudAsync();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    _sessionPage = 1;
                    SessionsHasMore = items.Count >= SessionPageSize;

                    var serverIds = items.Select(c => c.Id).ToHashSet();
                    // Pending ids that the server now returns are no longer pending, so later
                    // refreshes treat them like any server row.
                    _pendingLocalSessionIds.ExceptWith(serverIds);
                    var keepIds = new HashSet<string>(serverIds);
                    keepIds.UnionWith(_pendingLocalSessionIds);
                    // The open session is kept even when the server page leaves it out, so the
                    // chat never loses its list row.
                    if (_chat.CurrentSessionId != null) keepIds.Add(_chat.CurrentSessionId);
                    // The loop runs backwards so RemoveAt does not shift indices that have not
                    // been visited yet.
                    for (int i = Conversations.Count - 1; i >= 0; i--)
                        if (!keepIds.Contains(Conversations[i].Id))
                            Conversations.RemoveAt(i);

                    var memIds = Conversations.Select(c => c.Id).ToHashSet();
                    // Rows already shown are replaced in place and keep their position; new server
                    // rows are added at the end. So the list order follows the existing rows
                    // first, not the server's order.
                    foreach (var item in items)
                    {
                        if (memIds.Contains(item.Id))
                        {
                            var idx = Conversations.IndexOf(Conversations.First(c => c.Id == item.Id));
                            if (idx >= 0) Conversations[idx] = item;
                            continue;
                        }
                        Conversations.Add(item);
                    }
                    foreach (var id in serverIds)
                        ServerLoadedIds.Add(id);

                    // When the current session is a non-default kind and the third panel is in
                    // Chat mode, SwitchConversation is called again. Because the id is unchanged,
                    // it only re-applies the panel and reloads messages.
                    var sid = _chat.CurrentSessionId;
                    if (sid != null)
                    {
                        var conv = Conversations.FirstOrDefault(c => c.Id == sid);
                        if (conv != null && conv.Kind != ConversationKind.Default && _appState.ThirdPanelMode == ThirdPanelMode.Chat)
                            SwitchConversation(conv);
                    }
                    // Saved only after a successful merge, so a failed or rate-limited load never
                    // overwrites the cached index.
                    PersistIndexSnapshot();
                });
            }
            catch (SessionsRateLimitedException)
            {
                // 429 是受管控节流（非故障）：保留旧列表、静默跳过，不进入 LoadFailed 错误态
                return;
            }
            catch
            {
                // Any other failure flags LoadFailed but keeps the rows already shown; the finally
                // below still clears IsLoading.
                LoadFailed = true;
                return;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Copies the first 30 rows on the calling thread and saves them on the thread pool, so later
    /// edits to Conversations cannot disturb the save. Nothing is saved without a union id.
    /// </summary>
    private void PersistIndexSnapshot()
    {
        try
        {
            var (uid, tenant) = CacheIdentity;
            if (string.IsNullOrEmpty(uid)) return;
            var snapshot = Conversations.Take(SessionPageSize).ToList();
            _ = Task.Run(() => SessionListCache.Save("index", IndexCacheKey, snapshot, uid, tenant));
        }
        catch (Exception ex) { Logger.Warn($"[Conversation] 快照落盘失败 {ex.Message}"); }
    }

    /// <summary>
    /// Returns early while a first-page load or another page load is running, or when the last page
    /// was short. The page counter advances only on success. All errors, rate limiting included,
    /// are swallowed and leave the counter unchanged.
    /// </summary>
    public async Task LoadMoreSessionsAsync()
    {
        if (IsLoadingMoreSessions || !SessionsHasMore || IsLoading) return;
        IsLoadingMoreSessions = true;
        try
        {
            int nextPage = _sessionPage + 1;
            var items = await LoadCloudAsync(nextPage);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Rows already present, for example ones added by a refresh since, are skipped, so
                // the appended page never holds duplicates.
                var memIds = Conversations.Select(c => c.Id).ToHashSet();
                foreach (var item in items)
                {
                    if (!memIds.Contains(item.Id))
                    {
                        Conversations.Add(item);
                        ServerLoadedIds.Add(item.Id);
                    }
                }
                _sessionPage = nextPage;
                // With a 30-row page, a reply of 30 keeps paging on and a reply of 29 or fewer
                // ends it.
                SessionsHasMore = items.Count >= SessionPageSize;
            });
        }
        catch { }
        finally { IsLoadingMoreSessions = false; }
    }

    // 区分 429 限流与网络/非法响应故障
    private sealed class SessionsRateLimitedException : Exception
    {
        /// <summary>
        /// Signals a 429 response or an active backoff, so that LoadConversationsAsync can keep the
        /// old list without entering the LoadFailed state.
        /// </summary>
        public SessionsRateLimitedException() { }
    }

    /// <summary>
    /// Returns an empty list when the device or union id is missing. It throws
    /// SessionsRateLimitedException during a backoff or on a 429. It accepts either a bare JSON
    /// array or an object with a "sessions" array, and throws InvalidOperationException for any
    /// other shape. Elements without an id are dropped by OfType.
    /// </summary>
    private async Task<List<Conversation>> LoadCloudAsync(int page = 1)
    {
        if (_config.DeviceId == null || _config.UserUnionId == null) return new();
        if (DateTime.UtcNow < _sessionsBackoffUntil &&
            _sessionsBackoffTenant == _config.TenantCode)
            throw new SessionsRateLimitedException();

        string url = $"{CloudBaseUrl}/api/native/sessions?device_id={_config.DeviceId}&union_id={_config.UserUnionId}"
                   + $"&page={page}&size={SessionPageSize}&module=chat";
        var req = MakeCloudRequest(HttpMethod.Get, url);
        var resp = await _http.SendAsync(req);

        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // The body of the 429 response sets how long to wait before the next list request for
            // this tenant.
            var body = await resp.Content.ReadAsStringAsync();
            _sessionsBackoffUntil = DateTime.UtcNow + ParseSessionsRetryAfter(body);
            _sessionsBackoffTenant = _config.TenantCode;
            Logger.Info($"[LoadCloud] 429 rate-limited, backoff until {_sessionsBackoffUntil:O}");
            throw new SessionsRateLimitedException();
        }

        var json = await resp.Content.ReadAsStringAsync();
        // Only the first 500 characters of the response are logged.
        Logger.Info($"[LoadCloud] sessions resp len={json.Length} sample={(json.Length > 500 ? json.Substring(0, 500) : json)}");
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            var list = doc.RootElement.EnumerateArray()
                .Select(ParseConversation)
                .OfType<Conversation>()
                .ToList();
            AppLogger.Info("LoadCloud", "解析完成", new() { ["count"] = list.Count.ToString(), ["mem_before"] = Conversations.Count.ToString() });
            return list;
        }
        if (doc.RootElement.ValueKind == JsonValueKind.Object &&
            doc.RootElement.TryGetProperty("sessions", out var sessArr) &&
            sessArr.ValueKind == JsonValueKind.Array)
        {
            var list = sessArr.EnumerateArray().Select(ParseConversation).OfType<Conversation>().ToList();
            AppLogger.Info("LoadCloud", "解析完成", new() { ["count"] = list.Count.ToString(), ["mem_before"] = Conversations.Count.ToString() });
            return list;
        }
        throw new InvalidOperationException("sessions resp 非预期格式: " + (json.Length > 200 ? json[..200] : json));
    }

    // Retry-After → 秒数，钳到 [3,60]
    private static TimeSpan ParseSessionsRetryAfter(string body)
    {
        // Takes the first run of digits in the body as seconds and clamps it to 3 through 60: a
        // body saying 120 gives 60, and 1 gives 3. No digits, or a number too large for an int,
        // gives 60.
        var match = System.Text.RegularExpressions.Regex.Match(body, @"\d+");
        if (match.Success && int.TryParse(match.Value, out int wait))
            return TimeSpan.FromSeconds(Math.Clamp(wait, 3, 60));
        return TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Creates the session on the server, then decides on the UI thread whether to show it. If
    /// shouldActivate returns false, the new session is not added or switched to, and null is
    /// returned. Otherwise it goes to the top of the list, is marked pending, and becomes current.
    /// Then, per the agent's policy, the sticky model is applied.
    /// </summary>
    public async Task<Conversation?> CreateConversationAsync(string containerId = null, string agentId = null, Func<bool> shouldActivate = null)
    {
        var conv = await CreateCloudAsync(containerId, agentId);
        if (conv != null)
        {
            bool activated = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // shouldActivate runs after the network await, so the caller can refuse when the
                // user has moved on while the session was being created.
                if (shouldActivate != null && !shouldActivate()) return;
                Conversations.Insert(0, conv);
                _pendingLocalSessionIds.Add(conv.Id);
                SwitchConversation(conv);
                activated = true;
            });
            if (!activated) return null;
            // 粘性继承：按策略沿用上次所选模型
            if (Models.ExpertModelPolicy.InheritsStickyModel(agentId ?? conv.AgentId))
                ApplyStickyModel(conv.Id);
        }
        return conv;
    }

    /// <summary>
    /// Returns null when the ids are missing, when the server rejects the call (logged with at most
    /// 200 characters of the body), or on any exception. The created session may come wrapped in
    /// "data" or as the root object.
    /// </summary>
    private async Task<Conversation?> CreateCloudAsync(string containerId = null, string agentId = null)
    {
        if (_config.DeviceId == null || _config.UserUnionId == null) return null;
        try
        {
            var body = new Dictionary<string, object> { ["device_id"] = _config.DeviceId, ["union_id"] = _config.UserUnionId, ["title"] = "新对话" };
            if (!string.IsNullOrEmpty(containerId)) body["container_id"] = containerId;
            if (!string.IsNullOrEmpty(agentId)) body["agent_id"] = agentId;
            var req = MakeCloudRequest(HttpMethod.Post, $"{CloudBaseUrl}/api/native/sessions");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                AppLogger.Warn("ConversationService", "建会话被服务端拒绝", new() {
                    ["status"] = ((int)resp.StatusCode).ToString(), ["agent_id"] = agentId ?? "",
                    ["container_id"] = containerId ?? "", ["body"] = json.Length > 200 ? json[..200] : json });
                return null;
            }
            using var doc = JsonDocument.Parse(json);
            var sessionData = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            return ParseConversation(sessionData);
        }
        catch (Exception ex) { AppLogger.Warn("ConversationService", "建会话失败", new() { ["err"] = ex.Message }); return null; }
    }

    /// <summary>
    /// If cloud creation fails, a client-only conversation with a new GUID id is used instead. The
    /// origin URL is stored before SwitchConversation, because UpdateThirdPanel reads it through
    /// SanitizedWebUrl and MergeOriginParams.
    /// </summary>
    public async Task CreateWebConversationAsync(string title, string url, string bfpToken = null)
    {
        var cloud = await CreateCloudAsync();
        var conv = cloud ?? new Conversation { Id = Guid.NewGuid().ToString(), Title = title };
        conv = conv with { Title = title, WebUrl = url };
        Application.Current.Dispatcher.Invoke(() =>
        {
            Conversations.Insert(0, conv);
            _pendingLocalSessionIds.Add(conv.Id);
        });
        StoreWebOriginUrl(url, conv.Id);
        SwitchConversation(conv, bfpToken);

        _appState.RequestNavigateToChat();
    }

    /// <summary>
    /// Unlike the web variant, this does nothing when the cloud session cannot be created. The file
    /// name becomes the title.
    /// </summary>
    public async Task CreateExcelConversationAsync(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        var cloud = await CreateCloudAsync();
        if (cloud == null) return;
        var conv = cloud with { Title = fileName, ExcelFilePath = filePath };
        Application.Current.Dispatcher.Invoke(() =>
        {
            Conversations.Insert(0, conv);
            _pendingLocalSessionIds.Add(conv.Id);
        });
        SwitchConversation(conv);
    }

    /// <summary>
    /// Creates a session for the agent "da" and returns only its id, read from the root "id"
    /// property. The session is not added to Conversations and is not switched to. Any exception
    /// gives null.
    /// </summary>
    public async Task<string> CreateDAConversationAsync()
    {
        if (_config.DeviceId == null || _config.UserUnionId == null) return null;
        try
        {
            var body = new { device_id = _config.DeviceId, union_id = _config.UserUnionId, title = "数据分析", agent_id = "da" };
            var req = MakeCloudRequest(HttpMethod.Post, $"{CloudBaseUrl}/api/native/sessions");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(req);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var sessionId = doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
            // Only the first eight characters of the id are logged.
            if (sessionId != null) Logger.Info($"[ConvService] createDAConversation: session_id={sessionId[..Math.Min(8, sessionId.Length)]}");
            return sessionId;
        }
        catch { return null; }
    }

    /// <summary>
    /// Local only; a session not in the list is ignored.
    /// </summary>
    public void UpdateWebUrlLocal(string id, string url)
    {
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == id));
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { WebUrl = url });
    }

    /// <summary>
    /// Updates the row, then sends a PATCH. A network error is ignored and nothing is rolled back.
    /// </summary>
    public async Task UpdateWebUrlAsync(string id, string url)
    {
        UpdateWebUrlLocal(id, url);
        var req = MakeCloudRequest(new HttpMethod("PATCH"), $"{CloudBaseUrl}/api/native/sessions/{id}");
        req.Content = new StringContent(JsonSerializer.Serialize(new { web_url = url }), Encoding.UTF8, "application/json");
        try { await _http.SendAsync(req); } catch { }
    }

    /// <summary>
    /// Origin URLs are kept per session in ConfigManager, not in the Conversation record.
    /// </summary>
    public void StoreWebOriginUrl(string url, string sessionId) { _config.SetWebOriginUrl(sessionId, url); }
    public string WebOriginUrl(string sessionId) => _config.GetWebOriginUrl(sessionId);

    /// <summary>
    /// With no stored origin the URL is returned unchanged. Otherwise the stored URL is replaced by
    /// the origin when it contains neither of the two known host substrings, or when it contains
    /// the "/#/login" route. So a session whose saved page ended on a login route reopens at its
    /// origin.
    /// </summary>
    private string SanitizedWebUrl(string webUrl, string sessionId)
    {
        var origin = WebOriginUrl(sessionId);
        if (string.IsNullOrEmpty(origin)) return webUrl;
        var isKnownHost = webUrl.Contains("apps.example", StringComparison.OrdinalIgnoreCase) ||
                          webUrl.Contains("workbench.example", StringComparison.OrdinalIgnoreCase);
        var isLoginPage = webUrl.Contains("/#/login", StringComparison.OrdinalIgnoreCase);
        if (!isKnownHost || isLoginPage)
        {
            Logger.Info("[ConvSvc] Web URL 污染检测，回退到 origin: " + origin);
            return origin;
        }
        return webUrl;
    }

    /// <summary>
    /// Copies query parameters from the origin's hash fragment that the current URL's fragment
    /// lacks. For an origin "o#/a?x=1&amp;y" and a current URL "p#/b?z=2", the result is
    /// "p#/b?z=2&amp;x=1&amp;y". A URL with no '#' is returned unchanged. Values are copied as they
    /// are, so encoding is kept.
    /// </summary>
    private string MergeOriginParams(string webUrl, string sessionId)
    {
        var origin = WebOriginUrl(sessionId);
        if (origin == null) return webUrl;
        var originParams = FragmentQueryParams(origin);
        if (originParams.Count == 0) return webUrl;
        var currentParams = FragmentQueryParams(webUrl);

        var missing = originParams.Where(kv => !currentParams.ContainsKey(kv.Key)).ToList();
        if (missing.Count == 0) return webUrl;

        var hashIdx = webUrl.IndexOf('#');
        if (hashIdx < 0) return webUrl;

        var prefix = webUrl[..(hashIdx + 1)];
        var hashPart = webUrl[(hashIdx + 1)..];
        var qIdx = hashPart.IndexOf('?');
        var route = qIdx >= 0 ? hashPart[..qIdx] : hashPart;
        var existingQs = qIdx >= 0 ? hashPart[(qIdx + 1)..] : "";

        var appendStr = string.Join("&", missing.Select(kv =>
            string.IsNullOrEmpty(kv.Value) ? kv.Key : $"{kv.Key}={kv.Value}"));

        var mergedQs = string.IsNullOrEmpty(existingQs)
            ? $"{route}?{appendStr}"
            : $"{route}?{existingQs}&{appendStr}";

        return prefix + mergedQs;
    }

    /// <summary>
    /// Parses only the query that follows the '?' inside the hash fragment; a query before the '#'
    /// is ignored. A key without '=' maps to "", and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> FragmentQueryParams(string url)
    {
        var result = new Dictionary<string, string>();
        var hashIdx = url.IndexOf('#');
        if (hashIdx < 0) return result;
        var hash = url[(hashIdx + 1)..];
        var qIdx = hash.IndexOf('?');
        if (qIdx < 0) return result;
        var qs = hash[(qIdx + 1)..];
        foreach (var pair in qs.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eqIdx = pair.IndexOf('=');
            var key = eqIdx >= 0 ? pair[..eqIdx] : pair;
            var value = eqIdx >= 0 ? pair[(eqIdx + 1)..] : "";
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// Optimistic rename. The title is restored only when the row existed before the call (oldTitle
    /// not null) and a fresh index lookup still finds it, both on a non-success status and on an
    /// exception.
    /// </summary>
    public async Task RenameConversationAsync(string id, string title)
    {
        var oldTitle = Conversations.FirstOrDefault(c => c.Id == id)?.Title;
        var idx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == id));
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(() =>
                Conversations[idx] = Conversations[idx] with { Title = title });
        var url = $"{CloudBaseUrl}/api/native/sessions/{id}";
        var req = MakeCloudRequest(new HttpMethod("PATCH"), url);
        if (_config.UserUnionId != null) req.Headers.TryAddWithoutValidation("X-Union-ID", _config.UserUnionId);
        req.Content = new StringContent(JsonSerializer.Serialize(new { title }), Encoding.UTF8, "application/json");
        try
        {
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode && oldTitle != null)
            {
                var rollbackIdx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == id));
                if (rollbackIdx >= 0)
                    Application.Current.Dispatcher.Invoke(() =>
                        Conversations[rollbackIdx] = Conversations[rollbackIdx] with { Title = oldTitle });
            }
        }
        catch
        {
            if (oldTitle != null)
            {
                var rollbackIdx = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.Id == id));
                if (rollbackIdx >= 0)
                    Application.Current.Dispatcher.Invoke(() =>
                        Conversations[rollbackIdx] = Conversations[rollbackIdx] with { Title = oldTitle });
            }
        }
    }

    /// <summary>
    /// The session's Office editors must close first, and a false result aborts the delete. The
    /// server delete must succeed before anything local changes. The binding cleanup runs on the
    /// thread pool, and its failure is only logged. If the deleted session was current, the chat
    /// moves to the first remaining row, or is cleared when none is left.
    /// </summary>
    public async Task DeleteConversationAsync(string id)
    {
        if (!await OfficeEditorRegistry.CloseConversationAsync(id)) return;

        var url = $"{CloudBaseUrl}/api/native/sessions/{id}";
        var req = MakeCloudRequest(HttpMethod.Delete, url);
        if (_config.UserUnionId != null) req.Headers.TryAddWithoutValidation("X-Union-ID", _config.UserUnionId);
        bool ok = false;
        try { ok = (await _http.SendAsync(req)).IsSuccessStatusCode; } catch { }
        if (!ok) return;

        try
        {
            await Task.Run(() => OfficeConversationBindings.RemoveSession(id, OfficeEditorRegistry.BindingFile));
        }
        catch (Exception ex)
        {
            Logger.Warn("[OfficeEditor] 清理文件对话关联失败：" + ex.Message);
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            var conv = Conversations.FirstOrDefault(c => c.Id == id);
            if (conv != null) Conversations.Remove(conv);
            if (_chat.CurrentSessionId == id)
            {
                var next = Conversations.FirstOrDefault();
                if (next != null) SwitchConversation(next);
                else { _chat.CurrentSessionId = null; _chat.Messages.Clear(); NotifyCurrentSessionChanged(); }
            }
        });
    }

    /// <summary>
    /// Stores the preview panel for a session in the H5 cache; a null info is passed through as a
    /// null entry.
    /// </summary>
    public void SaveH5Panel(Models.AppState.H5PreviewInfo? info, string sessionId)
        => _h5Panels.Save(sessionId, ToEntry(info));

    /// <summary>
    /// With the side panel feature on, the router reloads its state for the new tenant and the H5
    /// cache is left alone. Otherwise the current session's H5 panel is hidden.
    /// </summary>
    public void HideH5PanelForTenantSwitch()
    {
        if (SidePanelFeature.IsEnabled)
        {
            SidePanelRouter.ReloadForTenant(_config.TenantCode);
            return;
        }
        _h5Panels.HideForTenantSwitch(_chat.CurrentSessionId);
    }

    /// <summary>
    /// Clears both panel stores and the router's state, so nothing of the previous user's panels
    /// survives a logout.
    /// </summary>
    public void ClearH5PanelCache()
    {
        _h5Panels.ClearAll();
        SidePanelCacheStore.DeleteAll(SidePanelFilePath);
        SidePanelRouter.ClearForLogout();
    }

    private Models.Conversation? _switchedConversation; // 错误列表会话不进 Conversations，镜像这里让模型切换的展示/回滚有源

    /// <summary>
    /// When the session is already current, only the panel and messages are refreshed; no cache is
    /// saved or restored. Otherwise the steps run in order: save the old session's chat cache,
    /// write back its H5 panel (non-side-panel mode), detach, reset chat state, restore the new
    /// session's cache, show its panel, start loading messages, set up the third panel, and notify.
    /// RestoreSessionCache comes after the reset that clears Messages and thinking steps.
    /// </summary>
    public void SwitchConversation(Conversation conversation, string? bfpTokenOverride = null)
    {
        // Assigned on every call, even for rows in the list; FindConversation and SetOffListModel
        // rely on it only when the Id matches.
        _switchedConversation = conversation;
        if (_chat.CurrentSessionId == conversation.Id)
        {
            UpdateThirdPanel(conversation, bfpTokenOverride);
            // Not awaited: the messages load in the background while the panel is set up.
            _ = LoadMessagesAsync(conversation.Id);
            return;
        }
        var oldSessionId = _chat.CurrentSessionId;
        if (oldSessionId != null)
        {
            _chat.SaveSessionCache(oldSessionId);
            if (!SidePanelFeature.IsEnabled)
                _h5Panels.WriteBackDisplayed(oldSessionId);
        }
        _chat.DetachCurrentSession();
        SwitchToConversation(conversation);
        _chat.RestoreSessionCache(conversation.Id);
        if (SidePanelFeature.IsEnabled)
            SidePanelRouter.DidSwitchSession(conversation.Id);
        else
            _h5Panels.ShowFor(conversation.Id);
        _ = LoadMessagesAsync(conversation.Id);
        UpdateThirdPanel(conversation, bfpTokenOverride);
        NotifyCurrentSessionChanged();
    }

    private void UpdateThirdPanel(Conversation conversation, string? bfpTokenOverride = null)
    {
        // Agent id and container are copied to app state on every call, before the panel mode is
        // chosen.
        _appState.ActiveContainerId = conversation.ContainerId;
        // 空 AgentId 记为 null（普通会话）
        _appState.ActiveAgentId = string.IsNullOrEmpty(conversation.AgentId) ? null : conversation.AgentId;

        // Panel priority: a web URL first, then a project container with a resolved working
        // folder, then the conversation's own folder, then an Excel file, and otherwise a plain
        // Thinking panel.
        if (!string.IsNullOrEmpty(conversation.WebUrl))
        {
            _appState.WorkingFolderPath = null;
            var webUrl = SanitizedWebUrl(conversation.WebUrl, conversation.Id);
            var finalUrl = MergeOriginParams(webUrl, conversation.Id);
            var originUrl = WebOriginUrl(conversation.Id);
            // An explicit token, such as the one passed when creating a web conversation, takes
            // precedence over the menu service's current token.
            var token = bfpTokenOverride ?? _menuService.BfpToken;
            // When cleanup or merging changed the URL, the result is saved back locally and on the
            // server; the call is not awaited.
            if (finalUrl != conversation.WebUrl)
                _ = UpdateWebUrlAsync(conversation.Id, finalUrl);
            if (!string.IsNullOrEmpty(token))
            {
                _appState.WebPanelInfo = new WebPanelInfo(finalUrl, conversation.Title, token, originUrl);
                _appState.ThirdPanelMode = ThirdPanelMode.Web;
            }
            else
            {
                _appState.WebPanelInfo = new WebPanelInfo(finalUrl, conversation.Title, null, originUrl);
                _appState.ThirdPanelMode = ThirdPanelMode.Web;
                var convId = conversation.Id;
                var convTitle = conversation.Title;
                // With no token yet, the panel opens without one. The callback fills the token in
                // later only if the same session is still current, so a late token never reaches
                // another session's panel.
                _menuService.WaitForToken(token =>
                {
                    if (_chat.CurrentSessionId != convId) return;
                    _appState.WebPanelInfo = new WebPanelInfo(finalUrl, convTitle, token, originUrl);
                });
            }
            // The side panel shows no in-chat web panel: the session's page opens in that session's
            // panel as its web tab. Switching back activates the tab already there (no reload, the page
            // keeps where it went) and leaves a panel the user hid hidden.
            if (SidePanelFeature.IsEnabled)
            {
                // An existing web tab is activated only when the panel is visible; without a tab,
                // a new server-backed web tab is opened and activated.
                var owner = PanelOwner.Session(conversation.Id);
                var panel = SidePanelRouter.Store?.State(owner);
                if (panel?.TabByKey(SidePanelKeys.SessionWeb) is { } tab)
                {
                    if (panel.Visible) SidePanelRouter.ActivateTab(owner, tab.Id);
                }
                else
                    SidePanelRouter.OpenServerTab(owner, SidePanelKeys.SessionWeb, SidePanelKind.Web,
                        finalUrl, conversation.Title, token, activate: true);
            }
        }
        else if (!string.IsNullOrEmpty(conversation.ContainerId)
                 && WorkingFolderFor(conversation).Folder is { } cwd)
        {
            // 项目会话：使用项目工作目录
            _appState.WorkingFolderPath = cwd;
            _appState.ThirdPanelMode = ThirdPanelMode.Thinking;
            _appState.WebPanelInfo = null;
        }
        else if (!string.IsNullOrEmpty(conversation.FolderPath))
        {
            _appState.WorkingFolderPath = conversation.FolderPath;
            _appState.ThirdPanelMode = ThirdPanelMode.Thinking;
            _appState.WebPanelInfo = null;
        }
        else if (!string.IsNullOrEmpty(conversation.ExcelFilePath))
        {
            // The Excel branch leaves WebPanelInfo unchanged, unlike the folder and plain
            // branches, which clear it.
            _appState.ExcelFilePath = conversation.ExcelFilePath;
            _appState.WorkingFolderPath = null;
            _appState.ThirdPanelMode = ThirdPanelMode.Excel;
        }
        else
        {
            _appState.WorkingFolderPath = null;
            _appState.ThirdPanelMode = ThirdPanelMode.Thinking;
            _appState.WebPanelInfo = null;
        }

        // The side panel gets the Excel path only when the final mode is Excel, and null
        // otherwise, so its Excel tab follows the chosen mode.
        if (SidePanelFeature.IsEnabled)
            SidePanelRouter.SyncSessionExcel(
                conversation.Id,
                _appState.ThirdPanelMode == ThirdPanelMode.Excel ? _appState.ExcelFilePath : null);
    }

    /// <summary>
    /// Resets the chat's per-session state on the UI thread: new current id, empty messages and
    /// thinking steps, HasMoreMessages true, and message page 1.
    /// </summary>
    private void SwitchToConversation(Conversation conv)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            _chat.CurrentSessionId = conv.Id;
            _chat.Messages.Clear();
            _chat.CurrentThinkingSteps = new();
            _chat.HasMoreMessages = true;
            _messagePage = 1;
            _chat.IsLoadingMore = false; // 切换会话时强制复位，避免新会话拿不到 IsLoadingMore
        });
    }

    // 前台复访当前会话时拉末尾补齐（不清空 Messages）
    private static readonly TimeSpan TailRefreshMinInterval = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Time of the last tail refresh per session id; entries are overwritten and never removed.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastTailRefreshAt = new();

    /// <summary>
    /// Runs only for the current session and at most once per 1.5 seconds for each session. Calls
    /// at 0 s, 1.0 s and 1.6 s run, skip and run.
    /// </summary>
    public void RefreshTailIfCurrent(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId) || _chat.CurrentSessionId != sessionId) return;
        if (_lastTailRefreshAt.TryGetValue(sessionId, out var at)
            && DateTime.UtcNow - at < TailRefreshMinInterval) return;
        _lastTailRefreshAt[sessionId] = DateTime.UtcNow;
        AppendTailAsync(sessionId); // fire-and-forget（同 LoadMessagesAsync 的调用形态）
    }

    /// <summary>
    /// Fetches page 1 and adds only messages whose ids are not already shown, at the end of the
    /// list. Nothing is cleared. If the cloud call fails and the disk cache is used, total equals
    /// the cached count.
    /// </summary>
    private async Task AppendTailAsync(string sessionId)
    {
        var (messages, total) = await LoadMessagesCloudAsync(sessionId);
        if (messages.Count == 0) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_chat.CurrentSessionId != sessionId) return;
            // 守卫：本地有流式消息（回复进行中）→ 跳过本轮补偿
            if (_chat.Messages.Any(m => m.IsStreaming)) return;
            // Ids are compared as strings, so a message already shown is never added twice,
            // whatever its content.
            var known = new HashSet<string>(_chat.Messages.Select(m => m.Id));
            var appended = messages.Where(m => !known.Contains(m.Id)).ToList();
            if (appended.Count == 0) return;
            foreach (var m in appended) _chat.Messages.Add(m);
            // 尾部拉取的 total 是总条数，覆盖会话列表里的 MessageCount
            var conv = Conversations.FirstOrDefault(c => c.Id == sessionId);
            // MessageCount is set on the existing record object instead of replacing the row, so
            // no collection Replace is raised.
            if (conv != null && total > 0) conv.MessageCount = total;
        });
    }

    /// <summary>
    /// Replaces all shown messages with page 1, unless the session changed or a reply is streaming.
    /// User attachments from the old list are carried over first. HasMoreMessages becomes
    /// messages.Count &lt; total: a total of 45 with 30 loaded gives true, and a missing total
    /// header (0) gives false.
    /// </summary>
    private async Task LoadMessagesAsync(string sessionId, int retryCount = 0)
    {
        _chat.IsLoadingMessages = true;
        try
        {
            var (messages, total) = await LoadMessagesCloudAsync(sessionId);
            // Checked before and again inside the dispatcher call, because the user may switch
            // sessions between the fetch and the UI update.
            if (_chat.CurrentSessionId != sessionId)
            {
                _chat.IsLoadingMessages = false;
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_chat.CurrentSessionId != sessionId)
                {
                    _chat.IsLoadingMessages = false;
                    return;
                }
                if (_chat.Messages.Any(m => m.IsStreaming))
                {
                    _chat.IsLoadingMessages = false;
                    return;
                }
                PreserveUserAttachments(_chat.Messages, messages);
                _chat.Messages.Clear();
                foreach (var m in messages) _chat.Messages.Add(m);
                var conv = Conversations.FirstOrDefault(c => c.Id == sessionId);
                if (conv != null && total > 0) conv.MessageCount = total;
                _chat.HasMoreMessages = messages.Count < total;
                _messagePage = 1;
            });
        }
        finally
        {
            // Cleared on the dispatcher in every case, including the early returns and exceptions.
            Application.Current.Dispatcher.Invoke(() => _chat.IsLoadingMessages = false);
        }
    }

    /// <summary>
    /// Acts only when the conversation's title is empty or still the default title. It reloads the
    /// whole list so that a title now held by the server replaces the default.
    /// </summary>
    public async Task AutoNameIfDefaultAsync(string sessionId, string userMessage)
    {
        if (string.IsNullOrEmpty(userMessage)) return;
        var conv = Conversations.FirstOrDefault(c => c.Id == sessionId);
        if (conv == null) return;
        if (!string.IsNullOrEmpty(conv.Title) && conv.Title != "新对话") return;
        await LoadConversationsAsync();
    }

    /// <summary>
    /// Strict reload with no disk fallback. It makes up to five attempts with three seconds between
    /// them, so up to four waits before giving up. It stops at once if the session changes or a
    /// reply starts streaming. Unlike LoadMessagesAsync, it does not update MessageCount.
    /// </summary>
    public async Task ReloadCurrentMessagesAsync(string sessionId)
    {
        int attempt = 1;
        while (attempt <= ReloadMaxAttempts)
        {
            if (_chat.CurrentSessionId != sessionId) return;
            if (_chat.Messages.Any(m => m.IsStreaming)) return;

            // The strict fetch distinguishes failures instead of falling back to cache, so a
            // failed try is retried, not shown as stale data.
            var (ok, messages, total, reason) = await FetchMessagesPageStrictAsync(sessionId);

            if (ok)
            {
                var msgs = messages;
                var tot = total;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_chat.CurrentSessionId != sessionId) return;
                    if (_chat.Messages.Any(m => m.IsStreaming)) return;
                    PreserveUserAttachments(_chat.Messages, msgs);
                    _chat.Messages.Clear();
                    foreach (var m in msgs) _chat.Messages.Add(m);
                    _chat.HasMoreMessages = msgs.Count < tot;
                    _messagePage = 1;
                });
                return;
            }

            if (attempt == ReloadMaxAttempts)
            {
                Logger.Warn($"[LoadMessages] reload gave up sid={sessionId} attempts={attempt} reason={reason}");
                return;
            }

            Logger.Warn($"[LoadMessages] reload failed, retrying sid={sessionId} attempt={attempt} reason={reason}");
            await Task.Delay(ReloadRetryDelayMs);
            attempt++;
        }
    }

    /// <summary>
    /// Only status 200 with a JSON array body counts as success; any other status, 204 included, is
    /// a failure. Each failure carries a reason string from FetchFailureReason. A successful
    /// non-empty page is also written to disk.
    /// </summary>
    private async Task<(bool Ok, List<ChatMessage> Messages, int Total, string Reason)> FetchMessagesPageStrictAsync(string sessionId)
    {
        HttpResponseMessage resp;
        string body;
        try
        {
            var url = $"{CloudBaseUrl}/api/native/sessions/{sessionId}/messages?size={MessagePageSize}&page=1&order=desc";
            var req = MakeCloudRequest(HttpMethod.Get, url);
            resp = await _http.SendAsync(req);
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            return (false, new List<ChatMessage>(), 0, FetchFailureReason(ex, 0, null));
        }

        // The exception handler above returns first, so resp and body are always assigned when
        // this check runs.
        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
            return (false, new List<ChatMessage>(), 0, FetchFailureReason(null, (int)resp.StatusCode, body.Length));

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return (false, new List<ChatMessage>(), 0, FetchFailureReason(null, 200, body.Length));
            int total = 0;
            if (resp.Headers.TryGetValues("X-Total-Count", out var vals))
                int.TryParse(vals.FirstOrDefault(), out total);
            var elements = doc.RootElement.EnumerateArray().ToList();
            // The server returns newest first; reversing gives oldest-first rows for
            // reconstruction.
            elements.Reverse();
            var messages = ReconstructMessagesFromRows(elements, sessionId);
            if (messages.Count > 0)
                PersistMessagesToDisk(sessionId, messages);
            return (true, messages, total, "");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return (false, new List<ChatMessage>(), 0, FetchFailureReason(null, 200, body.Length));
        }
    }

    /// <summary>
    /// A timeout typically gives "transport(TaskCanceledException)"; a 502 response gives
    /// "http(502)"; a 200 response whose 17-byte body is not a usable array gives
    /// "unparsable(bytes=17)".
    /// </summary>
    public static string FetchFailureReason(Exception? error, int status, int? bytes)
    {
        if (error != null) return "transport(" + error.GetType().Name + ")";
        if (status != 200) return $"http({status})";
        return $"unparsable(bytes={bytes ?? 0})";
    }

    /// <summary>
    /// Full-width and ASCII sentence and clause punctuation plus newline. Text that continues
    /// across a tool call is split at the first of these characters.
    /// </summary>
    private static readonly char[] ReconstructBoundaryChars = "。！？!?；;：:…\n".ToCharArray();

    /// <summary>
    /// Message id to the OSS URLs of its attachment rows, in row order. It is cleared at the start
    /// of every reconstruction and read by PreserveUserAttachments right after.
    /// </summary>
    private readonly Dictionary<string, List<string>> _cloudAnchorOssUrls = new();

    /// <summary>
    /// Turns oldest-first rows into messages. A "tool_call" row is held and attached to the next
    /// assistant message that has no thinking_steps array. An "image" or "file" row attaches to the
    /// message before it, and is dropped when there is none. Every other row becomes a user message
    /// (role "user") or an assistant message.
    /// </summary>
    private List<ChatMessage> ReconstructMessagesFromRows(IReadOnlyList<JsonElement> rows, string sessionId)
    {
        var result = new List<ChatMessage>();
        var pendingToolSteps = new List<ThinkingStep>();
        _cloudAnchorOssUrls.Clear();

        foreach (var r in rows)
        {
            var msgId = r.TryGetProperty("id", out var idEl) ? idEl.GetString()
                      : r.TryGetProperty("msg_id", out var mid) ? mid.GetString() : null;
            // "id" is preferred over "msg_id"; a row with neither is skipped.
            if (msgId == null) continue;

            // A missing or null role is treated as an assistant row.
            var kind = r.TryGetProperty("role", out var roleEl) ? roleEl.GetString() ?? "assistant" : "assistant";
            var content = r.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";

            if (kind == "tool_call")
            {
                try
                {
                    using var tcDoc = JsonDocument.Parse(content);
                    var toolName = tcDoc.RootElement.TryGetProperty("tool_name", out var tn) ? tn.GetString() ?? "" : "";
                    var toolInput = tcDoc.RootElement.TryGetProperty("tool_input", out var ti) ? ti.GetRawText() : "{}";
                    // A tool call whose content is not valid JSON, or has no tool_name, is
                    // silently dropped.
                    if (!string.IsNullOrEmpty(toolName))
                        pendingToolSteps.Add(new ThinkingStep
                        {
                            Type = ThinkingStepType.ToolCall,
                            ToolId = msgId,
                            ToolName = toolName,
                            ToolInput = toolInput,
                            Status = ThinkingStepStatus.Completed,
                        });
                }
                catch { }
                continue;
            }

            if (kind == "image")
            {
                if (result.Count > 0)
                {
                    try
                    {
                        using var imgDoc = JsonDocument.Parse(content);
                        var mime = imgDoc.RootElement.TryGetProperty("media_type", out var mt) ? mt.GetString() ?? "image/png" : "image/png";
                        var anchor = ChatTableImages.ParseAnchor(imgDoc.RootElement);
                        // Inline base64 images are attached at once. Images given only by an OSS
                        // URL are recorded and then downloaded in the background.
                        if (imgDoc.RootElement.TryGetProperty("image_data", out var imgEl) && imgEl.GetString() is { Length: > 0 } b64)
                        {
                            var bytes = Convert.FromBase64String(b64);
                            // A new list and a "with" copy are used so the record already in
                            // result is not changed through its old Images list.
                            result[^1] = result[^1] with { Images = new List<MessageImage>(result[^1].Images) { new(bytes, mime, SourceUrl: null, RowAnchor: anchor) } };
                        }
                        else if (imgDoc.RootElement.TryGetProperty("oss_url", out var ossEl) && ossEl.GetString() is { Length: > 0 } ossUrl)
                        {
                            var targetMsgId = result[^1].Id;
                            RecordAnchorOssUrl(targetMsgId, ossUrl);
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var bytes = await DownloadOssBytesAsync(ossUrl);
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // The download finishes later, so it applies only if the
                                        // same session is still open and the target message is
                                        // still shown.
                                        if (_chat.CurrentSessionId != sessionId) return;
                                        var list = _chat.Messages.ToList();
                                        var idx = list.FindIndex(m => m.Id == targetMsgId);
                                        if (idx >= 0)
                                        {
                                            var msg = _chat.Messages[idx];
                                            // Deduplicated by SourceUrl, so reconstructing the
                                            // same page again, or a carried-over attachment
                                            // already tagged with this URL, adds no second copy.
                                            if (msg.Images.Any(x => x.SourceUrl == ossUrl)) return;
                                            _chat.Messages[idx] = msg with { Images = new List<MessageImage>(msg.Images) { new(bytes, mime, SourceUrl: ossUrl, RowAnchor: anchor) } };
                                            // After the image is added, the whole shown list is
                                            // persisted so the disk copy includes its bytes.
                                            PersistMessagesToDisk(sessionId, _chat.Messages.ToList());
                                        }
                                    });
                                }
                                catch { }
                            });
                        }
                    }
                    catch { }
                }
                continue;
            }

            if (kind == "file")
            {
                if (result.Count > 0)
                {
                    try
                    {
                        using var fileDoc = JsonDocument.Parse(content);
                        var mime = fileDoc.RootElement.TryGetProperty("media_type", out var mt) ? mt.GetString() ?? "application/octet-stream" : "application/octet-stream";
                        var name = fileDoc.RootElement.TryGetProperty("file_name", out var fn) ? fn.GetString() ?? "文件" : "文件";
                        string? srcPath = fileDoc.RootElement.TryGetProperty("local_path", out var lp) && lp.GetString() is { Length: > 0 } lpValue ? lpValue : null;
                        // Only a positive integer size is kept; anything else leaves RemoteSize
                        // null.
                        int? remoteSize = fileDoc.RootElement.TryGetProperty("size", out var szEl) && szEl.TryGetInt32(out int szVal) && szVal > 0 ? szVal : null;
                        // A file with an OSS URL is attached only after the download completes,
                        // with empty bytes if it failed. Disk is written only when bytes arrived.
                        // A file without a URL gets an immediate placeholder with no bytes.
                        if (fileDoc.RootElement.TryGetProperty("oss_url", out var ossEl) && ossEl.GetString() is { Length: > 0 } ossUrl)
                        {
                            var targetMsgId = result[^1].Id;
                            RecordAnchorOssUrl(targetMsgId, ossUrl);
                            _ = Task.Run(async () =>
                            {
                                byte[] bytes;
                                try { bytes = await DownloadOssBytesAsync(ossUrl); }
                                catch { bytes = Array.Empty<byte>(); }
                                try
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (_chat.CurrentSessionId != sessionId) return;
                                        var list = _chat.Messages.ToList();
                                        var idx = list.FindIndex(m => m.Id == targetMsgId);
                                        if (idx >= 0)
                                        {
                                            var msg = _chat.Messages[idx];
                                            if (msg.Images.Any(x => x.SourceUrl == ossUrl)) return;
                                            var fileImg = new MessageImage(bytes, mime, name, srcPath, ossUrl, remoteSize);
                                            _chat.Messages[idx] = msg with { Images = new List<MessageImage>(msg.Images) { fileImg } };
                                            if (bytes.Length > 0)
                                                PersistMessagesToDisk(sessionId, _chat.Messages.ToList());
                                        }
                                    });
                                }
                                catch { }
                            });
                        }
                        else
                        {
                            if (result.Count > 0)
                            {
                                var fileImg = new MessageImage(Array.Empty<byte>(), mime, name, srcPath, SourceUrl: null, RemoteSize: remoteSize);
                                result[^1] = result[^1] with { Images = new List<MessageImage>(result[^1].Images) { fileImg } };
                            }
                        }
                    }
                    catch { }
                }
                continue;
            }

            // Any role other than "user", after the tool_call, image and file cases above, is
            // shown as an assistant message.
            var role = kind == "user" ? MessageRole.User : MessageRole.Assistant;
            var model = r.TryGetProperty("model", out var mdlEl) && mdlEl.GetString() is { Length: > 0 } mv ? mv : null;
            var msg = new ChatMessage { Id = msgId, Role = role, Text = content, Timestamp = ParseMessageTimestamp(r), Model = model };

            if (role == MessageRole.Assistant && r.TryGetProperty("meta", out var metaEl))
                msg.Meta = ParseFreeformMeta(metaEl);

            // 助手消息携带服务端 msg_id 与点踩状态；无 rating 字段时为 0
            if (role == MessageRole.Assistant)
            {
                // The server message id comes only from "msg_id"; rating defaults to 0 when it is
                // absent or not an integer.
                msg.ServerMsgId = r.TryGetProperty("msg_id", out var sidEl) ? sidEl.GetString() : null;
                msg.Rating = r.TryGetProperty("rating", out var rtEl) && rtEl.TryGetInt32(out var rt) ? rt : 0;
            }

            // Builds ordered content blocks from the steps. Once text has started, later tool
            // calls and thinking are held in pending until a text step contains a boundary
            // character. The text up to that character ends the previous text block, the held
            // blocks follow, and the rest starts a new text block. So "Result is", tool T, " 42.
            // Next" gives "Result is 42.", T, " Next".
            if (role == MessageRole.Assistant && r.TryGetProperty("thinking_steps", out var stepsEl)
                && stepsEl.ValueKind == JsonValueKind.Array && stepsEl.GetArrayLength() > 0)
            {
                var steps = new List<ThinkingStep>();
                var contentBlocks = new List<ContentBlock>();
                var pending = new List<ContentBlock>();
                foreach (var step in stepsEl.EnumerateArray())
                {
                    var type = step.TryGetProperty("type", out var te) ? te.GetString() ?? "" : "";
                    if (type == "tool_call")
                    {
                        var ts = new ThinkingStep
                        {
                            Type = ThinkingStepType.ToolCall,
                            ToolId = step.TryGetProperty("tool_id", out var ti) ? ti.GetString() : null,
                            ToolName = step.TryGetProperty("tool_name", out var tn) ? tn.GetString() : null,
                            ToolInput = step.TryGetProperty("tool_input", out var tin) ? tin.GetRawText() : null,
                            ToolResult = step.TryGetProperty("tool_result", out var tr) ? tr.GetString() : null,
                            DisplaySummary = step.TryGetProperty("display_summary", out var ds) && ds.ValueKind == JsonValueKind.String ? ds.GetString() : null,
                            Status = ThinkingStepStatus.Completed,
                        };
                        steps.Add(ts);
                        var tcBlock = new ContentBlock { Type = ContentBlockType.Tool, ToolStep = ts };
                        // A tool call that comes before any text, or right after a non-text block,
                        // is placed directly.
                        if (contentBlocks.Count > 0 && contentBlocks[^1].Type == ContentBlockType.Text)
                            pending.Add(tcBlock);
                        else
                            contentBlocks.Add(tcBlock);
                    }
                    else if (type == "thinking")
                    {
                        var thinkingText = step.TryGetProperty("content", out var cEl) ? cEl.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(thinkingText))
                        {
                            // Consecutive thinking fragments merge into one block, both in pending
                            // and in the placed blocks.
                            if (pending.Count > 0 && pending[^1].Type == ContentBlockType.Thinking)
                                pending[^1].Text += thinkingText;
                            else if (pending.Count > 0 || (contentBlocks.Count > 0 && contentBlocks[^1].Type == ContentBlockType.Text))
                                pending.Add(new ContentBlock { Type = ContentBlockType.Thinking, Text = thinkingText });
                            else if (contentBlocks.Count > 0 && contentBlocks[^1].Type == ContentBlockType.Thinking)
                                contentBlocks[^1].Text += thinkingText;
                            else
                                contentBlocks.Add(new ContentBlock { Type = ContentBlockType.Thinking, Text = thinkingText });
                        }
                    }
                    else if (type == "text")
                    {
                        var text = step.TryGetProperty("content", out var txEl) ? txEl.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(text))
                        {
                            // With nothing pending, each text step becomes its own text block.
                            if (pending.Count == 0)
                            {
                                contentBlocks.Add(new ContentBlock { Type = ContentBlockType.Text, Text = text });
                            }
                            else
                            {
                                int bIdx = text.IndexOfAny(ReconstructBoundaryChars);
                                if (bIdx >= 0)
                                {
                                    contentBlocks[^1].Text += text[..(bIdx + 1)];
                                    contentBlocks.AddRange(pending);
                                    pending.Clear();
                                    var rest = text[(bIdx + 1)..];
                                    if (rest.Length > 0)
                                        contentBlocks.Add(new ContentBlock { Type = ContentBlockType.Text, Text = rest });
                                }
                                else
                                {
                                    // Text without a boundary character is appended to the last
                                    // text block while the pending blocks wait for a later
                                    // boundary.
                                    contentBlocks[^1].Text += text;
                                }
                            }
                        }
                    }
                }
                // Blocks still held at the end follow the final text.
                if (pending.Count > 0) contentBlocks.AddRange(pending);
                if (steps.Count > 0) msg = msg with { ThinkingSteps = steps };
                if (contentBlocks.Count > 0)
                {
                    // When the steps produced no text block, the row's full content is added as
                    // text so the reply itself still shows.
                    if (!contentBlocks.Any(b => b.Type == ContentBlockType.Text) && !string.IsNullOrEmpty(content))
                        contentBlocks.Add(new ContentBlock { Type = ContentBlockType.Text, Text = content });
                    msg = msg with { ContentBlocks = contentBlocks };
                }
            }
            else if (role == MessageRole.Assistant && pendingToolSteps.Count > 0)
            {
                // Tool calls from separate rows are used only by an assistant message without a
                // thinking_steps array. Otherwise they stay held for the next such message.
                msg = msg with { ThinkingSteps = new List<ThinkingStep>(pendingToolSteps) };
                pendingToolSteps.Clear();
            }
            result.Add(msg);
        }

        return result;
    }

    /// <summary>
    /// Returns meta only for the "non_preset" result tier. NeedsVerification is set to false only
    /// when the JSON value is literally false. Missing provenance fields default to "", 0 or false.
    /// </summary>
    private static MessageMeta? ParseFreeformMeta(JsonElement metaEl)
    {
        if (metaEl.ValueKind != JsonValueKind.Object) return null;
        if (!metaEl.TryGetProperty("cdo_result_tier", out var tier) || tier.GetString() != "non_preset")
            return null;
        var meta = new MessageMeta { CdoResultTier = "non_preset" };
        if (metaEl.TryGetProperty("needs_verification", out var nv) && nv.ValueKind == JsonValueKind.False)
            meta.NeedsVerification = false;
        if (metaEl.TryGetProperty("query_provenances", out var qps) && qps.ValueKind == JsonValueKind.Array)
        {
            foreach (var qp in qps.EnumerateArray())
            {
                meta.QueryProvenances.Add(new QueryProvenance
                {
                    Caption = qp.TryGetProperty("caption", out var c) ? c.GetString() ?? "" : "",
                    TimeRange = qp.TryGetProperty("time_range", out var tr) ? tr.GetString() ?? "" : "",
                    Filters = qp.TryGetProperty("filters", out var fl) ? fl.GetString() ?? "" : "",
                    RowCount = qp.TryGetProperty("row_count", out var rc) && rc.ValueKind == JsonValueKind.Number ? rc.GetInt32() : 0,
                    PermEnforced = qp.TryGetProperty("perm_enforced", out var pe) && pe.ValueKind == JsonValueKind.True,
                });
            }
        }
        return meta;
    }

    /// <summary>
    /// Static, so the cache is shared by every instance and kept for the life of the process. A
    /// finished download task, bytes included, stays cached per URL; a failed one is removed so a
    /// later call can retry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<byte[]>> _ossDownloads = new();

    /// <summary>
    /// Up to three attempts, each with a new client and a 30-second timeout, waiting 500 ms and
    /// then 1000 ms between them. No auth headers are sent. After the third failure the last
    /// exception is rethrown.
    /// </summary>
    private static Task<byte[]> DownloadOssBytesAsync(string url) =>
        _ossDownloads.GetOrAdd(url, async u =>
        {
            Exception? lastEx = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    return await http.GetByteArrayAsync(u);
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    if (attempt < 2) await Task.Delay(500 * (attempt + 1));
                }
            }
            _ossDownloads.TryRemove(u, out _);
            throw lastEx ?? new Exception("OSS download failed");
        });

    /// <summary>
    /// Pairs user messages from the end: the k-th last old one with the k-th last new one. Old
    /// attachments are copied only into a new message that has none. Old users [A with image, B
    /// without] and new users [X, Y, Z] pair B with Z (skipped) and A with Y (Y gets A's images).
    /// </summary>
    private void PreserveUserAttachments(IEnumerable<ChatMessage> oldMsgs, List<ChatMessage> newMsgs)
    {
        var oldUserAtts = oldMsgs.Where(m => m.Role == MessageRole.User).Select(m => m.Images).ToList();
        if (oldUserAtts.Count == 0) return;
        var newUserIdx = new List<int>();
        for (int i = 0; i < newMsgs.Count; i++)
            if (newMsgs[i].Role == MessageRole.User) newUserIdx.Add(i);
        var tail = Math.Min(oldUserAtts.Count, newUserIdx.Count);
        for (int k = 0; k < tail; k++)
        {
            var oldAtts = oldUserAtts[oldUserAtts.Count - 1 - k];
            if (oldAtts.Count == 0) continue;
            var idx = newUserIdx[newUserIdx.Count - 1 - k];
            if (newMsgs[idx].Images.Count > 0) continue;
            // 云端带 OSS 直链的消息：给旧附件补上 SourceUrl
            if (!_cloudAnchorOssUrls.TryGetValue(newMsgs[idx].Id, out var ossUrls))
            {
                // Without recorded OSS URLs for the new message, the old attachment list is reused
                // as is.
                newMsgs[idx] = newMsgs[idx] with { Images = oldAtts };
                continue;
            }
            // Tagging the kept images with the recorded URLs means the background download finds
            // its SourceUrl already present and adds no duplicate.
            newMsgs[idx] = newMsgs[idx] with { Images = TagWithOssUrls(oldAtts, ossUrls) };
        }
    }

    /// <summary>
    /// URLs are appended in row order, so the k-th attachment row of a message gives its k-th URL.
    /// </summary>
    private void RecordAnchorOssUrl(string msgId, string url)
    {
        if (!_cloudAnchorOssUrls.TryGetValue(msgId, out var list))
            _cloudAnchorOssUrls[msgId] = list = new List<string>();
        list.Add(url);
    }

    /// <summary>
    /// The k-th image without a SourceUrl gets the k-th URL; images beyond the URL count, or
    /// already tagged, are unchanged.
    /// </summary>
    private static List<MessageImage> TagWithOssUrls(List<MessageImage> imgs, List<string> ossUrls)
    {
        var result = new List<MessageImage>(imgs.Count);
        for (int k = 0; k < imgs.Count; k++)
        {
            var img = imgs[k];
            if (img.SourceUrl == null && k < ossUrls.Count)
                img = img with { SourceUrl = ossUrls[k] };
            result.Add(img);
        }
        return result;
    }

    /// <summary>
    /// Loads the next older page and inserts it at the top in oldest-first order, skipping ids
    /// already shown. The page counter advances only when rows came back. With total 45, 30 shown
    /// and page 2 returning 15, HasMoreMessages becomes false. A failed page returns total 0, which
    /// also sets it to false.
    /// </summary>
    public async Task LoadMoreMessagesAsync(string sessionId)
    {
        if (_chat.IsLoadingMore || !_chat.HasMoreMessages) return;
        if (_chat.CurrentSessionId != sessionId) return;
        _chat.IsLoadingMore = true;
        try
        {
            // The next page number follows the last server page that was fetched for this session.
            int page = _messagePage + 1;
            // Pages beyond 1 have no disk fallback, so a failure here returns an empty list.
            var (older, total) = await LoadMessagesCloudAsync(sessionId, page);
            if (_chat.CurrentSessionId != sessionId) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_chat.CurrentSessionId != sessionId) return;
                int insertAt = 0;
                if (older.Count > 0) _messagePage = page;
                foreach (var m in older)
                {
                    if (!_chat.Messages.Any(x => x.Id == m.Id))
                        _chat.Messages.Insert(insertAt++, m);
                }
                _chat.HasMoreMessages = _chat.Messages.Count < total;
            });
        }
        finally
        {
            Application.Current.Dispatcher.Invoke(() => _chat.IsLoadingMore = false);
        }
    }

    /// <summary>
    /// Fetches one page newest-first and reverses it. A non-success status throws through
    /// EnsureSuccessStatusCode into the handler. Only page 1 is persisted, and only page 1 falls
    /// back to the disk cache, reporting the cached count as the total. A body that is not an array
    /// gives no messages but keeps the header total.
    /// </summary>
    private async Task<(List<ChatMessage> Messages, int Total)> LoadMessagesCloudAsync(string sessionId, int page = 1)
    {
        try
        {
            var size = MessagePageSize;

            // 服务端降序返回（最新优先），取回后倒序为正序
            var url = $"{CloudBaseUrl}/api/native/sessions/{sessionId}/messages?size={size}&page={page}&order=desc";

            var req = MakeCloudRequest(HttpMethod.Get, url);
            var resp = await _http.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            int total = 0;
            if (resp.Headers.TryGetValues("X-Total-Count", out var vals))
                int.TryParse(vals.FirstOrDefault(), out total);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                var elements = doc.RootElement.EnumerateArray().ToList();
                elements.Reverse();
                var messages = ReconstructMessagesFromRows(elements, sessionId);
                if (page == 1 && messages.Count > 0)
                    PersistMessagesToDisk(sessionId, messages);
                return (messages, total);
            }
            return (new List<ChatMessage>(), total);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[LoadMessages] cloud failed sid={sessionId} page={page} reason={FetchFailureReason(ex, 0, null)}");
            if (page == 1)
            {
                var disk = LoadMessagesFromDisk(sessionId);
                if (disk.Count > 0)
                {
                    Logger.Info($"[LoadMessages] cloud failed, disk fallback sid={sessionId} cached={disk.Count}");
                    return (disk, disk.Count);
                }
            }
            return (new List<ChatMessage>(), 0);
        }
    }

    /// <summary>
    /// Adds a bearer device token when one exists, the union id, the shared client identity
    /// headers, an attach flag, and the tenant code when it is set.
    /// </summary>
    private HttpRequestMessage MakeCloudRequest(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        var token = _credentials.LoadDeviceToken();
        if (token != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (_config.UserUnionId != null)
            req.Headers.Add("X-Union-ID", _config.UserUnionId);
        ClientIdentityHeaders.Apply(req, _config.DeviceId);
        req.Headers.TryAddWithoutValidation("X-Client-Attach", "1");
        var tenantCode = _config.TenantCode;
        if (!string.IsNullOrEmpty(tenantCode))
            req.Headers.TryAddWithoutValidation("User-Tenant-Code", tenantCode);
        return req;
    }

    /// <summary>
    /// Takes the first of created_at, create_time and timestamp that parses. RoundtripKind keeps a
    /// trailing Z as UTC before conversion to local time. With none usable, the current local time
    /// is used.
    /// </summary>
    private static DateTime ParseMessageTimestamp(JsonElement el)
    {
        foreach (var key in new[] { "created_at", "create_time", "timestamp" })
        {
            if (el.TryGetProperty(key, out var v) &&
                v.GetString() is { Length: > 0 } s &&
                DateTime.TryParse(s, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                return t.ToLocalTime();
        }
        return DateTime.Now;
    }

    /// <summary>
    /// Returns null only when "id" is missing. A blank title becomes the default title, and every
    /// raw title is logged. Empty container, agent and model strings become null. Unparseable dates
    /// become DateTime.MinValue. Thinking is true or false only for JSON booleans and null
    /// otherwise.
    /// </summary>
    private static Conversation? ParseConversation(JsonElement el)
    {
        if (!el.TryGetProperty("id", out var idEl)) return null;
        string? titleRaw = el.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
        AppLogger.Info("ParseConv", "原始 title", new() { ["id"] = idEl.GetString() ?? "", ["raw_title"] = titleRaw ?? "<null>" });
        return new Conversation
        {
            Id = idEl.GetString() ?? "",
            Title = string.IsNullOrWhiteSpace(titleRaw) ? "新对话" : titleRaw,
            LastMessage = el.TryGetProperty("last_message", out var lastEl) ? lastEl.GetString() ?? "" : "",
            MessageCount = el.TryGetProperty("message_count", out var msgCountEl) ? msgCountEl.GetInt32() : 0,
            UpdatedAt = el.TryGetProperty("updated_at", out var updEl) ? DateTime.TryParse(updEl.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var umodt) ? umodt.ToLocalTime() : DateTime.MinValue : DateTime.MinValue,
            CreatedAt = el.TryGetProperty("created_at", out var creEl) ? DateTime.TryParse(creEl.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var credt) ? credt.ToLocalTime() : DateTime.MinValue : DateTime.MinValue,
            WebUrl = el.TryGetProperty("web_url", out var webEl) ? webEl.GetString() : null,
            FolderPath = el.TryGetProperty("folder_path", out var folEl) ? folEl.GetString() : null,
            ExcelFilePath = el.TryGetProperty("excel_file_path", out var excEl) ? excEl.GetString() : null,
            ContainerId = el.TryGetProperty("container_id", out var contEl) && contEl.GetString() is { Length: > 0 } contVal ? contVal : null,
            AgentId = el.TryGetProperty("agent_id", out var agEl) && agEl.GetString() is { Length: > 0 } agVal ? agVal : null,
            Model = el.TryGetProperty("model", out var modEl) && modEl.GetString() is { Length: > 0 } modVal ? modVal : null,
            Thinking = el.TryGetProperty("thinking", out var thkEl)
                ? (thkEl.ValueKind == JsonValueKind.True ? (bool?)true
                    : thkEl.ValueKind == JsonValueKind.False ? false
                    : null)
                : null,
        };
    }

    /// <summary>
    /// Thin public wrappers that let other services parse sessions, build authenticated requests
    /// and reach the base URL and client.
    /// </summary>
    public Conversation? ParseConversationElement(JsonElement el) => ParseConversation(el);
    public HttpRequestMessage BuildCloudRequest(HttpMethod method, string url) => MakeCloudRequest(method, url);
    public string CloudBaseUrlPublic => CloudBaseUrl;
    /// <summary>
    /// Same identity pair that keys the session list cache in LoadConversationsAsync and
    /// PersistIndexSnapshot.
    /// </summary>
    public (string uid, string tenant) CacheIdentity => (_config.UserUnionId, _config.TenantCode);
    internal System.Net.Http.HttpClient CloudHttp => _http;


    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// On-disk attachment record: File is the blob's name inside the attachments directory, and
    /// Size is the byte count or the remote size.
    /// </summary>
    private sealed record PersistedAttachment(string Name, string Mime, string File, string Source = null, int? Size = null);

    /// <summary>
    /// On-disk message record; Role is stored as the enum's integer value and cast back on load.
    /// </summary>
    private sealed record PersistedMessage(string Id, int Role, string Text, DateTime Timestamp, List<PersistedAttachment> Attachments = null);
}
