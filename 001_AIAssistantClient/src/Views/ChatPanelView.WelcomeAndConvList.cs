/*
 * Drives the chat panel's welcome screen, streaming status timer, context back buttons, sidebar
 * and conversation list. State lives in the chat, conversation, expert and app-state services plus
 * a few private flags. The Update* methods read that state and set control visibility, so they
 * must run again after the state changes. While any message streams, a one-second DispatcherTimer
 * advances the first streaming message's status, and the end of a stream triggers a project-file
 * refresh. Suggestion buttons, scenario cards and the draft methods all end by putting text into
 * InputBox, creating a conversation first where needed, and none of them sends it.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WpfPath = System.Windows.Shapes.Path;

namespace AIAssistantClient.Views
{
    public partial class ChatPanelView : UserControl
    {
        // 有消息在流式输出时，用 1 秒的 DispatcherTimer 刷新加载状态文案；流式结束时停止计时并重置阶段跟踪。
        private void UpdateLoadingStatusTimer()
        {
            // This is edge detection: _wasStreamingForFiles holds the previous call's result, so
            // the file refresh below runs once on the streaming-to-idle transition, not on every
            // idle call.
            bool anyStreaming = _chat.Messages.Any(m => m.IsStreaming);

            // 流式结束时刷新一次项目文件
            if (!anyStreaming && _wasStreamingForFiles)
            {
                // 后台下载需要几秒才落盘；用刷新+延迟刷新补全画廊里的本地文件
                RefreshProjectFilesEntry(scheduleGalleryRefreshAfterDownloads: true);
                _previewControlRefreshHook?.Invoke();
            }
            // Saved after the check so the next call compares against this state; saving it
            // earlier would hide the transition.
            _wasStreamingForFiles = anyStreaming;

            if (anyStreaming)
            {
                // The timer is created lazily and then reused, and the Tick handler is attached
                // only here, so it is subscribed once.
                if (_loadingStatusTimer == null)
                {
                    _loadingStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _loadingStatusTimer.Tick += LoadingStatusTimer_Tick;
                }
                // The IsEnabled guard makes repeated calls during a stream leave the running timer
                // alone.
                if (!_loadingStatusTimer.IsEnabled)
                    _loadingStatusTimer.Start();
            }
            else
            {
                // Null-conditional because no timer exists if no stream has started yet; the phase
                // tracker is reset together with the stop, as the Tick handler also does.
                _loadingStatusTimer?.Stop();
                LoadingPhaseTracker.Reset();
            }
        }

        /// <summary>
        /// On each tick, finds the first streaming message in the bound list and advances its
        /// status. When none is streaming any more, the timer stops itself, even if no later call
        /// to UpdateLoadingStatusTimer arrives.
        /// </summary>
        private void LoadingStatusTimer_Tick(object? sender, EventArgs e)
        {
            // Reads MessageList.ItemsSource rather than _chat.Messages; if the list is not bound
            // to a MessageVmCollection, the tick does nothing and the timer keeps running.
            if (MessageList.ItemsSource is not MessageVmCollection msgs) return;
            int idx = -1;
            for (int i = 0; i < msgs.Count; i++)
            {
                if (msgs[i].IsStreaming) { idx = i; break; }
            }
            if (idx < 0)
            {
                _loadingStatusTimer?.Stop();
                LoadingPhaseTracker.Reset();
                return;
            }
            // Only the first streaming message is ticked; with two streaming at once, the later
            // one's status is not advanced.
            msgs[idx].TickStreamingStatus();
        }

        /// <summary>
        /// Recomputes the empty-session overlay, the quick-office row and the welcome identity from
        /// current state; call it again after session, message, container or agent changes.
        /// </summary>
        private void UpdateNoSessionOverlay()
        {
            bool hasSession = _chat.CurrentSessionId != null;
            bool emptyMessages = _chat.Messages.Count == 0;

            // Web 模式或 Excel 会话下不显示占位
            bool isWebMode = _appState.ThirdPanelMode == ThirdPanelMode.Web && _appState.WebPanelInfo != null;
            bool isExcelConv = GetSelectedConv()?.Kind == ConversationKind.Excel;

            // The overlay shows only outside web mode and Excel conversations, and only when there
            // is no session or the session has no messages and is not loading. Example: a session
            // is selected with 0 messages and IsLoadingMessages true, so the overlay collapses and
            // does not flash while history loads.
            NoSessionOverlay.Visibility = !isWebMode && !isExcelConv && (!hasSession || (emptyMessages && !_chat.IsLoadingMessages))
                ? Visibility.Visible
                : Visibility.Collapsed;

            // ── 快捷办公：项目容器或 AI 助手激活时隐藏；否则按三个快捷按钮是否可见决定
            if (!string.IsNullOrEmpty(_appState.ActiveContainerId)
                || !string.IsNullOrEmpty(_appState.ActiveAgentId))
            {
                // A container or agent context hides the quick-office row whatever the three
                // buttons' own visibility is.
                QuickSectionLabel.Visibility = Visibility.Collapsed;
                QuickActionRow.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The three buttons' visibility is set by ApplyFeatureConfig, so this reads the
                // last config applied.
                bool anyVisible = BtnQuickPPT.Visibility == Visibility.Visible
                               || BtnQuickBlueprint.Visibility == Visibility.Visible
                               || BtnQuickTravel.Visibility == Visibility.Visible;
                QuickSectionLabel.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
                QuickActionRow.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            // ── 欢迎页身份：项目容器激活 → 项目卡；AI 助手激活且无项目容器 → 专家卡；都不是 → 通用问候
            string? projectName = ProjectNameForActiveContainer();
            // Project wins over expert: with both ActiveContainerId and ActiveAgentId set, only
            // the project header shows. A container id with no matching project, or one with an
            // empty name, counts as no project, which lets the expert card show instead.
            bool hasProjectSelected = !string.IsNullOrEmpty(projectName);
            bool hasExpertSelected = !hasProjectSelected && !string.IsNullOrEmpty(_appState.ActiveAgentId);

            // The generic greeting parts show exactly when neither card does.
            WelcomeWhaleIcon.Visibility = hasProjectSelected || hasExpertSelected ? Visibility.Collapsed : Visibility.Visible;
            WelcomeGreetingTitle.Visibility = hasProjectSelected || hasExpertSelected ? Visibility.Collapsed : Visibility.Visible;
            WelcomeGreetingSubtitle.Visibility = hasProjectSelected || hasExpertSelected ? Visibility.Collapsed : Visibility.Visible;

            ProjectWelcomeHeader.Visibility = hasProjectSelected ? Visibility.Visible : Visibility.Collapsed;
            // Name and expert content are written only when their header is visible, so a hidden
            // header keeps its earlier values.
            if (hasProjectSelected) WelcomeProjectName.Text = projectName!;
            ExpertWelcomeHeader.Visibility = hasExpertSelected ? Visibility.Visible : Visibility.Collapsed;
            if (hasExpertSelected) ApplyExpertWelcome(ActiveExpert());
            TryLabel.Visibility = hasProjectSelected || hasExpertSelected ? Visibility.Collapsed : Visibility.Visible;
            SuggestionGrid.Visibility = hasProjectSelected || hasExpertSelected ? Visibility.Collapsed : Visibility.Visible;

            // ── 专家场景槽位 / 项目场景槽位：互斥，跟随活跃上下文 ──
            ProjectScenarioPanel.Visibility = hasProjectSelected ? Visibility.Visible : Visibility.Collapsed;
            ExpertScenarioPanel.Visibility = hasExpertSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null for no id, no loaded project with that id, or an empty name, so callers can
        /// treat null as "no project".
        /// </summary>
        private string? ProjectNameForActiveContainer()
        {
            var cid = _appState.ActiveContainerId;
            if (string.IsNullOrEmpty(cid)) return null;
            var match = _container.Projects.FirstOrDefault(p => p.Id == cid);
            return string.IsNullOrEmpty(match?.Name) ? null : match!.Name;
        }

        /// <summary>
        /// Returns null when no agent is active or the id is not in the loaded expert list;
        /// ApplyExpertWelcome accepts that null and falls back to defaults.
        /// </summary>
        private Expert? ActiveExpert()
        {
            var aid = _appState.ActiveAgentId;
            if (string.IsNullOrEmpty(aid)) return null;
            return _experts.Experts.FirstOrDefault(x => x.ExpertId == aid);
        }

        /// <summary>
        /// 专家显示名：远程专家列表中匹配的名字，取不到时为默认「专家」。
        /// </summary>
        public string ExpertDisplayName(string? agentId)
        {
            // The empty id and the not-found or blank-name cases all yield the same default.
            // Example: a listed name " Analyst " returns "Analyst", while a name of only spaces
            // trims to empty and returns the default.
            if (string.IsNullOrEmpty(agentId)) return "专家";

            var fromList = _experts.Experts.FirstOrDefault(x => x.ExpertId == agentId)?.Name?.Trim();
            if (!string.IsNullOrEmpty(fromList)) return fromList!;

            return "专家";
        }

        /// <summary>切到专家视角时替换欢迎页身份：图标、名字、描述与起始建议。</summary>
        private void ApplyExpertWelcome(Expert? expert)
        {
            // glyph：专家自带图标，为空时回退 Segoe MDL2 联系人图标（E716）
            ExpertWelcomeGlyph.Text = expert?.Glyph ?? "\uE716";
            // The name comes from ActiveAgentId, not from expert.Name, so it still resolves to the
            // default label when expert is null.
            ExpertWelcomeName.Text = ExpertDisplayName(_appState.ActiveAgentId);

            // 文案：专家描述 ?? 默认句
            var desc = expert?.Description?.Trim();
            ExpertWelcomeDesc.Text = string.IsNullOrEmpty(desc)
                ? "把要决策的问题交给我，我用专业框架帮你拆解"
                : desc;

            RebuildExpertSuggestions(expert);
        }

        /// <summary>专家欢迎页起始建议。</summary>
        private void RebuildExpertSuggestions(Expert? expert)
        {
            // Resolve gets the session id, the expert id (the active agent when expert is null),
            // the expert's question pool and fixed questions, and FallbackExpertSuggestions. When
            // it reports applied as false, the grid keeps its current buttons.
            var (resolved, applied) = _expertStarters.Resolve(
                _chat.CurrentSessionId,
                expert?.ExpertId ?? _appState.ActiveAgentId,
                expert?.SuggestedQuestionPool,
                expert?.SuggestedQuestions,
                FallbackExpertSuggestions);
            if (!applied) return;

            // Buttons are rebuilt from scratch, and each keeps its text in Content, which
            // Suggestion_Click reads back.
            ExpertSuggestionGrid.Children.Clear();
            // FindResource throws when the key is missing; the "as" cast gives null only when the
            // resource exists but is not a Style.
            var btnStyle = FindResource("SuggestionBtnStyle") as Style;
            foreach (var text in resolved)
            {
                var btn = new Button { Content = text, Style = btnStyle, Margin = new Thickness(3) };
                btn.Click += Suggestion_Click;
                ExpertSuggestionGrid.Children.Add(btn);
            }
        }

        /// <summary>
        /// Raised with the agent id stored on the expert back button; subscribers decide where to
        /// navigate.
        /// </summary>
        public event EventHandler<string>? ExpertBackRequested;

        /// <summary>嵌入宿主接管上下文导航时调用：隐藏本控件自带的「← 专家 / ← 项目」顶栏按钮。</summary>
        public void HideContextBackButtons()
        {
            // The flag makes both Update*BackButton methods return early from now on, so the
            // buttons stay hidden; this file never resets it.
            _contextBackButtonsHidden = true;
            ExpertBackBtn.Visibility = Visibility.Collapsed;
            ExpertBackBtn.Tag = null;
            ProjectBackBtn.Visibility = Visibility.Collapsed;
            ProjectBackBtn.Tag = null;
        }

        // AI 助手激活时显示「← <专家名>」按钮，回到该专家的会话列表
        private void UpdateExpertBackButton()
        {
            // Once the host has taken over navigation, this method leaves the button untouched.
            if (_contextBackButtonsHidden) return;
            var aid = _appState.ActiveAgentId;
            if (string.IsNullOrEmpty(aid))
            {
                ExpertBackBtn.Visibility = Visibility.Collapsed;
                ExpertBackBtn.Tag = null;
                return;
            }
            string name = ExpertDisplayName(aid);
            // The agent id goes into Tag so the click raises the id the button was built for, even
            // if the active agent changes before the click.
            ExpertBackBtn.Tag = aid;
            ExpertBackText.Text = name;
            ExpertBackBtn.ToolTip = "返回" + name + "的会话列表";
            System.Windows.Automation.AutomationProperties.SetName(ExpertBackBtn, "返回" + name); // 无障碍名称
            ExpertBackBtn.Visibility = Visibility.Visible;
        }

        private void ExpertBackBtn_Click(object sender, RoutedEventArgs e)
        {
            // Tag takes priority; ActiveAgentId is used only when Tag is null.
            var agentId = (sender as Button)?.Tag as string ?? _appState.ActiveAgentId;
            if (string.IsNullOrEmpty(agentId)) return;
            ExpertBackRequested?.Invoke(this, agentId!);
        }

        // 项目容器激活时显示「← 项目名」按钮，点击回到该项目的会话列表
        public event EventHandler<string>? ProjectBackRequested;
        private void UpdateProjectBackButton()
        {
            if (_contextBackButtonsHidden) return;
            var cid = _appState.ActiveContainerId;
            if (string.IsNullOrEmpty(cid))
            {
                ProjectBackBtn.Visibility = Visibility.Collapsed;
                ProjectBackBtn.Tag = null;
                return;
            }
            // 项目名 | 兜底「项目」
            string name = ProjectNameForActiveContainer() ?? "项目";
            ProjectBackBtn.Tag = cid;
            ProjectBackText.Text = name;
            ProjectBackBtn.ToolTip = "返回" + name + "的会话列表";
            System.Windows.Automation.AutomationProperties.SetName(ProjectBackBtn, "返回" + name);
            ProjectBackBtn.Visibility = Visibility.Visible;
        }

        private void ProjectBackBtn_Click(object sender, RoutedEventArgs e)
        {
            var cid = (sender as Button)?.Tag as string ?? _appState.ActiveContainerId;
            if (string.IsNullOrEmpty(cid)) return;
            ProjectBackRequested?.Invoke(this, cid!);
        }

        /// <summary>
        /// With no session, the title shows the dimmed app name. A session missing from the
        /// conversation list, or one with an empty title, shows the new-conversation label at full
        /// opacity.
        /// </summary>
        private void UpdateChatTitle()
        {
            string? sid = _chat.CurrentSessionId;
            if (sid == null) { ChatTitleText.Text = "SWork"; ChatTitleText.Opacity = 0.4; return; }
            var conv = _conv.Conversations.FirstOrDefault(c => c.Id == sid);
            ChatTitleText.Text = string.IsNullOrEmpty(conv?.Title) ? "新对话" : conv!.Title;
            ChatTitleText.Opacity = 1.0;
        }

        /// <summary>
        /// Items that are not ConvRowVm, and an empty selection, give null.
        /// </summary>
        private Conversation? GetSelectedConv() => (ConvList.SelectedItem as ConvRowVm)?.Conv;

        private void SelectFirstConversation()
        {
            // Skips items that are not conversation rows; if there are none, the selection is left
            // unchanged.
            for (int i = 0; i < ConvList.Items.Count; i++)
                if (ConvList.Items[i] is ConvRowVm) { ConvList.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Selects the row whose conversation id matches sessionId; if no row matches, falls back
        /// to the first conversation row.
        /// </summary>
        private void RestoreSelection(string sessionId)
        {
            for (int i = 0; i < ConvList.Items.Count; i++)
                if (ConvList.Items[i] is ConvRowVm r && r.Conv.Id == sessionId) { ConvList.SelectedIndex = i; return; }
            SelectFirstConversation();
        }

        /// <summary>
        /// Skipped when there is no user id; a null result keeps the previous TokenStats rather
        /// than clearing them.
        /// </summary>
        private async Task FetchTokenStatsAsync()
        {
            string unionId = _appState.UserUnionId;
            if (string.IsNullOrEmpty(unionId)) return;

            var stats = await _api.GetTokenUsageAsync(unionId);
            if (stats != null)
                _appState.TokenStats = stats;
        }

        /// <summary>由宿主接管侧边栏时调用：隐藏本控件自己的会话侧栏（ViewModel 里的选中会话保持不变）。</summary>
        public void HideInternalSidebar()
        {
            // RestoreSidebarState and BtnToggleSidebar_Click check this flag, so neither of them
            // reopens the sidebar afterwards.
            _internalSidebarHidden = true;
            // Panel width, column width, minimum width and the splitter column are all set to
            // zero, so the grid reserves no space for the hidden panel.
            SidebarPanel.Width = 0;
            SidebarPanel.Visibility = Visibility.Collapsed;
            SidebarColumn.Width = new System.Windows.GridLength(0);
            SidebarColumn.MinWidth = 0;
            SidebarSplitterColumn.Width = new System.Windows.GridLength(0);
            _sidebarVisible = false;
            if (BtnToggleSidebar is not null) BtnToggleSidebar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Applies the persisted sidebar visibility directly, without animation.
        /// </summary>
        private void RestoreSidebarState()
        {
            if (_internalSidebarHidden) return; // 侧栏由宿主管理，不还原自己的
            if (!_config.SidebarVisible)
            {
                // Sets the same collapsed state that the toggle's collapse branch leaves behind:
                // zero width, no splitter, expand glyph and tooltip.
                SidebarPanel.Width = 0;
                SidebarSplitterColumn.Width = new System.Windows.GridLength(0);
                _sidebarVisible = false;
                BtnToggleSidebar.Content = "\uEF15";
                BtnToggleSidebar.ToolTip = "展开侧边栏";
            }
            else
            {
                // 侧边栏已展开 → 隐藏工具栏上的「新建对话」按钮
                BtnNewConvToolbar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the file chip bound to the clicked element; elements with any other DataContext
        /// are ignored.
        /// </summary>
        private void FileChip_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: MessageFileChip chip }) chip.Open();
        }

        private void BtnToggleSidebar_Click(object sender, RoutedEventArgs e)
        {
            if (_internalSidebarHidden) return; // 侧栏由宿主接管时本按钮本就隐藏，兜底防御

            // Both branches animate over 220 ms with the same ease-in-out curve.
            var dur = new System.Windows.Duration(TimeSpan.FromMilliseconds(220));
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

            if (_sidebarVisible)
            {
                // 折叠：记住当前宽度，动画收到 0，结束后收起 splitter 列
                _lastSidebarWidth = SidebarPanel.ActualWidth > 0 ? SidebarPanel.ActualWidth : 240;
                var anim = new System.Windows.Media.Animation.DoubleAnimation(0, dur) { EasingFunction = ease };
                // The splitter column is zeroed only after the animation completes, so it does not
                // disappear before the panel has shrunk.
                anim.Completed += (_, _) => { SidebarSplitterColumn.Width = new System.Windows.GridLength(0); };
                // With the default HoldEnd fill, the animation keeps Width at its final value, and
                // later local assignments to Width do not take effect while it holds.
                SidebarPanel.BeginAnimation(FrameworkElement.WidthProperty, anim);
                _sidebarVisible = false;
                BtnToggleSidebar.Content = "\uEF15";
                BtnToggleSidebar.ToolTip = "展开侧边栏";
                BtnToggleSidebar.Background = System.Windows.Media.Brushes.Transparent;
                // 折叠态：显示工具栏上的「新建对话」按钮
                BtnNewConvToolbar.Visibility = Visibility.Visible;
            }
            else
            {
                // 展开：预留 splitter 列并把侧栏动画恢复到上次宽度；工具栏「新建对话」按钮收起
                SidebarSplitterColumn.Width = new System.Windows.GridLength(1);
                // Expands to the saved width, or to 240 if none was recorded, for example after
                // RestoreSidebarState started the panel collapsed.
                var anim = new System.Windows.Media.Animation.DoubleAnimation(
                    _lastSidebarWidth > 0 ? _lastSidebarWidth : 240, dur) { EasingFunction = ease };
                SidebarPanel.BeginAnimation(FrameworkElement.WidthProperty, anim);
                _sidebarVisible = true;
                BtnToggleSidebar.Content = "\uE89F";
                BtnToggleSidebar.ToolTip = "折叠侧边栏";
                BtnToggleSidebar.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SurfaceDimBrush"];
                BtnNewConvToolbar.Visibility = Visibility.Collapsed;
            }

            // Persisted so that RestoreSidebarState applies this state the next time.
            _config.SidebarVisible = _sidebarVisible;
        }

        // 中栏「文件」按钮：弹出 OfficeFileMenu
        private void ChatFilesBtn_Click(object sender, RoutedEventArgs e)
        {
            OfficeFileMenu.Show((FrameworkElement)sender, _appState, null, null);
        }

        internal void FocusChatInput()
        {
            InputBox.Focus();
        }

        /// <summary>
        /// Builds a new context menu under the button on every click; it currently holds one entry.
        /// </summary>
        private void NewConvBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            menu.Items.Add(MakeNewConvMenuItem("\uE8BD", System.Windows.Media.Color.FromRgb(52, 124, 247),
                "普通会话",
                async (_, _) =>
                {
                    // Leaving web mode comes first: the mode switches to Thinking, the page hint
                    // is cleared and the banner refreshed before the conversation is created.
                    if (_appState.ThirdPanelMode == ThirdPanelMode.Web)
                    {
                        _appState.ThirdPanelMode = ThirdPanelMode.Thinking;
                        _appState.CurrentPageHint = null;
                        UpdateAutomationBanner();
                    }
                    await _conv.CreateConversationAsync();
                    InputBox.Focus();
                }));
            menu.IsOpen = true;
        }

        // 新建会话菜单项：彩色圆角图标 + 文字，可选「beta」角标
        private static MenuItem MakeNewConvMenuItem(string iconChar, System.Windows.Media.Color iconColor, string label, RoutedEventHandler handler, bool beta = false)
        {
            // A 22×22 rounded square holds the glyph, with an 8-unit gap before the label.
            var icon = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(5),
                Background = new System.Windows.Media.SolidColorBrush(iconColor),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = iconChar,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            header.Children.Add(icon);
            header.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
            // The badge is appended after the label only when requested; NewConvBtn_Click does not
            // request it.
            if (beta)
            {
                header.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 52, 199, 89)),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "beta",
                        FontSize = 9,
                        FontWeight = FontWeights.Normal,
                        Foreground = System.Windows.Media.Brushes.White
                    }
                });
            }
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// An empty or whitespace query restores the grouped list. Any other query replaces it with
        /// a flat, ungrouped set of rows whose title contains the query, ignoring case; a null
        /// title counts as empty and matches no non-empty query.
        /// </summary>
        private void ConvSearchBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            var q = ConvSearchBox.Text.Trim();
            if (string.IsNullOrEmpty(q))
            {
                RebuildGroupedList();
                return;
            }

            _groupedItems.Clear();
            // ToList takes the matches as a snapshot before rows are added to _groupedItems.
            foreach (var c in _conv.Conversations.Where(c => (c.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList())
                _groupedItems.Add(new ConvRowVm(c));
        }

        private void QuickNavOffice_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the office name handed to the app state's navigation
            // request.
            if (sender is Button btn && btn.Tag is string name)
            {
                _appState.RequestNavigateToOffice(name);
            }
        }

        /// <summary>应用服务端返回的功能配置：文件按钮、三个快捷办公按钮的显隐，以及起始建议。</summary>
        public void ApplyFeatureConfig(FeatureConfig? cfg)
        {
            // The work is queued on the UI thread through InvokeAsync, so this can be called from
            // any thread and returns before the controls change.
            Dispatcher.InvokeAsync(() =>
            {
                // ── 文件按钮：跟随侧栏功能开关 ──
                ChatFilesBtn.Visibility = SidePanelFeature.IsEnabled
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // The file button and header placeholder update even when cfg is null; everything
                // below needs a config.
                UpdateHeaderPlaceholder();
                if (cfg == null) return;

                // ── 三个快捷按钮：依据「office_ppt / office_blueprint / office_travel」显隐 ──
                BtnQuickPPT.Visibility       = cfg.IsEnabled("office_ppt")       ? Visibility.Visible : Visibility.Collapsed;
                BtnQuickBlueprint.Visibility = cfg.IsEnabled("office_blueprint")  ? Visibility.Visible : Visibility.Collapsed;
                BtnQuickTravel.Visibility    = cfg.IsEnabled("office_travel")    ? Visibility.Visible : Visibility.Collapsed;

                bool anyVisible = BtnQuickPPT.Visibility == Visibility.Visible
                               || BtnQuickBlueprint.Visibility == Visibility.Visible
                               || BtnQuickTravel.Visibility == Visibility.Visible;
                // Same rule as in UpdateNoSessionOverlay, which hides the row again while a
                // container or agent is active.
                QuickSectionLabel.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
                QuickActionRow.Visibility    = anyVisible ? Visibility.Visible : Visibility.Collapsed;

                // 起始建议（仅当 cfg.StarterSuggestions 非空时替换默认集合）
                BuildSuggestions(cfg.StarterSuggestions);
            });
        }

        private void BuildSuggestions(IReadOnlyList<string>? remote)
        {
            // A null or empty remote list leaves the existing suggestions in place instead of
            // clearing the grid.
            if (remote == null || remote.Count == 0) return;
            SuggestionGrid.Children.Clear();
            var btnStyle = FindResource("SuggestionBtnStyle") as Style;
            foreach (var text in remote)
            {
                var btn = new Button { Content = text, Style = btnStyle, Margin = new Thickness(3) };
                btn.Click += Suggestion_Click;
                SuggestionGrid.Children.Add(btn);
            }
        }

        private void Suggestion_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded and the handler returns at once.
            if (sender is Button btn && btn.Content is string text)
                _ = SendSuggestionAsync(text);
        }

        // 项目欢迎页的场景卡片——与 Suggestion_Click 共用「直接预填草稿」路径
        private void ScenarioCard_Click(object sender, RoutedEventArgs e)
        {
            // Scenario cards keep their text in Tag, whereas suggestion buttons keep it in
            // Content.
            if (sender is Button btn && btn.Tag is string text)
                _ = SendSuggestionAsync(text);
        }

        private async Task SendSuggestionAsync(string text)
        {
            // Whitespace-only text is ignored. Otherwise a conversation is created only when none
            // is selected, and the text is placed in the input box without being sent.
            if (string.IsNullOrWhiteSpace(text)) return;
            if (_chat.CurrentSessionId == null)
                await _conv.CreateConversationAsync();
            InputBox.Text = text;
        }


        // ─── 草稿 ───

        /// <summary>当前输入框草稿文本。</summary>
        public string DraftText => InputBox.Text ?? "";

        /// <summary>发送成功后清空草稿（清输入框 + 刷新发送按钮）。</summary>
        public void ClearDraftText()
        {
            InputBox.Text = "";
            UpdateSendBtn();
        }

        /// <summary>将文本设入当前会话输入框（不发送）。</summary>
        public void SetDraftText(string text)
        {
            InputBox.Text = text;
            // The caret moves to the end so typing continues after the prefilled text.
            InputBox.CaretIndex = text.Length;
            InputBox.Focus();
            UpdateSendBtn();
        }

        /// <summary>新建一段会话，预填草稿并聚焦输入框，不发送。</summary>
        public async Task PrefillDraftAsync(string text)
        {
            // This always starts a new conversation, unlike SendSuggestionAsync, which reuses the
            // current one.
            await _conv.CreateConversationAsync();
            SetDraftText(text);
        }

        /// <summary>把一个已有文件作为引用附件挂进当前输入区，不新起会话。</summary>
        public void AttachAssetRef(string kind, string refId, string title, byte[]? thumbBytes, string? thumbMime)
        {
            // 引用附件：带 kind/refId，不上传文件内容
            _pendingImages.Add(new PendingImageVm(thumbBytes, thumbMime, title, null, null, null, kind, refId));
            // Refreshes the attachment strip and the send button so the new reference shows and
            // can enable sending.
            RefreshPendingImagesUI();
            UpdateSendBtn();
            InputBox.Focus();
        }

        private void NewExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择一个 Excel 文件作为 AI 会话的操作对象",
                Filter = "Excel 文件|*.xlsx;*.xls",
                Multiselect = false
            };
            // ShowDialog returns bool?, so both cancel (false) and null end the handler here.
            if (dlg.ShowDialog() != true) return;
            // Excel conversation creation starts without being awaited, so the handler returns
            // immediately.
            _ = _conv.CreateExcelConversationAsync(dlg.FileName);
        }

        private void ConvList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while the list is rebuilt, so a rebuild does not
            // switch conversations.
            if (_convListRebuilding) return;
            var conv = GetSelectedConv();
            if (conv == null) return;
            AIAssistantClient.Services.Logger.Info($"[Chat] ConvList_SelectionChanged conv={conv.Id} selectedIndex={ConvList.SelectedIndex}");
            // Reselecting the current conversation does not switch it again, but the input area
            // below is still reset.
            if (conv.Id != _chat.CurrentSessionId)
                _conv.SwitchConversation(conv);
            InputAssistBar.Visibility = Visibility.Collapsed;
            HideInputAssistUndoPill();
            UpdateConvEmptyState();
            UpdateSendBtn();
            InputBox.Focus();
        }

        private async void ConvRetryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reloads conversations from the service, then rebuilds the grouped list and empty
            // state from the fresh data.
            await _conv.LoadConversationsAsync();
            RebuildGroupedList();
            UpdateConvEmptyState();
        }

        private void OnConvDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Renames the selected row; nothing happens when the selection is not a conversation
            // row.
            if ((ConvList.SelectedItem as ConvRowVm) is { } v)
                DoRenameConv(v.Conv);
        }
    }
}
