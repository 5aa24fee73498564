/*
 * Drives the overlays that hang off the chat input box: an @ file picker, a / skill picker, the
 * artifacts list, the project-files button and the "+" attachment menu. The @ picker searches the
 * working folder on a background task and turns the chosen file into a pending attachment. The /
 * picker fetches a skill catalog once per active expert scope and filters it as the user types.
 * _mentionAtIndex and _mentionCts link HandleMentionAsync, CompleteMention and CloseMentionPopup,
 * while _slashLoadedScope, _slashAllSkills and _slashLoading link the skill fetch to typing.
 * Results of async work are dropped when the working folder, expert scope or session changed while
 * the work was running.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Markdig;
using MdBlock = Markdig.Syntax.Block;
using MdContainerInline = Markdig.Syntax.Inlines.ContainerInline;
using MdHeadingBlock = Markdig.Syntax.HeadingBlock;
using MdInline = Markdig.Syntax.Inlines.Inline;
using MdParagraphBlock = Markdig.Syntax.ParagraphBlock;

namespace AIAssistantClient.Views;

public partial class ChatPanelView
{
    // ═══════════════════════════════════════════════════════════════════════
    // @ / / / · 三个写输入框的浮层
    // ═══════════════════════════════════════════════════════════════════════

    #region @ 引用文件 popup

    private async System.Threading.Tasks.Task HandleMentionAsync()
    {
        // Mentions only search inside a working folder. Without one, any open popup is closed and
        // the mention state is reset.
        if (string.IsNullOrEmpty(_appState.WorkingFolderPath)) { CloseMentionPopup(); return; }
        var text = InputBox.Text;
        var caret = InputBox.CaretIndex;
        // 找最近的 @
        int atIndex = -1;
        // Walks back from the caret and stops at whitespace, so only the word being typed can
        // match. For text "see @rep" with the caret at 8, atIndex is 4 and query is "rep".
        for (int i = caret - 1; i >= 0; i--)
        {
            if (text[i] == '@') { atIndex = i; break; }
            if (text[i] == ' ' || text[i] == '\n' || text[i] == '\r') break;
        }
        if (atIndex < 0) { CloseMentionPopup(); return; }
        // The query is everything between the @ and the caret. It may be empty, and an empty query
        // lists every supported file.
        var query = text.Substring(atIndex + 1, caret - atIndex - 1);
        // CompleteMention later cuts the input from this index up to the caret.
        _mentionAtIndex = atIndex;
        // Cancels the previous search so that results from an older keystroke can never replace
        // the results for a newer one.
        _mentionCts?.Cancel();
        _mentionCts = new System.Threading.CancellationTokenSource();
        var ct = _mentionCts.Token;
        var rootPath = _appState.WorkingFolderPath!;
        List<FolderItemVm> results;
        try
        {
            // The directory walk runs on the thread pool. If the token is already cancelled,
            // Task.Run throws OperationCanceledException, and that is ignored.
            results = await System.Threading.Tasks.Task.Run(() => SearchMentionFiles(rootPath, query, ct), ct);
        }
        catch (OperationCanceledException) { return; }
        // A newer keystroke may cancel this token after the search has finished but before this
        // line runs. Its results are then discarded.
        if (ct.IsCancellationRequested) return;
        if (results.Count == 0) { CloseMentionPopup(); return; }
        MentionList.ItemsSource = results;
        MentionList.SelectedIndex = 0;
        MentionPopup.IsOpen = true;
    }

    /// <summary>
    /// async void: the input edit happens synchronously, and the attachment read that follows is
    /// awaited. Read errors are swallowed by the catch below.
    /// </summary>
    private async void CompleteMention(FolderItemVm vm)
    {
        var text = InputBox.Text;
        var caret = InputBox.CaretIndex;
        // Removes the "@query" span plus one following space. For "see @rep now" with the caret at
        // 8, before is "see ", after is " now" and trimmed to "now", which gives "see now" with
        // the caret at 4. This uses the _mentionAtIndex set by HandleMentionAsync, so the popup is
        // closed only after the cut.
        var before = text.Substring(0, _mentionAtIndex);
        var after = caret < text.Length ? text.Substring(caret) : string.Empty;
        // 去掉选中 @xxx 后紧跟的那个空格
        var afterTrimmed = after.StartsWith(' ') ? after.Substring(1) : after;
        InputBox.Text = before + afterTrimmed;
        InputBox.CaretIndex = before.Length;
        // CloseMentionPopup resets _mentionAtIndex to -1 and cancels any search still running.
        CloseMentionPopup();
        // 作为待发附件加入，粘贴栏 / 附件徽标统一展示
        if (vm.IsDirectory) return;
        if (!IsSupportedAttachmentPath(vm.FullPath)) return;  // 不认识的格式默认不送上去
        try
        {
            // The file is read off the UI thread, then added to _pendingImages with its name and
            // full path, and the pending strip is redrawn.
            var (bytes, mime, _) = await System.Threading.Tasks.Task.Run(() => ReadAttachmentForModel(vm.FullPath));
            _pendingImages.Add(new PendingImageVm(bytes, mime, vm.Name, null, vm.FullPath, null, null, null));
            RefreshPendingImagesUI();
        }
        catch { }
    }

    #endregion

    // ═══════════════════════════════════════════════════════════════════════
    // 产出浮层
    // ═══════════════════════════════════════════════════════════════════════

    #region 产出浮层

    private void OnArtifactsChanged()
    {
        var items = _artifacts.Items;
        // The artifacts button shows only when there is at least one artifact and a current
        // session.
        var show = items.Count > 0 && !string.IsNullOrEmpty(_chat.CurrentSessionId);
        ArtifactsBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The header slot is shared with other buttons, so the placeholder must be re-checked
        // after this button's visibility changes.
        UpdateHeaderPlaceholder();
        ArtifactsBtnCount.Text = items.Count.ToString();
        if (!show) { ArtifactsPopup.IsOpen = false; return; }

        RenderArtifactsPopup();
        // 每个会话首次有产出时自动弹出一次。
        var sid = _chat.CurrentSessionId ?? "";
        // _didAutoShowArtifactsFor holds the last session that was auto-opened. The popup
        // therefore opens by itself once per session, and later artifact changes only re-render
        // it.
        if (_didAutoShowArtifactsFor != sid)
        {
            _didAutoShowArtifactsFor = sid;
            ArtifactsPopup.IsOpen = true;
        }
    }

    private void RenderArtifactsPopup()
    {
        var items = _artifacts.Items;
        var dark = ThemeManager.Shared.IsDarkMode;
        // Rows are rebuilt on every render with the current dark-mode flag, so a theme change
        // shows up on the next render.
        ArtifactsList.ItemsSource = items.Select(i => new ArtifactRowVm(i, dark)).ToList();
        ArtifactsCountText.Text = items.Count.ToString();

        // 空态：无产出 / 列表加载中
        var empty = items.Count == 0;
        ArtifactsEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ArtifactsScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        ArtifactsDivider.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        ArtifactsCountPill.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (empty)
        {
            // While the list is loading, the empty state shows a reading message and hides the
            // hint. Otherwise it shows the no-artifacts title with its hint.
            ArtifactsEmptyTitle.Text = _artifacts.IsLoading ? "正在读取…" : "还没有产出";
            ArtifactsEmptyHint.Visibility = _artifacts.IsLoading ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        // ≤5 项时铺满；> 5 项露出第 6 行前沿提示可滚动，并用料带提示后续内容。
        ArtifactsScroll.UpdateLayout();
        // Keeps the previous _artifactRowHeight when row 0 has no container yet or measures 1
        // pixel or less.
        MeasureArtifactRowHeight();
        if (items.Count <= ArtifactVisibleRowCap)
        {
            // Clearing the height lets the scroller size itself to its content.
            ArtifactsScroll.ClearValue(FrameworkElement.HeightProperty);
            ArtifactsScrim.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Shows the cap's worth of rows plus a sliver of the next one. With a row height of 40
            // and a cap of 5, the height is 200 plus ArtifactPeekHeight.
            ArtifactsScroll.Height = _artifactRowHeight * ArtifactVisibleRowCap + ArtifactPeekHeight;
            ArtifactsScrim.Visibility = Visibility.Visible;
            UpdateArtifactsScrim();
        }
    }

    private void MeasureArtifactRowHeight()
    {
        if (ArtifactsList.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement fe && fe.ActualHeight > 1)
            _artifactRowHeight = fe.ActualHeight;
    }

    // 料带：底端不满 ArtifactFadeHeight 时渐显，到底即清空。走 SurfaceBrush 随主题。
    private void UpdateArtifactsScrim()
    {
        if (ArtifactsScrim.Visibility != Visibility.Visible) return;
        // Opacity is the distance left to the bottom divided by ArtifactFadeHeight, clamped to
        // 0..1. With a fade height of 30 and 15 pixels left, opacity is 0.5; at the bottom it is
        // 0.
        var remaining = ArtifactsScroll.ScrollableHeight - ArtifactsScroll.VerticalOffset;
        ArtifactsScrim.Opacity = Math.Min(1, Math.Max(0, remaining / ArtifactFadeHeight));
        // The gradient runs from a transparent copy of the surface color at the top to the opaque
        // color at the bottom. It is rebuilt on each call from the current resource so it follows
        // the theme, with white as the fallback, and frozen.
        var over = (FindResource("SurfaceBrush") as SolidColorBrush)?.Color ?? Colors.White;
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, over.R, over.G, over.B), 0));
        g.GradientStops.Add(new GradientStop(over, 1));
        g.Freeze();
        ArtifactsScrim.Background = g;
    }

    // 附件 / 产出 / 项目文件同一槽位；都不可见时显示占位。
    private void UpdateHeaderPlaceholder()
    {
        // The placeholder appears only when all three header buttons are collapsed.
        var has = ArtifactsBtn.Visibility == Visibility.Visible
                  || ProjectFilesBtn.Visibility == Visibility.Visible
                  || ChatFilesBtn.Visibility == Visibility.Visible;
        ArtifactsPlaceholder.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
    }

    // 有工作目录 → 文件胶囊可见；否则 Collapsed。
    private void RefreshProjectFilesEntry() => RefreshProjectFilesEntry(false);

    /// <summary>
    /// forceRefresh skips the scanner cache. scheduleGalleryRefreshAfterDownloads also queues a
    /// forced rescan that runs 3000 ms later on the dispatcher, to pick up files written late.
    /// </summary>
    private void RefreshProjectFilesEntry(bool forceRefresh = false, bool scheduleGalleryRefreshAfterDownloads = false)
    {
        // 后台下载要过几秒才落盘：稍后再强制重扫一次，把新文件补进来
        if (scheduleGalleryRefreshAfterDownloads)
            _ = Dispatcher.InvokeAsync(async () => { await Task.Delay(3000); RefreshProjectFilesEntry(true); });
        var hasDir = !string.IsNullOrEmpty(_appState.WorkingFolderPath);
        ProjectFilesBtn.Visibility = hasDir ? Visibility.Visible : Visibility.Collapsed;
        // Without a working folder, the files popup is closed and the count is cleared.
        if (!hasDir)
        {
            _chatFilesPopup?.Close();
            ProjectFilesBtnCount.Text = string.Empty;
            UpdateHeaderPlaceholder();
            return;
        }
        UpdateHeaderPlaceholder();
        var target = _appState.WorkingFolderPath!;
        // Cache hit: the count is shown only when positive, and the open popup's panel is reloaded
        // without forcing a rescan.
        if (!forceRefresh && ProjectFilesScanner.TryGetCached(target, out var cached))
        {
            ProjectFilesBtnCount.Text = cached.Total > 0 ? cached.Total.ToString() : string.Empty;
            _chatFilesPopup?.Panel.Load(target, false);
            return;
        }
        // ContinueWith 在当前上下文（WPF 同步上下文）回写界面
        _ = Task.Run(() => ProjectFilesScanner.Load(target, forceRefresh))
            .ContinueWith(t =>
            {
                // A scan for a folder that is no longer current is discarded. Paths are compared
                // case-insensitively.
                if (!string.Equals(_appState.WorkingFolderPath, target, StringComparison.OrdinalIgnoreCase))
                    return; // 扫描期间换了工作目录 → 作废
                // On failure only a warning is logged, and the count keeps its previous text.
                if (t.IsFaulted)
                {
                    Logger.Warn($"[ProjectFiles] 扫描失败: {t.Exception?.GetBaseException().Message}");
                    return;
                }
                ProjectFilesBtnCount.Text = t.Result.Total > 0 ? t.Result.Total.ToString() : string.Empty;
                _chatFilesPopup?.Panel.Load(target, false);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ProjectFilesBtn_Click(object sender, RoutedEventArgs e)
    {
        var target = _appState.WorkingFolderPath;
        if (string.IsNullOrEmpty(target)) return;
        // The popup host is created on the first click and reused afterwards. Toggle opens or
        // closes it for the current folder.
        _chatFilesPopup ??= new AIAssistantClient.Helpers.ProjectFilesPopupHost(ProjectFilesBtn, _appState);
        _chatFilesPopup.Toggle(target);
    }

    // 产出胶囊点击 – 浮层开合切换
    private void ArtifactsBtn_Click(object sender, RoutedEventArgs e)
    {
        if (ArtifactsPopup.IsOpen)
        {
            ArtifactsPopup.IsOpen = false;
            return;
        }
        // Re-renders before opening so the list reflects the latest items and theme.
        RenderArtifactsPopup();
        ArtifactsPopup.IsOpen = true;
    }

    private void ArtifactsCloseBtn_Click(object sender, RoutedEventArgs e) => ArtifactsPopup.IsOpen = false;

    private void ArtifactRow_Click(object sender, RoutedEventArgs e)
    {
        // A click on the row and a click on its open button both open the artifact's URL
        // externally.
        if ((sender as FrameworkElement)?.Tag is ArtifactRowVm vm) OpenArtifact(vm);
    }

    private void ArtifactOpen_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is ArtifactRowVm vm) OpenArtifact(vm);
    }

    private void ArtifactCopy_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ArtifactRowVm vm) return;
        // Copies the artifact URL, not its name.
        ClipboardHelper.TrySetText(vm.Url);
    }

    private void OpenArtifact(ArtifactRowVm vm)
    {
        ExternalLink.Open(vm.Url);
    }

    #endregion

    // ═══════════════════════════════════════════════════════════════════════
    // / 技能选择 popup
    // ═══════════════════════════════════════════════════════════════════════

    #region / 技能选择 popup

    // 输入框以 “/” 开头触发；返回 “/” 之后的文本（不含空白），否则 null。
    private static string? FindSlashQuery(string text)
    {
        // The / query exists only when the input starts with '/' and the rest has no space or line
        // break. "/tra" gives "tra", "/" gives "", "/a b" gives null, and "x/a" gives null.
        if (string.IsNullOrEmpty(text) || text[0] != '/') return null;
        var q = text.Substring(1);
        if (q.Any(c => c is '\n' or '\r' or ' ')) return null;
        return q;
    }

    private void UpdateSlashState(string text)
    {
        var q = FindSlashQuery(text);
        if (q == null) { CloseSlashPopup(); return; }

        var scope = _appState.ActiveAgentId ?? "";
        // The cache is keyed by active agent id, with "" meaning no expert.
        if (scope != _slashLoadedScope)
        {
            // 切换了专家上下文 → 丢弃旧缓存，按新上下文重新拉取
            _slashLoadedScope = scope;
            _slashAllSkills = new List<SceneHallItem>();
            // Resetting _slashLoading lets a fetch for the new scope start even while a fetch for
            // the old scope is still pending. The old result is dropped by the scope check below.
            _slashLoading = false;
        }

        // A fetch starts only when the cache is empty and nothing is loading. A fetch that returns
        // no skills leaves the cache empty, so the next keystroke fetches again.
        if (_slashAllSkills.Count == 0 && !_slashLoading)
        {
            _slashLoading = true;
            var want = scope;
            // Runs on the dispatcher so all slash state is read and written on the UI thread.
            Dispatcher.InvokeAsync(async () =>
            {
                List<SceneHallItem> fetched;
                try
                {
                    fetched = await FetchSkillsAsync(want);
                }
                catch { fetched = new List<SceneHallItem>(); }
                if (want != _slashLoadedScope) return;   // 拉取期间专家已切换
                _slashAllSkills = fetched;
                _slashLoading = false;
                // Re-reads the input, because the user may have typed more or left slash mode
                // while the fetch ran.
                var cur = FindSlashQuery(InputBox.Text);
                if (cur != null) ApplySlashQuery(cur);   // 拉到后按最新输入补一次匹配
            });
        }
        // Applies the query at once with whatever is cached. While the cache is empty, this shows
        // the loading hint.
        ApplySlashQuery(q);
    }

    // 拉技能目录：空 scope = 全部场景，非空 = 该专家的技能（/ 面板与「+」→ 技能共用）
    private Task<List<SceneHallItem>> FetchSkillsAsync(string scope) => string.IsNullOrEmpty(scope)
        ? _api.FetchAllScenesAsync(false)
        : _api.FetchExpertSkillsAsync(scope);

    private void ApplySlashQuery(string query)
    {
        // Up to 64 matches come back from the search before any reordering or trimming.
        var matched = SkillSlashSearch.Match(_slashAllSkills, query, 64);
        // 有历史消息时，置顶「带后续操作」的技能
        if (_chat.Messages.Count > 0)
            matched = matched.OrderByDescending(i => i.PostAction).ToList();
        // The list is cut to SlashLimit rows, and each row carries the scope it was loaded for.
        var items = matched.Take(SlashLimit)
            .Select(i => new SlashSkillVm(i, _slashLoadedScope))
            .ToList();
        SlashList.ItemsSource = items;
        SlashList.SelectedIndex = items.Count > 0 ? 0 : -1;
        SlashList.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (items.Count == 0)
        {
            SlashEmptyHint.Text = _slashLoading ? "正在加载技能…" : $"没有匹配「{query}」的技能";
            SlashEmptyHint.Visibility = Visibility.Visible;
        }
        else
        {
            SlashEmptyHint.Visibility = Visibility.Collapsed;
        }
        // The popup stays open with no matches so the empty hint can be seen.
        SlashPopup.IsOpen = true;
    }

    private void CloseSlashPopup()
    {
        SlashPopup.IsOpen = false;
        SlashList.ItemsSource = null;
    }

    // 选中 / 技能：清空 “/…” 后绑定强制技能；无参数面板且带示例 → 补进输入框由用户确认
    private void SelectSlashSkill(SceneHallItem item)
    {
        // The "/…" text is cleared before any branch, including the locked one.
        InputBox.Text = "";
        CloseSlashPopup();

        // A locked skill shows a warning and is not bound.
        if (item.Locked)
        {
            var skillName = string.IsNullOrEmpty(item.Expert) ? "该专家" : item.Expert;
            _appState.ShowBubble($"「{skillName}」尚未开通，请联系管理员在后台授权后使用", BubbleType.Warning, 3000);
            return;
        }

        // 其他专家的技能：先新建该专家的会话，再绑定技能
        if (item.IsExpert && !string.IsNullOrEmpty(item.ExpertScope)
            && item.ExpertScope != (_appState.ActiveAgentId ?? ""))
        {
            var who = string.IsNullOrEmpty(item.Expert) ? item.Name : item.Expert;
            Dispatcher.InvokeAsync(async () =>
            {
                if (await _conv.CreateConversationAsync(null, item.ExpertScope, null) == null)
                {
                    _appState.ShowBubble($"打开「{who}」失败，请稍后重试。", BubbleType.Warning, 3000);
                    return;
                }
                if (!item.HasParamPanel && !string.IsNullOrEmpty(item.Example))
                    SetDraftText(item.Example);
                BindForcedSkill(item.Id, item.Name, item);
            });
            return;
        }

        // Same-scope skill: it is bound right away, and an example, if any, fills the input with
        // the caret at the end.
        BindForcedSkill(item.Id, item.Name, item);
        if (!item.HasParamPanel && !string.IsNullOrEmpty(item.Example))
        {
            InputBox.Text = item.Example;
            InputBox.CaretIndex = InputBox.Text.Length;
        }
        InputBox.Focus();
        UpdateSendBtn();
        Logger.Info($"[Chat] /技能 绑定 id={item.Id} name={item.Name} params={item.Params.Count}");
    }

    // 鼠标点选某一行：从命中元素向上找到所在的 ListBoxItem。
    private void SlashList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not ListBoxItem) d = VisualTreeHelper.GetParent(d);
        if (d is ListBoxItem lbi && lbi.DataContext is SlashSkillVm vm)
        {
            SelectSlashSkill(vm.Item);
            // Handling the event keeps the ListBox from also processing the press.
            e.Handled = true;
        }
    }
    #endregion

    // ═══════════════════════════════════════════════════════════════════════
    // @ / / / 关闭 + 选择 + 搜索
    // ═══════════════════════════════════════════════════════════════════════

    #region @ / / / 关闭 + 选择 + 搜索

    private void CloseMentionPopup()
    {
        MentionPopup.IsOpen = false;
        _mentionAtIndex = -1;
        // Cancels any search still running and drops the token source, so a later
        // HandleMentionAsync starts fresh.
        _mentionCts?.Cancel();
        _mentionCts = null;
    }

    private void MentionList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // 从命中元素向上找到所在的 ListBoxItem，选中对应文件。
        System.Windows.DependencyObject? orig = e.OriginalSource as System.Windows.DependencyObject;
        while (orig != null && !(orig is System.Windows.Controls.ListBoxItem)) orig = System.Windows.Media.VisualTreeHelper.GetParent(orig);
        // Completes the mention for the clicked row, then returns focus to the input box.
        if (orig is System.Windows.Controls.ListBoxItem lbi && lbi.DataContext is FolderItemVm vm)
        {
            CompleteMention(vm);
            InputBox.Focus();
            e.Handled = true;
        }
    }

    private static List<FolderItemVm> SearchMentionFiles(string rootPath, string query, System.Threading.CancellationToken ct, int depth = 0)
    {
        var results = new List<FolderItemVm>();
        SearchMentionFilesInDir(rootPath, rootPath, query, ct, depth, results);
        return results;
    }

    private static void SearchMentionFilesInDir(string rootPath, string dirPath, string query, System.Threading.CancellationToken ct, int depth, List<FolderItemVm> results)
    {
        // The walk stops at 20 results or when the token is cancelled. Depth above 5 is not
        // entered, so the root plus five levels below it are searched.
        if (results.Count >= 20 || depth > 5 || ct.IsCancellationRequested) return;
        try
        {
            // Each directory lists its files before recursing into subdirectories, and both are
            // sorted by full path with the default string comparer.
            foreach (var f in System.IO.Directory.GetFiles(dirPath).OrderBy(x => x))
            {
                if (results.Count >= 20 || ct.IsCancellationRequested) return;
                var name = Path.GetFileName(f);
                // Dot-files are skipped, the extension must be in SupportedExts, and the query is
                // a case-insensitive substring test on the file name only.
                if (name.StartsWith('.')) continue;
                if (!SupportedExts.Contains(Path.GetExtension(f))) continue;
                if (!string.IsNullOrEmpty(query) && !name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                // The breadcrumb is the path relative to the root with forward slashes. Root C:\w
                // and file C:\w\docs\a.pdf give "docs/a.pdf".
                var vm = new FolderItemVm(name, f, false) { Breadcrumb = Path.GetRelativePath(rootPath, f).Replace('\\', '/') };
                results.Add(vm);
            }
            foreach (var d in System.IO.Directory.GetDirectories(dirPath).OrderBy(x => x))
            {
                if (results.Count >= 20 || ct.IsCancellationRequested) return;
                var name = Path.GetFileName(d);
                // Subdirectories whose names are in _mentionIgnoredDirs are not searched.
                if (_mentionIgnoredDirs.Contains(name)) continue;
                SearchMentionFilesInDir(rootPath, d, query, ct, depth + 1, results);
            }
        }
        catch { }
    }
    #endregion

    // ═══════════════════════════════════════════════════════════════════════
    // + 附件菜单
    // ═══════════════════════════════════════════════════════════════════════

    #region + 附件菜单

    private void OnPlusButtonClick(object sender, RoutedEventArgs e)
    {
        PlusMenuSkillBtn.Visibility = Visibility.Visible;
        // 云电脑开关：勾选态按持久化开关回填
        var cpOn = _config.CloudPcConsent.IsOn(_chat.CurrentSessionId);
        PlusMenuCloudPcToggle.IsChecked = cpOn;
        // 恢复入口仅在开关已开且有当前会话时显示
        var cpResumeOn = cpOn && _chat.CurrentSessionId != null;
        PlusMenuCloudPcBtn.Visibility = cpResumeOn ? Visibility.Collapsed : Visibility.Visible;
        PlusMenuCloudPcResumeBtn.Visibility = cpResumeOn ? Visibility.Visible : Visibility.Collapsed;
        PlusMenuCloudPcResumeBtn.IsEnabled = cpResumeOn;
        RefreshPlusMenuExperts();
        // Clicking "+" toggles the menu. Its contents are refreshed either way.
        AttachMenuPopup.IsOpen = !AttachMenuPopup.IsOpen;
    }

    // 专家入口：无可选专家时整组入口隐藏
    private void RefreshPlusMenuExperts()
    {
        var active = (_appState.ActiveAgentId ?? "").Trim();
        // When no experts are pickable, the whole expert entry is hidden.
        var picks = PlusMenuExpertItem.Pickable(_experts.Experts, active);
        PlusMenuExpertList.ItemsSource = picks;
        PlusMenuExpertEntry.Visibility = picks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The menu always reopens on its root page.
        ShowPlusMenuPage(false);
    }

    private void OnPlusMenuExpertEntry(object sender, RoutedEventArgs e) => ShowPlusMenuPage(true);

    private void OnPlusMenuExpertBack(object sender, RoutedEventArgs e) => ShowPlusMenuPage(false);

    // 切页后微调 HorizontalOffset，让已打开的 Popup 重新定位。
    private void ShowPlusMenuPage(bool expertPage)
    {
        PlusMenuRootPage.Visibility = expertPage ? Visibility.Collapsed : Visibility.Visible;
        PlusMenuExpertPage.Visibility = expertPage ? Visibility.Visible : Visibility.Collapsed;
        if (AttachMenuPopup.IsOpen)
            AttachMenuPopup.HorizontalOffset = AttachMenuPopup.HorizontalOffset == -6 ? -6.001 : -6;
    }

    // 云电脑 on/off 开关：以持久化真值翻转，切换后关闭菜单。
    private void OnPlusMenuCloudPc(object sender, RoutedEventArgs e)
    {
        var sid = _chat.CurrentSessionId;
        // The flip is based on the stored value, not the checkbox, so the two cannot drift apart.
        var on = !_config.CloudPcConsent.IsOn(sid);   // 以持久化真值为准翻转
        _config.CloudPcConsent.Set(on, sid);
        PlusMenuCloudPcToggle.IsChecked = on;
        AttachMenuPopup.IsOpen = false;
        RefreshCloudPcChip();
        Logger.Info($"[CloudPC] 「+」拨允许云电脑 on={on}");  // 只记开关态
    }

    private async void OnPlusMenuCloudPcResume(object sender, RoutedEventArgs e)
    {
        AttachMenuPopup.IsOpen = false;
        var sid = _chat.CurrentSessionId;
        if (sid == null) return;
        // Resuming is refused while any message is still streaming.
        if (_chat.Messages.Any(m => m.IsStreaming))
        {
            _appState.ShowBubble("这一轮还在回复，结束后再重新打开云电脑", BubbleType.Warning, 3000);
            return;
        }

        // The button stays disabled during the request and is re-enabled in finally, including on
        // early returns.
        PlusMenuCloudPcResumeBtn.IsEnabled = false;
        try
        {
            // POSTs the session id as JSON with a 10-second timeout.
            using var http = ApiHttp.Create(TimeSpan.FromSeconds(10), true);
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl + "/api/native/cloud_pc/resume");
            _api.ApplyAuthHeaders(req);
            req.Content = new StringContent(JsonSerializer.Serialize(new { sessionId = sid }), Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A non-success status, a missing or false "ok", or a missing "running" all throw, and
            // the catch turns this into a generic warning bubble.
            if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok)
                || !ok.GetBoolean() || !root.TryGetProperty("running", out var runningJson))
                throw new InvalidOperationException("云电脑恢复查询失败");
            // If the session changed while the request was awaited, the response is ignored.
            if (_chat.CurrentSessionId != sid) return;

            if (runningJson.GetBoolean())
            {
                if (!root.TryGetProperty("url", out var urlJson))
                    throw new InvalidOperationException("画面地址缺失");
                var url = urlJson.GetString();
                // The returned URL must pass the cloud PC view check against the API base before a
                // panel is opened for it.
                if (!PanelOriginPolicy.IsCloudPcViewUrl(url, _config.ApiBaseUrl))
                    throw new InvalidOperationException("画面地址无效");
                // The tab key includes the session id, so each session has its own cloud PC tab.
                SidePanelRouter.OpenServerTab(PanelOwner.Session(sid), $"cloud_pc:{sid}",
                    SidePanelKind.CloudPc, url!, "云电脑", null, true);
            }
            else
            {
                // When the cloud PC is not running, consent is set on and a chat message is sent
                // asking to reopen it.
                _config.CloudPcConsent.Set(true, sid);
                await _chat.SendMessageAsync($"请重新打开这个对话的云电脑，并把实时画面显示在右侧。我已同意按开机时长扣原力。", null);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged.
            Logger.Warn($"[CloudPC] 恢复画面失败: {ex.GetType().Name}");
            _appState.ShowBubble("暂时无法重新打开云电脑，请稍后重试", BubbleType.Warning, 3000);
        }
        finally
        {
            PlusMenuCloudPcResumeBtn.IsEnabled = true;
        }
    }

    // 胶囊 X 关闭：关掉持久化开关
    private void OnCloudPcChipClose(object sender, RoutedEventArgs e)
    {
        _config.CloudPcConsent.Set(false, _chat.CurrentSessionId);
        Logger.Info("[CloudPC] 胶囊关闭允许云电脑");
    }

    // 胶囊可见性只依赖开关态与当前会话。
    private void RefreshCloudPcChip()
    {
        // Calls from other threads are re-queued onto the dispatcher before touching the chip.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RefreshCloudPcChip)); return; }
        CloudPcChip.Visibility = _config.CloudPcConsent.IsOn(_chat.CurrentSessionId)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnPlusMenuAttach(object sender, RoutedEventArgs e)
    {
        AttachMenuPopup.IsOpen = false;
        // The menu closes first, then the image-attachment handler is reused for this item.
        OnAttachImage(sender, e);
    }

    #endregion
}
