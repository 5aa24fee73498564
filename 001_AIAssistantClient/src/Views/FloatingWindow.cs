using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 桌面悬浮窗：置顶的宠物（GIFCyclerService 当前的 GIF；没有 GIF 时是小圆钮），上方是 AppState 的气泡，
/// 可拖动；右键是托盘给的菜单，双击打开主窗口。窗口透明处不挡鼠标。
/// </summary>
public sealed class FloatingWindow : Window
{
    /// <summary>
    /// The window is 260 by 200 and starts near the bottom-right of the work area, which excludes
    /// the taskbar. With a work area ending at 1920 by 1040, Left is 1920 - 260 - 24 = 1636 and Top
    /// is 1040 - 200 - 96 = 744.
    /// </summary>
    public FloatingWindow(AppState appState, Action showMain)
    {
        Width = 260;
        Height = 200;
        WindowStyle = WindowStyle.None;
        // WPF allows AllowsTransparency only together with WindowStyle.None, so these two settings
        // must stay paired.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 24;
        Top = area.Bottom - Height - 96;
        DataContext = appState;

        var bubbleText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, FontFamily = App.UiFontFamily };
        bubbleText.SetBinding(TextBlock.TextProperty, nameof(AppState.BubbleMessage));
        bubbleText.SetBinding(TextBlock.ForegroundProperty, new MultiBinding
            { Converter = new BubbleTypeToForegroundConverter(), Bindings = { new Binding(nameof(AppState.BubbleType)) } });
        var bubble = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Right, Child = bubbleText,
        };
        bubble.SetBinding(Border.BackgroundProperty, new MultiBinding
            { Converter = new BubbleTypeToBackgroundConverter(), Bindings = { new Binding(nameof(AppState.BubbleType)) } });
        bubble.SetBinding(VisibilityProperty, new Binding(nameof(AppState.IsBubbleVisible)) { Converter = new BooleanToVisibilityConverter() });

        var dot = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Child = new TextBlock
        {
            Text = "S", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        } };
        dot.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        var pet = new GIFPlayerControl();
        pet.SetBinding(GIFPlayerControl.GIFPathProperty,
            new Binding(nameof(GIFCyclerService.CurrentGIFPath)) { Source = GIFCyclerService.Shared });
        // 没有 GIF 时留下小圆钮做占位。
        void SyncDot() => dot.Visibility = string.IsNullOrEmpty(GIFCyclerService.Shared.CurrentGIFPath) ? Visibility.Visible : Visibility.Collapsed;
        // Any property change on the shared service re-evaluates the placeholder, not just a
        // change of CurrentGIFPath.
        GIFCyclerService.Shared.PropertyChanged += (_, _) => SyncDot();
        // This first call sets the correct state before any change event arrives.
        SyncDot();

        // The dot and the pet share one grid cell. The pet is added last, so it draws over the
        // dot.
        var petArea = new Grid { Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Right, Children = { dot, pet } };
        // Bottom alignment keeps the pet at the window's foot, whether the bubble above it is
        // shown or collapsed.
        Content = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { bubble, petArea } };
        MouseLeftButtonDown += (_, e) =>
        {
            // The second click of a double click opens the main window and returns before
            // DragMove. DragMove is valid only while the left button is held down, which this
            // handler guarantees.
            if (e.ClickCount == 2) { showMain(); return; }
            DragMove();
        };
    }

    /// <summary>托盘的右键菜单挂到悬浮窗上（登录状态变化时会重建一次）。</summary>
    public void SetContextMenu(ContextMenu menu) => ContextMenu = menu;
}
