using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIAssistantClient.Views;

/// <summary>
/// 桌面悬浮窗：置顶的小圆钮，可拖动；右键是托盘给的菜单，双击打开主窗口。
/// </summary>
public sealed class FloatingWindow : Window
{
    public FloatingWindow()
    {
        Width = 56;
        Height = 56;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 24;
        Top = area.Bottom - Height - 96;
        var dot = new Border { CornerRadius = new CornerRadius(28), Child = new TextBlock
        {
            Text = "S", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        } };
        dot.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        Content = dot;
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { ShowMain(); return; }
            DragMove();
        };
    }

    /// <summary>托盘的右键菜单挂到悬浮窗上（登录状态变化时会重建一次）。</summary>
    public void SetContextMenu(ContextMenu menu) => ContextMenu = menu;

    private static void ShowMain()
    {
        var main = Application.Current?.MainWindow;
        if (main == null) return;
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Show();
        main.Activate();
    }
}
