/*
 * Handles the chat panel's input area and model picker: it resizes the input box, enables and
 * disables the send button, and builds the model menu on demand. Each text change in InputBox runs
 * UpdateSendBtn and UpdateInputExpandBtn, checks for @ mentions and / commands, and may hide the
 * undo pill. The send button both sends and stops: SendBtn_Click and UpdateSendBtn use the same
 * test (any message still streaming) to pick the mode. The model chip and picker read the chosen
 * model id in a fixed order: the conversation record's model, then the pending selection made
 * before a session exists, then the platform default. BuildModelPicker rebuilds its rows and
 * _vendorRows from scratch each time the picker opens, and the hover logic in ActivateVendor and
 * CloseVendorSubmenus reads that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using ChatConversation = global::AIAssistantClient.Models.Conversation;

namespace AIAssistantClient.Views
{
    public partial class ChatPanelView : UserControl
    {
        /// <summary>
        /// Shows a short message in a popup above InputBox and closes it after three seconds.
        /// Because StaysOpen is false, a click elsewhere can close it sooner. Any exception is
        /// swallowed, so a failed toast never interrupts the caller.
        /// </summary>
        private void ShowInputToast(string message)
        {
            try
            {
                var popup = new Popup
                {
                    PlacementTarget = InputBox,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                    AllowsTransparency = true,
                    StaysOpen = false,
                    IsOpen = false
                };
                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(235, 40, 40, 40)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = 320
                };
                border.Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                popup.Child = border;
                // The popup opens before the timer is created, so the three seconds count from
                // when it becomes visible.
                popup.IsOpen = true;

                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                // The handler stops its own timer, so each toast's timer fires only once.
                timer.Tick += (_, _) =>
                {
                    popup.IsOpen = false;
                    timer.Stop();
                };
                timer.Start();
            }
            catch { /* best effort */ }
        }

        // ==================== Input ====================

        private void InputExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            // Flips the manual expand state. ApplyInputExpand then makes the height, icon and
            // tooltip match it.
            _inputExpanded = !_inputExpanded;
            ApplyInputExpand();
        }

        private void ApplyInputExpand()
        {
            // Only MaxHeight changes, so the box still grows with its content up to whichever
            // limit is active.
            InputBox.MaxHeight = _inputExpanded ? InputMaxHeightExpanded : InputMaxHeightNormal;
            InputExpandIcon.Text = _inputExpanded ? "\uE8A1" : "\uE8A0";
            InputExpandBtn.ToolTip = _inputExpanded ? "收起输入框" : "展开输入框";
        }

        private void UpdateInputExpandBtn()
        {
            // The expand button appears once the text is longer than 90 characters or contains a
            // line break. For example, two short lines already count as long.
            bool isLong = InputBox.Text.Length > 90 || InputBox.Text.Contains('\n');
            InputExpandBtn.Visibility = isLong ? Visibility.Visible : Visibility.Collapsed;

            // 检测大段文本贴入 -> 自动展开
            int curLength = InputBox.Text.Length;
            // A single change that adds more than 200 characters counts as a paste and expands the
            // box. For example, going from 10 to 260 characters is a jump of 250, so it expands.
            // Typing one character at a time never does.
            if (!_inputExpanded && (curLength - _prevTextLength) > 200)
            {
                _inputExpanded = true;
                ApplyInputExpand();
            }
            // 文本被清空时收回展开
            if (_inputExpanded && curLength == 0)
            {
                // Clearing the text collapses the box again, so the next message starts at normal
                // height.
                _inputExpanded = false;
                ApplyInputExpand();
            }
            // Stores the current length so the next TextChanged can measure the jump against it.
            // Without this, every later edit would be measured against a stale value.
            _prevTextLength = curLength;
        }

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs first so the send button reflects the new text before the mention and slash
            // handling starts.
            UpdateSendBtn();
            UpdateInputExpandBtn();
            // 检测 @ 触发
            _ = HandleMentionAsync();
            // 检测 / 触发
            UpdateSlashState(InputBox.Text);
            // The undo pill is hidden when the user edits the text. It stays visible while
            // _inputAssistSuppressTextChangedHide is set.
            if (!_inputAssistSuppressTextChangedHide && InputAssistUndoPill.Visibility == Visibility.Visible)
                HideInputAssistUndoPill();
        }

        private void UpdateSendBtn()
        {
            // 页面类会话未识别出 PageHint 时统一锁定
            var conv = GetSelectedConv();
            // A Web conversation with no current page hint locks the input, send and assist
            // controls and shows the lockout panel. The method returns early, so the streaming and
            // skill rules below do not apply.
            if (conv != null && conv.Kind == ConversationKind.Web && _appState.CurrentPageHint is null)
            {
                WebLockoutPanel.Visibility = Visibility.Visible;
                InputBox.IsEnabled = false;
                SendBtn.IsEnabled = false;
                AssistBtn.IsEnabled = false;
                SetSendGlyph(stop: false);
                return;
            }
            WebLockoutPanel.Visibility = Visibility.Collapsed;
            InputBox.IsEnabled = true;
            // Assist is allowed only when no assist request is loading and the box has
            // non-whitespace text.
            AssistBtn.IsEnabled = !_inputAssistLoading && !string.IsNullOrWhiteSpace(InputBox.Text);

            // 正在生成回复：按钮切为「停止」，可随时中止本次生成（保留已生成的部分）
            if (_chat.Messages.Any(m => m.IsStreaming))
            {
                // While any message is streaming, the button stays enabled as a stop button
                // whatever the text or attachments are.
                SendBtn.IsEnabled = true;
                SetSendGlyph(stop: true);
                SendBtn.ToolTip = "停止";
                return;
            }

            // Either text or at least one pending image allows sending. A forced skill that can
            // send without text can also allow it, as long as its panel sentence is not empty. For
            // example, with an empty box and no images, a skill with CanSendWithoutText and a
            // non-empty sentence can be sent.
            bool canSend = !string.IsNullOrWhiteSpace(InputBox.Text) || _pendingImages.Count > 0;
            if (!canSend && _forcedSkillItem?.CanSendWithoutText == true)
                canSend = SkillPanelSentence().Length > 0;
            // Missing skill fields block sending even when text or images are present. This check
            // runs last, so it overrides the rules above.
            if (_forcedSkillItem is not null && SkillPanelMissing().Count > 0)
                canSend = false;
            SetSendGlyph(stop: false);
            SendBtn.IsEnabled = canSend;
            SendBtn.ToolTip = null;
        }

        /// <summary>切换发送按钮的图标：发送箭头 ⇄ 停止方块。</summary>
        private void SetSendGlyph(bool stop)
        {
            SendArrowIcon.Visibility = stop ? Visibility.Collapsed : Visibility.Visible;
            SendStopIcon.Visibility = stop ? Visibility.Visible : Visibility.Collapsed;
            // The Tag carries the same stop/send mode, set together with the two icons.
            SendBtn.Tag = stop ? "stop" : null;
        }

        private void SendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same streaming test as UpdateSendBtn, so the click matches the glyph the
            // user sees.
            bool stream = _chat.Messages.Any(m => m.IsStreaming);
            Logger.Info($"[Chat] SendBtn_Click streaming={stream}");
            if (stream)
            {
                _chat.CancelStreaming();
                // After cancelling, the button is refreshed so it switches back from stop to send.
                UpdateSendBtn();
                return;
            }
            SendMessage();
        }

        private void SendMessage()
        {
            // Both suggestion popups close before the send starts, so neither stays open over the
            // sent text.
            CloseMentionPopup();
            CloseSlashPopup();
            // The send is started without waiting, so the click handler returns at once.
            _ = SendMessageCoreAsync();
        }

        // ============ 模型切换（chip + 气泡菜单）============
        // 会话的有效 model：优先取会话自身的 model，否则使用用户在空会话里
        //（还没有消息/会话记录）刚选的 model。

        /// <summary>当前会话记录（含任务会话；本机还没拿到会话记录时为 null）。</summary>
        private ChatConversation? CurrentConversation => _conv.FindConversation(_chat.CurrentSessionId);

        /// <summary>当前会话是否是专家会话。</summary>
        private bool IsExpertSession => ExpertModelPolicy.IsExpert(_appState.ActiveAgentId);

        /// <summary>当前会话已选模型；没有会话记录时用待转移的选择。</summary>
        private string? ChosenModelId
        {
            // Reads in order: the conversation record's model, then the pending pick, then null.
            // For example, with no record and a pending pick, the pending pick is returned. An
            // empty string at either level is treated as missing.
            get
            {
                var forced = CurrentConversation?.Model;
                if (!string.IsNullOrEmpty(forced)) return forced;
                if (!string.IsNullOrEmpty(_pendingModelSelection)) return _pendingModelSelection;
                return null;
            }
        }

        /// <summary>模型选择器展示用的专家模型 id：覆盖优先，否则专家默认模型。</summary>
        private string? ExpertPickerModelId =>
            ExpertModelPolicy.InitialModel(ChosenModelId, ActiveExpert()?.DefaultModel);

        /// <summary>model chip 显示用的 id：已选优先，否则平台默认模型。</summary>
        private string? EffectiveChipModelId
        {
            get
            {
                // Expert sessions go through ExpertPickerModelId, which also considers the
                // expert's default model. Any remaining null falls back to the platform default
                // id.
                var id = IsExpertSession ? ExpertPickerModelId : ChosenModelId;
                return id ?? _conv.DefaultModelId;
            }
        }

        /// <summary>
        /// 当前是否处于「跟随默认」：所选模型 id 确实是 null。
        /// 选器只认 id 是否为 null（而非 IsDefault）。
        /// </summary>
        private bool IsFollowingDefaultModel =>
            (IsExpertSession ? ExpertPickerModelId : ChosenModelId) == null;

        /// <summary>
        /// Next(Length) returns an index from 0 to Length − 1, so any greeting in the array can be
        /// picked.
        /// </summary>
        private static string NextInputGreeting() =>
            InputGreetings[_greetingRng.Next(InputGreetings.Length)];

        private void UpdateModelChip()
        {
            RefreshCloudPcChip();
            // The chip is shown only when there are selectable models and a current session.
            // Otherwise the method stops after hiding it.
            var showChip = _conv.SelectableModels.Count > 0 && _chat.CurrentSessionId != null;
            ModelChipBtn.Visibility = showChip ? Visibility.Visible : Visibility.Collapsed;
            if (ModelChipBtn.Visibility != Visibility.Visible) return;
            if (IsExpertSession)
            {
                var modelId = ExpertPickerModelId;
                // Expert sessions show a follow-default label when no id resolves. Otherwise they
                // show the name from DisplayName, without the fallback chain used below.
                ModelChipText.Text = modelId == null ? "跟随默认" : _conv.DisplayName(modelId);
                return;
            }
            // 用有效 id 查显示名；找不到时退回默认模型或第一个模型的名字。
            var id = EffectiveChipModelId;
            // If the effective id is not among the selectable models, the name falls back to the
            // default model, then the first model, then a fixed text.
            var name = _conv.SelectableModels.FirstOrDefault(m => m.Model == id)?.Name
                       ?? _conv.SelectableModels.FirstOrDefault(m => m.IsDefault)?.Name
                       ?? _conv.SelectableModels.FirstOrDefault()?.Name
                       ?? "默认模型";
            // When following the default, the chip shows "Auto" instead of the resolved name, even
            // though the name was computed.
            ModelChipText.Text = IsFollowingDefaultModel ? "Auto" : name;
        }

        private void ModelChipBtn_Click(object sender, RoutedEventArgs e)
        {
            var open = !ModelPickerPopup.IsOpen;
            if (open)
            {
                // The model load is not awaited, so BuildModelPicker builds from whatever
                // SelectableModels holds at this moment.
                _ = _conv.LoadSelectableModelsAsync();
                BuildModelPicker();
            }
            ModelPickerPopup.IsOpen = open;
        }

        /// <summary>
        /// Submenu popups use StaysOpen = true, so they must be closed explicitly when the main
        /// picker closes.
        /// </summary>
        private void ModelPickerPopup_Closed(object? sender, EventArgs e) => CloseVendorSubmenus();

        // hover 交互：鼠标悬停厂商行时打开该行的横向子菜单，同时关闭其他行的子菜单
        private void ActivateVendor(string? vendor)
        {
            // Returns early when the hovered vendor has not changed, which avoids restyling every
            // row on each mouse movement.
            if (_hoveredVendorCode == vendor) return;
            _hoveredVendorCode = vendor;
            var hoverBg = (Brush)Application.Current.Resources["SurfaceDimBrush"];
            var activeText = (Brush)Application.Current.Resources["TextSecondaryBrush"];
            var idleText = (Brush)Application.Current.Resources["TextTertiaryBrush"];
            // Only the matching row gets its submenu opened and its highlight and chevron colour.
            // Every other row is reset, so at most the rows whose code equals the vendor are open.
            foreach (var (code, row, sub, chevron) in _vendorRows)
            {
                var active = code == vendor;
                sub.IsOpen = active;
                row.Background = active ? hoverBg : Brushes.Transparent;
                chevron.Foreground = active ? activeText : idleText;
            }
        }

        private void CloseVendorSubmenus()
        {
            var idleText = (Brush)Application.Current.Resources["TextTertiaryBrush"];
            foreach (var (_, row, sub, chevron) in _vendorRows)
            {
                sub.IsOpen = false;
                row.Background = Brushes.Transparent;
                chevron.Foreground = idleText;
            }
            // Clearing the hovered code lets the next hover over any vendor activate it again.
            _hoveredVendorCode = null;
        }

        private void BuildModelPicker()
        {
            // Open submenus are closed before _vendorRows is cleared. Otherwise popups from the
            // previous build would stay open with no reference left to close them.
            CloseVendorSubmenus();
            _vendorRows.Clear();
            ModelPickerList.Children.Clear();
            bool following = IsFollowingDefaultModel;
            // Computed once here and passed to every row so all rows mark the same selection. Rows
            // are marked as selected only when not following the default.
            string effId = EffectiveChipModelId!;

            ModelPickerList.Children.Add(BuildAutoRow(following));
            ModelPickerList.Children.Add(new Border
            {
                Height = 1,
                Background = (Brush)Application.Current.Resources["BorderBrush"],
                Opacity = 0.6,
                Margin = new Thickness(10, 4, 10, 4)
            });

            // Without a vendor table, all selectable models are listed flat in the main list, with
            // no submenus.
            if (_conv.ModelVendors.Count == 0)
            {
                // 厂商表不可用 → 平铺所有可选模型（兜底）
                foreach (var m in _conv.SelectableModels)
                    ModelPickerList.Children.Add(BuildModelRow(m, !following && m.Model == effId, false));
            }
            else
            {
                // 按厂商分组：每个厂商一行，横向子菜单 Popup 由 hover 打开。
                foreach (var g in _conv.ModelVendors)
                    ModelPickerList.Children.Add(BuildVendorRow(g, following, effId));
            }

            // 模型列表底部挂「深度思考」开关（按当前智能体决定是否显示）。
            if (!ExpertModelPolicy.ShowsThinkingToggle(_appState.ActiveAgentId)) return;
            // Separator and thinking row are added only when the policy allows a thinking toggle
            // for the active agent.
            ModelPickerList.Children.Add(new Border
            {
                Height = 1,
                Background = (Brush)Application.Current.Resources["BorderBrush"],
                Opacity = 0.6,
                Margin = new Thickness(10, 4, 10, 4)
            });
            ModelPickerList.Children.Add(BuildThinkingRow());
        }

        /// <summary>当前生效模型的深度思考控制项（找不到模型时按开关处理）。</summary>
        private ThinkingControl EffectiveThinkingControl =>
            _conv.SelectableModels
                .FirstOrDefault(m => m.Model == EffectiveChipModelId)?.ThinkingControl
            ?? ThinkingControl.Toggle;

        /// <summary>当前会话是否开着深度思考（有会话读会话记录；空白会话读 pending）。</summary>
        private bool ThinkingIsOn
        {
            get
            {
                // Without a session, the value comes from the pending selection. With a session,
                // it comes from that conversation's Thinking flag, and a missing record counts as
                // off.
                var sid = _chat.CurrentSessionId;
                if (sid == null) return _pendingThinkingSelection == true;
                var c = _conv.Conversations.FirstOrDefault(x => x.Id == sid);
                return c?.Thinking == true;
            }
        }

        /// <summary>
        /// 「深度思考」行：角标 + 标题/副标题 + 复选框；模型不可切换时复选框禁用。
        /// </summary>
        private FrameworkElement BuildThinkingRow()
        {
            var control = EffectiveThinkingControl;
            var toggleable = ThinkingControlParser.IsUserToggleable(control);
            // A model that cannot be toggled is shown as off in the checkbox, even if the
            // conversation has thinking enabled.
            bool on = toggleable && ThinkingIsOn;

            var grid = new Grid { Margin = new Thickness(10, 1, 10, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 方形角标：开启时强调色底，否则次要色半透明底；白色图标。
            System.Windows.Media.SolidColorBrush brainBackground;
            if (!on)
            {
                // A new brush is built from the resource's colour so the opacity change does not
                // alter the shared resource brush.
                brainBackground = new System.Windows.Media.SolidColorBrush(
                    ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["TextSecondaryBrush"]).Color);
                brainBackground.Opacity = 0.45;
            }
            else
            {
                brainBackground = new System.Windows.Media.SolidColorBrush(
                    ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color);
            }
            var badge = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(7),
                Background = brainBackground,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = new TextBlock
            {
                Text = "\uE9D9",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var textStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0)
            };
            textStack.Children.Add(new TextBlock
            {
                Text = "深度思考",
                FontSize = 12,
                FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
                Foreground = (Brush)(toggleable
                    ? Application.Current.Resources["TextPrimaryBrush"]
                    : Application.Current.Resources["TextSecondaryBrush"]),
                VerticalAlignment = VerticalAlignment.Center
            });
            textStack.Children.Add(new TextBlock
            {
                Text = toggleable ? "回答更慢，但推理更深" : "该模型始终深度思考",
                FontSize = 10,
                FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            var check = new CheckBox
            {
                IsChecked = on,
                IsEnabled = toggleable,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            // The handlers are attached after IsChecked is set in the initializer, so building the
            // row does not call ToggleThinking.
            check.Checked += (_, _) => ToggleThinking(true);
            check.Unchecked += (_, _) => ToggleThinking(false);
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);

            return new Border
            {
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Transparent,
                Child = grid
            };
        }

        private void ToggleThinking(bool on)
        {
            var sid = _chat.CurrentSessionId;
            if (sid != null)
            {
                // With a session, the choice is saved on the conversation and any pending value is
                // dropped. Without one, it is kept pending until a session exists.
                _pendingThinkingSelection = null;
                _ = _conv.SetThinkingAsync(sid, on);
            }
            else
            {
                _pendingThinkingSelection = on;
            }
        }

        /// <summary>厂商子菜单里的模型行 = 本地可选模型 ∩ 厂商 Models 键表（按键表顺序；不可选的自动跳过）。</summary>
        private List<SelectableModel> ModelsIn(ModelVendorGroup g)
        {
            var list = new List<SelectableModel>();
            // Walks the vendor's key list, so rows follow that order. Ids missing from
            // SelectableModels are skipped. For example, keys [a, x, b] with only a and b
            // selectable give two rows.
            foreach (var id in g.Models)
            {
                var m = _conv.SelectableModels.FirstOrDefault(x => x.Model == id);
                if (m != null) list.Add(m);
            }
            return list;
        }

        /// <summary>一级行：厂商角标 + 厂商名 + 选中小圆点 + chevron；挂横向子菜单 Popup。</summary>
        private FrameworkElement BuildVendorRow(ModelVendorGroup g, bool following, string effId)
        {
            var models = ModelsIn(g);
            // The dot marks the vendor that holds the effective model, and only when not following
            // the default.
            bool groupActive = !following && models.Any(m => m.Model == effId);

            var grid = new Grid { Margin = new Thickness(10, 1, 10, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = VendorBadge(g);
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var name = new TextBlock
            {
                Text = g.Name,
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(9, 0, 0, 0)
            };
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var active = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = groupActive ? (Brush)Application.Current.Resources["AccentBrush"] : Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(active, 2);
            grid.Children.Add(active);

            var chevron = new TextBlock
            {
                Text = "\uE76C",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Foreground = (Brush)Application.Current.Resources["TextTertiaryBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(chevron, 3);
            grid.Children.Add(chevron);

            var row = new Button
            {
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 1, 0, 1),
                Background = Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = grid,
                ToolTip = g.Name
            };

            // The submenu is placed to the right of its row. It stays open until ActivateVendor or
            // CloseVendorSubmenus closes it.
            var sub = new Popup
            {
                PlacementTarget = row,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
                StaysOpen = true,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                Child = BuildVendorModelColumn(models, following, effId)
            };
            // The popup is added inside the row's grid, so it is created and discarded together
            // with the row.
            grid.Children.Add(sub);

            // Hovering the row is the only way its submenu opens. The tuple added to _vendorRows
            // is what ActivateVendor iterates.
            row.MouseEnter += (_, _) => ActivateVendor(g.Vendor);
            _vendorRows.Add((g.Vendor, row, sub, chevron));
            return row;
        }

        /// <summary>侧滑子菜单：该厂商的本地可选模型列表（阴影卡片）。</summary>
        private FrameworkElement BuildVendorModelColumn(List<SelectableModel> models, bool following, string effId)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 5, 0, 5) };
            foreach (var m in models)
                stack.Children.Add(BuildModelRow(m, !following && m.Model == effId, true));

            var col = new Border
            {
                MinWidth = 220,
                MaxWidth = 360,
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["SurfaceBrush"],
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
                Margin = new Thickness(2, 8, 8, 8),
                UseLayoutRounding = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 5,
                    ShadowDepth = 2,
                    Opacity = 0.06,
                    Color = Colors.Black
                },
                Child = stack
            };
            col.SnapsToDevicePixels = true;
            return col;
        }

        private static Border VendorBadge(ModelVendorGroup g)
        {
            // Shows the first character of the vendor name, upper-cased, or "?" when the name is
            // null or empty.
            var first = string.IsNullOrEmpty(g.Name) ? "?" : g.Name.Substring(0, 1).ToUpperInvariant();
            var badge = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(VendorColor(g.Vendor)),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = new TextBlock
            {
                Text = first,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return badge;
        }
    }
}
