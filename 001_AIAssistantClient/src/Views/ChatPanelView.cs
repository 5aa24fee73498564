/*
 * Lets the user pin one skill so the next chat message is forced through it, and draws a parameter
 * panel above the input box for skills that have one. The plus-menu handler picks a skill and
 * either binds it at once or first opens a conversation under the expert's scope. BindForcedSkill
 * clears per-skill state, seeds values, rebuilds the panel and starts loading dynamic options.
 * Values live in _skillParamValues, keyed by parameter key; each value is a list, and an empty
 * list means unset. The panel is rebuilt from scratch after every change, and the date helpers
 * convert between default markers, shown text and the stored format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using Microsoft.Win32;

namespace AIAssistantClient.Views
{
    public partial class ChatPanelView : UserControl
    {
        /// <summary>
        /// Closes the attach popup and shows the picker modally. Returns on cancel or when nothing
        /// was picked.
        /// </summary>
        private void OnPlusMenuSkill(object sender, RoutedEventArgs e)
        {
            AttachMenuPopup.IsOpen = false;
            // The fetcher is passed as a delegate, so ActiveAgentId is read when the picker calls
            // it, not when the handler starts; a null agent id becomes an empty string.
            var picker = new SkillPickerWindow(() => FetchSkillsAsync(_appState.ActiveAgentId ?? ""), Window.GetWindow(this));
            if (picker.ShowDialog() != true || picker.Picked is not { } item) return;

            // 工作流 = 一个技能的「专家入口」
            // 专家的 skill 带 scope：当前助手能调它就地绑定；调不到就按专家的管家新开一轮
            if (item.IsExpert && !string.IsNullOrEmpty(item.ExpertScope))
            {
                // Only an expert whose scope differs from the active agent takes this branch. A
                // matching scope falls through to the direct bind below, just like a non-expert
                // item.
                if (item.ExpertScope != (_appState.ActiveAgentId ?? ""))
                {
                    // Name shown in the failure bubble: the expert's name, or the skill name when
                    // that is empty.
                    var who = string.IsNullOrEmpty(item.Expert) ? item.Name : item.Expert;
                    // 先把专家开出来，开成了才绑：开到当前助手名下只会「绑上一个调不到的技能」
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        // A null result from creation means failure. The bind is skipped, so
                        // nothing is attached to a conversation that could not open.
                        if (await _conv.CreateConversationAsync(null, item.ExpertScope, null) == null)
                        {
                            _appState.ShowBubble($"打开「{who}」失败，请稍后重试。", BubbleType.Warning, 3000);
                            return;
                        }
                        // 无参数的灌进输入框让用户看见并可直接改——按钮点了却什么都没发生最自相矛盾
                        if (!item.HasParamPanel && !string.IsNullOrEmpty(item.Example))
                            SetDraftText(item.Example);
                        // Runs only after creation was awaited, so BindForcedSkill records
                        // whatever session is current at that point. Unlike the direct path, the
                        // example is written even if the input box already has text, and there is
                        // no fallback to the skill name.
                        BindForcedSkill(item.Id, item.Name, item);
                    });
                    // The dispatcher work is not awaited, so the handler returns before the
                    // conversation exists.
                    return;
                }
            }

            BindForcedSkill(item.Id, item.Name, item);
            // Prefill happens only for skills without a panel and only when the box is blank, so
            // typed text is never replaced. Example: Example empty and Name "X" gives the draft
            // "X".
            if (!item.HasParamPanel && string.IsNullOrWhiteSpace(InputBox.Text))
            {
                // 输入框为空时预填：有示例就灌示例，没有才退技能名
                string draft = string.IsNullOrWhiteSpace(item.Example) ? item.Name : item.Example;
                // Not awaited; the handler finishes at once.
                PrefillDraftAsync(draft);
            }
        }

        /// <summary>把技能绑到当前会话，下一条消息强制走它。
        ///
        /// 技能当前挂在不挂在助手名下由调用方判定——本方法只绑、不跨助手，
        /// 决策点统一放在调用方（见入口说明）。</summary>
        public void BindForcedSkill(string skillId, string skillName)
            => BindForcedSkill(skillId, skillName, null);

        /// <summary>绑定技能。item 带参数则在输入区上方渲染「指定技能」面板，点「开始」按参数直接执行。
        /// 任一时刻只有一个指定技能，再绑就覆盖——形态一致，不做累加。</summary>
        public void BindForcedSkill(string skillId, string skillName, SceneHallItem? item)
            => BindForcedSkill(skillId, skillName, item, null);

        /// <summary>绑定技能，带预填。
        /// 上下文够补的参数在开口前替用户填好，用户只需补剩下的。
        /// 预填只种默认值、不锁定：用户照发就用，不合适就照旧手改。</summary>
        public void BindForcedSkill(string skillId, string skillName, SceneHallItem? item,
            Dictionary<string, string>? prefill)
        {
            // A blank id does nothing at all: the current binding and its collected values stay as
            // they are.
            if (string.IsNullOrWhiteSpace(skillId)) return;
            _chat.ForcedSkillIdForNextSend = skillId;
            // This session id becomes half of the dynamic-options cache key in
            // LoadDynamicParamOptionsAsync.
            _forcedSkillSessionId = _chat.CurrentSessionId;
            // 换绑：旧技能攒的素材/参数作废——上一个技能的东西不该随新技能发出去
            _skillSlotImages.Clear();
            // Values are cleared before SeedSkillParamDefaults runs. Right after a rebind its
            // "already has a value" check therefore finds nothing, and every parameter gets
            // seeded.
            _skillParamValues.Clear();
            _panelFileAttachments.Clear();
            ResetDynamicParamOptions();
            // Every new binding starts with the panel expanded.
            _skillPanelExpanded = true;
            // A null prefill becomes an empty dictionary, so seeding can look keys up without null
            // checks.
            _skillParamPrefill = prefill ?? new Dictionary<string, string>();
            // An item without HasParamPanel is dropped to null and takes the pill path, just like
            // the two-argument overload.
            _forcedSkillItem = item is { HasParamPanel: true } ? item : null;
            if (_forcedSkillItem is not null)
            {
                ForcedSkillPill.Visibility = Visibility.Collapsed;   // 有面板时 pill 藏起来避免重复
                // Seeding comes before BuildSkillParamPanel so the first render already shows the
                // defaults. The option load that follows runs without being awaited.
                SeedSkillParamDefaults(_forcedSkillItem);
                BuildSkillParamPanel();
                _ = LoadDynamicParamOptionsAsync(_forcedSkillItem);  // 拉「我的」类候选，到了不覆盖用户已选的
            }
            else
            {
                // Hides any panel left over from a previous binding that had one.
                SkillParamPanel.Visibility = Visibility.Collapsed;
                ForcedSkillName.Text = skillName;
                ForcedSkillPill.Visibility = Visibility.Visible;
            }
            // Called in both branches, since the placeholder depends on which form is showing.
            UpdateInputPlaceholder();
        }

        /// <summary>每绑一个带参数面板的技能，预填一次，已有用户值自然不动。
        /// 上下文预填优先，没有才用参数的默认值。</summary>
        private void SeedSkillParamDefaults(SceneHallItem item)
        {
            // Keys that already hold a list are skipped. A non-empty prefill wins; otherwise
            // ResolvedDefault supplies the value.
            foreach (var p in item.Params)
            {
                if (_skillParamValues.ContainsKey(p.Key)) continue;
                // 上下文的值优先；没有才退默认值
                var seed = _skillParamPrefill.TryGetValue(p.Key, out var pv) && pv.Length > 0
                    ? pv
                    : ResolvedDefault(p);
                // An empty seed stores an empty list, which counts as unset, so a required
                // parameter shows as missing.
                _skillParamValues[p.Key] = string.IsNullOrEmpty(seed) ? new() : new List<string> { seed };
            }
            // 换技能:上一个技能的参数键不该滞留——否则一起发出去变噪声
            var keys = new HashSet<string>(item.Params.Select(p => p.Key));
            // The stale keys are copied with ToList before removal, because removing while
            // enumerating Keys would throw. Example: old keys {city}, new params {date} removes
            // city.
            foreach (var k in _skillParamValues.Keys.Where(k => !keys.Contains(k)).ToList()) _skillParamValues.Remove(k);
        }

        /// <summary>拉取「我的」类动态候选值。
        /// 同一技能 + 同一会话复绑（输入区重建 / 切面板）直接复用，不多打一次网关；换会话或重新绑则重拉。</summary>
        private async Task LoadDynamicParamOptionsAsync(SceneHallItem item)
        {
            // With no enum_dynamic parameter, state goes to Idle and the load key is cleared.
            // Rebinding a dynamic skill later in the same session then fetches again instead of
            // hitting the cache.
            if (!item.Params.Any(p => p.Control == "enum_dynamic"))
            {
                _dynamicOptionsState = DynamicOptionsState.Idle;   // 不拉,按钮别在"加载中"挂着
                _dynamicParamOptions = new Dictionary<string, List<SceneParamOption>>();
                _dynamicOptionsLoadedFor = "";
                return;
            }
            // Key example: skill "a.b" in session "s1" gives "a.b|s1". A different session or
            // skill misses the cache.
            var loadKey = item.Id + "|" + _forcedSkillSessionId;
            // A cache hit returns without touching the existing options or state.
            if (_dynamicOptionsLoadedFor == loadKey) return;
            // The key is set before the await, so a bind that happens meanwhile replaces it and
            // the check after the await can spot that.
            _dynamicOptionsLoadedFor = loadKey;
            _dynamicParamOptions = new Dictionary<string, List<SceneParamOption>>();
            _dynamicOptionsState = DynamicOptionsState.Loading;
            // Rendered once in the Loading state so the dynamic controls can show it while the
            // request runs.
            BuildSkillParamPanel();

            var dot = item.Id.IndexOf('.');
            // The gateway id is whatever follows the first dot: "a.b.c" gives "b.c", and an id
            // without a dot is used whole.
            var wid = dot >= 0 ? item.Id.Substring(dot + 1) : item.Id;
            var (opts, prefilled, needsLogin) = await _api.FetchWorkflowPanelOptionsAsync(wid);
            if (_dynamicOptionsLoadedFor != loadKey) return;   // 等回来时绑的是另一个技能/会话，结果属于旧绑定

            _dynamicParamOptions = opts;
            // Non-empty options give Loaded. Empty options give NeedsLogin when the server says
            // so, and Empty otherwise.
            _dynamicOptionsState = opts.Count == 0
                ? (needsLogin ? DynamicOptionsState.NeedsLogin : DynamicOptionsState.Empty)
                : DynamicOptionsState.Loaded;
            // 服务端给的预填只补还空着的参数，已有值不动
            foreach (var (k, v) in prefilled)
                if (!_skillParamValues.TryGetValue(k, out var cur) || cur.Count == 0)
                    _skillParamValues[k] = new List<string> { v };
            Services.Logger.Info($"[Chat] 面板动态候选 skill={item.Id} 字段=[{string.Join(",", opts.Keys)}] " +
                $"预填=[{string.Join(",", prefilled.Keys)}] needsLogin={needsLogin}");
            // Rebuilt and the send button refreshed, because the server prefill may have filled
            // required parameters.
            BuildSkillParamPanel();
            UpdateSendBtn();
        }

        /// <summary>
        /// The TimeSpan format prints the hours part padded to two digits: 9h05m gives "09:05".
        /// </summary>
        private static string FormatPanelClock(TimeSpan t) => t.ToString("hh\\:mm");   // 24h 制，和时间选择器的下拉项一致

        /// <summary>
        /// Turns a parameter default into a value. Text without the relative prefix is returned
        /// unchanged. Prefix plus "14:30" gives "14:30" for a time control, otherwise today at
        /// 14:30:00 in PanelDateFormat. An unparsable hour or minute gives an empty string.
        /// </summary>
        private static string ResolvedDefault(SceneParam p)
        {
            var d = p.DefaultValue ?? "";
            if (!d.StartsWith(PanelDateRelativePrefix, StringComparison.Ordinal)) return d;
            // The text after the prefix is trimmed and split on colons into hour, minute and
            // optional seconds.
            var parts = d[PanelDateRelativePrefix.Length..].Trim().Split(':');
            if (parts.Length < 2 || !int.TryParse(parts[0], out var h) ||
                !int.TryParse(parts[1], out var mi)) return "";
            // Seconds are optional and default to 0; time controls ignore them.
            int.TryParse(parts.Length > 2 ? parts[2] : "0", out var s);
            if (p.Control == "time") return FormatPanelClock(new TimeSpan(h, mi, 0));
            // Uses DateTime.Today, so a relative default always lands on the current date.
            var now = DateTime.Today;
            return FormatPanelDate(new DateTime(now.Year, now.Month, now.Day, h, mi, s));
        }

        private static string FormatPanelDate(DateTime d) => d.ToString(PanelDateFormat);

        /// <summary>
        /// day.Date drops any time on day before t is added, so only t sets the clock.
        /// </summary>
        private static string FormatPanelDate(DateTime day, TimeSpan t) => FormatPanelDate(day.Date + t);

        /// <summary>日期+时刻控件的时刻框失焦：HH:mm 合法就连同所选日期写回；不合法恢复显示值，不写。</summary>
        private void ApplyPanelTime(DatePicker date, TextBox time, string key, DateTime shown)
        {
            // Invalid text restores the box to shown's HH:mm and leaves the stored value as it
            // was.
            var t = ParseClock(time.Text);
            if (t is null) { time.Text = shown.ToString("HH:mm"); return; }
            // With no date selected, shown's date is used; FormatPanelDate keeps only its date
            // part.
            _skillParamValues[key] = [ FormatPanelDate(date.SelectedDate ?? shown, t.Value) ];
        }

        /// <summary>摘要里的选项显示名：静态选项、动态候选依次查，都没有就用原值。</summary>
        private string DigestLabel(SceneParam p, string value)
        {
            // Static options are checked first and the first matching value wins. Null Options
            // skips straight to the dynamic list.
            var label = p.Options?.FirstOrDefault(o => o.Value == value)?.Label;
            if (label == null && _dynamicParamOptions.TryGetValue(p.Key, out var dyn))
                label = dyn.FirstOrDefault(o => o.Value == value)?.Label;
            // With no label found, the raw stored value is shown.
            return label ?? value;
        }

        /// <summary>面板格式之外，也收只到分钟或只有日期的写法。</summary>
        private static DateTime? ParsePanelDate(string? s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Tries three formats with the invariant culture. A bare "yyyy-MM-dd" gives midnight.
            // With DateTimeStyles.None, other formats and surrounding whitespace return null.
            if (DateTime.TryParseExact(s, new[] { PanelDateFormat, "yyyy-MM-dd HH:mm", "yyyy-MM-dd" },
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return d;
            return null;
        }

        /// <summary>
        /// Keeps the date, hour and minute, and zeroes seconds and anything below.
        /// </summary>
        private static DateTime TruncateSeconds(DateTime d) => new(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);

        /// <summary>单一真相:为空时查询的兜底(09:00 起)和显示/选中共用这一个,绝不能写两份</summary>
        private static DateTime DefaultPanelDate()
        {
            // Today at 09:00:00.
            var now = DateTime.Today;
            return new DateTime(now.Year, now.Month, now.Day, 9, 0, 0);
        }

        /// <summary>
        /// Needs exactly "H:M". "9:5" gives 09:05; "24:00", "09:00:00" and "" all give null.
        /// </summary>
        private static TimeSpan? ParseClock(string? s)
        {
            var parts = (s ?? "").Trim().Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var mi)) return null;
            return h is < 0 or > 23 || mi is < 0 or > 59 ? null : new TimeSpan(h, mi, 0);
        }

        private void ApplySkillPanelMaxHeight()
        {
            // Before layout ActualHeight is 0, and the existing MaxHeight is left alone.
            if (ActualHeight <= 0) return;
            // Half the control height, clamped to 140–360: height 200 gives 140, 500 gives 250,
            // 1000 gives 360.
            SkillParamPanelScroll.MaxHeight = Math.Min(360, Math.Max(140, ActualHeight * 0.5));
        }

        /// <summary>
        /// Clears and recreates every header and body child on each call, so controls and their
        /// handlers never outlive one render. Each click handler that changes state calls back into
        /// this method.
        /// </summary>
        private void BuildSkillParamPanel()
        {
            var item = _forcedSkillItem;
            SkillParamPanelHeader.Children.Clear();
            SkillParamPanelBody.Children.Clear();
            ApplySkillPanelMaxHeight();
            // With no panel item, the panel is collapsed and left empty.
            if (item is null) { SkillParamPanel.Visibility = Visibility.Collapsed; return; }
            SkillParamPanel.Visibility = Visibility.Visible;

            // Three columns: the title on the left, a star spacer in the middle, and the actions
            // on the right.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = "\uE71D",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = (Brush)FindResource("AccentBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = item.Name,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = " · 指定技能",
                FontSize = 11,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(titleStack, 0);
            headerGrid.Children.Add(titleStack);

            var headerActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The expand toggle appears only when the body would show something: slots, a single
            // source image or visible parameters.
            if (item.SourceSlots.Count > 0 || !string.IsNullOrEmpty(item.SourceImage) || VisibleSkillParams(item).Count > 0)
            {
                var expandBtn = new Button
                {
                    Content = new TextBlock
                    {
                        Text = _skillPanelExpanded ? "\uE70D" : "\uE70E",
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 9,
                        Foreground = (Brush)FindResource("TextTertiaryBrush"),
                    },
                    Width = 18, Height = 18, Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    ToolTip = _skillPanelExpanded ? "收起参数" : "展开参数",
                };
                expandBtn.Click += (_, _) =>
                {
                    // Flips the flag and rebuilds; the recreated button then shows the new glyph
                    // and tooltip.
                    _skillPanelExpanded = !_skillPanelExpanded;
                    BuildSkillParamPanel();
                };
                headerActions.Children.Add(expandBtn);
            }
            var cancelBtn = new Button
            {
                Content = new TextBlock
                {
                    Text = "\uE711",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 9,
                    Foreground = (Brush)FindResource("TextTertiaryBrush"),
                },
                Width = 18, Height = 18, Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "取消指定技能",
            };
            // The cancel button is added in every case, even when nothing can be expanded.
            cancelBtn.Click += (_, _) => ClearForcedSkill();
            headerActions.Children.Add(cancelBtn);
            Grid.SetColumn(headerActions, 2);
            headerGrid.Children.Add(headerActions);
            SkillParamPanelHeader.Children.Add(headerGrid);

            // When collapsed, only the header is drawn, and the missing-values hint is skipped
            // too.
            if (!_skillPanelExpanded) return;

            // 素材行
            if (item.SourceSlots.Count > 0)
            {
                // Slots take precedence: a single SourceImage row is used only when there are no
                // slots.
                foreach (var slot in item.SourceSlots)
                    SkillParamPanelBody.Children.Add(BuildSlotRow(slot));
            }
            else if (!string.IsNullOrEmpty(item.SourceImage))
            {
                SkillParamPanelBody.Children.Add(BuildSingleSourceRow());
            }

            // 参数:宽控件各占一行,其余按组排布
            foreach (var group in GroupParams(VisibleSkillParams(item)))
            {
                // A group holding one wide control is added directly at full width; other groups
                // go into an AdaptiveGridPanel row.
                if (group.Count == 1 && IsWideControl(group[0]))
                {
                    var wide = BuildParamCell(group[0]);
                    wide.Margin = new Thickness(0, 8, 0, 0);
                    SkillParamPanelBody.Children.Add(wide);
                    continue;
                }
                var row = new AdaptiveGridPanel { Margin = new Thickness(0, 8, 0, 0) };
                foreach (var p in group) row.Children.Add(BuildParamCell(p));
                SkillParamPanelBody.Children.Add(row);
            }

            // 缺省提示
            var missing = SkillPanelMissing();
            // The hint lists at most two names. Four missing items show the first two plus "等 4
            // 项".
            if (missing.Count > 0)
            {
                var hint = missing.Count > 2
                    ? $"还差：{string.Join("、", missing.Take(2))} 等 {missing.Count} 项"
                    : "还差：" + string.Join("、", missing);
                SkillParamPanelBody.Children.Add(new TextBlock
                {
                    Text = hint,
                    FontSize = 11,
                    Foreground = Brushes.OrangeRed,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }

        }

        /// <summary>多选、标明宽的参数和内联枚举占整行。</summary>
        private static bool IsWideControl(SceneParam p) =>
            p.Control == "multi" || p.Wide || ShouldInlineEnum(p);

        /// <summary>enum 不定宽:少量短选项就内联平分整行,选项多或标签长就折回下拉框。</summary>
        private static bool ShouldInlineEnum(SceneParam p) =>
            p.Control == "enum" && p.Options is { Count: > 0 } opts && opts.Count <= InlineEnumMaxOptions &&
            opts.All(o => (o.Label ?? "").Length <= InlineEnumMaxLabelChars) &&
            opts.Sum(o => (o.Label ?? "").Length) <= InlineEnumMaxTotalChars;

        /// <summary>把参数分组:普通参数按顺序连成一组,宽控件各占一行,
        /// 日程类凑成一组排在后面,标明宽的参数放到最后各占一行。</summary>
        private static List<List<SceneParam>> GroupParams(IReadOnlyList<SceneParam> parameters)
        {
            // Trace: [a text, b multi, c text, d datetime, e Wide] gives [[a],[b],[c],[d],[e]]. b
            // flushes a, c flows, d waits in dates and e waits in wide. Date groups are never
            // split by wide controls.
            var groups = new List<List<SceneParam>>();
            var flow = new List<SceneParam>();
            // Adds a copy because the same flow list is cleared and reused.
            void FlushFlow() { if (flow.Count > 0) { groups.Add(new List<SceneParam>(flow)); flow.Clear(); } }

            var dates = new List<SceneParam>();      // datetime / time:日程类,常被并排填
            var wide = new List<SceneParam>();       // 标明宽的参数
            foreach (var p in parameters)
            {
                // Wide is tested first because IsWideControl is also true for Wide. Checked the
                // other way, such a parameter would be placed at once instead of moved to the end.
                if (p.Wide) wide.Add(p);                          // 按参数顺序放到最后,各占一行
                else if (IsWideControl(p)) { FlushFlow(); groups.Add(new List<SceneParam> { p }); }
                else if (p.Control is "datetime" or "time") dates.Add(p);
                else flow.Add(p);
            }
            FlushFlow();
            if (dates.Count > 0) groups.Add(dates);               // 日程类排在普通参数之后
            foreach (var p in wide) groups.Add(new List<SceneParam> { p });
            return groups;
        }

        private UIElement BuildSlotRow(SceneSlot slot)
        {
            // The fill state drives the required marker, the button text and the status text
            // together.
            var has = IsSlotFilled(slot.Key);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = (slot.Required && !has ? "• " : "") + slot.Label,
                FontSize = 11,
                Width = 76,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource(slot.Required && !has ? "TextPrimaryBrush" : "TextTertiaryBrush"),
            });
            row.Children.Add(MakePickButton(has ? "重选" : "选图", () => PickImageForSlot(slot.Key)));
            row.Children.Add(new TextBlock
            {
                Text = has ? "已选" : (string.IsNullOrEmpty(slot.Hint) ? "未选" : slot.Hint),
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource(has ? "AccentBrush" : "TextTertiaryBrush"),
            });
            return row;
        }

        private UIElement BuildSingleSourceRow()
        {
            // Counts _pendingImages, not the slot images, since a single-source skill has no slot
            // key.
            var count = _pendingImages.Count;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = "素材",
                FontSize = 11,
                Width = 76,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
            });
            // A null key tells PickImageForSlot that this is the single-source row.
            row.Children.Add(MakePickButton(count > 0 ? "重选" : "选图", () => PickImageForSlot(null)));
            row.Children.Add(new TextBlock
            {
                Text = count > 0 ? $"已选 {count} 张" : "不选就用本会话里最近一张图",
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource(count > 0 ? "AccentBrush" : "TextTertiaryBrush"),
            });
            return row;
        }

        private Button MakePickButton(string title, Action onClick)
        {
            var btn = new Button
            {
                Content = new TextBlock { Text = title, FontSize = 11 },
                Padding = new Thickness(10, 3, 10, 3),
                BorderThickness = new Thickness(0),
                Background = (Brush)FindResource("SurfaceBrush"),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            btn.Click += (_, _) => onClick();
            return btn;
        }

        private FrameworkElement BuildParamCell(SceneParam p)
        {
            var stack = new StackPanel();

            // A missing key is read as an empty list, which is treated the same as unset.
            var values = _skillParamValues.TryGetValue(p.Key, out var v) ? v : new List<string>();
            var unresolved = p.Required && values.Count == 0;

            // 标题 + 清除按钮
            var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleBlock = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource(unresolved ? "TextPrimaryBrush" : "TextTertiaryBrush"),
            };
            titleBlock.Inlines.Add(new Run(p.Label));
            if (p.Required) titleBlock.Inlines.Add(new Run(" *") { Foreground = Brushes.OrangeRed });
            titleGrid.Children.Add(titleBlock);

            // The clear button is offered only for optional date or time values that are set;
            // required ones cannot be emptied here.
            if (p.Control is "datetime" or "time" && !p.Required && values.Count > 0)
            {
                var clearBtn = new Button
                {
                    Content = new TextBlock
                    {
                        Text = "", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 8, Foreground = (Brush)FindResource("TextTertiaryBrush"),
                    },
                    Width = 16, Height = 16, Padding = new Thickness(0),
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Cursor = Cursors.Hand, ToolTip = "清除",
                };
                var capturedKeyClear = p.Key;
                clearBtn.Click += (_, _) =>
                {
                    // Stores an empty list to mark the value unset. In the rebuild values.Count is
                    // 0, so this button is not drawn again.
                    _skillParamValues[capturedKeyClear] = new List<string>();
                    BuildSkillParamPanel();
                    UpdateSendBtn();
                };
                Grid.SetColumn(clearBtn, 1);
                titleGrid.Children.Add(clearBtn);
            }
            stack.Children.Add(titleGrid);


            // The control type picks the builder; any unknown type falls back to a text box.
            FrameworkElement bodyControl = p.Control switch
            {
                "enum" => BuildEnumControl(p, p.Options),
                "enum_dynamic" => BuildDynamicEnumControl(p),
                "datetime" => BuildDatetimeControl(p),
                "time" => BuildTimeControl(p),
                "multi" => BuildMultiControl(p, values),
                "file" => BuildFileControl(p, values),
                _ => BuildTextControl(p, values),   // text / text_enum / integer / containment 占位
            };
            stack.Children.Add(bodyControl);
            return stack;
        }

        private FrameworkElement BuildEnumControl(SceneParam p, IReadOnlyList<SceneParamOption> options)
        {
            // Short option sets are drawn inline across the row; longer ones fall back to a
            // dropdown menu.
            if (ShouldInlineEnum(p)) return BuildInlineEnumControl(p, options);
            return BuildMenuEnumControl(p, options);
        }
    }
}
