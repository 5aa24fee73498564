/*
 * Renders a message's list of content blocks into one read-only RichTextBox whose FlowDocument is
 * rebuilt from scratch on Loaded, on dark-mode changes and when Blocks, ToolCardTemplate or
 * ActivityTrackTemplate change. Text blocks go through MarkdownHelper and their paragraphs are
 * moved into the new document, while track, tool and file-change blocks are instantiated from
 * DataTemplates and embedded through BlockUIContainer. Rebuilds requested while the view is hidden
 * are deferred by _rebuildPending and run once IsVisible turns true. The RichTextBox is created
 * lazily once and kept, and its SizeChanged handler keeps PageWidth matched to the control so text
 * wraps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using AIAssistantClient.Helpers;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 消息 FlowDocument 视图：对应 SwiftUI 的 MessageDocumentView + MessageNSTextView。
///
/// 核心改进（对应 Swift NSTextView 原生机制）：
///   1. 每个 MessageDocumentView 持有「唯一」的 RichTextBox，通过 Document 属性类比
///      NSTextStorage ↔ NSTextView 的绑定：保留原生的文本选择手柄、Ctrl+C 和选区高亮
///   2. Blocks 变更时触发 Rebuild()：重建 FlowDocument 和模板化工具卡片
///   3. 卡片挂在 BlockUIContainer 上（WPF 的 NSTextAttachment 等价物），
///      本身没有选择能力，但背景文本保留全选/复制语义
/// </summary>
public partial class MessageDocumentView : UserControl
{
    /// <summary>
    /// Created on the first visible rebuild and reused afterwards; each rebuild only swaps its
    /// Document, so the control and its event handlers persist.
    /// </summary>
    private RichTextBox? _richBox;
    /// <summary>
    /// Any number of change notifications arriving while hidden collapse into this flag and cause a
    /// single rebuild on becoming visible.
    /// </summary>
    private bool _rebuildPending; // IsVisible 切换时的延迟重建标记

    /// <summary>
    /// Only a new list reference raises the callback; items added to the same list instance do not
    /// trigger a rebuild.
    /// </summary>
    public static readonly DependencyProperty BlocksProperty =
        DependencyProperty.Register(nameof(Blocks),
            typeof(System.Collections.Generic.IReadOnlyList<ContentBlockVm>),
            typeof(MessageDocumentView),
            new FrameworkPropertyMetadata(null, OnContentChanged));

    public System.Collections.Generic.IReadOnlyList<ContentBlockVm>? Blocks
    {
        get => (System.Collections.Generic.IReadOnlyList<ContentBlockVm>?)GetValue(BlocksProperty);
        set => SetValue(BlocksProperty, value);
    }

    public static readonly DependencyProperty ToolCardTemplateProperty =
        DependencyProperty.Register(nameof(ToolCardTemplate),
            typeof(DataTemplate),
            typeof(MessageDocumentView),
            // 与 BlocksProperty 共享 OnContentChanged：Window 加载后若需切换模板也会触发重建
            new FrameworkPropertyMetadata(null, OnContentChanged));

    public DataTemplate? ToolCardTemplate
    {
        get => (DataTemplate?)GetValue(ToolCardTemplateProperty);
        set => SetValue(ToolCardTemplateProperty, value);
    }

    public static readonly DependencyProperty ActivityTrackTemplateProperty =
        DependencyProperty.Register(nameof(ActivityTrackTemplate),
            typeof(DataTemplate),
            typeof(MessageDocumentView),
            new FrameworkPropertyMetadata(null, OnContentChanged));

    public DataTemplate? ActivityTrackTemplate
    {
        get => (DataTemplate?)GetValue(ActivityTrackTemplateProperty);
        set => SetValue(ActivityTrackTemplateProperty, value);
    }

    /// <summary>
    /// Registered without a change callback, so setting only this template does not rebuild; it is
    /// read on the next rebuild caused by something else.
    /// </summary>
    public static readonly DependencyProperty FileChangeCardTemplateProperty =
        DependencyProperty.Register(nameof(FileChangeCardTemplate),
            typeof(DataTemplate),
            typeof(MessageDocumentView));

    public DataTemplate? FileChangeCardTemplate
    {
        get => (DataTemplate?)GetValue(FileChangeCardTemplateProperty);
        set => SetValue(FileChangeCardTemplateProperty, value);
    }

    public MessageDocumentView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Reruns only when a rebuild was actually deferred, so showing the view again does not
        // rebuild unchanged content.
        IsVisibleChanged += (_, _) => { if (IsVisible && _rebuildPending) Rebuild(); };
    }

    /// <summary>
    /// Shared callback for the three properties that register it; any value change rebuilds the
    /// whole document at once, or defers it if hidden.
    /// </summary>
    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MessageDocumentView)d).Rebuild();

    /// <summary>
    /// The event argument is ignored; queuing on the dispatcher runs Rebuild on the UI thread and
    /// rebuilds with the freshly resolved brushes.
    /// </summary>
    private void OnThemeChanged(bool _) => Dispatcher.InvokeAsync(Rebuild);

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps exactly one subscription when Loaded fires again after an
        // unload.
        ThemeManager.Shared.DarkModeChanged -= OnThemeChanged;
        ThemeManager.Shared.DarkModeChanged += OnThemeChanged;

        Rebuild();
    }

    /// <summary>
    /// Detaching keeps the shared ThemeManager from holding a reference to this view and rebuilding
    /// it while it is out of the tree.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
        => ThemeManager.Shared.DarkModeChanged -= OnThemeChanged;

    /// <summary>
    /// 重建 RichTextBox.Document。
    /// 挂在 FrameworkElement 上的 Style 资源由 WPF 的 DynamicResource 机制控制，不受影响。
    /// </summary>
    private void Rebuild()
    {
        if (!IsVisible)
        {
            _rebuildPending = true;
            return;
        }
        _rebuildPending = false;
        // 懒建 RichTextBox（延迟初始化，避免控件在非显示状态下创建）
        _richBox ??= BuildRichTextBox();

        // Read once so the whole loop works on the same list instance.
        var blocks = Blocks;

        // FlowDocument 不设固定宽度：PageWidth 由 RichTextBox 可见后设为实际宽度
        var flowDoc = new FlowDocument
        {
            FontFamily = App.UiFontFamily,
            FontSize = 15.0,
            LineHeight = 24.0,
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
        };

        // Resolved once per build, not tracked live; falls back to a fixed color when the key is
        // missing or the lookup fails.
        flowDoc.Foreground = TryGetResource("TextPrimaryBrush") as System.Windows.Media.Brush
                             ?? new SolidColorBrush(Color.FromRgb(0x21, 0x25, 0x29));

        // A null Blocks still yields an empty document that replaces the previous content.
        if (blocks != null)
        {
            // Blocks are appended in list order; a block matching no branch, or whose payload or
            // template is null, produces nothing.
            foreach (var block in blocks)
            {
                if (block.IsText)
                {
                    var mdDoc = MarkdownHelper.Render(
                        block.Text ?? string.Empty,
                        System.Windows.Application.Current?.Resources);

                    // ToList snapshots the collection because it is modified inside the loop; each
                    // block is removed from the markdown document first, since a block can belong
                    // to only one document.
                    foreach (var b in mdDoc.Blocks.ToList())
                    {
                        mdDoc.Blocks.Remove(b);
                        flowDoc.Blocks.Add(b);
                    }
                }
                else if (block.IsTrack && block.Track != null && ActivityTrackTemplate != null)
                {
                    // LoadContent builds a fresh element tree on every rebuild; a root that is not
                    // a FrameworkElement is dropped.
                    if (ActivityTrackTemplate.LoadContent() is FrameworkElement hostEl)
                    {
                        hostEl.DataContext = block.Track;
                        hostEl.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                        hostEl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        // The template root is placed inside a Grid, and that Grid becomes the
                        // container's child.
                        var wrapper = new Grid();
                        wrapper.Children.Add(hostEl);
                        flowDoc.Blocks.Add(CardContainer(wrapper));
                    }
                }
                else if (block.IsTool && block.ToolStep != null && ToolCardTemplate != null)
                {
                    // Same steps as the track card, bound to the tool step instead.
                    if (ToolCardTemplate.LoadContent() is FrameworkElement hostEl)
                    {
                        hostEl.DataContext = block.ToolStep;
                        hostEl.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                        hostEl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        var wrapper = new Grid();
                        wrapper.Children.Add(hostEl);
                        flowDoc.Blocks.Add(CardContainer(wrapper));
                    }
                }
                else if (block.IsFileChange && block.FileChange != null && FileChangeCardTemplate != null)
                {
                    // Same steps again, bound to the file-change data.
                    if (FileChangeCardTemplate.LoadContent() is FrameworkElement hostEl)
                    {
                        hostEl.DataContext = block.FileChange;
                        hostEl.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                        hostEl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        var wrapper = new Grid();
                        wrapper.Children.Add(hostEl);
                        flowDoc.Blocks.Add(CardContainer(wrapper));
                    }
                }
            }
        }

        // 设置 PageWidth（控件已测量时生效，未测量时让 FlowDocument 自适应）
        if (_richBox!.ActualWidth > 0)
            flowDoc.PageWidth = _richBox.ActualWidth;

        // Assigning a new Document drops the previous one, including its selection and the cards
        // built last time.
        _richBox.Document = flowDoc;

        // The RichTextBox is added to Root only on the first rebuild or if something else replaced
        // it; later rebuilds leave the visual tree alone.
        if (Root.Children.Count == 0 || Root.Children[0] != _richBox)
        {
            Root.Children.Clear();
            Root.Children.Add(_richBox);
        }
    }

    /// <summary>
    /// The bottom margin of 17 separates each card from whatever block follows it.
    /// </summary>
    private static BlockUIContainer CardContainer(UIElement host) => new(host)
    {
        Margin  = new Thickness(0, 0, 0, 17),
        Padding = new Thickness(0),
    };

    private RichTextBox BuildRichTextBox()
    {
        var rtb = new RichTextBox
        {
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(0),
            FontSize = 15,
            FontFamily = App.UiFontFamily,
            IsDocumentEnabled = true,   // 启用文档内嵌卡片与超链接的交互
            Cursor = System.Windows.Input.Cursors.IBeam,
            FocusVisualStyle = null,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // Unlike the document's one-time lookup, these resource references follow theme changes
        // without a rebuild.
        rtb.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        rtb.SetResourceReference(TextBoxBase.SelectionBrushProperty, "AccentBrush");

        // 挂载代码块复制按钮事件处理
        Helpers.MarkdownHelper.AttachCopyHandler(rtb);

        // 监听大小变化以更新 PageWidth，使文本自动换行
        rtb.SizeChanged += (_, e) =>
        {
            // Example: a PageWidth of 600 stays when the width becomes 601.5, but is set to 603
            // when the width becomes 603; a NaN PageWidth is always replaced.
            var width = e.NewSize.Width;
            if (rtb.Document != null && double.IsFinite(width) && width > 0)
            {
                // 仅当宽度变化超过 2 时才刷新，避免抖动
                if (!double.IsFinite(rtb.Document.PageWidth) || Math.Abs(rtb.Document.PageWidth - width) > 2)
                    rtb.Document.PageWidth = width;
            }
        };

        return rtb;
    }

    /// <summary>
    /// A missing Application, or any exception from the lookup, yields null so the caller can use
    /// its fallback.
    /// </summary>
    private object? TryGetResource(string key)
    {
        try { return System.Windows.Application.Current?.Resources[key]; }
        catch { return null; }
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree, yielded lazily; the root itself is never
    /// returned.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) yield return t;
            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }
}
