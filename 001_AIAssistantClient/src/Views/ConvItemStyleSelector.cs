/*
 * Picks the container style for each item in a conversation list. Group headers get a style built
 * here in code: the ListBoxItem is disabled and unfocusable, has no padding, margin or background,
 * and draws only its content. Every other item gets the shared ConvItemStyle resource. Both styles
 * are built once, so Application.Current must exist when the type is first used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIAssistantClient.Views;

/// <summary>
/// 会话列表项样式选择器：根据 item 类型返回不同样式
/// - ConvItemVm -> ConvItemStyle（默认样式，可点击）
/// - ConvGroupHeaderVm -> HeaderItemStyle（不可点击）
/// </summary>
public class ConvItemStyleSelector : StyleSelector
{
    private static readonly Style _nonSelectableStyle;
    private static readonly Style _convStyle;

    static ConvItemStyleSelector()
    {
        // 不可选中的样式（仿 NonSelectableStyle）
        var nonSelectable = new Style(typeof(ListBoxItem));
        // IsEnabled false stops clicks and selection on headers, and Focusable false stops
        // keyboard navigation from landing on them.
        nonSelectable.Setters.Add(new Setter(UIElement.IsEnabledProperty, false));
        nonSelectable.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        nonSelectable.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        nonSelectable.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        nonSelectable.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        nonSelectable.Setters.Add(new Setter(Control.TemplateProperty, BuildHeaderTemplate()));

        _nonSelectableStyle = nonSelectable;

        // 可选中的样式（复用 XAML 资源）
        _convStyle = (Style)Application.Current.Resources["ConvItemStyle"];
    }

    /// <summary>
    /// A bare ContentPresenter replaces the item chrome, so headers show no selection or hover
    /// visuals.
    /// </summary>
    private static ControlTemplate BuildHeaderTemplate()
    {
        // 组标题的 ControlTemplate：用一个 ContentPresenter 显示内容
        var template = new ControlTemplate(typeof(ListBoxItem));
        var cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        template.VisualTree = cpFactory;
        return template;
    }

    /// <summary>
    /// Any item that is not a ConvGroupHeaderVm gets the conversation style, and that includes
    /// null.
    /// </summary>
    public override Style? SelectStyle(object? item, DependencyObject container)
    {
        // 组标题 -> 不可选中样式
        if (item is ConvGroupHeaderVm)
            return _nonSelectableStyle;

        // 会话项 -> 可选中样式
        return _convStyle;
    }
}
