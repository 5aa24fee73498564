/*
 * Keeps a borderless WPF window, when maximized, inside its monitor's work area (the monitor minus
 * the taskbar) by hooking its window messages. AttachMaximizeFix installs one MinMaxHook per
 * window and tracks windows in a weak table. The hook reacts to three messages. A maximize system
 * command records the current monitor's work area. WM_GETMINMAXINFO sets the maximized position
 * and size to the work area, and the minimum tracking size in device pixels. While the window is
 * zoomed, WM_WINDOWPOSCHANGING forces the pending position and size to the recorded work area, or
 * to the work area under the target rectangle when none was recorded. The hook returns zero and
 * leaves handled false, so WPF still processes every message.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>修正无边框窗口（WindowStyle=None）最大化时溢出显示器工作区的问题：
/// 在窗口的 HWND 消息钩子里按所在显示器的工作区修正最大化的尺寸与位置。
/// 只用 P/Invoke 取显示器信息，不触碰任何业务状态。</summary>
static partial class WindowChromeHelper
{
    /// <summary>
    /// Win32 message IDs, the maximize command, SetWindowPos flags and monitor lookup options used
    /// by the hook.
    /// </summary>
    const int WM_GETMINMAXINFO = 0x0024;
    const int WM_WINDOWPOSCHANGING = 0x0046;
    const int WM_SYSCOMMAND = 0x0112;
    const long SC_MAXIMIZE = 0xF030;
    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOMOVE = 0x0002;
    const int MDT_EFFECTIVE_DPI = 0;
    const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromRect(ref WINRECT rect, uint dwFlags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    // 已挂过钩子的窗口；弱引用，窗口回收后自动移除，无需 Dispose。
    static readonly ConditionalWeakTable<Window, object> _attached = new();
    /// <summary>
    /// Only the key matters in _attached; every window maps to this one shared placeholder.
    /// </summary>
    static readonly object Sentinel = new();

    /// <summary>给无边框窗口挂上最大化溢出修正。应在窗口 HWND 建好后调用；
    /// 同一窗口重复调用只挂一次。</summary>
    public static void AttachMaximizeFix(Window win)
    {
        try
        {
            if (_attached.TryGetValue(win, out _)) return;
            var hwnd = new WindowInteropHelper(win).Handle;
            // Returns without recording the window, so a call made after the handle exists can
            // still attach.
            if (hwnd == IntPtr.Zero) return;                       // HWND 还没建好则不挂
            var src = HwndSource.FromHwnd(hwnd);
            if (src == null)
            {
                Logger.Warn($"[WindowChrome] {win.GetType().Name} 取不到 HwndSource，最大化溢出修复未生效");
                return;
            }
            src.AddHook(new MinMaxHook(win).WndProc);
            // Recorded only after AddHook succeeds, so a failed attach can be retried.
            _attached.Add(win, Sentinel);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[WindowChrome] 最大化溢出修复挂载失败: {ex.Message}");
        }
    }

    sealed partial class MinMaxHook
    {
        readonly Window _win;

        /// <summary>最大化时记下的工作区矩形。</summary>
        WINRECT _maximizeWork;

        /// <summary>_maximizeWork 是否有效。</summary>
        bool _hasMaximizeWork;

        public MinMaxHook(Window win) => _win = win;

        /// <summary>HwndSource 钩子：最大化尺寸/位置取所在显示器的工作区，最小拖拽尺寸按该显示器 DPI 换算。</summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // The low four bits of wParam are used by the system, so they are masked off
                // before comparing with SC_MAXIMIZE.
                case WM_SYSCOMMAND when ((long)wParam & 0xFFF0) == SC_MAXIMIZE:
                    // Captures the work area of the monitor the window is on at the moment
                    // maximize is requested.
                    _hasMaximizeWork = TryWork(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), out _, out _maximizeWork);
                    break;
                case WM_GETMINMAXINFO:
                {
                    var mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                    if (!TryWork(mon, out var monitor, out var work)) break;
                    var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                    // ptMaxPosition is relative to the monitor's own origin.
                    mmi.ptMaxPosition.X = work.left - monitor.left;
                    // Example: a monitor at (1920,0) whose 40px taskbar is on top gives a position
                    // of (0,40) relative to that monitor.
                    mmi.ptMaxPosition.Y = work.top - monitor.top;
                    // Example: work area (0,0)-(1920,1040) gives a maximized size of 1920×1040.
                    mmi.ptMaxSize.X = work.right - work.left;
                    mmi.ptMaxSize.Y = work.bottom - work.top;
                    // If the DPI query fails, the minimum tracking size stays as the system
                    // supplied it.
                    if (GetDpiForMonitor(mon, MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY) == 0)
                    {
                        // MinWidth is in 1/96-inch units; at 144 dpi, MinWidth 800 becomes 1200
                        // device pixels, rounded up.
                        mmi.ptMinTrackSize.X = (int)Math.Ceiling(_win.MinWidth * dpiX / 96.0);
                        mmi.ptMinTrackSize.Y = (int)Math.Ceiling(_win.MinHeight * dpiY / 96.0);
                    }
                    // The edited structure has to be copied back into lParam for the system to see
                    // it.
                    Marshal.StructureToPtr(mmi, lParam, false);
                    break;
                }
                case WM_WINDOWPOSCHANGING:
                {
                    // Any position change while not maximized drops the recorded area, so the next
                    // maximize captures it again.
                    if (!IsZoomed(hwnd)) { _hasMaximizeWork = false; break; }
                    var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                    // Changes that neither move nor resize, such as z-order-only changes, pass
                    // through untouched.
                    if ((pos.flags & (SWP_NOSIZE | SWP_NOMOVE)) == (SWP_NOSIZE | SWP_NOMOVE)) break;
                    var work = _maximizeWork;
                    // Maximizing without the system command leaves nothing recorded, so the
                    // monitor nearest the target rectangle supplies the work area.
                    if (!_hasMaximizeWork)
                    {
                        var target = new WINRECT { left = pos.x, top = pos.y, right = pos.x + pos.cx, bottom = pos.y + pos.cy };
                        if (!TryWork(MonitorFromRect(ref target, MONITOR_DEFAULTTONEAREST), out _, out work)) break;
                    }
                    pos.x = work.left;
                    pos.y = work.top;
                    pos.cx = work.right - work.left;
                    pos.cy = work.bottom - work.top;
                    // Both no-move and no-size flags are cleared so the forced position and size
                    // are actually applied.
                    pos.flags &= ~(SWP_NOSIZE | SWP_NOMOVE);
                    Marshal.StructureToPtr(pos, lParam, false);
                    break;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// cbSize must be set before GetMonitorInfo; when the monitor is null or the call fails,
        /// both rectangles come back zeroed and the result is false.
        /// </summary>
        static bool TryWork(IntPtr monitor, out WINRECT rcMonitor, out WINRECT rcWork)
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            var ok = monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref mi);
            rcMonitor = mi.rcMonitor;
            rcWork = mi.rcWork;
            return ok;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINPOINT { public int X; public int Y;}

    /// <summary>
    /// Field order has to match the Win32 MINMAXINFO layout, because the structure is read and
    /// written in place through lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MINMAXINFO
    {
        public WINPOINT ptReserved;
        public WINPOINT ptMaxSize;
        public WINPOINT ptMaxPosition;
        public WINPOINT ptMinTrackSize;
        public WINPOINT ptMaxTrackSize;
    }

    /// <summary>
    /// With cbSize taken from this struct, GetMonitorInfo fills the basic form without a device
    /// name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct MONITORINFO
    {
        public int cbSize;
        public WINRECT rcMonitor;   // 显示器矩形
        public WINRECT rcWork;      // 显示器工作区（扣掉任务栏）
        public uint dwFlags;
    }

    /// <summary>
    /// Mirrors the Win32 WINDOWPOS layout; x/y/cx/cy are in device pixels and are overwritten in
    /// place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINDOWPOS
    {
        public IntPtr hwnd;
        public IntPtr hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINRECT { public int left; public int top; public int right; public int bottom; }
}
