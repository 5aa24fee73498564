/*
 * Builds and wires the chat panel. The constructor stores the injected services, builds the layout
 * and WebView2 hosts, binds the message, thinking and grouped conversation lists, and subscribes
 * to service events. Each event handler hands its work to the UI dispatcher, and bursts of
 * collection changes are merged into one dispatcher pass through pending flags. OnLoaded attaches
 * the avatar, tenant, expert and cloud-PC handlers again on every load, and Unloaded detaches
 * them. The first-time setup runs only once, guarded by _initialized, and ends by loading the
 * conversation list. Scrolling near the top of the message stream pages in older messages while
 * keeping the view in place, and scrolling near the bottom of the conversation list pages in more
 * sessions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using WpfCursors = System.Windows.Input.Cursors;
using System.Collections.Generic;
using WpfButton = System.Windows.Controls.Button;
using WpfControl = System.Windows.Controls.Control;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfListBox = System.Windows.Controls.ListBox;
using System.Windows.Threading;
using WpfPanel = System.Windows.Controls.Panel;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfGrid = System.Windows.Controls.Grid;
using WpfBorder = System.Windows.Controls.Border;
using Shapes = System.Windows.Shapes;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfCursor = System.Windows.Input.Cursor;
using System.Windows.Controls;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfIcon = System.Windows.Controls.Image;
using WpfPopup = System.Windows.Controls.Primitives.Popup;
using System.Windows.Input;
using System.Windows;
using System;
using System.Windows.Controls.Primitives;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Drawing.Imaging;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfApplication = System.Windows.Application;

namespace AIAssistantClient.Views
{
    public partial class ChatPanelView : WpfUserControl
    {
        // ----- 定位轨 -----
        private readonly List<RailItem> _railItems = new();
        private readonly List<WpfBorder> _railTicks = new(); // 每个时间轴用户提问刻度
        private int _railLastUserCount = -1;

        // 思考详情面板数据源
        private ObservableCollection<ThinkingStepVm> _thinkingVms = new();
        // 待发送的图片附件
        private readonly List<PendingImageVm> _pendingImages = new();

        // 会话列表分组项（分组标题 + 会话行）
        private readonly ObservableCollection<object> _groupedItems = new();

        // ── 技能/模型配置面板 ──
        private bool _skillPanelExpanded = true;

        // 每个槽位当前绑定的图片缓存（不依赖输入框的响应式变量）
        private readonly Dictionary<string, PendingImageVm> _skillSlotImages = new();
        // 每个文件参数绑定的绝对路径列表（同一参数可有多个文件）
        private readonly Dictionary<string, List<string>> _skillParamValues = new();
        // plus 菜单上传的附件（按绝对路径去重）。界面上挂为参数"文件"标签的子 chip；
        // 发送时并入 file_paths、不生成飞书文档链接——和技能槽图片的本地路径语义完全一致。
        private readonly Dictionary<string, PendingImageVm> _panelFileAttachments = new();
        // 技能面板用的参数值预填（字段编码 → 值）。面板是"被召唤"时才构造的，而触发技能
        // 靠的就是召唤；构造时必须把它接住。读时不能直接读，要经 SkillParamPrefillFor 核对
        // 技能 ID——预填会喂进时间快照（RememberReplyParams），而碰巧沿用同一个 boundSkillId
        // 不等于该继承。
        private Dictionary<string, string> _skillParamPrefill = new();
        // 技能面板用的动态选项（字段编码 → 选项）。由 PrefetchDynamicParamOptionsAsync
        // 接好 DynamicOptionsSource 后补上。
        private Dictionary<string, List<SceneParamOption>> _dynamicParamOptions = new();
        // 上一次补齐动态选项的工作目录
        private string _dynamicOptionsLoadedFor = "";
        // 当前 @ 提取目标在消息文本里的起始下标；-1 表示没有激活的 @ 查询
        private int _mentionAtIndex = -1;

        // 专家团入口会话（/ 面板"专家团"分组喂小卡片用；进程内缓存）
        private readonly Services.ExpertStarterSession _expertStarters = new();
        private bool _sidebarVisible = true;
        private double _lastSidebarWidth = 240;

        // 供应商行（扁平条 + Popup 双列）：{vendorId, 行按钮, Popup, 卡片内标题}
        private readonly List<(string vendorId, Button row, Popup popup, TextBlock title)> _vendorRows = new();

        // 输入辅助改写前的原文（撤销用）
        private string _inputAssistUndoOriginal = "";

        // 产物卡片行的测量高度（首轮用估计值占位）
        private double _artifactRowHeight = 44;

        // 本会话是否已经被"最近一轮产出了文件"自动弹过。弹一次就记住 SessionId——
        // 否则用户主动关掉产物栏会被下一次刷新立刻弹回来。
        private string _didAutoShowArtifactsFor = "";
        // ---- / 技能面板 ----
        // / 面板的技能全集
        private List<SceneHallItem> _slashAllSkills = new();
        // 全集归属的工作文件夹——换边主动重拉，避免发错边才回弹
        private string _slashLoadedScope = "";

        /// <summary>
        /// The services are assigned before InitializeComponent because the calls that follow read
        /// them: UpdateUserInitial reads _appState and _config, and BindData reads _chat, _conv,
        /// _voice and _artifacts.
        /// </summary>
        public ChatPanelView(WebSocketChatService chat, ConversationService conv, AppState appState, ServerlessAPIClient api,
            MenuService menuService, DesignService designService, ConfigManager config, ContainerService container,
            VoiceModeController voice, ArtifactService artifacts, ExpertService experts)
        {
            _artifacts = artifacts;
            _experts = experts;
            _chat = chat;
            _conv = conv;
            _appState = appState;
            _api = api;
            _menuService = menuService;
            _designService = designService;
            _config = config;
            _container = container;
            _voice = voice;
            InitializeComponent();
            InitializeLayout();

            // The feature flag is read once here, so the chat-files button keeps the visibility it
            // gets at construction.
            ChatFilesBtn.Visibility = SidePanelFeature.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
            ProjectFilesBtnIconHost.Content = SvgIcon.Build("project-files", (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"), 12);
            UpdateUserInitial();
            InputBox.Tag = NextInputGreeting();
            WebView2SharedEnvironment.Configure(MainWebView2);
            WebView2SharedEnvironment.Configure(ExcelWebView2);
            BindData();
            SetupVoiceMode();

            // These hooks are static members, so the panel constructed last decides how every
            // MessageVm and markdown image behaves.
            MessageVm.ModelDisplayNameResolver = _conv.DisplayName;
            MarkdownHelper.PreviewImage = (bytes, mime, url) => OpenChatImagePreview(MakeMarkdownImageVm(bytes, mime, url));
            MarkdownHelper.SaveImage = (bytes, mime, url) => SaveChatImage(MakeMarkdownImageVm(bytes, mime, url));
            // The design center receives only the URL, with an empty byte array and an image/png
            // type as filler.
            MarkdownHelper.OpenImageInDesignCenter = url => OpenInDesignCenter(MakeMarkdownImageVm(Array.Empty<byte>(), "image/png", url));

            // The model list can change outside the UI thread, so the work is marshalled to the
            // dispatcher. The picker is rebuilt only while its popup is open.
            _conv.SelectableModelsChanged += (_, _) =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateModelChip();
                    if (ModelPickerPopup.IsOpen)
                        BuildModelPicker();
                });
            };
            // Conversations.CollectionChanged has a second subscriber in BindData. This one only
            // refreshes the model chip.
            _conv.Conversations.CollectionChanged += (_, _) => Dispatcher.InvokeAsync(UpdateModelChip);

            Loaded += OnLoaded;
            DataObject.AddPastingHandler(InputBox, OnInputBoxPasting);
            MessageScroll.ScrollChanged += OnMessageScrollChanged;
            WheelScrollHelper.TakeOverWheel(MessageScroll);
            WheelScrollHelper.TakeOverWheel(ThinkingScroll);

            // Builds a scene label for the jank tracker from visibility, message count and
            // streaming state. A hidden panel reports "other". With 12 messages and one of them
            // streaming, the label is "chat|stream|m10". With 35 idle messages it is "chat|m30+".
            UiJankTracker.SceneProvider = () =>
            {
                if (!IsVisible)
                    return "other";
                int count = _chat.Messages.Count;
                string bucket = count >= 30 ? "m30+" : count >= 10 ? "m10" : "m0";
                bool streaming = _chat.Messages.Any(m => m.IsStreaming);
                return streaming ? "chat|stream|" + bucket : "chat|" + bucket;
            };

            // ConvList has no ScrollChanged event of its own, so the routed event that bubbles up
            // from its inner ScrollViewer is caught with AddHandler.
            ConvList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnConvListScrollChanged));

            // Detaches exactly the handlers that OnLoaded attaches, and stops the loading-status
            // timer. OnLoaded attaches them again the next time the panel loads.
            Unloaded += (_, _) =>
            {
                if (_loadingStatusTimer != null)
                {
                    _loadingStatusTimer.Stop();
                    _loadingStatusTimer.Tick -= LoadingStatusTimer_Tick;
                    _loadingStatusTimer = null;
                }
                _experts.ExpertsChanged -= OnExpertsChanged;
                ConfigManager.AvatarCacheUpdated -= OnAvatarCacheUpdated;
                _config.TenantCodeChanged -= OnTenantCodeChanged;
                _config.CloudPcConsent.Changed -= RefreshCloudPcChip;
            };
        }

        /// <summary>
        /// Resolves the message ScrollViewer from MessageList's template on first access and caches
        /// it. ApplyTemplate makes the lookup work before the first layout pass. A missing template
        /// part throws instead of returning null.
        /// </summary>
        private ScrollViewer MessageScroll
        {
            get
            {
                if (_messageScroll != null)
                    return _messageScroll;
                MessageList.ApplyTemplate();
                _messageScroll = MessageList.Template?.FindName("PART_MessageScroll", MessageList) as ScrollViewer;
                if (_messageScroll == null)
                    throw new InvalidOperationException("MessageList 的模板里找不到 PART_MessageScroll —— 消息流的滚动区没了：分页、定位轨跳转、自动滚到底会一起失效。改过 ChatPanelView.xaml 里那个 ControlTemplate？");
                return _messageScroll;
            }
        }

        /// <summary>
        /// Returns the container for item idx, and realizes it first if virtualization has not
        /// created it. It checks the bounds, forces a layout, and checks the count again because it
        /// can shrink during layout. It returns the container if one exists; otherwise it asks the
        /// virtualizing panel to scroll the item into view and reads the container after another
        /// layout. This moves the scroll position as a side effect. It returns null when the index
        /// is out of range or no panel is found.
        /// </summary>
        private FrameworkElement EnsureMessageContainer(int idx)
        {
            if (idx < 0 || idx >= MessageList.Items.Count)
                return null;
            MessageScroll.UpdateLayout();
            if (idx >= MessageList.Items.Count)
                return null;

            if (MessageList.ItemContainerGenerator.ContainerFromIndex(idx) is FrameworkElement existing)
                return existing;

            // The panel is cached in _messagePanel and searched for again only when the cache is
            // empty or the cached panel is no longer loaded.
            if (_messagePanel == null || !_messagePanel.IsLoaded)
                _messagePanel = FindVisualChild<MessageVirtualizingPanel>(MessageScroll);
            if (_messagePanel == null)
            {
                Logger.Warn($"[Chat] 取不到虚拟化面板，第 {idx} 条无法实体化（ItemsPanel 被换掉了？）");
                return null;
            }

            _messagePanel.ScrollIndexIntoView(idx);
            MessageScroll.UpdateLayout();
            if (idx >= MessageList.Items.Count)
                return null;
            return MessageList.ItemContainerGenerator.ContainerFromIndex(idx) as FrameworkElement;
        }

        /// <summary>
        /// Depth-first search in pre-order that returns the first descendant of type T, or null if
        /// there is none. A child is tested before its own subtree is searched.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                T nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Handles rail following and older-message paging. Following is paused when the user
        /// scrolls up and ends more than 40px from the bottom, and it resumes once the view is back
        /// within 40px. With extent 2000, viewport 600 and offset 1370, the distance is 30, so
        /// following resumes.
        /// </summary>
        private void OnMessageScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
                UiJankTracker.NoteScroll();

            double distanceToBottom = e.ExtentHeight - e.ViewportHeight - e.VerticalOffset;
            if (_railFollowSuspended && distanceToBottom <= 40)
                _railFollowSuspended = false;
            else if (e.VerticalChange < 0 && distanceToBottom > 40)
                _railFollowSuspended = true;

            // 只在向上滚到顶部附近时加载更早的消息
            if (e.VerticalChange >= 0)
                return;
            // Loading starts only when an upward scroll reaches within 4px of the top.
            if (MessageScroll.VerticalOffset > 4)
                return;
            string sid = _chat.CurrentSessionId;
            if (string.IsNullOrEmpty(sid))
                return;
            if (_chat.IsLoadingMore || !_chat.HasMoreMessages)
                return;
            int prevCount = MessageList.Items.Count;
            if (prevCount <= 0)
                return;
            if (MessageList.ItemContainerGenerator.ContainerFromIndex(0) is not FrameworkElement anchor)
                return;

            // Records where the current first item sits relative to the scroll viewer before
            // loading. After the load, that item sits at index `added`. The offset is then shifted
            // by how far the item moved, so the view does not jump. For example, if it was at 0
            // and is now at 3000, the offset grows by 3000.
            double anchorWasAt = anchor.TransformToAncestor(MessageScroll).Transform(new Point(0, 0)).Y;
            // The continuation runs on the thread pool and marshals back to the dispatcher. It
            // runs whether or not the load succeeded, and the count checks inside it decide
            // whether anything happened.
            _conv.LoadMoreMessagesAsync(sid).ContinueWith(_ =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    // The session may have changed while the load ran. In that case the old anchor
                    // does not apply and nothing is adjusted.
                    if (!string.Equals(_chat.CurrentSessionId, sid, StringComparison.Ordinal))
                        return;
                    int added = MessageList.Items.Count - prevCount;
                    // No growth means nothing was prepended. Growth equal to the whole list means
                    // no old item is left to anchor on.
                    if (added <= 0 || added >= MessageList.Items.Count)
                        return;
                    FrameworkElement oldFirst = EnsureMessageContainer(added);
                    if (oldFirst == null)
                        return;
                    double nowAt = oldFirst.TransformToAncestor(MessageScroll).Transform(new Point(0, 0)).Y;
                    MessageScroll.ScrollToVerticalOffset(MessageScroll.VerticalOffset + nowAt - anchorWasAt);
                });
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Pages in more sessions. It requires a downward scroll, no load already running, more
        /// sessions left on the server, content taller than the viewport, and at most one viewport
        /// height left below the view. With extent 3000, viewport 500 and offset 2100, 400 remains,
        /// which is no more than 500, so a load starts. The task is not awaited.
        /// </summary>
        private void OnConvListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange <= 0)
                return;
            if (_conv.IsLoadingMoreSessions || !_conv.SessionsHasMore)
                return;
            if (e.ExtentHeight <= e.ViewportHeight)
                return;
            if (e.ExtentHeight - e.ViewportHeight - e.VerticalOffset > e.ViewportHeight)
                return;
            _conv.LoadMoreSessionsAsync();
        }

        public string UserInitial
        {
            get => (string)GetValue(UserInitialProperty);
            set => SetValue(UserInitialProperty, value);
        }

        public System.Windows.Media.ImageSource UserAvatar
        {
            get => (System.Windows.Media.ImageSource)GetValue(UserAvatarProperty);
            set => SetValue(UserAvatarProperty, value);
        }

        /// <summary>
        /// The initial is the first character of the user name in upper case, or "U" when the name
        /// is empty. The avatar is a thumbnail of size 30 looked up by the current tenant code.
        /// </summary>
        private void UpdateUserInitial()
        {
            string name = _appState.UserName;
            UserInitial = string.IsNullOrEmpty(name) ? "U" : name.Substring(0, 1).ToUpper();
            UserAvatar = ConfigManager.AvatarThumbnail(_config.TenantCode, 30);
        }

        /// <summary>
        /// Avatar-cache and tenant events can arrive off the UI thread, so the refresh is queued on
        /// the dispatcher.
        /// </summary>
        private void OnAvatarCacheUpdated()
        {
            Dispatcher.BeginInvoke(new Action(UpdateUserInitial));
        }

        private void OnTenantCodeChanged()
        {
            Dispatcher.BeginInvoke(new Action(UpdateUserInitial));
        }

        /// <summary>
        /// Connects the view's lists to their sources and subscribes to chat, conversation,
        /// artifact, app-state and theme events. Nearly every handler defers its UI work through
        /// Dispatcher.InvokeAsync.
        /// </summary>
        private void BindData()
        {
            ConvList.ItemsSource = _groupedItems;

            // Wraps the chat messages in view models that ask the voice controller whether each
            // message is the one playing. Each stream flush scrolls the view to the bottom.
            var messageVms = new MessageVmCollection(_chat.Messages, id => _voice.PlayingMessageId == id);
            messageVms.StreamFlushed += ScrollToBottom;
            MessageList.ItemsSource = messageVms;
            ThinkingList.ItemsSource = _thinkingVms;

            // Merges bursts of list changes into one rebuild. The first change sets the pending
            // flag and queues the rebuild, and later changes are dropped until it runs. Only the
            // first change's action is kept.
            _conv.Conversations.CollectionChanged += (_, e) =>
            {
                if (_convListRebuildPending)
                    return;
                var action = e.Action;
                _convListRebuildPending = true;
                Dispatcher.InvokeAsync(() =>
                {
                    _convListRebuildPending = false;
                    // _convListRebuilding stays set during the rebuild and is cleared in finally,
                    // so an exception cannot leave it stuck.
                    _convListRebuilding = true;
                    try
                    {
                        string currentId = _chat.CurrentSessionId;
                        RebuildGroupedList();
                        // Reselects the current session after a rebuild. With no current session,
                        // the first conversation is selected automatically only when the change
                        // was an Add and no full list load is running.
                        if (currentId != null)
                            RestoreSelection(currentId);
                        else if (action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && !_loadInProgress)
                            SelectFirstConversation();
                        UpdateConvEmptyState();
                        UpdateSendBtn();
                    }
                    finally
                    {
                        _convListRebuilding = false;
                    }
                });
            };

            // Same merging pattern for messages. A burst of changes produces one refresh of the
            // thinking panel, send button, rail, scroll position, overlay and loading timer.
            _chat.Messages.CollectionChanged += (_, _) =>
            {
                if (_pendingMessagesUpdate)
                    return;
                _pendingMessagesUpdate = true;
                Dispatcher.InvokeAsync(() =>
                {
                    _pendingMessagesUpdate = false;
                    UpdateThinkingPanel();
                    UpdateSendBtn();
                    RebuildRail();
                    ScrollToBottom();
                    UpdateNoSessionOverlay();
                    UpdateLoadingStatusTimer();
                });
            };

            _artifacts.PropertyChanged += (_, _) => Dispatcher.InvokeAsync(OnArtifactsChanged);
            ArtifactsScroll.ScrollChanged += (_, _) => UpdateArtifactsScrim();
            // After each reply, refreshes the artifacts of the session that is current when the
            // dispatcher runs, then lets voice mode decide whether to read the reply aloud.
            _chat.ReplyCompleted += reply => Dispatcher.InvokeAsync(() =>
            {
                _artifacts.RefreshAfterTurn(_chat.CurrentSessionId);
                _voice.AutoPlayReplyIfVoiceMode(reply.Id, reply.Text);
            });

            // A returned draft fills the input only when it is empty or whitespace, so anything
            // the user has already typed is kept. The caret is placed after the draft.
            _chat.UserDraftReturned += draft =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    if (!string.IsNullOrWhiteSpace(InputBox.Text))
                        return;
                    InputBox.Text = draft;
                    InputBox.CaretIndex = draft.Length;
                    InputBox.Focus();
                    UpdateSendBtn();
                });
            };

            // A request bound to a different session is ignored. An empty boundSession applies to
            // whichever session is current.
            _chat.ParamPanelRequested += (item, boundSession, prefill) =>
            {
                if (!string.IsNullOrEmpty(boundSession) && boundSession != _chat.CurrentSessionId)
                    return;
                BindForcedSkill(item.Id, item.Name, item, prefill);
            };

            BrowserBridgeService.Shared.PropertyChanged += (_, _) => Dispatcher.InvokeAsync(UpdateBrowserBridgePill);
            // Besides reacting to bridge property changes, the pill is refreshed every 15 seconds
            // and once immediately.
            _browserBridgeTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _browserBridgeTicker.Tick += (_, _) => UpdateBrowserBridgePill();
            _browserBridgeTicker.Start();
            UpdateBrowserBridgePill();

            // Property names are compared as plain strings, so a renamed property would silently
            // stop triggering these updates.
            _chat.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "CurrentThinkingSteps" || e.PropertyName == "ContextWarning")
                {
                    Dispatcher.InvokeAsync(UpdateThinkingPanel);
                    if (e.PropertyName == "ContextWarning")
                        Dispatcher.InvokeAsync(UpdateContextWarning);
                }
                if (e.PropertyName == "CurrentSessionId")
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        UpdateNoSessionOverlay();
                        UpdateChatTitle();
                        OnSessionChangedForModelChip();
                        DropForcedSkillIfSessionChanged();
                        UpdateBrowserBridgePill();
                        // The artifacts popup is closed before the artifact service switches to
                        // the new session.
                        ArtifactsPopup.IsOpen = false;
                        _artifacts.SwitchSession(_chat.CurrentSessionId);
                    });
                }
                if (e.PropertyName == "IsLoadingMessages")
                    Dispatcher.InvokeAsync(UpdateNoSessionOverlay);
                if (e.PropertyName == "PendingActionCard")
                    Dispatcher.InvokeAsync(RenderActionCard);
            };

            _appState.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "ThirdPanelMode" || e.PropertyName == "WebPanelInfo"
                    || e.PropertyName == "H5PreviewPanel" || e.PropertyName == "ExcelFilePath")
                    Dispatcher.InvokeAsync(ApplyThirdPanelMode);
                if (e.PropertyName == "CurrentPageHint")
                    Dispatcher.InvokeAsync(UpdateSendBtn);
                if (e.PropertyName == "WorkingFolderPath")
                    Dispatcher.InvokeAsync(RefreshProjectFilesEntry);
                if (e.PropertyName == "UserName")
                    Dispatcher.InvokeAsync(UpdateUserInitial);
                if (e.PropertyName == "ActiveAgentId" || e.PropertyName == "ActiveContainerId")
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        UpdateNoSessionOverlay();
                        UpdateExpertBackButton();
                        UpdateProjectBackButton();
                        UpdateModelChip();
                        ChatActivityGrouping.KeepExpanded = !string.IsNullOrEmpty(_appState.ActiveAgentId);
                    });
                }
            };
            // Before the first Loaded the list is loaded there; after it, each sign-in reloads it.
            _appState.AuthenticationChanged += (_, signedIn) =>
            {
                // The _initialized check leaves the first load to OnLoaded, so a sign-in before
                // then does not load the list twice.
                if (signedIn && _initialized) Dispatcher.InvokeAsync(LoadConversationListAsync);
            };
            ChatActivityGrouping.KeepExpanded = !string.IsNullOrEmpty(_appState.ActiveAgentId);

            ThemeManager.Shared.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "IsDarkMode")
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        InjectDarkThemeToWebView();
                        InputCardBorder.Color = InputBorderRest;
                    });
                }
            };
            // The input border color is set both on load and on every theme switch.
            Loaded += (_, _) => InputCardBorder.Color = InputBorderRest;

            // The thinking panel starts hidden, with its grid column at zero width.
            ThinkingPanel.Visibility = Visibility.Collapsed;
            ThinkingColumn.Width = new GridLength(0);

            // On resize, the H5 split columns are recalculated only while that panel is shown. The
            // skill panel's height cap is recalculated every time.
            SizeChanged += (_, _) =>
            {
                if (IsH5PanelShown)
                    ApplyH5SplitColumns();
                ApplySkillPanelMaxHeight();
            };
            ThirdPanelSplitter.DragCompleted += OnThirdPanelSplitterDragCompleted;
        }

        /// <summary>
        /// Switches the composer and message padding at a width of 640. At 600 the side padding is
        /// 32 and the scroll padding is (0,12,16,12). At 800 they are 70 and (16,12,32,12). A value
        /// is assigned only when it differs from the current one.
        /// </summary>
        private void ChatContentArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Returns early while ComposerArea is still null.
            if (ComposerArea == null)
                return;
            bool narrow = e.NewSize.Width < 640;
            double side = narrow ? 32 : 70;
            var composerPadding = new Thickness(side, 10, side, 10);
            if (ComposerArea.Padding != composerPadding)
                ComposerArea.Padding = composerPadding;

            ScrollViewer scroll = MessageScroll;
            if (scroll != null)
            {
                Thickness scrollPadding = narrow ? new Thickness(0, 12, 16, 12) : new Thickness(16, 12, 32, 12);
                if (scroll.Padding != scrollPadding)
                    scroll.Padding = scrollPadding;
            }
        }

        /// <summary>
        /// Loaded can fire more than once, so each handler is removed before it is added, which
        /// keeps exactly one subscription.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            ConfigManager.AvatarCacheUpdated -= OnAvatarCacheUpdated;
            ConfigManager.AvatarCacheUpdated += OnAvatarCacheUpdated;
            _config.TenantCodeChanged -= OnTenantCodeChanged;
            _config.TenantCodeChanged += OnTenantCodeChanged;
            UpdateUserInitial();
            RebuildRail();

            // The one-time setup restores the sidebar, starts token stats, selectable models and
            // artifact tracking, and awaits the conversation list.
            if (!_initialized)
            {
                _initialized = true;
                RestoreSidebarState();
                FetchTokenStatsAsync();
                _artifacts.SwitchSession(_chat.CurrentSessionId);
                _conv.LoadSelectableModelsAsync();
                await LoadConversationListAsync();
            }

            ApplyThirdPanelMode();
            UpdateChatTitle();
            _experts.ExpertsChanged -= OnExpertsChanged;
            _experts.ExpertsChanged += OnExpertsChanged;
            _config.CloudPcConsent.Changed -= RefreshCloudPcChip;
            _config.CloudPcConsent.Changed += RefreshCloudPcChip;
            RefreshCloudPcChip();
            UpdateExpertBackButton();
            UpdateProjectBackButton();
        }

        /// <summary>拉会话列表：首次 Loaded 时，以及之后每次登录时（启动时未登录的列表这时才拉得到）。</summary>
        private async Task LoadConversationListAsync()
        {
            // _loadInProgress suppresses the automatic first-item selection in the Conversations
            // handler while the bulk load runs.
            _loadInProgress = true;
            await _conv.LoadConversationsAsync();
            _loadInProgress = false;
            RebuildGroupedList();
            UpdateConvEmptyState();
            // When the list is still empty after loading, one conversation is created.
            if (_conv.Conversations.Count == 0)
                await _conv.CreateConversationAsync(null, null, null);
        }

        private void OnExpertsChanged(object sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                UpdateNoSessionOverlay();
                UpdateExpertBackButton();
                UpdateProjectBackButton();
                UpdateModelChip();
            });
        }

        /// <summary>
        /// Regroups every conversation into four buckets in a fixed order: today, yesterday, the
        /// last 7 days and earlier. Empty buckets are skipped. Each remaining bucket adds a header
        /// followed by its rows, newest first. For example, two conversations from today at 11:00
        /// and 9:00 plus one from ten days ago produce: the 今天 header, the 11:00 row, the 9:00 row,
        /// the 更早 header, and that last row.
        /// </summary>
        private void RebuildGroupedList()
        {
            _groupedItems.Clear();
            var groups = new (string Title, List<Conversation> Items)[]
            {
                ("今天", new List<Conversation>()),
                ("昨天", new List<Conversation>()),
                ("最近 7 天", new List<Conversation>()),
                ("更早", new List<Conversation>()),
            };
            foreach (Conversation conversation in _conv.Conversations)
                groups[GroupIndex(conversation.UpdatedAt)].Items.Add(conversation);

            foreach (var (title, items) in groups)
            {
                if (items.Count == 0)
                    continue;
                _groupedItems.Add(new ConvGroupHeaderVm(title));
                foreach (Conversation conversation in items.OrderByDescending(c => c.UpdatedAt))
                    _groupedItems.Add(new ConvRowVm(conversation));
            }

            AppLogger.Info("RebuildList", "完成", new Dictionary<string, string>
            {
                ["conv_count"] = _conv.Conversations.Count.ToString(),
                ["row_count"] = _groupedItems.Count.ToString(),
            });
        }

        /// <summary>
        /// Buckets are relative to the local date of DateTime.Today. Two to six days ago maps to 2,
        /// and seven or more days ago maps to 3. A date after today also maps to 2, because it is
        /// later than today minus seven days.
        /// </summary>
        private static int GroupIndex(DateTime dt)
        {
            DateTime today = DateTime.Today;
            if (dt.Date == today)
                return 0;
            if (dt.Date == today.AddDays(-1))
                return 1;
            if (dt.Date > today.AddDays(-7))
                return 2;
            return 3;
        }

        /// <summary>
        /// Uses the same rule as GroupIndex's bucket 0.
        /// </summary>
        private static bool IsToday(DateTime dt) => dt.Date == DateTime.Today;

        private static bool IsYesterday(DateTime dt) => dt.Date == DateTime.Today.AddDays(-1);

        /// <summary>
        /// Shows the empty state only when there are no conversations. The failure text and retry
        /// button appear only when the list is empty and the last load failed; otherwise the start
        /// prompt shows and the retry button is hidden.
        /// </summary>
        private void UpdateConvEmptyState()
        {
            bool empty = _conv.Conversations.Count == 0;
            ConvEmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (empty && _conv.LoadFailed)
            {
                ConvEmptyText.Text = "网络连接失败";
                ConvRetryBtn.Visibility = Visibility.Visible;
            }
            else
            {
                ConvEmptyText.Text = "开始新的对话...";
                ConvRetryBtn.Visibility = Visibility.Collapsed;
            }
            UpdateNoSessionOverlay();
        }
    }
}
