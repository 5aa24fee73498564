/*
 * Registers three system-wide Ctrl+Shift hotkeys on a floating window's native handle and reacts
 * to them. A toggles the window. L asks for confirmation and then logs out through the OAuth
 * manager. Q asks for confirmation and then shuts the application down. Register only subscribes
 * to SourceInitialized, because the window handle exists only from that point; the handler then
 * stores the handle, attaches a message hook and registers the keys. WndProc matches WM_HOTKEY
 * messages by id, and Unregister uses the stored handle to release the same ids and detach the
 * hook.
 */
using System.Windows;
using System.Windows.Interop;
using AIAssistantClient.Views;

namespace AIAssistantClient.Services;

public class GlobalHotkeyService
{
    /// <summary>
    /// These are the Win32 modifier flags and the hotkey message number; ids 1 to 3 are local to
    /// this window and come back in wParam.
    /// </summary>
    private const int MOD_CONTROL = 0x0002;
    private const int MOD_SHIFT = 0x0004;
    private const int WM_HOTKEY = 0x0312;
    private const int HK_TOGGLE_WINDOW = 1;
    private const int HK_LOGOUT = 2;
    private const int HK_QUIT = 3;

    private readonly OAuthManager _oauthManager;
    private FloatingWindow? _floatingWindow;
    private HwndSource? _hwndSource;
    private IntPtr _hwnd = IntPtr.Zero;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public GlobalHotkeyService(OAuthManager oauthManager)
    {
        _oauthManager = oauthManager;
    }

    public void Register(FloatingWindow floatingWindow)
    {
        _floatingWindow = floatingWindow;
        // If the window has already raised SourceInitialized before Register runs, this handler
        // never fires and no hotkey is registered.
        floatingWindow.SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(floatingWindow).Handle;
            _hwndSource = HwndSource.FromHwnd(_hwnd);
            _hwndSource?.AddHook(WndProc);

            // Virtual-key codes for letters equal their uppercase ASCII codes, so 'A' passes 0x41.
            TryRegister(HK_TOGGLE_WINDOW, MOD_CONTROL | MOD_SHIFT, (int)'A');
            TryRegister(HK_LOGOUT, MOD_CONTROL | MOD_SHIFT, (int)'L');
            TryRegister(HK_QUIT, MOD_CONTROL | MOD_SHIFT, (int)'Q');
        };
    }

    private void TryRegister(int id, int modifiers, int vk)
    {
        // A failure only logs a warning; the remaining keys are still attempted and the hook stays
        // attached.
        if (!RegisterHotKey(_hwnd, id, modifiers, vk))
            Logger.Warn($"[Hotkey] 注册快捷键 {id} 失败（可能被其他应用占用）");
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY)
            return IntPtr.Zero;

        int id = wParam.ToInt32();
        switch (id)
        {
            case HK_TOGGLE_WINDOW:
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_floatingWindow?.IsVisible == true)
                        _floatingWindow.Hide();
                    else
                        _floatingWindow?.Show();
                });
                // Marking the message handled stops it from being passed on to later hooks and
                // default window processing.
                handled = true;
                break;

            case HK_LOGOUT:
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (System.Windows.MessageBox.Show("确认退出登录？退出后需重新授权才能使用。", "退出登录",
                        MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        _oauthManager.Logout();
                    }
                });
                handled = true;
                break;

            case HK_QUIT:
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (System.Windows.MessageBox.Show("确认退出 SWork？", "退出应用",
                        MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                    {
                        Application.Current.Shutdown();
                    }
                });
                handled = true;
                break;
        }
        return IntPtr.Zero;
    }

    public void Unregister()
    {
        // Without a handle nothing was registered, so there is nothing to release or unhook.
        if (_hwnd == IntPtr.Zero) return;
        UnregisterHotKey(_hwnd, HK_TOGGLE_WINDOW);
        UnregisterHotKey(_hwnd, HK_LOGOUT);
        UnregisterHotKey(_hwnd, HK_QUIT);
        _hwndSource?.RemoveHook(WndProc);
    }
}
