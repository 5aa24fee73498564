/*
 * Provides a custom caption bar with minimize, maximize/restore and close buttons for whatever
 * window hosts it. On load it finds its host window, attaches WindowChromeHelper's maximize fix,
 * subscribes to StateChanged so the maximize glyph and tooltip follow the window state, and hides
 * the maximize button when ResizeMode forbids maximizing. The static Install makes an existing
 * window chromeless through WindowChrome and wraps its content in a two-row grid with the bar on
 * top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using AIAssistantClient.Helpers;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 自绘标题栏 UserControl：最小化 / 最大化 / 关闭，
    /// 窗口的 resize / caption 由 WindowChrome 承担。
    /// </summary>
    public partial class AppTitleBar : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Host window found at load; it stays null until Loaded fires or when the control is not
        /// inside a Window, so every handler checks it before use.
        /// </summary>
        private Window _win;

        public AppTitleBar()
        {
            InitializeComponent();
            // The window lookup waits for Loaded because Window.GetWindow only finds a host once
            // the control sits in a window's tree.
            Loaded   += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _win = Window.GetWindow(this);
            if (_win == null) return;

            // 挂最大化修复
            WindowChromeHelper.AttachMaximizeFix(_win);

            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // again, for example after the control is removed and re-added.
            _win.StateChanged -= OnWindowStateChanged;
            _win.StateChanged += OnWindowStateChanged;
            SyncMaximizeButton();

            // ResizeMode 为 NoResize / CanMinimize 的窗口不允许最大化 → 隐藏最大化按钮
            if (_win.ResizeMode == ResizeMode.NoResize || _win.ResizeMode == ResizeMode.CanMinimize)
                BtnMaximize.Visibility = Visibility.Collapsed;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching on unload stops the window's StateChanged event from keeping a reference
            // to this control.
            if (_win != null) _win.StateChanged -= OnWindowStateChanged;
        }

        private void OnWindowStateChanged(object sender, System.EventArgs e)
        {
            SyncMaximizeButton();
        }

        private void SyncMaximizeButton()
        {
            // A missing window counts as not maximized, so the button shows the maximize glyph.
            bool max = _win != null && _win.WindowState == WindowState.Maximized;
            // Segoe MDL2: E922=最大化 / E923=还原
            BtnMaximize.Content = max ? "\uE923" : "\uE922";
            BtnMaximize.ToolTip = max ? "还原" : "最大化";
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            if (_win != null) _win.WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (_win == null) return;
            // Maximized goes to Normal; Normal or Minimized goes to Maximized.
            _win.WindowState = (_win.WindowState == WindowState.Maximized)
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            _win?.Close();
        }

        /// <summary>
        /// 快捷接入：把现有窗口变成无系统标题栏、顶部带 AppTitleBar 的窗口。
        /// </summary>
        public static void Install(Window win, double resizeBorder = 6)
        {
            if (win == null) return;
            win.WindowStyle = WindowStyle.None;
            // CaptionHeight 36 matches the 36-pixel first grid row built below, so the caption
            // area lines up with the title bar; GlassFrameThickness -1 extends the frame over the
            // whole window.
            WindowChrome.SetWindowChrome(win, new WindowChrome
            {
                CaptionHeight         = 36,
                ResizeBorderThickness = new Thickness(resizeBorder),
                UseAeroCaptionButtons = false,
                GlassFrameThickness   = new Thickness(-1)
            });

            // 把原 Content 搬到一个行网格里：row0 放 TitleBar，row1 放原内容
            var oldContent = win.Content as UIElement;
            // The old element must be detached from the window first, because a WPF element can
            // have only one logical parent and adding it to the grid while it is still the
            // window's content would throw.
            win.Content = null;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var titleBar = new AppTitleBar();
            Grid.SetRow(titleBar, 0);
            grid.Children.Add(titleBar);

            // When the window had no UIElement content, the grid holds only the title bar.
            if (oldContent != null)
            {
                Grid.SetRow(oldContent, 1);
                grid.Children.Add(oldContent);
            }

            win.Content = grid;
        }
    }
}
