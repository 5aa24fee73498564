/*
 * Puts an icon in the Windows notification area and drives two WPF context menus from it. One is a
 * styled tray menu opened on right mouse-up through a hidden one-pixel host window; the other is a
 * lighter menu attached to the floating window. Initialize must run first: it creates the icon,
 * the tray menu and the notification manager, then subscribes to AppState. SetMainWindow and
 * BindUpdateService are called separately, and until they are, opening the chat window and
 * installing updates do nothing. Item texts are recomputed from AppState and the update service by
 * RefreshMenuState, which always runs on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using AIAssistantClient.Models;
using AIAssistantClient.Views;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace AIAssistantClient.Services;

/// <summary>
/// 系统托盘管理器 —— 管理托盘图标的生命周期和右键菜单。
/// 托盘图标使用 Resources/brand-tray.ico。
/// </summary>
public class SystemTrayManager : IDisposable
{
    /// <summary>
    /// Injected services; the screen capture service and the API client are used only by the
    /// developer screenshot test.
    /// </summary>
    private readonly AppState _appState;
    private readonly OAuthManager _oauthManager;
    private readonly IScreenCaptureService _screenCapture;
    private readonly ServerlessAPIClient _api;
    /// <summary>
    /// Stays null until SetMainWindow is called. ShowMainWindow returns early while it is null, and
    /// the tray menu uses it as its PlacementTarget.
    /// </summary>
    private Window? _mainWindow;

    private NotifyIcon? _notifyIcon;
    private FloatingWindow? _floatingWindow;
    private UpdateCheckService? _updateService;
    private NotificationManager? _notificationManager;
    /// <summary>
    /// The tray menu's items are kept so RefreshMenuState can rewrite them. The _wpf fields point
    /// at the floating window menu's items and are replaced each time BuildWpfContextMenu runs.
    /// </summary>
    private MenuItem? _userNameItem;
    private MenuItem? _toggleWindowItem;
    private MenuItem? _localStatusItem;
    private MenuItem? _updateItem;
    private ContextMenu? _trayMenu;
    /// <summary>
    /// Created lazily on the first tray right-click. It is shown before the tray menu opens and
    /// hidden again when the menu closes.
    /// </summary>
    private Window? _trayMenuFocusHost;
    private MenuItem? _wpfToggleItem;
    private MenuItem? _wpfStatusItem;
    private MenuItem? _wpfUpdateItem;

    /// <summary>
    /// Used with command 0 (SW_HIDE) to make a menu's native popup window disappear at once.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint handle, int command);

    public SystemTrayManager(AppState appState, OAuthManager oauthManager,
                             IScreenCaptureService screenCapture, ServerlessAPIClient api)
    {
        _appState = appState;
        _oauthManager = oauthManager;
        _screenCapture = screenCapture;
        _api = api;
    }

    public void Initialize(FloatingWindow floatingWindow)
    {
        _floatingWindow = floatingWindow;

        _notifyIcon = new NotifyIcon
        {
            Text = "swork",
            Visible = true,
            Icon = LoadIcon()
        };

        // The menu is built once and reused; it is opened by hand from OnTrayMouseUp rather than
        // attached to the NotifyIcon.
        _trayMenu = BuildTrayContextMenu();
        _notifyIcon.MouseUp += OnTrayMouseUp;
        // Double-click has no effect until SetMainWindow has supplied a window.
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        // The notification manager shows its balloons through this same icon; it is exposed
        // through the NotificationManager property.
        _notificationManager = new NotificationManager(_notifyIcon);

        // 悬浮窗保留轻量 WPF 菜单，避免出现两个原生托盘菜单。
        floatingWindow.SetContextMenu(BuildWpfContextMenu());

        // AppState 变化时监听登录状态，右键菜单通过 BuildWpfContextMenu() 在 UI 线程创建
        _appState.PropertyChanged += OnAppStatePropertyChanged;
    }
    /// <summary>
    /// Style, font and foreground are set by resource reference, so they follow resource changes at
    /// runtime. The toggle header starts as "hide"; RefreshMenuState corrects it from the real
    /// visibility each time the menu opens.
    /// </summary>
    private ContextMenu BuildTrayContextMenu()
    {
        var menu = new ContextMenu
        {
            Placement = PlacementMode.MousePoint
        };
        menu.SetResourceReference(FrameworkElement.StyleProperty, typeof(ContextMenu));
        menu.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "UiFont");
        menu.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimaryBrush");

        menu.Items.Add(_userNameItem = new MenuItem { Header = GetUserNameText(), IsEnabled = false });
        menu.Items.Add(new Separator());
        _toggleWindowItem = new MenuItem { Header = "隐藏悬浮窗" };
        _toggleWindowItem.Click += (_, _) => ToggleFloatingWindow();
        menu.Items.Add(_toggleWindowItem);

        var showMainItem = new MenuItem { Header = "打开聊天窗口" };
        showMainItem.Click += (_, _) => ShowMainWindow();
        menu.Items.Add(showMainItem);

        menu.Items.Add(new Separator());
        var prefsItem = new MenuItem { Header = "偏好设置..." };
        prefsItem.Click += (_, _) => OpenPreferences();
        menu.Items.Add(prefsItem);

        menu.Items.Add(new Separator());
        // AppVersion is computed once per process, so this header never changes.
        menu.Items.Add(new MenuItem { Header = $"版本：{AppVersion}", IsEnabled = false });
        menu.Items.Add(new Separator());

        _updateItem = new MenuItem
        {
            Header = "● 有新版本可更新",
            Visibility = Visibility.Collapsed
        };
        // Does nothing until BindUpdateService has set _updateService.
        _updateItem.Click += (_, _) => _updateService?.InstallUpdate(true);
        menu.Items.Add(_updateItem);

        menu.Items.Add(_localStatusItem = new MenuItem { Header = GetStatusText(), IsEnabled = false });
        menu.Items.Add(new Separator());

        var quitItem = new MenuItem { Header = "退出应用" };
        // Exit goes through RunAfterMenuClosedAsync, so the menu is off screen before the exit
        // request runs.
        quitItem.Click += async (_, _) =>
            await RunAfterMenuClosedAsync(menu, OfficeEditorRegistry.RequestExitAsync);
        menu.Items.Add(quitItem);

        // Hiding the invisible host on close keeps it from remaining the app's active window.
        menu.Closed += (_, _) => _trayMenuFocusHost?.Hide();

        return menu;
    }

    /// <summary>
    /// Gets the menu out of sight before a long action runs. It turns off the popup animation,
    /// hides the popup's native window with ShowWindow(0) and closes the menu. It then yields at
    /// Background priority, so higher-priority dispatcher work such as rendering is processed
    /// before the action starts.
    /// </summary>
    private static async Task RunAfterMenuClosedAsync(ContextMenu menu, Func<Task> action)
    {
        if (LogicalTreeHelper.GetParent(menu) is Popup popup)
            popup.PopupAnimation = PopupAnimation.None;
        if (PresentationSource.FromVisual(menu) is HwndSource hwndSource)
            ShowWindow(hwndSource.Handle, 0);

        menu.IsOpen = false;
        await Dispatcher.Yield(DispatcherPriority.Background);
        await action();
    }

    private void OnTrayMouseUp(object? sender, MouseEventArgs e)
    {
        // Only the right button opens the menu; double-click is handled separately.
        if (e.Button != MouseButtons.Right)
            return;

        // Queued on the WPF dispatcher rather than opened inside the NotifyIcon event handler.
        Application.Current.Dispatcher.InvokeAsync(OpenTrayMenu);
    }

    private void OpenTrayMenu()
    {
        if (_trayMenu == null)
            return;

        // A second right-click while the menu is open closes it.
        if (_trayMenu.IsOpen)
        {
            _trayMenu.IsOpen = false;
            return;
        }

        // A 1x1, fully transparent window with no taskbar entry. Showing and activating it gives
        // the menu a window of this app to open from.
        if (_trayMenuFocusHost == null)
        {
            _trayMenuFocusHost = new Window
            {
                Width = 1,
                Height = 1,
                Left = 0,
                Top = 0,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Opacity = 0,
                ShowInTaskbar = false,
                Title = "SWork 托盘菜单焦点宿主"
            };
        }

        _trayMenuFocusHost.Show();
        _trayMenuFocusHost.Activate();
        // Texts are refreshed before IsOpen is set, so the menu appears with current values.
        RefreshMenuState();

        // App sets _mainWindow at start; placement uses MousePoint, so the menu opens at the cursor.
        _trayMenu.PlacementTarget = _mainWindow;
        _trayMenu.IsOpen = true;
    }

    private void RefreshMenuState()
    {
        // 更新 WPF MenuItem 文字和可见性
        if (_userNameItem != null)
            _userNameItem.Header = GetUserNameText();

        // Both menus share one toggle text, derived from the floating window's actual visibility.
        var toggleText = _floatingWindow?.IsVisible == true ? "隐藏悬浮窗" : "显示悬浮窗";
        if (_toggleWindowItem != null)
            _toggleWindowItem.Header = toggleText;
        if (_wpfToggleItem != null)
            _wpfToggleItem.Header = toggleText;

        if (_localStatusItem != null)
            _localStatusItem.Header = GetStatusText();
        if (_wpfStatusItem != null)
            _wpfStatusItem.Header = GetStatusText();

        // The tray's and the pet's update items (the pet menu is rebuilt collapsed at each sign-in or
        // sign-out). Visibility depends on UpdateReady, so a null StagedVersion simply leaves the
        // version text blank while the item stays hidden.
        foreach (var updateItem in new[] { _updateItem, _wpfUpdateItem })
        {
            if (updateItem == null) continue;
            // With StagedVersion "2.1.0" the header becomes "● 有新版本 2.1.0 - 点击安装".
            updateItem.Header = $"● 有新版本 {_updateService?.StagedVersion} - 点击安装";
            updateItem.Visibility = _updateService?.UpdateReady == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Each call builds a new menu and repoints _wpfUpdateItem, _wpfStatusItem and _wpfToggleItem
    /// at its items, so only the latest menu is refreshed. The developer items depend on the
    /// account at build time, which is why the menu is rebuilt when IsAuthenticated changes.
    /// </summary>
    private ContextMenu BuildWpfContextMenu()
    {
        var menu = new ContextMenu();

        menu.Items.Add(new MenuItem
        {
            Header = GetUserNameText(),
            IsEnabled = false
        });

        menu.Items.Add(new MenuItem
        {
            Header = $"版本 {AppVersion}",
            IsEnabled = false
        });

        // Kept in a field so RefreshMenuState can show or hide it later; it starts
        // collapsed.
        _wpfUpdateItem = new MenuItem
        {
            Header = "● 有新版本可更新",
            Visibility = Visibility.Collapsed
        };
        _wpfUpdateItem.Click += (_, _) => _updateService?.InstallUpdate(true);
        menu.Items.Add(_wpfUpdateItem);

        menu.Items.Add(_wpfStatusItem = new MenuItem
        {
            Header = GetStatusText(),
            IsEnabled = false
        });

        menu.Items.Add(new Separator());

        _wpfToggleItem = new MenuItem
        {
            Header = "隐藏悬浮窗"
        };
        _wpfToggleItem.Click += (_, _) => ToggleFloatingWindow();
        menu.Items.Add(_wpfToggleItem);

        var feedItem = new MenuItem
        {
            Header = "投喂一下 🍖"
        };
        // Starts the feeding animation on the shared GIF cycler.
        feedItem.Click += (_, _) => GIFCyclerService.Shared.StartFeeding();
        menu.Items.Add(feedItem);

        var showMainItem = new MenuItem
        {
            Header = "打开聊天窗口"
        };
        showMainItem.Click += (_, _) => ShowMainWindow();
        menu.Items.Add(showMainItem);

        // 开发者模式：仅开发者账号可见
        if (IsDeveloperAccount())
        {
            menu.Items.Add(new Separator());
            var devLabel = new MenuItem { Header = "🛠 开发者模式", IsEnabled = false };
            menu.Items.Add(devLabel);

            var testScreenshotItem = new MenuItem { Header = "Test - 截图" };
            testScreenshotItem.Click += (_, _) => TriggerTestScreenshot();
            menu.Items.Add(testScreenshotItem);

            var testBrowserItem = new MenuItem { Header = "Test - 浏览器" };
            testBrowserItem.Click += (_, _) => TriggerTestBrowser();
            menu.Items.Add(testBrowserItem);
        }

        menu.Items.Add(new Separator());

        var quitItem = new MenuItem
        {
            Header = "退出应用"
        };
        // Uses the same close-first path as the tray menu's exit item.
        quitItem.Click += async (_, _) =>
            await RunAfterMenuClosedAsync(menu, OfficeEditorRegistry.RequestExitAsync);
        menu.Items.Add(quitItem);

        return menu;
    }

    private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events raised before Initialize has created the icon are ignored.
        if (_notifyIcon == null)
            return;

        // Only these five properties affect menu texts or the developer items; every other change
        // is dropped.
        if (e.PropertyName is not (nameof(AppState.UserName)
            or nameof(AppState.IsAuthenticated)
            or nameof(AppState.LocalServiceStatus)
            or nameof(AppState.RemoteServiceStatus)
            or nameof(AppState.IsWebSocketConnected)))
        {
            return;
        }

        // Menu objects are touched only on the UI dispatcher, whichever thread raised the event.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // 登录态变化时刷新 WPF 右键菜单（创建时 IsAuthenticated 可能尚未恢复）
            if (e.PropertyName == nameof(AppState.IsAuthenticated) && _floatingWindow != null)
            {
                _floatingWindow.SetContextMenu(BuildWpfContextMenu());
            }
            // After the rebuild, so the new pet menu's update item is refreshed too.
            RefreshMenuState();
        });
    }

    public void ShowMainWindow()
    {
        // Invoke is synchronous, so the window is shown before the method returns.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_mainWindow == null) return;

            // Show alone does not restore a minimized window, so its state is reset first; Show
            // also brings back a window that was hidden.
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }

            _mainWindow.Show();
            _mainWindow.Activate();
        });
    }

    public void SetMainWindow(Window window) => _mainWindow = window;

    private void ToggleFloatingWindow()
    {
        if (_floatingWindow == null)
            return;

        // Toggles on the UI thread and then refreshes both menus, so the toggle header flips to
        // the new state.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_floatingWindow.IsVisible)
                _floatingWindow.Hide();
            else
                _floatingWindow.Show();
            RefreshMenuState();
        });
    }

    private string GetUserNameText()
    {
        if (!_appState.IsAuthenticated)
            return "用户：未登录";

        // For UserName "Lee" this returns "你好，Lee".
        return $"你好，{_appState.UserName}";
    }

    private string GetStatusText()
    {
        // Checks run in priority order: a local error wins. A connected WebSocket shows the remote
        // side as healthy even if RemoteServiceStatus is Error. A remote error shows only while
        // disconnected. Anything else reads as initializing.
        if (_appState.LocalServiceStatus == ServiceStatus.Error)
            return "✗ 本地服务异常";

        if (_appState.IsWebSocketConnected)
            return "✓ 远端服务正常";

        if (_appState.RemoteServiceStatus == ServiceStatus.Error)
            return "✗ 远端服务异常";

        return "● 服务初始化中";
    }

    private string GetLocalStatusText()
    {
        return $"本地服务：{StatusText(_appState.LocalServiceStatus)}";
    }

    private string GetRemoteStatusText()
    {
        return $"远端服务：{StatusText(_appState.RemoteServiceStatus)}";
    }

    /// <summary>
    /// Hands navigation to AppState as a request for the "settings" tab instead of opening a window
    /// here.
    /// </summary>
    private void OpenPreferences() => _appState.RequestNavigateToTab("settings");

    // 开发者判定：仅开发者账号可见
    private bool IsDeveloperAccount()
        => _appState.UserUnionId?.StartsWith("DEVELOPER_UNION_ID_PREFIX", StringComparison.OrdinalIgnoreCase) == true;

    private void TriggerTestScreenshot()
    {
        // Fire-and-forget on the thread pool. Any exception is caught below, shown as a bubble and
        // logged, so it never goes unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(800);
                _appState.ShowBubble("Dev: 截图中...", BubbleType.Info, durationMs: 0);
                // A null path means the capture failed; the flow stops after the error bubble.
                var (filePath, resolution) = await _screenCapture.CaptureScreenAsync();
                if (filePath == null)
                {
                    _appState.ShowBubble("Dev: 截图失败 ❌", BubbleType.Error, 5000);
                    return;
                }
                _appState.ShowBubble($"Dev: 截图完成 {resolution}\n正在打开预览...", BubbleType.Info, 3000);
                // UseShellExecute opens the image in whatever program is associated with its file
                // type.
                Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });

                // 上传 + 发送飞书
                var userId = _appState.UserUnionId;
                // Uploading needs the union id as the recipient, so a signed-out user gets only
                // the local preview.
                if (string.IsNullOrEmpty(userId))
                {
                    _appState.ShowBubble("Dev: 未登录，跳过上传", BubbleType.Warning, 3000);
                    return;
                }
                _appState.ShowBubble("Dev: 上传中...", BubbleType.Info, durationMs: 0);
                var uploadUrl = await _api.UploadScreenshotAsync(filePath);
                if (uploadUrl == null)
                {
                    _appState.ShowBubble("Dev: 上传失败 ❌", BubbleType.Error, 5000);
                    return;
                }

                _appState.ShowBubble("Dev: 发送飞书中...", BubbleType.Info, durationMs: 0);
                // The uploaded URL is sent to the signed-in user; the final bubble tells full
                // success apart from upload-only success.
                var sent = await _api.SendFeishuImageAsync(userId, uploadUrl);
                _appState.ShowBubble(sent ? $"Dev: 截图已发送 ✓ ({resolution})"
                    : "Dev: 上传成功但飞书发送失败", sent ? BubbleType.Success : BubbleType.Warning, 5000);

                // 清理临时文件
                try { File.Delete(filePath); } catch { }
            }
            catch (Exception ex)
            {
                // Bubble and log report the same message; the log also gets the exception object.
                _appState.ShowBubble($"Dev: 异常 - {ex.Message}", BubbleType.Error, 8000);
                Logger.Error("[TestScreenshot] " + ex.Message, ex);
            }
        });
    }

    private void TriggerTestBrowser()
    {
        _ = Task.Run(async () =>
        {
            _appState.ShowBubble("Dev: 浏览器测试功能已移除（go-agent 已停用）", BubbleType.Info, 5000);
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Ready maps to 正常 and Error maps to 异常; any other value, such as an initializing state, maps
    /// to 未知.
    /// </summary>
    private static string StatusText(ServiceStatus status) =>
        status switch
        {
            ServiceStatus.Ready => "正常",
            ServiceStatus.Error => "异常",
            _ => "未知"
        };

    private static readonly string AppVersion = $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"}";

    private static Icon LoadIcon()
    {
        try
        {
            // Loads the .ico from the application's pack resources at 32x32.
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/AIAssistantClient;component/Resources/brand-tray.ico"));
            if (resource != null)
            {
                using var stream = resource.Stream;
                using var icon = new Icon(stream, 32, 32);
                // The clone is returned because the stream and the source icon are disposed when
                // the using scope ends.
                return (Icon)icon.Clone();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Tray] 生成托盘图标失败：{ex.Message}");
        }

        // Reached when the resource is missing or loading throws; the system's default application
        // icon is used instead.
        return SystemIcons.Application;
    }

    public NotificationManager? NotificationManager => _notificationManager;

    // 绑定升级服务：UpdateReady 变化时更新托盘状态文字
    public void BindUpdateService(UpdateCheckService svc)
    {
        _updateService = svc;
        // The handler runs on whichever thread raises the event and reacts only to UpdateReady.
        // When it turns true, a balloon is shown (clicking it installs) along with a toast. Menu
        // refresh and the bubble follow below.
        svc.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdateCheckService.UpdateReady) && svc.UpdateReady)
            {
                _notificationManager?.SendCustomNotification(
                    "有新版本可更新",
                    $"新版本 {svc.StagedVersion} 已就绪，点击安装",
                    ToolTipIcon.Info,
                    () => _updateService?.InstallUpdate(true));
                ToastService.ShowUpdateReady(svc.StagedVersion ?? "");
            }

            // 监听 UpdateReady 状态变化，更新托盘和回调
            if (e.PropertyName != nameof(UpdateCheckService.UpdateReady)) return;
            // The values are captured here, on the raising thread, so the bubble below uses the
            // state at the time of the event.
            var ready = svc.UpdateReady;
            // When UpdateReady turns false, only the queued refresh runs, which collapses both
            // update items.
            var version = svc.StagedVersion ?? "";

            // 刷新托盘菜单与宠物菜单
            Application.Current.Dispatcher.InvokeAsync(RefreshMenuState);

            // 发送冒泡通知
            if (ready)
            {
                _appState.ShowBubble($"新版本 {version} 已就绪\n右键托盘图标点击安装", BubbleType.Info, 8000);
            }
        };
    }

    /// <summary>
    /// The AppState handler is removed first, so no refresh is queued against a disposed icon.
    /// Disposing the NotifyIcon removes it from the notification area, and the host window is
    /// closed and cleared.
    /// </summary>
    public void Dispose()
    {
        _appState.PropertyChanged -= OnAppStatePropertyChanged;
        if (_trayMenu != null)
            _trayMenu.IsOpen = false;

        if (_notifyIcon != null)
        {
            _notifyIcon.MouseUp -= OnTrayMouseUp;
            _notifyIcon.Dispose();
        }

        _trayMenu = null;
        _trayMenuFocusHost?.Close();
        _trayMenuFocusHost = null;
    }
}
