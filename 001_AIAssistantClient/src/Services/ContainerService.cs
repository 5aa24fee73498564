/*
 * Keeps an observable list of project containers in step with a cloud API and serves each
 * project's session list, either from a local cache or freshly from the server. The constructor
 * hands two lookup delegates to the conversation service so it can read folder paths from
 * Projects. Load, Create, Rename and Delete change Projects on the UI dispatcher after their HTTP
 * calls. Each network method catches exceptions and logs a warning: LoadProjects reports failure
 * through LoadFailed, and the others return null or false. Session lists get the owning project's
 * folder path stamped onto every conversation, so Projects must already hold that project for the
 * path to be set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    public class ContainerService : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies the HTTP client, base URL, request builder, cache identity and conversation
        /// parser that every network call here uses.
        /// </summary>
        private readonly ConversationService _conv;
        private bool _isLoading;
        private bool _loadFailed;

        /// <summary>
        /// Every write to this collection in this class goes through Dispatcher.Invoke, so bound
        /// views are only ever changed on the UI thread.
        /// </summary>
        public ObservableCollection<Project> Projects { get; } = new ObservableCollection<Project>();

        public ContainerService(ConversationService conv)
        {
            _conv = conv;
            // 双向注入：sendMessage 到项目 session 时用 Projects 里已知项目的 folder_path
            conv.ProjectFolderLookup = id =>
                Projects.FirstOrDefault(p => p.Id == id)?.FolderPath;
            // 项目是否已在 Projects 里：判断轻量"项目更新"事件要拉整份还是只刷单项目 meta（静态目录 clone）
            conv.ProjectLookup = id =>
            {
                // A known project without a folder yields (true, null), which differs from an
                // unknown id's (false, null).
                var p = Projects.FirstOrDefault(x => x.Id == id);
                return p == null ? (false, (string?)null) : (true, p.FolderPath);
            };
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set { _isLoading = value; OnPropertyChanged(); }
        }

        public bool LoadFailed
        {
            get => _loadFailed;
            private set { _loadFailed = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Shares the conversation service's client and base URL, so both services reach the same
        /// cloud endpoint.
        /// </summary>
        private HttpClient Http => _conv.CloudHttp;
        private string BaseUrl => _conv.CloudBaseUrlPublic;

        public async Task LoadProjectsAsync()
        {
            // LoadFailed is reset at the start so an earlier failure is cleared on retry; the
            // finally block clears IsLoading on success and on error.
            IsLoading = true;
            LoadFailed = false;
            try
            {
                var url = $"{BaseUrl}/api/native/containers?type=project";
                var req = _conv.BuildCloudRequest(HttpMethod.Get, url);
                var resp = await Http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // The body must be an object holding a "containers" array; anything else throws,
                // so the catch block sets LoadFailed.
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("containers", out var containersVal)
                    || containersVal.ValueKind != JsonValueKind.Array)
                {
                    // The message carries at most the first 200 characters of the body, so a
                    // 500-character reply is cut to 200.
                    throw new InvalidOperationException(
                        $"containers resp 非预期格式: {(json.Length > 200 ? json[..200] : json)}");
                }
                // ParseProject returns null for entries without a non-empty id, and OfType drops
                // those nulls.
                var list = containersVal.EnumerateArray()
                    .Select(ParseProject)
                    .OfType<Project>()
                    .ToList();

                // 切回 UI 线程写 ObservableCollection：Projects 直接绑定 WPF TreeView，
                // 非 UI 线程 Clear()/Add() 会抛 NotSupportedException
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The whole list is replaced only after parsing succeeds; any earlier
                    // exception leaves the existing Projects untouched.
                    Projects.Clear();
                    foreach (var p in list) Projects.Add(p);
                });
            }
            catch (Exception ex)
            {
                LoadFailed = true;
                AppLogger.Warn("ContainerService", "LoadProjects 失败",
                    new Dictionary<string, string> { ["err"] = ex.Message });
            }
            finally
            {
                IsLoading = false;
            }
        }

        public async Task<Project?> CreateProjectAsync(string name, string? folderPath)
        {
            try
            {
                // A null or empty folderPath omits the folder_path key entirely instead of sending
                // an empty value.
                var payload = new Dictionary<string, object?>
                {
                    ["name"] = name,
                    ["type"] = "project",
                };
                if (!string.IsNullOrEmpty(folderPath))
                    payload["folder_path"] = folderPath;
                var url = $"{BaseUrl}/api/native/containers";
                var req = _conv.BuildCloudRequest(HttpMethod.Post, url);
                req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var resp = await Http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // The response root is parsed as the new project; if it lacks an id, null is
                // returned and nothing is inserted.
                var proj = ParseProject(doc.RootElement);
                // Inserting at index 0 puts the new project at the top of the bound list.
                if (proj != null)
                {
                    // 切回 UI 线程 Insert：ObservableCollection 被 WPF TreeView 绑定，非 UI 线程写会抛异常
                    Application.Current.Dispatcher.Invoke(() => Projects.Insert(0, proj));
                }
                return proj;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("ContainerService", "CreateProject 失败",
                    new Dictionary<string, string> { ["err"] = ex.Message });
                return null;
            }
        }

        /// <summary>从本地缓存拿项目会话列表（即点即渲染）。</summary>
        public List<Conversation>? CachedProjectSessions(string containerId)
        {
            // Cache entries are keyed by kind, container id, user and tenant, so different
            // accounts do not share cached lists.
            var (uid, tenant) = _conv.CacheIdentity;
            var list = SessionListCache.Load("project", containerId, uid, tenant);
            // A null from the cache is passed straight through as null.
            if (list is null) return null;
            // 缓存里的列表也查一次 Projects 注入 ContainerFolderPath（同 LoadProjectSessionsAsync）
            var folderPath = Projects.FirstOrDefault(p => p.Id == containerId)?.FolderPath;
            if (!string.IsNullOrEmpty(folderPath))
            {
                // Sets the folder path on the cached conversation objects themselves before
                // returning them.
                foreach (var c in list) c.ContainerFolderPath = folderPath;
            }
            return list;
        }

        public async Task<List<Conversation>?> LoadProjectSessionsAsync(string containerId)
        {
            try
            {
                // The container id is placed into the path as given.
                var url = $"{BaseUrl}/api/native/containers/{containerId}/sessions";
                var req = _conv.BuildCloudRequest(HttpMethod.Get, url);
                var resp = await Http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("sessions", out var sessionsVal)
                    || sessionsVal.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidOperationException(
                        $"project sessions resp 非预期格式: {(json.Length > 200 ? json[..200] : json)}");
                }
                // 通过 _conv 调用 ParseConversationElement，与会话列表使用同一解析逻辑
                var list = sessionsVal.EnumerateArray()
                    .Select(_conv.ParseConversationElement)
                    .OfType<Conversation>()
                    .ToList();

                // 注入 ContainerFolderPath：项目 session 的 claudeSessionId/cwd 必须带
                // folder_path 才能在本地 resume。
                // 项目列表页 CreateProject 成功后会把 folderPath 存到 Projects；这里查一下注入。
                var folderPath = Projects.FirstOrDefault(p => p.Id == containerId)?.FolderPath;
                // If the project is not in Projects or has no folder, ContainerFolderPath is left
                // as parsed.
                if (!string.IsNullOrEmpty(folderPath))
                {
                    foreach (var c in list) c.ContainerFolderPath = folderPath;
                }

                var (uidVal, tenant) = _conv.CacheIdentity;
                // 磁盘 I/O 下沉到线程池，避免阻塞切容器
                var snapshot = list.ToList();
                // The save task is discarded, so the list is returned before the write finishes
                // and its exceptions are not observed here.
                _ = Task.Run(() =>
                    SessionListCache.Save("project", containerId, snapshot, uidVal, tenant));

                return list;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("ContainerService", "LoadProjectSessions 失败",
                    new Dictionary<string, string>
                    {
                        ["container"] = containerId,
                        ["err"] = ex.Message,
                    });
                return null;
            }
        }

        public async Task<bool> RenameProjectAsync(string containerId, string name)
        {
            try
            {
                // The anonymous object serializes to a body with a single "name" property.
                var payload = new { name };
                var url = $"{BaseUrl}/api/native/containers/{containerId}";
                var req = _conv.BuildCloudRequest(HttpMethod.Patch, url);
                req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var resp = await Http.SendAsync(req);
                // A non-success status returns false without touching Projects.
                if (!resp.IsSuccessStatusCode) return false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    for (int i = 0; i < Projects.Count; i++)
                    {
                        if (Projects[i].Id == containerId)
                        {
                            // The with expression builds a new record, and assigning by index
                            // raises a replace notification so bound views refresh; the loop
                            // continues, so every entry with this id is renamed.
                            Projects[i] = Projects[i] with { Name = name };
                        }
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("ContainerService", "RenameProject 失败",
                    new Dictionary<string, string> { ["err"] = ex.Message });
                return false;
            }
        }

        public async Task<bool> DeleteProjectAsync(string containerId)
        {
            try
            {
                var url = $"{BaseUrl}/api/native/containers/{containerId}";
                var req = _conv.BuildCloudRequest(HttpMethod.Delete, url);
                var resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Walking backwards keeps RemoveAt from shifting the next unvisited item into
                    // the index just checked.
                    for (int i = Projects.Count - 1; i >= 0; i--)
                    {
                        if (Projects[i].Id == containerId)
                        {
                            Projects.RemoveAt(i);
                        }
                    }
                });
                var (uidVal, tenant) = _conv.CacheIdentity;
                // Drops this project's cached session list so a later CachedProjectSessions call
                // cannot return it.
                SessionListCache.Remove("project", containerId, uidVal, tenant);
                // Awaited, so the method returns true only after the conversation list reload
                // completes.
                await _conv.LoadConversationsAsync();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("ContainerService", "DeleteProject 失败",
                    new Dictionary<string, string> { ["err"] = ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Returns the value only when the key exists and holds a non-empty string; a JSON null
        /// gives null, and a number makes GetString throw.
        /// </summary>
        internal static string? ReadNonEmptyString(JsonElement e, string key)
            => e.TryGetProperty(key, out var v) && v.GetString() is { Length: > 0 } s ? s : null;

        private static Project? ParseProject(JsonElement el)
        {
            // An id is required: entries with no id, a null id or an empty id are skipped by
            // returning null.
            if (!el.TryGetProperty("id", out var idVal) || idVal.GetString() is not { Length: > 0 } id)
                return null;

            // Timestamps are parsed with RoundtripKind and converted to local time, so a UTC value
            // ending in Z is shifted to the machine's zone; a missing or unparseable value becomes
            // DateTime.MinValue.
            DateTime ParseDate(JsonElement e, string key) =>
                e.TryGetProperty(key, out var v) &&
                DateTime.TryParse(v.GetString(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                    ? dt.ToLocalTime()
                    : DateTime.MinValue;

            // Defaults fill gaps: Type falls back to "project", Name to an empty string, and
            // SessionCount to 0 when absent or not a number.
            return new Project
            {
                Id = id,
                Type = el.TryGetProperty("type", out var typeVal) && typeVal.GetString() is { Length: > 0 } t ? t : "project",
                Name = el.TryGetProperty("name", out var nameVal) ? (nameVal.GetString() ?? "") : "",
                FolderPath = ReadNonEmptyString(el, "folder_path"),
                Icon = ReadNonEmptyString(el, "icon"),
                SessionCount = el.TryGetProperty("session_count", out var scVal)
                    && scVal.ValueKind == JsonValueKind.Number ? scVal.GetInt32() : 0,
                UpdatedAt = ParseDate(el, "updated_at"),
                CreatedAt = ParseDate(el, "created_at"),
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the IsLoading setter raises a
        /// change for "IsLoading".
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
