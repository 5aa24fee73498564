/*
 * Builds and shows a modal, borderless format picker entirely in code. Show builds the window, a
 * card with a title and prompt, a segmented pill with one equal-width segment per entry in
 * Options, and a Cancel / OK row. Segment clicks write the captured local selected and call the
 * local repaint, which restyles every segment from that value. When OK sets the dialog result to
 * true, Show returns selected; any other close returns null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AIAssistantClient.Views;

/// <summary>「下载 / 另存为」格式选单 — 圆角 10 弹窗、13px 标题、
/// 分段胶囊选单（<see cref="Options"/> 第一项为默认高亮）。
/// 只做选单不下载：返回所选的小写格式名；取消返回 null。</summary>
internal static class DownloadFormatDialog
{
    /// <summary>选项及默认值（第一项为默认）。</summary>
    private static readonly (string Label, string Format)[] Options =
    {
        ("JPG", "jpg"),
        ("PNG", "png")
    };

    /// <summary>弹出格式选单（模态）；确定返回所选格式（小写），取消返回 null。</summary>
    public static string? Show(Window owner)
    {
        // The drag and OK lambdas run only after ShowDialog starts, and dlg already holds the
        // window by then, so they never see null.
        Window? dlg = null;                                    // 先声明占位，让下面的 lambda 可以引用 dlg

        // 无边框圆角弹窗（AllowsTransparency + CornerRadius，便于叠加柔和阴影）
        dlg = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,                  // 圆角靠内层 Border；窗口本体透明
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ShowInTaskbar = false
        };

        // ====== 外观 ======

        // 外层透明 Border 为阴影留出四周边距，避免被窗口裁切
        var outer = new Border { Background = Brushes.Transparent, Padding = new Thickness(8) };

        // 内层主容器：跟随主题背景、10px 圆角、14px 内边距，叠加柔和阴影
        var card = new Border
        {
            Background = Application.Current.Resources["BackgroundBrush"] as Brush,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            MinWidth = 280,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.18,
                BlurRadius = 20,
                ShadowDepth = 2
            }
        };
        outer.Child = card;

        // 点按空白处可拖动弹窗（非交互区域）
        outer.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove may only be called while the left button is down, which this check ensures.
            if (e.ButtonState == MouseButtonState.Pressed) dlg.DragMove();
        };

        var title = new TextBlock
        {
            Text = "选择下载格式",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = App.UiFontFamily,
            Foreground = Application.Current.Resources["TextPrimaryBrush"] as Brush,
            Margin = new Thickness(0, 0, 0, 4)
        };
        var prompt = new TextBlock
        {
            Text = "选择图片下载格式",
            FontSize = 12,
            FontFamily = App.UiFontFamily,
            Foreground = Application.Current.Resources["TextSecondaryBrush"] as Brush,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // 选项组（JPG | PNG）— 分段胶囊选单：
        // 圆角外框 + 3px 内边距 + 各分段（6px 圆角），
        // 选中段为蓝底白字，未选中段为透明底辅色文字。
        string? selected = Options[0].Format;                  // 默认 JPG
        // optionBorders is filled in the same order as Options, so repaint can pair segment i with
        // Options[i] by index.
        var optionBorders = new List<Border>();

        // 外框：3px 内边距 + 8px 圆角
        var pill = new Border
        {
            Background = Application.Current.Resources["SurfaceBrush"] as Brush,
            BorderBrush = Application.Current.Resources["BorderBrush"] as Brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(3),
            Margin = new Thickness(0, 0, 0, 16)
        };

        // Each option gets one star column, so every segment takes an equal share of the pill's
        // width; with two options, each takes half.
        var grid = new Grid();
        for (int i = 0; i < Options.Length; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < Options.Length; i++)
        {
            // opt is a fresh variable on each pass, so every click handler captures its own
            // option; capturing i instead would see the shared loop counter.
            var opt = Options[i];
            var label = new TextBlock
            {
                Text = opt.Label,
                FontSize = 13,
                FontFamily = App.UiFontFamily,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var seg = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Height = 30,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = label
            };
            // A click stores this segment's format in selected and repaints at once. Marking the
            // press handled keeps it from also reaching the outer border's drag handler.
            seg.MouseLeftButtonDown += (_, ev) =>
            {
                selected = opt.Format;
                repaint();
                ev.Handled = true;
            };
            Grid.SetColumn(seg, i);
            grid.Children.Add(seg);
            optionBorders.Add(seg);
        }
        pill.Child = grid;

        // repaint derives every segment's look from selected alone: the matching segment gets the
        // blue resource brush with white SemiBold text, and all others get a transparent fill with
        // secondary text. As a local function, it can be called from the click handlers declared
        // above it.
        void repaint()
        {
            for (int i = 0; i < optionBorders.Count; i++)
            {
                bool on = Options[i].Format == selected;
                optionBorders[i].Background = on
                    ? Application.Current.Resources["DesignBlueBrush"] as Brush   // 选中：蓝底
                    : Brushes.Transparent;                                       // 未选中：无底色
                if (optionBorders[i].Child is TextBlock tb)
                {
                    tb.Foreground = on
                        ? Brushes.White                                          // 选中：白字
                        : Application.Current.Resources["TextSecondaryBrush"] as Brush;  // 未选中：辅色文字
                    tb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                }
            }
        }
        // This first call paints the default, Options[0], as highlighted before the window is
        // shown.
        repaint();

        // 操作按钮：取消 / 确定
        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 68,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            IsCancel = true,
            Style = Application.Current.Resources["DialogSecondaryBtn"] as Style
        };
        var downloadBtn = new Button
        {
            Content = "确定",
            Width = 68,
            Height = 28,
            IsDefault = true,
            Style = Application.Current.Resources["DialogPrimaryBtn"] as Style
        };
        // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
        // IsDefault lets Enter trigger this, while IsCancel on the Cancel button lets Escape close
        // the dialog with false.
        downloadBtn.Click += (_, _) => { dlg.DialogResult = true; };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(downloadBtn);

        var stack = new StackPanel();
        stack.Children.Add(title);
        stack.Children.Add(prompt);
        stack.Children.Add(pill);
        stack.Children.Add(btnRow);

        card.Child = stack;
        dlg.Content = outer;

        // ShowDialog blocks until the window closes; any close other than OK yields false or null
        // here, which maps to a null return.
        var r = dlg.ShowDialog();
        return r == true ? selected : null;
    }
}
