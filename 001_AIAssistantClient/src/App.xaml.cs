using System.Windows;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using AIAssistantClient.Views;

namespace AIAssistantClient;

/// <summary>
/// The client's application object: the shared fonts, the theme brushes of App.xaml, the start and the exit.
/// </summary>
public partial class App : Application
{
    /// <summary>The interface font that code-built elements use.</summary>
    public static FontFamily UiFontFamily { get; } = new("Microsoft YaHei UI, Segoe UI");

    /// <summary>The monospace font of code blocks.</summary>
    public static FontFamily MonoFontFamily { get; } = new("Cascadia Mono, Consolas, Microsoft YaHei UI");

    /// <summary>The dark values of the palette brushes; the light ones are App.xaml's.</summary>
    private static readonly Dictionary<string, string> DarkPalette = new()
    {
        ["BackgroundBrush"] = "#1B1B1F",
        ["SurfaceBrush"] = "#242429",
        ["SurfaceDimBrush"] = "#2C2C32",
        ["TextPrimaryBrush"] = "#F0F0F2",
        ["TextSecondaryBrush"] = "#A6A8AD",
        ["TextTertiaryBrush"] = "#75777D",
        ["BorderBrush"] = "#3A3A40",
        ["BorderSubtleBrush"] = "#303036",
        ["AccentBrush"] = "#3B9EFF",
        ["AccentLightBrush"] = "#1D3550",
        ["AccentMicroBrush"] = "#1A2736",
        ["DesignBlueBrush"] = "#4C84FF",
        ["DesignFieldBrush"] = "#2C2C32",
        ["DesignLabelBrush"] = "#F0F0F2",
        ["DesignFieldTitleBrush"] = "#F0F0F2",
        ["DesignDescBrush"] = "#A6A8AD",
        ["DesignTimeBrush"] = "#75777D",
        ["DesignSceneTitleBrush"] = "#F0F0F2",
        ["DesignPanelBorderBrush"] = "#3A3A40",
        ["DesignHairlineBrush"] = "#303036",
        ["DesignSelBrush"] = "#1D2C4D",
        ["DesignCardInnerBrush"] = "#242429",
        ["SegmentThumbBrush"] = "#3A3A40",
        ["NavRailBrush"] = "#2C2C32",
        ["SbBrandBrush"] = "#3B9EFF",
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The process identity goes first: it must be set before any window or toast exists.
        ToastService.InitProcessIdentity();
        CrashReporter.Install(this);
        // Single instance: a second start hands its link (or, without one, a bring-to-front) to the running client.
        var link = DeepLinkService.GetUrlFromArgs(e.Args) ?? DeepLinkService.GetIngestUrlFromArgs(e.Args)
                   ?? OfficeFileRoute.FromArgs(e.Args);
        if (DeepLinkService.HandOverToRunningInstance(link))
        {
            Shutdown();
            return;
        }

        // The settings store comes first: the theme, the backend calls and the browser bridge read it.
        var config = new ConfigManager();
        SidePanelFeature.Initialize(config.Get<System.Text.Json.JsonElement?>(SidePanelFeature.ConfigKey));
        Resources["UiFont"] = UiFontFamily;
        ThemeManager.Shared.SetConfigManager(config);
        ApplyTheme(ThemeManager.Shared.IsDarkMode);
        // DarkModeChanged can fire on the theme watcher thread.
        ThemeManager.Shared.DarkModeChanged += dark => Dispatcher.BeginInvoke(() => ApplyTheme(dark));
        var credentials = new CredentialManager();
        ApiHttp.Init(config, credentials);
        var appState = new AppState();
        AppLogger.Shared.Initialize(config, credentials, appState);
        UiJankTracker.Start();
        BrowserBridgeService.SetConfigManager(config);
        BrowserBridgeService.Shared.Start();
        CriteriaExtractorHost.Install(config);
        ToolDisplayMapping.LoadCache();
        _ = ToolDisplayMapping.RefreshAsync(config.ApiBaseUrl);

        var api = new ServerlessAPIClient(config, credentials);
        RestoreLogin(config, credentials, appState);
        var executor = new TaskExecutor(api, config);
        var heartbeat = new HeartbeatService(api, appState, executor, config);
        heartbeat.Start();
        _ = PollTasksAsync(api, config, appState, executor);

        // The services MainWindow and the chat view take, in the order their constructors need them.
        var chat = new WebSocketChatService(config, heartbeat, api);
        var whaleTasks = new WhaleTasksService(api);
        var docInbox = new CloudDocInboxService(api);
        var personaDelegate = new PersonaDelegateService(api);
        chat.SetTaskExecutor(executor);
        chat.SetAppState(appState);
        chat.SetWhaleTasksService(whaleTasks);
        chat.SetCloudDocInboxService(docInbox);
        chat.SetPersonaDelegateService(personaDelegate);
        var menu = new MenuService(api, config);
        var conversations = new ConversationService(config, credentials, chat, appState, menu);
        chat.ConversationService = conversations;
        var container = new ContainerService(conversations);
        // The local tool server resolves each tool call's folder from the session it names; page tools go
        // to the side panel, uploads through the API client, and input only to the apps the user authorised.
        // The tray and preferences show its state.
        appState.LocalServiceStatus = new NativeAPIServer
        {
            ConversationFolderOf = sid => conversations.Conversations.FirstOrDefault(c => c.Id == sid) is { } c
                ? conversations.WorkingFolderFor(c) : null,
            CurrentSessionId = () => chat.CurrentSessionId,
            InteractiveFolder = () => appState.WorkingFolderPath,
            OfficeEditorTool = OfficeEditorRegistry.ExecuteToolAsync,
            WebviewTool = Views.SidePanel.SidePanelWebTools.ExecuteAsync,
            Api = api,
            AppAuthorized = appState.IsAppAuthorized,
        }.Start() ? ServiceStatus.Ready : ServiceStatus.Error;
        var experts = new ExpertService(api, conversations);
        var design = new DesignService(api, config, appState);
        var voice = new VoiceService(config, credentials, new PcmPlayer());
        var pptStore = new PPTSessionStore();
        var swiss = new SwissPptService(api, pptStore, config);
        var serverPpt = new ServerPptService(config, swiss, appState);
        var expense = new AutoExpenseService(api);
        var updates = new UpdateCheckService(config);
        var oauth = new OAuthManager(api, config, credentials, appState);
        var phone = new PhoneLoginManager(api, config, credentials, appState);
        var health = new HealthSnapshotService(config, appState, DiagnosticContextService.Shared);
        var bundles = new SupportBundleService(config, appState, health, DiagnosticContextService.Shared);
        var personaFolders = PersonaFolderSyncLifecycle.Create(config);
        PersonaFolderSyncLifecycle.HookSystemTriggers(personaFolders);
        PersonaFolderSyncLifecycle.FollowSignIn(personaFolders, config, appState);
        var chatPanel = new ChatPanelView(chat, conversations, appState, api, menu, design, config, container,
            new VoiceModeController(voice, appState), new ArtifactService(api, config), experts);
        var main = new MainWindow(chatPanel, design, menu, conversations, appState, api, updates, config, swiss, oauth,
            new FeishuQRLoginManager(api, phone), phone,
            new BlueprintCenterControl(new BlueprintService(new BlueprintSessionStore(), api)),
            new TravelCenterControl(new TravelService(api)), new ExpenseCenterControl(expense),
            new ExpensePreviewControl(expense), new ExpenseInvoiceDetailControl(expense), new ExpenseTransferControl(expense),
            new SwissPptControl(swiss, serverPpt, new PptPlanService(api, swiss, serverPpt, pptStore), api, pptStore, appState),
            chat, new KnowledgeService(api, config), new AssetLibraryService(api, config), new IngestService(appState),
            health, bundles, new DiagnosticUploadService(api, bundles, DiagnosticContextService.Shared, config, appState),
            new CanvasService(config, credentials), whaleTasks, container, experts, voice,
            new CliKeyService(config, credentials, appState), docInbox, new CloudDocAuthService(config, credentials),
            personaDelegate, personaFolders);
        MainWindow = main;
        DeepLinkService.InProcessRouter = main.RouteDeepLink;

        // Tray, floating window and hotkeys; the tray's notifications go to the main window.
        var tray = _tray = new SystemTrayManager(appState, oauth, new ScreenCaptureService(), api);
        var floating = new FloatingWindow(appState, tray.ShowMainWindow);
        tray.Initialize(floating);
        tray.SetMainWindow(main);
        tray.BindUpdateService(updates);
        if (tray.NotificationManager != null) main.SetNotificationManager(tray.NotificationManager);
        (_hotkeys = new GlobalHotkeyService(oauth)).Register(floating);
        floating.Show();
        ToastService.RegisterActivator(() => Dispatcher.BeginInvoke(() => updates.InstallUpdate(true)));

        // The remote service state that the tray and preferences show follows the gateway connection.
        chat.PropertyChanged += (_, ev) =>
        {
            if (ev.PropertyName != nameof(WebSocketChatService.ConnectionState)) return;
            appState.RemoteServiceStatus = chat.ConnectionState switch
            {
                WsConnectionState.Connected => ServiceStatus.Ready,
                WsConnectionState.Reconnecting => ServiceStatus.Error,
                _ => ServiceStatus.Unknown,
            };
        };
        // The chat gateway is joined with the device token once the user is signed in, and again on a
        // re-login or a team switch.
        chat.FollowSignIn(appState, credentials.LoadDeviceToken);

        DeepLinkService.RegisterScheme();
        DeepLinkService.RegisterContextMenu();
        DeepLinkService.RegisterOfficeOpenWith();
        // Links from later processes arrive on the pipe thread; the router runs on the UI thread.
        DeepLinkService.StartServer(url => Dispatcher.BeginInvoke(() => DeepLinkService.RouteInProcess(url)));
        main.Show();
        // The link this process was started with goes through the same router.
        if (link != null) DeepLinkService.RouteInProcess(link);
    }

    private SystemTrayManager? _tray;
    private GlobalHotkeyService? _hotkeys;

    /// <summary>At exit the tray icon leaves the tray, the hotkeys are released and AppLogger is flushed.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _hotkeys?.Unregister();
        // A second start that only handed its link over never used the logger: creating it now would
        // upload and rewrite the running client's log.
        if (_tray != null) AppLogger.Shared.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// AppInitializer: restores the saved login before any window is built, so views see an
    /// authenticated state from the start.
    /// </summary>
    private static void RestoreLogin(ConfigManager config, CredentialManager credentials, AppState appState)
    {
        if (string.IsNullOrEmpty(config.DeviceId) || string.IsNullOrEmpty(credentials.LoadDeviceToken())) return;
        PhoneLoginManager.ApplyIdentity(appState, config.DeviceId, config.UserName, config.UserUnionId, config.UserAvatarUrl,
            config.TenantName);
    }

    /// <summary>The worker long-poll: tasks the server queues for this device run through the task executor.</summary>
    private static async Task PollTasksAsync(ServerlessAPIClient api, ConfigManager config, AppState appState, TaskExecutor executor)
    {
        while (true)
        {
            if (!appState.IsAuthenticated || string.IsNullOrEmpty(config.DeviceId))
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                continue;
            }
            var task = await api.PollTaskAsync(config.DeviceId);
            if (task is not { HasTask: true })
            {
                // A failed poll returns at once; the pause keeps it from spinning.
                if (task is null) await Task.Delay(TimeSpan.FromSeconds(10));
                continue;
            }
            object? extra = string.IsNullOrEmpty(task.LoadingMessageId) ? null
                : new { source = "feishu", chat_id = task.ChatId, loading_message_id = task.LoadingMessageId };
            _ = Task.Run(() => executor.ExecuteAsync(task.TaskType, task.UserInput, task.UserId, task.Memories, task.TaskId,
                extra: extra, folderPath: config.FolderPath));
        }
    }

    private readonly Dictionary<string, object> _lightPalette = new();

    /// <summary>Swaps the palette's brushes for the dark set, or back to App.xaml's light ones.</summary>
    internal void ApplyTheme(bool dark)
    {
        foreach (var (key, darkHex) in DarkPalette)
        {
            _lightPalette.TryAdd(key, Resources[key]);
            Resources[key] = dark ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(darkHex)) : _lightPalette[key];
        }
    }
}
