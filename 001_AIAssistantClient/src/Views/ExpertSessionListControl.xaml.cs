/*
 * Shows one expert's conversations, newest first, and lets the user open, rename or create them.
 * Each load takes a generation number, and results reach the list only on the UI thread and only
 * if no newer load has started. On Loaded the control subscribes once to catalog changes and
 * reloads, and on Unloaded it unsubscribes. A tenant change triggers a reload, and a catalog
 * reload that drops this expert raises ExpertGone. Selection and creation are passed to the outer
 * view through events, while renames go through ConversationService followed by a quiet reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 专家页 L2：单个专家的会话列表。
    /// 选中会话后通过 SessionSelected 告诉外层，外层把中栏切到聊天。
    /// </summary>
    public partial class ExpertSessionListControl : UserControl
    {
        private readonly ExpertService _experts;
        private readonly ConversationService _conv;
        private readonly Expert _expert;

        // 会话拉取版本号：防止用户连点专家/切换时，旧请求的结果覆盖了新请求的
        private int _loadGeneration;
        // 防止"新会话"按钮被连点重复创建
        private bool _isCreatingSession;
        // 防止 Commit→LostFocus→再次 Commit 重入
        private bool _isCommitting;
        // 订阅守卫：Loaded/Unloaded 在节点切换时会多次触发，配对退订防 += 叠加致处理器只增不减
        private bool _subscribed;
        // "该专家已不可用"只通知一次（防 LoadedGeneration 反复推进时刷屏）
        private bool _goneNotified;

        public event EventHandler<Conversation>? SessionSelected;
        public event EventHandler<Conversation>? SessionCreated;
        /// <summary>此专家已不在最新目录——外层应收回到专家首页并隐藏节点。</summary>
        public event EventHandler? ExpertGone;

        /// <summary>本控件所属专家的 ID。</summary>
        public string ExpertId => _expert.ExpertId;

        /// <param name="expertSvc">专家业务层（拉会话/加载目录变化通知）</param>
        /// <param name="conv">会话业务层（读写会话、切换会话）</param>
        /// <param name="expert">当前专家</param>
        public ExpertSessionListControl(
            ExpertService expertSvc, ConversationService conv, Expert expert)
        {
            _experts = expertSvc;
            _conv = conv;
            _expert = expert;
            InitializeComponent();

            var name = string.IsNullOrWhiteSpace(_expert.Name) ? "专家" : _expert.Name.Trim();
            ExpertNameText.Text = name;
            ExpertGlyphText.Text = _expert.Glyph;
            EmptyGlyphText.Text = _expert.Glyph;
            EmptyHintText.Text = "点上面「新会话」，把要决策的问题抛给" + name;

            // 高敏专家：专家名旁挂一个小盾
            SensitivityBadge.Text = Expert.SensitivityGlyph;
            SensitivityBadge.Visibility = _expert.IsHighSensitivity ? Visibility.Visible : Visibility.Collapsed;

            // 专家简介：副标题里的一行小字；为空隐藏
            var desc = (_expert.Description ?? "").Trim();
            ExpertDescText.Text = desc;
            ExpertDescText.Visibility = desc.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            ShowLoading();   // 加载的同时显示转菊，数据到了再切换

            // Loaded can fire many times, so the subscription is guarded, but every Loaded still
            // reloads the list.
            Loaded += (_, _) =>
            {
                if (!_subscribed)
                {
                    // 监听目录变化：换了一批可见专家时，已开的 L2 就该被收回
                    _experts.PropertyChanged += OnExpertServiceChanged;
                    _subscribed = true;
                }
                _ = ReloadAsync();
            };
            Unloaded += (_, _) =>
            {
                if (!_subscribed) return;
                _experts.PropertyChanged -= OnExpertServiceChanged;
                _subscribed = false;
            };
        }

        // 目录事件回到 UI 线程再动手
        private void OnExpertServiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A tenant change reloads the list. A catalog reload only checks whether this expert
            // is still listed.
            if (e.PropertyName == nameof(ExpertService.TenantGeneration))
                Application.Current?.Dispatcher.BeginInvoke(() => _ = ReloadAsync());
            else if (e.PropertyName == nameof(ExpertService.LoadedGeneration))
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // 该专家还在 → 什么都不用做
                    if (_experts.Experts.Any(x => x.ExpertId == _expert.ExpertId)) return;
                    // The alert shows at most once per control, but ExpertGone is raised on every
                    // catalog reload in which the expert is missing.
                    if (!_goneNotified)
                    {
                        _goneNotified = true;
                        ShowAlert("该专家在当前团队已不可用。", "专家已不可用");
                    }
                    ExpertGone?.Invoke(this, EventArgs.Empty);
                });
        }

        private async Task ReloadAsync(bool showLoading = true)
        {
            // The counter is bumped before the await, so later calls claim newer numbers and
            // supersede this one.
            var gen = ++_loadGeneration;
            if (showLoading) ShowLoading();
            var sessions = await _experts.LoadExpertSessionsAsync(_expert.ExpertId);
            ApplySessions(gen, sessions);
        }

        // null = 请求失败/取消（保留当前列表，关掉加载圈）
        private void ApplySessions(int gen, List<Conversation>? sessions)
        {
            var disp = Application.Current?.Dispatcher;
            if (disp == null) return;
            // Calls from another thread re-enter this method on the UI thread, carrying the same
            // gen and list.
            if (!disp.CheckAccess())
            {
                disp.BeginInvoke(() => ApplySessions(gen, sessions));
                return;
            }
            // A newer load has started since this one began, so its result is ignored.
            if (gen != _loadGeneration) return;

            // On failure, the previous rows stay visible if there were any, and the empty state is
            // shown otherwise.
            if (sessions == null)
            {
                L2Loading.Visibility = Visibility.Collapsed;
                if (L2List.ItemsSource is System.Collections.IEnumerable cur &&
                    cur.Cast<object?>().Any())
                    ListArea.Visibility = Visibility.Visible;
                else
                    L2EmptyState.Visibility = Visibility.Visible;
                return;
            }

            // Rows are wrapped view models sorted by UpdatedAt descending, so the most recently
            // updated conversation comes first.
            var rows = sessions.OrderByDescending(c => c.UpdatedAt).Select(c => new ConvRowVm(c)).ToList();
            L2List.ItemsSource = rows;
            L2Loading.Visibility = Visibility.Collapsed;
            ListArea.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            L2EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AppLogger.Info("ExpertL2", "专家会话列表重拉", new Dictionary<string, string>
            {
                ["expert"] = _expert.ExpertId, ["count"] = rows.Count.ToString(),
            });
        }

        private void ShowLoading()
        {
            L2Loading.Visibility = Visibility.Visible;
            ListArea.Visibility = Visibility.Collapsed;
            L2EmptyState.Visibility = Visibility.Collapsed;
        }

        // ---- 会话选中 / 右键重命名 ----

        private void L2List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (L2List.SelectedItem is not ConvRowVm row) return;
            var conv = row.Conv;
            // The conversation is made current before the outer view is told, so the switch
            // happens before the middle column changes.
            _conv.SwitchConversation(conv, null);
            SessionSelected?.Invoke(this, conv);
        }

        private void L2List_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Maps the clicked element to its ListBoxItem. A right-click outside any row returns
            // early and opens no menu.
            var item = ItemsControl.ContainerFromElement(L2List, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is not ConvRowVm vm) return;
            e.Handled = true;

            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse, PlacementTarget = L2List };
            var rename = new MenuItem { Header = "重命名" };
            rename.Click += (_, _) => StartEdit(vm);
            menu.Items.Add(rename);
            menu.IsOpen = true;
        }

        private void StartEdit(ConvRowVm vm)
        {
            // Ends editing on every other row first, so only one row is in edit mode at a time.
            if (L2List.ItemsSource is IEnumerable<ConvRowVm> rows)
                foreach (var r in rows) r.IsEditing = false;
            vm.DraftTitle = vm.Conv.Title ?? "";
            vm.IsEditing = true;
        }

        private void EditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.IsVisible)
            {
                // Runs when a row's edit box becomes visible, so the whole title is focused and
                // selected for overtyping.
                tb.Focus();
                tb.SelectAll();
            }
        }

        private void EditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox { DataContext: ConvRowVm vm }) return;
            if (e.Key == Key.Enter) { e.Handled = true; CommitEdit(vm); }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Focusing the list makes the box lose focus. The flag stops that LostFocus from
                // committing, so Escape discards the draft.
                _isCommitting = true;
                try { L2List.Focus(); vm.IsEditing = false; }
                finally { _isCommitting = false; }
            }
        }

        private void EditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox { DataContext: ConvRowVm vm } && vm.IsEditing)
                CommitEdit(vm);
        }

        private async void CommitEdit(ConvRowVm vm)
        {
            // L2List.Focus below causes LostFocus, which calls back in here, and this guard
            // returns that nested call.
            if (_isCommitting) return;
            _isCommitting = true;
            try
            {
                var newName = (vm.DraftTitle ?? "").Trim();
                L2List.Focus();          // 先把 TextBox 脱焦
                vm.IsEditing = false;

                // Example: draft "  Plan " trims to "Plan". If the title is already "Plan",
                // nothing is sent.
                if (newName.Length == 0 || newName == vm.Conv.Title) return;   // 空或没改：直接退出

                // 查重：与组内其他会话比较
                if (L2List.ItemsSource is IEnumerable<ConvRowVm> rows)
                    foreach (var r in rows)
                    {
                        // The comparison is ordinal and case-sensitive. A duplicate title drops
                        // the rename silently and leaves the old title.
                        if (!ReferenceEquals(r, vm) && string.Equals(r.Conv.Title, newName, StringComparison.Ordinal))
                            return;   // 重复名：放弃改名（也不再次进编辑模式，避免无限循环）
                    }

                await _conv.RenameConversationAsync(vm.Conv.Id, newName);
                // The rename is followed by a reload without the spinner, so the list stays
                // visible while it refreshes.
                await ReloadAsync(showLoading: false);   // 静默刷新
            }
            finally { _isCommitting = false; }
        }

        // ---- 点"+"新建会话 ----

        private async void NewSessionTile_Click(object sender, RoutedEventArgs e)
        {
            // The flag plus the disabled tile block a second create while one is still in flight.
            if (_isCreatingSession) return;
            _isCreatingSession = true;
            NewSessionTile.IsEnabled = false;
            TileSpinner.Visibility = Visibility.Visible;
            try
            {
                var conv = await _conv.CreateConversationAsync(null, _expert.ExpertId, null);
                if (conv != null)
                {
                    SessionCreated?.Invoke(this, conv);
                    // The reload runs only while the control is attached to a presentation source.
                    // When it is reattached, Loaded reloads anyway.
                    if (PresentationSource.FromVisual(this) != null)
                        _ = ReloadAsync();
                    return;
                }
                // 创建失败：提示用户可能是权限变动
                var name = string.IsNullOrWhiteSpace(_expert.Name) ? "这位专家" : _expert.Name.Trim();
                ShowAlert(
                    "没能和「" + name + "」建起新会话，可能是你对这位专家的使用权限刚被调整。"
                    + "请稍后重试，或刷新左栏的「我的专家」看看它还在不在。",
                    "新建会话失败");
            }
            finally
            {
                _isCreatingSession = false;
                NewSessionTile.IsEnabled = true;
                TileSpinner.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowAlert(string message, string caption)
        {
            // The alert is owned by the containing window when there is one, and is shown unowned
            // otherwise.
            var window = Window.GetWindow(this);
            if (window != null) MessageBox.Show(window, message, caption,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            else MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
