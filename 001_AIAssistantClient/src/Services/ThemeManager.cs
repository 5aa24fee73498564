/*
 * Decides whether the app shows light or dark from a chosen mode of Auto, Light or Dark. It
 * publishes the result through PropertyChanged and DarkModeChanged. The single Shared instance
 * first reads the mode from theme.dat. SetConfigManager then copies a legacy value into
 * ConfigManager if it has none and adopts that value. Setting Mode writes both stores and
 * recomputes, and in Auto mode the AppsUseLightTheme registry value decides. A background thread
 * waits on registry change notifications until Dispose cancels it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace AIAssistantClient.Services;

/// <summary>
/// 应用深浅色主题管理，支持跟随系统。
/// </summary>
public class ThemeManager : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    /// <summary>主题偏好持久化文件（旧版，作为迁移来源保留）</summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AIAssistantClient", "theme.dat");

    /// <summary>
    /// Declared after SettingsFile, so that static field is already set when the constructor calls
    /// LoadMode.
    /// </summary>
    public static readonly ThemeManager Shared = new();

    // ── 注册表读取（Software\Microsoft\Windows\CurrentVersion\Themes\Personalize）──
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string RegKey = "AppsUseLightTheme";

    /// <summary>
    /// Stays null until SetConfigManager runs. Until then, SaveMode writes only theme.dat.
    /// </summary>
    private ConfigManager? _configManager;

    /// <summary>
    /// 绑定 ConfigManager，并从中读取主题偏好。
    /// </summary>
    public void SetConfigManager(ConfigManager configManager)
    {
        _configManager = configManager;
        // 首次启动迁移：config.json 尚无主题偏好时，沿用旧 theme.dat 的值，避免升级后用户主题偏好丢失
        if (!configManager.HasThemePreference && File.Exists(SettingsFile))
        {
            // Only the three known strings are copied; any other content leaves ConfigManager
            // untouched.
            var legacy = File.ReadAllText(SettingsFile).Trim();
            if (legacy is "light" or "dark" or "auto")
                configManager.ThemeMode = legacy;
        }
        var loaded = configManager.ThemeMode switch
        {
            "dark" => ThemeMode.Dark,
            "light" => ThemeMode.Light,
            _ => ThemeMode.Auto
        };
        // This path assigns _mode directly, so it neither saves nor raises PropertyChanged for
        // Mode. Only IsDarkMode notifications fire, and only if the computed shade changes.
        if (loaded != _mode)
        {
            _mode = loaded;
            UpdateIsDarkMode();
        }
    }

    // ── 当前主题模式（主持久化源：ConfigManager／config.json；兼容旧 theme.dat）──

    private ThemeMode _mode;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>当前主题模式。</summary>
    public ThemeMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            SaveMode(value);
            UpdateIsDarkMode();
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Mode)));
        }
    }

    /// <summary>
    /// 主题模式。Auto = 跟随系统；Light / Dark = 强制深浅色。
    /// </summary>
    public enum ThemeMode { Auto, Light, Dark }

    // ── 当前是否深色 ──

    private bool _isDarkMode;
    private bool _disposed;
    /// <summary>
    /// Cancelled by Dispose. The watcher loop checks it before each wait.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>当前实际显示的深/浅色。Light=false，Dark=true，Auto=系统决定。</summary>
    public bool IsDarkMode
    {
        get => _isDarkMode;
        private set
        {
            if (_isDarkMode == value) return;
            _isDarkMode = value;
            Logger.Info($"[Theme] 主题变更: {(value ? "深色" : "浅色")}");
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsDarkMode)));
            // Both gradient colours are derived from IsDarkMode, so their bindings must re-read
            // too.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BallGradientStart)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BallGradientEnd)));
            DarkModeChanged?.Invoke(value);
        }
    }

    /// <summary>浅色/深色切换时的通知回调。</summary>
    public event Action<bool>? DarkModeChanged;

    private ThemeManager()
    {
        // ConfigManager is not available yet, so the starting mode comes from theme.dat.
        _mode = LoadMode();
        _isDarkMode = ComputeIsDark(_mode);
        Logger.Info($"[Theme] 初始化，模式={_mode}，深色={_isDarkMode}");

        // 后台监听系统主题变化（仅在 Auto 模式生效）
        var thread = new Thread(WatchRegistryLoop) { IsBackground = true, Name = "ThemeWatcher" };
        // A background thread does not keep the process alive at exit.
        thread.Start();
    }

    // ── 便捷属性 ──

    /// <summary>悬浮球渐变起（蓝色系）。</summary>
    public System.Windows.Media.Color BallGradientStart =>
        IsDarkMode
            ? System.Windows.Media.Color.FromRgb(0x3B, 0x9E, 0xFF)   // 系统蓝 #3B9EFF
            : System.Windows.Media.Color.FromRgb(0x00, 0x84, 0xFF);  // 系统蓝 #0084FF

    /// <summary>悬浮球渐变止。</summary>
    public System.Windows.Media.Color BallGradientEnd =>
        IsDarkMode
            ? System.Windows.Media.Color.FromRgb(0x1A, 0x7F, 0xE0)   // 系统蓝深色 #1A7FE0
            : System.Windows.Media.Color.FromRgb(0x00, 0x66, 0xCC);  // 系统蓝深色 #0066CC

    // ── 主题模式读写 ──

    private static ThemeMode LoadMode()
    {
        try
        {
            // A missing file, unreadable file or unknown content all give Auto.
            if (File.Exists(SettingsFile))
            {
                var content = File.ReadAllText(SettingsFile).Trim();
                return content switch
                {
                    "light" => ThemeMode.Light,
                    "dark" => ThemeMode.Dark,
                    _ => ThemeMode.Auto
                };
            }
        }
        catch { }
        return ThemeMode.Auto;
    }

    private void SaveMode(ThemeMode mode)
    {
        var str = mode switch
        {
            ThemeMode.Light => "light",
            ThemeMode.Dark => "dark",
            _ => "auto"
        };
        // 主持久化源：ConfigManager
        try { if (_configManager != null) _configManager.ThemeMode = str; } catch { }
        // 保留 theme.dat：作首次启动迁移来源
        try
        {
            // Each store is written independently, and a failure in one does not stop the other.
            var dir = Path.GetDirectoryName(SettingsFile)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsFile, str);
        }
        catch { }
    }

    private void UpdateIsDarkMode()
    {
        IsDarkMode = ComputeIsDark(_mode);
    }

    private static bool ComputeIsDark(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => false,
        ThemeMode.Dark => true,
        _ => ReadSystemIsDark()
    };

    // ── 注册表读取（Software\Microsoft\Windows\CurrentVersion\Themes\Personalize）──

    internal static bool ReadSystemIsDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
            // An AppsUseLightTheme value of 0 means dark. A missing key, a missing value or a
            // non-integer value reads as light.
            return key?.GetValue(RegKey) is int v && v == 0;
        }
        catch
        {
            return false;
        }
    }

    // ── 后台监听（仅在 Auto 模式监听系统主题变化）──

    private void WatchRegistryLoop()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
            // Without the key the watcher ends, and Auto mode keeps whatever was last computed.
            if (key == null) return;

            // 用 RegNotifyChangeKeyValue 同步等待变化
            var handle = key.Handle.DangerousGetHandle();
            // Reports changes to the key's values; watchSubtree is false, so subkeys are not
            // watched.
            const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;

            while (!_cts.IsCancellationRequested)
            {
                // Synchronous, so the call blocks until a value changes. Each call reports one
                // change, so the loop re-arms by calling again.
                NativeMethods.RegNotifyChangeKeyValue(
                    handle, false, REG_NOTIFY_CHANGE_LAST_SET, IntPtr.Zero, false);

                // In Light or Dark mode, notifications still arrive but are ignored.
                if (_mode == ThemeMode.Auto)
                {
                    // Auto 模式：跟随系统重新读取主题
                    UpdateIsDarkMode();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[Theme] 注册表监听异常: " + ex.Message);
        }
    }

    private static class NativeMethods
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern int RegNotifyChangeKeyValue(
            IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
    }
}
