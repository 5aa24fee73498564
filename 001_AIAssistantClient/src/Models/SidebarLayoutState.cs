/*
 * Tracks three sidebar modes: Expanded, Icons and Hidden. ObserveContext compacts to icons when a
 * new module appears or a panel opens, and expands again once both clear, but only if that
 * compaction was automatic. Manual actions clear the automatic flag. Drags go BeginDrag, then
 * DragTo per move, then EndDrag, which either keeps the width or restores the snapshot.
 */
using System;

namespace AIAssistantClient.Models;

/// <summary>
/// Three-mode business rules with no WPF dependency. `Mode` is the state;
/// `Width` is the projection onto the container grid. Dragging tracks a virtual
/// width (`ExpandedWidth + delta`) and a threshold anchor to switch modes.
/// </summary>
public sealed class SidebarLayoutState
{
    public SidebarMode Mode { get; private set; } = SidebarMode.Expanded;
    public double ExpandedWidth { get; private set; } = SidebarLayoutState.MinWidth;
    public double Width => Mode switch
    {
        SidebarMode.Icons => SidebarLayoutState.IconWidth,
        SidebarMode.Hidden => 0,
        _ => ExpandedWidth,
    };
    public void ObserveContext(object? module, bool panel)
    {
        // A null module or the same instance does not count as a change.
        var moduleChanged = module is not null && !ReferenceEquals(module, _module);
        var openedPanel = panel && !_panel;
        _module = module;
        _panel = panel;
        // Context is still recorded while hidden, but the mode is left alone.
        if (Mode == SidebarMode.Hidden) return;
        if (moduleChanged || openedPanel)
        {
            Mode = SidebarMode.Icons;
            _automatic = true;
        }
        else if (module is null && !panel && _automatic) Expand();
    }
    public void Compact() { Mode = SidebarMode.Icons; _automatic = false; }
    /// <summary>
    /// Restores the last committed width, not whatever ExpandedWidth currently holds.
    /// </summary>
    public void Expand() { Mode = SidebarMode.Expanded; ExpandedWidth = _restoreWidth; _automatic = false; }
    public void Toggle() { if (Mode == SidebarMode.Expanded) Compact(); else Expand(); }

    public const double MinWidth = 280, MaxWidth = 460, IconWidth = 64;
    public const double Threshold = 24;
    private double _anchor, _lastX;
    private double _restoreWidth = MinWidth, _startWidth;
    private SidebarMode _dragStartMode;
    private double _dragStartExpandedWidth;
    private bool _dragStartAutomatic;
    private object? _module;
    private bool _panel, _automatic;

    /// <summary>
    /// BeginDrag must come first, because DragTo measures deltas from _lastX.
    /// </summary>
    public void BeginDrag(double x)
    {
        _anchor = _lastX = x;
        _startWidth = _restoreWidth;
        _dragStartMode = Mode;
        _dragStartExpandedWidth = ExpandedWidth;
        _dragStartAutomatic = _automatic;
    }

    public void EndDrag(bool canceled = false)
    {
        if (canceled)
        {
            Mode = _dragStartMode;
            ExpandedWidth = _dragStartExpandedWidth;
            _restoreWidth = _startWidth;
            _automatic = _dragStartAutomatic;
            return;
        }
        // Only an expanded end commits the width; ending in Icons or Hidden leaves the restore
        // width alone.
        if (Mode == SidebarMode.Expanded) _restoreWidth = ExpandedWidth;
    }

    public void DragTo(double x)
    {
        var delta = x - _lastX; _lastX = x;
        if (Mode == SidebarMode.Expanded)
        {
            var virtualWidth = ExpandedWidth + delta;
            // The overshoot below the minimum counts toward the threshold. For example, starting
            // at width 290 and moving left 30 to x=470 gives a virtual width of 260. The anchor
            // becomes 490, which is 20 short of the 24 needed.
            if (ExpandedWidth > MinWidth)
                _anchor = x + Math.Max(0, MinWidth - virtualWidth);
            ExpandedWidth = Math.Clamp(virtualWidth, MinWidth, MaxWidth);
            if (ExpandedWidth > MinWidth)
            {
                _anchor = x;
                return;
            }
            _anchor = Math.Max(_anchor, x);
            if (_anchor - x >= Threshold)
            {
                // A later Expand then returns to the width held before this drag.
                _restoreWidth = _startWidth;
                Compact();
                _anchor = x;
            }
        }
        else if (Mode == SidebarMode.Hidden)
        {
            // The anchor follows the leftmost point, so 24 units rightward from there switches to
            // icons.
            _anchor = Math.Min(_anchor, x);
            if (x - _anchor >= Threshold) { Compact(); _anchor = x; }
        }
        else
        {
            if (x - _anchor >= Threshold)
            {
                Expand();
                // Expand restored the old width; this overrides it so growth starts from the
                // minimum.
                ExpandedWidth = MinWidth;
                _anchor = x;
            }
            else if (_anchor - x >= Threshold)
            {
                Mode = SidebarMode.Hidden;
                _automatic = false;
                _anchor = x;
            }
        }
    }
}
