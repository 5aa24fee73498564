/*
 * Runs the client side of design generation: it builds request bodies for image, video, music and
 * audio jobs, uploads any input bytes, submits them through the API client on thread-pool tasks,
 * and tracks each returned task id. Video decompose and activity banner jobs become the one
 * ActiveTask polled by `_pollingTimer`; every other job goes into `_pendingTasks` and is polled by
 * the shared three-second feed timer. Poll results and submit errors are marshalled onto the WPF
 * dispatcher, where they update ActiveTask, the pending dictionary, the failure list and the paged
 * history list, and raise property-change notifications for bound views. History is fetched page
 * by page, and the last filters are kept so a finished job can refresh the same view. A tenant
 * switch clears pending work and reloads history and capabilities.
 */
using CommunityToolkit.Mvvm.Messaging;
using AIAssistantClient.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Bound to WPF views through INotifyPropertyChanged. Most state is changed on the dispatcher
    /// thread, while network calls and timer callbacks run on thread-pool threads.
    /// </summary>
    public class DesignService : INotifyPropertyChanged
    {
        private readonly ServerlessAPIClient _api;
        private readonly ConfigManager _config;
        private readonly AppState _appState;
        public ServerlessAPIClient Api => _api;
        public ConfigManager Config => _config;
        /// <summary>
        /// Background jobs keyed by server task id. Add, remove and snapshot take a lock on this
        /// dictionary, because the feed timer reads it from a thread-pool thread. A non-empty
        /// dictionary keeps IsGenerating true and keeps the feed timer running.
        /// </summary>
        private readonly Dictionary<string, DesignTask> _pendingTasks = new();
        /// <summary>
        /// True while a single-canvas job is between submit and a terminal poll result. It blocks a
        /// second single-canvas submit and lets poll callbacks tell whether ActiveTask is still
        /// live.
        /// </summary>
        private bool _singleCanvasGenerating;
        /// <summary>
        /// Guards background-job submission so that only one request is being sent at a time. It is
        /// released as soon as the server returns a task id or the submit fails, not when the job
        /// finishes.
        /// </summary>
        private bool _isSubmitting;
        private DesignTask? _activeTask;
        private List<DesignCapability>? _availableCapabilities;
        /// <summary>
        /// Capability ids loaded from the on-disk cache, kept together with
        /// `_cachedCapabilityTenant` so a tenant change forces a reload.
        /// </summary>
        private HashSet<string>? _cachedCapabilityIds;
        private string? _cachedCapabilityTenant;
        private bool _historyLoading;
        private bool _historyLoadingMore;
        private bool _historyHasMore;
        /// <summary>
        /// Page size for the paged feed. LocateByResultUrlAsync and FetchHistory ask for 50 records
        /// instead.
        /// </summary>
        private const int HistoryPageSize = 30;
        private List<DesignHistoryItem> _historyItems = new();
        private DesignHistoryItem? _selectedHistoryItem;
        private bool _showingHistory;
        /// <summary>
        /// Timer for the single-canvas ActiveTask only. StartPolling and StartVideoPolling dispose
        /// any previous instance before creating a new one, so at most one exists.
        /// </summary>
        private System.Timers.Timer? _pollingTimer;
        private string? _pendingInputUrl;

        public DesignService(ServerlessAPIClient api, ConfigManager config, AppState appState)
        {
            _api = api;
            _config = config;
            _appState = appState;
            // The event may be raised off the UI thread, and ResetForTenantSwitch sets bound
            // properties, so the handler runs it synchronously on the dispatcher.
            _config.TenantCodeChanged += () => Application.Current.Dispatcher.Invoke(ResetForTenantSwitch);
            // Runs at construction so a job still queued or processing on the server from an
            // earlier session is picked up again.
            ResumePendingTask();
        }

        public bool IsSubmitting
        {
            get => _isSubmitting;
            private set { _isSubmitting = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Computed with no backing field, so the code that changes its inputs must raise
        /// PropertyChanged for this name explicitly, as SingleCanvasGenerating and
        /// RaiseGenerationState do.
        /// </summary>
        public bool IsGenerating => _singleCanvasGenerating || _pendingTasks.Count > 0;

        public bool IsSingleCanvasGenerating => _singleCanvasGenerating;

        /// <summary>
        /// Internal writer for the single-canvas flag. Its setter raises IsGenerating rather than
        /// its own name, because the views read IsGenerating.
        /// </summary>
        private bool SingleCanvasGenerating
        {
            get => _singleCanvasGenerating;
            set { _singleCanvasGenerating = value; OnPropertyChanged(nameof(IsGenerating)); }
        }

        /// <summary>
        /// These two ids take the single-canvas path in Generate, GenerateVideo and
        /// ResumePendingTask; every other id runs as a background pending task.
        /// </summary>
        private static bool IsSingleCanvasCapability(string capabilityId)
            => capabilityId == "video_decompose" || capabilityId == "activity_banner";
        /// <summary>
        /// Each read returns a new list copied from the dictionary values, so a binding refreshed
        /// by RaiseGenerationState receives a new collection instance.
        /// </summary>
        public IReadOnlyCollection<DesignTask> PendingTasks => _pendingTasks.Values.ToList();

        private readonly List<DesignTask> _recentFailures = new();
        /// <summary>
        /// Newest first, because AddFailure inserts at index 0. Entries stay until ClearFailure or
        /// RegenerateFailure removes them.
        /// </summary>
        public IReadOnlyList<DesignTask> RecentFailures => _recentFailures;

        /// <summary>
        /// Raises all three generation-related names together, so a view showing pending chips,
        /// failure chips and a busy indicator refreshes as one.
        /// </summary>
        private void RaiseGenerationState()
        {
            OnPropertyChanged(nameof(PendingTasks));
            OnPropertyChanged(nameof(RecentFailures));
            OnPropertyChanged(nameof(IsGenerating));
        }

        /// <summary>
        /// Notifies only when at least one entry was removed, so an unknown id causes no redraw.
        /// </summary>
        public void ClearFailure(string failureId)
        {
            if (_recentFailures.RemoveAll(t => t.Id == failureId) > 0)
                RaiseGenerationState();
        }
        public DesignTask? ActiveTask
        {
            get => _activeTask;
            private set { _activeTask = value; OnPropertyChanged(); }
        }
        public List<DesignHistoryItem> HistoryItems
        {
            get => _historyItems;
            private set { _historyItems = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 按结果图 URL 定位历史记录：先在当前已分页的内存里找，找不到就现拉第一页历史再找。
        /// 返回 (items, index)——index 是命中记录在 items 里的下标；找不到则 index = -1。
        /// </summary>
        public async Task<(List<DesignHistoryItem> items, int index)> LocateByResultUrlAsync(string resultUrl)
        {
            // Copied up front so the returned list does not change if HistoryItems is replaced
            // while the fallback request is awaited.
            var snapshot = HistoryItems.ToList();
            if (string.IsNullOrWhiteSpace(resultUrl))
                return (snapshot, -1);
            int idx = FindHistoryIndexByResultUrl(snapshot, resultUrl);
            if (idx >= 0) return (snapshot, idx);

            // 不在已加载的页里：现拉第一页历史再找
            try
            {
                // Fallback request: page 1, 50 records, no capability or date filter, favorites
                // not restricted. It searches the newest records regardless of what the feed is
                // filtered to.
                var data = await _api.DesignHistoryAsync(1, 50, null, false, null, null);
                if (data == null) return (snapshot, -1);
                var items = ParseCreationHistory(data.Value);
                idx = FindHistoryIndexByResultUrl(items, resultUrl);
                // The freshly fetched list is returned only when it contains the match; otherwise
                // the caller gets the in-memory snapshot with -1, so the index always refers to
                // the list it is paired with.
                return idx >= 0 ? (items, idx) : (snapshot, -1);
            }
            catch (Exception ex)
            {
                Logger.Warn("[Design] 按结果 URL 现拉历史失败: " + ex.Message);
                return (snapshot, -1);
            }
        }

        /// <summary>记录内的结果序下标（base URL 去 query 比对）；没命中返回 -1。</summary>
        public static int FindResultIndexInItem(DesignHistoryItem item, string resultUrl)
        {
            if (string.IsNullOrWhiteSpace(resultUrl))
                return -1;
            string Key(string s) => s.Split('?')[0];
            // Builds the item's result order: OutputUrls first, then OutputUrl, then ThumbnailUrl,
            // keeping only the first occurrence of each stripped URL. With OutputUrls ["a?x", "b"]
            // and OutputUrl "a?y", the list is ["a", "b"], so a resultUrl of "b?z" returns 1.
            List<string> AllUrls()
            {
                var seen = new HashSet<string>();
                var ordered = new List<string>();
                void Add(string? url)
                {
                    // Null or empty entries are skipped so they take no slot and do not shift
                    // later indexes.
                    if (string.IsNullOrEmpty(url)) return;
                    var k = Key(url);
                    if (seen.Add(k)) ordered.Add(k);
                }
                foreach (var url in item.OutputUrls ?? new List<string>())
                    Add(url);
                Add(item.OutputUrl);
                Add(item.ThumbnailUrl);
                return ordered;
            }
            return AllUrls().IndexOf(Key(resultUrl));
        }

        /// <summary>用归一化后的 base URL 在记录列表里匹配结果图（主图 / outputUrls）。</summary>
        public static int FindHistoryIndexByResultUrl(
            IReadOnlyList<DesignHistoryItem> items,
            string resultUrl)
        {
            // Returns the index of the first item whose OutputUrl or any OutputUrls entry matches
            // after the query is stripped. OutputUrl is checked before the list, and thumbnail
            // URLs are not compared here.
            string StripQuery(string s) => s.Split('?')[0];
            if (string.IsNullOrWhiteSpace(resultUrl))
                return -1;
            var want = StripQuery(resultUrl);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (StripQuery(item.OutputUrl) == want) return i;
                if (item.OutputUrls != null)
                {
                    foreach (var u in item.OutputUrls)
                    {
                        if (StripQuery(u) == want) return i;
                    }
                }
            }
            return -1;
        }
        public List<DesignCapability>? AvailableCapabilities
        {
            get => _availableCapabilities;
            private set { _availableCapabilities = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Exceptions are swallowed and a null or empty list returns early, so on any failure
        /// AvailableCapabilities keeps its previous value and RenderableCapabilities keeps falling
        /// back to the disk cache.
        /// </summary>
        public async Task FetchRemoteCapabilitiesAsync()
        {
            try
            {
                var tenantCode = _config.TenantCode ?? "";
                var caps = await _api.FetchDesignCapabilitiesAsync(tenantCode);
                if (caps == null || caps.Count == 0) return;
                // Persists the ids under the tenant code so a later start can filter the local
                // table before the remote list arrives.
                DesignCapabilityCache.Save(tenantCode, caps.Select(c => c.Id));
                _cachedCapabilityIds = null; // 列表变了：内存缓存作废，Load 会下次按需重读
                _cachedCapabilityTenant = null;
                // The await may resume on a thread-pool thread, so the bound property is set
                // through the dispatcher.
                Application.Current.Dispatcher.Invoke(() => AvailableCapabilities = caps);
            }
            catch { }
        }

        /// <summary>
        /// Once the remote list exists it is returned as is; before that, the local table is
        /// filtered by the cached ids for the current tenant.
        /// </summary>
        public IReadOnlyList<DesignCapability> RenderableCapabilities
        {
            get
            {
                if (AvailableCapabilities is { } caps) return caps;
                // 远端清单还没拉到：本地全表按上次缓存的能力 ID 做交集，
                // 避免把服务端不认的能力也渲染出来。
                var tenant = _config.TenantCode ?? "";
                // The cache is reloaded when nothing is loaded yet or when the tenant differs from
                // the one it was loaded for, so switching tenants never filters by another
                // tenant's ids.
                if (_cachedCapabilityIds == null || _cachedCapabilityTenant != tenant)
                {
                    _cachedCapabilityIds = DesignCapabilityCache.Load(tenant);
                    _cachedCapabilityTenant = tenant;
                }
                var ids = _cachedCapabilityIds;
                if (ids == null)
                {
                    Logger.Warn("[Design] 能力清单没拉到、盘上也没有缓存，暂时按本地全表渲染——其中有服务端不认的条目");
                    return DesignCapability.All;
                }
                var filtered = DesignCapability.All.Where(c => ids.Contains(c.Id)).ToList();
                // An empty intersection falls back to the full local table rather than rendering
                // no capabilities; for example, if the cached ids match no local entry, the user
                // still sees all of DesignCapability.All.
                return filtered.Count > 0 ? filtered : DesignCapability.All;
            }
        }

        public bool HistoryLoading
        {
            get => _historyLoading;
            private set { _historyLoading = value; OnPropertyChanged(); }
        }

        public bool HistoryLoadingMore
        {
            get => _historyLoadingMore;
            private set { _historyLoadingMore = value; OnPropertyChanged(); }
        }

        public bool HistoryHasMore
        {
            get => _historyHasMore;
            private set { _historyHasMore = value; OnPropertyChanged(); }
        }
        public DesignHistoryItem? SelectedHistoryItem
        {
            get => _selectedHistoryItem;
            set { _selectedHistoryItem = value; OnPropertyChanged(); }
        }
        public bool ShowingHistory
        {
            get => _showingHistory;
            set { _showingHistory = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// These Decompose* values carry the settings of a video-decompose preview over to
        /// ConfirmDecomposeVideo, which resubmits with them once a last frame is chosen.
        /// </summary>
        public string? DecomposeSubjectType { get; set; } = "character";
        public VideoDuration DecomposeVideoDuration { get; set; } = VideoDuration.Short;
        public VideoRatio DecomposeVideoRatio { get; set; } = VideoRatio.Portrait;
        public VideoResolution DecomposeVideoResolution { get; set; } = VideoResolution.HD;
        public string? DecomposeOriginalImageUrl { get; set; }
        public string? DecomposeLastFrameUrl { get; set; }
        public bool DecomposeHasPerson { get; set; }
        public VideoModel DecomposeVideoModel { get; set; }

        /// <summary>
        /// Per-capability snapshot of the canvas: the active task and the selected history item
        /// saved when the user leaves a capability.
        /// </summary>
        private class CapabilityState
        {
            public DesignTask? ActiveTask;
            public DesignHistoryItem? SelectedHistoryItem;
        }

        private readonly Dictionary<string, CapabilityState> _capabilityStates = new();
        /// <summary>
        /// Starts on the first entry of the local capability table.
        /// </summary>
        private string _selectedCapabilityId = DesignCapability.All.First().Id;
        public string SelectedCapabilityId
        {
            get => _selectedCapabilityId;
            set
            {
                if (_selectedCapabilityId == value) return;
                // The outgoing state is always saved, so a running single-canvas task is restored
                // when the user comes back.
                _capabilityStates[_selectedCapabilityId] = new CapabilityState
                {
                    ActiveTask = _activeTask,
                    SelectedHistoryItem = _selectedHistoryItem
                };
                _selectedCapabilityId = value;
                OnPropertyChanged();
                // A capability with a saved snapshot gets it back; one without starts with an
                // empty canvas and no selected history item.
                if (_capabilityStates.TryGetValue(value, out var state))
                {
                    ActiveTask = state.ActiveTask;
                    SelectedHistoryItem = state.SelectedHistoryItem;
                }
                else
                {
                    ActiveTask = null;
                    SelectedHistoryItem = null;
                }
            }
        }
        /// <summary>
        /// Pending background jobs are dropped locally and the feed timer stops, so results for the
        /// old tenant no longer arrive. The single-canvas polling timer and ActiveTask are left as
        /// they are.
        /// </summary>
        public void ResetForTenantSwitch()
        {
            StopFeedPolling();
            lock (_pendingTasks)
                _pendingTasks.Clear();
            OnPropertyChanged(nameof(IsGenerating));
            _historyPage = 1;
            // The paging fields are reset here; FetchAllHistory, called below, resets the page and
            // filters again before it fetches.
            _historyHasMore = false;
            _historyFavoriteOnly = false;
            HistoryItems = new List<DesignHistoryItem>();
            LastAudioResult = null;
            // Called with default arguments, so the feed reloads unfiltered from page 1.
            FetchAllHistory();
            // Not awaited; it swallows its own exceptions and sets AvailableCapabilities through
            // the dispatcher when the list arrives.
            FetchRemoteCapabilitiesAsync();
        }
        /// <summary>
        /// Creates the shared feed timer only when none exists and at least one job is pending, so
        /// repeated AddPendingTask calls do not stack timers. AutoReset makes it fire every three
        /// seconds until StopFeedPolling.
        /// </summary>
        private void EnsureFeedPolling()
        {
            if (_feedTimer != null || _pendingTasks.Count == 0) return;
            _feedTimer = new System.Timers.Timer(3000) { AutoReset = true };
            _feedTimer.Elapsed += (_, _) => PollPendingTasks();
            _feedTimer.Start();
        }

        private void StopFeedPolling()
        {
            _feedTimer?.Stop();
            _feedTimer?.Dispose();
            _feedTimer = null;
        }

        /// <summary>
        /// Runs on a timer thread. The values are copied under the lock so jobs can be added or
        /// removed while queries are in flight. Each job is routed to the status query for its
        /// kind, with the video flag checked first, and tasks with no kind flag go to the image
        /// status query.
        /// </summary>
        private void PollPendingTasks()
        {
            List<DesignTask> snapshot;
            lock (_pendingTasks) snapshot = _pendingTasks.Values.ToList();
            foreach (var task in snapshot)
            {
                if (task.IsVideoTask) _ = QueryVideoStatusAsync(task.Id, task.CapabilityId);
                else if (task.IsMusicTask) _ = QueryMusicStatusAsync(task.Id, task.CapabilityId);
                else if (task.IsAudioTask) _ = QueryAudioStatusAsync(task.Id, task.CapabilityId);
                else _ = QueryTaskStatusAsync(task.Id);
            }
        }
        private System.Timers.Timer? _feedTimer;
        /// <summary>
        /// A task with an id already present replaces the old entry. The feed timer is started
        /// after the state notification, so the first poll happens three seconds later.
        /// </summary>
        private void AddPendingTask(DesignTask task)
        {
            lock (_pendingTasks)
                _pendingTasks[task.Id] = task;
            RaiseGenerationState();
            EnsureFeedPolling();
        }
        /// <summary>
        /// Stops the feed timer once the dictionary is empty, whether or not this call removed
        /// anything.
        /// </summary>
        private void RemovePendingTask(string taskId)
        {
            bool removed;
            lock (_pendingTasks)
                removed = _pendingTasks.Remove(taskId);
            if (removed) RaiseGenerationState();
            if (_pendingTasks.Count == 0)
                StopFeedPolling();
        }
        /// <summary>
        /// Filters of the most recent FetchAllHistory call. FetchHistoryPage and
        /// RefreshCurrentHistory reuse them, so a refresh after a finished job keeps the user's
        /// current view.
        /// </summary>
        private int _historyPage = 1;
        private bool _historyFavoriteOnly = false;
        private string? _historyTool = null;
        private string? _historyStartDate = null;
        private string? _historyEndDate = null;
        private AudioTaskResult? _lastAudioResult;

        /// <summary>
        /// Consecutive failed image-status polls before a job is given up. At the three-second poll
        /// interval this is about fifteen seconds of failures in a row; any successful poll resets
        /// the count.
        /// </summary>
        private const int PollFailGiveUpThreshold = 5;

        /// <summary>
        /// A failure entry is a new DesignTask with a fresh GUID, not the server task id. It keeps
        /// the regenerate callback so the view can offer a retry, and it goes to the front of the
        /// list.
        /// </summary>
        private void AddFailure(string capabilityId, string errorMessage, Action? regenerateAction = null)
        {
            _recentFailures.Insert(0, new DesignTask
            {
                Id = Guid.NewGuid().ToString(),
                CapabilityId = capabilityId,
                Status = DesignTaskStatus.Failed,
                ErrorMessage = errorMessage,
                RegenerateAction = regenerateAction,
                CreatedAt = DateTime.Now
            });
            RaiseGenerationState();
        }

        /// <summary>
        /// The entry is removed before the callback runs, so a retry that fails again adds a fresh
        /// entry instead of leaving a duplicate. The returned flag is true only when a callback
        /// existed; an unknown id yields (false, "").
        /// </summary>
        public (bool found, string capabilityId) RegenerateFailure(string failureId)
        {
            var t = _recentFailures.FirstOrDefault(t => t.Id == failureId);
            if (t == null) return (false, "");
            var capId = t.CapabilityId;
            var action = t.RegenerateAction;
            ClearFailure(failureId);
            action?.Invoke();
            return (action != null, capId);
        }
        /// <summary>
        /// Asks the server to rerun a history record and tracks the new task as a background job.
        /// Only DesignApiException is converted to a message; other exceptions reach the caller.
        /// The job gets no regenerate callback, so if it fails its failure entry has no retry
        /// action.
        /// </summary>
        public async Task<(bool ok, string? errorMessage)> RegenerateFromHistoryAsync(DesignHistoryItem item)
        {
            if (string.IsNullOrEmpty(item.Id))
                return (false, null);
            try
            {
                var newTaskId = (await _api.DesignRegenerateAsync(item.Id)).Item1;
                if (string.IsNullOrEmpty(newTaskId))
                    return (false, null);
                // The capability flags decide which status endpoint polls the job. If the id is
                // not among the renderable capabilities, all flags are false and it is polled as
                // an image task.
                var cap = RenderableCapabilities.FirstOrDefault(c => c.Id == item.CapabilityId);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AddPendingTask(new DesignTask
                    {
                        Id = newTaskId,
                        CapabilityId = item.CapabilityId,
                        Status = DesignTaskStatus.Pending,
                        CreatedAt = DateTime.Now,
                        IsVideoTask = cap?.IsVideoCapability == true,
                        IsMusicTask = cap?.IsMusicCapability == true,
                        IsAudioTask = cap?.IsAudioCapability == true,
                    });
                });
                return (true, null);
            }
            catch (DesignApiException ex)
            {
                return (false, ex is QuotaExceededException ? "额度已用尽" : ex.Message);
            }
        }

        /// <summary>
        /// Role label sent with the second input image; any capability not listed labels it as a
        /// garment.
        /// </summary>
        private static string Image2Role(string capabilityId) => capabilityId switch
        {
            "change_pose" => "pose",
            "change_background" => "background",
            "ip_image_generation" => "reference",
            _ => "garment"
        };

        /// <summary>
        /// Role label of the first input image: face swap sends it as "model", everything else as
        /// "person".
        /// </summary>
        private static string MainImageRole(string capabilityId) => capabilityId == "face_swap" ? "model" : "person";

        private static string BatchImageRole(string capabilityId) => capabilityId == "face_swap" ? "source" : "garment";

        /// <summary>
        /// Uploads the provided images, builds the design request body and submits it.
        /// Single-canvas capabilities put the result in ActiveTask and poll it with
        /// `_pollingTimer`; all others become background pending tasks. Every outcome, including
        /// exceptions, is reported on the dispatcher, and the matching busy flag is released on
        /// each path except a successful single-canvas submit, where the poll clears it.
        /// </summary>
        public void Generate(DesignCapability capability, string userPrompt, byte[]? image1Jpeg, byte[]? image2Jpeg, byte[]? referenceImageJpeg = null, string quality = "standard", int count = 1, Dictionary<string, object?>? extraParams = null, List<byte[]>? garmentImages = null, List<byte[]>? referenceImages = null,
            List<byte[]>? accessoryImages = null, List<string>? accessoryTypes = null, Action? regenerateAction = null)
        {
            // The two paths use separate busy flags, so a single-canvas job can be running while
            // background jobs are being submitted.
            bool singleCanvas = IsSingleCanvasCapability(capability.Id);
            if (singleCanvas)
            {
                if (SingleCanvasGenerating) return;
                SingleCanvasGenerating = true;
                ActiveTask = null;
            }
            else
            {
                if (IsSubmitting) return;
                IsSubmitting = true;
            }
            var extra = extraParams ?? new Dictionary<string, object?>();
            // Any non-string enumerable under "style_categories" becomes a list of labels. The
            // first label tags image2 and each later label tags the batch garment at the same
            // offset; with ["top", "pants"], image2 gets "top" and garmentImages[0] gets "pants".
            List<string> garmentTypes = extra.TryGetValue("style_categories", out var gs) && gs is System.Collections.IEnumerable gsEnum && gs is not string
                ? gsEnum.Cast<object>().Select(x => x?.ToString()).ToList()
                : new List<string>();

            // Uploads and the submit run on the thread pool so the UI stays responsive; every
            // state change inside is sent back through the dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    var inputImages = new List<Dictionary<string, object?>>();

                    // Null bytes count as success without adding an entry, so optional images can
                    // be passed straight in. The file name uses the current entry count, giving
                    // design_0.jpg, design_1.jpg and so on, and an empty returned URL reports
                    // failure.
                    async Task<bool> UploadImageToOSS(byte[]? bytes, string role, string mime, string? msg)
                    {
                        if (bytes == null) return true;
                        var ext = mime.Contains("png") ? "png" : "jpg";
                        var url = await UploadToOSSAsync(bytes, $"design_{inputImages.Count}.{ext}", mime);
                        if (string.IsNullOrEmpty(url)) return false;
                        var entry = new Dictionary<string, object?> { ["image"] = url, ["type"] = role };
                        if (!string.IsNullOrEmpty(msg)) entry["msg"] = msg;
                        inputImages.Add(entry);
                        return true;
                    }

                    // Upload order sets the order of inputImages in the body: main image, image2
                    // and batch garments, accessories, the single reference, the reference list,
                    // then the mask. Each step runs only while every previous upload succeeded.
                    var ok = await UploadImageToOSS(image1Jpeg, MainImageRole(capability.Id), "image/jpeg", null);

                    // With a garment batch, image2 and the batch share the garment label list;
                    // without one, image2 is uploaded with no label.
                    if (ok && garmentImages != null && garmentImages.Count > 0)
                    {
                        ok = await UploadImageToOSS(image2Jpeg, Image2Role(capability.Id), "image/jpeg", garmentTypes.Count > 0 ? garmentTypes[0] : null);
                        var batchRole = BatchImageRole(capability.Id);
                        for (int i = 0; ok && i < garmentImages.Count; i++)
                        {
                            ok = await UploadImageToOSS(garmentImages[i], batchRole, "image/jpeg",
                                i + 1 < garmentTypes.Count ? garmentTypes[i + 1] : null);
                        }
                    }
                    else if (ok)
                    {
                        ok = await UploadImageToOSS(image2Jpeg, Image2Role(capability.Id), "image/jpeg", null);
                    }

                    if (ok && accessoryImages != null && accessoryImages.Count > 0)
                    {
                        for (int i = 0; ok && i < accessoryImages.Count; i++)
                        {
                            // Accessory labels are matched by index; an image past the end of
                            // accessoryTypes is sent without a label.
                            ok = await UploadImageToOSS(accessoryImages[i], "accessory", "image/jpeg",
                                accessoryTypes != null && i < accessoryTypes.Count ? accessoryTypes[i] : null);
                        }
                    }

                    if (ok)
                        ok = await UploadImageToOSS(referenceImageJpeg, "reference", "image/jpeg", null);

                    if (ok && referenceImages != null)
                    {
                        foreach (var refBytes in referenceImages)
                        {
                            ok = await UploadImageToOSS(refBytes, "reference", "image/jpeg", null);
                            if (!ok) break;
                        }
                    }

                    // The mask arrives as base64 and is decoded and uploaded as PNG. An invalid
                    // base64 string throws a FormatException, which the generic catch turns into a
                    // submit failure.
                    if (ok && extra.TryGetValue("mask_base64", out var maskRaw) &&
                        maskRaw is string maskB64 && !string.IsNullOrEmpty(maskB64))
                    {
                        var maskBytes = Convert.FromBase64String(maskB64);
                        ok = await UploadImageToOSS(maskBytes, "mask", "image/png", null);
                    }

                    // Any failed upload aborts the whole submit; throwing DesignApiException lets
                    // its message reach the failure entry.
                    if (!ok)
                        throw new DesignApiException("图片上传失败，请重试");

                    var body = new Dictionary<string, object?>
                    {
                        ["type"] = "design",
                        ["capability"] = capability.Id,
                    };
                    // Every capability except image_inpaint sends the quality setting.
                    if (capability.Id != "image_inpaint")
                        body["quality"] = quality;
                    if (!string.IsNullOrEmpty(userPrompt)) body["userPrompt"] = userPrompt;
                    if (inputImages.Count > 0) body["inputImages"] = inputImages;
                    // The count is sent only above 1, so a single-result job leaves the field out.
                    if (count > 1) body["count"] = count;
                    // Copies scalar extras under the server's camelCase names using _scalarKeyMap;
                    // for example "image_ratio" is sent as "imageRatio". Keys missing from the map
                    // are dropped, and the three listed keys are never copied this way.
                    foreach (var (key, value) in extra)
                    {
                        var skip = key is "style_categories" or "garment_types" or "mask_base64";
                        if (!skip && _scalarKeyMap.TryGetValue(key, out var target))
                            body[target] = value;
                    }
                    // These structured extras are passed through whole under renamed keys instead
                    // of through the scalar map.
                    if (extra.TryGetValue("modules", out var modules) && modules != null)
                        body["modules"] = modules;
                    if (extra.TryGetValue("product_info", out var productInfo) && productInfo != null)
                        body["productInfo"] = productInfo;
                    if (extra.TryGetValue("template_params", out var tmplParams) && tmplParams != null)
                        body["templateParams"] = tmplParams;

                    var data = await _api.DesignGenerateAsync(body);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A response without a string taskId is reported as a failed submit, the
                        // same way as an exception.
                        var taskId = data?.TryGetProperty("taskId", out var t) == true ? t.GetString() : null;
                        if (taskId == null)
                        {
                            if (singleCanvas)
                            {
                                SingleCanvasGenerating = false;
                                ActiveTask = new DesignTask { Id = Guid.NewGuid().ToString(), CapabilityId = capability.Id, Status = DesignTaskStatus.Failed, ErrorMessage = "提交失败，请检查网络后重试" };
                            }
                            else
                            {
                                IsSubmitting = false;
                                AddFailure(capability.Id, "提交失败，请检查网络后重试", regenerateAction);
                            }
                            return;
                        }
                        // For single-canvas jobs SingleCanvasGenerating stays true until a
                        // terminal poll result clears it; background jobs release IsSubmitting
                        // here, once the server has accepted the job.
                        if (singleCanvas)
                        {
                            ActiveTask = new DesignTask { Id = taskId, CapabilityId = capability.Id, Status = DesignTaskStatus.Pending, CreatedAt = DateTime.Now };
                            StartPolling(taskId);
                        }
                        else
                        {
                            IsSubmitting = false;
                            AddPendingTask(new DesignTask
                            {
                                Id = taskId,
                                CapabilityId = capability.Id,
                                Status = DesignTaskStatus.Pending,
                                CreatedAt = DateTime.Now,
                                IsVideoTask = false,
                                RegenerateAction = regenerateAction
                            });
                        }
                    });
                }
                catch (DesignApiException ex)
                {
                    // Quota errors show a fixed short reason on the failure and also raise the
                    // app-wide alert; other API errors show their own message.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var reason = ex is QuotaExceededException ? "额度已用尽" : ex.Message;
                        if (singleCanvas)
                        {
                            SingleCanvasGenerating = false;
                            ActiveTask = new DesignTask { Id = Guid.NewGuid().ToString(), CapabilityId = capability.Id, Status = DesignTaskStatus.Failed, ErrorMessage = reason };
                        }
                        else
                        {
                            IsSubmitting = false;
                            AddFailure(capability.Id, reason, regenerateAction);
                        }
                        if (ex is QuotaExceededException)
                            _appState.RequestErrorAlert("您的使用额度已用尽，请联系管理员充值或升级套餐。");
                    });
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions show a generic message to the user and are logged with
                    // their details.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (singleCanvas)
                        {
                            SingleCanvasGenerating = false;
                            ActiveTask = new DesignTask { Id = Guid.NewGuid().ToString(), CapabilityId = capability.Id, Status = DesignTaskStatus.Failed, ErrorMessage = "提交失败，请重试" };
                        }
                        else
                        {
                            IsSubmitting = false;
                            AddFailure(capability.Id, "提交失败，请重试", regenerateAction);
                        }
                        Logger.Error("[Design] 生成异常: " + ex.Message);
                    });
                }
            });
        }
        /// <summary>
        /// Submits the multiview stage of the character capability using an already confirmed
        /// portrait URL as the "person" input. It always runs as a background pending task. An
        /// empty URL returns before IsSubmitting is set, so nothing needs releasing.
        /// </summary>
        public void GenerateCharacterMultiview(DesignCapability capability, string confirmedPortraitUrl, Action? regenerateAction = null)
        {
            if (IsSubmitting) return;
            if (string.IsNullOrEmpty(confirmedPortraitUrl)) return;
            IsSubmitting = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var body = new Dictionary<string, object?>
                    {
                        ["type"] = "design",
                        ["capability"] = capability.Id,
                        ["stage"] = "multiview",
                        ["inputImages"] = new List<Dictionary<string, object?>>
                        {
                            new()
                            {
                                ["image"] = confirmedPortraitUrl,
                                ["type"] = "person"
                            }
                        }
                    };
                    var data = await _api.DesignGenerateAsync(body);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        var taskId = data?.TryGetProperty("taskId", out var t) == true ? t.GetString() : null;
                        if (taskId == null)
                        {
                            AddFailure(capability.Id, "提交失败，请检查网络后重试", regenerateAction);
                            return;
                        }
                        AddPendingTask(new DesignTask
                        {
                            Id = taskId,
                            CapabilityId = capability.Id,
                            Status = DesignTaskStatus.Pending,
                            CreatedAt = DateTime.Now,
                            IsVideoTask = false,
                            RegenerateAction = regenerateAction
                        });
                    });
                }
                catch (DesignApiException ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure(capability.Id, ex is QuotaExceededException ? "额度已用尽" : ex.Message, regenerateAction);
                        if (ex is QuotaExceededException)
                            _appState.RequestErrorAlert("您的使用额度已用尽，请联系管理员充值或升级套餐。");
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure(capability.Id, "提交失败，请检查网络后重试", regenerateAction);
                        Logger.Error("[Design] 多视角生成异常: " + ex.Message);
                    });
                }
            });
        }
        /// <summary>
        /// Sends an edit of an existing image as a text_to_image job with fixed settings: smart
        /// cutout off and slider value 0.8. Both the URL and the prompt must be non-empty or the
        /// call does nothing.
        /// </summary>
        public void GenerateQuickTextEdit(string imageUrl, string prompt, Action? regenerateAction = null)
        {
            if (IsSubmitting) return;
            if (string.IsNullOrEmpty(imageUrl) || string.IsNullOrEmpty(prompt)) return;
            IsSubmitting = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var body = new Dictionary<string, object?>
                    {
                        ["type"] = "design",
                        ["capability"] = "text_to_image",
                        ["userPrompt"] = prompt,
                        ["inputImages"] = new List<Dictionary<string, object?>>
                        {
                            new()
                            {
                                ["image"] = imageUrl,
                                ["type"] = "person"
                            }
                        },
                        ["smartCutout"] = false,
                        ["sliderValue"] = 0.8,
                    };
                    var data = await _api.DesignGenerateAsync(body);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        var taskId = data?.TryGetProperty("taskId", out var t) == true ? t.GetString() : null;
                        if (taskId == null)
                        {
                            AddFailure("text_to_image", "提交失败，请检查网络后重试", regenerateAction);
                            return;
                        }
                        AddPendingTask(new DesignTask
                        {
                            Id = taskId,
                            CapabilityId = "text_to_image",
                            Status = DesignTaskStatus.Pending,
                            CreatedAt = DateTime.Now,
                            IsVideoTask = false,
                            RegenerateAction = regenerateAction
                        });
                    });
                }
                catch (DesignApiException ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        var reason = ex is QuotaExceededException ? "额度已用尽" : ex.Message;
                        AddFailure("text_to_image", reason, regenerateAction);
                        if (ex is QuotaExceededException)
                            _appState.RequestErrorAlert("您的使用额度已用尽，请联系管理员充值或升级套餐。");
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure("text_to_image", "提交失败，请重试", regenerateAction);
                        Logger.Error("[Design] 快捷文本改图异常: " + ex.Message);
                    });
                }
            });
        }
        /// <summary>
        /// The same image URL is passed for both image arguments of SaveModelAsync.
        /// </summary>
        public Task<bool> SaveCharacterModelAsync(string name, string imageUrl, Dictionary<string, object?> character) =>
            _api.SaveModelAsync(name, imageUrl, imageUrl, null, character);
        /// <summary>
        /// Builds the video request body on the calling thread and submits it on the thread pool.
        /// Single-canvas video capabilities are tracked in ActiveTask with a five-second poll;
        /// others become background tasks flagged as video, so the feed timer routes them to the
        /// video status endpoint.
        /// </summary>
        public void GenerateVideo(DesignCapability capability, string userPrompt, string? image1Url, string? image2Url, string? videoUrl, string? audioUrl, VideoModel model, VideoDuration duration, VideoRatio ratio, VideoResolution resolution, string subjectType = "character", bool previewOnly = false, string? lastFrameUrl = null, List<string>? imageUrls = null, Action? regenerateAction = null)
        {
            bool singleCanvas = IsSingleCanvasCapability(capability.Id);
            if (singleCanvas)
            {
                if (SingleCanvasGenerating) return;
                SingleCanvasGenerating = true;
                ActiveTask = null;
            }
            else
            {
                if (IsSubmitting) return;
                IsSubmitting = true;
            }
            var body = new Dictionary<string, object?>
            {
                ["capability"] = capability.Id,
                ["model"] = model.ToApiString(),
                ["duration"] = (int)duration,
                ["ratio"] = ratio.ToApiString(),
                ["resolution"] = resolution.ToApiString(),
                ["generate_audio"] = true
            };
            var unionId = _config.UserUnionId;
            // Without a user union id the request is not sent; the busy flag set above is released
            // so later submits are not blocked.
            if (string.IsNullOrEmpty(unionId))
            {
                if (singleCanvas) SingleCanvasGenerating = false; else IsSubmitting = false;
                return;
            }
            body["user_union_id"] = unionId;
            if (!string.IsNullOrEmpty(userPrompt)) body["user_prompt"] = userPrompt;
            if (image1Url != null) body["image1_url"] = image1Url;
            if (image2Url != null) body["image2_url"] = image2Url;
            // Extra image URLs are sent as "person" inputs, empty entries are skipped, and the key
            // is omitted when nothing remains.
            if (imageUrls != null && imageUrls.Count > 0)
            {
                var inputImages = new List<Dictionary<string, object?>>();
                foreach (var url in imageUrls)
                {
                    if (!string.IsNullOrEmpty(url))
                        inputImages.Add(new Dictionary<string, object?> { ["image"] = url, ["type"] = "person" });
                }
                if (inputImages.Count > 0) body["inputImages"] = inputImages;
            }
            if (videoUrl != null) body["video_url"] = videoUrl;
            if (audioUrl != null) body["audio_url"] = audioUrl;
            // The decompose fields are added only for video_decompose: the subject type always,
            // preview_only only when true, and the last frame only when given.
            if (capability.Id == "video_decompose")
            {
                body["subject_type"] = subjectType;
                if (previewOnly) body["preview_only"] = true;
                if (lastFrameUrl != null) body["last_frame_url"] = lastFrameUrl;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.VideoGenerateAsync(body);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var taskId = data?.TryGetProperty("taskId", out var t) == true ? t.GetString() : null;
                        if (taskId == null)
                        {
                            if (singleCanvas) { SingleCanvasGenerating = false; }
                            else { IsSubmitting = false; AddFailure(capability.Id, "视频提交失败，请重试", regenerateAction); }
                            return;
                        }
                        if (singleCanvas)
                        {
                            ActiveTask = new DesignTask { Id = taskId, CapabilityId = capability.Id, Status = DesignTaskStatus.Pending, CreatedAt = DateTime.Now };
                            StartVideoPolling(taskId, capability.Id);
                        }
                        else
                        {
                            IsSubmitting = false;
                            AddPendingTask(new DesignTask { Id = taskId, CapabilityId = capability.Id, Status = DesignTaskStatus.Pending, CreatedAt = DateTime.Now, IsVideoTask = true, RegenerateAction = regenerateAction });
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A single catch handles every exception here; quota errors raise the alert,
                    // and all others are logged.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var reason = ex is QuotaExceededException ? "额度已用尽" : "视频提交失败，请重试";
                        if (singleCanvas)
                        {
                            SingleCanvasGenerating = false;
                            ActiveTask = new DesignTask { Id = Guid.NewGuid().ToString(), CapabilityId = capability.Id, Status = DesignTaskStatus.Failed, ErrorMessage = reason };
                        }
                        else
                        {
                            IsSubmitting = false;
                            AddFailure(capability.Id, reason, regenerateAction);
                        }
                        if (ex is QuotaExceededException)
                            _appState.RequestErrorAlert("您的使用额度已用尽，请联系管理员充值或升级套餐。");
                        else Logger.Error("[Design] 视频生成异常: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>本地视频 / 音频文件传 OSS，返回公开 URL；失败返回 null。</summary>
        public async Task<string?> UploadLocalFilePublicAsync(string path)
        {
            // A file that cannot be read is logged and returns null instead of throwing.
            byte[] data;
            try { data = await System.IO.File.ReadAllBytesAsync(path); }
            catch (Exception ex) { Logger.Error("[Design] 读取本地文件失败: " + ex.Message); return null; }
            // The extension is compared in lower case, so ".MOV" maps to video/quicktime; unknown
            // extensions are sent as application/octet-stream.
            var mime = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".mp4" => "video/mp4",
                ".mov" => "video/quicktime",
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                _ => "application/octet-stream",
            };
            return await UploadToOSSAsync(data, System.IO.Path.GetFileName(path), mime);
        }

        /// <summary>删除一条历史作品（团队画布里的节点），成功后从当前列表移除。</summary>
        public async Task DeleteHistoryItemAsync(string taskId, string imageUrl)
        {
            // The local list changes only after the server reports success, and every item with
            // that task id is removed from it.
            if (!await _api.DesignDeleteHistoryAsync(taskId, imageUrl)) return;
            Application.Current.Dispatcher.Invoke(() => HistoryItems = HistoryItems.Where(h => h.Id != taskId).ToList());
        }

        /// <summary>当前积分余额（用于估价提示）。</summary>
        public int GetBalance() => _appState.PointsBalance;

        public Task<PricingEstimate> PostPricingEstimateAsync(object brief, System.Threading.CancellationToken ct) =>
            _api.PostPricingEstimateAsync(brief, ct);

        /// <summary>
        /// Upload errors are logged and turned into null, which callers such as Generate treat as a
        /// failed upload.
        /// </summary>
        public async Task<string?> UploadToOSSAsync(byte[] data, string fileName, string mimeType)
        {
            try { return await _api.VideoUploadToOSSAsync(data, fileName, mimeType); }
            catch (Exception ex) { Logger.Error("[Design] OSS上传失败: " + ex.Message); return null; }
        }

        /// <summary>
        /// Replaces any existing canvas timer. The first status query happens three seconds after
        /// the call, not at once.
        /// </summary>
        private void StartPolling(string taskId)
        {
            StopPolling();
            _pollingTimer = new System.Timers.Timer(3000) { AutoReset = true };
            _pollingTimer.Elapsed += (_, _) => _ = QueryTaskStatusAsync(taskId);
            _pollingTimer.Start();
        }

        private void StopPolling()
        {
            _pollingTimer?.Stop();
            _pollingTimer?.Dispose();
            _pollingTimer = null;
        }

        /// <summary>
        /// Image-job status handler shared by the feed timer and the canvas timer. It parses the
        /// response off the UI thread, then on the dispatcher updates the matching pending task if
        /// there is one, otherwise ActiveTask. A null response or an exception counts as one failed
        /// poll in OnImagePollFailure.
        /// </summary>
        private async Task QueryTaskStatusAsync(string taskId)
        {
            try
            {
                var data = await _api.PostDesignAsync("design_task_status", new Dictionary<string, object?> { ["task_id"] = taskId });
                if (data == null)
                {
                    OnImagePollFailure(taskId);
                    return;
                }
                // A missing status is read as "queued". Anything other than done, failed or
                // processing, "queued" included, becomes Pending.
                var statusStr = data.Value.TryGetProperty("status", out var s) ? s.GetString() ?? "queued" : "queued";
                var status = statusStr switch { "done" => DesignTaskStatus.Completed, "failed" => DesignTaskStatus.Failed, "processing" => DesignTaskStatus.Processing, _ => DesignTaskStatus.Pending };
                var retrying = data.Value.TryGetProperty("retrying", out var rt) && rt.ValueKind == JsonValueKind.True;
                var retryMessage = data.Value.TryGetProperty("retry_message", out var rm) ? rm.GetString() : null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Pending tasks are checked first; a job found there never touches ActiveTask.
                    // A successful response resets its failure streak.
                    if (_pendingTasks.TryGetValue(taskId, out var bgTask))
                    {
                        bgTask.PollFailStreak = 0;
                        if (status == DesignTaskStatus.Completed)
                        {
                            RemovePendingTask(taskId);
                            RefreshCurrentHistory();
                        }
                        else if (status == DesignTaskStatus.Failed)
                        {
                            var errMsg = data.Value.TryGetProperty("error_message", out var e) ? e.GetString() ?? "生成失败" : "生成失败";
                            RemovePendingTask(taskId);
                            AddFailure(bgTask.CapabilityId, errMsg, bgTask.RegenerateAction);
                        }
                        else if (bgTask.Status != status || bgTask.Retrying != retrying)
                        {
                            bgTask.Status = status;
                            bgTask.Retrying = retrying;
                            bgTask.RetryMessage = retryMessage;
                            RaiseGenerationState();
                        }
                        return;
                    }
                    // Responses for a task that is no longer the live canvas job, such as a timer
                    // tick arriving after a switch or after completion, are ignored.
                    if (ActiveTask == null || ActiveTask.Id != taskId || !SingleCanvasGenerating) return;
                    ActiveTask.PollFailStreak = 0;
                    ActiveTask.Status = status;
                    ActiveTask.Retrying = retrying;
                    ActiveTask.RetryMessage = retryMessage;
                    OnPropertyChanged(nameof(ActiveTask));
                    if (status == DesignTaskStatus.Completed)
                    {
                        // Results are copied onto ActiveTask only on completion; empty strings in
                        // output_urls are dropped.
                        ActiveTask.OutputUrl = data.Value.TryGetProperty("output_url", out var o) ? o.GetString() : null;
                        if (data.Value.TryGetProperty("output_urls", out var arr) && arr.ValueKind == JsonValueKind.Array)
                            ActiveTask.OutputUrls = arr.EnumerateArray().Select(e => e.GetString() ?? "").Where(x => x.Length > 0).ToList();
                        // The long image URL is read from the camelCase field first and the
                        // snake_case field second, and only a JSON string is taken.
                        if (data.Value.TryGetProperty("longImageUrl", out var li) && li.ValueKind == JsonValueKind.String)
                            ActiveTask.LongImageUrl = li.GetString();
                        else if (data.Value.TryGetProperty("long_image_url", out var li2) && li2.ValueKind == JsonValueKind.String)
                            ActiveTask.LongImageUrl = li2.GetString();
                        OnPropertyChanged(nameof(ActiveTask));
                        StopPolling();
                        SingleCanvasGenerating = false;
                        RefreshCurrentHistory();
                    }
                    else if (status == DesignTaskStatus.Failed)
                    {
                        ActiveTask.ErrorMessage = data.Value.TryGetProperty("error_message", out var e) ? e.GetString() ?? "生成失败" : "生成失败";
                        OnPropertyChanged(nameof(ActiveTask));
                        StopPolling();
                        SingleCanvasGenerating = false;
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Warn("[Design] 图片任务轮询异常: " + ex.Message);
                OnImagePollFailure(taskId);
            }
        }

        /// <summary>
        /// Counts consecutive failed polls for a pending task or the live canvas task. Below the
        /// threshold it shows a reconnecting message once; at five failures in a row the task is
        /// marked failed and its polling ends. A task that is neither pending nor the live canvas
        /// job is ignored.
        /// </summary>
        private void OnImagePollFailure(string taskId)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_pendingTasks.TryGetValue(taskId, out var bg))
                {
                    bg.PollFailStreak++;
                    // For a background job, giving up moves it from the pending dictionary to the
                    // failure list with its regenerate callback.
                    if (bg.PollFailStreak >= PollFailGiveUpThreshold)
                    {
                        RemovePendingTask(taskId);
                        AddFailure(bg.CapabilityId, "网络异常，请检查网络后重试", bg.RegenerateAction);
                    }
                    else if (!bg.Retrying)
                    {
                        bg.Retrying = true;
                        bg.RetryMessage = "网络异常，重连中…";
                        RaiseGenerationState();
                    }
                    return;
                }
                if (ActiveTask == null || ActiveTask.Id != taskId || !SingleCanvasGenerating) return;
                ActiveTask.PollFailStreak++;
                if (ActiveTask.PollFailStreak >= PollFailGiveUpThreshold)
                {
                    ActiveTask.Status = DesignTaskStatus.Failed;
                    ActiveTask.ErrorMessage = "网络异常，请检查网络后重试";
                    OnPropertyChanged(nameof(ActiveTask));
                    StopPolling();
                    SingleCanvasGenerating = false;
                }
                else if (!ActiveTask.Retrying)
                {
                    ActiveTask.Retrying = true;
                    ActiveTask.RetryMessage = "网络异常，重连中…";
                    OnPropertyChanged(nameof(ActiveTask));
                }
            });
        }
        /// <summary>
        /// Polls every five seconds and also queries immediately, so a fast video job can finish
        /// before the first tick.
        /// </summary>
        private void StartVideoPolling(string taskId, string capabilityId)
        {
            StopPolling();
            _pollingTimer = new System.Timers.Timer(5000) { AutoReset = true };
            _pollingTimer.Elapsed += (_, _) => _ = QueryVideoStatusAsync(taskId, capabilityId);
            _pollingTimer.Start();
            _ = QueryVideoStatusAsync(taskId, capabilityId);
        }

        /// <summary>
        /// Video status handler for both pending video tasks and the single-canvas video job. A
        /// null response or an exception is only logged; unlike image polls it does not count
        /// failures, so polling continues until a terminal status arrives.
        /// </summary>
        private async Task QueryVideoStatusAsync(string taskId, string capabilityId)
        {
            try
            {
                var data = await _api.VideoTaskStatusAsync(taskId);
                if (data == null) return;
                // The strings "succeeded", "failed", "expired" and "cancelled" end a job; every
                // other value, the empty string included, is treated as still processing.
                var status = data.Value.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                var outputUrl = data.Value.TryGetProperty("outputUrl", out var o) ? o.GetString() : null;
                var errorMsg = data.Value.TryGetProperty("errorMessage", out var e) ? e.GetString() : null;
                var hasPerson = data.Value.TryGetProperty("hasPerson", out var hp) && hp.ValueKind == JsonValueKind.True;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_pendingTasks.TryGetValue(taskId, out var bgTask))
                    {
                        switch (status)
                        {
                            case "succeeded":
                                RemovePendingTask(taskId);
                                RefreshCurrentHistory();
                                break;
                            case "failed":
                            case "expired":
                            case "cancelled":
                                RemovePendingTask(taskId);
                                AddFailure(bgTask.CapabilityId, errorMsg ?? "生成失败", bgTask.RegenerateAction);
                                break;
                            default:
                                if (bgTask.Status != DesignTaskStatus.Processing)
                                {
                                    bgTask.Status = DesignTaskStatus.Processing;
                                    RaiseGenerationState();
                                }
                                break;
                        }
                        return;
                    }
                    // Only a response for the current canvas task, while a single-canvas job runs,
                    // updates the canvas.
                    if (!SingleCanvasGenerating || ActiveTask == null || ActiveTask.Id != taskId) return;
                    switch (status)
                    {
                        case "succeeded":
                            StopPolling();
                            SingleCanvasGenerating = false;
                            // The person-detection flag is kept only for decompose, where the next
                            // step can read it.
                            if (capabilityId == "video_decompose") DecomposeHasPerson = hasPerson;
                            // ActiveTask is replaced with a new completed task rather than changed
                            // in place, so the setter raises the notification.
                            ActiveTask = new DesignTask { Id = taskId, CapabilityId = capabilityId, Status = DesignTaskStatus.Completed, OutputUrl = outputUrl };
                            RefreshCurrentHistory();
                            break;
                        case "failed":
                        case "expired":
                        case "cancelled":
                            StopPolling();
                            SingleCanvasGenerating = false;
                            ActiveTask = new DesignTask { Id = taskId, CapabilityId = capabilityId, Status = DesignTaskStatus.Failed, ErrorMessage = errorMsg ?? "生成失败" };
                            break;
                        default:
                            if (ActiveTask != null)
                            {
                                ActiveTask.Status = DesignTaskStatus.Processing;
                                OnPropertyChanged(nameof(ActiveTask));
                            }
                            break;
                    }
                });
            }
            catch (Exception ex) { Logger.Warn("[Design] 视频任务轮询异常: " + ex.Message); }
        }

        /// <summary>
        /// Asks the server for one unfinished job and resumes tracking it. Only "queued" and
        /// "processing" are resumed; a missing task id, any other status or any exception leaves
        /// state unchanged.
        /// </summary>
        private void ResumePendingTask()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.PostDesignAsync("design_history_pending", new Dictionary<string, object?>());
                    if (data == null) return;
                    var taskId = data.Value.TryGetProperty("task_id", out var t) ? t.GetString() : null;
                    var capId = data.Value.TryGetProperty("capability", out var c) ? c.GetString() : null;
                    var status = data.Value.TryGetProperty("status", out var st) ? st.GetString() ?? "queued" : "queued";
                    if (taskId == null) return;
                    if (status != "queued" && status != "processing") return;
                    var taskStatus = status == "processing" ? DesignTaskStatus.Processing : DesignTaskStatus.Pending;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var task = new DesignTask
                        {
                            Id = taskId,
                            CapabilityId = capId ?? "",
                            Status = taskStatus,
                            CreatedAt = DateTime.Now
                        };
                        // The capability id decides the tracking: a single-canvas id restores
                        // ActiveTask and starts the canvas timer, anything else becomes a pending
                        // task.
                        if (IsSingleCanvasCapability(task.CapabilityId))
                        {
                            ActiveTask = task;
                            SingleCanvasGenerating = true;
                            StartPolling(taskId);
                        }
                        else
                        {
                            AddPendingTask(task);
                        }
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Tries each format in turn and returns the first match converted to local time, or null
        /// when none matches; ParseCreationHistory then uses the current time.
        /// </summary>
        private static DateTime? ParseDate(string str)
        {
            string[] formats = {
                "yyyy-MM-dd'T'HH:mm:sszzz",
                "yyyy-MM-dd'T'HH:mm:ss.ffffffzzz",
                "yyyy-MM-dd'T'HH:mm:ss",
                "yyyy-MM-dd'T'HH:mm:ss.ffffff",
                "yyyy-MM-dd'T'HH:mm:ssZ",
                "yyyy-MM-dd'T'HH:mm:ss.ffffffZ",
                "yyyy-MM-ddTHH:mm:ssK",
                "yyyy-MM-ddTHH:mm:ss.ffffffK",
            };
            foreach (var fmt in formats)
            {
                if (DateTime.TryParseExact(str, fmt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
                    return dt.ToLocalTime();
            }
            return null;
        }

        /// <summary>
        /// Loads page 1 (50 records) for one capability, defaulting to the selected one, and
        /// replaces HistoryItems. It does not touch the paging flags or the stored filters.
        /// </summary>
        public void FetchHistory(string? capabilityId = null)
        {
            var capId = capabilityId ?? SelectedCapabilityId;
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.DesignHistoryAsync(1, 50, string.IsNullOrEmpty(capId) ? null : capId, false, null, null);
                    if (data == null) return;
                    var items = ParseCreationHistory(data.Value);
                    Application.Current.Dispatcher.Invoke(() => HistoryItems = items);
                }
                catch (Exception ex) { Logger.Warn("[Design] 历史记录加载失败: " + ex.Message); }
            });
        }

        /// <summary>
        /// Starts at MinValue so the first reconcile call always passes the throttle.
        /// </summary>
        private DateTime _lastReconcileAt = DateTime.MinValue;

        /// <summary>
        /// Refreshes history when the server reports results the client has not yet acknowledged,
        /// then acknowledges those ids. Calls are throttled to one per 20 seconds: one at 0 s runs,
        /// one at 15 s returns early, one at 21 s runs. The timestamp is set before the request, so
        /// a failed attempt also waits out the interval.
        /// </summary>
        public async Task ReconcilePendingResultsAsync()
        {
            if (string.IsNullOrEmpty(_config.UserUnionId)) return;
            var now = DateTime.UtcNow;
            if ((now - _lastReconcileAt).TotalSeconds <= 20) return;
            _lastReconcileAt = now;
            try
            {
                var taskIds = await _api.FetchPendingCreationResultsAsync();
                if (taskIds.Count == 0) return;
                Application.Current.Dispatcher.Invoke(() => RefreshCurrentHistory());
                await _api.AckPendingCreationResultsAsync(taskIds);
            }
            catch (Exception ex) { Logger.Warn("[Design] 出片对账失败: " + ex.Message); }
        }

        public void ClearActiveTask() => ActiveTask = null;

        public Task<string?> OptimizePromptAsync(string capabilityId, string userPrompt) =>
            _api.OptimizeDesignPromptAsync(capabilityId, userPrompt);

        public Task<string?> GenerateLyricsAsync(string stylePrompt) =>
            _api.GenerateLyricsAsync(stylePrompt);

        /// <summary>
        /// Resubmits video_decompose as a full (non-preview) job with the settings saved during the
        /// preview, plus the chosen last frame. Nothing is sent when no original image URL was
        /// stored.
        /// </summary>
        public void ConfirmDecomposeVideo(string lastFrameUrl)
        {
            var imageUrl = DecomposeOriginalImageUrl;
            var cap = DesignCapability.All.FirstOrDefault(x => x.Id == "video_decompose");
            if (imageUrl == null || cap == null) return;
            DecomposeLastFrameUrl = lastFrameUrl;
            GenerateVideo(cap, "", imageUrl, null, null, null, DecomposeVideoModel, DecomposeVideoDuration, DecomposeVideoRatio, DecomposeVideoResolution, DecomposeSubjectType, false, lastFrameUrl);
        }

        /// <summary>
        /// Reloads page 1 with the current filters and resetFeed false, so the old list stays
        /// visible until the new one replaces it.
        /// </summary>
        private void RefreshCurrentHistory() =>
            FetchAllHistory(_historyFavoriteOnly, _historyTool, _historyStartDate, _historyEndDate);

        /// <summary>
        /// 按筛选条件拉取历史第一页并替换整列。<paramref name="resetFeed"/> 为 <c>true</c> 时先清空列表。
        /// </summary>
        public void FetchAllHistory(bool favoriteOnly = false, string? tool = null, string? startDate = null, string? endDate = null, bool resetFeed = false)
        {
            // The filters are stored before the fetch because FetchHistoryPage reads these fields
            // on its background thread, and later LoadMoreHistory calls need the same filters.
            _historyFavoriteOnly = favoriteOnly;
            _historyTool = tool;
            _historyStartDate = startDate;
            _historyEndDate = endDate;
            _historyPage = 1;

            // The loading indicator is shown only when the list is cleared or already empty;
            // refreshing a non-empty list swaps it in place without a spinner.
            if (resetFeed)
            {
                HistoryItems = new List<DesignHistoryItem>();
                HistoryLoading = true;
            }
            else if (HistoryItems.Count == 0)
            {
                HistoryLoading = true;
            }
            FetchHistoryPage(1, append: false);
        }

        /// <summary>按 <c>records</c> 去重后把下一页追加到末尾。</summary>
        public void LoadMoreHistory()
        {
            // No-op while a load is running or after the last page, so repeated scroll-end events
            // cannot request the same page twice.
            if (!HistoryHasMore || HistoryLoadingMore || HistoryLoading) return;
            HistoryLoadingMore = true;
            FetchHistoryPage(_historyPage + 1, append: true);
        }

        /// <summary>
        /// Fetches one page with the stored filters and, on the dispatcher, either replaces
        /// HistoryItems or appends the new records. Both loading flags are cleared on every
        /// outcome, including a null response and an exception.
        /// </summary>
        private void FetchHistoryPage(int page, bool append)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.DesignHistoryAsync(
                        page,
                        HistoryPageSize,
                        _historyTool,
                        _historyFavoriteOnly,
                        _historyStartDate,
                        _historyEndDate);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        HistoryLoading = false;
                        HistoryLoadingMore = false;
                        if (data == null) return;
                        var items = ParseCreationHistory(data.Value);
                        var noNewItems = false;
                        if (append)
                        {
                            // Appending skips ids already in the list, so records that shifted
                            // between pages while new jobs were added are not shown twice.
                            var existing = new HashSet<string>(HistoryItems.Select(x => x.Id));
                            var fresh = items.Where(x => !existing.Contains(x.Id)).ToList();
                            var combined = new List<DesignHistoryItem>(HistoryItems);
                            combined.AddRange(fresh);
                            noNewItems = fresh.Count == 0;
                            // The append flags are set before HistoryItems, so handlers of its
                            // PropertyChanged event can see that only AppendedCount items were
                            // added at the end.
                            IsAppendUpdate = true;
                            AppendedCount = fresh.Count;
                            HistoryItems = combined;
                        }
                        else
                        {
                            HistoryItems = items;
                        }

                        // Missing or non-numeric paging fields default to one page in total and to
                        // the requested page as the current one.
                        var pages = data.Value.TryGetProperty("pages", out var pg) && pg.ValueKind == JsonValueKind.Number
                            ? pg.GetInt32()
                            : 1;
                        var current = data.Value.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.Number
                            ? cur.GetInt32()
                            : page;
                        _historyPage = current;
                        // More pages remain only when the server's current page is below its page
                        // count and this load added something; with current 2 of 5 pages and new
                        // items it is true, but an append that adds no new ids stops further
                        // paging.
                        HistoryHasMore = !noNewItems && current < pages;
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        HistoryLoading = false;
                        HistoryLoadingMore = false;
                    });
                    Logger.Warn("[Design] 历史记录加载失败: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Converts the server's "records" array into history items. A missing or non-array
        /// "records" yields an empty list, and a record without a task id, capability or any output
        /// URL is skipped.
        /// </summary>
        private static List<DesignHistoryItem> ParseCreationHistory(JsonElement data)
        {
            var items = new List<DesignHistoryItem>();
            if (!data.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array)
                return items;
            foreach (var r in records.EnumerateArray())
            {
                var id = r.TryGetProperty("taskId", out var ti) ? ti.GetString() : null;
                var capId = r.TryGetProperty("capability", out var ci) ? ci.GetString() : null;
                var outputUrl = r.TryGetProperty("outputUrl", out var oi) ? oi.GetString() : null;
                // When outputUrl is empty, the first non-empty entry of outputUrls stands in, so
                // multi-result records are still kept.
                if (string.IsNullOrEmpty(outputUrl) && r.TryGetProperty("outputUrls", out var outputs) && outputs.ValueKind == JsonValueKind.Array)
                {
                    outputUrl = outputs.EnumerateArray()
                        .Select(e => e.GetString())
                        .FirstOrDefault(s => !string.IsNullOrEmpty(s));
                }
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(capId) || string.IsNullOrEmpty(outputUrl))
                    continue;
                // The display name comes from the local capability table; an id not in the table
                // is shown as the raw id.
                var capName = DesignCapability.All.FirstOrDefault(x => x.Id == capId)?.Name ?? capId;
                var createdAtStr = r.TryGetProperty("createdAt", out var cdi) ? cdi.GetString() ?? "" : "";
                var createdAt = ParseDate(createdAtStr) ?? DateTime.Now;
                var thumbnailUrl = r.TryGetProperty("thumbnailUrl", out var th) ? th.GetString() : null;
                var userPrompt = r.TryGetProperty("userPrompt", out var up) ? up.GetString() : null;
                List<string>? outputUrls = null;
                if (r.TryGetProperty("outputUrls", out var outArr) && outArr.ValueKind == JsonValueKind.Array)
                    outputUrls = outArr.EnumerateArray()
                        .Select(e => e.GetString() ?? "")
                        .Where(s => s.Length > 0)
                        .ToList();
                var inputImages = new List<DesignInputImage>();
                if (r.TryGetProperty("inputImages", out var inputs) && inputs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var inp in inputs.EnumerateArray())
                    {
                        var img = inp.TryGetProperty("image", out var imgEl) ? imgEl.GetString() : null;
                        var typ = inp.TryGetProperty("type", out var typEl) ? typEl.GetString() : null;
                        if (!string.IsNullOrEmpty(img) && !string.IsNullOrEmpty(typ))
                        {
                            var msg = inp.TryGetProperty("msg", out var msgEl) ? msgEl.GetString() : null;
                            inputImages.Add(new DesignInputImage(img, typ, msg));
                        }
                    }
                }
                // Inpaint records keep their source image and mask in separate fields. The source
                // is inserted first as "person" and the mask is appended as "mask", each only if
                // not already present among the inputs.
                if (capId == "image_inpaint")
                {
                    var existingImgs = new HashSet<string>(inputImages.Select(x => x.Image));
                    string? img1 = null;
                    if (r.TryGetProperty("image1Url", out var image1El))
                    {
                        img1 = image1El.GetString();
                        if (!string.IsNullOrEmpty(img1) && existingImgs.Add(img1))
                            inputImages.Insert(0, new DesignInputImage(img1, "person", null));
                    }
                    if (r.TryGetProperty("maskUrl", out var maskUrlEl))
                    {
                        var maskUrl = maskUrlEl.GetString();
                        if (!string.IsNullOrEmpty(maskUrl) && existingImgs.Add(maskUrl))
                            inputImages.Add(new DesignInputImage(maskUrl, "mask", null));
                    }
                }
                // The primary source is the first "person" input, or else the first input of any
                // type; the second source is the first input with a garment, pose, background or
                // reference role.
                var sourceImageUrl = inputImages.FirstOrDefault(x => x.Type == "person")?.Image ?? inputImages.FirstOrDefault()?.Image;
                var sourceImage2Url = inputImages.FirstOrDefault(x => x.Type is "garment" or "pose" or "background" or "reference")?.Image;
                string? garmentType = null, colorHex = null, extractionMode = null;
                double? sliderValue = null;
                bool? smartCutout = null;
                if (r.TryGetProperty("extraParams", out var ep) && ep.ValueKind == JsonValueKind.Object)
                {
                    if (ep.TryGetProperty("garment_type", out var gt)) garmentType = gt.GetString();
                    if (ep.TryGetProperty("color_hex", out var ch)) colorHex = ch.GetString();
                    if (ep.TryGetProperty("slider_value", out var sv) && sv.ValueKind == JsonValueKind.Number) sliderValue = sv.GetDouble();
                    // smart_cutout is read only when it is a JSON boolean, so any other value
                    // leaves it null instead of throwing.
                    if (ep.TryGetProperty("smart_cutout", out var sc) && (sc.ValueKind == JsonValueKind.True || sc.ValueKind == JsonValueKind.False)) smartCutout = sc.GetBoolean();
                    if (ep.TryGetProperty("extraction_mode", out var em)) extractionMode = em.GetString();
                }
                var isFavorite = r.TryGetProperty("isFavorite", out var fav) && fav.ValueKind == JsonValueKind.True;
                var favoriteImageUrls = new List<string>();
                if (r.TryGetProperty("favoriteImageUrls", out var favUrls) && favUrls.ValueKind == JsonValueKind.Array)
                    favoriteImageUrls = favUrls.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList();
                string? resolution = null;
                if (r.TryGetProperty("resolution", out var res) && res.ValueKind == JsonValueKind.String)
                    resolution = res.GetString();
                string? longImageUrl = null;
                if (r.TryGetProperty("longImageUrl", out var limg) && limg.ValueKind == JsonValueKind.String)
                    longImageUrl = limg.GetString();

                items.Add(new DesignHistoryItem(
                    Id: id,
                    CapabilityId: capId,
                    CapabilityName: capName,
                    OutputUrl: outputUrl,
                    OutputUrls: outputUrls,
                    ThumbnailUrl: thumbnailUrl,
                    CreatedAt: createdAt,
                    Prompt: userPrompt,
                    InputImage1Url: sourceImageUrl,
                    InputImage2Url: sourceImage2Url,
                    GarmentType: garmentType,
                    ColorHex: colorHex,
                    SliderValue: sliderValue,
                    SmartCutout: smartCutout,
                    ExtractionMode: extractionMode,
                    InputImages: inputImages,
                    IsFavorite: isFavorite,
                    FavoriteImageUrls: favoriteImageUrls,
                    Resolution: resolution,
                    LongImageUrl: longImageUrl));
            }
            return items;
        }

        public Task<JsonElement?> FetchProductDetailConfigAsync() => _api.ProductDetailModulesAsync();

        /// <summary>
        /// Requests a generated plan for the product detail page from the selling points, chosen
        /// module keys, platform, width and ratio.
        /// </summary>
        public Task<JsonElement?> FetchProductDetailPlanAsync(string sellingPoints, IEnumerable<string> moduleKeys, string platform, int width, string ratio)
            => _api.ProductDetailPlanAsync(new Dictionary<string, object?>
            {
                ["sellingPoints"] = sellingPoints,
                ["modules"] = moduleKeys.ToList(),
                ["platform"] = platform,
                ["width"] = width,
                ["ratio"] = ratio
            });
        public void AddFavorite(string taskId, string imageUrl) => ToggleFavorite(taskId, imageUrl, add: true);
        public void RemoveFavorite(string taskId, string imageUrl) => ToggleFavorite(taskId, imageUrl, add: false);
        /// <summary>
        /// Changes the local list first so the heart toggles at once, then calls the server; if the
        /// server returns false the change is undone by applying the opposite operation.
        /// </summary>
        private void ToggleFavorite(string taskId, string imageUrl, bool add)
        {
            UpdateLocalFavorite(taskId, imageUrl, add);
            _ = Task.Run(async () =>
            {
                var ok = await _api.DesignFavoriteAsync(taskId, imageUrl, add: add);
                if (!ok) Application.Current.Dispatcher.Invoke(() => UpdateLocalFavorite(taskId, imageUrl, !add));
            });
        }
        /// <summary>
        /// These flags tell history-list views why HistoryItems changed: a favorite toggle or an
        /// appended page with AppendedCount new items. They are set just before the list is
        /// replaced.
        /// </summary>
        internal bool IsFavUpdate { get; set; }
        internal bool IsAppendUpdate { get; set; }
        internal int AppendedCount { get; set; }
        /// <summary>
        /// Works on a copy and swaps in a new list so the setter raises a notification. The record
        /// is replaced using `with`, and IsFavorite follows the number of favorite URLs: removing
        /// the last one clears it. Adding a URL that is already present changes nothing in the
        /// list.
        /// </summary>
        private void UpdateLocalFavorite(string taskId, string imageUrl, bool add)
        {
            var items = new List<DesignHistoryItem>(HistoryItems);
            var idx = items.FindIndex(x => x.Id == taskId);
            if (idx < 0) return;
            var item = items[idx];
            var favUrls = new List<string>(item.FavoriteImageUrls ?? new List<string>());
            if (add)
            {
                if (!favUrls.Contains(imageUrl)) favUrls.Add(imageUrl);
            }
            else favUrls.Remove(imageUrl);
            items[idx] = item with { FavoriteImageUrls = favUrls, IsFavorite = favUrls.Count > 0 };
            IsFavUpdate = true;
            HistoryItems = items;
        }

        private List<MusicHistoryItem> _musicHistoryItems = new();
        public List<MusicHistoryItem> MusicHistoryItems
        {
            get => _musicHistoryItems;
            private set { _musicHistoryItems = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Submits a music job as a background pending task flagged as music, so the feed timer
        /// polls the music status endpoint. The default audio settings are 24000 Hz, 64000 bps and
        /// mp3. Without a user union id, IsSubmitting is released and nothing is sent.
        /// </summary>
        public void GenerateMusic(DesignCapability capability, string userPrompt, string? lyrics, bool isInstrumental, bool lyricsOptimizer, string? refAudioUrl,
            int sampleRate = 24000, int bitrate = 64000, string format = "mp3",
            Action? regenerateAction = null)
        {
            if (IsSubmitting) return;
            IsSubmitting = true;
            var unionId = _config.UserUnionId;
            if (string.IsNullOrEmpty(unionId)) { IsSubmitting = false; return; }
            var body = new Dictionary<string, object?>
            {
                ["capability"] = capability.Id,
                ["is_instrumental"] = isInstrumental,
                ["lyrics_optimizer"] = lyricsOptimizer,
                ["user_union_id"] = unionId,
                ["sample_rate"] = sampleRate,
                ["bitrate"] = bitrate,
                ["audio_format"] = format
            };
            // Prompt, lyrics and reference audio are optional and left out of the body when
            // absent.
            if (!string.IsNullOrEmpty(userPrompt)) body["user_prompt"] = userPrompt;
            if (!string.IsNullOrEmpty(lyrics)) body["lyrics"] = lyrics;
            if (refAudioUrl != null) body["ref_audio_url"] = refAudioUrl;
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.MusicGenerateAsync(body);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var taskId = data?.TryGetProperty("taskId", out var t) == true ? t.GetString() : null;
                        IsSubmitting = false;
                        if (taskId == null)
                        {
                            AddFailure(capability.Id, "音乐提交失败，请重试", regenerateAction);
                            return;
                        }
                        AddPendingTask(new DesignTask
                        {
                            Id = taskId,
                            CapabilityId = capability.Id,
                            Status = DesignTaskStatus.Pending,
                            CreatedAt = DateTime.Now,
                            IsMusicTask = true,
                            RegenerateAction = regenerateAction
                        });
                    });
                }
                catch (DesignApiException ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure(capability.Id, ex is QuotaExceededException ? "额度已用尽" : ex.Message, regenerateAction);
                        if (ex is QuotaExceededException)
                            _appState.RequestErrorAlert("您的使用额度已用尽，请联系管理员充值或升级套餐。");
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure(capability.Id, "提交失败，请重试", regenerateAction);
                        Logger.Error("[Music] 生成异常: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Uses the shared canvas timer at five seconds and queries once immediately, replacing any
        /// timer already running.
        /// </summary>
        private void StartMusicPolling(string taskId, string capabilityId)
        {
            StopPolling();
            _pollingTimer = new System.Timers.Timer(5000) { AutoReset = true };
            _pollingTimer.Elapsed += (_, _) => _ = QueryMusicStatusAsync(taskId, capabilityId);
            _pollingTimer.Start();
            _ = QueryMusicStatusAsync(taskId, capabilityId);
        }

        /// <summary>
        /// Handles music status for pending tasks only; a response for an id no longer pending is
        /// ignored. Here "failed" is the only failure status, and any other value marks the task as
        /// processing.
        /// </summary>
        private async Task QueryMusicStatusAsync(string taskId, string capabilityId)
        {
            try
            {
                var data = await _api.MusicTaskStatusAsync(taskId);
                if (data == null) return;
                var status = data.Value.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                var errorMsg = data.Value.TryGetProperty("errorMessage", out var e) ? e.GetString() : null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!_pendingTasks.TryGetValue(taskId, out var bgTask)) return;
                    switch (status)
                    {
                        case "succeeded":
                            RemovePendingTask(taskId);
                            RefreshCurrentHistory();
                            break;
                        case "failed":
                            RemovePendingTask(taskId);
                            AddFailure(bgTask.CapabilityId, errorMsg ?? "生成失败", bgTask.RegenerateAction);
                            break;
                        default:
                            if (bgTask.Status != DesignTaskStatus.Processing)
                            {
                                bgTask.Status = DesignTaskStatus.Processing;
                                RaiseGenerationState();
                            }
                            break;
                    }
                });
            }
            catch (Exception ex) { Logger.Warn("[Music] 状态轮询异常: " + ex.Message); }
        }

        /// <summary>
        /// Concurrent because FetchSubtitleAsync can run from several threads. A null entry is
        /// cached too, so a task with no subtitle is not queried again.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AudioSubtitle?> _subtitleCache = new();

        /// <summary>
        /// Returns true for a cached entry even when its value is null, which means the task was
        /// checked and has no subtitle.
        /// </summary>
        public bool TryGetCachedSubtitle(string taskId, out AudioSubtitle? sub)
        {
            sub = null;
            return !string.IsNullOrEmpty(taskId) && _subtitleCache.TryGetValue(taskId, out sub);
        }

        /// <summary>
        /// Loads subtitles from the music task status response and caches the result per task id.
        /// Exceptions are logged and return null without caching, so a later call tries again.
        /// </summary>
        public async Task<AudioSubtitle?> FetchSubtitleAsync(string taskId)
        {
            if (string.IsNullOrEmpty(taskId)) return null;
            if (_subtitleCache.TryGetValue(taskId, out var hit)) return hit;
            try
            {
                var data = await _api.MusicTaskStatusAsync(taskId);
                if (data == null) return null;
                AudioSubtitle? sub = null;
                if (data.Value.TryGetProperty("subtitle", out var subEl) && subEl.ValueKind == JsonValueKind.Object)
                {
                    sub = AudioSubtitle.FromJson(subEl);
                }
                _subtitleCache[taskId] = sub;
                return sub;
            }
            catch (Exception ex) { Logger.Warn("[Subtitle] 字幕加载失败: " + ex.Message); return null; }
        }

        /// <summary>
        /// Loads only the first page of music history for the current user and replaces the list. A
        /// "records" value that is not an array throws in EnumerateArray and is logged by the
        /// catch.
        /// </summary>
        public void FetchMusicHistory()
        {
            var unionId = _config.UserUnionId;
            if (string.IsNullOrEmpty(unionId)) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.MusicHistoryAsync(unionId, 1);
                    if (data == null) return;
                    var items = new List<MusicHistoryItem>();
                    if (data.Value.TryGetProperty("records", out var records))
                    {
                        foreach (var r in records.EnumerateArray())
                        {
                            var item = MusicHistoryItem.FromJson(r);
                            if (item != null) items.Add(item);
                        }
                    }
                    Application.Current.Dispatcher.Invoke(() => MusicHistoryItems = items);
                }
                catch (Exception ex) { Logger.Warn("[Music] 历史记录加载失败: " + ex.Message); }
            });
        }

        /// <summary>
        /// Upload errors are logged and returned as null.
        /// </summary>
        public async Task<string?> UploadMusicRefAudioAsync(byte[] data, string fileName, string mimeType)
        {
            try { return await _api.MusicUploadRefAudioAsync(data, fileName, mimeType); }
            catch (Exception ex) { Logger.Error("[Music] 参考音频上传失败: " + ex.Message); return null; }
        }

        private List<AudioHistoryItem> _audioHistoryItems = new();
        public List<AudioHistoryItem> AudioHistoryItems
        {
            get => _audioHistoryItems;
            private set { _audioHistoryItems = value; OnPropertyChanged(); }
        }

        public AudioTaskResult? LastAudioResult
        {
            get => _lastAudioResult;
            private set { _lastAudioResult = value; OnPropertyChanged(); }
        }

        public Task<List<AudioLanguageItem>> FetchAudioLanguagesAsync() => _api.FetchAudioLanguagesAsync();

        public Task<List<VoiceItem>> FetchVoicesAsync(string? keyword = null) => _api.GetAudioVoicesAsync(keyword ?? "");

        /// <summary>
        /// Submits a speech job as a background pending task flagged as audio. The voice source is
        /// chosen in priority order: listed speakers, else a reference image, else reference audio.
        /// Only the first three speakers or audio URLs are sent, so ["a","b","c","d"] sends
        /// ["a","b","c"].
        /// </summary>
        public void GenerateAudio(DesignCapability capability, string userPrompt, List<string>? speakers, string? refImageUrl, List<string>? refAudioUrls,
            string language, string audioFormat, int sampleRate, int speechRate, int loudnessRate, int pitchRate, bool enableSubtitle,
            Action? regenerateAction = null)
        {
            if (IsSubmitting) return;
            IsSubmitting = true;
            var unionId = _config.UserUnionId;
            if (string.IsNullOrEmpty(unionId)) { IsSubmitting = false; return; }
            var body = new Dictionary<string, object?>
            {
                ["capability"] = capability.Id,
                ["userPrompt"] = userPrompt,
                ["language"] = language,
                ["audioFormat"] = audioFormat,
                ["sampleRate"] = sampleRate,
                ["speechRate"] = speechRate,
                ["loudnessRate"] = loudnessRate,
                ["pitchRate"] = pitchRate,
                ["enableSubtitle"] = enableSubtitle,
                ["userUnionId"] = unionId
            };
            if (speakers != null && speakers.Count > 0)
                body["speakers"] = speakers.Take(3).ToList();
            else if (!string.IsNullOrEmpty(refImageUrl))
                body["refImageUrl"] = refImageUrl;
            else if (refAudioUrls != null && refAudioUrls.Count > 0)
                body["refAudioUrls"] = refAudioUrls.Take(3).ToList();
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.AudioGenerateAsync(body);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var taskId = data?.TryGetProperty("taskId", out var t) == true ? t.GetString() : null;
                        IsSubmitting = false;
                        if (taskId == null)
                        {
                            AddFailure(capability.Id, "音频提交失败，请重试", regenerateAction);
                            return;
                        }
                        AddPendingTask(new DesignTask
                        {
                            Id = taskId,
                            CapabilityId = capability.Id,
                            Status = DesignTaskStatus.Pending,
                            CreatedAt = DateTime.Now,
                            IsAudioTask = true,
                            RegenerateAction = regenerateAction
                        });
                    });
                }
                catch (DesignApiException ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure(capability.Id, ex is QuotaExceededException ? "额度已用尽" : ex.Message, regenerateAction);
                        if (ex is QuotaExceededException)
                            _appState.RequestErrorAlert("您的使用额度已用尽，请联系管理员充值或升级套餐。");
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSubmitting = false;
                        AddFailure(capability.Id, "提交失败，请重试", regenerateAction);
                        Logger.Error("[Audio] 生成异常: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Same pattern as StartMusicPolling: the canvas timer at five seconds plus one immediate
        /// query.
        /// </summary>
        private void StartAudioPolling(string taskId, string capabilityId)
        {
            StopPolling();
            _pollingTimer = new System.Timers.Timer(5000) { AutoReset = true };
            _pollingTimer.Elapsed += (_, _) => _ = QueryAudioStatusAsync(taskId, capabilityId);
            _pollingTimer.Start();
            _ = QueryAudioStatusAsync(taskId, capabilityId);
        }

        /// <summary>
        /// Mirrors QueryMusicStatusAsync against the audio status endpoint: pending tasks only,
        /// "failed" as the only failure status, anything else treated as processing.
        /// </summary>
        private async Task QueryAudioStatusAsync(string taskId, string capabilityId)
        {
            try
            {
                var data = await _api.AudioTaskStatusAsync(taskId);
                if (data == null) return;
                var status = data.Value.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                var errorMsg = data.Value.TryGetProperty("errorMessage", out var e) ? e.GetString() : null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!_pendingTasks.TryGetValue(taskId, out var bgTask)) return;
                    switch (status)
                    {
                        case "succeeded":
                            RemovePendingTask(taskId);
                            RefreshCurrentHistory();
                            break;
                        case "failed":
                            RemovePendingTask(taskId);
                            AddFailure(bgTask.CapabilityId, errorMsg ?? "生成失败", bgTask.RegenerateAction);
                            break;
                        default:
                            if (bgTask.Status != DesignTaskStatus.Processing)
                            {
                                bgTask.Status = DesignTaskStatus.Processing;
                                RaiseGenerationState();
                            }
                            break;
                    }
                });
            }
            catch (Exception ex) { Logger.Warn("[Audio] 状态轮询异常: " + ex.Message); }
        }

        /// <summary>
        /// Loads the first page of audio history and replaces the list; without a user union id
        /// nothing is requested.
        /// </summary>
        public void FetchAudioHistory()
        {
            if (string.IsNullOrEmpty(_config.UserUnionId)) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await _api.AudioHistoryAsync(1);
                    if (data == null) return;
                    var items = new List<AudioHistoryItem>();
                    if (data.Value.TryGetProperty("records", out var records))
                    {
                        foreach (var r in records.EnumerateArray())
                        {
                            var item = AudioHistoryItem.FromJson(r);
                            if (item != null) items.Add(item);
                        }
                    }
                    Application.Current.Dispatcher.Invoke(() => AudioHistoryItems = items);
                }
                catch (Exception ex) { Logger.Warn("[Audio] 历史记录加载失败: " + ex.Message); }
            });
        }

        /// <summary>
        /// Reference audio for speech jobs goes through the same OSS upload as videos.
        /// </summary>
        public async Task<string?> UploadAudioRefAsync(byte[] data, string fileName, string mimeType)
        {
            try { return await _api.VideoUploadToOSSAsync(data, fileName, mimeType); }
            catch (Exception ex) { Logger.Error("[Audio] 参考音频上传失败: " + ex.Message); return null; }
        }

        /// <summary>
        /// Input URL handed to the next capability by NavigateNextStep; the target view reads it
        /// after the capability switch.
        /// </summary>
        public string? PendingInputUrl
        {
            get => _pendingInputUrl;
            set { _pendingInputUrl = value; OnPropertyChanged(); }
        }

        public Dictionary<string, object?>? PendingExtraParams { get; set; }

        public Task<CostEstimate> EstimateCostAsync(string resolution, int count, bool hasSourceImage, int sourceImageCount, double? durationSeconds, string model, string? capability = null) =>
            _api.EstimateImageCostAsync(resolution, count, hasSourceImage, sourceImageCount, durationSeconds, model, capability);

        public Task<SuperresEstimate> EstimateSuperresCostAsync(string resolution, int srcWidth, int srcHeight) =>
            _api.EstimateSuperresCostAsync(resolution, srcWidth, srcHeight, "image_superres");

        /// <summary>
        /// Moves to another capability and hands it the previous result. The pending input and
        /// extras are set before the switch so observers of SelectedCapabilityId can read them, and
        /// the target's saved snapshot is removed so it opens empty instead of showing an earlier
        /// task.
        /// </summary>
        public void NavigateNextStep(string targetCapabilityId, string? inputUrl, Dictionary<string, object?>? extraParams = null)
        {
            if (inputUrl != null) PendingInputUrl = inputUrl;
            if (extraParams != null) PendingExtraParams = extraParams;
            _capabilityStates.Remove(targetCapabilityId);
            SelectedCapabilityId = targetCapabilityId;
        }

        /// <summary>
        /// Maps the snake_case keys used in extraParams to the camelCase fields of the design
        /// request body; Generate drops any extra key not listed here unless it handles it
        /// separately.
        /// </summary>
        private static readonly Dictionary<string, string> _scalarKeyMap = new()
        {
            ["image_ratio"] = "imageRatio",
            ["color_hex"] = "colorHex",
            ["garment_type"] = "garmentType",
            ["extraction_mode"] = "extractionMode",
            ["smart_cutout"] = "smartCutout",
            ["slider_value"] = "sliderValue",
            ["print_size"] = "printSize",
            ["angles"] = "angles",
            ["platform"] = "platform",
            ["platforms"] = "platforms",
            ["pose"] = "pose",
            ["fill_mode"] = "fillMode",
            ["width"] = "width",
            ["height"] = "height",
            ["size"] = "size",
            ["garment_category"] = "garmentCategory",
            ["hanging_type"] = "hangingType",
            ["arrangement_rule"] = "arrangementRule",
            ["scene_style"] = "sceneStyle",
            ["lighting_mood"] = "lightingMood",
            ["swap_mode"] = "swapMode",
            ["detail_width"] = "detailWidth",
            ["stage"] = "stage",
            ["shot_type"] = "shotType",
            ["character"] = "character",
            ["template_key"] = "templateKey",
            ["engine"] = "engine",
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so property setters can call this
        /// without arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
