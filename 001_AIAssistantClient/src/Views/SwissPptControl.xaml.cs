/*
 * Hosts one WebView2 that runs a local HTML slide engine. A chat pane beside it drives an outline
 * conversation through the plan service, and the preview pane shows finished decks. OnLoaded
 * subscribes to the change events of the services and, once per control, sets up the WebView: a
 * virtual host mapped to a resource folder, an injected bridge shim, and delegates the service
 * uses to run script and trigger exports. Service and plan events are marshalled to the UI thread
 * and funnel into SyncStatus, which recomputes banners, buttons and column widths from current
 * state. The file methods merge local sessions with server tasks so rows can be opened, deleted or
 * uploaded. Exports step the engine page by page through script calls, capture cropped
 * screenshots, and hand them to a server exporter or a local PDF writer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>瑞士风 AI PPT —— 聊天/预览合一（单 WebView 两态）。
    /// 聊天态：对话调整大纲；预览态：引擎逐页放映定稿。</summary>
    public partial class SwissPptControl : System.Windows.Controls.UserControl
    {
        private readonly SwissPptService _svc;
        private readonly ServerPptService _server;
        private readonly PptPlanService _plan;
        private readonly ServerlessAPIClient _sls;
        private readonly PPTSessionStore _store;
        private readonly AppState _appState;
        /// <summary>
        /// View models bound as MsgList's items source; RebuildMessageVms recreates them wholesale
        /// from _plan.Messages, so their order always matches the plan's list.
        /// </summary>
        private readonly ObservableCollection<PptMsgVm> _msgVms = new();
        /// <summary>
        /// Set only after WebView setup finishes without throwing, so a failed setup is retried on
        /// the next Loaded while a successful one is never repeated.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Widths for ApplySplitWidths: 220 is the fixed chat column beside a preview, 300 the chat
        /// minimum when it stands alone, 560 the preview minimum.
        /// </summary>
        private const double ChatWidthWithPreview = 220;
        private const double ChatMinWidthAlone = 300;
        private const double PreviewMinWidth = 560;
        /// <summary>
        /// The last chat message currently subscribed for streaming text growth, kept so the
        /// handler can be detached before moving to a new tail or on unload, which prevents stacked
        /// scroll handlers.
        /// </summary>
        private PptChatMessage? _watchedTail;
        /// <summary>
        /// Services are injected; the subscriptions to PrefillOutlineReady and IsVisibleChanged are
        /// made here and are not undone in OnUnloaded, so they outlive Loaded/Unloaded cycles.
        /// </summary>
        public SwissPptControl(SwissPptService svc, ServerPptService server, PptPlanService plan, ServerlessAPIClient sls, PPTSessionStore store, AppState appState)
        {
            _svc = svc;
            _server = server;
            _plan = plan;
            _sls = sls;
            _store = store;
            _appState = appState;
            InitializeComponent();
            // Applies the shared environment configuration before OnLoaded creates the core with
            // the environment from WebView2SharedEnvironment.GetAsync.
            AIAssistantClient.Helpers.WebView2SharedEnvironment.Configure(SwissWebView);
            MsgList.ItemsSource = _msgVms;
            BuildThemeChips();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // 切走基础页再切回来时，把落上的预填交接稿补进输入框
            IsVisibleChanged += OnVisibleChanged;

            // The handler marshals with Dispatcher.Invoke, so the service may raise this event
            // from any thread.
            _svc.PrefillOutlineReady += OnOutlineReady;

        }
        private void OnOutlineReady(string outline)
        {
            // Invoke is synchronous, so the raising thread waits until the text is placed; the
            // draft is cleared so OnVisibleChanged will not write it a second time.
            Dispatcher.Invoke(() =>
            {
                InputBox.Text = outline;
                _svc.PendingInputDraft = null;
                InputBox.CaretIndex = InputBox.Text.Length;
            });
        }
        private void OnVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Applies the draft only when the control becomes visible and the draft is non-empty,
            // then nulls it so it is consumed exactly once.
            if (e.NewValue is bool visible && visible && !string.IsNullOrEmpty(_svc.PendingInputDraft))
            {
                InputBox.Text = _svc.PendingInputDraft;
                _svc.PendingInputDraft = null;
                InputBox.Focus();
                InputBox.CaretIndex = InputBox.Text.Length;
            }
        }

        /// <summary>
        /// Loaded can fire more than once, for example after the control is removed and re-added;
        /// the event subscriptions here are mirrored by removals in OnUnloaded, while the WebView
        /// setup below runs only until it first succeeds.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _svc.PropertyChanged += OnServiceChanged;
            _server.PropertyChanged += OnServerChanged;
            _server.TasksChanged += OnServerTasksChanged;
            _plan.PropertyChanged += OnPlanChanged;
            _plan.Messages.CollectionChanged += OnPlanMessagesChanged;
            // The rebuild runs before SyncStatus so the empty guide and the tail watcher reflect
            // the current messages.
            RebuildMessageVms();
            SyncStatus();
            // 恢复上次离开时还在服务端生成的幻灯片
            _server.ResumeInflight();
            // Resets the input border to the resting color for the current theme, which may have
            // changed while the control was unloaded.
            InputBorderBrush.Color = InputBorderRest;
            ThemeManager.Shared.PropertyChanged += OnThemeChanged;
            ApplyContentTheme();
            // On the first Loaded the core does not exist yet, so this returns early; it is called
            // again once setup is done.
            ApplyWebViewColorScheme();

            // Loaded 再触发时不重新建 WebView，只刷新样式
            if (_initialized) return;
            try
            {
                // The core is created with the shared environment; once EnsureCoreWebView2Async
                // completes, CoreWebView2 is set, which the null-forgiving operator below relies
                // on.
                var env = await WebView2SharedEnvironment.GetAsync();
                await SwissWebView.EnsureCoreWebView2Async(env);
                var web = SwissWebView.CoreWebView2!;
                var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "swiss-ppt");
                // Serves the engine's pages under the virtual host name from Resources/swiss-ppt
                // next to the executable.
                web.SetVirtualHostNameToFolderMapping("swiss.local", folder,
                    CoreWebView2HostResourceAccessKind.Allow);
                // engine 走 window.webkit.messageHandlers.swissBridge，WebView2 补一个等价桥
                await web.AddScriptToExecuteOnDocumentCreatedAsync(
                    "(function(){try{window.webkit=window.webkit||{};window.webkit.messageHandlers=window.webkit.messageHandlers||{};" +
                    "window.webkit.messageHandlers.swissBridge={postMessage:function(m){try{window.chrome.webview.postMessage(m);}catch(e){}}};}catch(e){}})();");
                web.WebMessageReceived += OnWebMessage;
                web.NavigationCompleted += OnNavigationCompleted;
                ApplyWebViewColorScheme();
                // The service may request script execution from any thread; each call is posted to
                // the UI thread fire-and-forget, the script result is discarded, and exceptions
                // are swallowed.
                _svc.EvalJs = entry => _ = Dispatcher.InvokeAsync(async () =>
                {
                    try { if (SwissWebView.CoreWebView2 is { } w) await w.ExecuteScriptAsync(entry); } catch { }
                });
                // Service-initiated exports run through this control because they need its WebView
                // for page stepping and screenshots.
                _svc.ExportPptxHandler = ExportPptxAsync;
                _svc.ExportPdfHandler = ExportPdfAsync;
                _svc.ExportDeckHandler = ExportDeckAsync;
                // Navigation starts only after the message and navigation handlers are attached,
                // so the first page's events are not missed.
                web.Navigate("https://swiss.local/engine.html");

                _initialized = true;
            }
            catch (Exception ex)
            {
                // _initialized stays false here, so the whole setup is attempted again on the next
                // Loaded.
                Logger.Error("[SwissPPT] WebView2 初始化失败: " + ex.Message);
                _ = ErrorReporter.Instance.ReportAsync("swiss_webview2_init_failed", ex.Message, ex.StackTrace);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches every subscription made in OnLoaded plus the tail watcher; the WebView
            // handlers and service delegates stay in place, which is why OnLoaded skips rebuilding
            // them.
            _svc.PropertyChanged -= OnServiceChanged;
            _server.PropertyChanged -= OnServerChanged;
            _server.TasksChanged -= OnServerTasksChanged;
            _plan.PropertyChanged -= OnPlanChanged;
            _plan.Messages.CollectionChanged -= OnPlanMessagesChanged;
            ThemeManager.Shared.PropertyChanged -= OnThemeChanged;
            if (_watchedTail != null) { _watchedTail.PropertyChanged -= OnTailTextGrew; _watchedTail = null; }
        }

        private void OnThemeChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to dark-mode changes, on the UI thread because PropertyChanged may
            // arrive from elsewhere; chips are rebuilt because their unselected ring brush is a
            // fixed brush created at build time.
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode))
                Dispatcher.InvokeAsync(() => { InputBorderBrush.Color = InputBorderRest; ApplyWebViewColorScheme(); ApplyContentTheme(); BuildThemeChips(); });
        }

        /// <summary>
        /// Sets both the profile's preferred scheme and the engine's own host-theme hook; it is
        /// reapplied after each successful navigation because every new document starts with fresh
        /// script state.
        /// </summary>
        private void ApplyWebViewColorScheme()
        {
            try
            {
                var web = SwissWebView.CoreWebView2;
                if (web?.Profile is null) return;
                var dark = ThemeManager.Shared.IsDarkMode;
                web.Profile.PreferredColorScheme = dark
                    ? CoreWebView2PreferredColorScheme.Dark
                    : CoreWebView2PreferredColorScheme.Light;
                // The && guard makes this a no-op on a page that does not define the hook; the
                // returned task is not awaited.
                web.ExecuteScriptAsync("window.__swissApplyHostTheme && window.__swissApplyHostTheme('" + (dark ? "dark" : "light") + "')");
            }
            catch (Exception ex) { Logger.Warn("[SwissPPT] 设置 WebView 主题失败: " + ex.Message); }
        }

        private void ApplyContentTheme()
        {
            var dark = ThemeManager.Shared.IsDarkMode;
            // DefaultBackgroundColor is the native fill shown before the page paints, so it is set
            // to match the theme and avoid a white flash in dark mode.
            try { SwissWebView.DefaultBackgroundColor = dark ? System.Drawing.Color.FromArgb(255, 32, 32, 30) : System.Drawing.Color.White; }
            catch (Exception ex) { Logger.Warn("[SwissPPT] 设置 WebView 底色失败: " + ex.Message); }

            var resumeBg = dark ? System.Windows.Media.Color.FromRgb(58, 51, 30) : System.Windows.Media.Color.FromRgb(255, 247, 232);
            var resumeBorder = dark ? System.Windows.Media.Color.FromRgb(90, 76, 40) : System.Windows.Media.Color.FromRgb(240, 212, 138);
            var resumeText = dark ? System.Windows.Media.Color.FromRgb(230, 201, 138) : System.Windows.Media.Color.FromRgb(138, 109, 59);
            // New brushes are created on every call, so each theme change fully replaces the
            // banner colors.
            ResumeBanner.Background = new SolidColorBrush(resumeBg);
            ResumeBanner.BorderBrush = new SolidColorBrush(resumeBorder);
            ResumeIcon.Foreground = new SolidColorBrush(resumeText);
            ResumeTitle.Foreground = new SolidColorBrush(resumeText);
            ResumeText.Foreground = new SolidColorBrush(resumeText);
            DiscardText.Foreground = new SolidColorBrush(resumeText);

            ServerErrorIcon.Foreground = new SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(240, 160, 80) : System.Windows.Media.Color.FromRgb(217, 115, 6));
            ServerErrorBanner.Background = new SolidColorBrush(dark ? System.Windows.Media.Color.FromArgb(34, 240, 160, 80) : System.Windows.Media.Color.FromArgb(24, 217, 115, 6));
            // FindResource resolves once per call rather than as a dynamic reference, so this line
            // is what refreshes it after a theme change.
            ServerProgressBanner.Background = (Brush)FindResource("SurfaceBrush");
        }

        // 主题色调板 chips。
        private void BuildThemeChips()
        {
            // Chips are cleared and recreated because the selection state is baked in at build
            // time; callers rebuild them after SelectedTheme changes, after a theme change and in
            // ClearInput.
            ThemeChips.Children.Clear();
            foreach (var th in PptEngineTheme.All)
            {
                var selected = th == _plan.SelectedTheme;
                // 小色块：纸色底 + 底部 accent 条
                var swatch = new Grid { Width = 32, Height = 20 };
                swatch.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(ParseHex(th.PaperColor, Colors.White)) });
                swatch.Children.Add(new Border { Height = 3, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Background = new SolidColorBrush(ParseHex(th.AccentColor, Colors.Gray)), CornerRadius = new CornerRadius(0, 0, 4, 4) });
                // Added last so the ring sits above both swatch layers; selected chips get a
                // thicker ring that follows the accent resource.
                var ring = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(selected ? 2 : 1) };
                if (selected) ring.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                else ring.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(26, 0, 0, 0));
                swatch.Children.Add(ring);
                var name = new TextBlock { Text = th.DisplayName, FontSize = 9, FontFamily = App.UiFontFamily, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
                name.SetResourceReference(TextBlock.ForegroundProperty, selected ? "AccentBrush" : "TextSecondaryBrush");
                var stack = new StackPanel(); stack.Children.Add(swatch); stack.Children.Add(name);
                // chip 命中区覆盖色块 + 标签
                var chipBorder = new Border { Padding = new Thickness(6, 4, 6, 4), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Child = stack, ToolTip = th.DisplayName };
                // Only sets the plan's SelectedTheme; the resulting PropertyChanged comes back
                // through OnPlanChanged, which rebuilds the chips with the new selection.
                chipBorder.MouseLeftButtonUp += (_, __) => _plan.SelectedTheme = th;
                ThemeChips.Children.Add(chipBorder);
            }
        }

        /// <summary>
        /// Accepts exactly six hex digits after any leading '#' characters; "#1A2B3C" gives (26,
        /// 43, 60), while "#FFF", null or an entry that Convert.ToByte rejects such as "ZZ0000"
        /// returns the fallback.
        /// </summary>
        private static System.Windows.Media.Color ParseHex(string hex, System.Windows.Media.Color fallback)
        {
            try
            {
                var s = (hex ?? "").TrimStart('#');
                if (s.Length != 6) return fallback;
                return System.Windows.Media.Color.FromRgb(Convert.ToByte(s.Substring(0, 2), 16),
                                  Convert.ToByte(s.Substring(2, 2), 16),
                                  Convert.ToByte(s.Substring(4, 2), 16));
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Every collection change, whether add, remove or reset, triggers a full rebuild on the UI
        /// thread rather than an incremental update.
        /// </summary>
        private void OnPlanMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => Dispatcher.InvokeAsync(() => { RebuildMessageVms(); SyncStatus(); ScrollChatToBottom(); });

        private void RebuildMessageVms()
        {
            _msgVms.Clear();
            foreach (var m in _plan.Messages) _msgVms.Add(new PptMsgVm(m));
            // The empty guide shows only when the plan has no messages at all.
            EmptyGuide.Visibility = _plan.Messages.Count == 0
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // 侦听末尾气泡的文本增长（流式打字），让列表跟随滚动
            if (_watchedTail != null) _watchedTail.PropertyChanged -= OnTailTextGrew;
            _watchedTail = _plan.Messages.LastOrDefault();
            if (_watchedTail != null) _watchedTail.PropertyChanged += OnTailTextGrew;
        }

        private void OnTailTextGrew(object? sender, PropertyChangedEventArgs e)
        {
            // Only Text changes, as when a streamed reply grows, cause a scroll; other property
            // changes are ignored.
            if (e.PropertyName != nameof(PptChatMessage.Text)) return;
            ScrollChatToBottom();
        }

        /// <summary>
        /// Background priority lets layout process the new or grown items first; scrolling
        /// immediately would use the old extent and stop short of the end.
        /// </summary>
        private void ScrollChatToBottom()
            => Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()),
                   System.Windows.Threading.DispatcherPriority.Background);
        // 示例 pill → 填入输入框（不自动发送，用户可再改说法）
        private void OnExampleClick(object sender, RoutedEventArgs e)
        {
            // The example text comes from the button's Tag; nothing is sent until the user presses
            // Enter or Send.
            if (sender is System.Windows.Controls.Button b && b.Tag is string s)
            {
                InputBox.Text = s;
                InputBox.Focus();
                InputBox.CaretIndex = InputBox.Text.Length;
            }
        }
        private void OnInputPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter sends; when the input is blank or the plan is busy the key is
            // left unhandled and gets the TextBox's default handling.
            if (e.Key != Key.Enter) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return; // Shift+Enter 换行
            if ((InputBox.Text ?? "").Trim().Length == 0 || _plan.IsBusy) return;
            e.Handled = true; Send();
        }
        private void OnSendClick(object sender, RoutedEventArgs e)
        {
            // The button doubles as stop: cancelling the outline chat is checked first, then
            // aborting page generation, and sending comes only when neither is active, matching
            // the chatting flag in SyncStatus.
            if (_plan.Phase == PptPhase.Chatting) { _plan.Cancel(); SyncStatus(); return; }
            // 生成 PPT 中同样是停止：中止本轮生成（SwissPptService.RequestAbort）。
            if (_svc.IsGenerating) { _svc.RequestAbort(); SyncStatus(); return; }
            Send();
        }
        private void Send()
        {
            // Repeats the blank and busy checks because the button path reaches here without the
            // key handler's guards; the input is cleared before the plan receives the text.
            var text = (InputBox.Text ?? "").Trim();
            if (text.Length == 0 || _plan.IsBusy) return;
            InputBox.Text = "";
            _plan.SendMessage(text);
            SyncStatus();
        }
        private void OnConfirmGenerateClick(object sender, RoutedEventArgs e)
        { _plan.ConfirmAndGenerate(); SyncStatus(); }
        private void OnInputTextChanged(object sender, TextChangedEventArgs e)
            => SyncStatus();
        /// <summary>
        /// Computed on each read so the resting and hover colors always follow the current
        /// dark-mode setting.
        /// </summary>
        private Color InputBorderRest => ThemeManager.Shared.IsDarkMode
            ? Color.FromRgb(0x3C, 0x3C, 0x3F)
            : Color.FromRgb(0xDE, 0xE2, 0xE6);
        private Color InputBorderHover => ThemeManager.Shared.IsDarkMode
            ? Color.FromArgb(0x50, 0x40, 0xA9, 0xFF)
            : Color.FromArgb(0x7F, 0x66, 0x7E, 0xEA);
        private void AnimateInputBorder(Color to)
        {
            // A 180 ms ease-out transition from the brush's current color, so hovering in and out
            // mid-animation blends smoothly.
            var anim = new ColorAnimation(to, new Duration(TimeSpan.FromMilliseconds(180)))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            InputBorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }
        private void OnInputCardMouseEnter(object sender, MouseEventArgs e)
            => AnimateInputBorder(InputBorderHover);
        private void OnInputCardMouseLeave(object sender, MouseEventArgs e)
            => AnimateInputBorder(InputBorderRest);

        /// <summary>由宿主注入：会话列表有变化时，宿主应刷新文件管理列表。</summary>
        public System.Action? OnSessionsChanged { get; set; }

        private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Every service property change resyncs the UI; the host is told to refresh its file
            // list only when LastHtml changes to a non-null value, which is when a new deck has
            // landed.
            Dispatcher.InvokeAsync(() =>
            {
                SyncStatus();
                // 新生成的幻灯片落地时通知宿主刷新文件管理列表
                if (e.PropertyName == nameof(SwissPptService.LastHtml) && _svc.LastHtml != null)
                    OnSessionsChanged?.Invoke();
            });
        }

        /// <summary>
        /// Server state changes only affect banners and buttons, so a resync on the UI thread is
        /// enough.
        /// </summary>
        private void OnServerChanged(object? sender, PropertyChangedEventArgs e)
            => Dispatcher.InvokeAsync(SyncStatus);

        private void OnPlanChanged(object? sender, PropertyChangedEventArgs e)
            => Dispatcher.InvokeAsync(() =>
            {
                // 换主题 → 重建主题 chips 的选中态
                if (e.PropertyName == nameof(PptPlanService.SelectedTheme)) BuildThemeChips();
                SyncStatus();
            });

        /// <summary>
        /// TasksChanged carries no arguments; the host refresh is marshalled to the UI thread.
        /// </summary>
        private void OnServerTasksChanged()
            => Dispatcher.InvokeAsync(() => OnSessionsChanged?.Invoke());

        private void OnServerErrorClose(object sender, RoutedEventArgs e)
        { _server.LastError = ""; SyncStatus(); }

        /// <summary>
        /// The single place that derives visible state from the services; it reads current values
        /// only, so it is safe to call after every action and event.
        /// </summary>
        private void SyncStatus()
        {
            var running = _server.IsRunning;
            var busy = _plan.IsBusy;
            // 预览态列拆分：聊天列约 220，预览占满（随窗口放大自动撑大）；编辑态聊天列隐藏
            ApplySplitWidths();
            ServerProgressBanner.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            if (running)
            {
                ServerProgressText.Text = _server.RunningMessage.Length > 0 ? _server.RunningMessage : "正在云端生成…";
                var queued = _server.QueuePosition.HasValue;
                // With a known queue position the bar becomes indeterminate and the percentage is
                // hidden, while Value keeps its last number until the task leaves the queue.
                ServerProgressBar.IsIndeterminate = queued;
                if (!queued) ServerProgressBar.Value = _server.ProgressPct;
                ServerProgressPct.Text = $"{_server.ProgressPct}%";
                ServerProgressPct.Visibility = queued ? Visibility.Collapsed : Visibility.Visible;
                // The cancel button needs a concrete Running task, so the banner can show progress
                // without offering cancellation.
                BtnServerCancel.Visibility = _server.Running != null ? Visibility.Visible : Visibility.Collapsed;
            }
            // A server error takes precedence over the plan's error; the banner hides only when
            // both are empty.
            var err = _server.LastError.Length > 0 ? _server.LastError : _plan.ErrorMessage;
            ServerErrorBanner.Visibility = err.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            ServerErrorText.Text = err;

            ResumeText.Text = _svc.ResumableInfo;
            // The resume offer shows only when a checkpoint exists, the plan is idle and the
            // preview state is not active.
            ResumeBanner.Visibility = _svc.HasResumableGeneration && !busy && !_plan.IsSwissActive
                ? Visibility.Visible : Visibility.Collapsed;
            ThemeStrip.Visibility = _plan.Phase == PptPhase.Idle ? Visibility.Visible : Visibility.Collapsed;
            BtnConfirmGenerate.Visibility = _plan.ShowConfirmButton ? Visibility.Visible : Visibility.Collapsed;
            PlaceholderTb.Text = _plan.InputPlaceholder;
            // 发送钮两用：聊天中或生成 PPT 中 = 停止（随时可打断大纲生成与页面生成），其余 = 发送
            var chatting = _plan.Phase == PptPhase.Chatting || _svc.IsGenerating;
            SendIcon.Text = chatting ? "\uE71A" : "\uE768";
            BtnSend.Tag = chatting ? "stop" : null;
            BtnSend.ToolTip = chatting ? "停止" : "发送";
            // While it acts as stop the button is always enabled; as send it needs an idle plan
            // and non-blank text, so input of only spaces leaves it disabled.
            BtnSend.IsEnabled = chatting || (!busy && (InputBox.Text ?? "").Trim().Length > 0);
        }

        /// <summary>预览态两栏：聊天窄条 | 预览占满（PreviewCol 给 Star 权重，窗口变大自动撑满右缘）。
        /// 编辑态：聊天列 0 宽（隐藏），预览满幅。</summary>
        private void ApplySplitWidths()
        {
            // Three layouts: chat alone (chat column star-sized with minimum 300, splitter and
            // preview zero), preview (chat fixed at 220, a 1-unit splitter, preview star-sized
            // with minimum 560, so about 781 minimum), and editing, which exists only inside
            // preview and collapses chat to leave the preview full width.
            bool preview = _plan.IsSwissActive;
            bool editing = preview && _svc.IsEditing;
            ChatPane.Visibility = editing ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (editing)
            {
                ChatCol.MinWidth = 0;
                ChatCol.Width = new GridLength(0);
                SplitCol.Width = new GridLength(0);
            }
            else
            {
                ChatCol.MinWidth = preview ? ChatWidthWithPreview : ChatMinWidthAlone;
                ChatCol.Width = preview ? new GridLength(ChatWidthWithPreview) : new GridLength(1, GridUnitType.Star);
                SplitCol.Width = preview ? new GridLength(1) : new GridLength(0);
            }
            PreviewCol.MinWidth = preview ? PreviewMinWidth : 0;
            PreviewCol.Width = preview ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }

        private void OnServerCancelClick(object sender, RoutedEventArgs e)
        {
            // The task is captured before the dialog so the cancel targets the task that was
            // running when the user clicked; a SessionId that is not a Guid is passed as null.
            var t = _server.Running;
            if (t == null) return;
            if (MessageBox.Show("停止后服务端会在当前这一页做完时停手，这一页照常计费。确定停止？", "停止生成",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            _server.Cancel(t.TaskId, Guid.TryParse(t.SessionId, out var sid) ? sid : (Guid?)null);
        }

        /// <summary>清空聊天内容；预览也回空白首页。</summary>
        public void ClearInput()
        {
            // Resets the plan, rebuilds messages, chips and status, then reloads the engine page
            // so the preview returns to its blank first page; navigation errors are ignored.
            InputBox.Text = "";
            _plan.Reset();
            RebuildMessageVms();
            BuildThemeChips();
            SyncStatus();
            try { if (SwissWebView.CoreWebView2 is { } web) web.Navigate("https://swiss.local/engine.html"); } catch { }
        }

        /// <summary>
        /// Loads every stored session on each call and keeps only those whose Engine is "swiss".
        /// </summary>
        public List<PPTSessionSummary> GetPptSessions() => _store.LoadAll().Where(s => s.Engine == "swiss").ToList();


        /// <summary>我的文件统计里云端部分是否可用：跟服务端 flag 走。</summary>
        public bool ServerTrackEnabled => _server.IsEnabled;

        /// <summary>功能配置到达后补一次 resume。</summary>
        public void OnFeatureConfigApplied() { _server.ResumeInflight(); OnSessionsChanged?.Invoke(); }

        // MARK: - 我的文件（本地 + 云端合并）

        public List<MergedPptRow> GetMergedPptRows() => MergedPptRow.Merge(_server.Tasks, GetPptSessions(), _server.IsEnabled);

        /// <summary>打开一行：本地命中走 swiss.local 沙盒页；纯云端走 deck 接口。</summary>
        public void OpenRow(MergedPptRow row)
        {
            // Precedence: local stored HTML opens immediately; a local session without HTML and
            // without a server task opens chat only; a local row with a server task falls through
            // to the server branch, keeping its local messages and input.
            if (row.Local is { } loc)
            {
                var html = _store.LoadHtml(loc.Id);
                if (!string.IsNullOrEmpty(html))
                {
                    _plan.AdoptSession(loc.Id, loc.Title, loc.Messages, null, hasDeck: true, inputMarkdown: loc.InputMarkdown);
                    _svc.LoadDeck(html, loc.Id);
                    SyncStatus();
                    return;
                }
                if (row.Server == null)
                {
                    _plan.AdoptSession(loc.Id, loc.Title, loc.Messages, null, hasDeck: false, inputMarkdown: loc.InputMarkdown);
                    InputBox.Text = "";
                    SyncStatus();
                    return;
                }
            }
            if (row.Server is { HasDeck: true } t)
            {
                // A server SessionId that is not a valid Guid gets a fresh Guid, so the opened
                // deck is tracked under a new session id.
                var sid = Guid.TryParse(t.SessionId, out var g) ? g : Guid.NewGuid();
                _plan.AdoptSession(sid, t.Title, row.Local?.Messages, t.Style, hasDeck: true, inputMarkdown: row.Local?.InputMarkdown);
                _server.OpenDeck(t.TaskId, sid);
                SyncStatus();
                return;
            }
            // Reached when neither local HTML nor a server deck is available; the message depends
            // on whether the task is still running.
            _appState.ShowBubble(row.IsRunning ? "这份还在生成中" : "这份没有可打开的内容", Models.BubbleType.Info, 2500);
        }

        /// <summary>删除一行：同时删本地文件与云端记录（各取所需）。</summary>
        public async Task DeleteRowAsync(MergedPptRow row)
        {
            // The local copy is deleted first and synchronously, then the server record; the host
            // refresh comes after both.
            if (row.Local is { } loc) _store.Delete(loc.Id);
            if (row.Server is { } t) await _server.DeleteAsync(t.TaskId);
            OnSessionsChanged?.Invoke();
        }

        /// <summary>把本地 deck 上传到云端。</summary>
        public async Task UploadRowAsync(MergedPptRow row)
        {
            // Only rows with a local part can upload, and only when stored HTML exists; missing
            // InputMarkdown is sent as an empty string.
            if (row.Local is not { } loc) return;
            var html = _store.LoadHtml(loc.Id);
            if (string.IsNullOrEmpty(html))
            {
                _appState.ShowBubble("本机没有这份 deck 的内容，传不了", Models.BubbleType.Warning, 3000); return;
            }
            var (ok, err) = await _server.UploadLocalDeckAsync(html, loc.Title, loc.Id, loc.InputMarkdown ?? "");
            _appState.ShowBubble(ok ? "已上传到云端" : "上传失败：" + err,
                ok ? Models.BubbleType.Success : Models.BubbleType.Error, ok ? 2500 : 4000);
            if (ok) OnSessionsChanged?.Invoke();
        }

        public void ReloadForTenantSwitch()
        {
            // Forwards the tenant switch to both services.
            _svc.ReloadForTenantSwitch();
            _server.ReloadForTenantSwitch();
        }

        // MARK: - WebView2 桥

        /// <summary>引擎 postMessage 入口：JS 侧发 {reqId,cmd,args}，交给服务处理。</summary>
        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Missing or non-string reqId and cmd become empty strings; args is cloned because the
            // JsonDocument is disposed at the end of the using, and a missing args arrives as a
            // default JsonElement of kind Undefined.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                var reqId = root.TryGetProperty("reqId", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.String ? (a.GetString() ?? "") : "";
                var cmd = root.TryGetProperty("cmd", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.String ? (b.GetString() ?? "") : "";
                var args = root.TryGetProperty("args", out var c) ? c.Clone() : default(System.Text.Json.JsonElement);
                _svc.HandleBridge(reqId, cmd, args);
            }
            catch (Exception ex) { Logger.Warn("[SwissPPT] webmessage parse: " + ex.Message); }
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only successful navigations notify the service and reapply the theme, since each new
            // document must receive the host theme again.
            if (e.IsSuccess)
            {
                _svc.WebViewDidFinishLoad();
                ApplyWebViewColorScheme();
            }
        }

        private void OnResumeClick(object sender, RoutedEventArgs e)
        {
            // The plan resumes from the service's checkpoint; the banner disappears on the next
            // resync once the plan is busy or in the preview state.
            _plan.ResumeSwissGeneration();
            SyncStatus();
        }

        private void OnDiscardClick(object sender, RoutedEventArgs e)
        {
            // Dropping the checkpoint makes HasResumableGeneration false, which hides the banner
            // in SyncStatus.
            _svc.ClearCheckpoint();
            SyncStatus();
        }

        // MARK: - deck 控制 / 导出

        private async Task<int> DeckCountAsync()
        {
            // ExecuteScriptAsync returns JSON text, so a count arrives as, for example, "12"; a
            // missing WebView, a missing function or a non-integer result such as "null" all yield
            // -1.
            if (SwissWebView.CoreWebView2 is not { } web) return -1;
            var raw = await web.ExecuteScriptAsync("typeof window.__swissDeckCount === 'function' ? window.__swissDeckCount() : -1");
            return int.TryParse(raw, out var n) ? n : -1;
        }

        private Task GotoAsync(int i)
            => SwissWebView.CoreWebView2?.ExecuteScriptAsync($"window.__swissDeckGoto && window.__swissDeckGoto({i})") ?? Task.CompletedTask;

        private Task HideTextAsync(bool on)
            => SwissWebView.CoreWebView2?.ExecuteScriptAsync($"window.__swissDeckHideText && window.__swissDeckHideText({(on ? "true" : "false")})") ?? Task.CompletedTask;

        private async Task<string> ExtractAsync()
        {
            if (SwissWebView.CoreWebView2 is not { } web) return "";
            // The extract function's string result arrives JSON-encoded, so it is unwrapped before
            // use.
            return UnwrapString(await web.ExecuteScriptAsync("window.__swissDeckExtract ? window.__swissDeckExtract() : ''"));
        }

        private static string UnwrapString(string raw)
        {
            // Script results are JSON: a raw "\"a\\nb\"" becomes a, a newline and b; empty or
            // "null" becomes ""; a non-string value such as 5 fails to deserialize and is returned
            // as raw text.
            if (string.IsNullOrEmpty(raw) || raw == "null") return "";
            try { return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? ""; }
            catch { return raw; }
        }

        /// <summary>抓当前页的合成图：CapturePreviewAsync 抓整个 WebView2 视口 PNG，
        /// 再按预览 iframe 在页面内的 CSS 矩形换算成像素裁切框，裁出后编码为 JPEG。</summary>
        private async Task<(byte[] Bytes, int PixelWidth, int PixelHeight)?> SnapshotDeckPageAsync()
        {
            // Scale maps CSS pixels to bitmap pixels: with innerWidth 1000 and a 1500-pixel PNG
            // the scale is 1.5, so an iframe at (200, 40) sized 600×338 is cropped at (300, 60)
            // sized 900×507; any failure returns null.
            var web = SwissWebView.CoreWebView2;
            if (web == null) return null;
            try
            {
                // 抓 engine 预览 iframe 在 webview 内的 CSS 逻辑矩形
                var rectScript = "(function(){var f=document.querySelector('.preview-pane iframe');if(!f)return '';var r=f.getBoundingClientRect();return JSON.stringify({x:r.left,y:r.top,w:r.width,h:r.height,iw:window.innerWidth});})()";
                var rectRaw = UnwrapString(await web.ExecuteScriptAsync(rectScript));
                if (string.IsNullOrEmpty(rectRaw)) return null;
                var obj = System.Text.Json.Nodes.JsonNode.Parse(rectRaw)?.AsObject();
                if (obj == null) return null;
                double rx = obj["x"]?.GetValue<double>() ?? 0, ry = obj["y"]?.GetValue<double>() ?? 0;
                double rw = obj["w"]?.GetValue<double>() ?? 0, rh = obj["h"]?.GetValue<double>() ?? 0;
                double iw = obj["iw"]?.GetValue<double>() ?? 0;
                // Rejects a hidden or collapsed iframe (2 px or less) and guards the later
                // division by innerWidth.
                if (rw <= 2 || rh <= 2 || iw <= 0) return null;
                // 全视口 PNG，再按比例裁出 iframe 矩形
                await using var pngStream = new MemoryStream();
                await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, pngStream);
                pngStream.Position = 0;
                // OnLoad decodes the frame fully while the stream is still open, so the crop does
                // not depend on the stream later.
                var frame = BitmapFrame.Create(pngStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var scale = frame.PixelWidth / iw;
                int x0 = (int)Math.Round(rx * scale), y0 = (int)Math.Round(ry * scale);
                int w = (int)Math.Round(rw * scale), h = (int)Math.Round(rh * scale);
                // Clamping keeps the crop origin inside the bitmap and the width and height at
                // least 1 and within its edges, so rounding or a partly off-screen iframe cannot
                // produce an invalid rectangle.
                x0 = Math.Max(0, Math.Min(x0, frame.PixelWidth - 1)); y0 = Math.Max(0, Math.Min(y0, frame.PixelHeight - 1));
                w = Math.Max(1, Math.Min(w, frame.PixelWidth - x0)); h = Math.Max(1, Math.Min(h, frame.PixelHeight - y0));
                var cropped = new CroppedBitmap(frame, new System.Windows.Int32Rect(x0, y0, w, h));
                // JPEG at quality 85 keeps the per-page payload smaller than the PNG capture.
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                return (ms.ToArray(), cropped.PixelWidth, cropped.PixelHeight);
            }
            catch (Exception ex)
            {
                Logger.Warn("[SwissPPT] snapshot failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>逐页「抓页像素（文字层隐藏）+ 抽文字层」拼 JSON 交服务端导出 pptx。
        /// outPath 非 null 写文件，null 落 Downloads。</summary>
        private async Task<(bool Success, string Error)> ExportPptxAsync(string name, string? outPath)
        {
            // Per page: go to the page, wait 700 ms for the transition, extract the text layer,
            // hide text, wait 120 ms, capture the background, restore text; afterwards the deck
            // returns to page 0.
            if (SwissWebView.CoreWebView2 == null) return (false, "预览未就绪");
            var count = await DeckCountAsync();
            // A count of -1 means the engine script is not ready, while 0 means there are no
            // slides; both stop the export.
            if (count <= 0) return (false, count == 0 ? "无幻灯片" : "预览脚本未就绪");
            var slides = new List<string>();
            for (var i = 0; i < count; i++)
            {
                await GotoAsync(i);
                await Task.Delay(700); // 等切页完成
                var extract = await ExtractAsync();
                await HideTextAsync(true);
                await Task.Delay(120);
                var snap = await SnapshotDeckPageAsync(); // 隐文字层后再抓，避免像素底图带字
                await HideTextAsync(false);
                var js = BuildPptxPageJson(extract, snap);
                // Pages with neither elements nor a background image are skipped, so the slide
                // count can be lower than the deck count.
                if (js != null) slides.Add(js);
            }
            await GotoAsync(0);
            if (slides.Count == 0) return (false, "页面元素为空");
            var bytes = await _sls.ExportPptxAsync(slides);
            if (bytes == null || bytes.Length == 0) return (false, "服务端导出失败");
            if (outPath != null)
            {
                try { File.WriteAllBytes(outPath, bytes); return (true, ""); }
                catch (Exception ex) { return (false, "写入失败：" + ex.Message); }
            }
            // Without an explicit path the file goes straight to Downloads, with no dialog.
            return SaveToDownloads(name, "pptx", bytes);
        }

        /// <summary>单页 JSON：抽出的文字层 JSON + 可选 bgImage（隐文字层抓帧得到的 jpeg data URI）。
        /// 既无元素也无底图时返回 null。</summary>
        private static string? BuildPptxPageJson(string extractJson, (byte[] Bytes, int PixelWidth, int PixelHeight)? snap)
        {
            System.Text.Json.Nodes.JsonObject page;
            try
            {
                // Empty, invalid or non-object extract text becomes an empty object, and elements
                // is then normalized to an array; with an empty extract and no snapshot the result
                // is {"elements":[]}, which has no content and returns null.
                page = string.IsNullOrEmpty(extractJson)
                    ? new System.Text.Json.Nodes.JsonObject()
                    : (System.Text.Json.Nodes.JsonNode.Parse(extractJson)?.AsObject() ?? new System.Text.Json.Nodes.JsonObject());
            }
            catch { page = new System.Text.Json.Nodes.JsonObject(); }
            if (page["elements"] is not System.Text.Json.Nodes.JsonArray) page["elements"] = new System.Text.Json.Nodes.JsonArray();
            if (snap is { } s)
                page["bgImage"] = "data:image/jpeg;base64," + Convert.ToBase64String(s.Bytes);
            var elements = page["elements"] as System.Text.Json.Nodes.JsonArray;
            bool hasContent = (elements?.Count ?? 0) > 0 || page["bgImage"] != null;
            if (!hasContent) return null;
            return page.ToJsonString();
        }

        private async Task<(bool Success, string Error)> ExportPdfAsync(string name, string? outPath)
        {
            // Uses screenshots only, with no text hiding or extraction; pages whose snapshot fails
            // are left out of the PDF.
            if (SwissWebView.CoreWebView2 == null) return (false, "预览未就绪");
            var count = await DeckCountAsync();
            if (count <= 0) return (false, count == 0 ? "无幻灯片" : "预览脚本未就绪");
            var pages = new List<(byte[] Bytes, int PixelWidth, int PixelHeight)>();
            for (var i = 0; i < count; i++)
            {
                await GotoAsync(i);
                await Task.Delay(700);
                if (await SnapshotDeckPageAsync() is { } p) pages.Add(p);
            }
            await GotoAsync(0);
            var bytes = SwissPdfImageWriter.Build(pages);
            if (bytes == null || bytes.Length == 0) return (false, "无内容");
            if (outPath != null)
            {
                try { File.WriteAllBytes(outPath, bytes); return (true, ""); }
                catch (Exception ex) { return (false, "写入失败：" + ex.Message); }
            }
            // Unlike the PPTX path, the PDF path with no explicit path asks the user where to
            // save.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出 PDF",
                FileName = Sanitize(name) + ".pdf",
                Filter = "PDF|*.pdf"
            };
            // ShowDialog returns bool?, so both null and false count as a cancel and return the
            // "cancelled" error string.
            if (dlg.ShowDialog() is not true) return (false, "cancelled");
            try { File.WriteAllBytes(dlg.FileName, bytes); OpenInExplorer(dlg.FileName); return (true, ""); }
            catch (Exception ex) { return (false, "写入失败：" + ex.Message); }
        }

        private Task<bool> ExportDeckAsync(string name, string content)
        {
            // The content is deck HTML supplied by the service; the work is synchronous but
            // wrapped in Task to fit the handler's signature.
            if (string.IsNullOrEmpty(content)) return Task.FromResult(false);
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出瑞士风 PPT",
                FileName = Sanitize(name) + ".html",
                Filter = "HTML|*.html"
            };
            if (dlg.ShowDialog() is not true) return Task.FromResult(false);
            try { File.WriteAllText(dlg.FileName, content); OpenInExplorer(dlg.FileName); return Task.FromResult(true); }
            catch (Exception ex) { Logger.Warn("[SwissPPT] export html failed: " + ex.Message); return Task.FromResult(false); }
        }

        // MARK: - 文件落盘工具

        private static (bool, string) SaveToDownloads(string name, string ext, byte[] bytes)
        {
            // Writes into Downloads under the user profile, creating it if needed; an empty
            // sanitized name becomes "presentation", and an existing deck.pptx leads to deck_<unix
            // seconds>.pptx.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(dir);
                var baseName = Sanitize(name);
                if (string.IsNullOrEmpty(baseName)) baseName = "presentation";
                var path = Path.Combine(dir, $"{baseName}.{ext}");
                if (File.Exists(path)) path = Path.Combine(dir, $"{baseName}_{DateTimeOffset.Now.ToUnixTimeSeconds()}.{ext}");
                File.WriteAllBytes(path, bytes);
                OpenInExplorer(path);
                return (true, "");
            }
            catch (Exception ex) { return (false, "写入失败：" + ex.Message); }
        }

        private static string Sanitize(string name)
        {
            // Removes the nine listed characters and trims, so " Q3: plan/v2 " becomes "Q3
            // planv2".
            char[] bad = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
            return new string((name ?? "").Where(c => Array.IndexOf(bad, c) < 0).ToArray()).Trim();
        }

        private static void OpenInExplorer(string path)
        {
            // /select opens the containing folder with the file highlighted; launch failures are
            // ignored because the file is already written.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
            catch { }
        }
    }
}
