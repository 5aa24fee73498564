using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AIAssistantClient.Helpers;

/// <summary>让窗口落在它所在显示器的工作区里（扣掉任务栏；按该窗口的 DPI 换算成 WPF 单位）。</summary>
public static class WindowFitHelper
{
    /// <summary>窗口所在显示器的工作区；HWND 还没建好时取主显示器工作区。</summary>
    public static Rect WorkAreaOf(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // SystemParameters.WorkArea is already in WPF units.
        if (hwnd == IntPtr.Zero) return SystemParameters.WorkArea;
        // Screen gives device pixels, which are converted below.
        var r = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
        // Converts device pixels to WPF units. At 150% scaling, 1920 px becomes 1280.
        var m = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        return new Rect(m.Transform(new Point(r.Left, r.Top)), m.Transform(new Point(r.Right, r.Bottom)));
    }

    /// <summary>对话框四周至少留 margin：超高/超宽就收小，再把位置挪回工作区内。在 Loaded 里调。</summary>
    public static void ConstrainDialog(Window dialog, int margin)
    {
        var area = WorkAreaOf(dialog);
        // Max(0) keeps the limit from going negative on a work area smaller than twice the margin.
        dialog.MaxWidth = Math.Max(0, area.Width - 2 * margin);
        dialog.MaxHeight = Math.Max(0, area.Height - 2 * margin);
        KeepInside(dialog, area, margin);
    }

    /// <summary>按期望尺寸放进工作区：放不下就缩到工作区大小，再挪回工作区内。</summary>
    public static void FitToWorkArea(Window window, double width, double height)
    {
        var area = WorkAreaOf(window);
        window.Width = Math.Min(width, area.Width);
        window.Height = Math.Min(height, area.Height);
        KeepInside(window, area, 0);
    }

    private static void KeepInside(Window w, Rect area, double margin)
    {
        // A size-to-content side has no Width/Height of its own, so its rendered size is used.
        var width = Math.Min(double.IsNaN(w.Width) ? w.ActualWidth : w.Width, w.MaxWidth);
        var height = Math.Min(double.IsNaN(w.Height) ? w.ActualHeight : w.Height, w.MaxHeight);
        // A window with no position yet (NaN) is not moved.
        if (double.IsNaN(w.Left) || double.IsNaN(w.Top)) return;
        // The right and bottom limits are applied first. If the window is larger than the area,
        // the left and top edges win and stay visible.
        w.Left = Math.Max(area.Left + margin, Math.Min(w.Left, area.Right - margin - width));
        w.Top = Math.Max(area.Top + margin, Math.Min(w.Top, area.Bottom - margin - height));
    }
}
