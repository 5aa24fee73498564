/*
 * A WPF control that draws the side panel for its current Owner from the state in
 * SidePanelRouter.Store. It shows either a thin strip (when there are tabs but the panel is
 * hidden), or a tab bar, a toolbar and a body. Render rebuilds the view and is safe to call again:
 * it binds pooled webview slots to tabs, attaches their hosts to the body, loads them, applies
 * cloud PC input blocking and fitting, then draws the toolbar and the file and Excel previews.
 * Only the active pooled host sits in place; the others are sized to _lastBodySize and pushed
 * offscreen. Cloud PC state changes, navigation completions and a polling timer all lead back to
 * Render or to the cloud PC controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views.SidePanel;

/// <summary>
/// Every child element hangs off _root. Tab chips and toolbar buttons are recreated on every
/// Render, so handlers captured in them hold the owner, tab and slot from that render only.
/// </summary>
internal sealed class SidePanelContainerControl : UserControl
{
    // 非当前页签的 host 左移这么多像素藏到屏幕外，尺寸仍跟内容区保持一致。
    internal const double OffscreenShift = 30000;

    // 标签拖动的数据格式
    private const string TabDragFormat = "SyneRen.SidePanelTab";

    /// <summary>
    /// The owner whose state Render shows. When it is null, Render falls back to an empty
    /// SidePanelState. Chip, drag and menu handlers compare it with their captured owner and do
    /// nothing once the container has moved on to another owner.
    /// </summary>
    public PanelOwner? Owner { get; set; }
    /// <summary>
    /// Passed on to every FilePreviewControl this container creates, both the shared one and each
    /// per-tab Office one.
    /// </summary>
    public Action<string, int>? ShowToastRequested { get; set; }
    /// <summary>
    /// Runs the cloud PC control requests. While it is null, polling returns early and the control
    /// toggle only logs a warning.
    /// </summary>
    public CloudPcControlHost? CloudPc { get; set; }

    private readonly AppState _appState;
    /// <summary>
    /// Supplies the pooled webview slots. The pool's Evicting and NeedsMount events are wired in
    /// the constructor to detach and attach hosts in _body.
    /// </summary>
    private readonly SidePanelWebViewPool _pool;

    /// <summary>
    /// Has three rows: the tab bar, the toolbar, and the body that fills the rest. The collapsed
    /// strip spans all three rows.
    /// </summary>
    private readonly Grid _root = new();
    private readonly DockPanel _tabBar = new() { LastChildFill = true, Height = 34 };
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
    private ScrollViewer? _tabScroller; // 拖放时边缘自动滚动要用
    private readonly StackPanel _toolbar = new() { Orientation = Orientation.Horizontal, Height = 30, Margin = new Thickness(6, 0, 6, 0) };
    /// <summary>
    /// ClipToBounds keeps inactive hosts, which are shifted far to the left by PlaceBody, from
    /// being drawn outside the body.
    /// </summary>
    private readonly Grid _body = new() { ClipToBounds = true };
    private readonly Border _strip = new();

    /// <summary>
    /// Shared preview for non-Office file tabs. _fileLoaded holds the path it was last asked to
    /// load and is compared case-insensitively.
    /// </summary>
    private FilePreviewControl? _file;
    private string? _fileLoaded;
    /// <summary>
    /// Holds one Office preview control per tab id. _officeRevisions keeps the tab Rev each control
    /// last loaded, so a higher revision triggers a reload.
    /// </summary>
    private readonly Dictionary<string, FilePreviewControl> _officeFiles = new();
    private readonly Dictionary<string, int> _officeRevisions = new();
    /// <summary>
    /// The single Excel webview and its host grid are created lazily on the first Excel tab.
    /// _excelLoaded is the path last navigated, or null while no Excel tab is active.
    /// </summary>
    private ExcelPanelWebView? _excel;
    private Grid? _excelHost;
    private string? _excelLoaded;
    /// <summary>
    /// The last body size that was accepted as plausible and worth tracking. It starts at 800×600
    /// until a real size arrives. Offscreen hosts take this size, and the cloud PC fit uses it.
    /// </summary>
    private Size _lastBodySize = new(800, 600);
    /// <summary>
    /// Lets an implausible body size be logged only once. The flag is reset by the next plausible
    /// size.
    /// </summary>
    private bool _implausibleBodySizeLogged;
    /// <summary>
    /// Started in the constructor. Its Tick runs PollActiveCloudPcAsync at the interval given by
    /// CloudPcControl.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _cloudPcPoll = new()
    {
        Interval = CloudPcControl.StatePollInterval,
    };
    /// <summary>
    /// Guards against reentry. The tick handler awaits a poll that can outlast the interval, so a
    /// later tick returns at once while this is set.
    /// </summary>
    private bool _cloudPcPolling;

    public SidePanelContainerControl(AppState appState, SidePanelWebViewPool pool)
    {
        _appState = appState;
        _pool = pool;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");

        // The two Auto rows take their content height (34 for the tab bar, 30 for the toolbar).
        // The star row gives the rest to the body.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var barBorder = new Border { Child = _tabBar, BorderThickness = new Thickness(0, 0, 0, 1) };
        barBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        barBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceDimBrush");
        Grid.SetRow(barBorder, 0);
        Grid.SetRow(_toolbar, 1);
        Grid.SetRow(_body, 2);
        _root.Children.Add(barBorder);
        _root.Children.Add(_toolbar);
        _root.Children.Add(_body);

        // Starts collapsed. Render shows it only when the owner has tabs but the panel is hidden.
        _strip.Visibility = Visibility.Collapsed;
        _strip.Cursor = Cursors.Hand;
        _strip.SetResourceReference(Border.BackgroundProperty, "SurfaceDimBrush");
        _strip.ToolTip = "展开右侧面板";
        // Clicking the strip asks the router to show the panel again for the current owner. There
        // is no effect while Owner is null.
        _strip.MouseLeftButtonUp += (_, _) =>
        {
            if (Owner is { } owner) SidePanelRouter.SetVisible(owner, true);
        };
        Grid.SetRowSpan(_strip, 3);
        _root.Children.Add(_strip);

        Content = _root;

        // Sizes are ignored when they are implausible next to the window, or when CloudPcViewport
        // declines to track the change. When a size is accepted, each held host is resized in one
        // of two ways: offscreen hosts get the new body size directly, and visible ones go through
        // ApplyCloudPcViewport, which returns at once for non-cloud PC panels.
        _body.SizeChanged += (_, e) =>
        {
            if (!BodySizeIsPlausible(e.NewSize.Width, e.NewSize.Height)) return;
            if (!CloudPcViewport.ShouldTrackBodySize(
                    _lastBodySize.Width, _lastBodySize.Height, e.NewSize.Width, e.NewSize.Height))
                return;
            _lastBodySize = e.NewSize;
            // 内容区尺寸变化时要把所有已托管的 host resize 一遍。
            foreach (var tabId in _pool.HeldIds)
            {
                // 非当前的 host 在屏幕外跟着内容区尺寸走；其余交给 ApplyCloudPcViewport。
                var s = _pool.SlotOf(tabId);
                // IsHitTestVisible false is the marker PlaceBody sets on inactive hosts. The
                // pattern also rules out a null slot.
                if (s is { Host.IsHitTestVisible: false })
                {
                    s.Host.Width = e.NewSize.Width;
                    s.Host.Height = e.NewSize.Height;
                }
                else if (s is not null)
                    ApplyCloudPcViewport(s);
            }
        };
        // When the pool evicts a slot, its host is removed from whatever panel holds it, so the
        // body does not keep a dead element.
        _pool.Evicting += slot =>
        {
            if (slot.Host.Parent is Panel p) p.Children.Remove(slot.Host);
        };
        // Mounts a pool host into the body once. It is placed offscreen as inactive until Render
        // decides which host is active.
        _pool.NeedsMount += slot =>
        {
            // 只挂未挂的，先摆到屏幕外。
            if (slot.Host.Parent is not null) return;
            _body.Children.Add(slot.Host);
            PlaceBody(slot.Host, false);
            // Forces a layout pass so the newly mounted host is measured at its offscreen size
            // right away, not at the next layout cycle.
            UpdateLayout();
        };
        // Any change in shared cloud PC control state queues a full Render on the dispatcher
        // instead of rendering inside the event.
        CloudPcControlState.Shared.Changed += () =>
            _ = Dispatcher.InvokeAsync(() => Render());
        // Async void handler. Exceptions from the poll are caught inside PollActiveCloudPcAsync.
        _cloudPcPoll.Tick += async (_, _) => await PollActiveCloudPcAsync();
        _cloudPcPoll.Start();
    }

    // 轮询当前可见云电脑标签的控制权。
    private async System.Threading.Tasks.Task PollActiveCloudPcAsync()
    {
        // Skips when a poll is already running, when there is no controller, or when the control
        // is not visible.
        if (_cloudPcPolling || CloudPc is null || !IsVisible) return;
        if (Owner is not { } owner || SidePanelRouter.Store is null) return;
        var state = SidePanelRouter.Store.State(owner);
        // Polls only while the panel is showing and its active tab is a cloud PC tab.
        if (!state.IsShowing || state.ActiveTab is not { Kind: SidePanelKind.CloudPc } tab) return;
        // 已关闭的画面不再轮询。
        if (CloudPcControlState.Shared.IsClosed(CloudPcControl.ViewToken(tab.Url, SidePanelProtocol.ApiBaseUrl())))
            return;
        // The flag is cleared in finally, so a failed poll does not block later ticks.
        _cloudPcPolling = true;
        try
        {
            // 轮询结果要求重新导航时，把当前页签的 webview 导航回标签地址。
            if (await CloudPc.PollAsync(tab) && _pool.SlotOf(tab.Id) is { } onSlot)
                onSlot.Web.NavigateAsync(tab.Url);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CloudPC] 问云电脑状态异常 tab={tab.Id}: {ex.Message}");
        }
        finally { _cloudPcPolling = false; }
    }

    // ---- 渲染（幂等，store 每次 change 后调用） ----

    public void Render()
    {
        // Reads the owner once, so the whole render works from the same owner even if Owner is
        // reassigned during it.
        var owner = Owner;
        var state = owner is { } o && SidePanelRouter.Store is not null
            ? SidePanelRouter.Store.State(o)
            : new SidePanelState();

        var showing = state.IsShowing;
        // Example: an owner with 3 tabs and Visible false gives striped true, and the strip shows
        // the count 3. An empty owner gives no strip.
        var striped = !state.IsEmpty && !state.Visible;
        _strip.Visibility = striped ? Visibility.Visible : Visibility.Collapsed;
        if (striped) RenderStrip(state);

        _tabBar.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
        if (showing) RenderTabBar(owner!.Value, state);

        // The active tab is only used while the panel is showing. Otherwise every pooled host is
        // treated as inactive and pushed offscreen.
        var active = showing ? state.ActiveTab : null;

        // 池子里为当前 owner 按标签 id 绑好 slot（仅当标签真由这个 owner 持有，别偷别人的）。
        var desired = new List<(SidePanelWebViewPool.Slot slot, SidePanelTab tab)>();
        if (owner is { } ownerV)
        {
            // Only tab kinds that use pooled webviews get slots. File and Excel tabs are drawn by
            // RenderFile and RenderExcel.
            var pooledTabs = state.Tabs.Where(t => t.Kind.UsesPooledWebView());
            foreach (var t in pooledTabs)
            {
                // Tabs that the router says this owner may not hold are skipped, so their webview
                // stays with whoever owns it.
                if (!SidePanelRouter.MayHoldWebView(ownerV, t.Id)) continue;
                // A null from GetOrCreate leaves the tab without a slot. That tab is simply not
                // loaded in this render.
                if (_pool.GetOrCreate(t) is { } slot) desired.Add((slot, t));
            }
        }

        // 池子里的 host 都挂上本容器，活跃 host 在前台。
        var bodyChanged = false;
        // Iterates a snapshot of the held ids, so the loop does not depend on the pool's live
        // collection while hosts are attached and placed.
        foreach (var tabId in _pool.HeldIds.ToList())
        {
            var s = _pool.SlotOf(tabId);
            if (s is null) continue;
            if (s.Host.Parent is null) { _body.Children.Add(s.Host); bodyChanged = true; }
            // A cloud PC host keeps its fitted size and alignment when active.
            // ApplyCloudPcViewport sets them below instead of them first being reset to stretch.
            PlaceBody(s.Host, active?.Id == tabId, s.Web.Panel?.Kind == SidePanelKind.CloudPc);
        }
        // Layout is forced at most once per render, and only when a host was newly attached.
        if (bodyChanged) UpdateLayout();

        // 借出新 slot / 首次绑定 + 地址变化 → 导航
        foreach (var (slot, t) in desired)
            _pool.EnsureLoaded(slot, t);

        // 云电脑的遮罩与画面尺寸按当前控制状态重算。
        _body.Background = null;
        // The body background was just cleared. ApplyCloudPcViewport sets it to black again only
        // for a visible, fitted cloud PC host, so black bars around the view do not linger after
        // switching tabs.
        foreach (var tabId in _pool.HeldIds.ToList())
        {
            var s = _pool.SlotOf(tabId);
            if (s is not null)
            {
                ApplyCloudPcBlocker(s);
                ApplyCloudPcViewport(s);
            }
        }

        // 工具栏
        var activeSlot = active is not null && active.Kind.UsesPooledWebView()
            ? _pool.SlotOf(active.Id)
            : null;
        // The toolbar shows only when the active tab uses a pooled webview and actually has a
        // slot. Cloud PC tabs get their own toolbar layout.
        _toolbar.Visibility = activeSlot is not null ? Visibility.Visible : Visibility.Collapsed;
        if (activeSlot is not null && active!.Kind == SidePanelKind.CloudPc)
            RenderCloudPcToolbar(activeSlot, active, owner!.Value);
        else if (activeSlot is not null)
            RenderToolbar(activeSlot);

        // 文件页签与 Excel 页签是两条独立通路，各自按当前活跃页签渲染。
        RenderFile(active);
        RenderExcel(active);
    }

    // 池子里的 host 同一时刻只有一个可见，其余按内容区尺寸摆到屏幕外、设为不可点击。
    // 不用 Visibility，显隐切换会让 WebView2 重建内容。
    // preserveCloudPcFit 为真时保留云电脑画面已适配的尺寸与对齐。
    internal void PlaceBody(FrameworkElement host, bool active, bool preserveCloudPcFit = false)
    {
        // 移屏幕外不改 Visibility。
        host.Visibility = Visibility.Visible;
        // The active host gets zero margin, is hit-testable and sits above the others. Without
        // preserveCloudPcFit, any explicit size is cleared to NaN and the host stretches to fill
        // the body.
        if (active)
        {
            host.Margin = new Thickness(0);
            if (!preserveCloudPcFit)
            {
                if (!double.IsNaN(host.Width)) host.Width = double.NaN;
                if (!double.IsNaN(host.Height)) host.Height = double.NaN;
                host.HorizontalAlignment = HorizontalAlignment.Stretch;
                host.VerticalAlignment = VerticalAlignment.Stretch;
            }
            host.IsHitTestVisible = true;
            // The active pooled host sits at Z-index 1. File, Office and Excel previews use 2, so
            // they cover pooled hosts when shown.
            Panel.SetZIndex(host, 1);
        }
        else
        {
            host.HorizontalAlignment = HorizontalAlignment.Left;
            host.VerticalAlignment = VerticalAlignment.Top;
            host.Width = _lastBodySize.Width;
            host.Height = _lastBodySize.Height;
            // An inactive host is pinned to the top-left at the body size and then moved 30000 px
            // to the left. It keeps a real size but lies outside the clipped body and cannot take
            // input.
            host.Margin = new Thickness(-OffscreenShift, 0, 0, 0);
            host.IsHitTestVisible = false;
            Panel.SetZIndex(host, 0);
        }
    }

    private void RenderStrip(SidePanelState s)
    {
        // A glyph line over the current tab count, rebuilt on each render while the strip is
        // shown.
        _strip.Child = new TextBlock
        {
            Text = "\uE76B\n" + s.Tabs.Count,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0),
        };
        ((TextBlock)_strip.Child).SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }

    /// <summary>
    /// Rebuilds the whole tab bar each time: a right-docked stack with the pinned add and collapse
    /// buttons, then a scroller that takes the remaining width (LastChildFill).
    /// </summary>
    private void RenderTabBar(PanelOwner owner, SidePanelState s)
    {
        _tabBar.Children.Clear();

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 0, 4, 0),
        };
        DockPanel.SetDock(right, Dock.Right);
        // There are two add buttons: one at the end of the tab row and one fixed on the right.
        // UpdateAddButton shows exactly one of them.
        var inlineAdd = AddButton(owner, "SidePanelAddFile");
        inlineAdd.Margin = new Thickness(6, 0, 4, 0);
        var pinnedAdd = AddButton(owner, "SidePanelAddFilePinned");
        pinnedAdd.Visibility = Visibility.Collapsed;
        var collapse = IconButton("\uE76C", "收起右侧面板");
        collapse.Click += (_, _) => SidePanelRouter.SetVisible(owner, false);
        right.Children.Add(pinnedAdd);
        right.Children.Add(collapse);
        _tabBar.Children.Add(right);

        // 标签放得下时「+」留在标签栏内，溢出时改用固定在右侧的那枚。
        void UpdateAddButton()
        {
            // Example: bar 400 wide, right margins 4+4, collapse button 26 with no margin gives
            // 366 available. Tabs wanting 380 exceed 366.5, so the pinned button appears and the
            // inline one is hidden.
            var available = _tabBar.ActualWidth - right.Margin.Left - right.Margin.Right
                - collapse.ActualWidth - collapse.Margin.Left - collapse.Margin.Right;
            var overflows = _tabs.DesiredSize.Width > Math.Max(0, available) + 0.5;
            pinnedAdd.Visibility = overflows ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the inline button's space in _tabs, so the
            // desired width used in the comparison does not change when the button is switched.
            inlineAdd.Visibility = overflows ? Visibility.Hidden : Visibility.Visible;
        }

        // Detaches _tabs from the previous scroller first. A WPF element can have only one logical
        // parent, so assigning it as new content while still attached would fail.
        if (_tabScroller is not null) _tabScroller.Content = null;
        _tabs.Children.Clear();
        foreach (var t in s.Tabs)
            _tabs.Children.Add(TabChip(owner, t, t.Id == s.ActiveId));
        _tabs.Children.Add(inlineAdd);

        var scroller = new ScrollViewer
        {
            Content = _tabs,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _tabScroller = scroller;
        scroller.Loaded += (_, _) => UpdateAddButton();
        scroller.SizeChanged += (_, _) => UpdateAddButton();
        scroller.ScrollChanged += (_, _) => UpdateAddButton();
        // Turns the vertical wheel into horizontal scrolling. A wheel delta of 120 moves the
        // offset 40 px to the left, and -120 moves it 40 px to the right.
        scroller.PreviewMouseWheel += (_, e) =>
        {
            scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - e.Delta / 3.0);
            e.Handled = true;
        };
        _tabBar.Children.Add(scroller);
    }

    // 「+」：打开新建或打开文件的菜单
    private Button AddButton(PanelOwner owner, string automationId)
    {
        // Wraps the icon from IconButton together with a thin vertical rule, and gives the button
        // a distinct automation id so the inline and pinned copies can be told apart.
        var b = IconButton("\uE710", "新建或打开文件");
        b.Width = 36;
        // 图标前加一条竖向细分隔线。
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var vrule = new Border { Width = 1, Height = 16, Margin = new Thickness(0, 0, 8, 0) };
        vrule.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        // The icon is taken out of the button's content before it is added to the stack panel,
        // because it cannot have two parents at once.
        var icon = b.Content;
        b.Content = null;
        content.Children.Add(vrule);
        content.Children.Add((UIElement)icon!);
        b.Content = content;

        AutomationProperties.SetAutomationId(b, automationId);
        // Opens the new-or-open-file menu anchored at this button. Files chosen there open in this
        // owner's side panel.
        b.Click += (_, _) => OfficeFileMenu.Show(b, _appState, OfficeFileMenu.SidePanelFileOpener(owner), null);
        return b;
    }

    // 标签拖动时携带的数据
    private sealed record TabDrag(PanelOwner Owner, string Id, string Tenant);

    /// <summary>
    /// Builds one tab chip with an optional AI-activity dot, a title, a close button,
    /// drag-to-reorder support, click, middle-click and a context menu. All handlers capture this
    /// owner and tab id.
    /// </summary>
    private FrameworkElement TabChip(PanelOwner owner, SidePanelTab t, bool active)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // AI 正在操作这一页的提示。蓝点而非文字徽章。
        if (t.AiOperating)
        {
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6, Margin = new Thickness(0, 0, 5, 0),
                ToolTip = "AI 正在操作这一页",
            };
            dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentBrush");
            panel.Children.Add(dot);
        }
        var title = new TextBlock
        {
            Text = t.DisplayTitle, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = t.Kind is SidePanelKind.Excel or SidePanelKind.File ? t.Url : t.Title,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, active ? "TextPrimaryBrush" : "TextSecondaryBrush");
        panel.Children.Add(title);

        var close = IconButton("\uE711", "关闭标签", size: 20, fontSize: 9);
        close.Margin = new Thickness(4, 0, 0, 0);
        // The close click is marked handled and closes the tab through the router. The store
        // change then leads to a new render.
        close.Click += (_, e) => { e.Handled = true; SidePanelRouter.CloseTab(owner, t.Id); };
        panel.Children.Add(close);

        var id = t.Id;
        var chip = new Border
        {
            Child = panel, Padding = new Thickness(10, 0, 4, 0), Margin = new Thickness(4, 4, 0, 4),
            CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(active ? 1 : 0), AllowDrop = true,
            Focusable = true,
        };
        if (active) chip.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        chip.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        AutomationProperties.SetName(chip, "标签 " + t.DisplayTitle);
        AutomationProperties.SetAutomationId(chip, "SidePanelTab_" + id);

        // Per-chip drag state. start holds the press point, and dragged suppresses the activation
        // click that follows a drag.
        Point? start = null;
        var dragged = false;
        chip.PreviewMouseLeftButtonDown += (_, e) =>
        {
            dragged = false;
            // A press on the close button sets no start point, so it can never begin a drag.
            start = close.IsMouseOver ? null : e.GetPosition(chip);
        };
        chip.MouseMove += (_, e) =>
        {
            // Does nothing unless a press is recorded, the left button is still down, and the
            // container still shows this chip's owner.
            if (start is not { } origin || e.LeftButton != MouseButtonState.Pressed || Owner != owner) return;
            var move = e.GetPosition(chip) - origin;
            // Movement below the system minimum drag distance on both axes counts as a click, not
            // a drag.
            if (Math.Abs(move.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(move.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // start is cleared so the drag starts only once per press, and dragged blocks the
            // MouseLeftButtonUp activation.
            start = null; dragged = true;
            var store = SidePanelRouter.Store;
            // A tab already removed from the store is not dragged.
            if (store?.State(owner).TabById(id) is null) return;
            var data = new DataObject();
            data.SetData(TabDragFormat, new TabDrag(owner, id, store.Tenant));
            // DoDragDrop runs the whole drag loop and returns only after the drop or cancel, so
            // the event is marked handled afterwards.
            DragDrop.DoDragDrop(chip, data, DragDropEffects.Move);
            e.Handled = true;
        };

        // A drop is accepted only from a chip of the same owner, while this container still shows
        // that owner, when the dragged tab still exists, and when the tenant matches the current
        // store.
        bool Accepts(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(TabDragFormat)
                || e.Data.GetData(TabDragFormat) is not TabDrag d || d.Owner != owner
                || Owner != owner) return false;
            // 租户变了就视为陈旧的拖动
            var store = SidePanelRouter.Store;
            return store is not null
                && store.State(owner).TabById(d.Id) is not null
                && d.Tenant == store.Tenant;
        }
        void ClearChipDropStyle()
        {
            chip.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            chip.BorderThickness = new Thickness(active ? 1 : 0);
        }
        // Only tab drags are handled here. A rejected drag restores the normal border, and an
        // accepted one shows an accent bar on the side where the tab would land.
        chip.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(TabDragFormat)) return;
            e.Handled = true;
            e.Effects = Accepts(e) ? DragDropEffects.Move : DragDropEffects.None;
            if (e.Effects == DragDropEffects.None) { ClearChipDropStyle(); return; }
            // 按鼠标所在半边决定插到目标之前还是之后
            var after = e.GetPosition(chip).X >= chip.ActualWidth / 2;
            chip.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            chip.BorderThickness = after ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
            // 标签在横向滚动区里：拖到边缘自动滚动
            if (_tabScroller is { } scroller)
            {
                var x = e.GetPosition(scroller).X;
                // Within 24 px of either scroller edge, each DragOver step scrolls the tab row by
                // 16 px in that direction.
                if (x < 24) scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - 16);
                else if (x > scroller.ActualWidth - 24) scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset + 16);
            }
        };
        chip.DragLeave += (_, _) => ClearChipDropStyle();
        // The drop side is worked out again from the drop point, the same way as in DragOver. The
        // border is reset whether or not the drop was accepted.
        chip.Drop += (_, e) =>
        {
            if (!e.Data.GetDataPresent(TabDragFormat)) return;
            e.Handled = true;
            if (Accepts(e) && e.Data.GetData(TabDragFormat) is TabDrag d)
            {
                var droppedAfter = e.GetPosition(chip).X >= chip.ActualWidth / 2;
                SidePanelRouter.ReorderTab(owner, d.Id, id, droppedAfter);
            }
            ClearChipDropStyle();
        };

        // A plain click activates the tab. After a drag, the release only clears the drag flags.
        chip.MouseLeftButtonUp += (_, e) =>
        {
            start = null;
            if (!dragged) SidePanelRouter.ActivateTab(owner, id);
            dragged = false; e.Handled = true;
        };
        // When the active chip loads, it is scrolled into view in the horizontal tab row.
        chip.Loaded += (_, _) => { if (active) chip.BringIntoView(); };
        // A middle-button release anywhere on the chip closes the tab.
        chip.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) SidePanelRouter.CloseTab(owner, id); };

        // 右键菜单：链接/文件标签先给「在资源管理器中显示 / 用系统程序打开」，
        // 再是关闭标签 → 关闭其他/右侧 → 左右移
        var menu = new ContextMenu { PlacementTarget = chip };
        // The tab list is read once while the menu is built, so the enabled states reflect this
        // render. myIndex is -1 when the tab is missing, which disables moving and closing to the
        // right.
        var tabsNow = SidePanelRouter.Store?.State(owner).Tabs;
        var myIndex = tabsNow?.FindIndex(x => x.Id == id) ?? -1;
        var closeTab = new MenuItem { Header = "关闭标签" };
        closeTab.Click += (_, _) => SidePanelRouter.CloseTab(owner, id);
        var closeOthers = new MenuItem { Header = "关闭其他标签", IsEnabled = tabsNow?.Count > 1 };
        closeOthers.Click += async (_, _) => await SidePanelRouter.CloseRelatedTabsAsync(owner, id, rightOnly: false);
        // Example: with 3 tabs, index 1 passes 1 < 2 and is enabled, while the last tab at index 2
        // is disabled.
        var closeRight = new MenuItem { Header = "关闭右侧标签", IsEnabled = myIndex >= 0 && myIndex < (tabsNow?.Count ?? 0) - 1 };
        closeRight.Click += async (_, _) => await SidePanelRouter.CloseRelatedTabsAsync(owner, id, rightOnly: true);
        var moveLeft = new MenuItem { Header = "标签左移", IsEnabled = myIndex > 0 };
        moveLeft.Click += (_, _) => SidePanelRouter.MoveTab(owner, id, -1);
        var moveRight = new MenuItem { Header = "标签右移", IsEnabled = myIndex >= 0 && myIndex < (tabsNow?.Count ?? 0) - 1 };
        moveRight.Click += (_, _) => SidePanelRouter.MoveTab(owner, id, +1);
        if (t.Kind is SidePanelKind.Excel or SidePanelKind.File)
        {
            // The menu can stay open across renders, so it acts only while this owner is still
            // shown and the tab's current URL still equals the captured one.
            void OpenFromMenu(bool revealInExplorer)
            {
                // 右键菜单可能停留到当前标签已经改变，不能用菜单捕获的旧地址盲打。
                if (Owner != owner || SidePanelRouter.Store?.State(owner).TabById(id)?.Url != t.Url) return;
                try
                {
                    // One choice opens Explorer with the file selected, passing the path quoted.
                    // The other hands the path to the shell, which opens it with its associated
                    // program.
                    var psi = revealInExplorer
                        ? new ProcessStartInfo("explorer.exe", $"/select,\"{t.Url}\"")
                        : new ProcessStartInfo(t.Url);
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                catch (Exception ex) { _appState.ShowBubble($"打不开{(revealInExplorer ? "资源管理器" : "文件")}：{ex.Message}", BubbleType.Error); }
            }
            var reveal = new MenuItem { Header = "在资源管理器中显示" };
            reveal.Click += (_, _) => OpenFromMenu(revealInExplorer: true);
            var openFile = new MenuItem { Header = "用系统程序打开" };
            openFile.Click += (_, _) => OpenFromMenu(revealInExplorer: false);
            menu.Items.Add(reveal);
            menu.Items.Add(openFile);
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(closeTab);
        menu.Items.Add(closeOthers);
        menu.Items.Add(closeRight);
        menu.Items.Add(new Separator());
        menu.Items.Add(moveLeft);
        menu.Items.Add(moveRight);
        chip.ContextMenu = menu;

        return chip;
    }

    // ---- 工具栏（仅当前 webview 标签显示） ----

    private void RenderToolbar(SidePanelWebViewPool.Slot slot)
    {
        // Back, home and refresh act on this slot's WebView2. Back is enabled from the navigation
        // history at render time and rechecked when clicked.
        _toolbar.Children.Clear();
        var wv = slot.Web.Web;

        var back = IconButton("\uE76B", "返回上一页");
        back.IsEnabled = wv.CoreWebView2?.CanGoBack ?? false;
        back.Click += (_, _) =>
        {
            if (wv.CoreWebView2?.CanGoBack == true) wv.CoreWebView2.GoBack();
        };

        var home = IconButton("\uE80F", "回到初始页");
        home.Click += (_, _) =>
        {
            // Home navigates to the slot's origin URL only when it parses as an absolute URI.
            // Otherwise the click does nothing.
            if (slot.Web.OriginUrl is { } origin && Uri.TryCreate(origin, UriKind.Absolute, out var u))
                wv.Source = u;
        };

        var refresh = IconButton("\uE72C", "刷新");
        refresh.Click += (_, _) => wv.CoreWebView2?.Reload();

        _toolbar.Children.Add(back);
        _toolbar.Children.Add(home);
        _toolbar.Children.Add(refresh);

        // Unsubscribing before subscribing keeps exactly one handler per slot across repeated
        // renders.
        slot.Web.NavigationCompletedUi -= OnSlotNavigated;
        slot.Web.NavigationCompletedUi += OnSlotNavigated;
    }

    // ---- 云电脑标签：控制开关 / 放大 / 刷新 ----

    private void OnSlotNavigated() => _ = Dispatcher.InvokeAsync(() => Render());

    // 一枚状态徽章交代「现在谁操作」，一枚按钮切换控制权。
    private void RenderCloudPcToolbar(SidePanelWebViewPool.Slot slot, SidePanelTab tab, PanelOwner owner)
    {
        _toolbar.Children.Clear();
        // The control state is keyed by a token built from the tab URL and the API base URL.
        // Closed, current controller and in-flight request are all read from it.
        var token = CloudPcControl.ViewToken(tab.Url, SidePanelProtocol.ApiBaseUrl());
        var ctl = CloudPcControlState.Shared;
        var mode = ctl.Current(token);
        var inFlight = ctl.InFlight(token);
        var closed = ctl.IsClosed(token);
        var dim = TryFindResource("TextSecondaryBrush") as System.Windows.Media.Brush;

        _toolbar.Children.Add(new TextBlock
        {
            Text = "\uE7F4", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0),
            Foreground = TryFindResource("AccentBrush") as System.Windows.Media.Brush,
        });
        _toolbar.Children.Add(new TextBlock
        {
            Text = tab.DisplayTitle, FontSize = 12, FontWeight = FontWeights.Medium,
            MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = TryFindResource("TextPrimaryBrush") as System.Windows.Media.Brush,
        });
        _toolbar.Children.Add(new TextBlock
        {
            // 已关闭优先。
            Text = closed ? "已关闭" : mode == CloudPcController.Ai ? "AI 操作中" : "你在操作",
            FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
            Foreground = closed || mode == CloudPcController.Ai
                ? dim
                : System.Windows.Media.Brushes.DarkOrange,
        });
        // The toggle always requests the opposite of the current controller.
        var want = mode == CloudPcController.Ai ? CloudPcController.User : CloudPcController.Ai;
        var toggle = new Button
        {
            Content = mode == CloudPcController.Ai ? "我来操作" : "交还给 AI",
            FontSize = 11, Padding = new Thickness(8, 1, 8, 1), VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !inFlight,
            ToolTip = mode == CloudPcController.Ai
                ? "暂停 AI，自己在云电脑上操作（比如登录、输验证码）"
                : "处理完了，交还给 AI 继续",
        };
        AutomationProperties.SetName(toggle, (string)toggle.Content);
        toggle.Click += async (_, _) =>
        {
            if (CloudPc is null) { Logger.Warn("[CloudPC] 控制执行端没装，按钮不生效"); return; }
            try
            {
                // After the switch the view is renavigated to the tab URL, but only if the tab
                // still maps to this same slot.
                await CloudPc.RequestAsync(want, tab, owner,
                    // 切换后若仍是同一个 slot，就把它重新导航到标签地址。
                    () => { if (_pool.SlotOf(tab.Id) == slot) slot.Web.NavigateAsync(tab.Url); });
            }
            catch (Exception ex) { Logger.Warn($"[CloudPC] 切换控制异常 tab={tab.Id}: {ex.Message}"); }
        };
        // A closed view gets no toggle and no enlarge button. Refresh stays available.
        if (!closed) _toolbar.Children.Add(toggle);

        // 放大/还原画面。
        if (!closed && token is not null)
        {
            var enlarged = ctl.IsEnlarged(token);
            var expand = IconButton(enlarged ? "\uE73F" : "\uE740", enlarged ? "还原画面大小" : "放大画面（对话区收窄）");
            expand.Margin = new Thickness(4, 0, 0, 0);
            expand.Click += (_, _) => ctl.SetEnlarged(token, !enlarged);
            _toolbar.Children.Add(expand);
        }

        var refresh = IconButton("\uE72C", "重新连接画面");
        refresh.Margin = new Thickness(4, 0, 0, 0);
        refresh.Click += (_, _) =>
        {
            // The URL is passed through the router's Scrub before it is logged.
            Logger.Info("[CloudPC] 重新连接 tab=" + tab.Id + " → 派发地址 " + SidePanelRouter.Scrub(tab.Url));
            slot.Web.NavigateAsync(tab.Url);
        };
        _toolbar.Children.Add(refresh);

        slot.Web.NavigationCompletedUi -= OnSlotNavigated;
        slot.Web.NavigationCompletedUi += OnSlotNavigated;
    }

    /// <summary>
    /// Uses the slot's loaded URL, not the tab URL, so blocking follows what the webview is
    /// actually showing.
    /// </summary>
    private static void ApplyCloudPcBlocker(SidePanelWebViewPool.Slot slot)
    {
        if (slot.Web.Panel?.Kind != SidePanelKind.CloudPc) return;
        var token = CloudPcControl.ViewToken(slot.LoadedUrl, SidePanelProtocol.ApiBaseUrl());
        var ctl = CloudPcControlState.Shared;
        // The webview accepts input when the user controls it or the view is closed. While the AI
        // controls it, the view is disabled. It is written only on change.
        var interactive = ctl.Current(token) == CloudPcController.User || ctl.IsClosed(token);
        // 每次渲染都设：用户操作或已关闭时可交互，AI 操作时挡住输入。
        if (slot.Web.Web.IsEnabled != interactive) slot.Web.Web.IsEnabled = interactive;
    }

    // 画面大小：内容区给多大、画面就按比例适配进去。
    private void ApplyCloudPcViewport(SidePanelWebViewPool.Slot slot)
    {
        // Applies only to the visible cloud PC host, and only when the body size is plausible.
        if (slot.Web.Panel?.Kind != SidePanelKind.CloudPc) return;
        // 非当前标签的 host 摆在屏幕外，不参与适配。
        if (!slot.Host.IsHitTestVisible) return;
        if (!BodySizeIsPlausible(_body.ActualWidth, _body.ActualHeight)) return;
        // 有真实尺寸才记下来。
        if (_body.ActualWidth >= 1 && _body.ActualHeight >= 1
            && CloudPcViewport.ShouldTrackBodySize(
                _lastBodySize.Width, _lastBodySize.Height, _body.ActualWidth, _body.ActualHeight))
            _lastBodySize = new Size(_body.ActualWidth, _body.ActualHeight);
        var token = CloudPcControl.ViewToken(slot.LoadedUrl, SidePanelProtocol.ApiBaseUrl());
        // 已关闭的画面不做适配，恢复贴满。
        var fit = !CloudPcControlState.Shared.IsClosed(token) ? CloudPcViewport.Fit(_lastBodySize.Width, _lastBodySize.Height) : null;
        if (fit is { } f)
        {
            // The host is resized only when ShouldResize reports a meaningful difference from its
            // current explicit size.
            if (CloudPcViewport.ShouldResize(slot.Host.Width, slot.Host.Height, f))
            {
                Logger.Info($"[CloudPC] 画面适配 内容区 {_lastBodySize.Width:0}×{_lastBodySize.Height:0} → {f.Width:0}×{f.Height:0} zoom={f.Zoom:0.###} tab={slot.TabId}");
                // Logs the host's actual size again at Loaded priority, after layout has applied
                // the new size.
                _ = Dispatcher.InvokeAsync(() =>
                    Logger.Info($"[CloudPC] 画面适配后 host 实际 {slot.Host.ActualWidth:0}×{slot.Host.ActualHeight:0} 内容区 {_body.ActualWidth:0}×{_body.ActualHeight:0} tab={slot.TabId}"),
                    System.Windows.Threading.DispatcherPriority.Loaded);
                slot.Host.Width = f.Width;
                slot.Host.Height = f.Height;
            }
            // 适配后的画面居中摆放，不再拉伸；周围露出黑底。
            slot.Host.HorizontalAlignment = HorizontalAlignment.Center;
            slot.Host.VerticalAlignment = VerticalAlignment.Center;
            _body.Background = System.Windows.Media.Brushes.Black;
        }
        else
        {
            slot.Host.Width = double.NaN;
            slot.Host.Height = double.NaN;
            slot.Host.HorizontalAlignment = HorizontalAlignment.Stretch;
            slot.Host.VerticalAlignment = VerticalAlignment.Stretch;
        }
        // 适配时按画面宽 1280 折算缩放，贴满时不缩放。
        var zf = fit is not null ? slot.Host.Width / CloudPcViewport.Width : 1.0;
        // Small floating-point differences in the zoom are ignored, so the same factor is not
        // written back on every render.
        if (Math.Abs(slot.Web.Web.ZoomFactor - zf) > 0.0005) slot.Web.Web.ZoomFactor = zf;
    }

    // 内容区尺寸是否可信；与窗口尺寸比较，离群值只记一次日志。
    private bool BodySizeIsPlausible(double width, double height)
    {
        // When the control is not in a window, NaN is passed as the window size.
        var w = Window.GetWindow(this);
        var ok = CloudPcViewport.IsPlausibleBodySize(
            width, height, w?.ActualWidth ?? double.NaN, w?.ActualHeight ?? double.NaN);
        // Only real sizes (at least 1×1) that fail the check are logged, once per run of bad
        // sizes. A plausible size resets the flag.
        if (!ok && width >= 1 && height >= 1 && !_implausibleBodySizeLogged)
        {
            _implausibleBodySizeLogged = true;
            Logger.Warn($"[CloudPC] 忽略异常内容区尺寸 {width:0}×{height:0}，窗口 {w?.ActualWidth:0}×{w?.ActualHeight:0}");
        }
        if (ok) _implausibleBodySizeLogged = false;
        return ok;
    }

    /// <summary>主容器内容区尺寸变化时，让画面重算自己的大小。</summary>
    public void RefitCloudPc()
    {
        // Refits every held slot. ApplyCloudPcViewport itself skips non-cloud PC and offscreen
        // hosts.
        foreach (var tabId in _pool.HeldIds.ToList())
        {
            var s = _pool.SlotOf(tabId);
            if (s is not null) ApplyCloudPcViewport(s);
        }
    }

    // ---- 文件预览容器：承载 FilePreviewControl ----
    private void RenderFile(SidePanelTab? active)
    {
        // 可释放且不再是当前页签的 Office 预览控件清掉，其余按是否当前页签摆放。
        var keep = SidePanelRouter.Store?.States.Values
            .SelectMany(s => s.Tabs).Select(t => t.Id).ToHashSet()
            ?? new HashSet<string>();
        // keep holds every tab id across all owners' states. An Office control that can be
        // released is disposed and forgotten whenever its tab is not the active one, including
        // tabs no longer in any state.
        foreach (var entry in _officeFiles.ToList())
        {
            if (entry.Value.OfficeCanRelease && (!keep.Contains(entry.Key) || active?.Id != entry.Key))
            {
                entry.Value.ReleaseAfterClose();
                _body.Children.Remove(entry.Value);
                _officeFiles.Remove(entry.Key);
                _officeRevisions.Remove(entry.Key);
                continue;
            }
            // Office controls that cannot be released yet stay attached and are just placed,
            // active or offscreen.
            PlaceBody(entry.Value, active?.Id == entry.Key);
        }
        if (active is not null)
        {
            // Office 文件每个页签一个预览控件，与非 Office 文件的共享 _file 分开。
            if (active.Kind == SidePanelKind.File && OfficeLocalFile.Supports(active.Url))
            {
                // The shared preview is hidden, so only the per-tab Office control shows for this
                // tab.
                if (_file is not null) _file.Visibility = Visibility.Collapsed;

                // 当前 Office 文件登记到会话侧栏的身份下。
                if (Owner is { IsProject: false } sidePanelOwner)
                    OfficeEditorRegistry.SetActive(sidePanelOwner.Id, active.Url);

                // A new Office control is created for this tab id on first activation, inserted
                // above pooled hosts at Z-index 2, and loaded with the tab's URL and revision.
                if (!_officeFiles.TryGetValue(active.Id, out var officeFile))
                {
                    var fileOwner = Owner;
                    officeFile = new FilePreviewControl(_appState)
                    {
                        ShowToastRequested = ShowToastRequested,
                        OnCloseRequested = () =>
                        {
                            // Close, activate and rebind each look up the tab's owner when they
                            // are invoked, falling back to the owner at creation, because the tab
                            // may have moved to another owner since.
                            var owner = SidePanelRouter.OwnerOfTab(active.Id) ?? fileOwner;
                            if (owner is { } openOwner)
                                SidePanelRouter.CloseTab(openOwner, active.Id);
                        },
                        OfficeTabId = active.Id,
                        OfficeActivateRequested = () =>
                        {
                            var owner = SidePanelRouter.OwnerOfTab(active.Id) ?? fileOwner;
                            if (owner is { } editorOwner)
                                SidePanelRouter.ActivateTab(editorOwner, active.Id);
                        },
                        OfficeConversationId = fileOwner is { IsProject: false } cacheOwner
                            ? cacheOwner.Id
                            : null,
                        OfficeIdentityChanged = (path, title) =>
                        {
                            var owner = SidePanelRouter.OwnerOfTab(active.Id) ?? fileOwner;
                            if (owner is { } rebindOwner)
                                SidePanelRouter.RebindFile(rebindOwner, active.Id, path, title);
                        },
                    };
                    _officeFiles[active.Id] = officeFile;
                    _body.Children.Add(officeFile);
                    Panel.SetZIndex(officeFile, 2);
                    officeFile.Load(active.Url);
                    _officeRevisions[active.Id] = active.Rev;
                }

                // 标签修订号变化且控件可释放时重新加载。
                if (officeFile.OfficeCanRelease
                    && _officeRevisions.GetValueOrDefault(active.Id) != active.Rev)
                {
                    // Example: the stored revision is 3 and the tab now has Rev 4, so a releasable
                    // control reloads and stores 4.
                    officeFile.Load(active.Url);
                    _officeRevisions[active.Id] = active.Rev;
                }

                // Returns early, so the shared preview below is not touched. RenderExcel still
                // runs afterwards from Render.
                PlaceBody(officeFile, true);
                return;
            }

            // 非 Office 文件走共享的 _file。
        }
        // Non-file tabs and a missing active tab give a null path, which hides the shared preview.
        var path = active is { Kind: SidePanelKind.File } ? active.Url : null;

        if (path is null)
        {
            if (_file is not null) _file.Visibility = Visibility.Collapsed;
            return;
        }

        // The shared preview is created once and reused for every non-Office file tab. It asks the
        // router for the visible path and closes through the router.
        if (_file is null)
        {
            _file = new FilePreviewControl(_appState)
            {
                ShowToastRequested = ShowToastRequested,
                VisiblePathOverride = () => SidePanelRouter.VisibleFilePath(),
                OnCloseRequested = () => SidePanelRouter.CloseFile(),
            };
            Panel.SetZIndex(_file, 2);
            _body.Children.Add(_file);
        }
        _file.Visibility = Visibility.Visible;
        // Reloads only when the path changes, ignoring case. The same path shown again keeps its
        // current content.
        if (!string.Equals(_fileLoaded, path, StringComparison.OrdinalIgnoreCase))
        {
            _fileLoaded = path;
            // PrepareForOpen clears the old content at once. The load itself is queued at
            // Background priority and skipped if another path has replaced it by then.
            _file.PrepareForOpen(path);
            // 先清旧内容，再在后台优先级异步读取；期间路径又变了就不读。
            var loading = path;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_fileLoaded == loading) _file?.Load(loading);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Affects only the shared preview for non-Office files. Per-tab Office controls are not
    /// reloaded here.
    /// </summary>
    public void ReloadFileIfChanged()
    {
        _file?.ReloadIfChanged();
    }

    // ---- Excel 预览容器：承载 ExcelPanelWebView（WebView2） ----
    private void RenderExcel(SidePanelTab? active)
    {
        // Only Excel tabs give a path. For any other tab the Excel host is hidden and _excelLoaded
        // is cleared, so coming back to the same file navigates again.
        var path = active is { Kind: SidePanelKind.Excel }
            ? active.Url
            : null;

        if (path is null)
        {
            if (_excelHost is not null) _excelHost.Visibility = Visibility.Collapsed;
            _excelLoaded = null;
            return;
        }

        if (_excel is null)
        {
            // One WebView2 is set up with the shared environment, wrapped in a grid above pooled
            // hosts at Z-index 2, and reused for every Excel tab.
            var wv = new WebView2();
            WebView2SharedEnvironment.Configure(wv);
            _excelHost = new Grid();
            _excelHost.Children.Add(wv);
            Panel.SetZIndex(_excelHost, 2);
            _body.Children.Add(_excelHost);
            _excel = new ExcelPanelWebView(wv);
        }
        _excelHost!.Visibility = Visibility.Visible;
        if (!string.Equals(_excelLoaded, path, StringComparison.OrdinalIgnoreCase))
        {
            _excelLoaded = path;
            // 先补好布局再导航，避免新内容没有填满面板
            UpdateLayout();
            // Navigation starts only when the path differs from the last one, ignoring case. The
            // returned task is not awaited.
            _excel.NavigateAsync(path);
        }
    }

    // ---- 图标按钮工厂 ----

    private Button IconButton(string glyph, string tip, double fontSize = 11, double size = 26)
    {
        // Builds a square button of the given size with a glyph as content and the tooltip as its
        // accessible name. IconButtonStyle is applied only when that resource can be found.
        var b = new Button
        {
            Width = size,
            Height = size,
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = fontSize,
            },
        };
        ((TextBlock)b.Content).SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // 有 IconButtonStyle 资源就用它，否则沿用默认外观
        if (TryFindResource("IconButtonStyle") is Style flat) b.Style = flat;
        // Screen readers announce the tooltip text, because the glyph content itself carries no
        // readable name.
        AutomationProperties.SetName(b, tip);
        return b;
    }
}
