/*
 * Builds the WPF input controls for a skill's parameter panel and turns what they collect into
 * request arguments and a sentence fragment. Each control reads its current value from
 * _skillParamValues, where a key maps to a list of strings and an empty list means unset. On a
 * user change, the control writes back to that map. Most controls then call BuildSkillParamPanel
 * to rebuild the panel and UpdateSendBtn to refresh the send button, so click handlers rely on
 * values captured when the control was built. VisibleSkillParams filters parameters by their
 * VisibleWhen conditions. SkillPanelMissing, SkillPanelArgs and SkillPanelSentence work only over
 * the visible parameters of _forcedSkillItem.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using AIAssistantClient.Models;
using AIAssistantClient.Services;


namespace AIAssistantClient.Views;

public partial class ChatPanelView : UserControl
{
    // ---- 参数列块的搭建

    /// <summary>
    /// enum·inline：区内平铺（芯片按钮，单选）。
    /// 选中 = 芯片强调配色 + 变粗的字。
    /// 非必填项可再点一次取消，工具提示里写明「再点一次取消」；必填项不能取消。
    /// 芯片套 WrapPanel 是为了选项多时换行而不是撑窗。
    /// </summary>
    private FrameworkElement BuildInlineEnumControl(SceneParam p, IReadOnlyList<SceneParamOption> options)
    {
        // A single-choice enum uses only the first stored value. A missing key or an empty list
        // becomes "", which is treated as no selection.
        var current = _skillParamValues.TryGetValue(p.Key, out var cur) && cur.Count > 0 ? cur[0] : "";
        var wrap = new WrapPanel();
        foreach (var o in options)
        {
            var isOn = current == o.Value;
            var b = new Button                  // 共用「芯片」样式（ChipToggleButtonStyle）
            {
                Style = (Style)FindResource("ChipToggleButtonStyle"),
                Content = new TextBlock
                {
                    Text = o.Label,
                    FontSize = 12,
                    FontWeight = isOn ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = isOn ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TextPrimaryBrush"),
                },
                Padding = new Thickness(11, 4, 11, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Background = isOn ? (Brush)FindResource("AccentLightBrush") : (Brush)FindResource("SurfaceDimBrush"),
                BorderBrush = isOn ? (Brush)FindResource("AccentBrush") : Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = p.Required ? o.Label : o.Label + "（再点一次取消）",
            };
            var key = p.Key;
            var val = o.Value;
            // Snapshot of the selected state at build time. It stays correct because every click
            // rebuilds the panel, and the rebuild creates fresh chips with the new state.
            var isOnSnap = isOn;
            var required = p.Required;
            b.Click += (_, _) =>
            {
                // Clicking the selected chip of an optional parameter clears it to an empty list.
                // Clicking the selected chip of a required one just stores the same value again.
                // Clicking any other chip replaces the value, so ["a"] becomes ["b"].
                _skillParamValues[key] = isOnSnap && !required ? [] : [val];
                // The rebuild re-renders the chip highlighting and re-evaluates which dependent
                // parameters are visible.
                BuildSkillParamPanel();
                UpdateSendBtn();
            };
            wrap.Children.Add(b);
        }
        return wrap;
    }

    /// <summary>
    /// enum·menu：ComboBox（下拉）。首项是 <c>Required ? "请选择" : "不指定"</c>，
    /// 它的 Tag 是 "" = <c>_skillParamValues[key] = []</c>（没值）。
    /// 选了具体一项就挂上，选首项就摘掉。
    /// 选项变化：<c>_skillParamValues[key] = [Tag]</c> → <c>BuildSkillParamPanel</c>（联动的参数会被重算）。
    /// </summary>
    private FrameworkElement BuildMenuEnumControl(SceneParam p, IReadOnlyList<SceneParamOption> options)
    {
        var box = new ComboBox
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // This placeholder item's empty Tag is the marker for "no value". The selection handler
        // maps it to an empty list.
        box.Items.Add(new ComboBoxItem { Content = p.Required ? "请选择" : "不指定", Tag = "" });
        foreach (var o in options) box.Items.Add(new ComboBoxItem { Content = o.Label, Tag = o.Value });
        var current = _skillParamValues.TryGetValue(p.Key, out var cur) && cur.Count > 0 ? cur[0] : "";
        box.SelectedIndex = 0;                  // 没值：首项选中
        // The search starts at 1 so the placeholder is never matched. If the stored value is not
        // among the options, index 0 stays selected.
        for (var i = 1; i < box.Items.Count; i++)
            if ((box.Items[i] as ComboBoxItem)?.Tag as string == current) { box.SelectedIndex = i; break; }
        var key = p.Key;
        // The handler is attached only after SelectedIndex is set, so the initial selection does
        // not write back or trigger a rebuild.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not ComboBoxItem it) return;
            var val = it.Tag as string ?? "";
            _skillParamValues[key] = !string.IsNullOrEmpty(val) ? [val] : [];
            BuildSkillParamPanel();
            UpdateSendBtn();
        };
        return box;
    }

    /// <summary>
    /// 动态 enum：候选是运行时拉的（存在 _dynamicParamOptions 里）。
    /// 有候选就照常画成 enum 控件，没有就按加载状态显示「加载中…/需登录后选择/暂不可选，可在对话里说」小字。
    /// </summary>
    private FrameworkElement BuildDynamicEnumControl(SceneParam p)
    {
        // When runtime options exist, they are handed to BuildEnumControl in place of the static
        // Options. An empty list counts as having none.
        if (_dynamicParamOptions.TryGetValue(p.Key, out var opts) && opts.Count > 0)
            return BuildEnumControl(p, opts);
        // Any state other than Loading or NeedsLogin falls through to the generic hint.
        var hint = _dynamicOptionsState switch
        {
            DynamicOptionsState.Loading => "加载中…",
            DynamicOptionsState.NeedsLogin => "需登录后选择",
            _ => "暂不可选，可在对话里说",
        };
        return new TextBlock
        {
            Text = hint,
            FontSize = 11,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextTertiaryBrush"),
        };
    }

    /// <summary>
    /// datetime：一行里日期选择器 + 时刻文本框（HH:mm）并排。
    /// 没填时按默认日期显示，整体半透明。
    /// 日期变化时写回值；时刻文本框失焦时校验、写回。
    /// </summary>
    private FrameworkElement BuildDatetimeControl(SceneParam p)
    {
        // 已有值拆成日期 + 时/分；没填：空
        var d = ParsePanelDate(_skillParamValues.TryGetValue(p.Key, out var cur) && cur.Count > 0 ? cur[0] : "");
        // When nothing is stored, the default date is shown at reduced opacity, but nothing is
        // written until the user edits.
        var shown = d ?? DefaultPanelDate();
        var empty = d is null;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var key = p.Key;
        var opacity = empty ? 0.45 : 1;
        var date = new DatePicker
        {
            SelectedDate = shown,
            FontSize = 12,
            Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // 时/分：文本框，失焦校验
        var time = new TextBox
        {
            Text = shown.ToString("HH:mm"),
            FontSize = 12,
            Width = 52,
            Opacity = opacity,
            Margin = new Thickness(5, 0, 0, 0),
            TextAlignment = TextAlignment.Center,
            ToolTip = "时刻（HH:mm）",
        };
        // The date change combines the picked date with the clock text. Unparsable time text falls
        // back to the shown time of day, and a cleared picker falls back to the shown date. Both
        // are serialized by FormatPanelDate.
        date.SelectedDateChanged += (_, _) =>
        {
            var t = ParseClock(time.Text) ?? shown.TimeOfDay;
            _skillParamValues[key] = [ FormatPanelDate(date.SelectedDate ?? shown, t) ];
            BuildSkillParamPanel();
            UpdateSendBtn();
        };
        time.LostFocus += (_, _) =>
        {
            // ApplyPanelTime receives both controls and the build-time fallback, so it can
            // validate the text against the current picker date.
            ApplyPanelTime(date, time, key, shown);
            BuildSkillParamPanel();
            UpdateSendBtn();
        };

        // The date fills the star column 0, and the time box sits in the auto-sized column 1.
        row.Children.Add(date);
        Grid.SetColumn(time, 1);
        row.Children.Add(time);
        return row;
    }

    /// <summary>
    /// time（纯时刻）：一个文本框（HH:mm），失焦时校验；格式不对就恢复原值。
    /// </summary>
    private FrameworkElement BuildTimeControl(SceneParam p)
    {
        var d = ParseClock(_skillParamValues.TryGetValue(p.Key, out var cur) && cur.Count > 0 ? cur[0] : "");
        // An unset time displays as 09:00 faded. It is stored only once the user leaves the box
        // with valid text.
        var shown = d ?? new TimeSpan(9, 0, 0);
        var empty = d is null;
        var key = p.Key;
        var box = new TextBox
        {
            Text = FormatPanelClock(shown),
            FontSize = 12,
            Width = 52,
            Opacity = empty ? 0.45 : 1,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = string.IsNullOrEmpty(p.Placeholder) ? "时刻（HH:mm）" : p.Placeholder,
        };
        void Apply()
        {
            var t = ParseClock(box.Text);
            // Invalid text reverts to the build-time display value and leaves the stored value
            // untouched. There is no rebuild in this case.
            if (t is null) { box.Text = FormatPanelClock(shown); return; }
            _skillParamValues[key] = [ FormatPanelClock(t.Value) ];
            BuildSkillParamPanel();
            UpdateSendBtn();
        }
        // The value is committed only on losing focus, so partial input while typing is never
        // parsed.
        box.LostFocus += (_, _) => Apply();
        return box;
    }

    /// <summary>
    /// multi：多选芯片按钮组（和单选的 inline 平铺同一套样式，只是不互斥、可以多挑）
    /// </summary>
    private FrameworkElement BuildMultiControl(SceneParam p, List<string> selected)
    {
        var wrap = new WrapPanel();
        foreach (var o in p.Options)
        {
            // Membership is tested against the passed-in list. Each chip toggles independently
            // rather than replacing the others.
            var isOn = selected.Contains(o.Value);
            var b = new Button
            {
                Style = (Style)FindResource("ChipToggleButtonStyle"),
                Content = new TextBlock
                {
                    Text = o.Label,
                    FontSize = 12,
                    FontWeight = isOn ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = isOn ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("TextPrimaryBrush"),
                },
                Padding = new Thickness(11, 4, 11, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Background = isOn ? (Brush)FindResource("AccentLightBrush") : (Brush)FindResource("SurfaceDimBrush"),
                BorderBrush = isOn ? (Brush)FindResource("AccentBrush") : Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            var key = p.Key;
            var val = o.Value;
            var isOnSnap = isOn;
            b.Click += (_, _) =>
            {
                // The spread copies the stored list into a new list, so the previous list object
                // is not mutated.
                var list = _skillParamValues.TryGetValue(key, out var c) ? [.. c] : new List<string>();
                // Toggling works like this: with ["a"], clicking "b" gives ["a","b"], then
                // clicking "a" gives ["b"]. Removing the last value leaves an empty list, which
                // means unset.
                if (isOnSnap) list.Remove(val);
                else list.Add(val);
                _skillParamValues[key] = list;
                BuildSkillParamPanel();
                UpdateSendBtn();
            };
            wrap.Children.Add(b);
        }
        return wrap;
    }

    /// <summary>
    /// file：一个选文件按钮（点了开打开文件对话框，有 Accept 时按它过滤类型，工具提示列出支持的类型）。
    /// 已选文件时按钮显示文件名（值形如 <c>@attachment:文件名</c>），旁边带「✕」按钮取消选择。
    /// 选中的文件作为附件挂进 <c>_pendingImages</c>，并记在 <c>_panelFileAttachments</c> 里。
    /// </summary>
    private FrameworkElement BuildFileControl(SceneParam p, List<string> selected)
    {
        var value = selected.Count > 0 ? selected[0] : "";
        // The stored value has the form "@attachment:name". Only the name after the prefix is
        // displayed, and a value without the prefix is shown as is.
        var name = value.StartsWith("@attachment:", StringComparison.Ordinal) ? value.Substring("@attachment:".Length) : value;
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        var b = new Button
        {
            Content = new TextBlock
            {
                Text = string.IsNullOrEmpty(name) ? "📎 选择文件" : "📄 " + name,
                FontSize = 12,
                FontWeight = string.IsNullOrEmpty(name) ? FontWeights.Normal : FontWeights.SemiBold,
                Foreground = string.IsNullOrEmpty(name) ?
                    (Brush)FindResource("TextSecondaryBrush") :
                    (Brush)FindResource("TextPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 220,
            },
            Padding = new Thickness(11, 4, 11, 4),
            BorderThickness = new Thickness(0),
            Background = (Brush)FindResource("SurfaceBrush"),
            Cursor = Cursors.Hand,
        };
        // The tooltip lists the raw Accept entries, joined with " / ".
        if (p.Accept is { Count: > 0 })
            b.ToolTip = "支持 " + string.Join(" / ", p.Accept);
        var key = p.Key;
        b.Click += (_, _) => PickFileForPanelParam(p);
        sp.Children.Add(b);
        if (!string.IsNullOrEmpty(name))
        {
            var clear = new Button
            {
                Content = new TextBlock
                {
                    Text = "✕",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                },
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(4, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "取消选择",
            };
            clear.Click += (_, _) =>
            {
                // Clearing empties the value and calls DropPanelFileAttachment with the key. It
                // refreshes the pending-attachments strip but does not rebuild the panel here.
                _skillParamValues[key] = [];
                DropPanelFileAttachment(key);
                RefreshPendingImagesUI();
            };
            sp.Children.Add(clear);
        }
        return sp;
    }

    private void PickFileForPanelParam(SceneParam p)
    {
        var filter = "所有文件|*.*";
        if (p.Accept is { Count: > 0 } accept)
        {
            // Extensions are normalized to patterns. For example, Accept ["pdf", ".docx"] gives
            // "*.pdf;*.docx", and the filter becomes "Label|*.pdf;*.docx|所有文件|*.*", with the
            // any-file choice kept second.
            var pats = string.Join(";", accept.Select(a => "*" + (a.StartsWith('.') ? a : "." + a)));
            filter = p.Label + "|" + pats + "|所有文件|*.*";
        }
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = filter,
            Title = "选择" + p.Label,
            Multiselect = false,
        };
        // Nothing happens unless the dialog returns true with a file name.
        if (dlg.ShowDialog() == true && dlg.FileName is { } path)
        {
            // Paths that IsSupportedAttachmentPath rejects are ignored without any message.
            if (!IsSupportedAttachmentPath(path)) return;
            try
            {
                // The file is read and copied before the old attachment is dropped. If either step
                // throws, the previously chosen attachment and value stay in place.
                var (bytes, mime, fileName) = ReadAttachmentForModel(path);
                var stored = CopyIntoProjectIfNeeded(path);
                DropPanelFileAttachment(p.Key);
                // The attachment records the stored path returned by CopyIntoProjectIfNeeded, not
                // necessarily the picked path.
                var vm = new PendingImageVm(bytes, mime, fileName, sourcePath: stored);
                _pendingImages.Add(vm);
                // _panelFileAttachments records which pending attachment belongs to this key.
                // DropPanelFileAttachment uses it to replace or clear that attachment.
                _panelFileAttachments[p.Key] = vm;
                _skillParamValues[p.Key] = ["@attachment:" + fileName];
            }
            catch
            {
                // Any failure ends silently, without refreshing or rebuilding.
                return;
            }
            RefreshPendingImagesUI();
            BuildSkillParamPanel();
            UpdateSendBtn();
        }
    }

    /// <summary>
    /// text：单行文本框，内容变化时写回 _skillParamValues（去掉首尾空白，空就清掉）。
    /// </summary>
    private FrameworkElement BuildTextControl(SceneParam p, List<string> selected)
    {
        var box = new TextBox
        {
            Text = selected.Count > 0 ? selected[0] : "",
            FontSize = 12,
            Tag = p.Placeholder,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        if (!string.IsNullOrEmpty(p.Placeholder))
            box.ToolTip = p.Placeholder;
        var key = p.Key;
        // Text is written on every change, trimmed, and whitespace-only text clears the value.
        // Unlike the other controls, this only updates the send button and does not rebuild the
        // panel.
        box.TextChanged += (_, _) =>
        {
            var t = box.Text.Trim();
            _skillParamValues[key] = !string.IsNullOrEmpty(t) ? [ t ] : [];
            UpdateSendBtn();
        };
        return box;
    }

    /// <summary>
    /// 卡位挂了图，且那张图还在待发列表里
    /// </summary>
    private bool IsSlotFilled(string slotKey) =>
        _skillSlotImages.TryGetValue(slotKey, out var vm) && _pendingImages.Contains(vm);

    /// <summary>
    /// 当前技能下该显示的参数（按 VisibleWhen 联动过滤）。
    /// </summary>
    private IReadOnlyList<SceneParam> VisibleSkillParams(SceneHallItem? item)
    {
        var all = item?.Params ?? [];
        // A null item or one with no params yields an empty list.
        if (all.Count == 0) return [];
        // Each parameter becomes a visibility cell with its key, its default value and an optional
        // condition on another key's values.
        var cells = all.Select(p => new PanelVisibility.Cell(p.Key, p.DefaultValue,
            p.VisibleWhen is null ? null : new PanelVisibility.Condition(p.VisibleWhen.Key, p.VisibleWhen.Values))).ToList();
        // PanelVisibility.VisibleKeys evaluates those cells against the current values. The Where
        // below keeps the parameters' declared order.
        var keep = new HashSet<string>(PanelVisibility.VisibleKeys(cells, _skillParamValues));
        return all.Where(p => keep.Contains(p.Key)).ToList();
    }

    /// <summary>
    /// 当前技能里还没填的「必需」卡位 / 参数名（驱动发送按钮的可用态）——
    /// 参数只数当前可见的；没选技能 → 空。
    /// </summary>
    private List<string> SkillPanelMissing()
    {
        var missing = new List<string>();
        var item = _forcedSkillItem;
        if (item is null) return missing;
        // Required source slots count as missing unless an image is attached to the slot and is
        // still in the pending list.
        foreach (var s in item.SourceSlots)
            if (s.Required && !IsSlotFilled(s.Key)) missing.Add(s.Label);
        // Hidden parameters are skipped, so a required parameter hidden by VisibleWhen never
        // blocks sending. An empty value list counts as missing.
        foreach (var p in VisibleSkillParams(item))
        {
            if (!p.Required) continue;
            if (!_skillParamValues.TryGetValue(p.Key, out var v) || v.Count == 0)
                missing.Add(p.Label);
        }
        return missing;
    }

    /// <summary>
    /// 参数面板 → 参数对象。没值的参数不放；multi 放整个列表，其它放第一个值。
    /// </summary>
    private Dictionary<string, object?> SkillPanelArgs()
    {
        var result = new Dictionary<string, object?>();
        var item = _forcedSkillItem;
        if (item is null) return result;
        foreach (var p in VisibleSkillParams(item))
        {
            if (!_skillParamValues.TryGetValue(p.Key, out var v) || v.Count == 0) continue;
            // A multi parameter sends its whole list, and every other control sends its first
            // value. For example, multi ["a","b"] gives the list, and text ["hi"] gives "hi".
            result[p.Key] = p.Control == "multi" ? v : v[0];
        }
        return result;
    }

    /// <summary>
    /// 技能参数拼进用户句子的那一段——
    /// inSentence 的参数按顺序一项项拼「{phrase 填上值}」或「{label} {选项 label}」，前缀 ParamsLead；
    /// 没有可拼的子句，而技能的参数全都不是 inSentence 时，用 ParamsLead +（摘要）；
    /// 其余情况为空。
    /// </summary>
    private string SkillPanelSentence()
    {
        var item = _forcedSkillItem;
        // Without ParamsLead, no sentence is produced at all.
        if (item is null || string.IsNullOrEmpty(item.ParamsLead)) return "";
        var clauses = new List<string>();
        foreach (var p in VisibleSkillParams(item))
        {
            if (!p.InSentence) continue;
            if (!_skillParamValues.TryGetValue(p.Key, out var v) || v.Count == 0) continue;
            // Empty strings are dropped. A parameter whose values are all empty adds no clause.
            var vals = v.Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (vals.Count == 0) continue;
            // The raw values and their display labels are both joined with "、", for use in the
            // {value} and {label} slots of Phrase.
            var raw = string.Join("、", vals);
            var labels = string.Join("、", vals.Select(x => OptionLabel(p, x)));
            // With no Phrase, the clause is "Label labels". Otherwise both placeholders are
            // substituted. For example, Phrase "风格{label}" with value "w" labelled "暖" gives
            // "风格暖".
            clauses.Add(string.IsNullOrEmpty(p.Phrase) ? $"{p.Label} {labels}" : p.Phrase.Replace("{value}", raw).Replace("{label}", labels));
        }
        if (clauses.Count > 0)
        {
            // Clauses are joined with "，" after ParamsLead, in visible-parameter order.
            return item.ParamsLead + string.Join("，", clauses);
        }
        // The digest fallback applies only when every parameter, visible or not, is
        // non-InSentence. If any InSentence parameter simply has no value, the result is "".
        if (item.Params.Count > 0 && item.Params.All(p => !p.InSentence))
        {
            var digest = SkillPanelDigest();
            // An empty digest yields ParamsLead alone, without parentheses.
            return digest.Length != 0 ? item.ParamsLead + "（" + digest + "）" : item.ParamsLead;
        }
        return "";
    }

    /// <summary>选项的展示名（Options 里找，没有就原样）</summary>
    private string OptionLabel(SceneParam p, string value) =>
        (p.Options.Count > 0 ? p.Options : _dynamicParamOptions.TryGetValue(p.Key, out var dyn) ? dyn : (IReadOnlyList<SceneParamOption>)[])
            .FirstOrDefault(o => o.Value == value)?.Label ?? value;
}
