/*
 * Shows the experts from ExpertService in a list; picking one builds a new session-list panel for
 * that expert in the detail area. The detail panel's SessionSelected and SessionCreated events are
 * re-raised from this control, and the panel's ExpertGone event resets the view to the empty
 * state. Service events are handed to the UI thread with Dispatcher.Invoke. Each sync updates the
 * count, the empty hint and the refresh button, and clears the selection if the selected expert is
 * no longer in the list. A card's new-session button creates a conversation directly, without
 * changing the selection.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 我的专家聚合主区：左栏 = 专家列表，右栏 = 选中专家的会话列表（ExpertSessionListControl）。
    /// 子控件在本控件内自建实例；SessionSelected / SessionCreated 再向上冒泡给宿主。
    /// </summary>
    public partial class MyExpertsCenterControl : UserControl
    {
        private readonly ExpertService _experts;
        private readonly ConversationService _conv;
        /// <summary>
        /// True while SelectExpert sets PaneList.SelectedItem, so that the SelectionChanged it
        /// triggers does not build a second detail panel.
        /// </summary>
        private bool _suppress;
        /// <summary>
        /// Id of the expert shown in the detail area, or null when the empty state is shown.
        /// </summary>
        private string? _selectedId;

        public event EventHandler<Conversation>? SessionSelected;
        public event EventHandler<Conversation>? SessionCreated;

        public string? SelectedExpertId => _selectedId;

        public MyExpertsCenterControl(ExpertService experts, ConversationService conv)
        {
            _experts = experts;
            _conv = conv;

            InitializeComponent();
            PaneList.ItemsSource = _experts.Experts;

            // Subscribed here and again in Loaded, where each handler is removed before it is
            // added, so the handlers stay attached once rather than twice when the control loads
            // after being built.
            _experts.ExpertsChanged += OnExpertsChanged;
            _experts.PropertyChanged += OnServiceChanged;

            // Unloaded 就地退订；Loaded 里再退订一次+订阅，兜底异常场景。
            Loaded += (_, _) => { _experts.ExpertsChanged -= OnExpertsChanged; _experts.ExpertsChanged += OnExpertsChanged; _experts.PropertyChanged -= OnServiceChanged; _experts.PropertyChanged += OnServiceChanged; _ = _experts.LoadExpertsAsync(2); SyncAfterListChanged(); };
            Unloaded += (_, _) => { _experts.ExpertsChanged -= OnExpertsChanged; _experts.PropertyChanged -= OnServiceChanged; };

            // Syncing here lets the count, empty hint and refresh button reflect the list before
            // Loaded runs.
            SyncAfterListChanged();
        }

        // ---------- 选中控制 ----------

        /// <summary>外部可选择某专家（测试 / 宿主）；无效专家也优雅显示空态。</summary>
        public void SelectExpert(string? expertId)
        {
            // A null or unknown id leads to a null expert, which ShowDetail shows as the empty
            // state.
            var ex = expertId == null
                ? null
                : _experts.Experts.FirstOrDefault(x => x.ExpertId == expertId);

            _suppress = true;
            PaneList.SelectedItem = ex;
            _suppress = false;
            ShowDetail(ex);
        }

        // ---------- 事件处理 ----------

        private void PaneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            // Clearing the selection does nothing here; the empty state comes from
            // SyncAfterListChanged or SelectExpert(null).
            if (PaneList.SelectedItem is Expert ex) ShowDetail(ex);
        }

        private void ShowDetail(Expert? ex)
        {
            _selectedId = ex?.ExpertId;
            if (ex == null)
            {
                DetailHost.Content = null;
                DetailHost.Visibility = Visibility.Collapsed;
                DetailEmpty.Visibility = Visibility.Visible;
                return;
            }

            // A new panel is built on every call, even when the same expert is picked again;
            // assigning Content below replaces the previous panel.
            var detail = new ExpertSessionListControl(_experts, _conv, ex);
            detail.SessionSelected += (_, c) => SessionSelected?.Invoke(this, c);
            detail.SessionCreated += (_, c) => SessionCreated?.Invoke(this, c);
            // 专家在详情打开期间被删除 → 优雅降级到空态，避免继续显示僵死的详情。
            detail.ExpertGone += (_, _) => Dispatcher.Invoke(() => SelectExpert(null));

            DetailHost.Content = detail;
            DetailHost.Visibility = Visibility.Visible;
            DetailEmpty.Visibility = Visibility.Collapsed;
        }

        private void OnExpertsChanged(object? s, EventArgs e)
        {
            // Invoke runs the sync on the UI thread and blocks the thread that raised the event
            // until it finishes.
            Dispatcher.Invoke(SyncAfterListChanged);
        }

        private void OnServiceChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsLoading changes matter here; the button stays disabled while a load is
            // running.
            if (e.PropertyName == nameof(ExpertService.IsLoading))
                Dispatcher.Invoke(() => RefreshBtn.IsEnabled = !_experts.IsLoading);
        }

        private void SyncAfterListChanged()
        {
            var n = _experts.Experts.Count;
            // A count of zero shows blank text instead of "0".
            CountText.Text = n > 0 ? n.ToString() : "";
            EmptyHint.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshBtn.IsEnabled = !_experts.IsLoading;

            // 选中项被删后 PaneList.SelectedItem 被清空，这里同步右栏并把 _selectedId 归空。
            if (_selectedId != null && _experts.Experts.All(x => x.ExpertId != _selectedId))
                SelectExpert(null);
        }

        // ---------- 按钮 ----------

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // 手动刷新。
            _ = _experts.LoadExpertsAsync(2);
        }

        /// <summary>卡片内「＋ 新对话」直通：用该专家的 ExpertId 直接创建会话，不先切换当前专家。</summary>
        private void ExpertNewSession_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the Expert bound to its card; any other sender is
            // ignored.
            if (sender is not FrameworkElement fe || fe.DataContext is not Expert ex) return;
            e.Handled = true; // 不冒泡到卡片的 MouseDown（避免同时切到该专家）
            // Fire and forget; the conversation is created in the background.
            _ = NewSessionWith(ex);
        }

        private async Task NewSessionWith(Expert expert)
        {
            var convo = await _conv.CreateConversationAsync(null, expert.ExpertId, null);
            // A null result raises no event.
            if (convo != null) SessionCreated?.Invoke(this, convo);
        }
    }
}
