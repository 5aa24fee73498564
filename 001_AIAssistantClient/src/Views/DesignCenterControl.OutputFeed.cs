/*
 * Routes the design center's output area between a history feed, a loading state, an error state
 * and a video-decompose result, and builds that feed. UpdateOutputCanvas picks the mode from
 * `_design`'s task, submission and failure state and from the selected capability. The
 * All/Fav/Team, time and scene filters write shared fields (`_feedFavoriteOnly`, `_feedTeamSpace`,
 * `_feedTimeKey`, `_feedScenes`) and then refetch history through RefreshFeedWithFilters.
 * BuildOutputFeed clears the panel and rebuilds it from pending tasks, recent failures and history
 * items, and AppendFeedItems extends it during paging. Team space loading uses a request counter
 * so only the newest load writes its projects or error before the feed is rebuilt.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    /// <summary>
    /// Raised when the Team filter is clicked. If the handler returns true, the click counts as
    /// handled elsewhere and the feed keeps its current filter state. With several subscribers,
    /// only the last handler's return value counts.
    /// </summary>
    public event Func<bool>? TeamSpaceRequested;

    #region 画布加载（模式路由）

    /// <summary>
    /// 按当前能力与任务状态路由画布展示。
    /// </summary>
    private void UpdateOutputCanvas()
    {
        // Task and generation flags are read once so every branch below tests the same snapshot.
        var task = _design.ActiveTask;
        bool isGenerating = _design.IsGenerating;
        bool decomposeVideoCap = _selectedCap?.Id == "video_decompose";

        // The generate button is refreshed on every route, before any early return.
        RefreshGenerateButton();
        // Any capability other than video_decompose never reaches the loading, error or result
        // branches below. It ends either on the selected history item or on the feed.
        if (!decomposeVideoCap)
        {
            // 自动拉取一次历史（无工具筛选）—— 让喂图画布有内容
            if (!_feedAutoFetched && (_design.HistoryItems?.Count ?? 0) == 0)
            {
                // The flag is set before the fetch, so calls that arrive while history is still
                // empty do not start a second request.
                _feedAutoFetched = true;
                _design.FetchAllHistory(favoriteOnly: _feedFavoriteOnly);
            }

            // 任务已清空（如切换卡片）但面板已选中结果时，展示该结果
            if (task == null && !isGenerating && !_design.IsSubmitting
                && _design.RecentFailures.Count == 0
                && _design.SelectedHistoryItem != null)
            {
                ShowUrlInOutputCanvas(_design.SelectedHistoryItem.OutputUrl);
                return;
            }

            BuildOutputFeed();
            ShowOutputState(idle: false, loading: false, error: false, result: false, imageFeed: true);
            return;
        }

        // 判断是否显示单图生成动画
        // 注意：视频生成（Status=Pending/Processing）时也会显示为生成动画
        bool showAsGenerating = _design.IsSingleCanvasGenerating
            || task?.Status is DesignTaskStatus.Pending or DesignTaskStatus.Processing;

        if (showAsGenerating)
        {
            // Label priority is: retry text first (a custom RetryMessage, or the default when it
            // is empty), then the Processing text, then the Pending or single-canvas text. For
            // example, Retrying=true with an empty RetryMessage gives "正在重试…".
            OutputLoadingText.Text = task?.Retrying == true
                ? (string.IsNullOrEmpty(task.RetryMessage) ? "正在重试…" : task.RetryMessage!)
                : task?.Status == DesignTaskStatus.Processing
                    ? "AI 分析图片中…"
                    : "正在分析图片…";
            OutputLoadingSubText.Text = "视频生成约需 3–5 分钟，请耐心等待";
            ShowOutputState(idle: false, loading: true, error: false);
            return;
        }

        if (task?.Status == DesignTaskStatus.Failed)
        {
            OutputErrorText.Text = task.ErrorMessage ?? "生成失败，请重试";
            // Retry is offered only when a last-frame URL from the earlier decompose is available.
            // Otherwise the button stays collapsed.
            BtnRetryDecompose.Visibility = decomposeVideoCap && _design.DecomposeLastFrameUrl != null
                ? Visibility.Visible : Visibility.Collapsed;
            ShowOutputState(idle: false, loading: false, error: true);
            return;
        }

        // More than one output URL gives a multi-image view and a single URL gives one image. With
        // no URL the canvas is left as it is.
        if (decomposeVideoCap && task?.Status == DesignTaskStatus.Completed)
        {
            // 视频分解：任务完成后展示结果
            if (task.OutputUrls is { Count: > 1 })
                ShowMultiImagesInOutputCanvas(task.OutputUrls);
            else if (task.OutputUrl != null)
                ShowUrlInOutputCanvas(task.OutputUrl);

            // 视频分解：检测到真人图片时提示一次
            if (decomposeVideoCap && _design.DecomposeHasPerson && !_lastDecomposePersonAlertShown)
            {
                // The flag is set before the modal box opens, so an update that re-enters while
                // the box is pumping messages does not show it a second time.
                _lastDecomposePersonAlertShown = true;
                MessageBox.Show(Window.GetWindow(this),
                    "由于平台内容限制，含真人图片无法生成「从人身上飞出」的分解动画。\n视频将以服装陈列展示风格呈现，如需最佳效果建议使用纯产品图。",
                    "检测到图片含真人", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }

        // A decompose capability with no task and no generation running falls back to the selected
        // history result.
        if (task == null && !_design.IsSingleCanvasGenerating
            && _design.SelectedHistoryItem != null)
        {
            ShowUrlInOutputCanvas(_design.SelectedHistoryItem.OutputUrl);
            return;
        }

        // 默认走喂图画布
        if (!_feedAutoFetched && (_design.HistoryItems?.Count ?? 0) == 0)
        {
            // Final fallback: same one-time auto fetch and feed display as the non-decompose path.
            _feedAutoFetched = true;
            _design.FetchAllHistory(favoriteOnly: _feedFavoriteOnly);
        }
        BuildOutputFeed();
        ShowOutputState(idle: false, loading: false, error: false, result: false, imageFeed: true);
    }

    #endregion

    #region 喂图画布：时间段映射 / 场景筛选

    /// <summary>
    /// 按时间段 key 计算起始日期 "yyyy-MM-dd"（本地日期）。
    /// key：today / 3days / week / month / 3months。
    /// </summary>
    private static string? GetStartDate(string? key) => key switch
    {
        "today" => DateTime.Today.ToString("yyyy-MM-dd"),
        "3days" => DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"),
        "week" => DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"),
        "month" => DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"),
        "3months" => DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd"),
        _ => null,
    };

    /// <summary>
    /// Any non-null key, even one GetStartDate does not recognise, ends at tomorrow's date so the
    /// range covers all of today. A null key means no end bound. For example, "3days" gives a range
    /// from three days before today up to tomorrow.
    /// </summary>
    private static string? GetEndDate(string? key) => key != null
        ? DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")
        : null;

    /// <summary>把当前场景筛选映射为能力 id 列表（逗号分隔）。</summary>
    private string? BuildFeedToolParam()
    {
        // Scene ids are mapped through SceneCapabilities and merged into a HashSet, so a
        // capability shared by two scenes appears once. If no selected scene has a mapping, the
        // result is null, the same as having no scene filter.
        if (_feedScenes.Count == 0) return null;
        var caps = new HashSet<string>();
        foreach (var scene in _feedScenes)
        {
            if (SceneCapabilities.TryGetValue(scene, out var arr))
                foreach (var id in arr) caps.Add(id);
        }
        return caps.Count > 0 ? string.Join(",", caps) : null;
    }

    #endregion

    #region 喂图画布：筛选交互 / 刷新

    /// <summary>按当前筛选状态重拉历史。</summary>
    private void RefreshFeedWithFilters()
    {
        // The tool list and dates are recomputed from the current fields on each call, so a time
        // range stays relative to today's date.
        _design.FetchAllHistory(
            favoriteOnly: _feedFavoriteOnly,
            tool: BuildFeedToolParam(),
            startDate: GetStartDate(_feedTimeKey),
            endDate: GetEndDate(_feedTimeKey),
            true);
    }

    private void FeedFilter_Click(object sender, RoutedEventArgs e)
    {
        // Tag is "All", "Fav" or "Team". Any other value leaves all three buttons unchecked and
        // both flags false.
        var tag = (sender as ToggleButton)?.Tag as string;
        if (tag == "Team")
        {
            if (TeamSpaceRequested?.Invoke() == true)
            {
                // The click has already flipped the toggle, so its checked state is set back to
                // match `_feedTeamSpace` before returning.
                FeedFilterTeam.IsChecked = _feedTeamSpace;
                return;
            }
        }
        // The three toggles act as a radio group: exactly the clicked one ends up checked.
        _feedFavoriteOnly = tag == "Fav";
        _feedTeamSpace = tag == "Team";
        FeedFilterAll.IsChecked = tag == "All";
        FeedFilterFav.IsChecked = tag == "Fav";
        FeedFilterTeam.IsChecked = tag == "Team";
        // Time and scene filters are shown only in the All view.
        FeedFiltersBar.Visibility = !_feedFavoriteOnly && !_feedTeamSpace
            ? Visibility.Visible : Visibility.Collapsed;
        if (_feedTeamSpace)
        {
            // The panel is rebuilt into team mode first. LoadTeamSpaceAsync is not awaited and
            // rebuilds the feed itself when its data arrives.
            BuildOutputFeed();
            _ = LoadTeamSpaceAsync();
            return;
        }
        RefreshFeedWithFilters();
    }

    private void FeedTimeFilter_Click(object sender, RoutedEventArgs e)
    {
        var btn = (ToggleButton)sender;
        // A second click closes the popup. FeedTimePopup_Closed then resets the button and the
        // arrow.
        if (FeedTimePopup.IsOpen)
        {
            FeedTimePopup.IsOpen = false;
            return;
        }
        // Forced to checked because the click may have toggled it off.
        btn.IsChecked = true;
        FeedTimePopup.IsOpen = true;
        FeedTimeArrowRotate.Angle = 180;
    }

    private void FeedTimePopup_Closed(object? sender, EventArgs e)
    {
        FeedTimeFilterBtn.IsChecked = false;
        FeedTimeArrowRotate.Angle = 0;
    }

    private void FeedTimeOption_Click(object sender, RoutedEventArgs e)
    {
        var rb = (RadioButton)sender;
        // The "all" option maps to a null key, which clears both the start and end dates.
        _feedTimeKey = (rb.Tag as string) == "all" ? null : rb.Tag as string;
        FeedTimeLabel.Text = rb.Content as string ?? "时间";
        if (_feedTimeKey == null) FeedTimeLabel.Text = "时间";
        FeedTimePopup.IsOpen = false;
        RefreshFeedWithFilters();
    }

    private void FeedSceneFilter_Click(object sender, RoutedEventArgs e)
    {
        var btn = (ToggleButton)sender;
        if (FeedScenePopup.IsOpen)
        {
            FeedScenePopup.IsOpen = false;
            return;
        }
        btn.IsChecked = true;
        FeedScenePopup.IsOpen = true;
        FeedSceneArrowRotate.Angle = 180;
    }

    private void FeedScenePopup_Closed(object? sender, EventArgs e)
    {
        FeedSceneFilterBtn.IsChecked = false;
        FeedSceneArrowRotate.Angle = 0;
    }

    private void FeedSceneOption_Click(object sender, RoutedEventArgs e)
    {
        var cb = (CheckBox)sender;
        // A checkbox without a tag is tracked under the empty string.
        var tag = cb.Tag as string ?? "";
        if (cb.IsChecked == true) _feedScenes.Add(tag);
        else _feedScenes.Remove(tag);
        UpdateFeedSceneLabel();
        RefreshFeedWithFilters();
    }

    private void UpdateFeedSceneLabel()
    {
        // The label depends on the count. Exactly five is treated as all scenes, matching the five
        // names below. A single unknown tag falls back to the default label.
        if (_feedScenes.Count == 0)
        {
            FeedSceneLabel.Text = "设计场景";
        }
        else if (_feedScenes.Count == 5)
        {
            FeedSceneLabel.Text = "全部场景";
        }
        else if (_feedScenes.Count == 1)
        {
            var names = new Dictionary<string, string>
            {
                ["planningDesign"] = "企划设计",
                ["productProduction"] = "商品图生产",
                ["marketingDesign"] = "营销设计",
                ["generalTools"] = "通用工具",
                ["videoGeneration"] = "视频生成",
            };
            FeedSceneLabel.Text = names.GetValueOrDefault(_feedScenes.First(), "设计场景");
        }
        else
        {
            FeedSceneLabel.Text = $"已选 {_feedScenes.Count} 项";
        }
    }

    #endregion

    #region 喂图画布：主体构建

    /// <summary>
    /// 构建喂图画布主体：处理中占位 → 失败占位 → 历史卡片列表。
    /// </summary>
    private void BuildOutputFeed()
    {
        // Cards and lazy-image entries from the previous build are dropped before anything is
        // added, so no stale card is evaluated later.
        HideTextEditPopover();
        OutputFeedPanel.Children.Clear();
        _lazyImages.Clear();
        if (_feedTeamSpace)
        {
            BuildTeamSpaceFeed();
            return;
        }
        var items = _design.HistoryItems;
        var cap = _selectedCap;
        bool isDecompose = cap != null && cap.Id == "video_decompose";
        // Records whether any generating or failed card was added. When one was, the empty-history
        // message is suppressed.
        bool hasFeedGenCard = false;
        if (!isDecompose)
        {
            // 当前能力提交中：生成占位卡片
            if (_design.IsSubmitting && cap != null)
            {
                // The in-flight submission uses the selected capability for its placeholder.
                OutputFeedPanel.Children.Add(BuildFeedGeneratingCard(cap, isFailed: false, errorMsg: null));
                hasFeedGenCard = true;
            }
            // 多任务并发 —— 仍处理中的每条任务各自一条生成卡片（按创建倒序）；已失败的任务展示失败状态。
            foreach (var pending in _design.PendingTasks.OrderByDescending(x => x.CreatedAt))
            {
                // The capability is looked up by the task's id, falling back to the selected one.
                // The task is skipped if neither exists.
                var pendingCap = DesignCapability.All.FirstOrDefault(c => c.Id == pending.CapabilityId) ?? cap;
                if (pendingCap != null)
                {
                    OutputFeedPanel.Children.Add(BuildFeedGeneratingCard(
                        pendingCap, isFailed: false, errorMsg: null,
                        retrying: pending.Retrying, retryMessage: pending.RetryMessage));
                    hasFeedGenCard = true;
                }
            }
            foreach (var failure in _design.RecentFailures)
            {
                var failedCap = DesignCapability.All.FirstOrDefault(c => c.Id == failure.CapabilityId) ?? cap;
                if (failedCap != null)
                {
                    OutputFeedPanel.Children.Add(BuildFeedGeneratingCard(
                        failedCap, isFailed: true, failure.ErrorMessage, failure.Id));
                    hasFeedGenCard = true;
                }
            }
        }
        // With no history, either the loading text is shown, or the empty message is shown only if
        // no placeholder cards are present.
        if (items == null || items.Count == 0)
        {
            if (_design.HistoryLoading)
                OutputFeedPanel.Children.Add(FeedCenterText("加载中…", 60));
            else if (!hasFeedGenCard)
                OutputFeedPanel.Children.Add(FeedCenterText(_feedFavoriteOnly ? "暂无收藏" : "还没有作品，去左侧选择能力开始创作", 60));
            return;
        }

        // 收藏筛选：仅展示收藏项
        if (_feedFavoriteOnly)
        {
            BuildFavoriteFeed(items);
            return;
        }
        // 普通历史任务
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            OutputFeedPanel.Children.Add(BuildFeedRecordCard(item, items));
            // The next-step panel follows only the first record, and only when that record is an
            // image result.
            if (i == 0 && IsFeedImageResult(item))
            {
                // 首条图片结果后追加继续下一步操作
                var nextStep = BuildFeedNextStep(item);
                if (nextStep != null) OutputFeedPanel.Children.Add(nextStep);
            }
        }
        // The trailing text is tagged "load-more" so AppendFeedItems and RefreshFeedTail can
        // recognise it as the last child and replace or remove it.
        if (_design.HistoryHasMore)
        {
            var loadMore = FeedCenterText("加载中…", 10);
            loadMore.Tag = "load-more";
            OutputFeedPanel.Children.Add(loadMore);
        }
        // Queued at Background priority, which runs after pending layout and render work, so the
        // new cards have been measured when lazy images are evaluated.
        Dispatcher.BeginInvoke(() =>
        {
            EvaluateLazyImages(true);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>分页追加：只补新增的历史卡片，并刷新尾部的加载提示。</summary>
    private void AppendFeedItems(int appendedCount)
    {
        var items = _design.HistoryItems;
        // With no items, appending makes no sense, so the whole feed is rebuilt.
        if (items == null || items.Count == 0)
        {
            BuildOutputFeed();
            return;
        }
        // No new items: only the tail indicator may need updating.
        if (appendedCount <= 0)
        {
            RefreshFeedTail();
            return;
        }
        var children = OutputFeedPanel.Children;
        if (children.Count > 0
            && children[children.Count - 1] is FrameworkElement last
            && last.Tag as string == "load-more")
        {
            // The old indicator is removed first so it stays last after the new cards are added.
            children.RemoveAt(children.Count - 1);
        }
        // Only the last appendedCount items are built. For example, with 45 items and 20 appended,
        // indexes 25 to 44 are built. Math.Max keeps the start at 0 if appendedCount exceeds the
        // count.
        for (int i = Math.Max(0, items.Count - appendedCount); i < items.Count; i++)
            OutputFeedPanel.Children.Add(BuildFeedRecordCard(items[i], items));
        if (_design.HistoryHasMore)
        {
            var loadMore = FeedCenterText("加载中…", 10);
            loadMore.Tag = "load-more";
            OutputFeedPanel.Children.Add(loadMore);
        }
        Dispatcher.BeginInvoke(() =>
        {
            EvaluateLazyImages(true);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>按是否还有更多历史，补上或移除尾部的加载提示。</summary>
    private void RefreshFeedTail()
    {
        var children = OutputFeedPanel.Children;
        bool hasLoadMore = children.Count > 0
            && children[children.Count - 1] is FrameworkElement last
            && last.Tag as string == "load-more";
        // Adds the indicator only when it is missing, and removes it only when no more pages
        // remain. This keeps at most one indicator.
        if (_design.HistoryHasMore)
        {
            if (hasLoadMore) return;
            var loadMore = FeedCenterText("加载中…", 10);
            loadMore.Tag = "load-more";
            children.Add(loadMore);
            return;
        }
        if (hasLoadMore) children.RemoveAt(children.Count - 1);
    }

    /// <summary>收藏视图：仅展示整条收藏或含收藏图片的历史项。</summary>
    private void BuildFavoriteFeed(IReadOnlyList<DesignHistoryItem> items)
    {
        // A record counts as a favorite if it is favorited as a whole or has at least one
        // favorited image.
        var favorites = items
            .Where(it => it.IsFavorite || it.FavoriteImageUrls?.Count > 0)
            .ToList();
        if (favorites.Count == 0)
        {
            OutputFeedPanel.Children.Add(FeedCenterText("暂无收藏", 60));
            return;
        }
        // Each card still receives the full item list, not only the filtered favorites.
        foreach (var item in favorites)
            OutputFeedPanel.Children.Add(BuildFeedRecordCard(item, items));
        if (_design.HistoryHasMore)
            OutputFeedPanel.Children.Add(FeedCenterText("加载中…", 10));
        Dispatcher.BeginInvoke(() =>
        {
            EvaluateLazyImages(true);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ToggleFavoriteAndRefresh(DesignHistoryItem item, string url)
    {
        // Only removes the favorite and shows a toast. This method does not rebuild the feed.
        _design.RemoveFavorite(item.Id, url);
        ShowFeedToast("已取消收藏");
    }

    #endregion

    #region 团队空间：加载

    /// <summary>拉取团队空间的画布列表，并逐个解析预览。</summary>
    private async Task LoadTeamSpaceAsync()
    {
        // Each load takes a new id. After every await, a mismatch means a newer load has started,
        // and this one returns without touching shared state.
        int reqId = ++_teamSpaceRequestId;
        _teamSpaceLoading = true;
        _teamSpaceError = null;
        // The feed is rebuilt through the dispatcher to show the loading state, whichever thread
        // this continues on.
        Dispatcher.Invoke(BuildOutputFeed);
        try
        {
            var views = await _design.Api.GetCanvasViewsAsync();
            if (reqId != _teamSpaceRequestId) return;
            // A null or non-array response is reported as a load failure and clears any earlier
            // projects.
            if (views == null || views.Value.ValueKind != JsonValueKind.Array)
            {
                _teamSpaceError = "团队空间加载失败";
                _teamProjects = null;
                _teamSpaceLoading = false;
                Dispatcher.Invoke(BuildOutputFeed);
                return;
            }
            // Only views with a non-empty id and name are kept. An id or name that is not a JSON
            // string makes GetString throw, which ends in the catch below.
            var validViews = views.Value.EnumerateArray()
                .Where(v => v.TryGetProperty("id", out var id) && !string.IsNullOrEmpty(id.GetString())
                    && v.TryGetProperty("name", out var name) && !string.IsNullOrEmpty(name.GetString()))
                .ToList();
            // All views are resolved concurrently. WhenAll returns results in the same order as
            // validViews.
            var projects = await Task.WhenAll(validViews.Select(v =>
            {
                var viewId = v.GetProperty("id").GetString()!;
                var title = v.GetProperty("name").GetString()!;
                var createdAt = v.TryGetProperty("createdAt", out var created) ? created.GetString() : null;
                return ResolveTeamProjectAsync(reqId, viewId, title, FormatTeamUpdatedLabel(createdAt));
            }).ToList());
            if (reqId != _teamSpaceRequestId) return;
            // Null results come from resolutions that saw a newer request id.
            _teamProjects = projects.Where(p => p != null).Select(p => p!).ToList();
            _teamSpaceLoading = false;
        }
        catch (Exception ex)
        {
            if (reqId != _teamSpaceRequestId) return;
            _teamSpaceError = ex.Message;
            _teamProjects = null;
            _teamSpaceLoading = false;
        }
        // Reached after both success and a handled exception, so the final state is always drawn.
        Dispatcher.Invoke(BuildOutputFeed);
    }

    /// <summary>
    /// 解析单个团队画布的预览：优先有快照的文件（含子文件夹内的文件），不足 8 个时用文件夹补齐。
    /// 请求已过期时返回 null。
    /// </summary>
    private async Task<TeamProject?> ResolveTeamProjectAsync(int reqId, string viewId, string title, string label)
    {
        // A missing sortOrder sorts as 0. A non-numeric value throws and yields an empty preview
        // through the catch.
        static int SortOrder(JsonElement n) =>
            n.TryGetProperty("sortOrder", out var v) ? v.GetInt32() : 0;

        try
        {
            var tree = await _design.Api.GetCanvasViewTreeAsync(viewId);
            if (reqId != _teamSpaceRequestId) return null;
            // A missing tree still yields a project with no previews, so the view is still listed.
            if (tree == null || !tree.Value.TryGetProperty("nodes", out var nodesElement))
                return new TeamProject(viewId, title, label, new List<TeamPreviewItem>());

            var nodes = nodesElement.EnumerateArray().OrderBy(SortOrder).ToList();
            var folders = nodes.Where(IsCanvasFolder).ToList();
            var directFiles = nodes.Where(n => !IsCanvasFolder(n)).ToList();
            var leafFiles = new List<JsonElement>();
            // Leaf folders are queried one at a time, stopping once TeamPreviewLimit leaf files
            // have been gathered. The request id is checked after each query.
            foreach (var folder in GetPreviewLeafFolders(folders))
            {
                if (leafFiles.Count >= TeamPreviewLimit) break;
                var folderId = folder.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
                if (folderId == null) continue;
                var leaves = await _design.Api.GetCanvasNodeLeavesAsync(viewId, folderId);
                if (reqId != _teamSpaceRequestId) return null;
                if (leaves.HasValue && leaves.Value.ValueKind == JsonValueKind.Array)
                {
                    leafFiles.AddRange(leaves.Value.EnumerateArray()
                        .OrderBy(SortOrder)
                        .Where(n => !IsCanvasFolder(n)));
                }
            }

            var files = directFiles.Concat(leafFiles).ToList();
            // Files with a snapshot come first, then those without, each group in its original
            // order, capped at TeamPreviewLimit. For example, with a limit of 8, three snapshot
            // files and ten others give the three snapshot files and then five others.
            var previewFiles = files.Where(n => GetCanvasNodeSnapshotUrl(n) != null)
                .Concat(files.Where(n => GetCanvasNodeSnapshotUrl(n) == null))
                .Take(TeamPreviewLimit)
                .ToList();
            var previews = new List<TeamPreviewItem>();
            foreach (var file in previewFiles)
                previews.Add(new TeamPreviewItem("file", GetCanvasNodeSnapshotUrl(file) ?? "", 64, 84, null));
            // Remaining slots are filled with folder tiles. For example, five files leave room for
            // up to three folders.
            if (previews.Count < TeamPreviewLimit)
            {
                foreach (var folder in folders.Take(TeamPreviewLimit - previews.Count))
                {
                    var folderTitle = folder.TryGetProperty("title", out var titleElement) ? titleElement.GetString() : null;
                    previews.Add(new TeamPreviewItem("folder", "", 60, 84, folderTitle ?? "未命名"));
                }
            }
            return new TeamProject(viewId, title, label, previews);
        }
        catch
        {
            // Any failure for one view gives an empty preview instead of removing that view from
            // the list.
            return new TeamProject(viewId, title, label, new List<TeamPreviewItem>());
        }
    }

    #endregion
}
