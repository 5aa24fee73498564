/*
 * Builds the application's side panel: capability entry buttons, a searchable and paged list of
 * ungrouped conversations, and a footer user card with token usage, team switching, a package
 * badge, an upgrade entry and settings. Clicks are mostly turned into public events for the host
 * window, while list data and state come from ConversationService, ContainerService,
 * ExpertService, AppState and the API client. Service notifications are marshalled to the UI
 * thread and lead either to a debounced full rebuild of the list (RebuildConvList) or to a refresh
 * of the loading, empty and failure cards (UpdateConvChrome). Every programmatic change of
 * ConvList.SelectedItem is wrapped in _suppressSelection so the selection handler does not reopen
 * a conversation, and _highlightedExpertId keeps the list unselected while an expert is
 * highlighted. Compact mode is an inherited attached property whose change callback re-lays out
 * the footer and hides the scrolling area.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 功能区侧边栏：能力入口 + 会话列表（搜索 / 分页 / 右键菜单 / 拖入文件夹新建项目）
    /// + 底部用户卡片（token 用量、团队切换、套餐标识、升级入口、设置）。
    /// </summary>
    public partial class AppSidebarControl : UserControl
    {
        /// <summary>
        /// Attached and marked Inherits, so a value set on an ancestor flows down the tree. The
        /// change callback only acts when the target is an AppSidebarControl. The default false
        /// means the expanded layout.
        /// </summary>
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.RegisterAttached("IsCompact", typeof(bool), typeof(AppSidebarControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnIsCompactChanged));

        /// <summary>
        /// Static accessors required for an attached property; the instance IsCompact property
        /// below goes through them.
        /// </summary>
        public static bool GetIsCompact(DependencyObject d)
            => (bool)d.GetValue(IsCompactProperty);
        public static void SetIsCompact(DependencyObject d, bool value)
            => d.SetValue(IsCompactProperty, value);

        /// <summary>
        /// Setting this goes through the dependency property system, so OnIsCompactChanged fires
        /// and ApplyCompactLayout runs; setting the same value again does not re-run the layout.
        /// </summary>
        public bool IsCompact
        {
            get => GetIsCompact(this);
            set => SetIsCompact(this, value);
        }

        /// <summary>
        /// The control does not navigate by itself: these events hand each click to the host. Every
        /// raise uses a null-conditional invoke, so with no subscriber a click simply does nothing.
        /// </summary>
        public event EventHandler NewNormalConversationRequested;
        public event EventHandler<SidebarCapability> CapabilitySelected;
        public event EventHandler<Conversation> ConversationSelected;
        public event EventHandler<Project> ProjectSelected;
        public event EventHandler<Expert> ExpertSelected;
        public event EventHandler UsageRequested;
        public event EventHandler SettingsRequested;
        public event EventHandler UpgradeRequested;
        /// <summary>用户点击固定按钮时请求 MainWindow 切换侧栏固定状态。</summary>
        public event EventHandler RailPinToggleRequested;
        public event EventHandler LogoutRequested;
        public event EventHandler SidebarMenuClosed;
        /// <summary>
        /// Payload is the code and raw name of the team item clicked, as they were passed to
        /// SetTeams.
        /// </summary>
        public event EventHandler<(string Code, string Name)> TeamSwitchRequested;
        /// <summary>
        /// True while any of the three menus is open; the conversation context menu is null until
        /// the first right-click, hence the null-safe comparison.
        /// </summary>
        public bool HasOpenMenu => AvatarMenu.IsOpen || NewConvMenu.IsOpen || _convMenu?.IsOpen == true;

        /// <summary>
        /// Distance in device-independent pixels above the bottom of SbScroll at which the next
        /// page of sessions is requested; see SbScroll_ScrollChanged.
        /// </summary>
        private const double LoadMorePrefetchPx = 120;

        private readonly ConversationService _conv;
        private readonly ContainerService _container;
        private readonly AppState _appState;
        private readonly ServerlessAPIClient _api;
        private readonly ExpertService _experts;
        private readonly ConfigManager _config;
        /// <summary>
        /// Raised around every programmatic change of ConvList.SelectedItem so
        /// ConvList_SelectionChanged returns early instead of treating it as a user choice and
        /// calling OpenConv.
        /// </summary>
        private bool _suppressSelection;
        /// <summary>
        /// Non-null while an expert is highlighted; RebuildConvList then selects no conversation.
        /// OpenConv, HighlightProject, ClearSelectionHighlight and HighlightConversation reset it
        /// to null.
        /// </summary>
        private string _highlightedExpertId;
        /// <summary>
        /// Latches to true the first time UpdateConvChrome sees the service loading and is never
        /// reset, so before any load has been observed an empty list shows no empty card.
        /// </summary>
        private bool _convLoadAttempted;
        /// <summary>
        /// Last count given to SetPersonaBadge, kept so ApplyFeatureConfig can re-evaluate the
        /// badge after changing the persona entry's visibility.
        /// </summary>
        private int? _personaTotal;
        /// <summary>
        /// Pin and upgrade flags are remembered so ApplyCompactLayout can rebuild the right
        /// visibilities after a mode switch.
        /// </summary>
        private bool _railPinShown;
        private bool _railPinned;
        private bool _upgradeEntryWanted;
        /// <summary>
        /// The most recently built conversation context menu, kept only so HasOpenMenu can report
        /// it.
        /// </summary>
        private ContextMenu _convMenu;

        /// <summary>
        /// Items source of ConvList. It is typed as object, and every reader filters with
        /// OfType&lt;ConvRowVm&gt;, so only row view models count as conversations.
        /// </summary>
        private readonly ObservableCollection<object> _convItems = new();
        /// <summary>
        /// Raw search box text; RebuildConvList trims it, and whitespace-only text counts as not
        /// searching everywhere it is checked.
        /// </summary>
        private string _searchText = "";
        /// <summary>
        /// Exactly the menu items SetTeams inserted into AvatarMenu, so the next call can remove
        /// them and leave the static items alone.
        /// </summary>
        private readonly List<MenuItem> _teamItems = new();
        /// <summary>
        /// Initial value comes from FeatureConfig.Default; ApplyFeatureConfig overwrites it later.
        /// </summary>
        private bool _usageEntryEnabled
            = FeatureConfig.Default.IsEnabled("tab_usage");

        public AppSidebarControl(ConversationService conv, ContainerService container,
                                 AppState appState, ServerlessAPIClient api,
                                 ExpertService experts, ConfigManager config)
        {
            _conv = conv;
            _container = container;
            _appState = appState;
            _api = api;
            _experts = experts;
            _config = config;
            // Must run before any named element is touched: ConvList, AvatarMenu and NewConvMenu
            // below are created by it.
            InitializeComponent();

            ConvList.ItemsSource = _convItems;

            // 菜单关闭后通知外部（底部卡片继续淡入）。
            AvatarMenu.Closed += (_, _) => SidebarMenuClosed?.Invoke(this, EventArgs.Empty);
            NewConvMenu.Closed += (_, _) => SidebarMenuClosed?.Invoke(this, EventArgs.Empty);

            // Collection changes may arrive off the UI thread; Dispatcher.Invoke marshals them
            // synchronously, and the debounce collapses bursts into a single rebuild.
            _conv.Conversations.CollectionChanged += (_, _) =>
                Dispatcher.Invoke(RequestRebuildConvList);
            // These two subscriptions are made once for the control's lifetime, unlike the Loaded
            // ones below.
            _conv.PropertyChanged += OnConvServiceChanged;
            _appState.PropertyChanged += OnAppStateChanged;

            // Loaded can fire more than once when the control is re-added to the tree; removing
            // each handler before adding it keeps exactly one subscription per event. Visuals are
            // painted from the current state first, then background loads are started without
            // awaiting.
            Loaded += (_, _) =>
            {
                _experts.ExpertsChanged -= OnExpertsChanged;
                _experts.ExpertsChanged += OnExpertsChanged;
                _experts.PropertyChanged -= OnExpertServiceChanged;
                _experts.PropertyChanged += OnExpertServiceChanged;
                ConfigManager.AvatarCacheUpdated -= OnAvatarCacheUpdated;
                ConfigManager.AvatarCacheUpdated += OnAvatarCacheUpdated;
                ThemeManager.Shared.DarkModeChanged -= OnThemeChanged;
                ThemeManager.Shared.DarkModeChanged += OnThemeChanged;
                _config.TenantCodeChanged -= OnTenantCodeChanged;
                _config.TenantCodeChanged += OnTenantCodeChanged;
                RebuildConvList();
                UpdateExpertsChrome();
                UpdateUserDisplay();
                UpdateUsageCard();
                // The task is discarded; loaded projects are picked up through the service rather
                // than here.
                _ = _container.LoadProjectsAsync();
                // Experts are only requested when signed in; OnAppStateChanged loads them after a
                // later login.
                if (_appState.IsAuthenticated) _ = _experts.LoadExpertsAsync();
                // Not awaited; a result reaches the card through the TokenStats change handled in
                // OnAppStateChanged.
                FetchUsageAsync();
                _ = FetchVipPackagesAsync();
            };
            // Detaches the expert, tenant and theme handlers that Loaded attached, so a removed
            // sidebar stops reacting; Loaded attaches them again.
            Unloaded += (_, _) =>
            {
                _experts.ExpertsChanged -= OnExpertsChanged;
                _experts.PropertyChanged -= OnExpertServiceChanged;
                _config.TenantCodeChanged -= OnTenantCodeChanged;
                ThemeManager.Shared.DarkModeChanged -= OnThemeChanged;
            };
        }

        /// <summary>
        /// UpdateUsageCard reads fixed brush objects from Application resources rather than using
        /// resource references, so it must run again after a theme switch to pick up the new
        /// colors.
        /// </summary>
        private void OnThemeChanged(bool isDark) => Dispatcher.InvokeAsync(UpdateUsageCard);

        /// <summary>用量刷新出口：外部经此刷新卡片数值。</summary>
        public Task RefreshUsage() => FetchUsageAsync();

        /// <summary>强制重建会话列表（高亮会话/工作目录等非集合字段变更后用）</summary>
        public void ForceRebuildConvList() => Dispatcher.Invoke(RebuildConvList);

        // ════════════ 用户卡片：token 用量 ════════════

        private async Task FetchUsageAsync()
        {
            // Without a union id no request is made and the card keeps whatever stats AppState
            // already holds.
            var userUnionId = _appState.UserUnionId;
            if (string.IsNullOrEmpty(userUnionId)) return;
            var stats = await _api.GetTokenUsageAsync(userUnionId);
            // A null response keeps the previous stats; assigning TokenStats raises the change
            // that OnAppStateChanged turns into UpdateUsageCard.
            if (stats != null) _appState.TokenStats = stats;
        }

        // ════════════ 团队标识图：当前团队生效套餐 ════════════

        private int _vipFetchToken;

        /// <summary>拉取当前团队的生效套餐并更新标识图。网络/解析失败沿用旧标识。</summary>
        private async Task FetchVipPackagesAsync()
        {
            // Each call takes a new sequence number and later compares its captured copy with the
            // field after each await. For example, call A holds 3, a team switch starts call B
            // with 4, and when A's response arrives 3 differs from 4 so A stops without touching
            // the badge.
            var token = ++_vipFetchToken;
            // Signed out: hide the badge at once; the increment above has already invalidated any
            // fetch still in flight.
            if (!_appState.IsAuthenticated)
            {
                VipPackageBadge.Visibility = Visibility.Collapsed;
                VipPackageBadge.Source = null;
                return;
            }
            // 换团队/重登后，过期的响应按 token 丢弃
            var outcome = await _api.GetActiveVipPackagesAsync();
            // Stale response from an earlier team or login: discard it.
            if (token != _vipFetchToken) return;
            // Package shows the badge, None hides it, and anything else leaves the current badge
            // as it is.
            switch (outcome.Status)
            {
                case VipFetchStatus.Package:
                    // 记下套餐名、截止时间、是否带标识
                    Logger.Info(
                        $"[VipPackage] 生效套餐 packageName={outcome.Package.PackageName} " +
                        $"至 {outcome.Package.EffectiveEnd} image={(string.IsNullOrEmpty(outcome.Package.Image) ? "无" : "有")}");
                    // The token is passed on so the image download can also be checked against
                    // later calls.
                    await UpdateVipPackageBadgeAsync(outcome.Package, token);
                    break;
                case VipFetchStatus.None:
                    Logger.Info("[VipPackage] 无生效套餐");
                    await UpdateVipPackageBadgeAsync(null, token);
                    break;
                default: // Failure：取不到结论→沿用上次展示
                    Logger.Error("[VipPackage] 拉取失败，沿用上次结论：" + outcome.FailureReason);
                    break;
            }
        }

        /// <summary>
        /// Hides the badge when there is no package or no image URL; otherwise downloads the bytes,
        /// re-checks the token, and decodes them into the badge with a tooltip.
        /// </summary>
        private async Task UpdateVipPackageBadgeAsync(VipActivePackage pkg, int token)
        {
            if (pkg == null || string.IsNullOrEmpty(pkg.Image))
            {
                VipPackageBadge.Visibility = Visibility.Collapsed;
                VipPackageBadge.Source = null;
                return;
            }
            // The download awaits, so a newer fetch may start meanwhile; the check below handles
            // that.
            var bytes = await _api.DownloadImageBytesAsync(pkg.Image);
            if (token != _vipFetchToken) return; // 期间又换了团队
            if (bytes == null || bytes.Length == 0)
            {   // 下载失败/非 2xx：隐藏，静默
                VipPackageBadge.Visibility = Visibility.Collapsed;
                VipPackageBadge.Source = null;
                return;
            }
            try
            {
                // OnLoad decodes the whole image during EndInit, so the memory stream is not
                // needed afterwards; Freeze makes the bitmap immutable and usable from any thread.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new System.IO.MemoryStream(bytes);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                VipPackageBadge.Source = bmp;
                // Tooltip is the package name alone when there is no end date, otherwise the name
                // followed by the validity suffix.
                VipPackageBadge.ToolTip = string.IsNullOrEmpty(pkg.EffectiveEnd)
                    ? pkg.PackageName : pkg.PackageName + "（有效期至 " + pkg.EffectiveEnd + "）";
                VipPackageBadge.Visibility = Visibility.Visible;
            }
            catch (Exception ex) // undecodable data
            {   // 解码失败（非图片/损坏数据）：隐藏
                Logger.Error("[VipPackage] 标识图标解码失败: " + pkg.Image, ex);
                VipPackageBadge.Visibility = Visibility.Collapsed;
                VipPackageBadge.Source = null;
            }
        }


        // ════════════ 会话列表构建 ════════════
        // 会话集合事件极密：80ms 防抖，语义不变。

        private System.Windows.Threading.DispatcherTimer _rebuildDebounce;

        /// <summary>
        /// Each call stops and restarts an 80 ms timer, so the rebuild runs once, 80 ms after the
        /// last request; fifty collection events within a few milliseconds cause one rebuild. The
        /// timer is created lazily on the first call and ticks on the UI thread.
        /// </summary>
        private void RequestRebuildConvList()
        {
            if (_rebuildDebounce == null)
            {
                _rebuildDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(80)
                };
                _rebuildDebounce.Tick += (_, _) =>
                {
                    // Stopping inside the tick makes the timer one-shot until the next request
                    // restarts it.
                    _rebuildDebounce.Stop();
                    RebuildConvList();
                };
            }
            _rebuildDebounce.Stop();
            _rebuildDebounce.Start();
        }

        /// <summary>
        /// Clears and refills the rows from the service's collection, then restores the selection
        /// and updates the status cards.
        /// </summary>
        private void RebuildConvList()
        {
            // Captured before Clear, because clearing the items also drops the ListBox selection.
            var selectedId = (ConvList.SelectedItem as ConvRowVm)?.Conv.Id;
            _convItems.Clear();

            // 会话分区收纳仅「普通会话 + 应用会话」；项目会话/专家独立会话进各自区域
            var sessions = _conv.Conversations
                .Where(c => string.IsNullOrEmpty(c.ContainerId) && string.IsNullOrEmpty(c.AgentId))
                .OrderByDescending(c => c.UpdatedAt)
                .ToList();
            // While searching, the only filter is a case-insensitive keyword match on title or
            // last message, so conversations that the normal view hides can still be found.
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                var kw = _searchText.Trim();
                sessions = sessions.Where(c =>
                    (c.Title?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (c.LastMessage?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false))
                    .ToList();
            }
            else
            {
                // 仅展示「有内容 / 当前选中 / 非普通类型 / 工作区会话」的会话
            var currentId = _conv.CurrentSessionId;
            // Outside search, a conversation is kept if any condition holds. For example, a new
            // Normal conversation with no last message and no folder path is listed only while it
            // is the current session.
            sessions = sessions.Where(c =>
                        !string.IsNullOrEmpty(c.LastMessage) || c.Id == currentId
                        || c.Kind != ConversationKind.Normal || !string.IsNullOrEmpty(c.FolderPath)).ToList();
            }
            // Rows are added in UpdatedAt order, newest first.
            foreach (var c in sessions) _convItems.Add(BuildConvRow(c));

            // 专家定位高亮时不保留会话选中，避免同亮
            string targetId = _highlightedExpertId != null ? null : (_conv.CurrentSessionId ?? selectedId);
            // Target is the service's current session, falling back to the previously selected id;
            // if no row matches, FirstOrDefault yields null and the selection is cleared.
            if (targetId != null)
            {
                // Keeps the selection handler from reopening the conversation that is already
                // current.
                _suppressSelection = true;
                ConvList.SelectedItem = _convItems.OfType<ConvRowVm>()
                    .FirstOrDefault(v => v.Conv.Id == targetId);
                _suppressSelection = false;
            }
            else if (_highlightedExpertId != null && ConvList.SelectedItem != null)
            {
                // 专家高亮时：清掉会话列表的残留选中
                _suppressSelection = true;
                ConvList.SelectedItem = null;
                _suppressSelection = false;
            }
            // Runs after the rows are in place, since the cards depend on the row count.
            UpdateConvChrome();
        }

        /// <summary>
        /// Owner label: the project name when the project id resolves, returning early; otherwise,
        /// with an agent id, the expert's name or the raw agent id, marked as an expert. A
        /// container id with no matching project falls through to the agent check.
        /// </summary>
        private ConvRowVm BuildConvRow(Conversation c)
        {
            var row = new ConvRowVm(c);
            if (!string.IsNullOrEmpty(c.ContainerId))
            {
                var project = _container.Projects.FirstOrDefault(p => p.Id == c.ContainerId);
                if (project != null) { row.OwnerName = project.Name; return row; }
            }
            if (!string.IsNullOrEmpty(c.AgentId))
            {
                var expert = _experts.Experts.FirstOrDefault(e => e.ExpertId == c.AgentId);
                row.OwnerName = string.IsNullOrEmpty(expert?.Name) ? c.AgentId : expert!.Name;
                row.OwnerIsExpert = true;
            }
            return row;
        }

        // ════════════ 状态卡（空/加载/失败）+ 分页 spinner ════════════

        private void UpdateConvChrome()
        {
            // Counts only row view models, matching the OfType filter used elsewhere.
            int count = _convItems.OfType<ConvRowVm>().Count();
            bool searching = !string.IsNullOrWhiteSpace(_searchText);

            // The paging spinner follows the service flag regardless of how many rows there are.
            ConvLoadingMore.Visibility = _conv.IsLoadingMoreSessions ? Visibility.Visible : Visibility.Collapsed;

            // Any visible row hides both the loading card and the empty card.
            if (count > 0)
            {
                ConvLoadingPanel.Visibility = Visibility.Collapsed;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                return;
            }
            // Marks that a load has been observed, which later allows the empty card to appear.
            if (_conv.IsLoading) _convLoadAttempted = true;
            // Loading and not searching shows the loading card; while searching, an empty result
            // goes on to the no-match card instead.
            if (_conv.IsLoading && !searching)
            {   // 首页加载中：loading 卡
                ConvLoadingPanel.Visibility = Visibility.Visible;
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                return;
            }
            ConvLoadingPanel.Visibility = Visibility.Collapsed;

            // 未尝试加载且当前无会话：乐观隐藏空卡片，避免「暂无会话」短暂闪现
            if (count == 0 && !searching && !_conv.LoadFailed && !_convLoadAttempted)
            {
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // From here an empty list always shows the empty card, in either its failure or its
            // normal variant.
            EmptyStatePanel.Visibility = Visibility.Visible;

            // Failure is shown only outside search; a search with no hits shows the no-match
            // variant even after a failed load.
            if (_conv.LoadFailed && !searching)
            {   // 失败卡：重试按钮（搜索中不出）
                EmptyNetworkPanel.Visibility = Visibility.Visible;
                EmptyNormalPanel.Visibility = Visibility.Collapsed;
            }
            else
            {   // 搜索无结果 / 真空态
                EmptyNetworkPanel.Visibility = Visibility.Collapsed;
                EmptyNormalPanel.Visibility = Visibility.Visible;
                // The search variant drops the two hint lines; the plain empty variant shows them.
                if (searching)
                {
                    EmptyNormalIcon.Text = "\uE721";
                    EmptyNormalTitle.Text = "无匹配结果";
                    EmptyNormalHint1.Visibility = Visibility.Collapsed;
                    EmptyNormalHint2.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyNormalIcon.Text = "\uE8BD";
                    EmptyNormalTitle.Text = "暂无会话";
                    EmptyNormalHint1.Visibility = Visibility.Visible;
                    EmptyNormalHint2.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Loading, failure and paging flags only need the cards refreshed; a change of current
        /// session goes through the debounced rebuild because both the filter and the selection
        /// depend on it.
        /// </summary>
        private void OnConvServiceChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ConversationService.IsLoading)
                               or nameof(ConversationService.LoadFailed)
                               or nameof(ConversationService.IsLoadingMoreSessions)
                               or nameof(ConversationService.SessionsHasMore))
                Dispatcher.Invoke(UpdateConvChrome);
            else if (e.PropertyName == nameof(ConversationService.CurrentSessionId))
                // 当前会话切换时补一次重建
                Dispatcher.Invoke(RequestRebuildConvList);
        }

        // ════════════ 会话列表项：选择 / 滚轮 / 分页 ════════════

        private void ConvList_LeftPress(object sender, MouseButtonEventArgs e)
        {
            // Resolves the ListBoxItem under the press from the original source; presses outside
            // any item return unhandled so default handling continues.
            if (e.OriginalSource is not DependencyObject original) return;
            var item = ItemsControl.ContainerFromElement(ConvList, original) as ListBoxItem;
            if (item?.DataContext is not ConvRowVm vm) return;
            // Marked handled so the press is not routed further; the selection is then set here
            // under suppression.
            e.Handled = true;
            string currentId = (ConvList.SelectedItem as ConvRowVm)?.Conv.Id;
            // SidebarConvOpenGate decides from the pressed and the selected ids; a null result
            // consumes the press without opening anything.
            if (SidebarConvOpenGate.SessionToOpenOnPress(vm.Conv.Id, currentId) == null) return;
            _suppressSelection = true;
            ConvList.SelectedItem = vm;
            _suppressSelection = false;
            OpenConv(vm.Conv);
        }

        /// <summary>
        /// Handles selection changes that did not come from this control's own code, such as
        /// keyboard navigation.
        /// </summary>
        private void ConvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelection) return;
            if (ConvList.SelectedItem is not ConvRowVm vm) return;
            // Whether the left button is still down is passed to the gate along with the id.
            bool leftHeld = Mouse.LeftButton == MouseButtonState.Pressed;
            // When the gate rejects the change, the selection is put back on the current session's
            // row, or on none if that session is not listed.
            if (SidebarConvOpenGate.SessionToOpenOnSelectionChanged(vm.Conv.Id, leftHeld) == null)
            {
                Logger.Warn($"[Sidebar] 左键按住期间的选中变化已忽略 selected={vm.Conv.Id} current={_conv.CurrentSessionId}");
                _suppressSelection = true;
                ConvList.SelectedItem = _convItems.OfType<ConvRowVm>()
                    .FirstOrDefault(v => v.Conv.Id == _conv.CurrentSessionId);
                _suppressSelection = false;
                return;
            }
            OpenConv(vm.Conv);
        }

        /// <summary>
        /// Clears the expert highlight so later rebuilds select the conversation again, switches it
        /// in the service, then notifies the host.
        /// </summary>
        private void OpenConv(Conversation conv)
        {
            _highlightedExpertId = null;
            _conv.SwitchConversation(conv);
            ConversationSelected?.Invoke(this, conv);
        }

        /// <summary>滚轮冒泡到 SbScroll（侧栏整体一起滚）</summary>
        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Skip events something else already handled.
            if (e.Handled) return;
            // The ListBox's own scroll viewer would otherwise consume the wheel; the original is
            // marked handled and a fresh MouseWheel event is raised on SbScroll so the whole
            // sidebar scrolls.
            e.Handled = true;
            var fwd = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            SbScroll.RaiseEvent(fwd);
        }

        /// <summary>侧栏 ScrollViewer 滚动 → 临近底部触发加载下一页</summary>
        private void SbScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Paging is disabled while searching, because search only filters sessions already
            // loaded.
            if (!string.IsNullOrWhiteSpace(_searchText)) return; // 搜索中不分页
            // No request when the service reports no more pages or a load is already running.
            if (!_conv.SessionsHasMore || _conv.IsLoadingMoreSessions || _conv.IsLoading) return;
            // Content that fits in the viewport cannot be scrolled, so it never triggers paging
            // here.
            if (e.ViewportHeight <= 0 || e.ExtentHeight <= e.ViewportHeight) return;
            // Example: extent 2000, viewport 600 and prefetch 120 request the next page once the
            // offset reaches 1280, a little before the true bottom at 1400.
            if (e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - LoadMorePrefetchPx)
                _conv.LoadMoreSessionsAsync();
        }

        /// <summary>失败卡「重试」：重新拉取会话列表</summary>
        private void RetryLoadBtn_Click(object sender, RoutedEventArgs e)
            => _conv.LoadConversationsAsync();

        // ════════════ 会话搜索 ════════════

        /// <summary>聚焦搜索框（品牌区搜索按钮 / 侧栏触发调用）。</summary>
        public void FocusSearch() => SetSearchExpanded(true);

        /// <summary>
        /// Toggles from the current visibility of the search row.
        /// </summary>
        private void SearchToggleBtn_Click(object sender, RoutedEventArgs e)
            => SetSearchExpanded(SearchBoxRow.Visibility != Visibility.Visible);

        /// <summary>
        /// Expanding shows the row and focuses the box; collapsing clears the text, which through
        /// SearchBox_TextChanged rebuilds the unfiltered list.
        /// </summary>
        private void SetSearchExpanded(bool expanded)
        {
            SearchBoxRow.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            // A resource reference, so the icon color follows theme changes.
            SearchToggleIcon.SetResourceReference(TextBlock.ForegroundProperty,
                expanded ? "TextPrimaryBrush" : "TextSecondaryBrush");
            if (expanded)
            {
                // Dispatcher 排队到 Visible 布局生效之后再聚焦
                Dispatcher.BeginInvoke(new Action(() => { SearchBox.Focus(); }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                // Assigns only when there is text, so an already empty box raises no extra
                // TextChanged and rebuild.
                if (!string.IsNullOrEmpty(SearchBox.Text)) SearchBox.Text = "";
            }
        }

        /// <summary>
        /// Every text change rebuilds the list immediately; only service-driven rebuilds are
        /// debounced.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stored before the rebuild, which reads _searchText.
            _searchText = SearchBox.Text ?? "";
            // 清除按钮随文本显隐
            SearchClearBtn.Visibility = string.IsNullOrEmpty(_searchText)
                ? Visibility.Collapsed : Visibility.Visible;
            RebuildConvList();
        }

        private void SearchClearBtn_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = ""; // TextChanged 内已重建列表
        }

        // ════════════ 专家集合 chrome（空时隐藏专家图标） ════════════

        private void UpdateExpertsChrome()
        {
            // The experts entry is shown only while the expert list is non-empty.
            CapExperts.Visibility = _experts.Experts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Marshals to the UI thread before touching the entry.
        /// </summary>
        private void OnExpertsChanged(object? s, EventArgs e) => Dispatcher.Invoke(UpdateExpertsChrome);

        /// <summary>
        /// Only the IsLoading property matters here; other property changes are ignored.
        /// </summary>
        private void OnExpertServiceChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // 加载完成：空则收起
            if (e.PropertyName == nameof(ExpertService.IsLoading))
                Dispatcher.Invoke(UpdateExpertsChrome);
        }

        /// <summary>定位项目时清掉会话选中与专家高亮，避免与项目同时高亮。</summary>
        public void HighlightProject(string projectId)
        {
            // A null id leaves both the selection and the expert highlight unchanged.
            if (projectId == null) return;
            _suppressSelection = true;
            ConvList.SelectedItem = null;   // 清会话选中，避免与项目同时高亮
            _highlightedExpertId = null;
            _suppressSelection = false;
        }

        /// <summary>
        /// The id is stored even when null, so HighlightExpert(null) clears the expert highlight
        /// without changing the list selection.
        /// </summary>
        public void HighlightExpert(string expertId)
        {
            _highlightedExpertId = expertId;
            if (expertId == null) return;
            _suppressSelection = true;
            ConvList.SelectedItem = null;
            _suppressSelection = false;
        }

        // ════════════ 项目 / 会话卡片菜单（右键：重命名 / 删除 / 移动） ════════════

        private async void RenameProject(Project p)
        {
            // A blank result, or a name equal to the current one after trimming, cancels the
            // rename.
            string? name = TextPrompt.Show("重命名项目", "项目名称：", p.Name, Window.GetWindow(this));
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == p.Name) return;
            await _container.RenameProjectAsync(p.Id, name.Trim());
        }

        private async void DeleteProject(Project p)
        {
            // Nothing happens unless the destructive confirmation is accepted.
            if (!ConfirmDialog.Show(Window.GetWindow(this),
                    "删除项目", $"确定删除项目「{p.Name}」吗？\n项目下的会话会降级为普通会话，不会被删除。", "删除", destructive: true))
                return;
            // 删除当前激活项目：先清除侧栏高亮
            if (_appState.ActiveContainerId == p.Id)
                ClearSelectionHighlight();
            // The highlight is cleared before the delete is awaited, for the case where the
            // deleted project is the active one.
            await _container.DeleteProjectAsync(p.Id);
        }

        /// <summary>
        /// Right-click on a row: clicks that do not land on a conversation row fall through
        /// unhandled.
        /// </summary>
        private void ConvList_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement(ConvList, (DependencyObject)e.OriginalSource)
                    is not ListBoxItem item) return;
            if (item.DataContext is not ConvRowVm vm) return;
            e.Handled = true;

            // A new menu is built on every right-click from a snapshot of the current projects;
            // the callbacks capture this row's view model.
            var menu = ConvContextMenu.Build(
                vm.Conv, _container.Projects.ToList(),
                onRename: () => RenameConv(vm),
                onDelete: () => DeleteConv(vm),
                onMove: (toContainerId, okText) => _ = MoveConvWithToastAsync(vm.Conv.Id, toContainerId, okText),
                placementTarget: ConvList);
            // 菜单关闭后通知外部（底部卡片继续淡入）。
            menu.Closed += (_, _) => SidebarMenuClosed?.Invoke(this, EventArgs.Empty);
            // Kept only so HasOpenMenu can see it.
            _convMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows the success toast for 2000 ms only when the move reports true; a false result
        /// shows nothing here.
        /// </summary>
        private async Task MoveConvWithToastAsync(string sessionId, string toContainerId, string okText)
        {
            if (await _conv.MoveConversationAsync(sessionId, toContainerId))
                _appState.ShowBubble(okText, BubbleType.Success, 2000);
        }

        /// <summary>
        /// Compares against TitleOneLine, the text the row displays, so confirming the prompt
        /// unchanged does nothing.
        /// </summary>
        private async void RenameConv(ConvRowVm vm)
        {
            string current = vm.TitleOneLine;
            string? name = TextPrompt.Show("重命名会话", "会话名称：",
                current, Window.GetWindow(this));
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == current) return;
            await _conv.RenameConversationAsync(vm.Conv.Id, name.Trim());
        }

        /// <summary>
        /// The confirmation names the trimmed title, or uses a generic phrase when the title is
        /// empty or null.
        /// </summary>
        private async void DeleteConv(ConvRowVm vm)
        {
            string title = vm.Conv.Title?.Trim();
            string what = string.IsNullOrEmpty(title) ? "这个会话" : "「" + title + "」";
            if (!ConfirmDialog.Show(Window.GetWindow(this),
                    "删除会话", $"确定删除{what}吗？删除后不可恢复。", "删除", destructive: true))
                return;
            await _conv.DeleteConversationAsync(vm.Conv.Id);
        }

        // ════════════ 拖拽文件夹新建项目 ════════════
        // 拖拽文件夹到侧栏→新建项目（路径=该文件夹）。DataObject 协议无需外部
        // 库；只接受文件夹，非文件夹挡掉。

        /// <summary>拖入载荷的第一项是磁盘上的文件夹 → 返回路径；否则 false。</summary>
        private static bool TryGetDroppedFolder(DragEventArgs e, out string folder)
        {
            // Always assigned, so the out value is defined even when the method returns false.
            folder = "";
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return false;
            // Only file-drop payloads qualify, and only the first path is looked at; any further
            // dropped items are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return false;
            var path = paths[0];
            // Directory.Exists is false for files and for paths that do not exist, so only folders
            // are accepted.
            if (!System.IO.Directory.Exists(path)) return false;
            folder = path;
            return true;
        }

        /// <summary>
        /// Enter shares the DragOver logic so the highlight appears as soon as the drag enters.
        /// </summary>
        private void Sidebar_DragEnter(object sender, DragEventArgs e) => Sidebar_DragOver(sender, e);

        private void Sidebar_DragOver(object sender, DragEventArgs e)
        {
            // Copy effect and the highlight are shown only for a folder; everything else shows the
            // no-drop effect.
            bool ok = TryGetDroppedFolder(e, out _);
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            DropHighlight.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        private void Sidebar_DragLeave(object sender, DragEventArgs e)
            => DropHighlight.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The folder is re-validated on drop, because the payload is read again here.
        /// </summary>
        private async void Sidebar_Drop(object sender, DragEventArgs e)
        {
            DropHighlight.Visibility = Visibility.Collapsed;
            e.Handled = true;
            if (!TryGetDroppedFolder(e, out var folder)) return;
            // 默认名=路径末级目录名
            var name = System.IO.Path.GetFileName(folder.TrimEnd('/', '\\'));
            // Falls back to a default name when the path has no last segment.
            if (string.IsNullOrWhiteSpace(name)) name = "新项目";
            // A null result means no project was created, so nothing else happens.
            var project = await _container.CreateProjectAsync(name, folder);
            if (project != null)
            {   // 在项目目录下生成说明文件
                // Instruction files are scaffolded in the folder before the host is told to open
                // the new project.
                ProjectMemoryStore.ScaffoldInstructions(folder);
                ProjectSelected?.Invoke(this, project);
            }
        }

        // ════════════ 事件转发 ════════════

        private void NewConvBtn_Click(object sender, RoutedEventArgs e)
            => NewNormalConversationRequested?.Invoke(this, EventArgs.Empty);

        private void NewNormalConv_Click(object sender, RoutedEventArgs e)
            => NewNormalConversationRequested?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Each capability button raises CapabilitySelected with its own enum value; the host
        /// decides what to show.
        /// </summary>
        private void CapOffice_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Office);

        private void CapDesignWeb_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.DesignWeb);

        private void CapSceneHall_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.SceneHall);

        private void CapKnowledge_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Knowledge);

        private void CapAssets_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Assets);

        private void CapDocs_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Docs);

        private void CapPersona_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Persona);

        private void CapData_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Data);

        private void CapProjects_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Projects);

        private void CapExperts_Click(object sender, RoutedEventArgs e)
            => CapabilitySelected?.Invoke(this, SidebarCapability.Experts);
        /// <summary>
        /// Usage button on the footer card; the avatar menu's usage row raises the same event.
        /// </summary>
        private void UsageBtn_Click(object sender, RoutedEventArgs e)
            => UsageRequested?.Invoke(this, EventArgs.Empty);

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
            => SettingsRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>点头像区块 → 弹用户菜单</summary>
        private void AvatarBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the avatar button has no context menu attached.
            if (AvatarBtn.ContextMenu is not { } menu) return;
            // Not awaited: the menu opens at once, and fresh stats update its usage row when the
            // TokenStats change arrives.
            FetchUsageAsync(); // 菜单打开前刷新一次，避免显示陈旧余额
            menu.PlacementTarget = AvatarBtn;
            menu.IsOpen = true;
        }

        private void MenuUsage_Click(object sender, RoutedEventArgs e)
            => UsageRequested?.Invoke(this, EventArgs.Empty);

        private void MenuLogout_Click(object sender, RoutedEventArgs e)
            => LogoutRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// 由 MainWindow 注入可用团队列表。
        /// 动态插入菜单内 TeamSep 之后；不足两个团队时不显示。
        /// </summary>
        /// <param name="teams">团队列表：code → name</param>
        /// <param name="currentCode">当前团队 code，用于高亮</param>
        public void SetTeams(IReadOnlyList<(string Code, string Name)> teams, string currentCode)
        {
            // Previously inserted team items are removed first so repeated calls never duplicate
            // entries.
            foreach (var it in _teamItems) AvatarMenu.Items.Remove(it);
            _teamItems.Clear();
            Logger.Info($"[Sidebar] SetTeams: {teams?.Count ?? 0} 个团队, current={currentCode}");

            // With no teams or a single team, only the separator is hidden; nothing is inserted.
            if (teams == null || teams.Count <= 1)
            {
                TeamSep.Visibility = Visibility.Collapsed;
                return;
            }
            TeamSep.Visibility = Visibility.Visible;

            // 在 TeamSep 之后插入
            int insertAt = AvatarMenu.Items.IndexOf(TeamSep) + 1;

            // 标题
            var header = new MenuItem
            {
                Header = "切换团队",
                IsEnabled = false,
                Focusable = false,
                FontSize = 10,
                Padding = new Thickness(14, 6, 14, 2),
            };
            // The header is a disabled, non-focusable item that acts as a label; a resource
            // reference keeps its color in step with the theme.
            header.SetResourceReference(Control.ForegroundProperty, "TextTertiaryBrush");
            AvatarMenu.Items.Insert(insertAt++, header);
            _teamItems.Add(header);

            // Looked up once per call and shared by the current-team mark.
            var accent = TryFindResource("AccentBrush") as Brush;
            var fluentFont = new FontFamily("Segoe MDL2 Assets");

            // Header first, then one item per team in input order, each inserted right after the
            // previous one.
            foreach (var (code, name) in teams)
            {
                // The current team is matched by code, not by name.
                var isCurrent = code == currentCode;

                // Left: icon + name; right: checkmark for the current team.
                var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 160 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var groupIcon = new TextBlock
                {
                    Text = ((char)0xE716).ToString(),
                    FontFamily = fluentFont,
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var txt = new TextBlock
                {
                    Text = string.IsNullOrEmpty(name) ? code : name,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var leftPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                leftPanel.Children.Add(groupIcon);
                leftPanel.Children.Add(txt);
                Grid.SetColumn(leftPanel, 0);
                grid.Children.Add(leftPanel);

                if (isCurrent)
                {
                    var mark = new TextBlock
                    {
                        Text = ((char)0xE73E).ToString(),
                        FontFamily = fluentFont,
                        FontSize = 12,
                        Foreground = accent,
                        Margin = new Thickness(16, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(mark, 1);
                    grid.Children.Add(mark);
                }

                // The code is also kept in Tag on the item.
                var mi = new MenuItem
                {
                    Header = grid,
                    Tag = code,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(14, 7, 14, 7),
                };
                // The handler captures this iteration's code and name, since foreach variables are
                // fresh per iteration.
                mi.Click += (_, _) =>
                {
                    Logger.Info($"[Sidebar] 点击团队项 {name} ({code})");
                    TeamSwitchRequested?.Invoke(this, (code, name));
                };
                // insertAt advances after each insert so items keep the input order below the
                // header.
                AvatarMenu.Items.Insert(insertAt++, mi);
                _teamItems.Add(mi);
            }
        }

        /// <summary>清除侧栏高亮。</summary>
        public void ClearSelectionHighlight()
        {
            // Clears both the conversation selection and the expert highlight without reopening
            // anything.
            _suppressSelection = true;
            ConvList.SelectedItem = null;
            _highlightedExpertId = null;
            _suppressSelection = false;
        }

        /// <summary>高亮指定会话。</summary>
        public void HighlightConversation(string conversationId)
        {
            _suppressSelection = true;
            // An id with no listed row leaves the list unselected; null clears it explicitly.
            ConvList.SelectedItem = conversationId == null ? null
                : _convItems.OfType<ConvRowVm>().FirstOrDefault(v => v.Conv.Id == conversationId);
            _highlightedExpertId = null;
            _suppressSelection = false;
        }

        /// <summary>按 FeatureConfig 显隐能力入口。
        /// 用量常驻用户卡片，只受 tab_usage 开关控制。</summary>
        public void ApplyFeatureConfig(FeatureConfig cfg)
        {
            // Each entry follows its own feature flag.
            CapOffice.Visibility = cfg.IsEnabled("tab_office") ? Visibility.Visible : Visibility.Collapsed;
            CapDesignWeb.Visibility = cfg.IsEnabled("tab_design_web") ? Visibility.Visible : Visibility.Collapsed;
            CapSceneHall.Visibility = cfg.IsEnabled("tab_scene_hall") ? Visibility.Visible : Visibility.Collapsed;
            CapKnowledge.Visibility = cfg.IsEnabled("tab_knowledge") ? Visibility.Visible : Visibility.Collapsed;
            CapAssets.Visibility = cfg.IsEnabled("tab_assets") ? Visibility.Visible : Visibility.Collapsed;
            CapDocs.Visibility = Visibility.Collapsed; // 「文档」菜单项暂时隐藏
            CapPersona.Visibility = cfg.IsEnabled("tab_self_persona") ? Visibility.Visible : Visibility.Collapsed;
            // Must run after CapPersona's visibility is set, because the badge is hidden whenever
            // the persona entry is.
            UpdatePersonaBadge();
            CapData.Visibility = cfg.IsEnabled("tab_data") ? Visibility.Visible : Visibility.Collapsed;
            // The usage entry combines the flag with compact mode, so the flag is stored and the
            // visibility derived.
            _usageEntryEnabled = cfg.IsEnabled("tab_usage");
            UpdateUsageEntryVisibility();
        }

        /// <summary>版本状态：挂「有新版」圆点 + 底部升级入口。
        /// available/ready 任一为真即挂点（橙/品牌蓝），展开态显示升级入口。</summary>
        public void SetUpdateState(bool available, bool ready, string latestVersion = null)
        {
            // Either flag shows the dot; only ready picks the brand color, otherwise the warning
            // color.
            bool any = available || ready;
            UpdateDot.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            // 品牌蓝点=更新包已就绪；橙点=仅有新版本。
            UpdateDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, ready ? "SbBrandBrush" : "WarningTextBrush");
            // Remembered so ApplyCompactLayout can restore the entry when leaving compact mode.
            _upgradeEntryWanted = any;
            // The upgrade entry only appears in the expanded layout.
            UpgradeEntryBtn.Visibility = any && !IsCompact ? Visibility.Visible : Visibility.Collapsed;
            // Shows the version text when one is given, otherwise a generic label.
            UpgradeEntryText.Text = string.IsNullOrWhiteSpace(latestVersion)
                ? "⬇ 升级到新版本" : "⬇ 升级到 " + latestVersion;
        }

        private void UpgradeEntry_Click(object sender, RoutedEventArgs e)
            => UpgradeRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>入口条角标：null 或 0 隐藏，否则显示数量（超过 99 显示 99+）。</summary>
        public void SetPersonaBadge(int? total)
        {
            // Stored so the badge can be re-evaluated later, for example after ApplyFeatureConfig.
            _personaTotal = total;
            UpdatePersonaBadge();
        }

        private void UpdatePersonaBadge()
        {
            var total = _personaTotal;
            // A lifted comparison: a null total compares false with 0, so null, 0 and negative
            // values all hide the badge.
            bool show = CapPersona.Visibility == Visibility.Visible && total > 0;
            PersonaBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Examples: 150 gives 99+, 7 gives 7, and null gives an empty string.
            PersonaBadgeText.Text = total > 99 ? "99+" : total?.ToString() ?? "";
        }

        /// <summary>
        /// One property change can trigger several branches. A TenantName change refreshes the user
        /// display, fetches usage when signed in, refetches the package badge and reloads projects
        /// and experts; IsAuthenticated becoming false hides the badge, clears the projects and
        /// resets the experts.
        /// </summary>
        private void OnAppStateChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(AppState.UserName)
                               or nameof(AppState.TenantName)
                               or nameof(AppState.IsAuthenticated))
                Dispatcher.Invoke(UpdateUserDisplay);
            // New stats arrive here after FetchUsageAsync assigns them.
            if (e.PropertyName == nameof(AppState.TokenStats))
                Dispatcher.Invoke(UpdateUsageCard);
            // 切团队：用量展示跟着刷新
            if (e.PropertyName == nameof(AppState.TenantName) && _appState.IsAuthenticated)
                Dispatcher.Invoke(() => FetchUsageAsync());
            // VIP 套餐标识：新登录 / 切团队后按当前租户重拉
            if (e.PropertyName is nameof(AppState.TenantName) or nameof(AppState.IsAuthenticated))
                Dispatcher.Invoke(() => FetchVipPackagesAsync());
            if (e.PropertyName is nameof(AppState.IsAuthenticated) or nameof(AppState.TenantName))
            {
                // Reset runs before the reload in both branches, then experts are loaded again
                // only when signed in.
                if (_appState.IsAuthenticated)
                {
                    Dispatcher.Invoke(() =>
                    {
                        _ = _container.LoadProjectsAsync();
                        _experts.Reset();
                        _ = _experts.LoadExpertsAsync();
                    });
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        _container.Projects.Clear();
                        _experts.Reset();
                    });
                }
            }
        }

        /// <summary>
        /// Fills the footer card and, through UpdateUsageMenuRow, the avatar menu's usage row from
        /// the current stats.
        /// </summary>
        private void UpdateUsageCard()
        {
            var stats = _appState.TokenStats;
            // Brushes are looked up by key at call time, which is why theme changes re-run this
            // method.
            var secondary = (Brush)Application.Current.Resources["TextSecondaryBrush"];
            var primary = (Brush)Application.Current.Resources["TextPrimaryBrush"];
            var danger = (Brush)Application.Current.Resources["DestructiveBrush"];
            UpdateUsageMenuRow(stats, secondary, primary);

            // No stats yet: neutral placeholder values in the secondary color.
            if (stats == null)
            {
                UsageCardLabel.Text = "今日剩余";
                UsageCardValue.Text = "—";
                UsageCardLabel.Foreground = secondary;
                UsageCardValue.Foreground = secondary;
                UsageCardIcon.Foreground = secondary;
                UsageBtn.ToolTip = "用量";
                return;
            }

            // Precedence is insufficient balance, then daily limit, then unallocated, then plain
            // usage; only the first matching case shows.
            bool insufficient = !stats.IsSufficient;
            string label, value;
            if (insufficient)
            {
                label = "公司余额";
                value = "不足";
            }
            else if (stats.HasDailyLimit)
            {
                label = "今日剩余";
                // The server's remaining value is used when present, otherwise limit minus used
                // clamped at zero; for example limit 10000 and used 12500 gives max(0, -2500) = 0,
                // shown as 0.
                int remain = stats.DailyForceRemaining
                    ?? Math.Max(0, stats.DailyForceLimit.GetValueOrDefault() - stats.TodayForceUsed);
                // N0 formats with the current culture's group separators and no decimals, for
                // example 8500 as 8,500.
                value = remain.ToString("N0");
            }
            else if (stats.IsUnallocated)
            {
                // 未分配额度时不显示 0，避免读成「剩余 0 已耗光」。
                label = "当日额度";
                value = "未分配";
            }
            else
            {
                label = "今日已用";
                value = stats.TodayForceUsed.ToString("N0");
            }

            UsageCardLabel.Text = label;
            UsageCardValue.Text = value;
            // Only the insufficient case switches the card to the destructive color.
            UsageCardLabel.Foreground = insufficient ? danger : secondary;
            UsageCardValue.Foreground = insufficient ? danger : secondary;
            UsageCardIcon.Foreground = insufficient ? danger : secondary;
            UsageBtn.ToolTip = insufficient ? "公司余额不足，请充值" : "用量";
        }

        /// <summary>
        /// The menu row ignores IsSufficient and shows the limit, unallocated or plain usage case;
        /// only the unallocated case keeps the value in the secondary color.
        /// </summary>
        private void UpdateUsageMenuRow(TokenUsageStats stats, Brush secondary, Brush primary)
        {
            if (stats == null)
            {
                MenuUsageLabel.Text = "当日原力限额";
                MenuUsageValue.Text = "加载中…";
                MenuUsageValue.Foreground = secondary;
                return;
            }

            MenuUsageValue.Foreground = primary;
            if (stats.HasDailyLimit)
            {
                int remain = stats.DailyForceRemaining
                    ?? Math.Max(0, stats.DailyForceLimit.GetValueOrDefault() - stats.TodayForceUsed);
                MenuUsageLabel.Text = "当日原力限额";
                MenuUsageValue.Text = $"{remain:N0} 可用";
            }
            else if (stats.IsUnallocated)
            {
                MenuUsageLabel.Text = "当日原力限额";
                MenuUsageValue.Text = "未分配额度";
                MenuUsageValue.Foreground = secondary;
            }
            else
            {
                MenuUsageLabel.Text = "当日原力";
                MenuUsageValue.Text = $"今日已用 {stats.TodayForceUsed:N0} · 不限额";
            }
        }

        private void UpdateUserDisplay()
        {
            // A placeholder name is used when there is no user name, and the avatar initial comes
            // from whichever name is shown.
            string name = string.IsNullOrEmpty(_appState.UserName) ? "未登录" : _appState.UserName;
            FooterUserName.Text = name;
            AvatarInitial.Text = string.IsNullOrEmpty(name) ? "U" : name.Substring(0, 1).ToUpper();

            string? tenant = _appState.TenantName;
            FooterTenant.Text = tenant ?? "";
            FooterTenant.Visibility = string.IsNullOrEmpty(tenant) ? Visibility.Collapsed : Visibility.Visible;

            // The menu uses a different fallback name than the footer.
            MenuUserName.Text = string.IsNullOrEmpty(_appState.UserName) ? "用户" : _appState.UserName;
            MenuTenant.Text = tenant ?? "";
            MenuTenant.Visibility = string.IsNullOrEmpty(tenant) ? Visibility.Collapsed : Visibility.Visible;

            // Runs after the initial is set, because UpdateAvatarPhoto copies AvatarInitial.Text
            // into the menu avatar.
            UpdateAvatarPhoto();
        }

        /// <summary>头像缓存更新（可能来自后台线程）→ 经 Dispatcher 同步两处头像。</summary>
        private void OnAvatarCacheUpdated()
            => Dispatcher.BeginInvoke(UpdateAvatarPhoto);

        /// <summary>切团队后经 Dispatcher 刷新头像。Unloaded 时退订。</summary>
        private void OnTenantCodeChanged() => Dispatcher.BeginInvoke(UpdateAvatarPhoto);

        /// <summary>有头像则挂图（左栏 34px）+ 弹层头像图换头像；否则首字母。文件缺失静默回退。</summary>
        private void UpdateAvatarPhoto()
        {
            // Asks for a 34-pixel thumbnail for the current tenant code; null falls back to the
            // initials.
            var img = ConfigManager.AvatarThumbnail(_config.TenantCode, 34);
            // Keeps the menu initial in step even when a photo is shown.
            MenuAvatarInitial.Text = AvatarInitial.Text;
            // The footer and menu avatars always switch together between photo and initial.
            if (img != null)
            {
                AvatarPhotoBrush.ImageSource = img;
                AvatarPhotoHost.Visibility = Visibility.Visible;
                AvatarInitial.Visibility = Visibility.Collapsed;
                MenuAvatarPhotoBrush.ImageSource = img;
                MenuAvatarPhotoHost.Visibility = Visibility.Visible;
                MenuAvatarInitial.Visibility = Visibility.Collapsed;
            }
            else
            {
                AvatarPhotoHost.Visibility = Visibility.Collapsed;
                AvatarInitial.Visibility = Visibility.Visible;
                MenuAvatarPhotoHost.Visibility = Visibility.Collapsed;
                MenuAvatarInitial.Visibility = Visibility.Visible;
            }
        }

        /// <summary>MainWindow 设置固定按钮是否显示及当前是否已固定。</summary>
        public void SetRailPin(bool show, bool pinned)
        {
            // Both values are stored so a later compact-mode switch can redraw the pin buttons.
            _railPinShown = show;
            _railPinned = pinned;
            UpdateRailPinVisuals();
        }

        private void RailPin_Click(object sender, RoutedEventArgs e)
            => RailPinToggleRequested?.Invoke(this, EventArgs.Empty);

        private void UpdateRailPinVisuals()
        {
            bool compact = IsCompact;
            // The header button belongs to the expanded layout and the rail button to the compact
            // one, so at most one is visible.
            RailPinHeaderBtn.Visibility = _railPinShown && !compact ? Visibility.Visible : Visibility.Collapsed;
            RailPinBtn.Visibility = _railPinShown && compact ? Visibility.Visible : Visibility.Collapsed;

            // 两个固定按钮同步提示文案与配色
            string tip = _railPinned ? "取消固定：预览面板开着时侧栏自动收成图标条" : "固定侧栏：预览面板开着时也保持展开";
            string accessibility = _railPinned ? "取消固定侧栏" : "固定侧栏";
            // Both buttons get the same tooltip, accessible name and color, so switching modes
            // shows a consistent pinned state.
            foreach (var (btn, icon) in new[] { (RailPinHeaderBtn, RailPinHeaderIcon), (RailPinBtn, RailPinIcon) })
            {
                btn.ToolTip = tip;
                System.Windows.Automation.AutomationProperties.SetName(btn, accessibility);
                icon.SetResourceReference(TextBlock.ForegroundProperty,
                    _railPinned ? "SbBrandBrush" : "TextSecondaryBrush");
            }
        }

        /// <summary>
        /// Static callback required by the property metadata; it forwards the new value to the
        /// instance.
        /// </summary>
        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AppSidebarControl c)
                c.ApplyCompactLayout((bool)e.NewValue);
        }

        /// <summary>
        /// Compact mode hides the scrolling area, the conversation header and the name panel, and
        /// stacks the footer vertically: settings group in row 1, avatar in row 2, centered.
        /// </summary>
        private void ApplyCompactLayout(bool compact)
        {
            var vis = compact ? Visibility.Collapsed : Visibility.Visible;

            SbScroll.Visibility = vis;
            ConvHeaderPanel.Visibility = vis;
            FooterNamePanel.Visibility = vis;

            // The usage entry also depends on the feature flag, so it is recomputed rather than
            // set to vis.
            UpdateUsageEntryVisibility();
            FooterSettingsDivider.Visibility = vis;
            // Uses the remembered flag so a pending upgrade reappears when leaving compact mode.
            UpgradeEntryBtn.Visibility = _upgradeEntryWanted && !compact ? Visibility.Visible : Visibility.Collapsed;

            FooterBorder.Padding = compact ? new Thickness(0, 8, 0, 12) : new Thickness(12, 10, 12, 10);
            FooterGrid.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;

            Grid.SetRow(FooterSettingsGroup, compact ? 1 : 0);
            Grid.SetColumn(FooterSettingsGroup, compact ? 0 : 3);
            FooterSettingsGroup.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            FooterSettingsGroup.Margin = compact ? new Thickness(0, 0, 0, 6) : new Thickness(0);

            Grid.SetRow(AvatarBtn, compact ? 2 : 0);
            AvatarBtn.Margin = compact ? new Thickness(0) : new Thickness(0, 0, 10, 0);

            // The pin buttons swap between header and rail placement with the mode.
            UpdateRailPinVisuals();
        }

        /// <summary>
        /// Visible only when the usage feature is enabled and the layout is expanded.
        /// </summary>
        private void UpdateUsageEntryVisibility()
            => UsageBtn.Visibility = _usageEntryEnabled && !IsCompact
                ? Visibility.Visible
                : Visibility.Collapsed;
    }
}
