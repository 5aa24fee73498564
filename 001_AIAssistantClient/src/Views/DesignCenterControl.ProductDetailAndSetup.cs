/*
 * Runs the product detail page flow. Selecting that capability shows a panel and fetches a JSON
 * config of modules, widths and sizes. The user toggles module buttons and asks the design service
 * for a plan built from the prompt text and the chosen modules. The plan can be edited in a
 * dialog, and then a generation is submitted with the plan, ratio, width, platform and reference
 * images. State is kept in _detailConfig, _detailSelectedModules, _detailPlans,
 * _detailProductInfo, _detailWidth and _detailRatio. The rest covers constructor wiring, saved
 * custom lexicon words and dragging result URLs out of the control.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    // 一站式商详设计工具：维护商品卖点 → 选模块 → 生成方案 → 逐模块出图 → 拼合长图。

    /// <summary>商详能力是否选中——商品卖点输入框、模块清单与"生成方案"入口随之显隐。</summary>
    private void SyncProductDetailPanel(DesignCapability cap)
    {
        // Without the panel element nothing is shown or reset, so any earlier module picks and
        // plans survive this call.
        if (ProductDetailPanel == null) return;
        // Only the capability id "product_detail_page" shows the panel. Every other capability
        // hides it and leaves the detail state as it is.
        if (cap.Id != "product_detail_page") {
            ProductDetailPanel.Visibility = Visibility.Collapsed;
            return;
        }
        ProductDetailPanel.Visibility = Visibility.Visible;
        // Each new selection clears module picks, plans and product info, so a plan from an
        // earlier session cannot be submitted under the new one.
        _detailSelectedModules.Clear();
        _detailPlans = [];
        _detailProductInfo = null;
        if (DetailPlanStatus != null) DetailPlanStatus.Text = "";
        // The config is fetched only when it is neither cached nor already loading, so reselecting
        // the capability during a pending fetch starts no second request. After a failed fetch
        // _detailConfig stays null, so the next selection tries again. Otherwise the buttons are
        // rebuilt from the cached config.
        if (_detailConfig == null && !_detailConfigLoading) _ = LoadProductDetailConfigAsync();
        else RenderDetailModules();
    }

    /// <summary>从后台拉模块清单与尺寸档位。</summary>
    private async System.Threading.Tasks.Task LoadProductDetailConfigAsync()
    {
        // The flag is set before the await and cleared after it whether or not a config came back.
        // This lets SyncProductDetailPanel see an in-flight request.
        _detailConfigLoading = true;
        if (DetailPlanStatus != null) DetailPlanStatus.Text = "正在获取模块清单…";
        var cfg = await _design.FetchProductDetailConfigAsync();
        _detailConfigLoading = false;
        // A null result counts as failure: the config stays null, and the width combo and module
        // buttons keep their old content.
        if (cfg == null) {
            if (DetailPlanStatus != null) DetailPlanStatus.Text = "模块清单获取失败，切换能力后重试";
            return;
        }
        _detailConfig = cfg;
        if (DetailPlanStatus != null) DetailPlanStatus.Text = "";

        // 填尺寸下拉；默认选中 defaultWidth
        DetailWidthCombo.Items.Clear();
        // A missing defaultWidth yields 0, which matches no item. The check below then selects the
        // first item instead.
        var defaultWidth = cfg.Value.TryGetProperty("defaultWidth", out var dw) ? dw.GetInt32() : 0;
        // Each entry in the widths array becomes an item whose Tag holds the width as a string,
        // which DetailWidthCombo_SelectionChanged parses back. For widths [750, 790] with
        // defaultWidth 790, the second item is selected.
        if (cfg.Value.TryGetProperty("widths", out var widths) && widths.ValueKind == JsonValueKind.Array) {
            foreach (var w in widths.EnumerateArray()) {
                var width = w.GetInt32();
                var item = new ComboBoxItem {
                    Content = $"{width}px",
                    Tag = width.ToString(),
                };
                DetailWidthCombo.Items.Add(item);
                if (width == defaultWidth) item.IsSelected = true;
            }
        }
        // When no width matched defaultWidth, the first item is chosen so a width is always
        // selected while any exist.
        if (DetailWidthCombo.SelectedIndex < 0 && DetailWidthCombo.Items.Count > 0) DetailWidthCombo.SelectedIndex = 0;
        // A positive defaultWidth replaces the stored width. Otherwise the earlier value is kept.
        _detailWidth = defaultWidth > 0 ? defaultWidth : _detailWidth;
        // Only a string defaultRatio replaces the stored ratio. Any other kind, or a missing
        // property, keeps the current value, which starts as "3:4".
        if (cfg.Value.TryGetProperty("defaultRatio", out var dr) && dr.ValueKind == JsonValueKind.String) {
            _detailRatio = dr.GetString() ?? _detailRatio;
        }
        // The module buttons and size text are redrawn after the config, width and ratio are
        // stored, because both read them.
        RenderDetailModules();
        UpdateDetailSizeText();
    }

    /// <summary>渲染模块复选按钮（选中数受 maxModules 上限约束）。</summary>
    private void RenderDetailModules()
    {
        // Every call throws away and rebuilds all module buttons. Each click handler calls this
        // again, so the border is the only sign of selection and it always reflects
        // _detailSelectedModules.
        if (DetailModulesPanel == null) return;
        DetailModulesPanel.Children.Clear();
        if (_detailConfig == null) return;
        if (!_detailConfig.Value.TryGetProperty("modules", out var mods) || mods.ValueKind != JsonValueKind.Array) return;
        // Without maxModules in the config, at most 14 modules can be selected.
        var maxModules = _detailConfig.Value.TryGetProperty("maxModules", out var mm) ? mm.GetInt32() : 14;

        foreach (var mod in mods.EnumerateArray()) {
            var key = mod.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
            var name = mod.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var sub = mod.TryGetProperty("subtitle", out var s) ? s.GetString() ?? "" : "";
            // Modules without a key are not shown, because the key is what selection and
            // submission use.
            if (key.Length == 0) continue;
            // The selection is a list, so it keeps click order. SubmitProductDetail sends that
            // order when no plan exists.
            var selected = _detailSelectedModules.Contains(key);
            var btn = new Button {
                Tag = key,
                Width = 150,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(10, 6, 10, 6),
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            btn.Content = new StackPanel {
                Children = {
                    new TextBlock { Text = name, FontSize = 12 },
                    new TextBlock { Text = sub, FontSize = 10, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            };
            // A selected module gets a 1.5 DodgerBlue border and an unselected one a 0.8 LightGray
            // border.
            btn.BorderThickness = new Thickness(selected ? 1.5 : 0.8);
            btn.BorderBrush = selected ? Brushes.DodgerBlue : Brushes.LightGray;
            // A click removes a selected key, or adds an unselected one only while under the
            // limit. With maxModules 3 and three picks, a fourth click changes nothing but the
            // redraw. The limit is the value read when the button was built.
            btn.Click += (_, _) => {
                if (_detailSelectedModules.Contains(key)) _detailSelectedModules.Remove(key);
                else if (_detailSelectedModules.Count < maxModules) _detailSelectedModules.Add(key);
                RenderDetailModules();
                RefreshGenerateButton();
            };
            DetailModulesPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// A missing item or an unparsable Tag leaves _detailWidth unchanged, but the size text is
    /// still recomputed.
    /// </summary>
    private void DetailWidthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DetailWidthCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out var w)) {
            _detailWidth = w;
        }
        UpdateDetailSizeText();
    }

    /// <summary>
    /// Shows a size only when an entry in the config's sizes array matches both the current width
    /// and the current ratio. An entry {width 790, ratio "3:4", height 1053} with width 790 and
    /// ratio "3:4" shows "790 × 1053".
    /// </summary>
    private void UpdateDetailSizeText()
    {
        if (DetailSizeText == null) return;
        var ratio = CurrentDetailRatio();
        if (_detailConfig != null && _detailConfig.Value.TryGetProperty("sizes", out var sizes) && sizes.ValueKind == JsonValueKind.Array) {
            foreach (var sz in sizes.EnumerateArray()) {
                var szWidth = sz.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                var szRatio = sz.TryGetProperty("ratio", out var r) ? r.GetString() : null;
                if (szWidth == _detailWidth && szRatio == ratio) {
                    var szHeight = sz.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                    DetailSizeText.Text = $"每个模块出图 {szWidth} × {szHeight} px";
                    return;
                }
            }
        }
        // When there is no config, no sizes array or no matching entry, the text is cleared rather
        // than left stale.
        DetailSizeText.Text = "";
    }

    /// <summary>
    /// A non-empty Tag on the shared RatioCombo wins. Otherwise the ratio from defaultRatio, or the
    /// initial "3:4", is used.
    /// </summary>
    private string CurrentDetailRatio()
    {
        if (RatioCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag.Length > 0) return tag;
        return _detailRatio;
    }

    /// <summary>
    /// Gives null when nothing is selected or the Tag is not a string, and SubmitProductDetail then
    /// leaves platform out of its parameters.
    /// </summary>
    private string? CurrentDetailPlatform() => PlatformCombo?.SelectedItem is ComboBoxItem item ? item.Tag as string : null;

    /// <summary>生成方案——按商品卖点与所选模块向后台取方案，弹方案窗编辑后提交。</summary>
    private async void DetailPlanButton_Click(object sender, RoutedEventArgs e)
    {
        // The prompt box text serves as the product selling points. Both checks below stop before
        // any request is made.
        var product = PromptBox?.Text?.Trim() ?? "";
        if (product.Length == 0) {
            DetailPlanStatus.Text = "请先维护商品卖点";
            return;
        }
        if (_detailSelectedModules.Count == 0) {
            DetailPlanStatus.Text = "请至少选择一个模块";
            return;
        }
        // The button stays disabled while the request runs so it cannot be sent twice, and it is
        // enabled again on failure too.
        DetailPlanButton.IsEnabled = false;
        DetailPlanStatus.Text = "正在生成方案…";
        // ToList passes a snapshot of the selection in click order, so clicks during the await do
        // not change the request.
        var plan = await _design.FetchProductDetailPlanAsync(
            product, _detailSelectedModules.ToList(), CurrentDetailPlatform(), _detailWidth, CurrentDetailRatio());
        DetailPlanButton.IsEnabled = true;
        if (plan == null) {
            DetailPlanStatus.Text = "方案生成失败，请稍后重试";
            return;
        }
        // Plans are replaced as a whole. Missing fields become empty strings, so the dialog and
        // the submission never see null text.
        _detailPlans = [];
        if (plan.Value.TryGetProperty("modules", out var mods) && mods.ValueKind == JsonValueKind.Array) {
            foreach (var m in mods.EnumerateArray()) {
                _detailPlans.Add(new DetailModulePlan {
                    Key = m.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "",
                    Name = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Focus = m.TryGetProperty("focus", out var f) ? f.GetString() ?? "" : "",
                    Visual = m.TryGetProperty("visual", out var v) ? v.GetString() ?? "" : "",
                    Copy = m.TryGetProperty("copy", out var c) ? c.GetString() ?? "" : "",
                });
            }
        }
        // Product info from any earlier plan is dropped and rebuilt only when the response has a
        // product object. Empty selling points are filtered out.
        _detailProductInfo = null;
        if (plan.Value.TryGetProperty("product", out var pi) && pi.ValueKind == JsonValueKind.Object) {
            _detailProductInfo = new Dictionary<string, object?> {
                ["name"] = pi.TryGetProperty("name", out var pn) ? pn.GetString() : null,
                ["sellingPoints"] = pi.TryGetProperty("sellingPoints", out var sp) && sp.ValueKind == JsonValueKind.Array
                    ? sp.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                    : new List<string>(),
                ["audience"] = pi.TryGetProperty("audience", out var au) ? au.GetString() : null,
                ["style"] = pi.TryGetProperty("style", out var st) ? st.GetString() : null,
            };
        }

        // Only a literal JSON true marks the plan as degraded; any other value counts as a normal
        // plan.
        var degraded = plan.Value.TryGetProperty("degraded", out var dg) && dg.ValueKind == JsonValueKind.True;
        DetailPlanStatus.Text = degraded ? "AI 未能生成方案，已给出模板，可自行编辑后继续生成" : $"已生成 {_detailPlans.Count} 个模块方案";

        // Both branches keep the dialog's edited plans. On OK they are submitted at once. On
        // cancel they remain for a later submission.
        var dialog = new ProductDetailPlanWindow(_detailProductInfo, _detailPlans, degraded) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true) {
            _detailPlans = dialog.Plans;
            SubmitProductDetail();
        } else {
            _detailPlans = dialog.Plans;
        }
        RefreshGenerateButton();
    }

    /// <summary>提交商品详情页生成。</summary>
    internal void SubmitProductDetail()
    {
        // Without a selected capability nothing is sent.
        if (_selectedCap == null) return;
        var extra = new Dictionary<string, object?> {
            ["image_ratio"] = CurrentDetailRatio(),
            ["detail_width"] = _detailWidth,
        };
        var platform = CurrentDetailPlatform();
        if (platform != null) extra["platform"] = platform;
        // 1) 方案页传入顺序的编辑后方案 > 2) 模块列表（按挑选顺序）
        extra["modules"] = _detailPlans.Count > 0
            ? _detailPlans.Select(p => new Dictionary<string, object?> { ["key"] = p.Key, ["visual"] = p.Visual, ["copy"] = p.Copy }).ToList()
            : _detailSelectedModules.Select(k => new Dictionary<string, object?> { ["key"] = k }).ToList();
        // product_info is sent only when the last plan response supplied one.
        if (_detailProductInfo != null) extra["product_info"] = _detailProductInfo;

        // 商品详情页多图入参：第 1 张单独传，其余作为附加参考图
        var first = _styleGarments.Count > 0 ? _styleGarments[0].Bytes : null;
        // The first style garment goes in as the main image and the rest as the extra list. With
        // one garment the list is null, and with none both are null.
        var rest = _styleGarments.Count > 1 ? _styleGarments.Skip(1).Select(g => g.Bytes).ToList() : null;
        var cap = _selectedCap;
        var prompt = PromptBox.Text.Trim();
        var quality = QualityValue("standard");
        // regen starts as null so the lambda can pass itself as its own regenerate action. Every
        // regeneration then repeats the call with the prompt and quality read here, so later
        // prompt edits do not affect it.
        Action? regen = null;
        regen = () => _design.Generate(cap, prompt, first, null,
            garmentImages: rest,
            quality: quality, count: 1, extraParams: extra,
            regenerateAction: regen!);
        // The first submission uses the same arguments that regen repeats.
        _design.Generate(cap, prompt, first, null, garmentImages: rest,
            quality: quality, count: 1, extraParams: extra,
            regenerateAction: regen);
    }

    /// <summary>构建"查看拼合长图"按钮（点击弹长图窗）。</summary>
    private FrameworkElement BuildLongImageEntry(string longImageUrl)
    {
        var btn = new Button {
            Content = "查看拼合长图",
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Each click opens a new modal long-image window for the URL given when the button was
        // built.
        btn.Click += (_, _) => new ProductDetailLongImageWindow(longImageUrl) { Owner = Window.GetWindow(this) }.ShowDialog();
        return btn;
    }

    /// <summary>图片画布服务——通过主窗口注入，供画布工具「发送到画布」使用。</summary>
    internal CanvasService? CanvasService { get; set; }

    /// <summary>仅画布开关开启时才返回 CanvasService，关闭时完全不出现。</summary>
    private CanvasService? CanvasServiceIfCanvasEnabled => _featureConfig.IsEnabled("tab_canvas") ? CanvasService : null;

    /// <summary>能力编号 → 预设词表（按分组）。</summary>
    private static Dictionary<string, string[]> LexiconPresetsFor(string? capId)
    {
        // A null or unknown capability id gets a new empty dictionary, never null.
        return capId != null && _lexiconPresetsByCapability.TryGetValue(capId, out var p) ? p : new();
    }

    /// <summary>当前能力是否有可编辑的预设词表（根据 _lexiconPresetsByCapability 判断）。</summary>
    private static bool HasLexicon(string? capId)
    {
        return capId != null && _lexiconPresetsByCapability.ContainsKey(capId);
    }

    private static string LexiconCustomKey(string capId)
    {
        // visual_merchandising keeps its own fixed key. Any other id is stored under
        // "lexicon_custom_" followed by the id.
        return capId == "visual_merchandising" ? "vm_lexicon_custom" : "lexicon_custom_" + capId;
    }

    /// <summary>
    /// A missing resource, or one that is not a SolidColorBrush, gives a transparent brush instead
    /// of null.
    /// </summary>
    private static SolidColorBrush Br(string key)
        => Application.Current.Resources[key] as SolidColorBrush ?? new SolidColorBrush(Colors.Transparent);

    // ---------- 商品详情页工具 ----------
    private readonly List<string> _detailSelectedModules = [];
    /// <summary>
    /// Holds the ratio used when RatioCombo has no usable Tag, and defaultRatio from the config
    /// replaces it.
    /// </summary>
    private string _detailRatio = "3:4";
    private List<DetailModulePlan> _detailPlans = [];
    private readonly Dictionary<string, DesignTemplatesState> _templateStates = [];
    private string _selectedTemplateKey = "";
    private Dictionary<string, string> _templateValues = [];
    private readonly HashSet<string> _templateInflight = [];
    // 多图能力（视频参考图序列、虚拟试衣多件服饰）：已加入的参考图
    private readonly List<byte[]> _videoRefImages = [];
    private List<UIElement> _inputPanelOriginalOrder = [];
    private readonly List<byte[]> _vmGarments = [];
    // 穿搭 N 件服装（最多 _styleMaxGarments 件）
    private readonly List<StyleGarmentItem> _styleGarments = [];
    /// <summary>
    /// This default applies until another value is set.
    /// </summary>
    private int _styleMaxGarments = 4;   // 默认上限
    // 配饰
    private readonly List<StyleGarmentItem> _accessories = [];
    // 素材合成：源图（要融合的图）
    private readonly List<byte[]> _sources = [];
    private string _swapMode = "face_only"; // 素材合成交换模式
    private readonly Stack<System.Windows.Ink.Stroke> _maskRedoStack = [];
    // 设计中心 tab 子开关
    private FeatureConfig _featureConfig = FeatureConfig.Default;
    private readonly Dictionary<string, FrameworkElement> _groupHeaders = [];
    /// <summary>
    /// Written by LoadVmLexiconCustom. SaveVmLexiconCustom uses it to pick the key to write back,
    /// and does nothing while it is empty.
    /// </summary>
    private string _lexiconLoadedForCap = "";  // 当前词表面板对应的能力编号（切换时重建）
    private Dictionary<string, List<string>> _vmLexiconCustom = [];
    private readonly List<VoiceItem> _selectedVoices = [];
    private readonly List<(string Url, string FileName)> _audioRefs = [];
    private IReadOnlyList<AudioWord> _currentWords = [];
    private readonly List<TextBlock> _wordBlocks = new();
    private int _lastHighlightIndex = -1;
    private readonly List<TextBlock> _headerLabels = new();
    private int _qualityIndex = 1;
    private readonly List<TextBlock> _countLabels = new();
    private readonly List<TextBlock> _extractionModeLabels = new();
    private readonly List<Border> _capCards = [];
    private readonly List<Border> _sectionDividers = [];
    private readonly HashSet<string> _feedFadedIds = [];
    private readonly HashSet<string> _expandedSubtitleTaskIds = [];
    private readonly HashSet<string> _feedScenes = [];

    /// <summary>懒加载的图片。</summary>
    private readonly List<LazyImg> _lazyImages = [];

    public DesignCenterControl(DesignService design)
    {
        _design = design;
        InitializeComponent();
        // The input panel's child order is captured before any capability is selected.
        _inputPanelOriginalOrder = [.. InputPanelHost.Children.Cast<UIElement>()];
        BuildCountSegmented();
        BuildExtractionModeSegmented();
        BuildCapabilityList();
        BuildGroupJumpBar();
        // The first capability is selected once the lists and segmented controls above exist.
        SelectCapability(DesignCapability.All.First());
        _design.PropertyChanged += OnDesignServiceChanged;
        // The theme refresh is queued on the control's dispatcher rather than run inside the
        // event.
        ThemeManager.Shared.DarkModeChanged += _ =>
            Dispatcher.InvokeAsync(RefreshThemeColors);
        Unloaded += (_, _) => _design.PropertyChanged -= OnDesignServiceChanged;
        // 结果图/视频可拖出 URL
        AttachUrlDragSource(OutputImage);
        AttachUrlDragSource(OutputVideo);
        GenerateTooltip.CustomPopupPlacementCallback = PlaceGenerateTooltip;
        // 视图选择变动 → 刷新生成按钮
        MultiViewPicker.ViewsChanged += (_, _) => RefreshGenerateButton();
        // Loaded：重绑 design.PropertyChanged（Unloaded↔Loaded 循环后恢复订阅），并强制重刷一次输入区边框颜色；
        // 若 _selectedCap 仍为 null → 再选一次默认能力。
        Loaded += (_, _) =>
        {
            // Removing before adding keeps one subscription. The constructor has already
            // subscribed, and Unloaded removes it on every unload.
            _design.PropertyChanged -= OnDesignServiceChanged;
            _design.PropertyChanged += OnDesignServiceChanged;
            RefreshInputBorderColors();
            if (_selectedCap == null) SelectCapability(DesignCapability.All.First());
            // Every load switches the design service away from history.
            _design.ShowingHistory = false;
            // 非活动页能力：切回来时恢复标准布局
            if ((_selectedCap != null) && _selectedCap.Id != "activity_banner") SetStandardColumnsVisible(true);
            UpdateOutputCanvas();
        };
    }

    private void LoadVmLexiconCustom(string capId)
    {
        // Preset groups are read first so every group ends up with a list.
        var preset = LexiconPresetsFor(capId);
        try
        {
            // When presets have groups A and B but the stored value has only A, B is added as an
            // empty list.
            _vmLexiconCustom = _design.Config.Get<Dictionary<string, List<string>>>(LexiconCustomKey(capId))
                               ?? new Dictionary<string, List<string>>();
            // 预设可能新增了分组 → 补齐缺失的空列表，避免对缺失分组索引时 KeyNotFoundException
            foreach (var g in preset.Keys)
                if (!_vmLexiconCustom.ContainsKey(g)) _vmLexiconCustom[g] = [];
        }
        catch
        {
            // If reading the stored words throws, every preset group starts over with an empty
            // list.
            _vmLexiconCustom = [];
            foreach (var g in preset.Keys) _vmLexiconCustom[g] = [];
        }
        // The capability id is recorded so SaveVmLexiconCustom writes to the same key.
        _lexiconLoadedForCap = capId;
    }

    private void SaveVmLexiconCustom()
    {
        // Nothing is saved before a lexicon has been loaded for some capability.
        if (string.IsNullOrEmpty(_lexiconLoadedForCap)) return;
        try
        {
            _design.Config.Set(LexiconCustomKey(_lexiconLoadedForCap), _vmLexiconCustom);
        }
        catch (Exception) { }
    }

    /// <summary>给元素绑定"可拖出 URL"事件：按下只记起点，MouseMove 超过拖动阈值才开始拖拽。</summary>
    private void AttachUrlDragSource(UIElement el) => AttachUrlDragSource(el, () => _lastOutputUrl);

    /// <summary>可拖出 URL，URL 由 getter 提供。</summary>
    private void AttachUrlDragSource(UIElement el, Func<string?> urlGetter)
    {
        el.PreviewMouseLeftButtonDown += (_, ev) =>
        {
            // The start point is taken relative to the control so later MouseMove positions can be
            // compared to it.
            _dragStart = ev.GetPosition(this);
            _dragTracking = true;
        };
        // Releasing the button ends tracking, so a plain click never turns into a drag.
        el.PreviewMouseLeftButtonUp += (_, _) => _dragTracking = false;
        el.MouseMove += (s, ev) =>
        {
            // Movement counts only while tracking and while the left button is still down.
            if (!_dragTracking || ev.LeftButton != MouseButtonState.Pressed) return;
            var p = ev.GetPosition(this);
            // A drag starts only once movement reaches the system drag distance on at least one
            // axis.
            if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var url = urlGetter();
            // Without a URL tracking stays on, so later moves in the same press check again.
            if (string.IsNullOrEmpty(url)) return;
            // Tracking is cleared before DoDragDrop so the same press starts only one drag.
            _dragTracking = false;
            var dataObj = new DataObject();
            // The URL goes out as Unicode text, and only a copy is offered to the drop target.
            dataObj.SetData(DataFormats.UnicodeText, url);
            try { DragDrop.DoDragDrop((DependencyObject)s, dataObj, DragDropEffects.Copy); }
            catch { }
        };
    }
}
