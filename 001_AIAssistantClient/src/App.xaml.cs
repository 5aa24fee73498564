using System.Windows;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient;

/// <summary>
/// The client's application object: the shared fonts, the theme brushes of App.xaml, and the start.
/// </summary>
public partial class App : Application
{
    /// <summary>The interface font that code-built elements use.</summary>
    public static FontFamily UiFontFamily { get; } = new("Microsoft YaHei UI, Segoe UI");

    /// <summary>The monospace font of code blocks.</summary>
    public static FontFamily MonoFontFamily { get; } = new("Cascadia Mono, Consolas, Microsoft YaHei UI");

    private static readonly Dictionary<string, (string Light, string Dark)> Palette = new()
    {
        ["BackgroundBrush"] = ("#FFFFFF", "#1B1B1F"),
        ["SurfaceBrush"] = ("#F7F8FA", "#242429"),
        ["SurfaceDimBrush"] = ("#EEF0F3", "#2C2C32"),
        ["TextPrimaryBrush"] = ("#1F2329", "#F0F0F2"),
        ["TextSecondaryBrush"] = ("#646A73", "#A6A8AD"),
        ["TextTertiaryBrush"] = ("#8F959E", "#75777D"),
        ["BorderBrush"] = ("#DEE0E3", "#3A3A40"),
        ["BorderSubtleBrush"] = ("#EFF0F1", "#303036"),
        ["AccentBrush"] = ("#0084FF", "#3B9EFF"),
        ["AccentLightBrush"] = ("#E1F0FF", "#1D3550"),
        ["AccentMicroBrush"] = ("#F0F7FF", "#1A2736"),
        ["DesignBlueBrush"] = ("#3370FF", "#4C84FF"),
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The process identity goes first: it must be set before any window or toast exists.
        ToastService.InitProcessIdentity();
        // Single instance: a link for a running client is handed to it over the deep-link pipe.
        var link = DeepLinkService.GetUrlFromArgs(e.Args) ?? DeepLinkService.GetIngestUrlFromArgs(e.Args)
                   ?? OfficeFileRoute.FromArgs(e.Args);
        if (link != null && DeepLinkService.ForwardToRunningInstance(link))
        {
            Shutdown();
            return;
        }

        // The settings store comes first: the theme, the backend calls and the browser bridge read it.
        var config = new ConfigManager();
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
        new NativeAPIServer().Start();
        var executor = new TaskExecutor(api, config);
        new HeartbeatService(api, appState, executor, config).Start();
        _ = PollTasksAsync(api, config, appState, executor);
        PersonaFolderSyncLifecycle.HookSystemTriggers(PersonaFolderSyncLifecycle.Create(config));
        var updates = new UpdateCheckService(config);
        ToastService.RegisterActivator(() => Dispatcher.BeginInvoke(() => updates.InstallUpdate(true)));

        DeepLinkService.RegisterScheme();
        DeepLinkService.RegisterContextMenu();
        DeepLinkService.RegisterOfficeOpenWith();
        // Links from later processes arrive on the pipe thread; the router runs on the UI thread.
        DeepLinkService.StartServer(url => Dispatcher.BeginInvoke(() => DeepLinkService.RouteInProcess(url)));
    }

    /// <summary>
    /// AppInitializer: restores the saved login before any window is built, so views see an
    /// authenticated state from the start.
    /// </summary>
    private static void RestoreLogin(ConfigManager config, CredentialManager credentials, AppState appState)
    {
        if (string.IsNullOrEmpty(config.DeviceId) || string.IsNullOrEmpty(credentials.LoadDeviceToken())) return;
        appState.DeviceId = config.DeviceId;
        appState.UserName = config.UserName ?? "用户";
        appState.UserUnionId = config.UserUnionId;
        appState.UserAvatarUrl = config.UserAvatarUrl;
        if (!string.IsNullOrEmpty(config.TenantName)) appState.TenantName = config.TenantName;
        appState.IsAuthenticated = true;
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

    /// <summary>Swaps the palette's brushes for the light or dark set.</summary>
    internal void ApplyTheme(bool dark)
    {
        foreach (var (key, (light, darkHex)) in Palette)
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkHex : light));
    }
}
