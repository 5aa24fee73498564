/*
 * Keeps three paged document lists and one space list for the signed-in tenant, each filled from
 * its own HTTP endpoint and exposed to the UI through bindable collections, flags and error text.
 * Each reload or page fetch sends an authenticated GET, parses `data.list`, and applies the rows
 * on the UI thread through `OnUi`; the matching `Finish*` method then clears the loading flag and
 * raises that list's `*Changed` event. Every list has its own generation counter and page counter.
 * A reply started under an older generation is dropped, so reloads, space switches and tenant
 * resets win over requests still in flight. Push frames go through `HandleMentionPush`, which
 * filters by tenant, overwrites the unread count, deduplicates toasts by mention id and may
 * trigger a mention reload. `ResetForTenantSwitch` bumps every counter and empties all state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>云文档收件箱：@ 提及 + 共享给我 + 可访问的空间。
    ///
    /// 三个列表各自分页加载，加载状态、是否还有下一页、错误提示分开暴露成属性给界面绑定；
    /// 拉完一页（成功也好失败也好）触发对应的 *Changed 事件。
    /// 服务端推来的 mention 帧由 HandleMentionPush 处理：覆盖未读数，首次出现的提及弹气泡。
    /// </summary>
    public class CloudDocInboxService : INotifyPropertyChanged
    {
        /// <summary>
        /// Sent as `size` on every paged request. A page that is not full does not end paging on
        /// its own; only the server's `hasMore` does.
        /// </summary>
        private const int PageSize = 50;

        private readonly ServerlessAPIClient _api;
        /// <summary>
        /// One shared client is used for every request in this service, with a 30-second timeout.
        /// </summary>
        private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(30), true);

        public CloudDocInboxService(ServerlessAPIClient api)
        {
            _api = api;
        }

        /// <summary>「@我的」。新的在前，前端不再排序。</summary>
        public ObservableCollection<DocMentionItem> Mentions { get; } = new();

        /// <summary>「共享给我」。</summary>
        public ObservableCollection<SharedDocItem> Shared { get; } = new();

        /// <summary>「可访问的空间」。只拉一页，不分页。</summary>
        public ObservableCollection<DocSpaceItem> Spaces { get; } = new();

        /// <summary>钻进某个空间后里面的文档。</summary>
        public ObservableCollection<SharedDocItem> SpaceDocs { get; } = new();

        /// <summary>
        /// These URLs are built from `_api.ApiBaseUrl` on each access, so a base URL change takes
        /// effect on the next request without rebuilding the service.
        /// </summary>
        private string MentionsUrl => $"{_api.ApiBaseUrl}/client/docs/mentions";
        private string SharedUrl => $"{_api.ApiBaseUrl}/client/docs/shared";
        private string SpacesUrl => $"{_api.ApiBaseUrl}/client/docs/spaces";

        // ---- 状态 ----

        private int _unread;
        /// <summary>
        /// Unread is only ever replaced as a whole value: from the list reply, from a push frame's
        /// count, or with zero on tenant reset.
        /// </summary>
        public int Unread
        {
            get => _unread;
            private set { _unread = value; OnPropChanged(); }
        }

        /// <summary>
        /// Each Loading flag also acts as the guard for its LoadMore method. While a fetch is
        /// running, a second page request returns immediately.
        /// </summary>
        private bool _mentionsLoading;
        public bool MentionsLoading
        {
            get => _mentionsLoading;
            private set { _mentionsLoading = value; OnPropChanged(); }
        }

        private bool _sharedLoading;
        public bool SharedLoading
        {
            get => _sharedLoading;
            private set { _sharedLoading = value; OnPropChanged(); }
        }

        /// <summary>
        /// Stays false until a successful page reports `hasMore` true. While it is false,
        /// `LoadMoreMentionsAsync` does nothing.
        /// </summary>
        private bool _mentionsHasMore;
        public bool MentionsHasMore
        {
            get => _mentionsHasMore;
            private set { _mentionsHasMore = value; OnPropChanged(); }
        }

        private bool _sharedHasMore;
        public bool SharedHasMore
        {
            get => _sharedHasMore;
            private set { _sharedHasMore = value; OnPropChanged(); }
        }

        /// <summary>加载出错时给界面看的一句话，重新加载时清空。</summary>
        private string? _mentionsError;
        /// <summary>
        /// Besides list loads, `MarkReadAsync` also writes into this property, so it can carry a
        /// mark-read failure message.
        /// </summary>
        public string? MentionsError
        {
            get => _mentionsError;
            private set { _mentionsError = value; OnPropChanged(); }
        }

        private string? _sharedError;
        public string? SharedError
        {
            get => _sharedError;
            private set { _sharedError = value; OnPropChanged(); }
        }

        private bool _spacesLoading;
        public bool SpacesLoading
        {
            get => _spacesLoading;
            private set { _spacesLoading = value; OnPropChanged(); }
        }

        private string? _spacesError;
        public string? SpacesError
        {
            get => _spacesError;
            private set { _spacesError = value; OnPropChanged(); }
        }

        /// <summary>
        /// Becomes true only after a successful fetch. A failed fetch leaves it false, so the next
        /// `LoadSpacesIfNeededAsync` tries again.
        /// </summary>
        private bool _spacesLoaded;
        /// <summary>空间列表拉没拉过。拉过一次后不再重拉，想刷新调 ReloadSpacesAsync 强制拉。</summary>
        public bool SpacesLoaded
        {
            get => _spacesLoaded;
            private set { _spacesLoaded = value; OnPropChanged(); }
        }

        /// <summary>
        /// `FetchSpaceDocsAsync` compares its `Id` against the space a reply was requested for.
        /// `EnterSpace` sets it; `CloseSpace` and the tenant reset clear it.
        /// </summary>
        private DocSpaceItem? _openedSpace;
        /// <summary>正在钻进去的空间。null 表示在看空间列表。</summary>
        public DocSpaceItem? OpenedSpace
        {
            get => _openedSpace;
            private set { _openedSpace = value; OnPropChanged(); }
        }

        private bool _spaceDocsLoading;
        public bool SpaceDocsLoading
        {
            get => _spaceDocsLoading;
            private set { _spaceDocsLoading = value; OnPropChanged(); }
        }

        private bool _spaceDocsHasMore;
        public bool SpaceDocsHasMore
        {
            get => _spaceDocsHasMore;
            private set { _spaceDocsHasMore = value; OnPropChanged(); }
        }

        private string? _spaceDocsError;
        public string? SpaceDocsError
        {
            get => _spaceDocsError;
            private set { _spaceDocsError = value; OnPropChanged(); }
        }

        /// <summary>列表拉完了（成功也好失败也好）就触发。</summary>
        public event Action? MentionsChanged;
        /// <summary>
        /// The `Finish*` methods raise these events after their synchronous UI update has finished.
        /// The events are raised on the caller's thread, not through `OnUi`.
        /// </summary>
        public event Action? SharedChanged;
        public event Action? SpacesChanged;
        public event Action? SpaceDocsChanged;

        /// <summary>点气泡「打开」：把文档 id、线程 id、块 id 交给订阅者打开。</summary>
        public event EventHandler<(string DocId, string ThreadId, string BlockId)>? OpenDocRequested;

        /// <summary>收到属于当前租户的 mention 推送。</summary>
        public event Action? MentionPushed;

        /// <summary>
        /// `Dispatcher.Invoke` is synchronous, so the caller waits until the action has run on the
        /// UI thread. When `Application.Current` is null, the action is skipped entirely.
        /// </summary>
        private static void OnUi(Action a)
        {
            Application.Current?.Dispatcher.Invoke(a);
        }

        public async Task ReloadMentionsAsync()
        {
            // Bumping the counter first makes any earlier reload or load-more still in flight
            // discard its reply. Restarting at page 1 makes this a fresh list.
            int gen = ++_mentionsGen;
            _mentionsPage = 1;
            OnUi(() => { MentionsLoading = true; MentionsError = null; });
            await FetchMentionsAsync(append: false, gen);
        }

        /// <summary>
        /// Example: after page 1 with hasMore true, this sets page 2. The fetch then appends under
        /// the current generation, so a reload started meanwhile will drop this page.
        /// </summary>
        public async Task LoadMoreMentionsAsync()
        {
            if (!MentionsHasMore || MentionsLoading) return;
            _mentionsPage++;
            OnUi(() => MentionsLoading = true);
            await FetchMentionsAsync(append: true, _mentionsGen);
        }

        private async Task FetchMentionsAsync(bool append, int gen)
        {
            // `current` is the 1-based page number taken from `_mentionsPage` at the moment the
            // URL is built.
            var url = $"{MentionsUrl}?current={_mentionsPage}&size={PageSize}";
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    _api.ApplyAuthHeaders(req);
                    using (var resp = await _http.SendAsync(req))
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        // The stale check runs before the status check, so a superseded reply
                        // changes nothing, not even the error text. Its loading flag is left for
                        // the newer fetch to clear.
                        if (gen != _mentionsGen) return;
                        if (!resp.IsSuccessStatusCode)
                        {
                            FinishMentions(append, $"加载失败（HTTP {(int)resp.StatusCode}）");
                            return;
                        }

                        // Invalid JSON makes `Parse` throw. The catch below then reports it with
                        // the network-error prefix.
                        using (var doc = JsonDocument.Parse(json))
                        {
                            // Any of three failures gives the same structure error: a missing
                            // `data`, a missing `list`, or a `list` that is not an array.
                            if (!doc.RootElement.TryGetProperty("data", out var data)
                                || !data.TryGetProperty("list", out var list)
                                || list.ValueKind != JsonValueKind.Array)
                            {
                                FinishMentions(append, "返回体不是预期结构");
                                return;
                            }

                            // Items that `From` returns null for are skipped and only counted, so
                            // one bad row does not fail the whole page.
                            var parsed = new List<DocMentionItem>();
                            int dropped = 0;
                            foreach (var el in list.EnumerateArray())
                            {
                                var item = DocMentionItem.From(el);
                                if (item != null) parsed.Add(item);
                                else dropped++;
                            }
                            if (dropped > 0)
                                Logger.Warn($"[DocInbox] 提及列表有 {dropped} 条解析失败");

                            // Clearing only on a non-append fetch means a reload replaces the
                            // list, while a load-more extends it.
                            OnUi(() =>
                            {
                                if (!append) Mentions.Clear();
                                foreach (var item in parsed) Mentions.Add(item);
                                // 未读数以服务端为准，不用本地自增。
                                Unread = JsonRead.Int(data, "unread", Unread);
                                MentionsHasMore = JsonRead.Bool(data, "hasMore");
                            });
                            // Called after the UI update, so listeners of `MentionsChanged`
                            // already see the new rows.
                            FinishMentions(append, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure from a superseded request is ignored, just like a superseded success.
                if (gen != _mentionsGen) return;
                FinishMentions(append, "网络错误：" + ex.Message);
            }
        }

        /// <summary>
        /// `error` null means success. Any text is shown and logged, and for an appended page it
        /// also rolls the page counter back.
        /// </summary>
        private void FinishMentions(bool append, string? error)
        {
            OnUi(() =>
            {
                MentionsLoading = false;
                if (error != null)
                {
                    MentionsError = error;
                    // 翻页失败时把页码退回去，重试拉的还是失败的那一页而不是空气。
                    if (append) _mentionsPage = Math.Max(1, _mentionsPage - 1);
                    Logger.Warn("[DocInbox] 提及列表加载失败：" + error);
                }
            });
            // Raised on failure as well, so listeners can react to the error state.
            MentionsChanged?.Invoke();
        }

        /// <summary>
        /// Mirrors the mentions reload, using the shared-list counter, page and flags.
        /// </summary>
        public async Task ReloadSharedAsync()
        {
            int gen = ++_sharedGen;
            _sharedPage = 1;
            OnUi(() => { SharedLoading = true; SharedError = null; });
            await FetchSharedAsync(append: false, gen);
        }

        public async Task LoadMoreSharedAsync()
        {
            if (!SharedHasMore || SharedLoading) return;
            _sharedPage++;
            OnUi(() => SharedLoading = true);
            await FetchSharedAsync(append: true, _sharedGen);
        }

        /// <summary>
        /// Same flow as `FetchMentionsAsync`, except that the reply carries no unread count.
        /// </summary>
        private async Task FetchSharedAsync(bool append, int gen)
        {
            var url = $"{SharedUrl}?current={_sharedPage}&size={PageSize}";
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    _api.ApplyAuthHeaders(req);
                    using (var resp = await _http.SendAsync(req))
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        // Compared against `_sharedGen`, so only shared reloads and tenant resets
                        // make this reply stale.
                        if (gen != _sharedGen) return;
                        if (!resp.IsSuccessStatusCode)
                        {
                            FinishShared(append, $"加载失败（HTTP {(int)resp.StatusCode}）");
                            return;
                        }

                        using (var doc = JsonDocument.Parse(json))
                        {
                            if (!doc.RootElement.TryGetProperty("data", out var data)
                                || !data.TryGetProperty("list", out var list)
                                || list.ValueKind != JsonValueKind.Array)
                            {
                                FinishShared(append, "返回体不是预期结构");
                                return;
                            }

                            var parsed = new List<SharedDocItem>();
                            int dropped = 0;
                            foreach (var el in list.EnumerateArray())
                            {
                                var item = SharedDocItem.From(el);
                                if (item != null) parsed.Add(item);
                                else dropped++;
                            }
                            if (dropped > 0)
                                Logger.Warn($"[DocInbox] 共享列表有 {dropped} 条解析失败");

                            OnUi(() =>
                            {
                                if (!append) Shared.Clear();
                                foreach (var item in parsed) Shared.Add(item);
                                SharedHasMore = JsonRead.Bool(data, "hasMore");
                            });
                            FinishShared(append, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (gen != _sharedGen) return;
                FinishShared(append, "网络错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Rolls the shared page back on a failed append. Example: page 3 fails, so the counter
        /// returns to 2 and the next load-more asks for 3 again.
        /// </summary>
        private void FinishShared(bool append, string? error)
        {
            OnUi(() =>
            {
                SharedLoading = false;
                if (error != null)
                {
                    SharedError = error;
                    if (append) _sharedPage = Math.Max(1, _sharedPage - 1);
                    Logger.Warn("[DocInbox] 共享列表加载失败：" + error);
                }
            });
            SharedChanged?.Invoke();
        }

        /// <summary>拉我能访问的空间列表。只拉一页，拉过一次直接退出。</summary>
        public async Task LoadSpacesIfNeededAsync()
        {
            // Skips both when a list is already loaded and when a load is running, so repeated
            // calls while a tab opens issue one request.
            if (SpacesLoaded || SpacesLoading) return;
            await ReloadSpacesAsync();
        }

        /// <summary>
        /// Always fetches, even when `SpacesLoaded` is true. No page counter is involved because
        /// spaces come in a single request.
        /// </summary>
        public async Task ReloadSpacesAsync()
        {
            int gen = ++_spacesGen;
            OnUi(() => { SpacesLoading = true; SpacesError = null; });
            await FetchSpacesAsync(gen);
        }

        private async Task FetchSpacesAsync(int gen)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, SpacesUrl);
                _api.ApplyAuthHeaders(req);
                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                // `_spacesGen` is bumped only by this reload and the tenant reset. Opening or
                // closing a space does not affect it.
                if (gen != _spacesGen) return;
                if (!resp.IsSuccessStatusCode)
                {
                    FinishSpaces($"加载失败（HTTP {(int)resp.StatusCode}）");
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var data)
                    || !data.TryGetProperty("list", out var list)
                    || list.ValueKind != JsonValueKind.Array)
                {
                    FinishSpaces("返回体不是预期结构");
                    return;
                }

                var parsed = new List<DocSpaceItem>();
                int dropped = 0;
                foreach (var el in list.EnumerateArray())
                {
                    var item = DocSpaceItem.From(el);
                    if (item != null) parsed.Add(item);
                    else dropped++;
                }
                if (dropped > 0)
                    Logger.Warn($"[DocInbox] 空间列表有 {dropped} 条解析失败");

                // Spaces are replaced as a whole on every success, because there is no append
                // mode.
                OnUi(() =>
                {
                    Spaces.Clear();
                    foreach (var item in parsed) Spaces.Add(item);
                    SpacesLoaded = true;
                });
                FinishSpaces(null);
            }
            catch (Exception ex)
            {
                if (gen != _spacesGen) return;
                FinishSpaces("网络错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the paged lists, there is no page to roll back. A failure just leaves
        /// `SpacesLoaded` as it was.
        /// </summary>
        private void FinishSpaces(string? error)
        {
            OnUi(() =>
            {
                SpacesLoading = false;
                if (error != null)
                {
                    SpacesError = error;
                    Logger.Warn("[DocInbox] 空间列表加载失败：" + error);
                }
            });
            SpacesChanged?.Invoke();
        }

        // ---- 钻进空间 ----

        /// <summary>进空间：清空上次进过的那个空间的文档，再拉这个空间的第一页文档。</summary>
        public async Task OpenSpaceAsync(DocSpaceItem space)
        {
            // The bump happens before `EnterSpace`, so a page still loading for the previously
            // opened space is discarded when it arrives.
            int gen = ++_generation;
            EnterSpace(space);
            await FetchSpaceDocsAsync(space.Id, append: false, gen);
        }

        /// <summary>立刻切到「当前空间」那一档，别让界面白等一轮网络往返。</summary>
        internal void EnterSpace(DocSpaceItem space)
        {
            // Unlike the fetch paths, these assignments run directly on the caller's thread, not
            // through `OnUi`.
            _spaceDocsPage = 1;
            OpenedSpace = space;
            SpaceDocs.Clear();
            SpaceDocsHasMore = false;
            SpaceDocsError = null;
            SpaceDocsLoading = true;
            // Raised right away so the view can switch to the space's doc list before any reply
            // arrives.
            SpaceDocsChanged?.Invoke();
        }

        /// <summary>退回空间列表。_generation 递增让还在飞的那一次空间文档加载作废。</summary>
        public void CloseSpace()
        {
            // Bumping the generation drops any in-flight space-docs reply. Mention, shared and
            // space loads keep their own counters and are not affected.
            _generation++;
            // Resets the same fields as `EnterSpace`, but leaves loading false because nothing is
            // fetched.
            _spaceDocsPage = 1;
            OpenedSpace = null;
            SpaceDocs.Clear();
            SpaceDocsHasMore = false;
            SpaceDocsError = null;
            SpaceDocsLoading = false;
            SpaceDocsChanged?.Invoke();
        }

        public async Task LoadMoreSpaceDocsAsync()
        {
            if (!SpaceDocsHasMore || SpaceDocsLoading) return;
            // The space is captured before the page is incremented. If there is no open space, the
            // page counter stays untouched.
            var opened = OpenedSpace;
            if (opened == null) return;
            _spaceDocsPage++;
            OnUi(() => SpaceDocsLoading = true);
            // Passes the current `_generation` instead of bumping it, so an open, close or reset
            // that happens meanwhile invalidates this page.
            await FetchSpaceDocsAsync(opened.Id, append: true, _generation);
        }

        /// <summary>
        /// The generation check runs before the space check: a newer open, close or tenant reset
        /// beats this reply. The id check then drops pages that belong to a different space.
        /// </summary>
        private async Task FetchSpaceDocsAsync(string spaceId, bool append, int gen)
        {
            // 空间 id 来自服务端，可能含这条路由段不接受的字符，别因此把拼出来的请求搞 400。
            var url = $"{SpacesUrl}/{Uri.EscapeDataString(spaceId)}/docs?current={_spaceDocsPage}&size={PageSize}";
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    _api.ApplyAuthHeaders(req);
                    using (var resp = await _http.SendAsync(req))
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        // The body is read in full before the generation check, so a reply that
                        // arrives after a newer open, close or tenant switch is dropped before
                        // it touches the collections or the error text.
                        if (gen != _generation) return;
                        // 期间钻进去看的已经不是这个空间了，别把旧空间的文档拉回来塞进去。
                        if (OpenedSpace?.Id != spaceId) return;
                        if (!resp.IsSuccessStatusCode)
                        {
                            // A 404 gets its own message saying the space is gone or the user is
                            // no longer a member. Any other status shows its numeric code.
                            FinishSpaceDocs(append, resp.StatusCode == HttpStatusCode.NotFound
                                ? "这个空间已经不在了，或者你已经不是它的成员"
                                : $"加载失败（HTTP {(int)resp.StatusCode}）");
                            return;
                        }

                        using (var doc = JsonDocument.Parse(json))
                        {
                            if (!doc.RootElement.TryGetProperty("data", out var data)
                                || !data.TryGetProperty("list", out var list)
                                || list.ValueKind != JsonValueKind.Array)
                            {
                                FinishSpaceDocs(append, "返回体不是预期结构");
                                return;
                            }

                            var parsed = new List<SharedDocItem>();
                            int dropped = 0;
                            foreach (var el in list.EnumerateArray())
                            {
                                var item = SharedDocItem.From(el);
                                if (item != null) parsed.Add(item);
                                else dropped++;
                            }
                            if (dropped > 0)
                                Logger.Warn($"[DocInbox] 空间文档有 {dropped} 条解析失败");

                            OnUi(() =>
                            {
                                // With `append` false, any rows already present are replaced, even
                                // though `EnterSpace` has already emptied the list.
                                if (!append) SpaceDocs.Clear();
                                foreach (var item in parsed) SpaceDocs.Add(item);
                                SpaceDocsHasMore = JsonRead.Bool(data, "hasMore");
                            });
                            FinishSpaceDocs(append, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (gen != _generation) return;
                FinishSpaceDocs(append, "网络错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Same contract as `FinishMentions`, applied to the space-docs page counter and flags.
        /// </summary>
        private void FinishSpaceDocs(bool append, string? error)
        {
            OnUi(() =>
            {
                SpaceDocsLoading = false;
                if (error != null)
                {
                    SpaceDocsError = error;
                    if (append) _spaceDocsPage = Math.Max(1, _spaceDocsPage - 1);
                    Logger.Warn("[DocInbox] 空间文档加载失败：" + error);
                }
            });
            SpaceDocsChanged?.Invoke();
        }

        /// <summary>把一批提及标成已读。
        ///
        /// 发 POST /client/docs/mentions/read，body: {"ids":["...","..."]}；
        /// 响应 data 里 updated 是实际改了几条，notFound 是没能标上的 id，非空时给界面一句提示。
        /// 成功后重拉提及列表。</summary>
        public async Task MarkReadAsync(params string[] mentionIds)
        {
            // Example: ["a", "a", "", null] becomes ["a"]. With nothing left, no request is sent.
            var ids = mentionIds.Where(i => !string.IsNullOrEmpty(i)).Distinct().ToArray();
            if (ids.Length == 0) return;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, MentionsUrl + "/read");
                _api.ApplyAuthHeaders(req);
                // The anonymous object serializes as `{"ids":[...]}`, using the array built above.
                req.Content = new StringContent(
                    JsonSerializer.Serialize(new { ids }),
                    Encoding.UTF8, "application/json");

                using var resp = await _http.SendAsync(req);
                var json = await resp.Content.ReadAsStringAsync();
                // When the request is rejected, the list is not reloaded. The error only shows in
                // `MentionsError`.
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[DocInbox] 标已读被拒 HTTP {(int)resp.StatusCode}");
                    OnUi(() => MentionsError = $"标记已读失败（HTTP {(int)resp.StatusCode}）");
                    return;
                }

                var notFound = new List<string>();
                int updated = 0;
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.TryGetProperty("data", out var data))
                    {
                        // `updated` stays 0 unless the field is a JSON number. It is only used in
                        // the log line below.
                        if (data.TryGetProperty("updated", out var u) && u.ValueKind == JsonValueKind.Number)
                            updated = u.GetInt32();
                        if (data.TryGetProperty("notFound", out var nf) && nf.ValueKind == JsonValueKind.Array)
                        {
                            // Empty strings are skipped. An element that is not a string makes
                            // `GetString` throw, which goes to the catch and skips the reload.
                            foreach (var e in nf.EnumerateArray())
                            {
                                var s = e.GetString();
                                if (s != null && s.Length > 0) notFound.Add(s);
                            }
                        }
                    }
                }
                // The log shows at most the first three unmatched ids.
                if (notFound.Count > 0)
                {
                    Logger.Warn($"[DocInbox] 标已读有 {notFound.Count} 条不属于当前租户/当前用户，"
                              + $"服务端一行都没改 ids={string.Join(",", notFound.Take(3))}");
                    OnUi(() => MentionsError = $"有 {notFound.Count} 条提及不在当前租户下，没能标记已读");
                }
                Logger.Info($"[DocInbox] 已标已读 请求={ids.Length} 实改={updated} 对不上={notFound.Count}");

                // Reloading re-reads both the rows and the server's unread count, so the marked
                // items and the badge update together.
                await ReloadMentionsAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn("[DocInbox] 标已读失败：" + ex.Message);
                OnUi(() => MentionsError = "标记已读失败：" + ex.Message);
            }
        }

        // ---- mention 推送 ----

        /// <summary>气泡通知去重记下的 id 上限。</summary>
        private const int NoticedCap = 500;
        /// <summary>
        /// The set answers "seen before?", and the queue remembers insertion order so that the
        /// oldest id can be evicted. Both are guarded by locking the set.
        /// </summary>
        private readonly HashSet<string> _noticedIds = new HashSet<string>();
        private readonly Queue<string> _noticedOrder = new Queue<string>();

        /// <summary>处理服务端推来的 mention 帧。unread 是服务端的未读总数，前端不自增，直接覆盖 Unread；
        /// 随后触发 MentionPushed，首次出现的提及再弹一条气泡，列表里已有数据时重拉一次。</summary>
        public void HandleMentionPush(string? mentionId, string docId, string? tenantCode, string? docTitle,
            string? actorName, string? source, string? threadId, string? blockId, string? snippet, int? unread)
        {
            // A frame without a doc id is dropped before any state changes.
            if (string.IsNullOrEmpty(docId)) { Logger.Warn("[DocInbox] mention 帧缺 docId，忽略"); return; }

            // 只相信服务端标过租户码、且等于当前选中租户的这一条。
            string currentTenant = _api.TenantCode;
            // A frame with a missing tenant code, or with no tenant currently selected, also fails
            // this check. Such frames change nothing.
            if (!IsForCurrentTenant(tenantCode, currentTenant))
            {
                Logger.Warn($"[DocInbox] mention 帧不属于当前租户，不动未读也不弹 "
                          + $"帧租户={(tenantCode ?? "-")} 当前租户={(currentTenant.Length > 0 ? currentTenant : "-")} "
                          + $"id={(mentionId ?? "-")}");
                return;
            }

            // Claimed before the unread update, but only the toast depends on it. A repeat frame
            // still updates unread and raises `MentionPushed`.
            bool first = ClaimMention(mentionId);

            // A frame without a count leaves `Unread` unchanged.
            if (unread.HasValue)
            {
                int u = unread.Value;
                OnUi(() => Unread = u);
            }

            OnUi(() => MentionPushed?.Invoke());

            // 气泡。首次出现的 mentionId 才弹：同一条提及可能来不止一帧，不去重就弹两下。
            if (first)
            {
                // The ids are captured into the click callback, so the toast opens exactly the
                // doc, thread and block of this frame.
                var (title, text) = ComposeNotice(actorName, docTitle, snippet);
                ToastService.ShowDocMention(title, text, mentionId,
                    () => OnUi(() => OpenDocRequested?.Invoke(this, (docId, threadId, blockId))));
            }

            Logger.Info($"[DocInbox] mention: id={mentionId ?? "-"} doc={docId} source={source ?? "-"} "
                      + $"unread={(unread.HasValue ? unread.Value.ToString() : "-")} first={first}");

            // A reload happens only when the list already holds rows, so an inbox that was never
            // opened does not fetch on a push. It is fire-and-forget.
            if (Mentions.Count > 0) _ = ReloadMentionsAsync();
        }

        /// <summary>气泡文案（纯函数）。标题是「谁 在文档里 @ 了你」，正文是文档标题，
        /// 有 snippet 时接在标题后面；snippet 缺/空时正文只给文档标题。</summary>
        internal static (string Title, string Text) ComposeNotice(string? actorName, string? docTitle, string? snippet)
        {
            // Example: actor " A ", doc "Plan", snippet " see " gives ("A 在文档里 @ 了你", "Plan：see").
            // With snippet null, the text is just "Plan"; with actor blank, "有人" is used.
            string who = string.IsNullOrWhiteSpace(actorName) ? "有人" : actorName!.Trim();
            string title = string.IsNullOrWhiteSpace(docTitle) ? AssetKinds.Untitled("doc") : docTitle!.Trim();
            string text = string.IsNullOrWhiteSpace(snippet) ? title : title + "：" + snippet!.Trim();
            return (who + " 在文档里 @ 了你", text);
        }

        /// <summary>判断一条帧属不属于当前租户（纯函数）。帧租户码和当前租户码都得非空且相等。</summary>
        internal static bool IsForCurrentTenant(string? frameTenant, string currentTenant)
        {
            // The comparison is ordinal and case-sensitive, so "abc" and "ABC" do not match. Two
            // empty codes also fail.
            return !string.IsNullOrEmpty(currentTenant)
                && !string.IsNullOrEmpty(frameTenant)
                && string.Equals(frameTenant, currentTenant, StringComparison.Ordinal);
        }

        /// <summary>判断帧带的 mention.id 是不是首次出现：首次返回 true 并登记，重复返回 false；没带 id 时返回 true。
        /// 登记表有上限（NoticedCap），超了按 FIFO 丢最老的。</summary>
        internal bool ClaimMention(string? mentionId)
        {
            // Missing ids are never recorded, so every such frame counts as first.
            if (string.IsNullOrEmpty(mentionId)) return true; // 不因为推送帧缺 id 就吞掉通知
            lock (_noticedIds)
            {
                if (!_noticedIds.Add(mentionId!)) return false;
                _noticedOrder.Enqueue(mentionId!);
                // Example: when the 501st distinct id is added, the count reaches 501, so the
                // oldest id is dequeued and removed from the set. That id would toast again if it
                // came back.
                if (_noticedOrder.Count > NoticedCap) _noticedIds.Remove(_noticedOrder.Dequeue());
                return true;
            }
        }

        /// <summary>
        /// This counter serves the space-docs list: opening or closing a space and the tenant reset
        /// bump it. The mention, shared and space lists each keep their own counter, which their
        /// reloads and the tenant reset bump. Any fetch started under an older value discards its
        /// reply, including its error message.
        /// </summary>
        private int _generation;
        private int _mentionsGen;
        private int _sharedGen;
        private int _spacesGen;

        /// <summary>
        /// Page counters are 1-based. Reloads and the tenant reset return them to 1, and failed
        /// appends step them back with a floor of 1.
        /// </summary>
        private int _mentionsPage = 1;
        private int _sharedPage = 1;
        private int _spaceDocsPage = 1;

        /// <summary>租户切换时清掉上一个租户的列表，避免收件箱里仍然是旧租户的提及。</summary>
        public void ResetForTenantSwitch()
        {
            // All counters are bumped before clearing, so every fetch already in flight discards
            // its reply instead of refilling the lists with the old tenant's data.
            _generation++;
            _mentionsGen++;
            _sharedGen++;
            _spacesGen++;
            OnUi(() =>
            {
                Mentions.Clear();
                Shared.Clear();
                Unread = 0;
                MentionsHasMore = false;
                SharedHasMore = false;
                MentionsError = null;
                SharedError = null;
                MentionsLoading = false;
                SharedLoading = false;
                // 空间与空间里的文档都是租户级的：不清掉，切过去的新租户会先
                // 看到旧租户的空间列表。
                Spaces.Clear();
                SpaceDocs.Clear();
                OpenedSpace = null;
                SpacesLoaded = false;
                SpacesLoading = false;
                SpacesError = null;
                SpaceDocsHasMore = false;
                SpaceDocsError = null;
                SpaceDocsLoading = false;
            });
            // These resets run after the synchronous UI clear, outside the dispatcher.
            _mentionsPage = 1;
            _sharedPage = 1;
            _spaceDocsPage = 1;
            // Clearing the dedup record means a mention id seen under the old tenant can toast
            // again after the switch.
            lock (_noticedIds) { _noticedIds.Clear(); _noticedOrder.Clear(); }
            // All four events fire so every view re-reads its now-empty list.
            MentionsChanged?.Invoke();
            SharedChanged?.Invoke();
            SpacesChanged?.Invoke();
            SpaceDocsChanged?.Invoke();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// `CallerMemberName` lets each property setter pass its own name without writing it out.
        /// </summary>
        private void OnPropChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
