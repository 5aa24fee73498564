/*
 * Shows a modal, borderless prompt with a title, a line of text, one input box and cancel/confirm
 * buttons. It returns the typed text on confirm and null otherwise. The window is assembled in
 * code on every call from theme resources and App.UiFontFamily.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 标题 + 单行输入 + 取消/确定的浮动输入弹窗，使用
/// 透明无边框外框 + SurfaceBrush + RadiusL + ShadowPopover 视觉语言。
/// 输入为空白时"确定"不可用。
/// </summary>
public static class TextPrompt
{
    public static string? Show(string title, string prompt, string defaultValue = "", Window? owner = null)
    {
        var dlg = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner is not null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Owner = owner,
            ShowInTaskbar = false
        };

        // The transparent padded border leaves room inside the size-to-content window for the
        // card's drop shadow, and it also receives the drag gesture.
        var outer = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(8)
        };

        // The shadow effect is cloned so this card gets its own instance instead of the shared
        // resource object.
        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)Application.Current.Resources["RadiusL"],
            Padding = new Thickness(18),
            Width = 360,
            Effect = ((DropShadowEffect)Application.Current.Resources["ShadowPopover"]).Clone()
        };
        // Resource references replace the values read above, so the card follows theme changes
        // while it is open.
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        outer.Child = card;

        // With no title bar, pressing on the frame moves the window; DragMove is only valid while
        // the left button is down, hence the check.
        outer.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                dlg.DragMove();
        };

        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            FontFamily = App.UiFontFamily,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            Margin = new Thickness(0, 0, 0, 12)
        };
        titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var promptBlock = new TextBlock
        {
            Text = prompt,
            FontSize = 12,
            FontFamily = App.UiFontFamily,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            Margin = new Thickness(0, 0, 0, 6)
        };
        promptBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var box = new TextBox { Text = defaultValue, FontSize = 13, FontFamily = App.UiFontFamily, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The default text starts selected and the box takes focus once loaded, so typing replaces
        // it.
        box.SelectAll();

        var ok = new Button
        {
            Content = "确定",
            Width = 68,
            Height = 28,
            IsDefault = true,
            Style = (Style)Application.Current.Resources["DialogPrimaryBtn"]
        };

        var cancel = new Button
        {
            Content = "取消",
            Width = 68,
            Height = 28,
            Margin = new Thickness(0, 0, 6, 0),
            IsCancel = true,
            Style = (Style)Application.Current.Resources["DialogSecondaryBtn"]
        };

        // Running this once before showing means an empty or whitespace default starts with
        // confirm disabled.
        void UpdateOk() => ok.IsEnabled = !string.IsNullOrWhiteSpace(box.Text);
        UpdateOk();
        box.TextChanged += (_, _) => UpdateOk();
        // Setting DialogResult closes the modal window; cancel, Escape or closing it any other way
        // leaves the result not true.
        ok.Click += (_, _) => dlg.DialogResult = true;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // Cancel is added first so it sits to the left of confirm in the right-aligned row.
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        var stacker = new StackPanel();
        stacker.Children.Add(titleBlock);
        stacker.Children.Add(promptBlock);
        stacker.Children.Add(box);
        stacker.Children.Add(buttons);
        card.Child = stacker;

        dlg.Content = outer;
        box.Loaded += (_, _) => box.Focus();
        // Whitespace-only input can never be confirmed, but the returned text is not trimmed, so "
        // a " comes back as typed.
        return dlg.ShowDialog() == true ? box.Text : null;
    }
}
