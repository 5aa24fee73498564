/*
 * Builds modal, theme-aware dialogs in code: a two-button confirm, a three-way save-changes
 * prompt, and a single-line text prompt, all assembled by ShowCore. ShowCore creates a borderless
 * transparent window holding a card with a title, a scrollable message, an optional text box and a
 * right-aligned button row. Click handlers record the chosen Choice in a captured local and set
 * DialogResult, which closes the window. Any other way of closing returns Cancel.
 */
using AIAssistantClient.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AIAssistantClient.Views;

// 现代拟物化确认弹窗。
// ShowSaveChanges 三选一（保存 / 不保存 / 取消，关闭未保存编辑）；Show 二选一，
// destructive 控制确认按钮是危险红（删除）还是主色（清除）。
internal static class ConfirmDialog
{
    /// <summary>
    /// Cancel is the fallback for every close that does not come from the confirm or discard
    /// button.
    /// </summary>
    internal enum Choice { Cancel, Confirm, Discard }

    /// <summary>
    /// No discard button is added here, so the only outcomes are Confirm (true) and Cancel (false).
    /// </summary>
    public static bool Show(Window owner, string titleText, string messageText,
        string confirmText, bool destructive = false)
        => ShowCore(owner, titleText, messageText, confirmText, destructive) == Choice.Confirm;

    // 三选一：返回 Confirm=保存再关 / Discard=直接关 / Cancel=留下继续编辑。
    public static Choice ShowSaveChanges(Window owner, string fileName)
        => ShowCore(owner, "未保存修改", $"“{fileName}”有未保存的修改，是否保存后关闭？",
            confirmText: "保存", destructive: false, discardText: "不保存");

    // 文本输入（文件编辑器命名）：返回内容；取消/关闭返回 null。
    public static string? Prompt(Window owner, string message, string initial)
    {
        var input = new TextBox
        {
            Text = initial,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 16),
        };
        // Resource references keep the text box colours following theme brush changes instead of
        // fixing them at creation.
        input.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        input.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        input.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        // The text is read after the modal loop returns, so edits up to the confirm click are
        // included; cancelling yields null rather than the initial text.
        return ShowCore(owner, "文件编辑器", message, "确定", false, input: input) == Choice.Confirm
            ? input.Text : null;
    }

    private static Choice ShowCore(Window owner, string titleText, string messageText,
        string confirmText, bool destructive, string? discardText = null, TextBox? input = null)
    {
        // Only the confirm and discard click handlers overwrite this value.
        var result = Choice.Cancel;

        // 拟物化弹窗：透明外缘露出一圈圆角 + 卡片浮起阴影。
        var dlg = new Window
        {
            Title = titleText,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ShowInTaskbar = false
        };

        // The transparent padding leaves room around the card so its drop shadow is not clipped by
        // the window edge.
        var frame = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(8)
        };

        // The shadow effect is cloned so this card gets its own instance instead of attaching the
        // shared resource object.
        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)Application.Current.Resources["RadiusL"],
            Padding = new Thickness(14),
            MinWidth = 250,
            MaxWidth = 420,
            Effect = ((DropShadowEffect)Application.Current.Resources["ShadowPopover"]).Clone()
        };
        // These dynamic references replace the brushes looked up in the initializer, so a theme
        // change while the dialog is open still repaints the card.
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        frame.Child = card;

        // 整个弹窗当拖拽柄（按住左键拖动移动窗口）。
        frame.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove only works while the left button is held, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed) dlg.DragMove();
        };

        // 标题
        var titleFore = (Brush)Application.Current.Resources["TextPrimaryBrush"];

        var title = new TextBlock
        {
            Text = titleText,
            FontSize = 13d,
            FontWeight = FontWeights.SemiBold,
            FontFamily = App.UiFontFamily,
            Foreground = titleFore,
            Margin = new Thickness(0, 0, 0, 12)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var message = new TextBlock
        {
            Text = messageText,
            FontSize = 13d,
            FontFamily = App.UiFontFamily,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        // IsCancel lets Esc close the dialog with DialogResult false, which becomes Cancel.
        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 68,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            IsCancel = true,
            Style = (Style)Application.Current.Resources["DialogSecondaryBtn"]
        };

        // IsDefault makes Enter trigger confirm, including while the prompt text box has focus.
        var okBtn = new Button
        {
            Content = confirmText,
            Width = 68,
            Height = 28,
            IsDefault = true,
            Style = (Style)Application.Current.Resources[destructive ? "DialogDestructiveBtn" : "DialogPrimaryBtn"]
        };

        okBtn.Click += (_, _) =>
        {
            result = Choice.Confirm;
            // Setting DialogResult closes the dialog, and ShowDialog then returns true.
            dlg.DialogResult = true;
        };

        // discardText：三选一时追加一个次级「不保存并关闭」按钮（关闭未保存编辑用）。
        var buttons = new StackPanel
        {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // The row reads left to right as Cancel, then Discard if present, then Confirm.
        buttons.Children.Add(cancelBtn);
        if (discardText != null)
        {
            var discardBtn = new Button
            {
                Content = discardText,
                Width = 68,
                Height = 28,
                Margin = new Thickness(0, 0, 6, 0),
                Style = (Style)Application.Current.Resources["DialogSecondaryBtn"]
            };

            discardBtn.Click += (_, _) =>
            {
                result = Choice.Discard;
                dlg.DialogResult = true;
            };
            buttons.Children.Add(discardBtn);
        }
        buttons.Children.Add(okBtn);

        var content = new StackPanel();
        content.Children.Add(title);
        // 正文（如 token 详单）可能很长：限高滚动，避免超出工作区把按钮挤出屏幕。
        var messageScroll = new ScrollViewer
        {
            Content = message,
            MaxHeight = 420, // 初值兜底，真正高度在 Loaded 按当前工作区高度的一半重算。
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The work area is measured once the window is loaded; for example, a 1040-pixel-high work
        // area caps the message at 520 pixels.
        dlg.Loaded += (_, _) =>
            messageScroll.MaxHeight = WindowFitHelper.WorkAreaOf(dlg).Height * 0.5;
        content.Children.Add(messageScroll);
        if (input != null)
        {
            content.Children.Add(input);
            // Selecting all on load means typing replaces the initial name straight away.
            dlg.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        }
        content.Children.Add(buttons);
        card.Child = content;
        dlg.Content = frame;
        // The true check keeps any other close path at Cancel, whatever result holds.
        return dlg.ShowDialog() == true ? result : Choice.Cancel;
    }
}
