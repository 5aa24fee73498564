using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Views;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 「项目文件」浮层：锚在按钮下方，内容就是 <see cref="ProjectFilesPanel"/>。
/// 点别处收起；点中文件（打开预览）后收起。
/// </summary>
public sealed class ProjectFilesPopupHost
{
    private readonly Popup _popup;
    private readonly FrameworkElement _anchor;
    private long _closedAt;

    public ProjectFilesPanel Panel { get; }

    public bool IsOpen => _popup.IsOpen;

    public ProjectFilesPopupHost(FrameworkElement anchor, AppState appState)
    {
        _anchor = anchor;
        Panel = new ProjectFilesPanel(appState) { Width = 360, Height = 420 };
        // Selecting a file in the panel closes the popup.
        Panel.OnSelected = Close;
        var card = new Border
        {
            Child = Panel,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(8),
        };
        // Resource references follow ApplyTheme when it swaps the palette brushes.
        card.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        // The shadow is added only when the resource exists.
        if (Application.Current?.TryFindResource("ShadowPopover") is System.Windows.Media.Effects.Effect shadow)
            card.Effect = shadow;
        // AllowsTransparency is needed for the rounded corners, the shadow and the fade animation.
        _popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = card,
        };
        // The close time feeds Toggle's 300 ms check.
        _popup.Closed += (_, _) => _closedAt = Environment.TickCount64;
    }

    /// <summary>开着就收起；关着就加载 folder 的文件列表并展开。</summary>
    public void Toggle(string folder)
    {
        if (_popup.IsOpen) { Close(); return; }
        // A click on the anchor first closes the popup (StaysOpen=false) and then arrives here;
        // that click means "close", not "open again".
        if (_anchor.IsMouseOver && Environment.TickCount64 - _closedAt < 300) return;
        // Each open loads the folder list again.
        Panel.Load(folder);
        _popup.IsOpen = true;
    }

    public void Close() => _popup.IsOpen = false;
}
