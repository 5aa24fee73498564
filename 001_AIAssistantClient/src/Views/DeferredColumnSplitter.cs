/*
 * A splitter that resizes the absolute-width column to its right only when a drag ends; during the
 * drag the Grid is left untouched and a popup accent line previews the new edge. Start reads and
 * validates the neighbouring columns and computes clamp bounds, Move recomputes the pending width
 * from the cursor and slides the preview, and Finish writes the width unless the drag was
 * cancelled or the grid changed size. Window deactivation, grid resizing, Escape and unloading
 * cancel the drag, and Left/Right keys apply a 10-unit step through the same Finish path.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public sealed class DeferredColumnSplitter : Thumb
{
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out CursorPoint point);

    private struct CursorPoint { public int X; public int Y; }
    private Grid? _grid;
    private ColumnDefinition? _right;
    private double _startX, _startWidth, _pendingWidth, _minimum, _maximum, _lineX;
    private Size _gridSize;
    private Window? _window;
    private Popup? _preview;
    private bool _keyboardCommit;
    private string _cancelReason = "none";
    internal bool IsPreviewOpen => _preview?.IsOpen == true;
    internal Border? PreviewLine => _preview?.Child as Border;

    public DeferredColumnSplitter()
    {
        Focusable = true;
        Cursor = Cursors.SizeWE;
        DragStarted += Start; DragDelta += Move; DragCompleted += Finish;
        Unloaded += (_, _) =>
        {
            if (IsDragging) CancelDrag();
            ClosePreview();
        };
    }

    private bool ReadColumns()
    {
        if (Parent is not Grid grid) return false;
        int index = Grid.GetColumn(this);
        // The splitter needs a column on each side, so column 0 or the last column cannot host it.
        if (index < 1 || index + 1 >= grid.ColumnDefinitions.Count) return false;
        var left = grid.ColumnDefinitions[index - 1];
        var right = grid.ColumnDefinitions[index + 1];
        if (!left.Width.IsStar || !right.Width.IsAbsolute) return false;
        _grid = grid; _right = right; _startWidth = right.ActualWidth;
        double pair = left.ActualWidth + right.ActualWidth;
        // The right column must absorb whatever the left cannot take, so the minimum honours
        // left.MaxWidth; the maximum leaves the left its MinWidth. Example: left 500 and right 300
        // give pair 800, and left MinWidth 200 caps the right at 600.
        _minimum = Math.Max(right.MinWidth, double.IsFinite(left.MaxWidth) ? pair - left.MaxWidth : 0);
        _maximum = Math.Min(right.MaxWidth, pair - left.MinWidth);
        return double.IsFinite(_startWidth) && _maximum >= _minimum;
    }

    private void Start(object sender, DragStartedEventArgs e)
    {
        // Cancelling here ends a drag whose columns don't fit the star-left, absolute-right
        // layout, so Move and Finish never run with stale fields.
        if (!ReadColumns()) { CancelDrag(); return; }
        _cancelReason = "none";
        _startX = PointerX();
        _lineX = TranslatePoint(new Point(ActualWidth / 2, 0), _grid!).X;
        _pendingWidth = _startWidth; _gridSize = _grid!.RenderSize;
        _window = Window.GetWindow(this);
        if (_window is not null) _window.Deactivated += WindowDeactivated;
        // Both handlers cancel the drag, because the recorded start width and line position would
        // no longer match the layout.
        _grid.SizeChanged += GridResized;
        var line = new Border { Width = 3, Height = _grid.ActualHeight, IsHitTestVisible = false };
        line.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        _preview = new Popup { PlacementTarget = _grid, Placement = PlacementMode.Relative, AllowsTransparency = true, StaysOpen = true, IsHitTestVisible = false, HorizontalOffset = _lineX - 1.5, VerticalOffset = 0, Child = line };
        _preview.IsOpen = true;
        Logger.Info($"[SidePanelDrag] begin deferred=true width={_startWidth:F1} dpi={VisualTreeHelper.GetDpi(this).DpiScaleX:F2}");
    }

    private void Move(object sender, DragDeltaEventArgs e)
    {
        if (_preview is null || _grid is null) return;
        UpdatePendingWidth();
        // The line moves left by as much as the right column would grow; the 1.5 centres the
        // 3-unit line on the offset.
        _preview.HorizontalOffset = _lineX + _startWidth - _pendingWidth - 1.5;
    }

    private void UpdatePendingWidth() =>
        _pendingWidth = Math.Clamp(_startWidth - (PointerX() - _startX), _minimum, _maximum);

    /// <summary>
    /// Reads the Win32 cursor position and converts it from screen to grid coordinates, falling
    /// back to WPF's mouse position if that call fails.
    /// </summary>
    private double PointerX() => GetCursorPos(out var point)
        ? _grid!.PointFromScreen(new Point(point.X, point.Y)).X
        : Mouse.GetPosition(_grid!).X;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Capture still held with the left button up means the button-up was never delivered, so a
        // synthetic one is sent to end the drag.
        if (IsDragging && IsMouseCaptured && e.LeftButton == MouseButtonState.Released)
        {
            Logger.Info("[SidePanelDrag] coalesced_release");
            base.OnMouseLeftButtonUp(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
            e.Handled = true;
            return;
        }
        base.OnMouseMove(e);
    }

    private void Finish(object sender, DragCompletedEventArgs e)
    {
        var right = _right;
        // A keyboard step always commits; a pointer drag commits only if the preview is still open
        // and the grid kept the size it had at Start.
        bool committed = !_keyboardCommit && _preview is not null && _grid?.RenderSize == _gridSize || _keyboardCommit;
        // Re-reading the pointer catches movement after the last DragDelta; keyboard commits
        // already set _pendingWidth and must not be overwritten.
        if (committed && !e.Canceled && !_keyboardCommit) UpdatePendingWidth();
        _keyboardCommit = false;
        ClosePreview();
        if (committed && !e.Canceled && right is not null) right.Width = new GridLength(_pendingWidth);
        Logger.Info($"[SidePanelDrag] end canceled={e.Canceled || !committed} reason={_cancelReason} width={_pendingWidth:F1}");
        // Clearing these makes a later Move or Finish a no-op until ReadColumns runs again.
        _right = null; _grid = null;
    }

    private void ClosePreview()
    {
        if (_preview is not null) { _preview.IsOpen = false; _preview.Child = null; _preview = null; }
        // Runs before Finish clears _grid, so the resize handler is still detached from the right
        // grid.
        if (_grid is not null) _grid.SizeChanged -= GridResized;
        if (_window is not null) _window.Deactivated -= WindowDeactivated;
        _window = null;
    }

    private void GridResized(object sender, SizeChangedEventArgs e)
    {
        if (IsDragging && e.NewSize != _gridSize) { _cancelReason = "window_resized"; CancelDrag(); }
    }

    private void WindowDeactivated(object? sender, EventArgs e)
    {
        if (IsDragging) { _cancelReason = "window_deactivated"; CancelDrag(); }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && IsDragging) { _cancelReason = "escape"; CancelDrag(); e.Handled = true; return; }
        if (!IsDragging && e.Key is Key.Left or Key.Right && ReadColumns())
        {
            // Left widens the right column by 10 and Right narrows it, within the same clamp
            // bounds a drag uses.
            _pendingWidth = Math.Clamp(_startWidth + (e.Key == Key.Left ? 10 : -10), _minimum, _maximum);
            _keyboardCommit = true;
            // Raising DragCompleted sends the keyboard change through Finish, which applies it the
            // same way as a finished drag.
            RaiseEvent(new DragCompletedEventArgs(0, 0, false) { RoutedEvent = DragCompletedEvent });
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
