/*
 * Builds the rows of the model picker popup, sends typed and voice messages, and wires the
 * voice-mode controller into this view. Picking a row calls SelectModel, which applies the choice
 * straight to the current session, or parks it in a pending field until
 * OnSessionChangedForModelChip sees a session id. SendMessageCoreAsync turns pending attachments
 * and skill-panel state into text, images and extra context. It clears that state, makes sure a
 * conversation exists, and then passes the message to SendWithMentionsAsync without awaiting it.
 * Voice transcripts take a shorter path to the same SendToLocalAgentAsync call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Color = System.Windows.Media.Color;

namespace AIAssistantClient.Views;

/// <summary>ChatPanelView 的模型选择、消息发送与语音会话部分。</summary>
public partial class ChatPanelView
{
    // ── 模型选择器 ──

    // 依赖色带：品牌官方调色板（暗/亮主题下均有足够对比度）。
    private static Color VendorColor(string vendor) => vendor switch
    {
        "zhipu" => Color.FromRgb(0x12, 0x8F, 0xA6),     // 智谱青绿
        "deepseek" => Color.FromRgb(0x2E, 0x70, 0xDB),  // 深度求索蓝
        "doubao" => Color.FromRgb(0xC7, 0x73, 0x0D),    // 火山橙
        "moonshot" => Color.FromRgb(0x66, 0x5C, 0xCC),  // 月之暗面紫
        "qwen" => Color.FromRgb(0x9E, 0x4A, 0xBF),      // 通义紫
        _ => Color.FromRgb(0x8A, 0x8A, 0x8A),
    };

    /// <summary>
    /// 自动行：选中时 = 清空覆盖回到跟随模式。
    /// 专家 = 员工卡片（"专家默认"）；个人 = 产品首页句（"自动选择"）。
    /// </summary>
    private FrameworkElement BuildAutoRow(bool selected)
    {
        // Three columns: a fixed-size icon, a star column that takes the spare width for the
        // labels, and an auto column that only gets content when the row is selected.
        var row = new Grid { Margin = new Thickness(10, 1, 10, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 左：圆角 sparkles 图标（AccentBrush 背景 + 白色 sparkle）
        var iconCircle = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(7),
            Background = new System.Windows.Media.SolidColorBrush(
                ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The sparkle fills the 14×14 box with uniform stretch, so the path's coordinate scale
        // does not change its drawn size.
        var sparklePath = new System.Windows.Shapes.Path
        {
            Width = 14,
            Height = 14,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = System.Windows.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sparklePath.Data = System.Windows.Media.Geometry.Parse(
            "M 10,8 L 11.77,12.23 L 16,14 L 11.77,15.77 L 10,20 L 8.23,15.77 L 4,14 L 8.23,12.23 Z " +
            "M 5.5,4 L 6.56,6.44 L 9,7.5 L 6.56,8.56 L 5.5,11 L 4.44,8.56 L 2,7.5 L 4.44,6.44 Z " +
            "M 12,1.5 L 12.6,2.9 L 14,3.5 L 12.6,4.1 L 12,5.5 L 11.4,4.1 L 10,3.5 L 11.4,2.9 Z");
        // The sparkle is the circle's only child, which centres it on the accent background.
        iconCircle.Child = sparklePath;
        Grid.SetColumn(iconCircle, 0);
        row.Children.Add(iconCircle);

        // 中：主标题 + 副标题
        // 专家 = 员工卡片（"专家默认"，跟随所选专家默认）；
        // 个人 = 产品首页句（"自动选择"）。
        var isExpert = IsExpertSession;
        var textColumn = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0),
        };
        // The main label and the subtitle both depend on IsExpertSession, read once above, so the
        // two texts always match the same mode.
        textColumn.Children.Add(new TextBlock
        {
            Text = isExpert ? "跟随默认" : "Auto",
            FontSize = 12,
            FontWeight = FontWeights.Normal,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["UiFont"],
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextPrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        textColumn.Children.Add(new TextBlock
        {
            Text = isExpert ? "专家默认" : "自动选择",
            FontSize = 10,
            FontWeight = FontWeights.Normal,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["UiFont"],
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        });
        Grid.SetColumn(textColumn, 1);
        row.Children.Add(textColumn);

        // Only the selected row gets the check glyph in column 2; unselected rows leave that auto
        // column empty and zero-width.
        if (selected)
        {
            var check = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AccentBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            Grid.SetColumn(check, 2);
            row.Children.Add(check);
        }

        // 整行包容器（圆角 tint〔选中态〕）
        var button = new Button
        {
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 1, 0, 1),
            Background = selected
                ? new System.Windows.Media.SolidColorBrush(((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color) { Opacity = 0.12 }
                : System.Windows.Media.Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = row,
        };
        // An empty model id stands for the auto choice; SelectModel sends it to an existing
        // session, and with no session it turns it into a null pending choice.
        button.Click += (_, _) => SelectModel("");
        // Hovering the auto row closes any open vendor submenus, so it does not sit next to a
        // stale flyout.
        button.MouseEnter += (_, _) => CloseVendorSubmenus();

        return button;
    }

    /// <summary>
    /// 模型行：品牌彩色 badge + 名称 + tag + 选中 ✓。
    /// inVendorColumn:
    ///   false = 个人模式右列（badge 在最左，名称紧跟）
    ///   true  = 专家模式二级菜单（已有供应商背景卡，不重复 badge）
    /// </summary>
    private FrameworkElement BuildModelRow(SelectableModel m, bool selected, bool inVendorColumn)
    {
        // Same three-column layout as the auto row, so names and check marks line up across rows.
        var row = new Grid { Margin = new Thickness(10, 1, 10, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 左：品牌色圆 badge（仅不在供应商二级菜单中时显示）
        if (!inVendorColumn)
        {
            // The badge comes from the model id, not the display name. For example,
            // "DeepSeek-Chat" lowercases to "deepseek-chat", matches the second test and gives
            // ("D", blue).
            var (badgeText, badgeColor) = ModelBadge(m.Model);
            var badge = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(7),
                Background = new System.Windows.Media.SolidColorBrush(badgeColor),
                VerticalAlignment = VerticalAlignment.Center,
            };
            badge.Child = new TextBlock
            {
                Text = badgeText,
                FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(badge, 0);
            row.Children.Add(badge);
        }

        // 中：模型名称 + tag（无 badge 时不留左边距）
        var namePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(inVendorColumn ? 0 : 9, 0, 0, 0),
        };
        // The display name comes from m.Name, while SelectModel below receives m.Model, so what is
        // shown and what is stored can differ.
        namePanel.Children.Add(new TextBlock
        {
            Text = m.Name,
            FontSize = 12, FontWeight = FontWeights.Normal,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["UiFont"],
            Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextPrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        // A chip is added only for a non-empty tag, which also keeps TagColor from ever seeing a
        // null or empty tag on this path.
        if (!string.IsNullOrEmpty(m.Tag))
        {
            namePanel.Children.Add(MakeTagChip(m.Tag, false));
        }
        Grid.SetColumn(namePanel, 1);
        row.Children.Add(namePanel);

        // 右：仅选中态 accent ✓（整行单击即切换）
        if (selected)
        {
            var check = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AccentBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            Grid.SetColumn(check, 2);
            row.Children.Add(check);
        }

        // 整行包容器（圆角 tint 选中态）
        var button = new Button
        {
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 1, 0, 1),
            Background = selected
                ? new System.Windows.Media.SolidColorBrush(((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color) { Opacity = 0.12 }
                : System.Windows.Media.Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = row,
        };
        // Each row captures its own model, so a click sends that row's id to SelectModel, which
        // also closes the popup.
        button.Click += (_, _) => SelectModel(m.Model);

        return button;
    }

    /// <summary>品牌彩色圆 badge 文字 + 背景色（按模型 ID 关键字识别）</summary>
    private static (string Text, Color Bg) ModelBadge(string id)
    {
        // Null is treated as an empty id, so ToLowerInvariant and Contains never run on null.
        var lower = (id ?? "").ToLowerInvariant();
        // The tests run in order and the first match wins; an id containing both "glm" and "kimi"
        // gets the "G" badge.
        if (lower.Contains("glm"))
        {
            return ("G", Color.FromRgb(0x12, 0x8F, 0xA6));
        }

        if (lower.Contains("deepseek"))
        {
            return ("D", Color.FromRgb(0x2E, 0x70, 0xDB));
        }

        if (lower.Contains("doubao"))
        {
            return ("豆", Color.FromRgb(0xC7, 0x73, 0x0D));
        }

        if (lower.Contains("kimi"))
        {
            return ("K", Color.FromRgb(0x6A, 0x5A, 0xCD));
        }

        // Fallback: the upper-cased first character on grey, e.g. "abc-1" gives ("A", grey); a
        // null or empty id gives "?".
        return (string.IsNullOrEmpty(id) ? "?" : id.Substring(0, 1).ToUpper(), Color.FromRgb(0x8A, 0x8A, 0x8A));
    }

    /// <summary>
    /// With accent set, the chip uses the theme accent colour and TagColor is skipped; otherwise
    /// the colour depends on the tag text.
    /// </summary>
    private Border MakeTagChip(string text, bool accent)
    {
        // tag chip = 标签色 圆角 7 淡铺底 + 同色字
        var tagColor = accent
            ? ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color
            : TagColor(text);
        // One colour serves twice: at 0.14 opacity for the rounded background and at full strength
        // for the text, so the text stays readable on its own tint.
        return new Border
        {
            CornerRadius = new CornerRadius(7),
            Background = new System.Windows.Media.SolidColorBrush(tagColor) { Opacity = 0.14 },
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["UiFont"],
                Foreground = new System.Windows.Media.SolidColorBrush(tagColor),
            },
        };
    }

    /// <summary>
    /// The first matching keyword wins. "看图价格" returns the first colour because "价格" is tested
    /// before "图". Any tag containing "图" gets the second colour, "看图" included.
    /// </summary>
    private static Color TagColor(string tag)
    {
        if (tag.Contains("价格"))
        {
            return Color.FromRgb(0x10, 0x9E, 0x6B);
        }
        if (tag.Contains("看图") || tag.Contains("图"))
        {
            return Color.FromRgb(0xB5, 0x73, 0x0A);
        }
        if (tag.Contains("推理") || tag.Contains("深度"))
        {
            return Color.FromRgb(0x6A, 0x5A, 0xCD);
        }
        return Color.FromRgb(0x8A, 0x8A, 0x8A);
    }

    /// <summary>
    /// Closes the popup first so a single click both picks the model and dismisses the picker.
    /// </summary>
    private void SelectModel(string model)
    {
        // single-click-select（整行即选中并立即关闭）
        ModelPickerPopup.IsOpen = false;
        var sid = _chat.CurrentSessionId;
        if (sid != null)
        {
            // 已有会话时直接生效，并清除待定选择。
            _pendingModelSelection = null;
            // The third argument comes from ExpertModelPolicy for the active agent; the returned
            // task is discarded, so the chip is refreshed below before the change completes.
            _ = _conv.SetModelAsync(sid, model, ExpertModelPolicy.UpdatesStickyModel(_appState.ActiveAgentId));
        }
        else
        {
            // Without a session, the choice is only remembered; an empty id becomes null, meaning
            // there is nothing to apply later.
            _pendingModelSelection = string.IsNullOrEmpty(model) ? null : model;
        }
        // Runs on both branches so the chip shows the new choice at once.
        UpdateModelChip();
    }

    /// <summary>
    /// Runs when the current session changes; it closes the picker and pushes any choices made
    /// before a session existed into the new one.
    /// </summary>
    private void OnSessionChangedForModelChip()
    {
        ModelPickerPopup.IsOpen = false;
        // A new greeting goes into InputBox.Tag only while the box is empty, so text the user has
        // typed is left alone.
        if (string.IsNullOrEmpty(InputBox.Text))
        {
            InputBox.Tag = NextInputGreeting();
        }
        // Model list reload is fire-and-forget; UpdateModelChip below runs before it finishes.
        _ = _conv.LoadSelectableModelsAsync();

        // 发送前选择：会话建立前被选中的模型随之生效。
        var sid = _chat.CurrentSessionId;
        if (sid != null && !string.IsNullOrEmpty(_pendingModelSelection))
        {
            var pending = _pendingModelSelection;
            // The pending field is cleared before the call, so a second session change cannot
            // apply the same selection again.
            _pendingModelSelection = null;
            _ = _conv.SetModelAsync(sid, pending, ExpertModelPolicy.UpdatesStickyModel(_appState.ActiveAgentId));
        }

        // 会话建立前选择的思考偏好随之生效。
        if (sid != null && _pendingThinkingSelection is { } pendingThinking)
        {
            // Same one-shot pattern for the thinking preference; the property pattern only matches
            // a non-null pending value.
            _pendingThinkingSelection = null;
            _ = _conv.SetThinkingAsync(sid, pendingThinking);
        }
        UpdateModelChip();
    }

    /// <summary>确认发送正文。
    /// 技能面板模式下先检查必填参数是否齐全，缺失则放弃发送（鼠标与键盘发送走同一检查）。
    /// </summary>
    private async Task SendMessageCoreAsync()
    {
        // Trimmed text decides below whether there is anything to send: whitespace-only input
        // counts as empty.
        var text = InputBox.Text.Trim();

        // 待发送的 Excel 附件以文件路径形式写入附加上下文；这些条目不进入图片列表。
        var excelPaths = _pendingImages
            .Where(p => p.FilePath != null)
            .Select(p => p.FilePath!)
            .ToList();
        // Two pending Excel entries produce a block with two lines, "- path1" and "- path2", under
        // the heading, added to the extra context and not sent as images.
        if (excelPaths.Count > 0)
        {
            var lines = string.Join("\n", excelPaths.Select(p => $"- {p}"));
            _chat.AppendPendingExtraContext($"## 用户附加的 Excel 文件\n以下文件路径已就绪，请直接用 read_excel 工具读取，无需 glob 搜索：\n{lines}");
        }

        // Only image entries flow into the image pipeline from here on.
        var ordered = _pendingImages.Where(p => p.FilePath == null).ToList();

        // Skill panel mode: reorder images by panel slot display order.
        // Images bound to slots come first, then any extra attachments.
        var panelSkill = _forcedSkillItem;
        // Images bound to panel slots move to the front in the order the slots are declared; a
        // slot whose image is no longer pending is skipped. Example: slots A→img2 and B→img1 with
        // pending [img1, img2, img3] give [img2, img1, img3].
        if (panelSkill != null && panelSkill.SourceSlots is { Count: > 0 })
        {
            var boundSlotVms = panelSkill.SourceSlots
                .Select(sl => _skillSlotImages.TryGetValue(sl.Key, out var vm) ? vm : null)
                .Where(vm => vm != null && ordered.Contains(vm!))
                .Select(vm => vm!)
                .ToList();
            var extras = ordered.Where(x => !boundSlotVms.Contains(x)).ToList();
            ordered = boundSlotVms.Concat(extras).ToList();
        }

        // Drop panel attachments whose parameter is not currently visible.
        if (_forcedSkillItem != null && _panelFileAttachments.Count > 0)
        {
            // Attachments bound to parameters that VisibleSkillParams does not currently return
            // are removed from the image list.
            var shownKeys = VisibleSkillParams(_forcedSkillItem).Select(p => p.Key).ToHashSet();
            var droppedVms = _panelFileAttachments.Where(kv => !shownKeys.Contains(kv.Key)).Select(kv => kv.Value).ToList();
            if (droppedVms.Count > 0)
            {
                ordered = ordered.Where(x => !droppedVms.Contains(x)).ToList();
            }
        }

        // Pending view models become MessageImage records, with asset reference fields passed by
        // name.
        var images = ordered
            .Select(p => new MessageImage(
                p.Data, p.MimeType, p.FileName, p.SourcePath, p.SourceUrl,
                AssetRefKind: p.AssetRefKind, AssetRefId: p.AssetRefId))
            .ToList();
        // An empty text can be replaced by a sentence built from the panel parameters, but only
        // when the forced skill allows sending without text.
        if (string.IsNullOrEmpty(text) && panelSkill is { CanSendWithoutText: true })
        {
            text = SkillPanelSentence(); // 参数自动提炼（n=1 总结 / n>1 横向对比）
        }
        // Nothing to send: return before any state is reset, so the input and attachments stay as
        // they are.
        if (string.IsNullOrEmpty(text) && images.Count == 0 && excelPaths.Count == 0) { return; }

        // Skill panel required slot check (mouse click path = keyboard Enter path)
        if (_forcedSkillItem != null && SkillPanelMissing().Count > 0) { return; }

        // Skill panel: attach params as forced skill args for the next send
        if (_forcedSkillItem != null)
        {
            var panelArgs = SkillPanelArgs();
            // An empty argument set is stored as null, not as an empty collection.
            _chat.ForcedSkillArgsForNextSend = panelArgs.Count > 0 ? panelArgs : null;
        }

        // Skill panel reset
        ForcedSkillPill.Visibility = Visibility.Collapsed;
        // From here on the skill panel is fully reset; this happens only after every early-return
        // check has passed.
        SkillParamPanel.Visibility = Visibility.Collapsed;
        _forcedSkillItem = null;
        _skillSlotImages.Clear();
        _skillParamValues.Clear();
        _panelFileAttachments.Clear();
        ResetDynamicParamOptions();
        // The panel goes back to its expanded default for the next forced skill.
        _skillPanelExpanded = true;
        _forcedSkillSessionId = null;

        // Clearing the input and collapsing the editor happen before any await, so the box empties
        // as soon as the send is confirmed.
        InputBox.Clear();
        _inputExpanded = false;
        ApplyInputExpand();
        SetSendGlyph(true);
        SendBtn.IsEnabled = true;

        // images and excelPaths were built with ToList, so clearing the pending list here does not
        // empty the lists being sent.
        _pendingImages.Clear();
        PendingImageList.ItemsSource = null;
        PendingImageScroll.Visibility = Visibility.Collapsed;

        // 消息已确认发送后，若当前还没有对话，先创建/切换到一个对话，再把消息发出去。
        if (_chat.CurrentSessionId == null)
        {
            // A conversation is created only when none is current; switching is skipped if the
            // current id already equals the new one.
            var created = await _conv.CreateConversationAsync();
            if (created != null && _chat.CurrentSessionId != created.Id)
            {
                _conv.SwitchConversation(created);
            }
        }

        // 注入被提及的文件后再发送（不阻塞界面）。
        _ = SendWithMentionsAsync(text, images);
    }

    /// <summary>
    /// Mentioned files are expanded into the text and their images are appended after the
    /// attachments; the final send call is not awaited.
    /// </summary>
    private async Task SendWithMentionsAsync(string text, List<MessageImage> images)
    {
        var (expandedText, mentionedImages) = await InjectMentionedFilesAsync(text);
        var allImages = images.Concat(mentionedImages).ToList();
        _chat.SendToLocalAgentAsync(expandedText, allImages);
    }

    // ── 语音会话模式 ──

    private void SetupVoiceMode()
    {
        // Transcripts are dispatched onto this view's dispatcher thread before they are sent.
        _voice.SendTranscript = text =>
        {
            Dispatcher.InvokeAsync(() => SendVoiceTranscriptAsync(text));
        };
        _voice.PropertyChanged += (_, e) =>
        {
            // Each controller property change is handled on the dispatcher. Every change refreshes
            // the voice UI, and a PlayingMessageId change also notifies every message so the
            // speaking indicator follows the playing message.
            Dispatcher.InvokeAsync(() =>
            {
                UpdateVoiceUI();
                if (e.PropertyName == nameof(VoiceModeController.PlayingMessageId) && MessageList.ItemsSource is MessageVmCollection mvc)
                {
                    foreach (var vm in mvc)
                    {
                        vm.NotifySpeakingChanged();
                    }
                }
            });
        };
        // Syncs the voice UI once at setup, before any property change event arrives.
        UpdateVoiceUI();
    }

    private async Task SendVoiceTranscriptAsync(string text)
    {
        // Blank or whitespace-only transcripts are dropped without creating a conversation.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (_chat.CurrentSessionId == null)
        {
            var created = await _conv.CreateConversationAsync();
            if (created != null && _chat.CurrentSessionId != created.Id)
            {
                _conv.SwitchConversation(created);
            }
        }

        // Voice messages skip mention expansion and skill-panel handling and are sent with an
        // empty image list.
        _chat.SendToLocalAgentAsync(text, new List<MessageImage>());
    }

    private void MicEntryBtn_Click(object sender, RoutedEventArgs e)
    {
        // Entering voice mode is left to the controller; the UI updates through the
        // PropertyChanged handler wired in SetupVoiceMode.
        _voice.EnterVoiceMode();
    }
}
