using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Views;

/// <summary>
/// 编辑器 WebView2 合成控件的宿主同步：合成控件不能重新挂载，编辑器在页签与独立窗口间借还时
/// 只换父容器，这里按它是否挂在窗口上、是否可见来显隐并重绘，避免残留旧位置的画面。
/// </summary>
internal sealed class OfficeWebViewHost : IDisposable
{
    private readonly WebView2CompositionControl _web;
    private bool _disposed;

    internal OfficeWebViewHost(WebView2CompositionControl web)
    {
        _web = web;
        _web.IsVisibleChanged += OnVisibleChanged;
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Synchronize();

    internal void Synchronize()
    {
        if (_disposed) return;
        var hosted = PresentationSource.FromVisual(_web) != null;
        _web.Visibility = hosted ? Visibility.Visible : Visibility.Hidden;
        if (hosted) { _web.InvalidateVisual(); _web.UpdateLayout(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _web.IsVisibleChanged -= OnVisibleChanged;
    }
}
