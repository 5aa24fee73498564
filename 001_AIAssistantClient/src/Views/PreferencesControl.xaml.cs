/*
 * Backs the preferences page: a left index of the visible sections drives a single scrolling right
 * pane. The page also shows account, cloud/local health, Feishu authorization, voice, theme,
 * update, log and diagnostics state. Every Loaded refreshes the status rows from AppState and the
 * services. Only the first Loaded builds the index, wires bottom-spacer sizing and subscribes to
 * AppState, browser bridge and update-service change events; those handlers queue their redraws on
 * the dispatcher. Index clicks and scroll events share _activeSection, and _suppressScrollSync
 * keeps programmatic scrolling from fighting the scroll tracker. Logs are read on first expand and
 * then filtered in memory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using ConfigManager = AIAssistantClient.Services.ConfigManager;
using OAuthManager = AIAssistantClient.Services.OAuthManager;

namespace AIAssistantClient.Views;

public partial class PreferencesControl : UserControl
{
    /// <summary>
    /// Shared application state: read for display, written by the Feishu check and the
    /// feature-config refresh, and its PropertyChanged redraws the Feishu, connection and health
    /// rows.
    /// </summary>
    private readonly AppState _appState;
    private readonly ServerlessAPIClient _api;
    /// <summary>
    /// Optional; when null, RefreshAboutTab returns at once, the check and install handlers do
    /// nothing, and the About badge stays collapsed because both flags fall back to false.
    /// </summary>
    private readonly UpdateCheckService? _updateService;
    private readonly ConfigManager? _config;
    private readonly OAuthManager? _oauthManager;
    private readonly HealthSnapshotService? _healthSnapshotService;
    private readonly SupportBundleService? _supportBundleService;
    private readonly DiagnosticUploadService? _diagnosticUploadService;
    private readonly VoiceService? _voiceService;
    /// <summary>
    /// Raised while LoadVoicePicker refills the combo box, so the selection changes it causes are
    /// ignored by OnVoiceSelectionChanged instead of being saved and spoken.
    /// </summary>
    private bool _voicePickerInitializing;
    /// <summary>
    /// Flipped by OnToggleLogs; it only controls whether the log panel is shown.
    /// </summary>
    private bool _logsExpanded;
    /// <summary>
    /// Makes the first expand read the log file; later expands reuse _allLogLines until Refresh is
    /// pressed.
    /// </summary>
    private bool _logsLoaded;
    /// <summary>
    /// Up to the last 2000 lines of the current month's log; RenderLog filters this list and never
    /// reads the file itself.
    /// </summary>
    private List<string> _allLogLines = new();

    /// <summary>
    /// OnLoaded runs on every Loaded event; this flag lets the one-time setup and event
    /// subscriptions happen once only.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Dot next to the About index entry. It is created by MakeIndexContent and stays null until
    /// the index is built, or if the About section is hidden.
    /// </summary>
    private System.Windows.Shapes.Ellipse? _aboutBadge;

    // ===== 左索引 / 右连续滚动 =====
    // 日志常驻为一节。
    private int _activeSection;
    /// <summary>
    /// True while a click-driven scroll animates and for 450 ms after. This stops
    /// OnPrefsScrollChanged from moving the highlight onto the sections the animation passes over.
    /// </summary>
    private bool _suppressScrollSync;
    /// <summary>
    /// Pixels from the top of the viewport. A section whose top is at or above this line counts as
    /// active, and the bottom spacer is sized so the last section can reach it.
    /// </summary>
    private const double AnchorOffset = 40;

    private static readonly string AppVersion = "v" + (System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "1.0.0");
    /// <summary>
    /// Per-user roaming folder that holds the logs and the diagnostics subfolder, and is shown as
    /// the config path.
    /// </summary>
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIAssistantClient");

    /// <summary>
    /// Three display states that both RemoteHealth and the local-service mapping reduce
    /// ServiceStatus to, rendered by SetHealthRow and UpdateConnectionRow.
    /// </summary>
    private enum HealthState
    {
        Ok,
        Bad,
        Unknown,
    }

    /// <summary>
    /// Row model for the recent-incidents list; built only through From, with immutable init
    /// properties.
    /// </summary>
    private sealed class IncidentViewModel
    {
        public string SeverityIcon { get; init; } = "ℹ";
        public Brush SeverityColor { get; init; } = new SolidColorBrush(Color.FromRgb(153, 153, 153));
        public string EventName { get; init; } = "";
        public string Message { get; init; } = "";
        public string TimeText { get; init; } = "";

        public static IncidentViewModel From(IncidentRecord r)
        {
            // Only the exact lowercase strings "error" and "critical" count as critical; any other
            // severity or casing gets the grey info style.
            var critical = r.Severity is "error" or "critical";
            return new IncidentViewModel
            {
                SeverityIcon = critical ? "✗" : "ℹ",
                SeverityColor = critical
                    ? new SolidColorBrush(Color.FromRgb(229, 57, 53))
                    : new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                EventName = PreferencesControl.IncidentTitle(r.EventName),
                Message = r.Message,
                TimeText = DateTimeOffset.FromUnixTimeSeconds(r.OccurredAt).ToLocalTime().ToString("HH:mm"),
            };
        }
    }

    /// <summary>
    /// Only appState and api are required. Every other service may be omitted, and the page then
    /// hides or skips the features that need it.
    /// </summary>
    public PreferencesControl(AppState appState, ServerlessAPIClient api,
        UpdateCheckService? updateService = null, ConfigManager? config = null,
        OAuthManager? oauthManager = null, HealthSnapshotService? healthSnapshotService = null,
        SupportBundleService? supportBundleService = null,
        DiagnosticUploadService? diagnosticUploadService = null,
        VoiceService? voiceService = null,
        CliKeyService? cliKeyService = null)
    {
        // Must run first so the named XAML elements exist before anything below or in OnLoaded
        // touches them.
        InitializeComponent();
        _appState = appState;
        _api = api;
        _updateService = updateService;
        _config = config;
        _oauthManager = oauthManager;
        _healthSnapshotService = healthSnapshotService;
        _supportBundleService = supportBundleService;
        _diagnosticUploadService = diagnosticUploadService;
        _voiceService = voiceService;
        // All filling of the controls waits for Loaded, when resources such as the brushes used by
        // FindResource can be resolved from the tree.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The first block runs on every load so the rows match the current state each time the page is
    /// shown again.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateFeishuAuthRow();
        // Started without awaiting; its results are written to AppState flags, and their change
        // events redraw the Feishu row.
        _ = RefreshFeishuAuthAsync();
        UpdateConnectionRow();
        UpdateHealthRows();
        // Fire-and-forget; a generation check inside discards results from superseded calls.
        _ = RefreshDeviceQueueAsync();
        UpdateBrowserBridgeRow();
        LoadGeneralTab();
        // On later loads, stop here so the index is not rebuilt and the handlers are not
        // subscribed a second time.
        if (_loaded) return;
        _loaded = true;
        // Built once from whichever sections are visible at this moment, because Sections filters
        // on Visibility.
        BuildIndexColumn();
        // The spacer depends on both the viewport height and the last section's height. It is
        // recomputed when either changes, and once at Background priority after the first layout,
        // when ActualHeight values exist.
        PrefsScroll.SizeChanged += (_, _) => UpdateBottomSpacer();
        SecAbout.SizeChanged += (_, _) => UpdateBottomSpacer();
        Dispatcher.InvokeAsync(UpdateBottomSpacer, System.Windows.Threading.DispatcherPriority.Background);

        RefreshDiagnosticsSummary();

        TbVersion.Text = $"版本 {AppVersion}  ·  编译于 {BuildInfo.BuildDate}";
        // 构建戳：单行、可选中，方便一眼确认装的是哪个构建，复制后发出去不截断。
        TbBuildStamp.Text = BuildInfo.Display;

        // Subscribed once, guarded by _loaded; both handlers only queue work on the dispatcher.
        _appState.PropertyChanged += OnAppStatePropertyChanged;
        AIAssistantClient.Services.BrowserBridgeService.Shared.PropertyChanged += OnBrowserBridgeChanged;
        if (_updateService != null)
        {
            _updateService.PropertyChanged += OnUpdateServicePropertyChanged;
            RefreshAboutTab();
        }
    }

    /// <summary>
    /// The update service may raise PropertyChanged off the UI thread, so the redraw is queued on
    /// the dispatcher.
    /// </summary>
    private void OnUpdateServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.InvokeAsync(RefreshAboutTab);
    }

    /// <summary>
    /// Shows exactly one of five panels, with priority ready &gt; downloading &gt; checking &gt;
    /// error &gt; up to date. For example, IsChecking with an UpdateError set shows the checking
    /// panel, because idle is false.
    /// </summary>
    private void RefreshAboutTab()
    {
        if (_updateService is null) return;

        var isChecking = _updateService.IsChecking;
        var isDownloading = _updateService.IsDownloading;
        var updateReady = _updateService.UpdateReady;
        var hasError = !string.IsNullOrEmpty(_updateService.UpdateError);
        var stagedVersion = _updateService.StagedVersion ?? "";
        // Prefers the version being downloaded, then the latest known version, then empty text.
        var downloadingVersion = _updateService.DownloadingVersion ?? _updateService.LatestVersion ?? "";

        var idle = !isChecking && !isDownloading && !updateReady;
        UpdatePanelChecking.Visibility = (isChecking && !isDownloading && !updateReady) ? Visibility.Visible : Visibility.Collapsed;
        UpdatePanelDownloading.Visibility = (isDownloading && !updateReady) ? Visibility.Visible : Visibility.Collapsed;
        UpdatePanelReady.Visibility = updateReady ? Visibility.Visible : Visibility.Collapsed;
        UpdatePanelError.Visibility = (idle && hasError) ? Visibility.Visible : Visibility.Collapsed;
        UpdatePanelLatest.Visibility = (idle && !hasError) ? Visibility.Visible : Visibility.Collapsed;

        if (isDownloading)
        {
            // A revalidation notice from the service replaces the default downloading text when
            // present.
            TbDownloadingVersion.Text = _updateService.RevalidateNotice
                ?? $"正在下载新版本 {downloadingVersion}...";
            // Animated rather than assigned, so frequent progress events move the bar smoothly.
            AnimateProgress(PbDownload, _updateService.DownloadProgress);
        }

        if (updateReady)
        {
            // First line names the staged version; the second line is the text UpdateCopy builds
            // from the current and staged versions.
            TbUpdateReadyVersion.Text = $"新版本 {stagedVersion} 已就绪\n"
                + UpdateCopy.DirectUpdate(_updateService.CurrentVersion, stagedVersion);
            // Disabled while an install is in progress; the label comes from the service, given
            // the default caption.
            BtnInstallUpdate.IsEnabled = !_updateService.InstallBusy;
            BtnInstallUpdate.Content = _updateService.InstallButtonTitle("立即安装并重启");
            // Trimmed, so notes made of only whitespace collapse the block just as null notes do.
            var md = _updateService.ReleaseNotes?.Trim();
            ReleaseNotesMd.Text = md ?? "";
            ReleaseNotesMd.Visibility = string.IsNullOrEmpty(md) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (hasError)
        {
            // Written whenever an error exists, even if a higher-priority panel hides it, so the
            // text is current once the service goes idle.
            TbUpdateError.Text = _updateService.UpdateError!;
        }

        if (idle && !hasError)
        {
            TbUpdateStatus.Text = "已是最新版本";
        }

        // The index badge follows every update-state change, including from RefreshAboutTab's
        // event-driven calls.
        UpdateAboutBadge();
    }

    /// <summary>
    /// Both handlers forward to the service and do nothing when it was not supplied.
    /// </summary>
    private void OnCheckUpdate(object sender, RoutedEventArgs e) => _updateService?.CheckForUpdates();
    private void OnInstallUpdate(object sender, RoutedEventArgs e)
        => _updateService?.InstallUpdate(explicitUserAction: true);

    private static void AnimateProgress(ProgressBar progressBar, double value)
    {
        // Clamped to the bar's range (0–1 in XAML) so an out-of-range progress value cannot
        // drive the animation past either end.
        var clamped = Math.Clamp(value, progressBar.Minimum, progressBar.Maximum);
        // HoldEnd keeps the bar at the target after 260 ms. SnapshotAndReplace starts each new
        // animation from the bar's current animated value, so back-to-back progress events replace
        // each other without jumps.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            To = clamped,
            Duration = TimeSpan.FromMilliseconds(260),
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };

        progressBar.BeginAnimation(
            System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            animation,
            System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Opens the data folder through the shell; any failure to launch is ignored.
    /// </summary>
    private void OnOpenLogFolder(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo { FileName = AppDataDir, UseShellExecute = true }); }
        catch { /* Ignore */ }
    }

    /// <summary>
    /// The folder is created first, so the shell can open it even before anything has been
    /// exported.
    /// </summary>
    private void OnOpenDiagnosticsFolder(object sender, RoutedEventArgs e)
    {
        var diagnosticsDir = Path.Combine(AppDataDir, "diagnostics");
        try
        {
            Directory.CreateDirectory(diagnosticsDir);
            Process.Start(new ProcessStartInfo { FileName = diagnosticsDir, UseShellExecute = true });
        }
        catch { /* Ignore */ }
    }

    // ===== 左索引 / 右连续滚动 =====

    /// <summary>可见分区 (索引标题, 图标, 内容容器)。</summary>
    private (string Title, string Glyph, FrameworkElement Section)[] Sections =>
        new (string Title, string Glyph, FrameworkElement Section)[]
        {
            ("通用", "\uE713", SecGeneral),      // ⚙
            ("诊断", "\uE950", SecDiagnostics),  // 诊断图标
            ("日志", "\uE8FD", SecLogs),          // 日志图标
            ("关于", "\uE946", SecAbout),         // ⓘ
        }.Where(s => s.Section.Visibility == Visibility.Visible).ToArray();

    /// <summary>
    /// One button per visible section, in Sections order at build time; position i maps to section
    /// i for highlighting.
    /// </summary>
    private readonly List<Button> _indexButtons = [];

    /// <summary>
    /// Rebuilds the index from scratch and clamps the remembered section to the new count. For
    /// example, 6 with four sections becomes 3, and with no sections Min yields -1, which Max lifts
    /// to 0.
    /// </summary>
    private void BuildIndexColumn()
    {
        IndexColumn.Children.Clear();
        _indexButtons.Clear();
        _aboutBadge = null;
        var items = Sections;
        _activeSection = Math.Max(0, Math.Min(_activeSection, items.Length - 1));
        for (var i = 0; i < items.Length; i++)
        {
            // A for-loop variable is shared across iterations, so the click lambda captures this
            // per-iteration copy instead of the final value of i.
            var idx = i;
            var btn = new Button
            {
                Content = MakeIndexContent(items[i].Title, items[i].Glyph, items[i].Section == SecAbout),
                Style = (Style)FindResource("PrefsIndexBtnStyle"),
                Tag = idx,
            };
            // The content is a composite panel, so the title is set explicitly as the accessible
            // name.
            System.Windows.Automation.AutomationProperties.SetName(btn, items[i].Title);
            btn.Click += (_, _) => ScrollToSection(idx);
            IndexColumn.Children.Add(btn);
            _indexButtons.Add(btn);
        }
        // Replaces the numeric Tag set above with the "active"/"idle" state strings.
        UpdateIndexHighlight();
        UpdateAboutBadge();
    }

    /// <summary>
    /// Builds one index entry: a fixed 20-pixel glyph column keeps the labels aligned, and the
    /// About entry also gets the hidden 7-pixel badge stored in _aboutBadge.
    /// </summary>
    private FrameworkElement MakeIndexContent(string label, string glyph, bool isAbout)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Width = 20,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (isAbout)
        {
            _aboutBadge = new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            panel.Children.Add(_aboutBadge);
        }
        return panel;
    }

    /// <summary>「关于」左索引上的角标：有新版就绪用强调色，发现新版/有更新用琥珀。</summary>
    private void UpdateAboutBadge()
    {
        // Nothing to update before BuildIndexColumn has created the badge.
        if (_aboutBadge is null) return;
        var ready = _updateService?.UpdateReady ?? false;
        var available = _updateService?.UpdateAvailable ?? false;
        _aboutBadge.Visibility = ready || available ? Visibility.Visible : Visibility.Collapsed;
        // Accent colour when an update is staged and ready; amber when one is only available.
        _aboutBadge.Fill = ready ? (Brush)FindResource("AccentBrush") : new SolidColorBrush(Color.FromRgb(245, 158, 11));
    }

    /// <summary>打开设置后直接滚动到关于分区。</summary>
    public void NavigateToUpdate()
    {
        // Deferred to Background priority with a forced layout, so section positions are valid
        // when the page has just been shown; if About is hidden, FindIndex gives -1 and nothing
        // scrolls.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateLayout();
            var idx = Array.FindIndex(Sections, s => s.Section == SecAbout);
            if (idx >= 0) ScrollToSection(idx);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>滚动（程序化、ease-in-out，0.25s）到分区顶部。</summary>
    private void ScrollToSection(int index)
    {
        // Highlights the target at once, then scrolls to its top measured within PrefsStack.
        // Scroll tracking is muted for 450 ms, which is longer than the 250 ms animation.
        var items = Sections;
        if (index < 0 || index >= items.Length) return;
        _activeSection = index;
        UpdateIndexHighlight();

        var transform = items[index].Section.TransformToAncestor(PrefsStack);
        // The section's top within the stacked content is used directly as the vertical offset to
        // scroll to.
        var y = transform.Transform(new Point(0, 0)).Y;

        _suppressScrollSync = true;
        AnimateScrollTo(y);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        timer.Tick += (s, _) =>
        {
            _suppressScrollSync = false;
            ((System.Windows.Threading.DispatcherTimer)s!).Stop();
        };
        timer.Start();
    }

    /// <summary>
    /// ScrollViewer.VerticalOffset is read-only, so an animation clock drives
    /// ScrollToVerticalOffset on every tick. The target is clamped to [0, ScrollableHeight]; e.g.
    /// 1200 with 900 scrollable becomes 900.
    /// </summary>
    private void AnimateScrollTo(double to)
    {
        var anim = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = PrefsScroll.VerticalOffset,
            To = Math.Max(0, Math.Min(to, PrefsScroll.ScrollableHeight)),
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
            },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };
        // FillBehavior.Stop releases the animated value, so the final position is set explicitly
        // once the clock completes.
        anim.Completed += (_, _) => PrefsScroll.ScrollToVerticalOffset(anim.To!.Value);

        var clock = anim.CreateClock();
        clock.CurrentTimeInvalidated += (s, _) =>
        {
            // Interpolates from From toward To by the clock's progress; e.g. From 100, To 500 and
            // progress 0.25 give 200.
            var prog = ((System.Windows.Media.Animation.AnimationClock)s!).CurrentProgress;
            if (prog is { } p)
            {
                PrefsScroll.ScrollToVerticalOffset(anim.From!.Value + (anim.To!.Value - anim.From!.Value) * p);
            }
        };
        clock.Controller?.Begin();
    }

    /// <summary>底部加高占位：目标分区可滚到锚点，不足时常驻补到。</summary>
    private void UpdateBottomSpacer()
    {
        // Sizes the empty space below the last section so it can scroll up to the anchor. For
        // example, top padding 16, viewport 600, anchor 40 and last section 300 give 16 + 600 - 40
        // - 300 + 8 = 284; a taller last section yields 0.
        var items = Sections;
        if (items.Length == 0) return;
        var last = items[^1].Section;
        var vh = PrefsScroll.ViewportHeight;
        // Before the first layout these are 0, and the result would be meaningless.
        if (vh <= 0 || last.ActualHeight <= 0) return;
        var target = Math.Max(0,
            PrefsScroll.Padding.Top + vh - AnchorOffset - last.ActualHeight + 8);
        // Sub-pixel differences are skipped so resizes don't reassign an effectively equal height.
        if (Math.Abs(BottomSpacer.Height - target) > 0.5)
            BottomSpacer.Height = target;
    }

    /// <summary>
    /// Picks the last section whose top is at or above the anchor, or the first if none is. For
    /// example, tops at -300, 20 and 500 make section 1 active.
    /// </summary>
    private void OnPrefsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignored while a click-driven scroll animates, so the highlight stays on the clicked
        // section.
        if (_suppressScrollSync) return;
        var items = Sections;
        var active = 0;
        for (var i = 0; i < items.Length; i++)
        {
            var y = items[i].Section.TransformToAncestor(PrefsScroll)
                .Transform(new Point(0, 0)).Y;
            if (y <= AnchorOffset) active = i;
        }
        if (active != _activeSection)
        {
            _activeSection = active;
            UpdateIndexHighlight();
        }
    }

    /// <summary>
    /// The button state is carried in Tag as "active" or "idle"; _activeSection must index the
    /// current _indexButtons.
    /// </summary>
    private void UpdateIndexHighlight()
    {
        for (var i = 0; i < _indexButtons.Count; i++)
            _indexButtons[i].Tag = i == _activeSection ? "active" : "idle";
    }


    // ===== Tab 1: 通用 =====

    private void LoadGeneralTab()
    {
        // Shows a dash for a signed-in user without a name, and the not-logged-in text otherwise.
        TbUserName.Text = _appState.IsAuthenticated ? (_appState.UserName ?? "—") : "未登录";
        TbUnionId.Text = _appState.UserUnionId ?? "—";
        TbDeviceId.Text = _appState.DeviceId ?? "—";
        TbTenantCode.Text = string.IsNullOrEmpty(_config?.TenantCode) ? "—" : _config!.TenantCode;
        TbConfigPath.Text = AppDataDir;
        UpdateComputerUseStatus();
        // WebView 智能模式为 alpha 实验阶段：有配置时可见
        WebChatPilotOption.Visibility = _config != null ? Visibility.Visible : Visibility.Collapsed;
        // Inverted: the box is checked when native fallback is off. With no config, null != true
        // gives checked.
        CbWebChatPilot.IsChecked = _config?.WebChatNativeFallback != true;

        // Radio buttons mirror the current theme mode; at most one of them matches.
        var mode = ThemeManager.Shared.Mode;
        RbThemeAuto.IsChecked = mode == ThemeManager.ThemeMode.Auto;
        RbThemeLight.IsChecked = mode == ThemeManager.ThemeMode.Light;
        RbThemeDark.IsChecked = mode == ThemeManager.ThemeMode.Dark;

        LoadVoicePicker();
    }

    /// <summary>云端连接状态行。</summary>
    private void UpdateConnectionRow()
    {
        // Maps RemoteHealth to text and a dot colour; Unknown shows the connecting text.
        switch (RemoteHealth())
        {
            case HealthState.Ok:
                TbConnStatus.Text = "云端已连接";
                TbConnDot.Foreground = (Brush)FindResource("SuccessBrush");
                break;
            case HealthState.Bad:
                TbConnStatus.Text = "云端未连接";
                TbConnDot.Foreground = (Brush)FindResource("DangerBrush");
                break;
            default:
                TbConnStatus.Text = "连接中…";
                TbConnDot.Foreground = (Brush)FindResource("TextTertiaryBrush");
                break;
        }
    }

    /// <summary>
    /// Re-entry guard for the feature-config refresh while its request is pending.
    /// </summary>
    private bool _refreshingConfig;

    /// <summary>手动拉取一次功能开关，
    /// 拿到最新值后直接落入 AppState（会触发 FeatureConfig 变化 → UI 刷新）。</summary>
    private async void OnRefreshFeatureConfig(object sender, RoutedEventArgs e)
    {
        if (_refreshingConfig) return;
        _refreshingConfig = true;
        BtnRefreshConfig.IsEnabled = false;
        BtnRefreshConfig.Content = "拉取中…";
        TbConfigHint.Text = "";
        try
        {
            // The fingerprint taken before fetching tells the hint whether anything actually
            // changed.
            var before = _appState.FeatureConfig.Fingerprint;
            // Sends an empty tenant when no config was supplied.
            var (cfg, ok) = await _api.TryFetchFeatureConfigAsync(_config?.TenantCode ?? "");
            if (!ok)
            {
                TbConfigHint.Text = "拉取失败，请重试";
                return;
            }
            TbConfigHint.Text = cfg.Fingerprint == before ? "已是最新" : "配置已更新";
            _appState.FeatureConfig = cfg;   // 始终显式写入：保证控件和缓存与拉取到的值一致
        }
        catch (Exception ex)
        {
            Logger.Warn("[Prefs] 拉取功能开关失败：" + ex.Message);
            TbConfigHint.Text = "拉取失败，请重试";
        }
        finally
        {
            _refreshingConfig = false;
            BtnRefreshConfig.IsEnabled = true;
            BtnRefreshConfig.Content = "拉取最新配置";
        }
        // Captured after finally, so the timed clear below only erases this exact message. The
        // early return on failure also runs finally but skips this, so the failure hint stays
        // until the next click clears it.
        var shown = TbConfigHint.Text;
        // The continuation runs on the thread pool, so the check and clear are queued back to the
        // dispatcher.
        _ = Task.Delay(2500).ContinueWith(_ => Dispatcher.InvokeAsync(() =>
        {
            if (TbConfigHint.Text == shown) TbConfigHint.Text = "";
        }));
    }

    private void OnBrowserBridgeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Dispatcher.InvokeAsync(UpdateBrowserBridgeRow);

    /// <summary>
    /// Text chosen in order: connected first; else no extension IDs means disabled; otherwise not
    /// connected.
    /// </summary>
    private void UpdateBrowserBridgeRow()
    {
        var b = AIAssistantClient.Services.BrowserBridgeService.Shared;
        TbBrowserBridgeStatus.Text = b.ExtensionConnected ? "已连接 · 可按会话接管"
            : b.ExtensionIds.Count == 0 ? "已停用 · 扩展 ID 被清空"
            : "未连接 · 需要先装扩展";
    }

    private void OnConfigureBrowserBridge(object sender, RoutedEventArgs e)
    {
        // Modal; the row is redrawn once the setup window closes, whatever the user did there.
        new BrowserBridgeSetupWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        UpdateBrowserBridgeRow();
    }

    /// <summary>手动重新探测两侧健康状态。</summary>
    private void OnRefreshHealth(object sender, RoutedEventArgs e)
    {
        UpdateHealthRows();
        UpdateConnectionRow();
        RefreshDiagnosticsSummary();
    }

    /// <summary>
    /// A live WebSocket counts as healthy regardless of status; otherwise Ready maps to Ok, Error
    /// to Bad, and any other status to Unknown.
    /// </summary>
    private HealthState RemoteHealth() =>
        _appState.IsWebSocketConnected ? HealthState.Ok :
        _appState.RemoteServiceStatus switch
        {
            ServiceStatus.Ready => HealthState.Ok,
            ServiceStatus.Error => HealthState.Bad,
            _ => HealthState.Unknown,
        };


    /// <summary>两服务行呈现：正常用成功色，异常用红色，检查中用次要色。</summary>
    private void UpdateHealthRows()
    {
        // Remote uses the same mapping as the connection row; local has no WebSocket override.
        SetHealthRow(TbHealthRemoteIcon, TbHealthRemoteText, RemoteHealth());
        SetHealthRow(TbHealthLocalIcon, TbHealthLocalText,
            _appState.LocalServiceStatus switch
            {
                ServiceStatus.Ready => HealthState.Ok,
                ServiceStatus.Error => HealthState.Bad,
                _ => HealthState.Unknown,
            });
    }

    /// <summary>
    /// Icon colour follows the state, while the label turns red only for Bad and otherwise uses the
    /// secondary colour.
    /// </summary>
    private void SetHealthRow(TextBlock icon, TextBlock text, HealthState state)
    {
        var (glyph, brushKey, label) = state switch
        {
            HealthState.Ok => ("\uE930" /* ✓ */, "SuccessBrush", "正常"),
            HealthState.Bad => ("\uE711" /* ✗ */, "DangerBrush", "异常"),
            _ => ("\uE946", "TextTertiaryBrush", "检查中…"),
        };
        icon.Text = glyph;
        icon.Foreground = (Brush)FindResource(brushKey);
        text.Text = label;
        text.Foreground = (Brush)FindResource(state == HealthState.Bad ? "DangerBrush" : "TextSecondaryBrush");
    }

    /// <summary>
    /// Refills the voice list from the catalog and selects the stored voice. An ID not in the
    /// catalog, or no config, falls back to index 0 or the default speaker.
    /// </summary>
    private void LoadVoicePicker()
    {
        _voicePickerInitializing = true;
        VoicePicker.Items.Clear();
        foreach (var v in VoiceCatalog.Options)
        {
            VoicePicker.Items.Add(new ComboBoxItem { Content = v.Name, Tag = v.Id });
        }

        var selected = _config != null ? VoiceCatalog.Selected(_config) : VoiceCatalog.DefaultSpeaker;
        var selectedIndex = 0;
        for (var i = 0; i < VoiceCatalog.Options.Count; i++)
        {
            if (VoiceCatalog.Options[i].Id == selected)
            {
                selectedIndex = i;
                break;
            }
        }

        VoicePicker.SelectedIndex = selectedIndex;
        _voicePickerInitializing = false;
    }

    /// <summary>
    /// A user change saves the voice ID to config and plays a sample with it; items without a
    /// string Tag are ignored.
    /// </summary>
    private void OnVoiceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_voicePickerInitializing) return;
        if (VoicePicker.SelectedItem is not ComboBoxItem item || item.Tag is not string voiceId) return;
        _config?.Set(VoiceCatalog.StorageKey, voiceId);
        _voiceService?.Speak("你好，我是你的语音助手。", voiceId);
    }

    private void OnVoicePreview(object sender, RoutedEventArgs e)
    {
        // Uses the selected item's ID, else the stored voice, else the catalog default.
        var voiceId = (VoicePicker.SelectedItem as ComboBoxItem)?.Tag as string
            ?? (_config != null ? VoiceCatalog.Selected(_config) : VoiceCatalog.DefaultSpeaker);
        _voiceService?.Speak("你好，我是你的语音助手。", voiceId);
    }

    private void UpdateComputerUseStatus()
    {
        // Zero authorized apps means no restriction; otherwise the count of listed apps is shown.
        var n = _appState.AuthorizedApps.Count;
        TbComputerUseStatus.Text = n == 0 ? "未设限 · 允许操控所有应用" : $"已设置白名单 · 仅会话内生效（{n} 个）";
    }

    private void OnManageComputerUseApps(object sender, RoutedEventArgs e)
    {
        // Modal; the status line is recomputed after it closes.
        var win = new ComputerUseAuthWindow(_appState) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        UpdateComputerUseStatus();
    }

    // ===== 飞书授权 =====

    private void OnAppStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these six properties matter. The three Feishu ones redraw the auth row; the
        // connection ones redraw the connection and health rows together.
        if (e.PropertyName is not (nameof(AppState.FeishuAuthorized)
            or nameof(AppState.FeishuAuthChecked)
            or nameof(AppState.FeishuAvailable)
            or nameof(AppState.IsWebSocketConnected)
            or nameof(AppState.RemoteServiceStatus)
            or nameof(AppState.LocalServiceStatus)))
            return;
        if (e.PropertyName is nameof(AppState.FeishuAuthorized)
            or nameof(AppState.FeishuAuthChecked)
            or nameof(AppState.FeishuAvailable))
            Dispatcher.InvokeAsync(UpdateFeishuAuthRow);
        else
            // 云端连接状态变化 → 连接行 + 健康检查行一起刷新
            Dispatcher.InvokeAsync(() =>
            {
                UpdateConnectionRow();
                UpdateHealthRows();
            });
    }

    /// <summary>授权行的呈现——已授权 / 未授权 / 当前团队不可用。</summary>
    private void UpdateFeishuAuthRow()
    {
        // States are checked in order: still checking, team without Feishu, then authorized or
        // not. Only the last two enable the button.
        var normalBrush = (Brush)FindResource("TextPrimaryBrush");
        var tertiaryBrush = (Brush)FindResource("TextTertiaryBrush");

        if (!_appState.FeishuAuthChecked)
        {
            TbFeishuAuthTitle.Foreground = normalBrush;
            TbFeishuAuthHint.Text = "检查中…";
            TbFeishuAuthHint.Foreground = tertiaryBrush;
            BtnFeishuAuth.Content = "去授权";
            BtnFeishuAuth.IsEnabled = false;
            return;
        }
        if (!_appState.FeishuAvailable)
        {
            TbFeishuAuthTitle.Foreground = (Brush)FindResource("TextSecondaryBrush");
            TbFeishuAuthHint.Text = "当前团队未接入飞书 · 无需授权";
            TbFeishuAuthHint.Foreground = tertiaryBrush;
            BtnFeishuAuth.Content = "去授权";
            BtnFeishuAuth.IsEnabled = false;
            return;
        }

        TbFeishuAuthTitle.Foreground = normalBrush;
        BtnFeishuAuth.IsEnabled = true;
        if (_appState.FeishuAuthorized)
        {
            TbFeishuAuthHint.Text = "已授权 · 消息 / 任务 / 日历等能力可用";
            TbFeishuAuthHint.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            BtnFeishuAuth.Content = "重新授权";
        }
        else
        {
            TbFeishuAuthHint.Text = "未授权 · 飞书相关能力不可用";
            TbFeishuAuthHint.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            BtnFeishuAuth.Content = "去授权";
        }
    }

    /// <summary>实时查当前团队的飞书授权状态。
    /// 先重置为「检查中」，完成后通过 FeishuAuthChecked 通知。</summary>
    private async Task RefreshFeishuAuthAsync()
    {
        // Without a signed-in user or a tenant, no request is made; the state is set to checked,
        // available and unauthorized, so the row shows the authorize prompt.
        if (!_appState.IsAuthenticated || string.IsNullOrEmpty(_config?.TenantCode))
        {
            _appState.FeishuAuthorized = false;
            _appState.FeishuAvailable = true;
            _appState.FeishuAuthChecked = true;
            return;
        }
        // Marked unchecked before the request so the row shows the checking state; availability is
        // reset so a previous not-available result doesn't linger.
        _appState.FeishuAuthChecked = false;
        _appState.FeishuAvailable = true;
        try
        {
            var (authorized, available) = await _api.FetchFeishuAuthStatusAsync();
            _appState.FeishuAuthorized = authorized;
            _appState.FeishuAvailable = available;
        }
        catch { _appState.FeishuAuthorized = false; _appState.FeishuAvailable = true; }
        finally { _appState.FeishuAuthChecked = true; }
    }

    private async void OnFeishuAuthClick(object sender, RoutedEventArgs e)
    {
        var tenant = _config?.TenantCode;
        // Needs both the OAuth manager and a tenant; otherwise a warning bubble is shown and
        // nothing starts.
        if (_oauthManager == null || string.IsNullOrEmpty(tenant))
        {
            _appState.ShowBubble("当前未选择团队，无法授权", BubbleType.Warning, durationMs: 3000);
            return;
        }

        // Blocks only after a completed check that found the team has no Feishu.
        if (_appState.FeishuAuthChecked && !_appState.FeishuAvailable)
        {
            _appState.ShowBubble("当前团队未接入飞书，无需授权", BubbleType.Info, durationMs: 3000);
            return;
        }

        // Disabled for the whole flow so repeated clicks don't start parallel flows.
        BtnFeishuAuth.IsEnabled = false;
        try
        {
            await _oauthManager.StartAuthFlowAsync(tenant);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Prefs] 飞书授权流程异常: " + ex.Message);
        }
        finally
        {
            BtnFeishuAuth.IsEnabled = true;
        }

        // Re-queries the status after the flow, whether it succeeded or threw, so the row reflects
        // the outcome.
        await RefreshFeishuAuthAsync();
    }

    // ===== Tab 1: 偏好设置 =====

    private void OnWebChatPilotChanged(object sender, RoutedEventArgs e)
    {
        // Checked means the fallback is turned off; an unset box counts as unchecked and enables
        // the fallback.
        if (_config != null)
            _config.WebChatNativeFallback = !(CbWebChatPilot.IsChecked ?? false);
    }

    private void OnThemeModeChanged(object sender, RoutedEventArgs e)
    {
        // The mode comes from the radio button's Tag; any tag other than "Light" or "Dark" selects
        // Auto.
        if (sender is not RadioButton rb || rb.Tag is not string tag) return;
        var mode = tag switch
        {
            "Light" => ThemeManager.ThemeMode.Light,
            "Dark" => ThemeManager.ThemeMode.Dark,
            _ => ThemeManager.ThemeMode.Auto,
        };
        ThemeManager.Shared.Mode = mode;
    }

    // ===== Tab 2: 账户 =====

    private void OnOpenConfigFolder(object sender, RoutedEventArgs e)
    {
        // Same shell open as the log folder; failures are ignored.
        try { Process.Start(new ProcessStartInfo { FileName = AppDataDir, UseShellExecute = true }); }
        catch { /* Ignore */ }
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        // Logout happens only after the destructive confirmation; with no OAuth manager,
        // confirming does nothing.
        var confirmed = ConfirmDialog.Show(
            Window.GetWindow(this),
            "退出登录",
            "确定要退出登录吗？\n退出后需重新扫码授权才能使用。",
            confirmText: "退出",
            destructive: true);
        if (!confirmed) return;
        _oauthManager?.Logout();
    }

    // ===== 日志 =====
    // 全量逐行日志保留在这里（可筛选/仅错误/清空/刷新）；常看的摘要另由「诊断」分区提供。
    // 为简化，聚焦当前主日志文件（app_yyyyMM.log），不做多文件切换。

    private static string MainLogPath =>
        Path.Combine(AppDataDir, $"app_{DateTime.Now:yyyyMM}.log");

    private void OnToggleLogs(object sender, RoutedEventArgs e)
    {
        // The chevron glyph and hint text follow the panel state.
        _logsExpanded = !_logsExpanded;
        LogsPanel.Visibility = _logsExpanded ? Visibility.Visible : Visibility.Collapsed;
        TbLogsChevron.Text = _logsExpanded ? "\uE70D" : "\uE76C";
        TbLogsToggleHint.Text = _logsExpanded ? "收起" : "展开";
        if (_logsExpanded && !_logsLoaded)
        {
            _logsLoaded = true;
            LoadSelectedLog();
        }
    }

    private void OnClearLog(object sender, RoutedEventArgs e)
    {
        // The file is truncated to empty; the in-memory list is cleared even if the write fails.
        try { File.WriteAllText(MainLogPath, ""); }
        catch { /* ignore */ }
        _allLogLines = new List<string>();
        RenderLog();
    }

    private void OnRefreshLog(object sender, RoutedEventArgs e) => LoadSelectedLog();
    private void OnLogFilterChanged(object sender, RoutedEventArgs e) => RenderLog();
    private void OnLogTextChanged(object sender, TextChangedEventArgs e) => RenderLog();

    private void LoadSelectedLog()
    {
        TbLogPath.Text = MainLogPath;
        try
        {
            // Reads only the last 2000 lines. A read error becomes a single line with the message,
            // so the panel shows it instead of failing.
            _allLogLines = File.Exists(MainLogPath)
                ? File.ReadLines(MainLogPath, System.Text.Encoding.UTF8).TakeLast(2000).ToList()
                : new List<string>();
        }
        catch (Exception ex) { _allLogLines = new List<string> { "读取失败: " + ex.Message }; }
        RenderLog();
    }

    private void RenderLog()
    {
        // Filters apply in order: errors/warnings only, then the case-insensitive text filter,
        // then the last 500 matches. For example, 2000 lines with 800 matches shows the final 500,
        // and the status reads 2000 total, 500 shown.
        var filter = TbLogFilter.Text.Trim();
        var onlyErrors = CbOnlyErrors.IsChecked ?? false;

        IEnumerable<string> lines = _allLogLines;
        if (onlyErrors)
            lines = lines.Where(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                                   || l.Contains("WARN", StringComparison.OrdinalIgnoreCase)
                                   || l.Contains("✗") || l.Contains("❌"));
        if (!string.IsNullOrEmpty(filter))
            lines = lines.Where(l => l.Contains(filter, StringComparison.OrdinalIgnoreCase));

        var filtered = lines.TakeLast(500).ToList();

        // 着色：同一 Paragraph，用 Run 条逐行设色
        var doc = new FlowDocument();
        var paragraph = new Paragraph { LineHeight = 1.4, Margin = new Thickness(0) };
        foreach (var line in filtered)
        {
            paragraph.Inlines.Add(new Run(line + "\n") { Foreground = LineColor(line) });
        }
        doc.Blocks.Add(paragraph);
        // A very wide page keeps long log lines from wrapping at the control width.
        doc.PageWidth = 9999;
        LogContent.Document = doc;

        // Queued at Background priority so scrolling to the end happens after the new document is
        // laid out.
        Dispatcher.InvokeAsync(LogContent.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Background);
        TbLogStatus.Text = $"共 {_allLogLines.Count} 行，显示 {filtered.Count} 行";
    }

    private static SolidColorBrush LineColor(string line)
    {
        // First match wins, so a line containing both ERROR and WARN is red; lines without a
        // marker get the same grey as INFO.
        if (line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || line.Contains("❌") || line.Contains("✗"))
            return new SolidColorBrush(Color.FromRgb(239, 83, 80));
        if (line.Contains("WARN", StringComparison.OrdinalIgnoreCase) || line.Contains("⚠"))
            return new SolidColorBrush(Color.FromRgb(255, 167, 38));
        if (line.Contains("✓") || line.Contains("success", StringComparison.OrdinalIgnoreCase))
            return new SolidColorBrush(Color.FromRgb(76, 175, 80));
        if (line.Contains("INFO", StringComparison.OrdinalIgnoreCase))
            return new SolidColorBrush(Color.FromRgb(212, 212, 212));
        return new SolidColorBrush(Color.FromRgb(212, 212, 212));
    }

    private async void OnExportDiagnosticBundle(object sender, RoutedEventArgs e)
    {
        // The error text is shown in place when the bundle service was not supplied.
        if (_supportBundleService is null)
        {
            TbDiagError.Text = "诊断包服务尚未就绪。";
            TbDiagError.Visibility = Visibility.Visible;
            return;
        }

        var save = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"swork-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "Zip 文件 (*.zip)|*.zip",
            DefaultExt = ".zip"
        };
        // Cancelling the dialog returns before any status text changes.
        if (save.ShowDialog() != true) return;

        PanelDiagSuccess.Visibility = Visibility.Collapsed;
        TbDiagError.Visibility = Visibility.Collapsed;
        TbDiagStatus.Text = "正在导出诊断包...";
        TbDiagStatus.Visibility = Visibility.Visible;

        try
        {
            // On success the status keeps the zip path and the summary is reloaded; on failure the
            // status is hidden and the error is shown and logged.
            var result = await _supportBundleService.ExportAsync(save.FileName);
            TbDiagStatus.Text = "已导出：" + result.ZipPath;
            RefreshDiagnosticsSummary();
        }
        catch (Exception ex)
        {
            TbDiagStatus.Visibility = Visibility.Collapsed;
            TbDiagError.Text = "导出失败：" + ex.Message;
            TbDiagError.Visibility = Visibility.Visible;
            AppLogger.Error("Diagnostics", "导出诊断包失败", new Dictionary<string, string?>
            {
                ["message"] = ex.Message
            });
        }
    }

    private async void OnUploadDiagnosticBundle(object sender, RoutedEventArgs e)
    {
        if (_diagnosticUploadService is null)
        {
            TbDiagError.Text = "上报服务尚未就绪。";
            TbDiagError.Visibility = Visibility.Visible;
            return;
        }

        // Clears earlier success and error output before the long-running upload.
        PanelDiagSuccess.Visibility = Visibility.Collapsed;
        TbDiagError.Visibility = Visibility.Collapsed;
        TbDiagStatus.Text = "正在打包并上报诊断包，请稍候...";
        TbDiagStatus.Visibility = Visibility.Visible;

        try
        {
            var result = await _diagnosticUploadService.UploadBundleAsync();
            TbDiagStatus.Visibility = Visibility.Collapsed;

            if (result.Ok)
            {
                // Shows the log ID if the server returned one, else the object key, else "-".
                TbUploadLogId.Text = result.LogId ?? result.ObjectKey ?? "-";
                PanelDiagSuccess.Visibility = Visibility.Visible;
            }
            else
            {
                TbDiagError.Text = "上报失败：" + result.ErrorMessage;
                TbDiagError.Visibility = Visibility.Visible;
            }
            // Reloaded after both success and reported failure, since either may add incidents.
            RefreshDiagnosticsSummary();
        }
        catch (Exception ex)
        {
            TbDiagStatus.Visibility = Visibility.Collapsed;
            TbDiagError.Text = "上报失败：" + ex.Message;
            TbDiagError.Visibility = Visibility.Visible;
            AppLogger.Error("Diagnostics", "上报诊断包失败", new Dictionary<string, string?>
            {
                ["message"] = ex.Message
            });
        }
    }

    private void OnCopyDiagId(object sender, RoutedEventArgs e)
        => Helpers.ClipboardHelper.TrySetText(TbDiagId.Text);

    private void OnCopyLogId(object sender, RoutedEventArgs e)
        => Helpers.ClipboardHelper.TrySetText(TbUploadLogId.Text);

    private void RefreshDiagnosticsSummary()
    {
        // 设备诊断 ID：立即来自 install ID（不阻塞）
        TbDiagId.Text = DiagnosticContextService.Shared.InstallId;

        // Same location as AppDataDir\diagnostics; a missing file, bad JSON or a JSON null all
        // leave the list empty.
        var incidentPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient", "diagnostics", "recent-incidents.json");

        var incidents = new List<IncidentRecord>();
        if (File.Exists(incidentPath))
        {
            try
            {
                var raw = File.ReadAllText(incidentPath);
                incidents = System.Text.Json.JsonSerializer.Deserialize<List<IncidentRecord>>(raw) ?? [];
            }
            catch { /* 解析失败则保持空 */ }
        }

        // 最近 5 条 error/critical
        var recent = incidents
            .Where(r => r.Severity is "error" or "critical")
            .TakeLast(5)
            .Reverse()
            .Select(IncidentViewModel.From)
            .ToList();

        // Holds the last five error or critical records in file order, reversed so the last one in
        // the file appears first.
        IncidentsList.ItemsSource = recent;

        // The header and border are hidden together when there is nothing to list.
        var hasRecent = recent.Any();
        TbIncidentsHeader.Visibility = hasRecent ? Visibility.Visible : Visibility.Collapsed;
        IncidentsBorder.Visibility = hasRecent ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>diagnostic_event → 单行说明（GUI 更快定位故障阶段）。</summary>
    private static string IncidentTitle(string eventName) =>
        SettingsIncidentText.Title(eventName);

    // 设备待执行任务数：随刷新拉取，设置同区展示。
    private async Task RefreshDeviceQueueAsync()
    {
        // Each call bumps the generation. A result is applied only if no newer call started and
        // the tenant and user are unchanged, so a slow reply for an earlier account or request
        // cannot overwrite the text.
        var generation = ++_queueRefreshGeneration;
        var tenant = _config?.TenantCode;
        var identity = _appState.UserUnionId;
        // Reset to unknown first; if the query throws, this text stays.
        TbDeviceQueue.Text = "本设备待执行：未知 / 尚未查询成功";
        try
        {
            var n = await _api.FetchQueuedTaskCountAsync(true);
            if (generation == _queueRefreshGeneration && tenant == _config?.TenantCode && identity == _appState.UserUnionId)
                TbDeviceQueue.Text = $"本设备待执行：{n}";
        }
        catch { /* 查询失败不展示 */ }
    }

    /// <summary>
    /// Only ever incremented by RefreshDeviceQueueAsync, which compares it against the value it
    /// captured.
    /// </summary>
    private long _queueRefreshGeneration;

    // CLI Key 管理已迁入 Web（与设置页同一站点 swork_web_base_url 的 /settings），桌面端不再本地生成/撤销。
    private void OnOpenCloudSettings(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(_config!.SworkWebBaseUrl.TrimEnd('/') + "/settings?section=cliKeys") { UseShellExecute = true });

}
