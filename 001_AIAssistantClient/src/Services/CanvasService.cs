/*
 * Keeps the client-side picture of a canvas: the list of views, the node map of one view, and
 * which folders have already had their leaf details fetched. Property changes raise
 * PropertyChanged for bindings. Every request goes through SendAsync on one shared HttpClient, and
 * a request counts as successful only when IsOk finds code 0 in the body. Fetches publish their
 * results through Dispatch, so bound properties change on the WPF UI thread. FetchTreeAsync resets
 * the map and the folder set, FetchLeavesAsync then merges leaf URLs and sizes into the map per
 * folder, and the SSE handlers and DeleteNodeAsync drop entries or folder marks so that a later
 * expand fetches again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 画布缓存：拉视图列表、视图节点骨架树；并按父节点惰性拉叶子节点详情(含图片 url)。
    /// 不做缓存 TTL 判断 —— 由外层事件(SSE node_added/node_removed)驱动 invalidate/去重。
    /// </summary>
    public class CanvasService : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ConfigManager _config;
        private readonly CredentialManager _credentials;
        private bool _isLoadingViews;

        public CanvasService(ConfigManager config, CredentialManager credentials)
        {
            _config = config;
            _credentials = credentials;
        }

        private List<CanvasViewModel> _views = new();
        /// <summary>视图列表。</summary>
        public List<CanvasViewModel> Views
        {
            get => _views;
            private set { _views = value; OnPropertyChanged(); }
        }

        public bool IsLoadingViews
        {
            get => _isLoadingViews;
            private set { _isLoadingViews = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Replaces Views only when the response has code 0 and an array under data. Any other
        /// outcome, including an exception, keeps the previous list, and IsLoadingViews is reset in
        /// finally either way.
        /// </summary>
        public async Task FetchViewsAsync()
        {
            // Dispatch runs the action synchronously through the WPF dispatcher and does nothing
            // when there is no current Application.
            Dispatch(() => IsLoadingViews = true);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ApiBase + "/client/canvas/views");
                AddHeaders(req);
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value) && root.Value.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<CanvasViewModel>();
                    foreach (var el in data.EnumerateArray())
                    {
                        // Entries for which CanvasViewModel.From returns null are dropped, so the
                        // list can be shorter than the array.
                        var v = CanvasViewModel.From(el);
                        if (v != null) list.Add(v);
                    }
                    // The list is built off the UI thread and assigned as a whole, so bindings see
                    // a single change.
                    Dispatch(() => Views = list);
                }
            }
            catch { /* 静默失败，UI 不显示错误 */ }
            finally
            {
                Dispatch(() => IsLoadingViews = false);
            }
        }

        private CanvasViewModel? _selectedView;
        /// <summary>当前选中的视图；变更时 FetchTreeAsync 由外层(UI)触发。</summary>
        public CanvasViewModel? SelectedView
        {
            get => _selectedView;
            set { _selectedView = value; OnPropertyChanged(); }
        }

        private Dictionary<string, ViewNode> _nodes = new();
        /// <summary>完整树，含骨架与叶子详情融合后的结果。</summary>
        public Dictionary<string, ViewNode> Nodes
        {
            get => _nodes;
            private set { _nodes = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Holds the folder ids whose leaves are fetched or being fetched. FetchLeavesAsync adds an
        /// id before its request and removes it on failure, FetchTreeAsync clears the set along
        /// with the tree, and HandleViewNodeAdded removes a parent's id.
        /// </summary>
        public HashSet<string> LoadedLeafFolders { get; } = new();

        private bool _isLoadingTree;
        public bool IsLoadingTree
        {
            get => _isLoadingTree;
            private set { _isLoadingTree = value; OnPropertyChanged(); }
        }

        /// <summary>拉指定视图的节点骨架树；结束后(无论成败)触发 onComplete(供 UI 做自动目录选择等)。</summary>
        public async Task FetchTreeAsync(string viewId, Action? onComplete = null)
        {
            // Clearing the map and the folder set before the request keeps the nodes and
            // loaded-folder marks of a previously shown view from mixing into this one.
            Dispatch(() =>
            {
                IsLoadingTree = true;
                Nodes = new Dictionary<string, ViewNode>();
                LoadedLeafFolders.Clear();
            });
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/client/canvas/views/{viewId}/tree");
                AddHeaders(req);
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value)
                    && root.Value.TryGetProperty("data", out var data)
                    && data.TryGetProperty("nodes", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    var map = new Dictionary<string, ViewNode>();
                    foreach (var el in arr.EnumerateArray())
                    {
                        // Each of the four image fields is copied only when its JSON kind matches,
                        // so a missing or null thumbnailUrl leaves the property as FromSkeleton
                        // set it.
                        var n = ViewNode.FromSkeleton(el);
                        if (n == null) continue;
                        if (el.TryGetProperty("thumbnailUrl", out var t) && t.ValueKind == JsonValueKind.String) n.ThumbnailUrl = t.GetString();
                        if (el.TryGetProperty("fullUrl", out var f) && f.ValueKind == JsonValueKind.String) n.FullUrl = f.GetString();
                        if (el.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number) n.Width = w.GetInt32();
                        if (el.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number) n.Height = h.GetInt32();
                        // If an id repeats in the array, the later entry overwrites the earlier
                        // one.
                        map[n.Id] = n;
                    }
                    // The map is published and onComplete is called in the same dispatcher call,
                    // so the callback already sees the new Nodes.
                    Dispatch(() =>
                    {
                        Nodes = map;
                        onComplete?.Invoke();
                    });
                }
                else
                {
                    // On a bad response or an exception the map stays empty from the reset, but
                    // onComplete still runs so the caller can continue.
                    Dispatch(() => onComplete?.Invoke());
                }
            }
            catch
            {
                Dispatch(() => onComplete?.Invoke());
            }
            finally
            {
                Dispatch(() => IsLoadingTree = false);
            }
        }

        /// <summary>按父节点惰性拉一批叶子节点(含 url)，合并到已存在的骨架节点上；幂等 + 防重复。</summary>
        public async Task FetchLeavesAsync(string viewId, string folderId)
        {
            // The folder is marked before the first await, so a second expand of the same folder
            // during the request returns at once instead of sending a duplicate.
            if (LoadedLeafFolders.Contains(folderId)) return; // 已拉过/正在拉
            LoadedLeafFolders.Add(folderId); // 占位：防重复调同一个 folderId（TreeView 会多次 Expand）
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/client/canvas/views/{viewId}/nodes/{folderId}/leaves");
                AddHeaders(req);
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value) && root.Value.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    // The merge changes the existing _nodes dictionary instead of assigning Nodes,
                    // so PropertyChanged for Nodes has to be raised by hand after the loop.
                    Dispatch(() =>
                    {
                        foreach (var el in data.EnumerateArray())
                        {
                            var leaf = ViewNode.FromLeaf(el);
                            if (leaf == null) continue;
                            // For a leaf already in the skeleton, only non-null URLs and positive
                            // sizes overwrite. For example, a leaf with Width 0 and Height 300
                            // keeps the skeleton width and takes the height 300.
                            if (_nodes.TryGetValue(leaf.Id, out var node))
                            {
                                // 已是骨架 → 只把 url/尺寸刷上去
                                if (leaf.ThumbnailUrl != null) node.ThumbnailUrl = leaf.ThumbnailUrl;
                                if (leaf.FullUrl != null) node.FullUrl = leaf.FullUrl;
                                if (leaf.Width > 0) node.Width = leaf.Width;
                                if (leaf.Height > 0) node.Height = leaf.Height;
                            }
                            else
                            {
                                // Leaves that the skeleton does not know are attached under the
                                // folder that was expanded.
                                leaf.ParentId = folderId;
                                _nodes[leaf.Id] = leaf;
                            }
                        }
                        OnPropertyChanged(nameof(Nodes));
                    });
                }
                else
                {
                    LoadedLeafFolders.Remove(folderId);
                }
            }
            catch
            {
                // An exception, a non-zero code or a non-array payload releases the folder, so a
                // later Expand retries.
                LoadedLeafFolders.Remove(folderId); // 失败则放行，下次 Expand 可重试
            }
        }

        /// <summary>把当前会话任务的产物加入该用户的画布历史(归档)；返回新节点 id 或 null。</summary>
        public async Task<string?> ArchiveAsync(string nodeId, string taskId, string taskType, string? thumbnailUrl, string? fullUrl)
        {
            // The JSON body takes its property names from the anonymous object: taskId, taskType,
            // thumbnailUrl and fullUrl, with null URLs written as JSON null.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/client/canvas/nodes/{nodeId}/archive");
                AddHeaders(req);
                req.Content = new StringContent(
                    JsonSerializer.Serialize(new { taskId, taskType, thumbnailUrl, fullUrl }),
                    System.Text.Encoding.UTF8, "application/json");
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value)
                    && root.Value.TryGetProperty("data", out var data)
                    && data.TryGetProperty("nodeId", out var id))
                {
                    // A JSON null nodeId yields null, and a non-string one throws and is caught,
                    // so the caller reads both as failure.
                    return id.GetString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 查询任务 session 留档状态(按需刷新)。
        /// 端点：GET /client/canvas/tasks/{taskId}/archiveStatus?taskType=。
        /// 返回已归档状态 + 所有归档位置；失败返回 (false, [])。
        /// </summary>
        public async Task<ArchiveStatus> FetchArchiveStatusAsync(string taskId, string taskType = "design")
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{ApiBase}/client/canvas/tasks/{taskId}/archiveStatus?taskType={taskType}");
                AddHeaders(req);
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value) && root.Value.TryGetProperty("data", out var data))
                {
                    // A missing archived flag counts as false. A non-boolean one throws, and the
                    // catch turns the whole call into the (false, empty) result.
                    var archived = data.TryGetProperty("archived", out var a) && a.GetBoolean();
                    var locations = new List<ArchiveLocation>();
                    if (data.TryGetProperty("locations", out var locs) && locs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in locs.EnumerateArray())
                        {
                            var loc = ArchiveLocation.From(el);
                            if (loc != null) locations.Add(loc);
                        }
                    }
                    return new ArchiveStatus(archived, locations);
                }
            }
            catch { }
            return new ArchiveStatus(false, Array.Empty<ArchiveLocation>());
        }

        /// <summary>拉指定视图的树，只收文件夹节点，供画布文件夹多选树；请求失败返回 null。</summary>
        public async Task<Dictionary<string, ViewNode>?> FetchFolderTreeAsync(string viewId)
        {
            // Uses the same tree endpoint as FetchTreeAsync but returns a separate map and leaves
            // Nodes and the folder set untouched. A successful response with no folders gives an
            // empty map, while a failure gives null.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBase}/client/canvas/views/{viewId}/tree");
                AddHeaders(req);
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value) && root.Value.TryGetProperty("data", out var data)
                    && data.TryGetProperty("nodes", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    var map = new Dictionary<string, ViewNode>();
                    foreach (var el in arr.EnumerateArray())
                    {
                        var n = ViewNode.FromSkeleton(el);
                        if (n == null) continue;
                        if (n.Type != ViewNodeType.Folder) continue; // 文件夹多选树只收文件夹
                        map[n.Id] = n;
                    }
                    return map;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// One client is shared by all instances and calls, created with a 15 second span as its
        /// first argument.
        /// </summary>
        private static readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(15), true);
        private string ApiBase => _config.ApiBaseUrl;

        private void AddHeaders(HttpRequestMessage req)
        {
        }

        /// <summary>响应统一 code==0 才算成功。</summary>
        private static bool IsOk(JsonElement root)
            => root.TryGetProperty("code", out var c) && c.GetInt32() == 0;

        /// <summary>
        /// Returns null for an empty or whitespace body, so the outcome is decided from the body
        /// alone, for example {"code":0,"data":[]}. A parse error, or a non-numeric code in IsOk,
        /// throws to the caller's catch.
        /// </summary>
        private static async Task<JsonElement?> SendAsync(HttpRequestMessage req)
        {
            using var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonDocument.Parse(json).RootElement;
        }

        /// <summary>SSE 节点新增：清父文件夹的叶子缓存。</summary>
        public void HandleViewNodeAdded(string viewId, string parentNodeId)
        {
            // 影响父文件夹：清它的缓存让下次 Expand 重拉叶子
            LoadedLeafFolders.Remove(parentNodeId);
        }

        public void HandleViewNodeRemoved(string viewId, string nodeId)
        {
            // Removes the id directly from the current map and raises Nodes only when the id was
            // present, so an unknown id causes no refresh.
            if (_nodes.Remove(nodeId))
                OnPropertyChanged(nameof(Nodes));
        }

        /// <summary>删除一个节点/文件夹；成功后本地从树中移除。</summary>
        public async Task<bool> DeleteNodeAsync(string nodeId)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete, $"{ApiBase}/client/canvas/files/{nodeId}");
                AddHeaders(req);
                var root = await SendAsync(req);
                if (root != null && IsOk(root.Value))
                {
                    Dispatch(() =>
                    {
                        if (_nodes.Remove(nodeId)) OnPropertyChanged(nameof(Nodes));
                    });
                    // True is returned once the server reports code 0, even if the id was not in
                    // the local map.
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>WPF Dispatcher：跨线程改属性/发通知必须在 UI 线程。</summary>
        private static void Dispatch(Action a) => System.Windows.Application.Current?.Dispatcher.Invoke(a);

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
