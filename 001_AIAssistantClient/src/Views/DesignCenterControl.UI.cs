/*
 * Builds and refreshes the design panel's template section and several of its input controls, and
 * loads images from the goods library or from disk as JPEG bytes. RenderTemplatePanel reads the
 * selected capability's template state and rebuilds the cover cards and parameter fields. Edits in
 * those fields go into _templateValues, which ApplyTemplateExtra later copies into the submit
 * extras. Prompt and colour edits call RefreshGenerateButton, so the generate button's enabled
 * state follows each change. Navigation helpers look up a capability id in DesignCapability.All,
 * pass the input URL to _design.NavigateNextStep and then call SelectCapability, while image
 * downloads run off the UI thread and touch controls only through Dispatcher.InvokeAsync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using AIAssistantClient.Helpers;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl
{
    /// <summary>
    /// The panel shows only when the selected capability supports templates and its state is not
    /// Idle. A Loaded state also needs at least one template: Loaded with zero templates hides the
    /// panel, while Loading or Failed shows it with the status row.
    /// </summary>
    private void RenderTemplatePanel()
    {
        if (TemplatePanel == null)
        {
            return; // 避开渲染顺序/静默失败
        }

        var cap = _selectedCap;
        if (cap == null || !CapabilitySupportsTemplates(cap))
        {
            TemplatePanel.Visibility = Visibility.Collapsed;
            return;
        }

        var tState = TemplateState(cap.Id);
        // For Loaded, the inner conditional requires Count > 0. Any other non-Idle status
        // (Loading, Failed) evaluates to true.
        bool show = tState.Status != DesignTemplatesStatus.Idle
                    && (tState.Status == DesignTemplatesStatus.Loaded ? tState.Templates.Count > 0 : true);
        TemplatePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Runs before the early return, so the section chrome is updated even when the panel is
        // hidden.
        RefreshSectionChrome(); // 模板加载状态变化会改变 SECTION 07 的跳过判定
        if (!show)
        {
            return;
        }

        // The status row appears for both Loading and Failed. The retry button appears only for
        // Failed.
        TemplateStatusRow.Visibility = (tState.Status == DesignTemplatesStatus.Loading
                                         || tState.Status == DesignTemplatesStatus.Failed)
            ? Visibility.Visible : Visibility.Collapsed;
        TemplateRetryBtn.Visibility = tState.Status == DesignTemplatesStatus.Failed
            ? Visibility.Visible : Visibility.Collapsed;
        TemplateStatusText.Text = tState.Status switch
        {
            DesignTemplatesStatus.Loading => "模板加载中…",
            DesignTemplatesStatus.Failed => $"模板加载失败：{tState.FailReason}",
            _ => ""
        };
        TemplateStatusText.Foreground = tState.Status == DesignTemplatesStatus.Failed
            ? new SolidColorBrush(Color.FromRgb(0xE5, 0x40, 0x3A))
            : (Brush)FindResource("TextSecondaryBrush");

        TemplateCardsScroll.Visibility = tState.Status == DesignTemplatesStatus.Loaded
            ? Visibility.Visible : Visibility.Collapsed;
        // Cards are cleared and rebuilt on every render, so the selected highlight always reflects
        // _selectedTemplateKey at this moment.
        TemplateCardsHost.Children.Clear();
        if (tState.Status == DesignTemplatesStatus.Loaded)
        {
            foreach (var tpl in tState.Templates)
            {
                TemplateCardsHost.Children.Add(BuildTemplateCard(tpl)); // 封面网格
            }
        }

        // Parameter fields are rebuilt from CurrentTemplate in every visible state. The block text
        // then shows TemplateBlockReason, or is collapsed when that reason is null.
        BuildTemplateParamFields();
        var block = TemplateBlockReason;
        TemplateBlockText.Text = block ?? "";
        TemplateBlockText.Visibility = block == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Each card is an 88x132 cover with a name and a one-liner trimmed to 88 wide, inside a
    /// 96-wide stack. The selected card gets a 1.5 border instead of 1. Templates not usable on
    /// this client are drawn at 0.4 opacity with a No cursor, and their tooltip lists
    /// DroppedParamKeys. The click handler is attached to every card either way.
    /// </summary>
    private UIElement BuildTemplateCard(DesignTemplate t)
    {
        bool selected = t.Key == _selectedTemplateKey;
        var img = new System.Windows.Controls.Image
        {
            Width = 88,
            Height = 132,
            Stretch = Stretch.UniformToFill
        };
        // An empty cover URL leaves the border's background showing. new Uri throws on a relative
        // or malformed string, and the catch then leaves the cover blank.
        if (!string.IsNullOrEmpty(t.CoverUrl))
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(t.CoverUrl);
                bmp.EndInit();
                img.Source = bmp; // BitmapImage.UriSource 异步下载/缓存
            }
            catch
            {
                // 封面加载失败静默留白
            }
        }

        var nameText = new TextBlock
        {
            Text = t.DisplayName,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 88,
            Foreground = (Brush)FindResource("TextPrimaryBrush")
        };
        var descText = new TextBlock
        {
            Text = t.OneLiner,
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 88,
            Foreground = (Brush)FindResource("TextSecondaryBrush")
        };
        var imgBorder = new Border
        {
            Width = 88,
            Height = 132,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xF4, 0xF8)),
            Child = img
        };
        var innerStack = new StackPanel
        {
            Width = 96
        };
        innerStack.Children.Add(imgBorder);
        innerStack.Children.Add(nameText);
        innerStack.Children.Add(descText);
        var outerBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            BorderBrush = new SolidColorBrush(selected
                ? Color.FromRgb(0x41, 0x76, 0xE6)
                : Color.FromRgb(0xE2, 0xE8, 0xF0)),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 8, 0),
            Background = Brushes.Transparent,
            Child = innerStack,
            Cursor = t.IsUsableOnThisClient ? Cursors.Hand : Cursors.No,
            Opacity = t.IsUsableOnThisClient ? 1.0 : 0.4,
            ToolTip = t.IsUsableOnThisClient
                ? t.OneLiner
                : $"本端还不支持这个模板的参数：{string.Join("、", t.DroppedParamKeys)}"
        };
        // The lambda captures this card's template, so each card selects its own template.
        outerBorder.MouseLeftButtonUp += (_, _) => SelectDesignTemplate(t);
        return outerBorder;
    }

    /// <summary>
    /// Creates one labelled field per parameter of CurrentTemplate, prefilled from _templateValues
    /// by param.Key. An "enum" parameter with at least one option becomes a ComboBox. Anything
    /// else, including an "enum" with no options, becomes a TextBox.
    /// </summary>
    private void BuildTemplateParamFields()
    {
        TemplateParamHost.Children.Clear();
        var t = CurrentTemplate;
        if (t == null || t.Params.Count == 0)
        {
            return;
        }
        foreach (var param in t.Params)
        {
            var label = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 4), Foreground = (Brush)FindResource("DesignFieldTitleBrush") };
            label.Inlines.Add(new Run(param.Label));
            if (param.Required)
            {
                label.Inlines.Add(new Run("  必填") { Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x40, 0x3A)) });
            }
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(label);
            if (param.Control == "enum" && param.Options.Count > 0)
            {
                var combo = new ComboBox { FontSize = 11 };
                foreach (var opt in param.Options)
                {
                    combo.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt.Value });
                }
                string cur = _templateValues.TryGetValue(param.Key, out var v) ? v : "";
                // FindIndex returns -1 when the stored value matches no option, leaving nothing
                // selected. For example, cur = "" with option values "a" and "b" gives -1.
                combo.SelectedIndex = param.Options.ToList().FindIndex(o => o.Value == cur);
                string key = param.Key;
                // SelectedIndex is set before this handler is attached, so the initial
                // preselection neither writes back nor refreshes the generate button.
                combo.SelectionChanged += (_, _) =>
                {
                    if (combo.SelectedItem is ComboBoxItem item && item.Tag is string val)
                    {
                        _templateValues[key] = val;
                        RefreshTemplateBlockText();
                    }
                };
                stack.Children.Add(combo);
            }
            else
            {
                var box = new TextBox { FontSize = 11, Padding = new Thickness(6, 4, 6, 4) };
                // The text is likewise assigned before TextChanged is subscribed, so prefilling
                // does not write back into _templateValues.
                box.Text = _templateValues.TryGetValue(param.Key, out var v) ? v : "";
                string key = param.Key;
                box.TextChanged += (_, _) =>
                {
                    // Each edit stores the raw text, so clearing the box leaves the key present
                    // with an empty string.
                    _templateValues[key] = box.Text;
                    RefreshTemplateBlockText();
                };
                stack.Children.Add(box);
            }
            TemplateParamHost.Children.Add(stack);
        }
    }

    private void RefreshTemplateBlockText()
    {
        // 必填块会改变生成按钮可用性 — 直接复用统一判定
        RefreshGenerateButton();
    }

    /// <summary>
    /// Writes template_key and template_params (from DesignTemplates.SubmitValues) into the
    /// caller's dictionary, overwriting any existing keys. With no current template the dictionary
    /// is left untouched.
    /// </summary>
    private void ApplyTemplateExtra(Dictionary<string, object?> extra)
    {
        var t = CurrentTemplate;
        if (t == null)
        {
            return;
        }
        extra["template_key"] = t.Key;
        extra["template_params"] = DesignTemplates.SubmitValues(t, _templateValues);
    }

    /// <summary>
    /// Each key is applied only when present with the expected type. Missing keys leave their
    /// control as it is.
    /// </summary>
    private void RestorePendingExtraParams(Dictionary<string, object?> p)
    {
        // 还原工具参数（与 LoadHistoryParams 同步思路）
        if (p.TryGetString("garment_type") is { } g)
        {
            // An unrecognised garment type keeps the current index.
            GarmentTypeCombo.SelectedIndex = g switch
            {
                "top" => 0,
                "bottom" => 1,
                "dress" => 2,
                _ => GarmentTypeCombo.SelectedIndex
            };
        }
        if (p.TryGetString("extraction_mode") is { } mode)
        {
            // Any mode other than "print" selects index 0.
            SetExtractionModeIndex(mode == "print" ? 1 : 0);
        }
        if (p.TryGetBool("smart_cutout") is { } cut)
        {
            SmartCutoutCheck.IsChecked = cut;
        }
        if (p.TryGetDouble("slider_value") is { } sv)
        {
            CapSlider.Value = sv;
        }
        if (p.TryGetString("color_hex") is { } hex && !string.IsNullOrEmpty(hex))
        {
            ColorHexBox.Text = hex.TrimStart('#');
        }
        if (p.TryGetString("quality") is { } quality)
        {
            // "hd", "4K" and "2K" select index 2, "original" selects 0, and any other string
            // selects 1. For example, "1K" gives index 1.
            QualityCombo.SelectedIndex = quality == "hd" || quality == "4K" || quality == "2K" ? 2 : quality == "original" ? 0 : 1;
        }
        if (p.TryGetString("superres_tier") is { } tier)
        {
            // Matches the tier against each ComboBoxItem's Tag string. With no match, the current
            // selection is kept.
            foreach (var item in SuperresTierCombo.Items)
            {
                if (item is ComboBoxItem ci && (ci.Tag as string) == tier)
                {
                    SuperresTierCombo.SelectedItem = ci;
                    break;
                }
            }
        }
        if (p.TryGetString("size") is { } size)
        {
            foreach (var item in SizeCombo.Items)
            {
                if (item is ComboBoxItem ci && (ci.Tag as string) == size)
                {
                    SizeCombo.SelectedItem = ci;
                    break;
                }
            }
        }
        if (p.TryGetString("image_ratio") is { } ratio)
        {
            foreach (var item in RatioCombo.Items)
            {
                if (item is ComboBoxItem ci && (ci.Tag as string) == ratio)
                {
                    RatioCombo.SelectedItem = ci;
                    break;
                }
            }
        }
        if (p.TryGetInt("count") is { } count)
        {
            // count is treated as 1-based and clamped into the option range. With 4 options, count
            // 9 gives index 3 and count 0 gives index 0. With no options the index is 0.
            SetCountIndex(Math.Clamp(count - 1, 0, Math.Max(0, _countOptions.Length - 1)));
        }
    }

    /// <summary>
    /// Casts Content to Grid and toggles every direct child whose Grid.Column is between 2 and 6
    /// inclusive, except the ActivityBannerHost. Only the starting column is checked, so a child in
    /// column 0 or 1 that spans into this range is left alone.
    /// </summary>
    private void SetStandardColumnsVisible(bool visible)
    {
        var grid = (System.Windows.Controls.Grid)Content;
        var vis = visible ? Visibility.Visible : Visibility.Collapsed;
        for (int col = 2; col <= 6; col++)
        {
            foreach (UIElement child in grid.Children)
            {
                if (System.Windows.Controls.Grid.GetColumn(child) == col)
                {
                    // ActivityBannerHost 是活动横幅独立入口，始终保留可见，不受画布全屏影响
                    if (child is ContentControl cc && cc.Name == "ActivityBannerHost")
                    {
                        continue;
                    }
                    child.Visibility = vis;
                }
            }
        }
    }

    /// <summary>
    /// Creates one clickable swatch per DefaultColorSwatches entry. Clicking one writes its hex
    /// without the leading '#' into ColorHexBox, which fires ColorHexBox_TextChanged.
    /// ColorConverter throws if an entry does not parse.
    /// </summary>
    private void BuildColorSwatches()
    {
        ColorSwatchPanel.Children.Clear();
        foreach (var hex in DefaultColorSwatches)
        {
            var swatch = new Border
            {
                Height = 28,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(3),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                Cursor = Cursors.Hand,
                Tag = hex
            };
            swatch.MouseLeftButtonDown += (s, _) =>
            {
                var b = (Border)s;
                // Tag holds the entry's hex string exactly as given in DefaultColorSwatches.
                var clr = (string)b.Tag;
                ColorHexBox.Text = clr.TrimStart('#');
            };
            ColorSwatchPanel.Children.Add(swatch);
        }
        // 默认选中第一个色块：普通生图能力「必须选纯色背景目标色」
        // — 不预填则生成按钮永远灰、用户无从下手。
        ColorHexBox.Text = "FF6B6B";
    }

    /// <summary>
    /// Only input exactly 6 characters long after trimming is parsed. For example, "FF6B6" leaves
    /// the preview unchanged. RefreshGenerateButton runs whether or not the value parsed.
    /// </summary>
    private void ColorHexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hex = ColorHexBox.Text.Trim();
        // 6 位合法 HEX → 联动预览条与输入框左侧色点（选中色同步到输入框左侧色点，
        // 与点色块「直接给输入框回填 HEX」等效）。非法输入停在原色，不报错打断用户。
        if (hex.Length == 6)
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString("#" + hex)!;
                ColorPreview.Background = new SolidColorBrush(c);
            }
            catch
            {
                // 非法 HEX 忽略
            }
        }
        RefreshGenerateButton();
    }

    private void PromptBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // 指令输入即刷新生成按钮可用性（「输入指令后便是启用态」）—
        // 覆盖生图/海报/换色/虚拟试穿等指令输入框，不止参考图文生。
        RefreshGenerateButton();

        // @ mention popup — 只在「当前能力确实用得到参考图」时触发（风格参考图文生 / 文生图·海报设计），
        // 不过这些视图里本来就按能力开关 RefPromptLabel/PromptBoxArea，所以仅作用户输入层的早期保护
        var capId = _selectedCap?.Id;
        // The mention popup logic applies only to these two capability ids. Other capabilities
        // skip straight to the counter.
        if (capId == "text_to_image" || capId == "poster_design")
        {
            // Opens the popup only when the text ends with '@' and at least one style garment
            // exists. In every other case an already created popup is closed.
            if (PromptBox.Text.EndsWith("@") && _styleGarments.Count > 0)
            {
                ShowRefMentionPopup();
            }
            else if (RefMentionPopup != null) // ShowRefMentionPopup 里 lazy 创建，避免未 build 时空引用
            {
                RefMentionPopup.IsOpen = false;
            }
        }

        // Text.Length counts UTF-16 code units, so the counter is based on that count and not on
        // visible characters.
        PromptCountText.Text = $"{PromptBox.Text.Length}/1000"; // 生图塔顶状态：指令字数（服务端上限 1000）
        var cap = _selectedCap;
        if (cap != null)
        {
            // For capabilities that need a prompt, or for virtual_tryon, the optimize button
            // follows whether the prompt has non-whitespace text. Music capabilities and
            // color_change return first, so this handler does not change the button.
            if (cap.NeedsPrompt || cap.Id == "virtual_tryon")
            {
                // 视频/音频路径禁用 prompt 优化（扣同一 point 但跳过后端，浪费 points）
                if (cap.IsMusicCapability || cap.Id == "color_change")
                {
                    return; // BtnOptimizePrompt 保持 IsEnabled=false（XAML 默认）
                }
                BtnOptimizePrompt.IsEnabled = !string.IsNullOrWhiteSpace(PromptBox.Text);
            }
        }
    }

    /// <summary>
    /// _isOptimizingPrompt blocks a second click while the request is awaited. The finally block
    /// restores the label and re-enables the button even if OptimizePromptAsync throws.
    /// </summary>
    private async void BtnOptimizePrompt_Click(object sender, RoutedEventArgs e)
    {
        if (_isOptimizingPrompt || _selectedCap == null)
        {
            return;
        }
        var prompt = PromptBox.Text.Trim();
        if (string.IsNullOrEmpty(prompt))
        {
            return;
        }

        _isOptimizingPrompt = true;
        BtnOptimizePromptText.Text = "AI 优化中";
        BtnOptimizePrompt.IsEnabled = false;
        try
        {
            var optimized = await _design.OptimizePromptAsync(_selectedCap.Id, prompt);
            // A null or empty result keeps the user's prompt. Assigning a new prompt raises
            // PromptBox_TextChanged, which updates the counter and buttons.
            if (!string.IsNullOrEmpty(optimized))
            {
                PromptBox.Text = optimized;
            }
        }
        finally
        {
            _isOptimizingPrompt = false;
            BtnOptimizePromptText.Text = "AI 优化";
            BtnOptimizePrompt.IsEnabled = true;
        }
    }

    // 预看图片后的「下一步」快捷入口：直接预加载输入图 + 切能力（不触发执行）
    private void PreviewQuickAction(string capId, string? inputUrl)
    {
        // An unknown capability id does nothing, including no NavigateNextStep call.
        var cap = DesignCapability.All.FirstOrDefault(c => c.Id == capId);
        if (cap == null)
        {
            return;
        }
        Dictionary<string, object?>? extra = null;
        if (!string.IsNullOrEmpty(inputUrl))
        {
            // 带上本图在源能力（预览来源 tag）下的分辨率选择（如超分 fast→level=2000），
            // 否则进入目标能力后表单还原不到该值会静默降级。按 OutputUrl / 多图 inputUrl 任一匹配。
            var srcRecord = _design.HistoryItems.FirstOrDefault(x => x.CapabilityId == capId
                && (x.OutputUrl == inputUrl || (x.OutputUrls is { } urls && urls.Contains(inputUrl))));
            // With no matching record, Resolution is null, so no extra parameters are passed on.
            extra = BuildResolutionExtraParams(capId, srcRecord?.Resolution);
        }
        // NavigateNextStep runs before SelectCapability, so the step data is in place by the time
        // the capability switches.
        _design.NavigateNextStep(capId, inputUrl, extra);
        SelectCapability(cap);
    }

    // Resolution 字符串 → 目标能力的 UI 参数（批量/示例串联：canvas.onRun 走 executeAtom，
    // 靠 history.requestParams；这里让「下一步」按钮也用上首选分辨率而非适配器默认值 —
    // 优先/关键体验，见 site 的 run.tsx「激活优先」）。解析失败返回 null（保留能力默认）。
    // 与 ParamBlocks.restoreParamsFromState 的 UI→Resolution 映射对称还原（测试 ParamBlocksTests.RestoreParamsFromState_*）。
    private static Dictionary<string, object?>? BuildResolutionExtraParams(string capId, string? resolution)
    {
        if (string.IsNullOrEmpty(resolution))
        {
            return null;
        }
        var p = new Dictionary<string, object?>();
        switch (capId)
        {
            case "image_superres": p["superres_tier"] = resolution; break;
            case "image_outpainting": p["image_ratio"] = resolution; break;
            case "smart_resize": p["size"] = resolution.Replace('×', 'x'); break;
            default: p["quality"] = resolution; break; // image_quality_enhance / local_serve
        }
        return p;
    }

    // 热门模板 chip：职责=跳到指定能力（未选中才 skip form state — state-namespace 修复），与关于/帮助 tab 的「使用此示例」同机制。
    public void NavigateTo(string capabilityId)
    {
        if (string.IsNullOrEmpty(capabilityId))
        {
            return;
        }
        var cap = DesignCapability.All.FirstOrDefault(c => c.Id == capabilityId);
        if (cap == null)
        {
            return;
        }
        SelectCapability(cap);
    }

    private void NextStepBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }
        // Tag must hold a (string, string) tuple with the target capability id and the input URL,
        // as set by whoever built the button.
        var (targetId, inputUrl) = ((string, string))btn.Tag;
        // 输入图取“放大预览当前真正展示的那张”（调用方动态决策）：
        // 岁月复刻扩展输出取 Fidelity 档；画质增强/美化取最佳档多图里手选的那张
        // （OutputUrl 才是用户点分享/查看的图）。先解析、再预加载/切换，确保无回退
        var cap = DesignCapability.All.FirstOrDefault(c => c.Id == targetId);
        if (cap == null)
        {
            return;
        }
        // Passes null extras, so no source resolution is carried over, unlike PreviewQuickAction.
        _design.NavigateNextStep(targetId, inputUrl, null);
        SelectCapability(cap);
    }

    /// <summary>
    /// The picker is modal; the image is loaded only after OK with a non-empty URL.
    /// </summary>
    private void BtnImage1GoodsLibrary_Click(object sender, RoutedEventArgs e)
    {
        var picker = new GoodsPickerWindow(_design.Api)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedPicUrl))
        {
            LoadImageFromUrl(picker.SelectedPicUrl);
        }
    }

    /// <summary>
    /// After OK, downloads the chosen picture on the thread pool and decodes it on the dispatcher.
    /// A decode failure returns without changing the reference image, and download errors are
    /// swallowed. When ConvertToJpeg returns null, the raw bytes are stored instead.
    /// </summary>
    private void BtnRefImageGoodsLibrary_Click(object sender, RoutedEventArgs e)
    {
        var picker = new GoodsPickerWindow(_design.Api)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() == true)
        {
            if (!string.IsNullOrEmpty(picker.SelectedPicUrl))
            {
                Task.Run(async () =>
                {
                    try
                    {
                        // 用 SharedHttpClient（一次性 HttpClient 反模式改造）
                        var bytes = await SharedHttpClient.GetByteArrayAsync(picker.SelectedPicUrl!);
                        Dispatcher.InvokeAsync(() =>
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            // With BitmapCacheOption.OnLoad the image is read fully during
                            // EndInit, so disposing the stream afterwards leaves the bitmap
                            // usable.
                            using (var ms = new System.IO.MemoryStream(bytes))
                            {
                                bitmap.StreamSource = ms;
                                try { bitmap.EndInit(); } catch { return; }
                            }
                            var jpeg = ConvertToJpeg(bitmap, 1024);
                            _referenceImageJpeg = jpeg ?? bytes;
                            RefImagePreview.Source = bitmap;
                            RefImagePlaceholder.Visibility = Visibility.Collapsed;
                            RefImagePreviewZone.Visibility = Visibility.Visible;
                            UpdateVmRefCount();
                            RefreshGenerateButton();
                        });
                    }
                    catch
                    {
                    }
                });
            }
        }
    }

    // 参考图支持从商品库选用（此前只能上传）。
    // 选图经 Task+InvokeAsync，避免直接 .Result 死等阻塞 UI 线程（部分商品库资源只有线上图）。
    private void BtnImage2GoodsLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same download-then-dispatch path as the reference image, but fills _image2Jpeg
        // and the second preview slot. The counter shows "1/1" because only one image is held
        // there.
        var picker = new GoodsPickerWindow(_design.Api)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedPicUrl))
        {
            Task.Run(async () =>
            {
                try
                {
                    var bytes = await SharedHttpClient.GetByteArrayAsync(picker.SelectedPicUrl!);
                    Dispatcher.InvokeAsync(() =>
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        using (var ms = new MemoryStream(bytes))
                        {
                            bitmap.StreamSource = ms;
                            try { bitmap.EndInit(); } catch { return; }
                        }
                        var jpeg = ConvertToJpeg(bitmap, 1024);
                        _image2Jpeg = jpeg ?? bytes;
                        Image2Preview.Source = bitmap;
                        Image2Placeholder.Visibility = Visibility.Collapsed;
                        Image2PreviewBox.Visibility = Visibility.Visible;
                        Image2CountText.Text = "1/1"; // 单参考图约束
                        RefreshGenerateButton();
                    });
                }
                catch
                {
                }
            });
        }
    }

    private void BtnGoodsPicker_Click(object sender, RoutedEventArgs e)
    {
        var picker = new GoodsPickerWindow(_design.Api)
        {
            Owner = Window.GetWindow(this)
        };
        if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedPicUrl))
        {
            LoadImageFromUrl(picker.SelectedPicUrl!);
        }
    }

    /// <summary>
    /// Disables the picker buttons until the download finishes, and every path re-enables them on
    /// the dispatcher. Only non-empty data reaches ApplyImage1Bytes.
    /// </summary>
    private void LoadImageFromUrl(string url)
    {
        // 商品库选图同样强制转 JPEG
        PickerButtonsPanel.IsEnabled = false;
        _ = Task.Run(async () =>
        {
            try
            {
                var jpegData = await DownloadJpegAsync(url);
                if (jpegData != null && jpegData.Length > 0)
                {
                    Dispatcher.InvokeAsync(() => { ApplyImage1Bytes(jpegData); PickerButtonsPanel.IsEnabled = true; });
                }
                else
                {
                    Dispatcher.InvokeAsync(() => { PickerButtonsPanel.IsEnabled = true; });
                }
            }
            catch
            {
                Dispatcher.InvokeAsync(() => { PickerButtonsPanel.IsEnabled = true; });
            }
        });
    }

    /// <summary>
    /// Returns null on an empty download or any exception. Otherwise it decodes the bytes and
    /// returns ConvertToJpeg's output for 1024, falling back to the original bytes when that
    /// returns null. LoadImageFromUrl calls it inside Task.Run, so this decoding happens off the UI
    /// thread.
    /// </summary>
    private async Task<byte[]?> DownloadJpegAsync(string url)
    {
        try
        {
            var bytes = await SharedHttpClient.GetByteArrayAsync(url);
            if (bytes.Length == 0)
            {
                return null;
            }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return ConvertToJpeg(bitmap, 1024) ?? bytes;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the same decode-and-convert path for a file on disk. It returns null if reading or
    /// decoding throws.
    /// </summary>
    private static byte[]? LoadFileAsJpeg(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return ConvertToJpeg(bitmap, 1024) ?? bytes;
        }
        catch
        {
            return null;
        }
    }
}
