/*
 * Turns on the DWM Mica backdrop and the dark title bar for a WPF window through
 * DwmSetWindowAttribute, only on build 22621 or later. TryEnableMica needs the window handle to
 * exist already. It sets dark mode first, then the backdrop type, and reports success only when
 * the backdrop call returns 0. SyncDarkMode repeats just the dark-mode step on theme changes.
 * ApplyTransparentSurfaces clears the window and sidebar backgrounds so the material shows
 * through.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>
/// Mica 窗体材质（Windows 11 22H2+ / build ≥ 22621）。
///
/// 用 DWM 系统背景材质做 SystemBackdrop，窗口与壳容器背景透明后透出 Mica。
/// </summary>
static class WindowBackdrop
{
    /// <summary>
    /// DWM attribute IDs and the Mica value; each value is passed as a 4-byte int by reference.
    /// </summary>
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_SYSTEMBACKDROP_TYPE = 38;      // 22H2+
    const int DWMSBT_MAINWINDOW = 2;               // Mica

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Requiring major version 10 and build 22621 rules out Windows 10, whose build numbers are
    /// lower.
    /// </summary>
    public static bool IsSupported => Environment.OSVersion.Platform == PlatformID.Win32NT
        && Environment.OSVersion.Version.Major >= 10
        && Environment.OSVersion.Version.Build >= 22621;

    /// <summary>启用 Mica。不可用（旧系统/HWND 未建好）时返回 false。</summary>
    public static bool TryEnableMica(Window window, bool isDark)
    {
        if (!IsSupported) return false;
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The handle is zero until the window's native source exists, so calling this too
            // early just returns false.
            if (hwnd == IntPtr.Zero) return false;

            int dark = isDark ? 1 : 0;
            // The dark-mode result is ignored; only the backdrop call decides the return value.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

            int mica = DWMSBT_MAINWINDOW;
            // hr is an HRESULT; 0 means success, and any other value is logged in hex.
            int hr = DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref mica, sizeof(int));
            if (hr != 0)
            {
                Logger.Info($"[WindowBackdrop] Mica 不可用 (hr=0x{hr:X8})，保持平色");
                return false;
            }
            Logger.Info("[WindowBackdrop] ✓ Mica 已启用");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[WindowBackdrop] Mica 启用失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>主题切换时同步系统暗色标题栏。</summary>
    public static void SyncDarkMode(Window window, bool isDark)
    {
        // Same guard and handle check as TryEnableMica; it does nothing silently when either
        // fails.
        if (!IsSupported) return;
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            int dark = isDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        }
        catch { /* 标题栏暗色只关外观，异常不影响窗口 */ }
    }

    /// <summary>把窗体与壳容器的背景设为透明，让 DWM 材质透出来。</summary>
    public static void ApplyTransparentSurfaces(Window window, Control? sidebar)
    {
        // Transparent brushes only expose the material after Mica is enabled; otherwise the window
        // shows whatever DWM draws behind it.
        window.Background = Brushes.Transparent;
        if (sidebar != null) sidebar.Background = Brushes.Transparent;
    }
}
