/*
 * Renders a Markdown string into a read-only RichTextBox and rebuilds the whole document when Text
 * or IsStreaming changes or dark mode switches. While the control is invisible, rendering is
 * skipped and _renderPending is set; the IsVisibleChanged handler replays it once the control
 * shows. The RichTextBox is created on the first visible render, kept as Root's only child, and
 * its page width follows its actual width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// Lightweight Markdown viewer that renders through <c>MarkdownHelper.Render</c> into a read-only RichTextBox.
/// While streaming, the text is stabilized first so partial Markdown renders cleanly.
/// </summary>
public partial class MarkdownViewer : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(MarkdownViewer),
            new FrameworkPropertyMetadata(string.Empty, OnContentChanged));

    /// <summary>
    /// Toggling streaming re-renders too, because the same text is rendered through stabilization
    /// only while streaming.
    /// </summary>
    public static readonly DependencyProperty IsStreamingProperty =
        DependencyProperty.Register("IsStreaming", typeof(bool), typeof(MarkdownViewer),
            new FrameworkPropertyMetadata(false, OnContentChanged));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool IsStreaming { get => (bool)GetValue(IsStreamingProperty); set => SetValue(IsStreamingProperty, value); }

    private RichTextBox? _richBox;
    /// <summary>
    /// Set when a render was skipped because the control was invisible; cleared by the next visible
    /// render.
    /// </summary>
    private bool _renderPending;

    public MarkdownViewer()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Render content that changed while the viewer was hidden once it becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible && _renderPending) Refresh(); };
    }

    private void OnThemeChanged(bool _)
    {
        // Re-render on theme change so Markdown colors follow the skin.
        Dispatcher.InvokeAsync(Refresh);
    }
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first keeps a second Loaded event from attaching the handler twice;
        // OnUnloaded removes it so the shared ThemeManager stops referencing this control.
        ThemeManager.Shared.DarkModeChanged -= OnThemeChanged;
        ThemeManager.Shared.DarkModeChanged += OnThemeChanged;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ThemeManager.Shared.DarkModeChanged -= OnThemeChanged;
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((MarkdownViewer)d).Refresh();

    private void Refresh() => ShowRendered();

    private void ShowRendered()
    {
        // Gate: don't re-render while the viewer is invisible; render once it becomes visible.
        if (!IsVisible)
        {
            _renderPending = true;
            return;
        }
        _renderPending = false;
        // Built lazily on the first visible render, then reused for every later document.
        _richBox ??= BuildRichTextBox();
        var display = Text ?? string.Empty;
        if (IsStreaming)
            display = Helpers.MarkdownHelper.StabilizeStreamingMarkdown(display);

        var doc = Helpers.MarkdownHelper.Render(display, Application.Current?.Resources);
        // Use the themed foreground, falling back to a dark gray.
        doc.Foreground = TryGetResource("TextPrimaryBrush") as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0x21, 0x25, 0x29));
        // Before layout ActualWidth is 0, so the page width is left to the SizeChanged handler.
        if (_richBox.ActualWidth > 0)
            doc.PageWidth = _richBox.ActualWidth;
        _richBox.Document = doc;

        // Root is cleared and refilled only if its first child is not already the box, so repeated
        // renders do not reparent it.
        if (Root.Children.Count == 0 || Root.Children[0] != _richBox)
        {
            Root.Children.Clear();
            Root.Children.Add(_richBox);
        }
    }

    private RichTextBox BuildRichTextBox()
    {
        var rtb = new RichTextBox
        {
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            FontSize = 15,
            FontFamily = App.UiFontFamily,
            IsDocumentEnabled = true,
            Cursor = System.Windows.Input.Cursors.IBeam,
            FocusVisualStyle = null,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Resource references let foreground and selection colors follow theme changes without
        // rebuilding the box.
        rtb.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        rtb.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.SelectionBrushProperty, "AccentBrush");
        Helpers.MarkdownHelper.AttachCopyHandler(rtb);
        rtb.SizeChanged += (_, e) =>
        {
            var w = e.NewSize.Width;
            // Updates only for a finite positive width that differs by more than 2 pixels, or when
            // PageWidth is not finite (NaN by default). Example: PageWidth 400 and new width 401
            // leaves it; 403 sets it to 403.
            if (rtb.Document != null && double.IsFinite(w) && w > 0
                && (!double.IsFinite(rtb.Document.PageWidth) || Math.Abs(rtb.Document.PageWidth - w) > 2))
            {
                rtb.Document.PageWidth = w;
            }
        };
        return rtb;
    }

    private object? TryGetResource(string key)
    {
        // Any lookup exception yields null, and ShowRendered then falls back to its dark gray
        // brush.
        try { return Application.Current?.Resources[key]; }
        catch { return null; }
    }
}
