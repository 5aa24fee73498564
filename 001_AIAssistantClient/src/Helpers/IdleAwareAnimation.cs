using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 转圈动画：只在元素可见时转，元素隐藏（所在窗口收起、被折叠）时停下，
/// 不让看不见的动画一直占着渲染。
/// </summary>
public static class IdleAwareAnimation
{
    // 正在转的元素 → 每圈秒数；弱引用，元素回收后自动移除。
    private static readonly ConditionalWeakTable<UIElement, StrongBox<double>> _spinning = new();

    public static void SetSpinning(UIElement? element, bool spinning, double secondsPerTurn)
    {
        if (element == null) return;
        element.IsVisibleChanged -= OnVisibleChanged;
        _spinning.Remove(element);
        if (spinning)
        {
            _spinning.Add(element, new StrongBox<double>(secondsPerTurn));
            element.IsVisibleChanged += OnVisibleChanged;
        }
        Apply(element);
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is UIElement el) Apply(el);
    }

    private static void Apply(UIElement element)
    {
        if (element.RenderTransform is not RotateTransform rotate || rotate.IsFrozen)
        {
            rotate = new RotateTransform(0);
            element.RenderTransform = rotate;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        if (_spinning.TryGetValue(element, out var seconds) && element.IsVisible)
            rotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(seconds.Value))) { RepeatBehavior = RepeatBehavior.Forever });
        else
            rotate.BeginAnimation(RotateTransform.AngleProperty, null);
    }
}
