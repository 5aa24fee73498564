/*
 * Shows the sessions of one project as a list, newest first, in the list view L2List. Cached
 * sessions are drawn at once and then replaced by the loaded ones, and generation counters throw
 * away async results that have been overtaken. While the control is loaded it listens to the chat
 * service so that rows can flag the sessions that are streaming. A right-click opens an inline
 * rename, where a shared flag stops Enter, Escape and LostFocus from committing twice. The
 * remaining handlers create a session, count and show project files, open the memory dialog and
 * open the folder in the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 导出二级页:只展示某个项目文件夹下的会话。
    /// 点击会话 → 切换并通知导出窗体切到聊天主页。
    /// 右键会话 → 重命名。
    /// </summary>
    public partial class ProjectSessionListControl : UserControl
    {
        private readonly ContainerService _container;
        private readonly ConversationService _conv;
        private readonly AppState _appState;
        private readonly WebSocketChatService _chat;
        private readonly Project _project;
        private ProjectFilesPopupHost _filesPopup;
        /// <summary>
        /// Each ReloadAsync call bumps this counter, and a load result is drawn only if no newer
        /// reload has started since.
        /// </summary>
        private int _loadGeneration;
        private bool _isCreatingSession;
        /// <summary>
        /// True while a rename commits or Escape cancels. Both paths move focus to L2List, which
        /// raises LostFocus on the edit box, and this flag makes that handler return without
        /// committing again.
        /// </summary>
        private bool _isCommitting;
        /// <summary>
        /// Loaded can fire more than once, so this flag keeps a single subscription. Unloaded drops
        /// it so the chat service's event no longer references this control.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Bumped for each background file scan, and a scan result is applied only if its captured
        /// value still matches.
        /// </summary>
        private int _filesGeneration;

        public event EventHandler<Conversation> SessionSelected;

        /// <summary>
        /// 新会话创建成功，导出窗体切到聊天。
        /// </summary>
        public event EventHandler<Conversation> SessionCreated;

        public ProjectSessionListControl(
            ContainerService container,
            ConversationService conv,
            AppState appState,
            WebSocketChatService chat,
            Project project)
        {
            _container = container;
            _conv = conv;
            _appState = appState;
            _chat = chat;
            _project = project;

            InitializeComponent();

            ProjectMemoryIconHost.Content = SvgIcon.Build(
                "brain",
                (Brush)FindResource("AccentBrush"),
                12);

            ProjectFilesIconHost.Content = SvgIcon.Build(
                "project-files",
                (Brush)FindResource("TextSecondaryBrush"),
                12);

            ProjectNameText.Text = string.IsNullOrEmpty(_project.Name) ? "项目" : _project.Name;
            ProjectPathText.Text = _project.FolderPath ?? "";
            ProjectPathRow.Visibility = string.IsNullOrEmpty(_project.FolderPath)
                ? Visibility.Collapsed
                : Visibility.Visible;

            // 底部 pill 显示项目文件总数：缓存命中立即显示，否则后台扫描后回填。
            LoadFilesCount();

            // Loaded re-subscribes and reloads, so a control that is shown again refreshes its
            // list.
            Loaded += (_, _) =>
            {
                if (!_subscribed)
                {
                    _chat.PropertyChanged += OnChatPropertyChanged;
                    _subscribed = true;
                }
                _ = ReloadAsync();
            };
            Unloaded += (_, _) =>
            {
                if (!_subscribed) return;
                _chat.PropertyChanged -= OnChatPropertyChanged;
                _subscribed = false;
            };
        }

        /// <summary>
        /// 底部「{项目名}文件夹」pill 的右侧数量：项目文件总数。
        /// 缓存命中即出数；未命中则在后台扫描，完成后回填（期间被新请求顶掉则丢弃结果）。
        /// 0 = 图标徽章不显示；> 0 = 显示数量。
        /// </summary>
        private void LoadFilesCount()
        {
            var folder = _project.FolderPath;
            if (string.IsNullOrEmpty(folder)) return;
            if (ProjectFilesScanner.TryGetCached(folder, out var scan)) { ApplyFilesCount(scan.Total); return; }
            // The continuation runs on the UI synchronization context, which is captured here on
            // the UI thread, so ApplyFilesCount can touch controls safely.
            var gen = ++_filesGeneration;
            _ = Task.Run(() => ProjectFilesScanner.Load(folder, false))
                .ContinueWith(t =>
                {
                    // A faulted scan leaves the pill as it is, and the check avoids reading
                    // t.Result, which would throw.
                    if (gen != _filesGeneration || t.IsFaulted) return;
                    ApplyFilesCount(t.Result.Total);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ApplyFilesCount(int total)
        {
            // A total of 0 still sets the text to "0", but the chip is collapsed.
            FilesPillCountText.Text = total.ToString();
            FilesPillCountChip.Visibility = total > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void OnChatPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to the streaming set matter. Existing rows are updated in place rather
            // than rebuilt, so selection and edit state survive.
            if (e.PropertyName != nameof(WebSocketChatService.StreamingSessionIds)) return;
            if (L2List.ItemsSource is not IEnumerable<ConvRowVm> rows) return;
            foreach (var vm in rows)
                vm.IsRunning = _chat.StreamingSessionIds.Contains(vm.Conv.Id);
        }

        private async Task ReloadAsync()
        {
            // 先用缓存铺屏，再等加载结果。
            var gen = ++_loadGeneration;
            // When there is no cache (null), nothing is drawn until the load finishes.
            var cached = _container.CachedProjectSessions(_project.Id);
            if (cached != null)
            {
                RenderSessions(cached);
                AppLogger.Info("ProjectL2", "项目会话列表缓存铺屏", new Dictionary<string, string>
                {
                    ["container"] = _project.Id,
                    ["count"] = cached.Count.ToString()
                });
            }

            var sessions = await _container.LoadProjectSessionsAsync(_project.Id);
            // Example: reload A takes gen 1 and reload B takes gen 2. When A's await returns,
            // _loadGeneration is 2, so A's result is dropped.
            if (gen != _loadGeneration) return;
            if (sessions == null) return; // 加载失败 —— 保留缓存，不产空列表

            RenderSessions(sessions);
        }

        private void RenderSessions(List<Conversation> sessions)
        {
            // IsRunning is seeded from the current streaming set. Later changes arrive through
            // OnChatPropertyChanged.
            var rows = sessions
                .OrderByDescending(c => c.UpdatedAt)
                .Select(c => new ConvRowVm(c) { IsRunning = _chat.StreamingSessionIds.Contains(c.Id) })
                .ToList();

            // A new ItemsSource means new row objects, so any open rename editor is discarded.
            L2List.ItemsSource = rows;
            L2EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void L2List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (L2List.SelectedItem is not ConvRowVm vm) return;
            var conv = vm.Conv;

            _conv.SwitchConversation(conv, null);

            SessionSelected?.Invoke(this, conv);
        }

        private void L2List_RightClick(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem. A click
            // on empty list space yields null and does nothing.
            var item = ItemsControl.ContainerFromElement(L2List, (DependencyObject)e.OriginalSource) as ListBoxItem;
            if (item?.DataContext is not ConvRowVm vm) return;

            // Marking the event handled stops it from routing further once a row menu is shown.
            e.Handled = true;

            var menu = new ContextMenu { Placement = PlacementMode.Mouse, PlacementTarget = L2List };

            var rename = new MenuItem { Header = "重命名" };
            rename.Click += (_, _) => StartEdit(vm);
            menu.Items.Add(rename);

            menu.IsOpen = true;
        }

        private void StartEdit(ConvRowVm vm)
        {
            // Only one row edits at a time: every other editor is closed first.
            if (L2List.ItemsSource is IEnumerable<ConvRowVm> all)
                foreach (var row in all)
                    row.IsEditing = false;

            // The draft starts from the current title, with null shown as empty text.
            vm.DraftTitle = vm.Conv.Title ?? "";
            vm.IsEditing = true;
        }

        private void EditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The editor grabs focus and selects all text as soon as it becomes visible, so typing
            // replaces the old title.
            if (sender is TextBox tb && tb.IsVisible)
            {
                tb.Focus();
                tb.SelectAll();
            }
        }

        private void EditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (tb.DataContext is not ConvRowVm vm) return;

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitEdit(vm);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape discards the draft. The flag swallows the LostFocus raised when focus
                // moves to L2List.
                _isCommitting = true;
                try
                {
                    L2List.Focus();
                    vm.IsEditing = false;
                }
                finally { _isCommitting = false; }
            }
        }

        private void EditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isCommitting) return;
            if (sender is not TextBox tb) return;
            if (tb.DataContext is not ConvRowVm vm) return;
            // Skips boxes whose row is no longer editing, for example after Enter already
            // committed.
            if (!vm.IsEditing) return;

            CommitEdit(vm);
        }

        private async void CommitEdit(ConvRowVm vm)
        {
            // Reentrancy guard. It stays set across both awaits below, so further commits are
            // ignored until the rename and reload finish.
            if (_isCommitting) return;
            _isCommitting = true;
            try
            {
                var newTitle = (vm.DraftTitle ?? "").Trim();

                // Focus moves away before the editor closes. The LostFocus this raises is ignored
                // because the flag is already set.
                L2List.Focus();
                vm.IsEditing = false;

                // An empty or unchanged title closes the editor without calling the service.
                if (newTitle.Length == 0) return;
                if (newTitle == vm.Conv.Title) return;

                // A title that another row already uses (ordinal, case-sensitive) cancels
                // silently. For example, "Notes" blocks "Notes" but allows "notes".
                if (L2List.ItemsSource is IEnumerable<ConvRowVm> all)
                    foreach (var row in all)
                        if (!ReferenceEquals(row, vm)
                         && string.Equals(row.Conv.Title, newTitle, StringComparison.Ordinal))
                            return;

                // After a rename the list is reloaded, so order and title come from the service.
                await _conv.RenameConversationAsync(vm.Conv.Id, newTitle);
                await ReloadAsync();
            }
            finally { _isCommitting = false; }
        }

        private async void NewSessionTile_Click(object sender, RoutedEventArgs e)
        {
            // Guards against double clicks. The tile stays disabled and the spinner visible until
            // the finally block resets them.
            if (_isCreatingSession) return;
            _isCreatingSession = true;
            NewSessionTile.IsEnabled = false;
            TileSpinner.Visibility = Visibility.Visible;
            try
            {
                var conv = await _conv.CreateConversationAsync(_project.Id, null, null);
                // A null result raises no event and leaves the list unchanged.
                if (conv != null)
                {
                    SessionCreated?.Invoke(this, conv);
                    // Not awaited, so the tile is re-enabled before the list refresh completes.
                    _ = ReloadAsync(); // 后台刷新列表，不阻塞
                }
            }
            finally
            {
                _isCreatingSession = false;
                NewSessionTile.IsEnabled = true;
                TileSpinner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 点「文件夹」大按钮：本地目录树弹窗。
        /// </summary>
        private void ProjectFiles_Click(object sender, MouseButtonEventArgs e)
        {
            var folder = _project.FolderPath;
            if (string.IsNullOrEmpty(folder))
            {
                _appState.ShowBubble("这个项目还没绑定本机文件夹", BubbleType.Info, 3000);
                return;
            }

            // The popup is created on the first click and reused. Toggle opens or closes it for
            // the folder.
            _filesPopup ??= new ProjectFilesPopupHost(ProjectFilesPill, _appState);
            _filesPopup.Toggle(folder);

            // Toggle 刚展示时若已有缓存，直接补数字
            if (_filesPopup.IsOpen && ProjectFilesScanner.TryGetCached(folder, out var scan))
                ApplyFilesCount(scan.Total);
        }

        /// <summary>
        /// 点「项目记忆」小按钮 → 打开该项目目录的项目记忆对话框。
        /// </summary>
        private void ProjectMemory_Click(object sender, MouseButtonEventArgs e)
        {
            var folder = _project.FolderPath;
            // Unlike the files button, this one also requires the directory to exist on disk.
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;
            ProjectMemoryDialog.Show(Window.GetWindow(this), folder);
        }

        // 文件夹路径 → 资源管理器直达。
        // 没绑定文件夹或目录不存在就啥也不干。
        private void ProjectPath_Click(object sender, MouseButtonEventArgs e)
        {
            var folder = _project.FolderPath;
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;
            try
            {
                // UseShellExecute lets the shell open the folder path with its default handler.
                // Any failure to launch is ignored.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch { }
        }
    }
}
