/*
 * Hosts an interactive editor for an activity banner. The user picks a template, drags and resizes
 * its layers on a scaled canvas, fills text and image fields, and then asks the shared
 * DesignService to generate the banner. All edits live in a CanvasEditorState, which is replaced
 * whenever a template is chosen or the editor is reset. Geometry stays in template units and is
 * multiplied by _fitScale times _zoomLevel only when drawn. The canvas and the parameter panel are
 * not patched piece by piece: most changes clear and rebuild them through RebuildCanvas and
 * RebuildParams. Property changes from the service are marshalled to the UI thread, where they
 * toggle the progress and result hints, remember the latest output URL and refresh the generate
 * button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class ActivityBannerControl : UserControl
    {
        /// <summary>
        /// Shared generation service; this control reads its IsGenerating and ActiveTask values and
        /// listens to its PropertyChanged events.
        /// </summary>
        private readonly DesignService _design;
        /// <summary>
        /// Holds the user's edits for the current template: layer transforms, texts, images,
        /// user-added fields and the selection. A fresh instance on template change or reset
        /// discards all of them.
        /// </summary>
        private CanvasEditorState _state;

        // 拖拽状态
        private enum DragMode { None, Move, ResizeTL, ResizeTR, ResizeBL, ResizeBR }
        /// <summary>
        /// Current drag gesture; while it is None, Canvas_MouseMove ignores pointer movement.
        /// </summary>
        private DragMode _dragMode = DragMode.None;
        private string? _dragLayerId;
        /// <summary>
        /// Pointer position at press time, in LayerCanvas pixels; every move delta is measured from
        /// here, not from the previous move event.
        /// </summary>
        private Point _dragStartMouse;
        /// <summary>
        /// Copy of the layer's transform taken when the drag began. Each move builds a new
        /// transform from this fixed start, so per-event rounding does not accumulate.
        /// </summary>
        private LayerTransform? _dragStartTransform;
        /// <summary>
        /// Diameter of the corner handles in screen pixels; it is not multiplied by the scale, so
        /// handles keep one size at any zoom.
        /// </summary>
        private const double HandleSize = 10;
        /// <summary>
        /// Smallest width and height a resize may leave. It is in template units because it is
        /// compared with unscaled transform sizes.
        /// </summary>
        private const double MinLayerSize = 30;

        // 模板
        private CanvasTemplate _selectedTemplate = CanvasTemplate.All[0];

        // 缩放
        private double _zoomLevel = 1.0;
        /// <summary>
        /// Scale that fits the whole template into the scroll viewer at 100% zoom. RebuildCanvas
        /// recomputes it only once the viewer has a real size; until then it keeps its last value,
        /// which starts at 1.0.
        /// </summary>
        private double _fitScale = 1.0;

        /// <summary>
        /// URL of the latest completed banner output. It is kept across later status changes, so
        /// the download button still works after the result hint hides.
        /// </summary>
        private string? _lastOutputUrl;

        // 添加字段表单
        private bool _showAddFieldForm;
        /// <summary>
        /// Layer type picked in the expanded add-field form; it is reset to Text each time the form
        /// is opened.
        /// </summary>
        private CanvasLayerType _addingFieldType = CanvasLayerType.Text;

        /// <summary>
        /// Looks up a shared brush in application resources. A missing key, or a resource that is
        /// not a SolidColorBrush, yields a transparent brush instead of null.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Br(string key) =>
            Application.Current.Resources[key] as System.Windows.Media.SolidColorBrush
            ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);

        public ActivityBannerControl(DesignService design)
        {
            _design = design;
            // Starts with the first template in CanvasTemplate.All, the same one _selectedTemplate
            // is initialised to.
            _state = new CanvasEditorState(_selectedTemplate);
            InitializeComponent();
            BuildTemplatePicker();

            // Each load re-attaches the handler, removing it first so only one subscription
            // remains. It then rebuilds both panels now that the viewer has a real size for the
            // fit scale, and replays a null property change so hints and the generate button
            // reflect the service's current status.
            Loaded += (_, _) =>
            {
                _design.PropertyChanged -= OnDesignChanged;
                _design.PropertyChanged += OnDesignChanged;
                RebuildCanvas();
                RebuildParams();
                OnDesignChanged(_design, new System.ComponentModel.PropertyChangedEventArgs(null));
            };

            // Subscribes right away as well; the removal inside the Loaded handler keeps this from
            // becoming a second subscription at first load, and Unloaded detaches it again.
            _design.PropertyChanged += OnDesignChanged;
            Unloaded += (_, _) => _design.PropertyChanged -= OnDesignChanged;
            LayerCanvas.SizeChanged += (_, _) => { }; // 不触发 Rebuild，避免与初始化 Rebuild 竞争
        }

        // ------------------------------------------------------------------ 模板选择器
        private void BuildTemplatePicker()
        {
            // Rebuilt from scratch on every selection, so the active template's button takes the
            // accent styling and every other button reverts to the plain look.
            TemplatePicker.Children.Clear();
            foreach (var tmpl in CanvasTemplate.All)
            {
                bool active = tmpl.Id == _selectedTemplate.Id;
                var btn = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = active ? Br("AccentBrush") : Br("SurfaceBrush"),
                    BorderThickness = new Thickness(1),
                    BorderBrush = active ? Br("AccentBrush") : Br("BorderBrush"),
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(0, 0, 6, 0),
                    Cursor = Cursors.Hand
                };
                btn.Child = new TextBlock
                {
                    Text = tmpl.Name,
                    FontSize = 12,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = active ? Brushes.White : Br("TextPrimaryBrush")
                };
                // Gives each button's handler its own template to select.
                var captured = tmpl;
                btn.MouseLeftButtonDown += (_, _) => SelectTemplate(captured);
                TemplatePicker.Children.Add(btn);
            }
        }

        private void SelectTemplate(CanvasTemplate tmpl)
        {
            _selectedTemplate = tmpl;
            // The new state drops the transforms, texts, images, user fields and selection made
            // under the previous template.
            _state = new CanvasEditorState(tmpl);
            _showAddFieldForm = false;
            BuildTemplatePicker();
            RebuildCanvas();
            RebuildParams();
        }

        // ------------------------------------------------------------------ 缩放
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Zoom moves in 0.1 steps and stays within 0.2 to 4.0, the same range the Ctrl+wheel
            // handler clamps to.
            _zoomLevel = Math.Max(0.2, _zoomLevel - 0.1);
            ApplyZoom();
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            _zoomLevel = Math.Min(4.0, _zoomLevel + 0.1);
            ApplyZoom();
        }

        private void BtnZoomReset_Click(object sender, RoutedEventArgs e)
        {
            _zoomLevel = 1.0;
            ApplyZoom();
        }

        private void CanvasScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only Ctrl+wheel zooms, and marking the event handled stops the scroll viewer from
            // also scrolling. Without Ctrl the event passes through and scrolls as usual.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                // Each wheel event changes zoom by one 0.1 step whatever the size of its delta;
                // for example, 1.0 becomes 1.1 on a forward notch.
                double delta = e.Delta > 0 ? 0.1 : -0.1;
                _zoomLevel = Math.Clamp(_zoomLevel + delta, 0.2, 4.0);
                ApplyZoom();
            }
        }

        private void ApplyZoom()
        {
            double scale = _fitScale * _zoomLevel;
            double w = _selectedTemplate.Width * scale;
            double h = _selectedTemplate.Height * scale;
            LayerCanvas.Width = w;
            LayerCanvas.Height = h;
            // Shows the zoom factor as a truncated percentage; for example, 1.5 shows 150%.
            ZoomLabel.Text = $"{(int)(_zoomLevel * 100)}%";
            // RebuildCanvas recomputes the fit scale, sizes the canvas again and redraws every
            // layer at the new scale.
            RebuildCanvas();
        }

        // ------------------------------------------------------------------ 画布渲染
        private void RebuildCanvas()
        {
            // Leaves 48 pixels of slack inside the viewer. Before layout, ActualWidth and
            // ActualHeight are zero, so the check below skips the fit update.
            double availW = CanvasScrollViewer.ActualWidth - 48;
            double availH = CanvasScrollViewer.ActualHeight - 48;
            if (availW > 0 && availH > 0)
                _fitScale = Math.Min(availW / _selectedTemplate.Width, availH / _selectedTemplate.Height) * 0.92;

            // Screen pixels per template unit; every layer position, size and font size drawn
            // below is this scale times its template value.
            double scale = _fitScale * _zoomLevel;
            double w = _selectedTemplate.Width * scale;
            double h = _selectedTemplate.Height * scale;
            LayerCanvas.Width = w;
            LayerCanvas.Height = h;
            // Removes every child, including the old selection border and handles, so each call
            // redraws the whole canvas.
            LayerCanvas.Children.Clear();

            // Layers are added in template order, so later layers paint over earlier ones.
            foreach (var layer in _selectedTemplate.Layers)
                RenderLayer(layer, scale);

            // 选中框
            if (_state.SelectedLayerId != null)
            {
                // Selection visuals are added last so they sit above every layer; a selected id
                // that matches no template layer draws nothing.
                var sel = _selectedTemplate.Layers.FirstOrDefault(l => l.Id == _state.SelectedLayerId);
                if (sel != null)
                    RenderSelectionHandles(sel, scale);
            }
        }

        private void RenderLayer(CanvasLayer layer, double scale)
        {
            // Position and size come from the editor state in template units and are then scaled;
            // for example, X = 100 at scale 0.92 places the layer at 92 pixels.
            var t = _state.GetTransform(layer);
            double x = t.X * scale, y = t.Y * scale;
            double w = t.Width * scale, h = t.Height * scale;

            // Types other than Rect, Image and Text produce no element, and the layer is skipped
            // entirely.
            UIElement? content = layer.Type switch
            {
                CanvasLayerType.Rect  => BuildRectLayer(layer, w, h),
                CanvasLayerType.Image => BuildImageLayer(layer, w, h),
                CanvasLayerType.Text  => BuildTextLayer(layer, w, h, scale),
                _                     => null
            };
            if (content == null) return;

            // The container fixes the scaled size and carries the layer id in Tag. Static layers
            // get an arrow cursor and no press handler, so they cannot be dragged.
            var container = new Border
            {
                Width = w,
                Height = h,
                Child = content,
                Cursor = layer.IsStatic ? Cursors.Arrow : Cursors.SizeAll,
                Tag = layer.Id
            };

            // 拖拽移动（整体）
            if (!layer.IsStatic)
            {
                container.MouseLeftButtonDown += (_, e) =>
                {
                    // Presses coming from an element named Handle are left to the resize logic
                    // instead of starting a move.
                    if (e.Source is FrameworkElement fe && fe.Name == "Handle") return;
                    BeginMove(layer.Id, e.GetPosition(LayerCanvas));
                    // Handling the press keeps ordinary mouse-down handlers further up the tree
                    // from also acting on it.
                    e.Handled = true;
                };
            }

            Canvas.SetLeft(container, x);
            Canvas.SetTop(container, y);
            LayerCanvas.Children.Add(container);
        }

        /// <summary>纯色色块背景层，尺寸/颜色跟随模板配置</summary>
        private UIElement BuildRectLayer(CanvasLayer layer, double w, double h)
        {
            // A missing colour defaults to black and a missing opacity to fully opaque. Opacity is
            // set on the brush, and the corner radius is used as is, not multiplied by the scale.
            var color = ParseColor(layer.BackgroundColor ?? "#000000");
            double opacity = layer.Opacity ?? 1.0;
            double radius = layer.CornerRadius ?? 0;
            return new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(color) { Opacity = opacity },
                CornerRadius = new CornerRadius(radius)
            };
        }

        private UIElement BuildImageLayer(CanvasLayer layer, double w, double h)
        {
            // Images are looked up by ParamKey when present, otherwise by the layer id; this is
            // the same key BuildImageInput stores uploads under.
            var key = layer.ParamKey ?? layer.Id;
            if (_state.LayerImages.TryGetValue(key, out var bmp))
            {
                // UniformToFill covers the whole layer box and crops whatever overflows;
                // ClipToBounds hides the cropped part.
                var img = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };
                img.ClipToBounds = true;
                return img;
            }
            // placeholder
            return BuildImagePlaceholder(layer.Label);
        }

        private UIElement BuildTextLayer(CanvasLayer layer, double w, double h, double scale)
        {
            var key = layer.ParamKey ?? layer.Id;
            string displayText;
            bool isPlaceholder;

            // Static layers always show their fixed template text. Variable layers show the user's
            // entry, or the label in a muted colour as a placeholder while the entry is empty.
            if (layer.IsStatic)
            {
                displayText = layer.Text ?? "";
                isPlaceholder = false;
            }
            else
            {
                var userText = _state.LayerTexts.GetValueOrDefault(key) ?? "";
                isPlaceholder = string.IsNullOrEmpty(userText);
                // The prefix is prepended only to real input: prefix $ with entry 99 shows $99,
                // while the placeholder never gets the prefix.
                displayText = isPlaceholder ? (layer.Label ?? "点击填写") : layer.Prefix + userText;
            }

            // Font size follows the canvas scale; for example, the default 24 at fit 0.92 and zoom
            // 1.0 becomes 22.08.
            double fontSize = (layer.FontSize ?? 24) * _fitScale * _zoomLevel;
            // Only the exact value bold gives bold weight; any other value, including null, gives
            // normal weight.
            var fw = layer.FontWeight == "bold" ? FontWeights.Bold : FontWeights.Normal;
            // Placeholders use the muted theme brush; real text uses the layer colour, defaulting
            // to white.
            var color = isPlaceholder ? Br("TextTertiaryBrush") :
                new System.Windows.Media.SolidColorBrush(ParseColor(layer.Color ?? "#FFFFFF"));

            return new TextBlock
            {
                Text = displayText,
                FontSize = fontSize,
                FontWeight = fw,
                Foreground = color,
                TextWrapping = TextWrapping.Wrap
            };
        }

        private UIElement BuildImagePlaceholder(string? label)
        {
            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(new TextBlock
            {
                Text = "\uEB9F", // ImagePlaceholder
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 22,
                Foreground = Br("TextTertiaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // A null label leaves only the icon in the placeholder.
            if (label != null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    Foreground = Br("TextTertiaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            // The bordered, clipped frame keeps the icon and label inside the layer box when the
            // layer is smaller than them.
            return new Border
            {
                Background = Br("SurfaceBrush"),
                BorderBrush = Br("BorderBrush"),
                BorderThickness = new Thickness(1.5),
                Child = stack,
                ClipToBounds = true
            };
        }

        /// <summary>渲染选中框和4个角的调整控制点</summary>
        private void RenderSelectionHandles(CanvasLayer layer, double scale)
        {
            // Uses the same transform and scale as RenderLayer, so the border lines up exactly
            // with the drawn layer.
            var t = _state.GetTransform(layer);
            double x = t.X * scale, y = t.Y * scale;
            double w = t.Width * scale, h = t.Height * scale;

            // 边框
            var border = new Rectangle
            {
                Width = w, Height = h,
                Stroke = Br("AccentBrush"),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(border, x); Canvas.SetTop(border, y);
            LayerCanvas.Children.Add(border);

            // 4个角控制点
            var handles = new[]
            {
                (DragMode.ResizeTL, x,     y),
                (DragMode.ResizeTR, x + w, y),
                (DragMode.ResizeBL, x,     y + h),
                (DragMode.ResizeBR, x + w, y + h),
            };

            foreach (var (mode, hx, hy) in handles)
            {
                // Top-left and bottom-right share one diagonal resize cursor; the other two
                // corners use the opposite diagonal.
                var handle = new Ellipse
                {
                    Width = HandleSize, Height = HandleSize,
                    Fill = Brushes.White,
                    Stroke = Br("AccentBrush"),
                    StrokeThickness = 1.5,
                    Cursor = mode == DragMode.ResizeTL || mode == DragMode.ResizeBR
                        ? Cursors.SizeNWSE : Cursors.SizeNESW,
                    Name = "Handle"
                };
                var capturedMode = mode;
                // Starts a resize in this corner's mode; handling the press keeps handlers further
                // up from also acting on it.
                handle.MouseLeftButtonDown += (_, e) =>
                {
                    BeginResize(layer.Id, capturedMode, e.GetPosition(LayerCanvas));
                    e.Handled = true;
                };
                // Offsetting by half the handle size centres each handle on its corner; for
                // example, a corner at (200, 100) puts the 10-pixel handle's top-left at (195,
                // 95).
                Canvas.SetLeft(handle, hx - HandleSize / 2);
                Canvas.SetTop(handle, hy - HandleSize / 2);
                LayerCanvas.Children.Add(handle);
            }
        }

        // ------------------------------------------------------------------ 画布拖拽
        private void BeginMove(string layerId, Point mousePos)
        {
            _state.SelectedLayerId = layerId;
            _dragMode = DragMode.Move;
            _dragLayerId = layerId;
            _dragStartMouse = mousePos;
            // First throws if the id is not in the template, so callers must pass ids of layers
            // just rendered from it.
            var layer = _selectedTemplate.Layers.First(l => l.Id == layerId);
            // A clone is kept so that later writes to the layer's transform during the drag cannot
            // alter the starting values.
            _dragStartTransform = _state.GetTransform(layer).Clone();
            // Capture goes to LayerCanvas rather than the pressed container, because the
            // RebuildCanvas call right after removes that container. The canvas keeps receiving
            // moves and the release even when the pointer leaves it.
            LayerCanvas.CaptureMouse();
            RebuildCanvas();
        }

        private void BeginResize(string layerId, DragMode mode, Point mousePos)
        {
            _state.SelectedLayerId = layerId;
            _dragMode = mode;
            _dragLayerId = layerId;
            _dragStartMouse = mousePos;
            var layer = _selectedTemplate.Layers.First(l => l.Id == layerId);
            _dragStartTransform = _state.GetTransform(layer).Clone();
            LayerCanvas.CaptureMouse();
            RebuildCanvas();
        }

        /// <summary>
        /// Clicking the empty canvas clears the selection, then redraws and rebuilds the rows so
        /// none stays highlighted.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _state.SelectedLayerId = null;
            RebuildCanvas();
            RebuildParams();
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Ignores movement unless a drag started by BeginMove or BeginResize is still active.
            if (_dragMode == DragMode.None || _dragLayerId == null || _dragStartTransform == null) return;

            var pos = e.GetPosition(LayerCanvas);
            double scale = _fitScale * _zoomLevel;
            // Screen deltas become template units by dividing by the scale; for example, a
            // 20-pixel move at scale 0.5 is 40 units.
            double dx = (pos.X - _dragStartMouse.X) / scale;
            double dy = (pos.Y - _dragStartMouse.Y) / scale;

            var start = _dragStartTransform;
            var t = start.Clone();

            switch (_dragMode)
            {
                case DragMode.Move:
                    t.X = start.X + dx;
                    t.Y = start.Y + dy;
                    break;
                // Top-left resize keeps the bottom-right corner fixed. With X 100 and width 200,
                // dx 50 gives width 150 and X 150; dx 190 clamps width to 30 and X to 270, so the
                // right edge stays at 300.
                case DragMode.ResizeTL:
                    double newW_TL = Math.Max(MinLayerSize, start.Width - dx);
                    double newH_TL = Math.Max(MinLayerSize, start.Height - dy);
                    t.X = start.X + (start.Width - newW_TL);
                    t.Y = start.Y + (start.Height - newH_TL);
                    t.Width = newW_TL; t.Height = newH_TL;
                    break;
                // Top-right resize keeps the bottom edge fixed by capping the Y shift at the
                // height minus the minimum; for example, height 100 and dy 90 move Y by 70 and
                // leave height 30.
                case DragMode.ResizeTR:
                    t.Y = start.Y + Math.Min(dy, start.Height - MinLayerSize);
                    t.Width = Math.Max(MinLayerSize, start.Width + dx);
                    t.Height = Math.Max(MinLayerSize, start.Height - dy);
                    break;
                // Bottom-left resize keeps the right edge fixed in the same way as the top-left
                // case, while the height grows or shrinks downward.
                case DragMode.ResizeBL:
                    double newW_BL = Math.Max(MinLayerSize, start.Width - dx);
                    t.X = start.X + (start.Width - newW_BL);
                    t.Width = newW_BL;
                    t.Height = Math.Max(MinLayerSize, start.Height + dy);
                    break;
                // Bottom-right resize changes only width and height; the position stays where it
                // was.
                case DragMode.ResizeBR:
                    t.Width = Math.Max(MinLayerSize, start.Width + dx);
                    t.Height = Math.Max(MinLayerSize, start.Height + dy);
                    break;
            }
            // Replaces the stored transform with a new object instead of editing it, so the
            // snapshot in _dragStartTransform is never touched.
            _state.LayerTransforms[_dragLayerId] = t;
            RebuildCanvas();
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends any drag and releases capture. Rebuilding both panels makes the highlighted row
            // match the layer just selected on the canvas.
            _dragMode = DragMode.None;
            _dragLayerId = null;
            _dragStartTransform = null;
            LayerCanvas.ReleaseMouseCapture();
            RebuildCanvas();
            RebuildParams();
        }

        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // Drops the drag only if the button is already up when the pointer leaves; while it is
            // held, capture keeps moves arriving and the drag continues.
            if (_dragMode != DragMode.None && e.LeftButton != MouseButtonState.Pressed)
            {
                _dragMode = DragMode.None;
                _dragLayerId = null;
                LayerCanvas.ReleaseMouseCapture();
            }
        }

        // ------------------------------------------------------------------ 参数面板
        private void RebuildParams()
        {
            ParamsPanel.Children.Clear();
            // Adds one row per layer the state reports as variable, then the add-field section.
            // The generate button is re-evaluated because rows may have been added or removed.
            foreach (var layer in _state.VariableLayers)
                ParamsPanel.Children.Add(BuildParamRow(layer));
            ParamsPanel.Children.Add(BuildAddFieldSection());
            UpdateGenerateButton();
        }

        private UIElement BuildAddFieldSection()
        {
            // While the form is closed, a single button opens it; the whole panel is rebuilt to
            // switch between the two states.
            if (!_showAddFieldForm)
            {
                var btn = new Border
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    Padding = new Thickness(0, 8, 0, 8),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(102, 0x00, 0x7A, 0xFF)),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Inlines =
                        {
                            new System.Windows.Documents.Run("\uE710 ")
                            {
                                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                                FontSize = 12,
                                Foreground = Br("AccentBrush")
                            },
                            new System.Windows.Documents.Run("添加字段") { FontFamily = App.UiFontFamily, FontSize = 12, Foreground = Br("AccentBrush") }
                        },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };

                btn.MouseLeftButtonDown += (_, _) =>
                {
                    _showAddFieldForm = true;
                    _addingFieldType = CanvasLayerType.Text;
                    RebuildParams();
                };
                return btn;
            }

            // expanded form
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            var formTitle = new TextBlock
            {                Text = "添加字段", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Br("TextSecondaryBrush"), Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(formTitle);

            var typeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            // Text and image are the only types offered. Clicking one stores it and rebuilds the
            // panel, which recreates the form with that type highlighted and with the prefix box
            // only for text.
            foreach (var (label, type) in new[] { ("文字", CanvasLayerType.Text), ("图片", CanvasLayerType.Image) })
            {
                bool sel = _addingFieldType == type;
                var tBtn = new Border
                {
                    Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(10, 5, 10, 5),
                    CornerRadius = new CornerRadius(5),
                    Background = sel ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(31, 0x00, 0x7A, 0xFF)) : Br("SurfaceBrush"),
                    BorderBrush = sel ? Br("AccentBrush") : Br("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = label, FontSize = 12,
                        Foreground = sel ? Br("AccentBrush") : Br("TextPrimaryBrush")
                    }
                };
                var capturedType = type;
                tBtn.MouseLeftButtonDown += (_, _) => { _addingFieldType = capturedType; RebuildParams(); };
                typeRow.Children.Add(tBtn);
            }
            panel.Children.Add(typeRow);

            // These input boxes exist only until the next RebuildParams, which creates new, empty
            // ones.
            var labelBox = new System.Windows.Controls.TextBox
            {
                ToolTip = "字段名称，如：促销标语", FontSize = 12, Padding = new Thickness(7),
                BorderThickness = new Thickness(1), BorderBrush = Br("BorderBrush"),
                Background = Br("BackgroundBrush"), Foreground = Br("TextPrimaryBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(labelBox);

            // Stays null for image fields, which have no prefix input.
            System.Windows.Controls.TextBox? prefixBox = null;
            if (_addingFieldType == CanvasLayerType.Text)
            {
                prefixBox = new System.Windows.Controls.TextBox
                {
                    ToolTip = "前缀（可选），如：¥", FontSize = 12, Padding = new Thickness(7),
                    BorderThickness = new Thickness(1), BorderBrush = Br("BorderBrush"),
                    Background = Br("BackgroundBrush"), Foreground = Br("TextPrimaryBrush"),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                panel.Children.Add(prefixBox);
            }

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            var cancelBtn = new Button
            {
                Content = "取消", FontSize = 11, Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            cancelBtn.Click += (_, _) => { _showAddFieldForm = false; RebuildParams(); };

            var confirmBtn = new Button
            {
                Content = "添加到画布", FontSize = 11, Padding = new Thickness(10, 4, 10, 4),
                Background = Br("AccentBrush"), Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            confirmBtn.Click += (_, _) =>
            {
                // A blank name falls back to a default name for the chosen type.
                var name = labelBox.Text.Trim();
                if (string.IsNullOrEmpty(name))
                    name = _addingFieldType == CanvasLayerType.Text ? "文字" : "图片";

                // Text fields receive the trimmed prefix, or an empty string; image fields receive
                // only a name.
                if (_addingFieldType == CanvasLayerType.Text)
                    _state.AddTextField(name, prefixBox?.Text.Trim() ?? "");
                else
                    _state.AddImageLayer(name);

                // Closing the form and rebuilding both panels shows the new layer on the canvas
                // and its input row in the list.
                _showAddFieldForm = false;
                RebuildCanvas();
                RebuildParams();
            };

            btnRow.Children.Add(cancelBtn);
            btnRow.Children.Add(confirmBtn);
            panel.Children.Add(btnRow);

            var container = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
                Background = Br("SurfaceBrush"),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(77, 0x00, 0x7A, 0xFF)),
                BorderThickness = new Thickness(1),
                Child = panel
            };
            return container;
        }

        private UIElement BuildParamRow(CanvasLayer layer)
        {
            // ParamKey, or else the layer id, keys this row's text or image in the state, matching
            // the key the canvas renders from.
            string key = layer.ParamKey ?? layer.Id;
            bool isSelected = _state.SelectedLayerId == layer.Id;
            // Only layers whose id starts with user_ get a delete button.
            bool isUserAdded = layer.Id.StartsWith("user_");

            var panel = new StackPanel { Margin = new Thickness(8) };

            // 标题行：图标 + 字段名 + 必填星 + （自定义字段删除按钮）
            var titleGrid = new Grid();
            // The columns hold the icon, the title, a star column that absorbs spare width, and
            // the delete button pinned to the right edge.
            titleGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            titleGrid.Margin = new Thickness(0, 0, 0, 6);

            var typeIcon = new TextBlock
            {
                Text = layer.Type == CanvasLayerType.Image ? "\uEB9F" : "\uE8BD",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 10, Foreground = Br("TextTertiaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            Grid.SetColumn(typeIcon, 0);
            titleGrid.Children.Add(typeIcon);

            // A Required value of exactly true appends an asterisk; the label falls back to the
            // key.
            var titleTb = new TextBlock
            {
                Text = (layer.Label ?? key) + (layer.Required == true ? " *" : ""),
                FontSize = 12, FontWeight = FontWeights.Normal,
                Foreground = isSelected ? Br("AccentBrush") : Br("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleTb, 1);
            titleGrid.Children.Add(titleTb);

            if (isUserAdded)
            {
                var deleteBtn = new TextBlock
                {
                    Text = "\uE711", // Cancel icon (X)
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Foreground = Br("TextTertiaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Cursor = Cursors.Hand
                };
                var capturedId = layer.Id;
                deleteBtn.MouseLeftButtonDown += (_, e) =>
                {
                    // Handling the press first stops the row's own click handler from reselecting
                    // the layer being removed.
                    e.Handled = true;
                    _state.RemoveLayer(capturedId);
                    RebuildCanvas();
                    RebuildParams();
                };
                Grid.SetColumn(deleteBtn, 3);
                titleGrid.Children.Add(deleteBtn);
            }

            panel.Children.Add(titleGrid);

            // 输入区
            switch (layer.Type)
            {
                case CanvasLayerType.Image:
                    panel.Children.Add(BuildImageInput(layer, key));
                    break;
                case CanvasLayerType.Text:
                    panel.Children.Add(BuildTextInput(layer, key));
                    break;
            }

            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = isSelected
                    ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(16, 0x00, 0x88, 0xFF))
                    : Br("BackgroundBrush"),
                BorderBrush = isSelected ? Br("AccentBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
                Child = panel,
                Cursor = Cursors.Hand
            };
            // Clicking anywhere on the row selects its layer and rebuilds both panels, so the
            // canvas handles and the row highlight agree.
            row.MouseLeftButtonDown += (_, _) =>
            {
                _state.SelectedLayerId = layer.Id;
                RebuildCanvas();
                RebuildParams();
            };
            return row;
        }

        private UIElement BuildImageInput(CanvasLayer layer, string key)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var thumbBorder = new Border
            {
                Width = 48, Height = 48,
                CornerRadius = new CornerRadius(4),
                Background = Br("SurfaceBrush"),
                Margin = new Thickness(0, 0, 8, 0),
                ClipToBounds = true
            };

            // Shows the stored image for this key as a cropped thumbnail, or a muted icon when
            // nothing has been uploaded.
            if (_state.LayerImages.TryGetValue(key, out var bmp))
            {
                // 已上传图片的缩略图
                thumbBorder.Child = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };
            }
            else
            {
                thumbBorder.Child = new TextBlock
                {
                    Text = "\uEB9F",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 20, Foreground = Br("TextTertiaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            panel.Children.Add(thumbBorder);

            // The caption changes once an image is stored under this key.
            var uploadBtn = new Button
            {
                Content = _state.LayerImages.ContainsKey(key) ? "更换图片" : "上传图片",
                FontSize = 12, Padding = new Thickness(10, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center
            };
            var capturedKey = key;
            uploadBtn.Click += (_, _) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
                    Title = "选择图片"
                };
                if (dlg.ShowDialog() == true)
                {
                    // If the file cannot be loaded, the exception is dropped and any earlier image
                    // for this key stays in place.
                    try
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        img.UriSource = new Uri(dlg.FileName);
                        // OnLoad reads the whole file during EndInit, so decoding errors surface
                        // inside this try and the file is not held open afterwards.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.EndInit();
                        // Stores the image under the key the canvas looks up, then redraws and
                        // rebuilds the rows so the thumbnail and caption update.
                        _state.LayerImages[capturedKey] = img;
                        RebuildCanvas();
                        RebuildParams();
                    }
                    catch { /* 图片加载失败时忽略 */ }
                }
            };
            panel.Children.Add(uploadBtn);

            return panel;
        }

        private UIElement BuildTextInput(CanvasLayer layer, string key)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            // 前缀文本（若有）
            if (!string.IsNullOrEmpty(layer.Prefix))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = layer.Prefix, FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                    Foreground = Br("TextSecondaryBrush")
                });
            }

            // Starts from the stored text, so rebuilding the panel keeps what was already typed.
            var tb = new System.Windows.Controls.TextBox
            {
                Text = _state.LayerTexts.GetValueOrDefault(key) ?? "",
                FontSize = 13, Padding = new Thickness(8, 5, 8, 5),
                BorderThickness = new Thickness(1),
                BorderBrush = Br("BorderBrush"),
                Background = Br("BackgroundBrush"),
                Foreground = Br("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            tb.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            var capturedKey = key;
            // Each change saves the text and redraws the canvas but only refreshes the generate
            // button. Rebuilding the parameter panel here would replace this very TextBox while
            // the user is typing in it.
            tb.TextChanged += (_, _) =>
            {
                _state.LayerTexts[capturedKey] = tb.Text;
                RebuildCanvas();
                UpdateGenerateButton();
            };
            panel.Children.Add(tb);

            panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            return panel;
        }

        // ------------------------------------------------------------------ 生成
        private void UpdateGenerateButton()
        {
            // Enabled only when the state reports it is ready and no generation is running; the
            // caption also switches while a generation is in progress.
            BtnGenerate.IsEnabled = _state.IsReady && !_design.IsGenerating;
            BtnGenerate.Content = _design.IsGenerating ? "生成中…" : "✨ 生成活动图";
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the enablement checks so a click that arrives after the state changed does
            // nothing.
            if (_design.IsGenerating || !_state.IsReady) return;
            // First throws if no capability has the id activity_banner, so that entry must exist
            // in DesignCapability.All.
            var cap = DesignCapability.All.First(c => c.Id == "activity_banner");
            // The exported parameters are boxed into an object dictionary and passed as extra
            // parameters, alongside an empty string and two nulls for the other arguments.
            var extra = _state.ExportParams().ToDictionary(kv => kv.Key, kv => (object)kv.Value);
            _design.Generate(cap, "", null, null, extraParams: extra);
        }

        // ------------------------------------------------------------------ 重置 / 下载
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Has the same effect as reselecting the current template: edits, user fields and
            // selection are dropped, while the template and zoom level stay.
            _state = new CanvasEditorState(_selectedTemplate);
            _showAddFieldForm = false;
            RebuildCanvas();
            RebuildParams();
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to download until OnDesignChanged has seen a completed banner task.
            if (string.IsNullOrEmpty(_lastOutputUrl)) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JPEG|*.jpg",
                FileName = "activity_banner.jpg"
            };
            if (dlg.ShowDialog() != true) return;
            // Downloading and writing run on a pool thread so the UI stays responsive. Each
            // download uses its own HttpClient with a 30-second timeout, and any network or file
            // error is swallowed without notice.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var bytes = await http.GetByteArrayAsync(_lastOutputUrl);
                    await File.WriteAllBytesAsync(dlg.FileName, bytes);
                }
                catch { }
            });
        }

        // ------------------------------------------------------------------ DesignService 联动
        private void OnDesignChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Work is queued to the control's dispatcher, so UI elements are touched on the UI
            // thread whichever thread raised the change.
            Dispatcher.InvokeAsync(() =>
            {
                bool isGen = _design.IsGenerating;
                GeneratingHint.Visibility = isGen ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                var t = _design.ActiveTask;
                // Counts as done only for a completed task of the activity_banner capability, so
                // results from other capabilities neither show the hint nor replace the saved URL.
                bool done = t?.Status == DesignTaskStatus.Completed && t.CapabilityId == "activity_banner";
                // When not done, the saved URL is kept, so an earlier result stays downloadable.
                _lastOutputUrl = done ? t?.OutputUrl : _lastOutputUrl;
                ResultHint.Visibility = done ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                UpdateGenerateButton();
            });
        }

        // ------------------------------------------------------------------ 工具
        private static Color ParseColor(string hex)
        {
            // Accepts anything ColorConverter parses, such as #FFFFFF or #80FF0000; a null or
            // unparseable string gives black instead of throwing.
            try { return (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
            catch { return Colors.Black; }
        }
    }
}
