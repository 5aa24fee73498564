using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// screen_control：一步鼠标或键盘输入。只操作授权名单（AppState.AuthorizedApps，ComputerUseAuthWindow 里管）
/// 放行的应用：鼠标看坐标下的窗口，键盘看前台窗口。
/// </summary>
internal static class ScreenInput
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT point);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

    private const uint LeftDown = 0x02, LeftUp = 0x04, RightDown = 0x08, RightUp = 0x10, Wheel = 0x800;

    /// <summary>执行 operation；目标应用不在授权名单里时什么都不做，回拒绝原因。</summary>
    public static string? Run(string operation, JsonElement input, Func<string, bool> authorized)
    {
        int x = JsonRead.Int(input, "x"), y = JsonRead.Int(input, "y");
        var window = operation is "key_press" or "type_text" ? GetForegroundWindow() : WindowFromPoint(new POINT { X = x, Y = y });
        GetWindowThreadProcessId(window, out var pid);
        var app = pid == 0 ? "" : Process.GetProcessById((int)pid).ProcessName;
        if (!authorized(app)) return $"应用「{app}」不在允许操控的名单里";
        var right = JsonRead.Str(input, "button") == "right";
        switch (operation)
        {
            case "mouse_move":
                SetCursorPos(x, y);
                break;
            case "mouse_click":
                SetCursorPos(x, y);
                mouse_event(right ? RightDown : LeftDown, 0, 0, 0, UIntPtr.Zero);
                mouse_event(right ? RightUp : LeftUp, 0, 0, 0, UIntPtr.Zero);
                break;
            case "mouse_drag":
                SetCursorPos(x, y);
                mouse_event(LeftDown, 0, 0, 0, UIntPtr.Zero);
                SetCursorPos(JsonRead.Int(input, "to_x"), JsonRead.Int(input, "to_y"));
                mouse_event(LeftUp, 0, 0, 0, UIntPtr.Zero);
                break;
            case "scroll":
                // delta：一格 120，正数向上。
                SetCursorPos(x, y);
                mouse_event(Wheel, 0, 0, JsonRead.Int(input, "delta"), UIntPtr.Zero);
                break;
            case "key_press":
                // key 用 SendKeys 的写法：{ENTER}、^c、%{F4}…
                System.Windows.Forms.SendKeys.SendWait(JsonRead.Str(input, "key"));
                break;
            case "type_text":
                System.Windows.Forms.SendKeys.SendWait(Regex.Replace(JsonRead.Str(input, "text"), @"[+^%~(){}\[\]]", "{$0}"));
                break;
            default:
                throw new ArgumentException("screen_control 不认识的 operation：" + operation);
        }
        return null;
    }
}
