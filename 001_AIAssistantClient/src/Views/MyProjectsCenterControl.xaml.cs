using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 「我的聊天」项目中心：左侧项目列表 + 右侧项目详情（会话列表）。
    /// 负责项目的新建 / 重命名 / 删除，并把“选中了某条会话”冒泡给 MainWindow。
    /// </summary>
    public partial class MyProjectsCenterControl : UserControl
    {
        private readonly ContainerService _container;
        private readonly ConversationService _conv;
        private readonly AppState _appState;
        private readonly WebSocketChatService _chat;

        /// <summary>
        /// Raised around every programmatic SelectedItem or ItemsSource change so the
        /// SelectionChanged handlers return early; without it, clearing one list would re-enter a
        /// Show* method and replace the detail view.
        /// </summary>
        private bool _suppress;
        private string? _selectedId;                                 // 右侧当前显示的本机项目 id（未选本机项目时为 null）
        private IReadOnlyList<Models.CompanyProject> _companyItems = Array.Empty<Models.CompanyProject>();

        // 公司端项目链路：由 MainWindow 注入 CompanyProjectService 的加载结果、注入详情页壳。
        private readonly Func<CancellationToken, Task<CompanyProjectsResult>>? _loadCompanyProjects;
        private readonly Func<string, FrameworkElement>? _companyDetailFor;
        private string? _selectedCompanyId;                          // 右侧当前显示的公司项目 id（未选 / 选中本机项目时为 null）
        private int _companyGen;                                     // 请求代际：账号 / 后端切换后让上一批结果作废，只有最新一次请求才许写 UI
        private CancellationTokenSource? _companyCts;                // 上一次请求的取消令牌：重载时取消在途请求
        private CompanyProjectsOutcome? _companyOutcome;             // 「假数据防线」的存储口：最近一次结果的结局；登出 / 切后端时与列表一起清掉

        // 公司端的「我的待办」：总数请求由 ReloadCompanyProjectsAsync 发起，
        // 这里只收结果；总数不计入 ApplyCompanyResult，失败不进 _companyOutcome。
        private readonly Func<CancellationToken, Task<int?>>? _loadOverdueTodos;
        private bool _todosSelected;                                 // 右侧当前显示的「我的待办」页；选本机 / 公司项目时清零
        private bool _wantTodos;                                     // 「点了待办但公司列表还没回来」；列表一到就据此补显
        private int? _overdueTodos;                                  // 待办总数缓存；null = 还没回来（或失败）

        public event EventHandler<Conversation>? SessionSelected;   // 转发给 MainWindow：选中了某条会话
        public event EventHandler<Conversation>? SessionCreated;    // 转发给 MainWindow：新建了一条会话

        /// <summary>右侧当前显示的本机项目 id。</summary>
        public string? SelectedProjectId => _selectedId;

        public MyProjectsCenterControl(ContainerService container, ConversationService conv, AppState appState, WebSocketChatService chat,
                                       Func<CancellationToken, Task<CompanyProjectsResult>>? loadCompanyProjects = null,
                                       Func<string, FrameworkElement>? companyDetailFor = null,
                                       Func<CancellationToken, Task<int?>>? loadOverdueTodos = null)
        {
            _container = container; _conv = conv; _appState = appState; _chat = chat;
            _loadCompanyProjects = loadCompanyProjects;
            _companyDetailFor = companyDetailFor;
            _loadOverdueTodos = loadOverdueTodos;
            InitializeComponent();
            // CompanyProjectRow takes the dark flag when it is built, so the rows must be rebuilt
            // to change colour; InvokeAsync runs the rebuild on this control's dispatcher.
            ThemeManager.Shared.DarkModeChanged += _ =>
                Dispatcher.InvokeAsync(RenderCompanyRows);   // 切黑夜时公司项目状态标签换色
            _appState.AuthenticationChanged += (_, authenticated) =>
            {   // 登出 / 切后端：已加载的公司项目属于旧工作区，先清空并 +1 代际（让飞行中的请求作废）
                // Only the logged-out transition resets; becoming authenticated does not trigger a
                // reload here.
                if (!authenticated)
                    Dispatcher.InvokeAsync(() => ResetCompanyProjects(reload: false));
            };
            PaneList.ItemsSource = _container.Projects;
            PaneList.PreviewMouseRightButtonDown += PaneList_RightClick;
            // Dispatcher.Invoke runs the sync on the UI thread and waits for it, whichever thread
            // changed the collection.
            _container.Projects.CollectionChanged += (_, _) => Dispatcher.Invoke(SyncAfterListChanged);
            // Loaded can fire again when the control is re-attached to the visual tree, and each
            // time it reloads both local and company projects.
            Loaded += (_, _) => { _container.LoadProjectsAsync(); _ = ReloadCompanyProjectsAsync(); SyncAfterListChanged(); };
            // Runs once before Loaded so the count, hint and empty-state text are correct from the
            // start.
            SyncAfterListChanged();
        }

        /// <summary>外部（左栏「我的聊天」树点某一条会话 / 某个项目）让中心面板切到对应项目。projectId = null 时不选中任何项目。</summary>
        public void SelectProject(string? projectId)
        {
            // An id not found in Projects gives null, so the right side falls back to the empty
            // guide.
            var target = projectId == null ? null : _container.Projects.FirstOrDefault(x => x.Id == projectId);
            _suppress = true;
            PaneList.SelectedItem = target;
            CompanyList.SelectedItem = null;   // 互斥选中：两个列表只高亮当前一个（回到空白时两个都清掉）
            TodosList.SelectedItem = null;
            _suppress = false;
            // Called even when the same project is already shown, which rebuilds its session list.
            ShowDetail(target);
        }

        // ---------- 列表 ----------
        private void PaneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            // A deselection (SelectedItem null) leaves the current detail view in place.
            if (PaneList.SelectedItem is not Project p) return;
            _suppress = true;
            CompanyList.SelectedItem = null;
            TodosList.SelectedItem = null;
            _suppress = false;
            ShowDetail(p);
        }
        private void ShowDetail(Project? p)
        {
            _selectedId = p?.Id;
            _selectedCompanyId = null;
            _todosSelected = false;
            if (p == null)
            {   // 没选中项目 → 回到空白引导
                DetailHost.Content = null;
                DetailHost.Visibility = Visibility.Collapsed;
                DetailEmpty.Visibility = Visibility.Visible;
                _appState.PreviewContextFolder = null; // 没选项目 → 预览不再沿用上一个项目的上下文
                return;
            }
            _appState.PreviewContextFolder = p.FolderPath; // 文件预览面板的「上下文根」= 当前项目目录
            // Each call creates a fresh session list; its events are re-raised with this control
            // as the sender.
            var sessionList = new ProjectSessionListControl(_container, _conv, _appState, _chat, p);
            sessionList.SessionSelected += (_, c) => SessionSelected?.Invoke(this, c);
            sessionList.SessionCreated += (_, c) => SessionCreated?.Invoke(this, c);
            DetailHost.Content = sessionList;
            DetailHost.Visibility = Visibility.Visible;
            DetailEmpty.Visibility = Visibility.Collapsed;
        }
        private void SyncAfterListChanged()
        {
            int n = _container.Projects.Count;
            // Zero shows as empty text rather than "0".
            CountText.Text = n > 0 ? n.ToString() : "";
            EmptyHint.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Reads the visibility that ApplyCompanyResult sets, which is why ApplyCompanyResult
            // calls this method last.
            bool hasCompany = CompanySection.Visibility == Visibility.Visible;
            EmptyHint.Text = hasCompany ? "还没有本机项目" : "还没有项目";
            if (hasCompany)
            {
                DetailEmptyTitle.Text = "选一个项目";
                DetailEmptyHint.Text = "左边挑一个项目：公司项目在这里打开它的项目页，本机项目显示它的会话。";
            }
            else if (n == 0)
            {
                DetailEmptyTitle.Text = "还没有项目";
                DetailEmptyHint.Text = "项目把一组会话和一个本机文件夹绑在一起。点右上角 ＋ 新建，或从资源管理器把文件夹拖到左侧栏。";
            }
            else
            {
                DetailEmptyTitle.Text = "选一个项目";
                DetailEmptyHint.Text = "左边挑一个项目，这里显示它的会话。";
            }
            // 删除后当前选中的项目被删掉 → 回到空白
            if (_selectedId != null && _container.Projects.All(x => x.Id != _selectedId)) SelectProject(null);
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        { _container.LoadProjectsAsync(); _ = ReloadCompanyProjectsAsync(); }

        // ---------- 公司端项目链路 ----------
        /// <summary>
        /// 「假数据防线」：登出 / 切后端 换了工作区时，卡片区 / 标记 / 右侧详情页一起塌掉；
        /// _companyGen +1 让飞行中的请求在代际不符时作废（宁可空白也不让 A 后台的数据串进 B）。
        /// </summary>
        public void ResetCompanyProjects(bool reload)
        {
            // Incrementing the generation makes the gen checks in both reload methods fail for any
            // request already in flight.
            _companyGen++;
            _companyCts?.Cancel();   // 登出 / 切后端在途：取消上一波请求，节省一轮必定被作废的 I/O
            _companyItems = Array.Empty<Models.CompanyProject>();
            _companyOutcome = null;
            _overdueTodos = null;            // 待办总数随工作区走：登出 / 切后端后旧缓存作废
            _wantTodos = false;
            if (_selectedCompanyId != null || _todosSelected) SelectProject(null);
            ApplyCompanyResult(null);
            if (reload) _ = ReloadCompanyProjectsAsync();
        }

        /// <summary>拉取最近动过的我的项目，喂给卡片区；失败走静默降级 / 轻量空态。</summary>
        public async Task ReloadCompanyProjectsAsync()
        {
            if (_loadCompanyProjects == null) return;
            int gen = ++_companyGen;
            _companyCts?.Cancel();                                    // 连点重载：取消上一波还在飞的请求
            var cts = _companyCts = new CancellationTokenSource();
            // Shares the same token, so cancelling cts also stops the count request; its result is
            // applied separately.
            _ = ReloadOverdueTodosAsync(gen, cts.Token);              // 与 My 请求并发发；总数缺失不影响 My
            CompanyProjectsResult result;
            // Cancellation returns silently only when this request's own source was cancelled; any
            // other exception becomes a Fail result, which shows the error row.
            try { result = await _loadCompanyProjects(cts.Token); }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
            catch (Exception ex) { result = CompanyProjectsResult.Fail(ex.Message); }   // 不吞异常；UI 另给轻量空态
            // Checked once before dispatching and again inside the dispatched lambda, because the
            // generation can change while the call waits in the dispatcher queue.
            if (gen != _companyGen) return;                           // 晚到结果（账号已换）丢弃
            if (Dispatcher.CheckAccess()) ApplyCompanyResult(result);
            else await Dispatcher.InvokeAsync(() => { if (gen == _companyGen) ApplyCompanyResult(result); });
        }

        /// <summary>my-todos 总数：无注入时不发；失败记为 null，绑定静默隐藏。</summary>
        private async Task ReloadOverdueTodosAsync(int gen, CancellationToken ct)
        {
            if (_loadOverdueTodos == null) return;   // 无注入：总数为 null，绑定静默
            int? overdue;
            try { overdue = await _loadOverdueTodos(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception) { overdue = null; }
            if (Dispatcher.CheckAccess()) Apply();
            else await Dispatcher.InvokeAsync(Apply);

            void Apply()
            {
                // The generation check runs on the UI thread just before writing, for the same
                // reason as in ReloadCompanyProjectsAsync.
                if (gen != _companyGen) return;   // 晚到结果（账号已换）丢弃，同 ApplyCompanyResult 的防线
                _overdueTodos = overdue;
                RenderTodosRow();
            }
        }

        private void ApplyCompanyResult(CompanyProjectsResult? result)
        {
            if (result != null)
            {
                // Example: an Ok load with 3 items followed by a Failed load keeps the 3 items,
                // sets the outcome to Failed, and shows the error row together with the count "3".
                _companyOutcome = result.Outcome;
                if (result.Outcome != CompanyProjectsOutcome.Failed) _companyItems = result.Items;
            }
            bool failed = _companyOutcome == CompanyProjectsOutcome.Failed;
            // Failed is visible even with no items; Ok with zero items is hidden; any outcome
            // other than Ok or Failed, or none, hides the section.
            bool show = failed || (_companyOutcome == CompanyProjectsOutcome.Ok && _companyItems.Count > 0);
            CompanySection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            CompanyErrorRow.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;   // 失败只显示这一行，不混入卡片
            // The wording depends on whether older items are still listed: with items kept from an
            // earlier load it says the latest status is unavailable.
            CompanyErrorText.Text = _companyItems.Count > 0 ? "公司项目暂时查不到最新状态" : "公司项目暂时查不到";
            CompanyCountText.Text = _companyItems.Count > 0 ? _companyItems.Count.ToString() : "";
            RenderCompanyRows();
            bool todosShow = _companyItems.Count > 0;
            TodosList.Visibility = todosShow ? Visibility.Visible : Visibility.Collapsed;   // 待办行 = 公司子项，随公司列表显隐
            RenderTodosRow();
            if (_todosSelected && !todosShow) SelectProject(null);   // 待办行藏起来了 → 回到空白
            // Fulfils a pending SelectMyTodos once items arrive; an Ok or Failed result without
            // items drops the pending request instead.
            if (_wantTodos && todosShow) { _wantTodos = false; ShowTodosDetail(); }   // 点击待办时 /my 还没回来：列表一到补开待办视图
            else if (_wantTodos && _companyOutcome is CompanyProjectsOutcome.Failed or CompanyProjectsOutcome.Ok) _wantTodos = false;   // /my 明确落空：放弃惰性唤醒
            // A selected company project missing from the new items clears the detail, matching
            // the local-project check in SyncAfterListChanged.
            if (_selectedCompanyId != null && _companyItems.All(x => x.Id != _selectedCompanyId)) SelectProject(null);
            SyncAfterListChanged();   // hasCompany / detail 文案 / 返回空白分支
        }

        private void RenderCompanyRows()
        {
            bool dark = ThemeManager.Shared.IsDarkMode;
            // Rows are new objects on every render, so the selection is matched again by Id rather
            // than kept by reference.
            var rows = _companyItems.Select(p => new CompanyProjectRow(p, dark)).ToList();
            _suppress = true;
            CompanyList.ItemsSource = rows;
            // 选中态随重绘重建的行；ID 已不在列表中 → ApplyCompanyResult 里的 SelectProject(null) 会接管。
            CompanyList.SelectedItem = _selectedCompanyId == null ? null : rows.FirstOrDefault(r => r.Id == _selectedCompanyId);
            _suppress = false;
        }

        private void CompanyRetryBtn_Click(object sender, RoutedEventArgs e) => _ = ReloadCompanyProjectsAsync();

        private void CompanyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            if (CompanyList.SelectedItem is not CompanyProjectRow row) return;
            ShowCompanyDetail(row.Project);
        }

        private void ShowCompanyDetail(Models.CompanyProject p)
        {
            // When no path comes back or there is no factory, the method returns before touching
            // any selection state or the detail view.
            string? cardPath = EmbeddedWebSite.ProjectPathFor(p.Id);   // 白名单再校验
            if (cardPath == null || _companyDetailFor == null) return; // 防御：路径不合法或没有详情页工厂时静默
            _suppress = true;
            PaneList.SelectedItem = null;          // 互斥选中：只高亮当前这一个列表
            TodosList.SelectedItem = null;
            _suppress = false;
            _selectedId = null;
            _selectedCompanyId = p.Id;
            _todosSelected = false;
            _appState.PreviewContextFolder = null; // 公司项目走后端存储，不沿用本机预览上下文
            // Each call builds a new detail element from the factory, even for the same project.
            DetailHost.Content = _companyDetailFor(cardPath);   // 每次点击都重新实例化详情页
            DetailHost.Visibility = Visibility.Visible;
            DetailEmpty.Visibility = Visibility.Collapsed;
        }

        /// <summary>从待办提醒进来的惰性唤醒：/my 还没回来就记一笔、到账时再开待办视图；失败 / Ok 已落空则不再等（见 ApplyCompanyResult）。</summary>
        public void SelectMyTodos()
        {
            if (_companyItems.Count > 0)
            {
                _wantTodos = false;
                ShowTodosDetail();
                return;
            }
            _wantTodos = true;
            // A load is started only when none has completed since the last reset; after an
            // earlier Ok or Failed result, the flag waits for the next reload from any source.
            if (_companyOutcome == null) _ = ReloadCompanyProjectsAsync();   // 还没跑过：现在拉一次
        }

        /// <summary>
        /// 渲染「我的待办」行：公司子项但不是公司项目，行内显示待办总数。
        /// </summary>
        private void RenderTodosRow()
        {
            // A new row is built on each render, so the selected state is reassigned from
            // _todosSelected instead of being carried over.
            var row = new MyTodosRow(_overdueTodos);   // 每次渲染重建行实例
            _suppress = true;
            TodosList.ItemsSource = new[] { row };
            TodosList.SelectedItem = _todosSelected ? row : null;   // 选中态跟随重建的行实例
            _suppress = false;
        }

        private void TodosList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            if (TodosList.SelectedItem is not MyTodosRow) return;
            ShowTodosDetail();
        }

        // 待办行已选中时再点一次不会触发 SelectionChanged：这里显式重开待办详情
        private void TodosList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_todosSelected) ShowTodosDetail();
        }

        private void ShowTodosDetail()
        {
            // Without a detail factory, neither the selection nor the detail view changes.
            if (_companyDetailFor == null) return;
            _suppress = true;
            PaneList.SelectedItem = null;       // 单一选中：只保留待办行高亮，与 ShowCompanyDetail 的互斥收尾一致
            CompanyList.SelectedItem = null;
            if (TodosList.Items.Count > 0) TodosList.SelectedIndex = 0;   // 高亮待办行
            _suppress = false;
            _selectedId = null;
            _selectedCompanyId = null;
            _todosSelected = true;
            _appState.PreviewContextFolder = null;
            Logger.Info("[CompanyProjects] 选中我的待办");
            DetailHost.Content = _companyDetailFor(EmbeddedWebSite.MyTodosPath);
            DetailHost.Visibility = Visibility.Visible;
            DetailEmpty.Visibility = Visibility.Collapsed;
        }

        private async void NewProjectBtn_Click(object sender, RoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            // A null result ends the handler with no project created.
            var res = Helpers.NewProjectDialog.Show(win, _container.Projects);
            if (res == null) return;
            var p = await _container.CreateProjectAsync(res.Name, res.FolderPath);
            // Opens the new project right away; a null from CreateProjectAsync leaves the current
            // view unchanged.
            if (p != null) SelectProject(p.Id);
        }

        // ---------- 卡片内联按钮 ----------
        private void ProjectNewSession_Click(object sender, RoutedEventArgs e)
        {   // 卡片右侧 ＋：新建会话，不打开项目找会话列表那一步
            if ((sender as FrameworkElement)?.DataContext is not Project p) return;
            // Marks the Click event handled so it does not bubble further up from the card's
            // button.
            e.Handled = true;
            _ = NewSessionIn(p);
        }
        private async Task NewSessionIn(Project p)
        {
            var c = await _conv.CreateConversationAsync(p.Id);
            if (c != null) SessionCreated?.Invoke(this, c);
        }

        // ---------- 右键菜单 ----------
        private void PaneList_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Runs on the preview event and resolves the ListBoxItem under the pointer; a click on
            // empty space or non-project content shows no menu.
            var item = ItemsControl.ContainerFromElement(PaneList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is not Project p) return;
            // Handling the preview event stops the right-click from reaching the list, so the item
            // is not selected when the menu opens.
            e.Handled = true;
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint, PlacementTarget = PaneList, UseLayoutRounding = true, SnapsToDevicePixels = true };
            var ren = new MenuItem { Header = "重命名" };
            ren.Click += async (_, _) =>
            {
                var name = Helpers.TextPrompt.Show("重命名项目", "项目名称：", p.Name, Window.GetWindow(this));
                // A blank name, or one that matches the current name after trimming, makes no
                // rename call.
                if (string.IsNullOrWhiteSpace(name) || name.Trim() == p.Name) return;
                await _container.RenameProjectAsync(p.Id, name.Trim());
            };
            var del = new MenuItem { Header = "删除项目", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x8C, 0x00)) };
            del.Click += async (_, _) =>
            {
                if (!ConfirmDialog.Show(Window.GetWindow(this), "删除项目", $"确定删除项目「{p.Name}」吗？\n项目下的会话会降级为普通会话，不会被删除。", "删除", destructive: true)) return;
                // Clears the detail first when the deleted project is on screen;
                // SyncAfterListChanged would also clear it once the collection changes.
                if (_selectedId == p.Id) SelectProject(null);
                await _container.DeleteProjectAsync(p.Id);
            };
            menu.Items.Add(ren);
            menu.Items.Add(del);
            menu.IsOpen = true;
        }
    }
}
