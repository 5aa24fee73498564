/*
 * Handles the chat panel's skill entry pill and parameter panel, file and image attachments, the
 * browser-bridge pill, the context warning banner, the execution-steps panel, the input card
 * border animation and the column layout. Skill state lives in several fields: `_forcedSkillItem`,
 * `_skillParamValues`, `_skillSlotImages`, `_panelFileAttachments` and `_pendingImages`.
 * `ClearForcedSkill` resets these together, and `DropForcedSkillIfSessionChanged` ties them to the
 * session that opened them. Picked files are read into memory, copied into the active project
 * folder when needed and added to `_pendingImages`. `RefreshPendingImagesUI` then rebinds the
 * list, rebuilds the skill panel and updates the send button. The side panel's width comes from
 * `ApplyH5SplitColumns`, which can honour a width the user set by dragging the splitter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class ChatPanelView : UserControl
{
    #region 技能面板

    /// <summary>把技能面板里非空的字段拼成一行摘要，折进用户消息气泡。</summary>
    private string SkillPanelDigest()
    {
        // With no forced skill the digest is empty. Otherwise each visible parameter is formatted
        // by its control type, the parts are joined with "，" and the whole is clipped to
        // DigestMax. For example, two datetime fields of today 09:00 and today 17:00 become "今天
        // 09:00–17:00".
        var item = _forcedSkillItem;
        if (item is null) return "";

        var parts = new List<string>();
        // 连续两个时间字段（起止日期）并成一个区间。
        (string Day, DateTime At)? pendingDate = null;
        // Emits a lone waiting start date as its own part. Every non-datetime field that has a
        // value calls it first, so a start date never pairs with a date that comes after some
        // other field.
        void FlushWindow()
        {
            if (pendingDate is null) return;
            parts.Add(pendingDate.Value.Day);
            pendingDate = null;
        }
        foreach (var p in VisibleSkillParams(item!))
        {
            // Parameters with no stored values, or only empty strings, are skipped before the
            // switch. They don't flush a pending date, so a start and an end date with an empty
            // field between them still pair.
            if (!_skillParamValues.TryGetValue(p.Key, out var values) || values.Count == 0) continue;
            values = values.Where(v => !string.IsNullOrEmpty(v)).ToList();
            if (values.Count == 0) continue;

            switch (p.Control)
            {
                case "datetime":
                    // An unparseable datetime value is left out of the digest, and it closes any
                    // open window so the next date starts fresh.
                    var at = ParsePanelDate(values[0]);
                    if (at is not { } dt)
                    {
                        FlushWindow();
                        break;
                    }
                    // The first date opens the window and the second closes it as one range. A
                    // third date then opens a new window.
                    if (pendingDate is { } open)
                    {
                        parts.Add(JoinDateRange(open.At, dt));
                        pendingDate = null;
                    }
                    else pendingDate = (DigestDate(dt), dt);
                    break;

                case "file":
                    // 文件存的是 @attachment:<原文件名> 形式——摘要只放可读文件名。
                    FlushWindow();
                    // Multiple files are joined with "、", and only this field is clipped to
                    // DigestSingleFieldMax before it joins the full digest.
                    parts.Add(ClipDigest(
                        string.Join("、", values.Select(AttachmentDisplayName)),
                        DigestSingleFieldMax));
                    break;

                case "enum":
                case "multi":
                case "enum_dynamic":
                    FlushWindow();
                    // Choice values are shown through DigestLabel for this parameter, and unlike
                    // the text and file cases they are not clipped per field.
                    parts.Add(string.Join("、", values.Select(v => DigestLabel(p, v))));
                    break;

                case "time":
                    FlushWindow();
                    parts.Add(ClipDigest(string.Join("、", values), DigestSingleFieldMax));
                    break;

                default:
                    FlushWindow();
                    parts.Add(ClipDigest(string.Join("、", values), DigestSingleFieldMax));
                    break;
            }
        }
        FlushWindow();
        // The final flush keeps a trailing lone date. An empty parts list gives "" rather than a
        // clipped empty string.
        return parts.Count == 0 ? "" : ClipDigest(string.Join("，", parts), DigestMax);
    }

    /// <summary>附件参数存的是 @attachment:filename 形式——摘要只显示文件名，不含标记本身。</summary>
    private static string AttachmentDisplayName(string raw)
    {
        // The prefix match is ordinal and case-sensitive, so "@attachment:report.pdf" gives
        // "report.pdf" and any other value is returned unchanged.
        const string prefix = "@attachment:";
        return raw.StartsWith(prefix, StringComparison.Ordinal)
            ? raw[prefix.Length..]
            : raw;
    }

    /// <summary>
    /// On the same calendar day only the end clock is appended, as in "今天 09:00–17:00". Different
    /// days give both full forms with a spaced dash, as in "3月5日 09:00 – 3月6日 18:00".
    /// </summary>
    private static string JoinDateRange(DateTime from, DateTime to)
    {
        if (from.Date == to.Date)
            return $"{DigestDate(from)}–{to:HH:mm}";
        return $"{DigestDate(from)} – {DigestDate(to)}";
    }

    /// <summary>
    /// Compared against DateTime.Today at the time of the call, only today and tomorrow get words.
    /// Every other day, past ones included, uses month and day with no year.
    /// </summary>
    private static string DigestDate(DateTime d)
    {
        var clock = d.ToString("HH:mm");
        if (d.Date == DateTime.Today) return "今天 " + clock;
        if (d.Date == DateTime.Today.AddDays(1)) return "明天 " + clock;
        return $"{d.Month}月{d.Day}日 {clock}";
    }

    /// <summary>
    /// The result is n kept characters plus "…", so a clipped string is n+1 long; with n=5,
    /// "abcdefg" becomes "abcde…".
    /// </summary>
    private static string ClipDigest(string s, int n) =>
        s.Length <= n ? s : s[..n] + "…";

    private void PickImageForSlot(string? slotKey)
    {
        // A snapshot of the current items lets the new image be found by identity after the picker
        // returns. If the dialog is cancelled or the read fails, nothing new appears and the slot
        // keeps its old image.
        var before = new HashSet<PendingImageVm>(_pendingImages);
        PickImageFilesForPanel();

        if (slotKey != null)
        {
            // 按对象身份而不是下标。
            var added = _pendingImages.FirstOrDefault(x => !before.Contains(x));
            if (added != null)
            {
                // Keys already pointing at the same object are removed first so each image object
                // is bound to at most one slot. ToList is needed because the dictionary is changed
                // inside the loop.
                foreach (var k in _skillSlotImages.Where(kv => ReferenceEquals(kv.Value, added))
                             .Select(kv => kv.Key).ToList())
                    _skillSlotImages.Remove(k);
                _skillSlotImages[slotKey] = added;
            }
        }

        // The picker's own refresh rebuilt the panel before the slot was assigned, so this second
        // rebuild shows the new binding.
        BuildSkillParamPanel();
        UpdateSendBtn();
    }

    #endregion

    #region 技能入口条 / 浏览器桥接栏

    /// <summary>
    /// A skill's prompt hint always wins. Without one, the greeting replaces the placeholder only
    /// while the input is empty, otherwise Tag keeps its current value.
    /// </summary>
    private void UpdateInputPlaceholder()
    {
        var hint = _forcedSkillItem?.PromptHint;

        if (!string.IsNullOrEmpty(hint))
        {
            InputBox.Tag = hint;
        }
        else if (string.IsNullOrEmpty(InputBox.Text))
        {
            InputBox.Tag = NextInputGreeting();
        }
    }

    private void OnForcedSkillClear(object sender, RoutedEventArgs e) => ClearForcedSkill();

    /// <summary>按浏览器桥接的绑定状态刷新输入区上方的桥接栏。</summary>
    private void UpdateBrowserBridgePill()
    {
        // Four states are checked in this order: bound to this session, bound to another session,
        // extension connected but unbound, and hidden. A binding with no time remaining counts as
        // no binding.
        var bridge = BrowserBridgeService.Shared;
        var binding = bridge.CurrentBinding;
        var currentSessionId = _chat.CurrentSessionId;

        if (binding != null && binding.Remaining > TimeSpan.Zero && binding.SessionId == currentSessionId)
        {
            // 本会话接管中
            var mins = (int)binding.Remaining.TotalMinutes;
            BrowserBridgeText.Text = mins >= 1 ? $"浏览器已接管 · 剩余 {mins} 分" : "浏览器已接管 · 不到 1 分";
            BrowserBridgeActionBtn.Visibility = Visibility.Collapsed;
            BrowserBridgeUnbindBtn.Visibility = Visibility.Visible;
            BrowserBridgePill.ToolTip = ActionsTooltip(bridge);
            BrowserBridgePill.Visibility = Visibility.Visible;
        }
        else if (binding != null && binding.Remaining > TimeSpan.Zero)
        {
            // 另一个会话接管中
            BrowserBridgeText.Text = "浏览器接管在另一个会话";
            BrowserBridgeActionBtn.Content = "接到这里";
            // Without a current session id there is nothing to bind to, so the action is disabled.
            BrowserBridgeActionBtn.IsEnabled = !string.IsNullOrEmpty(currentSessionId);
            BrowserBridgeActionBtn.Visibility = Visibility.Visible;
            BrowserBridgeUnbindBtn.Visibility = Visibility.Collapsed;
            BrowserBridgePill.ToolTip = null;
            BrowserBridgePill.Visibility = Visibility.Visible;
        }
        else if (bridge.ExtensionIsConnected)
        {
            // 扩展在线，尚未接管
            BrowserBridgeText.Text = "浏览器已连接";
            BrowserBridgeActionBtn.Content = "接进这次会话";
            BrowserBridgeActionBtn.IsEnabled = !string.IsNullOrEmpty(currentSessionId);
            BrowserBridgeActionBtn.Visibility = Visibility.Visible;
            BrowserBridgeUnbindBtn.Visibility = Visibility.Collapsed;
            BrowserBridgePill.ToolTip = ActionsTooltip(bridge);
            BrowserBridgePill.Visibility = Visibility.Visible;
        }
        else
        {
            BrowserBridgePill.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>桥接栏提示：本次可用动作；尚无动作时提示未握手。</summary>
    private static string ActionsTooltip(BrowserBridgeService bridge)
    {
        var effective = bridge.EffectiveActions;
        return effective.Count == 0
            ? "尚未与扩展握手"
            : "本次可用动作：" + string.Join("、", effective);
    }

    private void OnBrowserBridgeBind(object sender, RoutedEventArgs e)
    {
        // An empty or missing session id does nothing. Any existing binding is dropped with reason
        // "rebind" before binding this session, then the pill is redrawn.
        if (_chat.CurrentSessionId is not { Length: > 0 } sid) return;
        var bridge = BrowserBridgeService.Shared;
        bridge.Unbind("rebind");
        bridge.Bind(sid, "SyneRen 会话");
        UpdateBrowserBridgePill();
    }

    private void OnBrowserBridgeUnbind(object sender, RoutedEventArgs e)
    {
        BrowserBridgeService.Shared.Unbind("user");
        UpdateBrowserBridgePill();
    }

    /// <summary>清掉入口条状态。</summary>
    private void ClearForcedSkill()
    {
        // Clears the next-send skill id and args on the chat model as well as the local panel
        // maps. The picked images themselves stay in _pendingImages; only their slot and parameter
        // links are dropped.
        _chat.ForcedSkillIdForNextSend = null;
        _chat.ForcedSkillArgsForNextSend = null;
        _forcedSkillSessionId = null;
        _forcedSkillItem = null;
        _skillSlotImages.Clear();
        _skillParamValues.Clear();
        _panelFileAttachments.Clear();
        ResetDynamicParamOptions();
        _skillPanelExpanded = true;   // 下次进入技能必须展开；折叠态不允许跨技能残留
        ForcedSkillPill.Visibility = Visibility.Collapsed;
        SkillParamPanel.Visibility = Visibility.Collapsed;
        UpdateInputPlaceholder();
    }

    #endregion

    #region 动态选项

    private void ResetDynamicParamOptions()
    {
        // New dictionary instances are assigned rather than clearing the old ones, and the
        // loaded-for key goes back to "".
        _dynamicParamOptions = new Dictionary<string, List<SceneParamOption>>();
        _dynamicOptionsState = ChatPanelView.DynamicOptionsState.Idle;
        _dynamicOptionsLoadedFor = "";
        _skillParamPrefill = new Dictionary<string, string>();
    }

    /// <summary>会话一切换，技能面板跟着聊天记录走——旧会话的技能说明和图片不能续到新会话里。</summary>
    private void DropForcedSkillIfSessionChanged()
    {
        // Returns early when no skill is active. Otherwise any mismatch between the stored and
        // current session id clears the skill, including null against a real id.
        if (ForcedSkillPill.Visibility != Visibility.Visible && _forcedSkillItem == null) return;
        if (_forcedSkillSessionId == _chat.CurrentSessionId) return;
        ClearForcedSkill();
    }

    #endregion

    #region 附件：图片和文档

    private void OnAttachImage(object sender, RoutedEventArgs e)
    {
        // Each chosen file is read whole and copied into the project if needed. A file that fails
        // is skipped silently while the rest continue, and the list is refreshed once at the end.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片和文档|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.pdf;*.txt;*.csv;*.md;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx|图片文件|*.jpg;*.jpeg;*.png;*.gif;*.webp|文档文件|*.pdf;*.txt;*.csv;*.md;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx|所有文件|*.*",
            Title = "选择图片或文档",
            Multiselect = true
        };
        if (dlg.ShowDialog() != true) return;

        foreach (var path in dlg.FileNames)
        {
            // The check is only that the file exists, so files picked through "所有文件" pass and get
            // their MIME type from ImageMimeFor.
            if (!IsSupportedAttachmentPath(path)) continue;
            try
            {
                var (bytes, mime, fileName) = ReadAttachmentForModel(path);
                var stored = CopyIntoProjectIfNeeded(path);
                _pendingImages.Add(new PendingImageVm(bytes, mime, fileName, sourcePath: stored));
            }
            catch { /* 文件读取失败 */ }
        }
        RefreshPendingImagesUI();
    }

    /// <summary>专用图片槽：只允许图片，避免文档混进素材图。</summary>
    private void PickImageFilesForPanel()
    {
        // Single selection: at most one item is added per call, which PickImageForSlot relies on
        // to find the new image.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.webp|所有文件|*.*",
            Title = "选择素材图",
            Multiselect = false
        };
        if (dlg.ShowDialog() != true) return;
        var path = dlg.FileName;
        if (!IsSupportedAttachmentPath(path)) return;
        try
        {
            var (bytes, mime, fileName) = ReadAttachmentForModel(path);
            var stored = CopyIntoProjectIfNeeded(path);
            _pendingImages.Add(new PendingImageVm(bytes, mime, fileName, sourcePath: stored));
        }
        catch { /* 读取失败忽略 */ }
        RefreshPendingImagesUI();
    }

    private void OnRemovePendingImage(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the item. Any panel file parameter linked to the same object is
        // unlinked and its values emptied, so the digest no longer lists it.
        if (sender is not Button btn) return;
        var vm = btn.Tag as PendingImageVm;
        if (vm != null)
        {
            _pendingImages.Remove(vm);
            foreach (var key in _panelFileAttachments
                         .Where(kv => ReferenceEquals(kv.Value, vm))
                         .Select(kv => kv.Key).ToList())
            {
                _panelFileAttachments.Remove(key);
                _skillParamValues[key] = new List<string>();
            }
        }
        RefreshPendingImagesUI();
    }

    private void DropPanelFileAttachment(string key)
    {
        // This is the inverse link removal, keyed by parameter. It does not refresh the list
        // itself.
        if (!_panelFileAttachments.TryGetValue(key, out var vm)) return;
        _panelFileAttachments.Remove(key);
        _pendingImages.Remove(vm);
    }

    private void RefreshPendingImagesUI()
    {
        // A fresh list instance each time changes the ItemsSource reference.
        PendingImageList.ItemsSource = _pendingImages.ToList();   // 用 ToList() 触发 ItemsControl 重绘
        PendingImageScroll.Visibility = _pendingImages.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Per-parameter image slots are drawn from _pendingImages, so the panel is rebuilt
        // whenever a skill is active.
        if (_forcedSkillItem != null) BuildSkillParamPanel();   // refresh per-param image slots
        UpdateSendBtn();
    }

    private static string ImageMimeFor(string path)
    {
        // Matching is on the lowercased extension; any extension not listed maps to
        // "application/octet-stream".
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".jpg":
            case ".jpeg":
                return "image/jpeg";
            case ".png":
                return "image/png";
            case ".gif":
                return "image/gif";
            case ".webp":
                return "image/webp";
            case ".pdf":
                return "application/pdf";
            case ".txt":
                return "text/plain";
            case ".csv":
                return "text/csv";
            case ".md":
                return "text/plain";
            case ".doc":
                return "application/msword";
            case ".docx":
                return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            case ".xls":
                return "application/vnd.ms-excel";
            case ".xlsx":
                return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            case ".ppt":
                return "application/vnd.ms-powerpoint";
            case ".pptx":
                return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
            case ".docm":
                return "application/vnd.ms-word.document.macroEnabled.12";
            case ".xlsm":
                return "application/vnd.ms-excel.sheet.macroEnabled.12";
            case ".pptm":
                return "application/vnd.ms-powerpoint.presentation.macroEnabled.12";
        }
        return "application/octet-stream";
    }

    /// <summary>
    /// The whole file is loaded into memory. Read exceptions propagate to the callers' catch
    /// blocks, so a failed file never reaches _pendingImages.
    /// </summary>
    private static (byte[] bytes, string mime, string fileName) ReadAttachmentForModel(string path)
    {
        var mime = ImageMimeFor(path);
        var fileName = Path.GetFileName(path);
        var bytes = File.ReadAllBytes(path);
        return (bytes, mime, fileName);
    }

    private static bool IsSupportedAttachmentPath(string path)
    {
        return File.Exists(path);
    }

    private string? CurrentWorkingFolder()
    {
        // Gives the folder of the project matching the active container id. It returns null when
        // there is no active id, no matching project or an empty folder path.
        var cid = _appState.ActiveContainerId;
        if (!string.IsNullOrEmpty(cid))
        {
            var p = _container.Projects.FirstOrDefault(x => x.Id == cid);
            if (!string.IsNullOrEmpty(p?.FolderPath)) return p!.FolderPath;
        }
        return null;
    }

    private string CopyIntoProjectIfNeeded(string sourcePath)
    {
        // Returns the path to store with the attachment. That is the source itself when there is
        // no project folder, when the file sits directly in that folder (case-insensitive,
        // trailing separators ignored), or when anything throws; otherwise it is the copy. A file
        // in a subfolder of the project is still copied.
        try
        {
            var folder = CurrentWorkingFolder();
            if (string.IsNullOrEmpty(folder) || !File.Exists(sourcePath))
                return sourcePath;

            var fullSource = Path.GetFullPath(sourcePath);
            var sourceDir = Path.GetDirectoryName(fullSource);
            if (!string.IsNullOrEmpty(sourceDir) &&
                string.Equals(sourceDir.TrimEnd('/', '\\'),
                              folder.TrimEnd('/', '\\'),
                              StringComparison.OrdinalIgnoreCase))
                return sourcePath;

            var destPath = UniqueAttachmentPath(Path.Combine(folder, Path.GetFileName(sourcePath)));
            File.Copy(sourcePath, destPath, overwrite: false);
            // Called only after a successful copy, so the extractor sees the new file in the
            // folder.
            CriteriaAutoExtract.OnDocumentsChanged(folder);
            return destPath;
        }
        catch
        {
            return sourcePath;
        }
    }

    /// <summary>
    /// An existing "a.png" yields "a_1.png", then "a_2.png", up to suffix 9999. If all are taken
    /// the base path comes back, File.Copy without overwrite throws, and the caller falls back to
    /// the source path.
    /// </summary>
    private static string UniqueAttachmentPath(string basePath)
    {
        if (!File.Exists(basePath)) return basePath;
        var dir = Path.GetDirectoryName(basePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(basePath);
        var ext = Path.GetExtension(basePath);
        for (var i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return basePath;
    }

    #endregion

    #region 上下文警告

    private void UpdateContextWarning()
    {
        if (_chat.ContextWarning != null)
        {
            // The banner shows the short warning text and keeps the raw text as a hover tooltip
            // when there is one.
            ContextWarningBanner.Visibility = Visibility.Visible;
            ContextWarningText.Text = _chat.ContextWarning;
            // 原文放在 tooltip 里，悬停可看。
            ContextWarningText.ToolTip = string.IsNullOrEmpty(_chat.ContextWarningRaw)
                ? null
                : _chat.ContextWarningRaw;
        }
        else
        {
            ContextWarningBanner.Visibility = Visibility.Collapsed;
        }
    }

    private void DismissWarningBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the model's warning, not just hiding the banner, keeps later
        // UpdateContextWarning calls from showing it again.
        _chat.ContextWarning = null;
        ContextWarningBanner.Visibility = Visibility.Collapsed;
    }

    #endregion

    #region 执行步骤面板

    private void UpdateThinkingPanel()
    {
        // Uses the live steps, or else those of the last assistant message that has any. With
        // neither, a new empty list is made on every call, so the rebuild below runs each time but
        // shows nothing.
        var steps = _chat.CurrentThinkingSteps; if (steps.Count == 0)
        {
            var lastMsg = _chat.Messages.LastOrDefault(m =>
                m.Role == MessageRole.Assistant && m.ThinkingSteps.Count > 0);
            steps = lastMsg?.ThinkingSteps ?? new List<ThinkingStep>();
        }

        var isStreaming = _chat.Messages.Any(m => m.IsStreaming);
        var displaySteps = StepSettling.ForDisplay(steps, isStreaming);

        // View models are rebuilt only when the steps list object or the streaming flag changes.
        // Steps added to the same list while the flag stays the same don't trigger a rebuild here.
        if (!ReferenceEquals(steps, _lastThinkingStepsRef) || isStreaming != _lastThinkingStreaming)
        {
            _lastThinkingStepsRef = steps;
            _lastThinkingStreaming = isStreaming;

            _thinkingVms.Clear();
            foreach (var s in displaySteps)
                _thinkingVms.Add(new ThinkingStepVm(s, false));

            ThinkingEmptyState.Visibility = displaySteps.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // The status text and the dot each take one fixed value per state: streaming, finished
        // with steps, or empty.
        ThinkingStatusText.Text = isStreaming
            ? "执行中…"
            : displaySteps.Count > 0
                ? $"{displaySteps.Count} 步完成"
                : "执行过程";

        ThinkingStatusDot.Fill = new SolidColorBrush(isStreaming
            ? Color.FromRgb(0xB8, 0x8A, 0x33)
            : displaySteps.Count > 0
                ? Color.FromRgb(0x3F, 0x8F, 0x5F)
                : Color.FromRgb(0x9A, 0xA0, 0xAD));
    }

    private void ScrollToBottom()
    {
        // While following is suspended the view doesn't jump. Otherwise the scroll is queued at
        // Loaded priority so it runs after the new content is laid out.
        if (_railFollowSuspended)
            return;
        Dispatcher.InvokeAsync(MessageScroll.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    #endregion

    #region 输入框动画

    /// <summary>
    /// The theme is read on each access, so a theme change applies at the next hover or focus
    /// event.
    /// </summary>
    private Color InputBorderRest =>
        ThemeManager.Shared.IsDarkMode ? Color.FromRgb(0x2E, 0x2E, 0x2B) : Color.FromRgb(0xF3, 0xF4, 0xF6);
    private Color InputBorderHover =>
        ThemeManager.Shared.IsDarkMode ? Color.FromRgb(0x3C, 0x3C, 0x38) : Color.FromRgb(0xE8, 0xEA, 0xED);
    private Color InputBorderFocus =>
        ThemeManager.Shared.IsDarkMode ? Color.FromRgb(0x5A, 0x5A, 0x55) : Color.FromRgb(0xC8, 0xCC, 0xD2);

    private void InputCard_MouseEnter(object sender, MouseEventArgs e) => AnimateInputCardBorder(InputBorderHover);
    private void InputCard_MouseLeave(object sender, MouseEventArgs e) => AnimateInputCardBorder(InputBorderRest);
    private void InputBox_GotFocus(object sender, RoutedEventArgs e) => AnimateInputCardBorder(InputBorderFocus);
    private void InputBox_LostFocus(object sender, RoutedEventArgs e) => AnimateInputCardBorder(InputBorderRest);

    /// <summary>
    /// A 180 ms ease-out runs from the current colour. BeginAnimation replaces any running
    /// animation on the property, so quick hover and focus changes don't stack.
    /// </summary>
    private void AnimateInputCardBorder(Color to)
    {
        var anim = new ColorAnimation(to, new Duration(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        InputCardBorder.BeginAnimation(SolidColorBrush.ColorProperty, anim);
    }

    #endregion

    #region 分栏布局

    /// <summary>
    /// Star widths of 1.6 to 1 split the free space. With 1300 px free, chat gets 800 and steps get
    /// 500, subject to the 360 and 420 minimums.
    /// </summary>
    private void SetSplitColumns()
    {
        ChatColumn.MinWidth = 360;
        ChatColumn.MaxWidth = double.PositiveInfinity;
        ChatColumn.Width = new GridLength(1.6, GridUnitType.Star);
        ThinkingColumn.MinWidth = 420;
        ThinkingColumn.MaxWidth = double.PositiveInfinity;
        ThinkingColumn.Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// A zero width with a zero minimum hides the steps column entirely.
    /// </summary>
    private void SetSingleChatColumn()
    {
        ChatColumn.MinWidth = 300;
        ChatColumn.MaxWidth = double.PositiveInfinity;
        ChatColumn.Width = new GridLength(1, GridUnitType.Star);
        ThinkingColumn.MinWidth = 0;
        ThinkingColumn.MaxWidth = double.PositiveInfinity;
        ThinkingColumn.Width = new GridLength(0);
    }

    public bool IsH5PanelShown { get; private set; }

    public event EventHandler? H5PanelShownChanged;

    /// <summary>
    /// Setting the same value does nothing. Hiding forgets the dragged width so the next show uses
    /// the default split, and listeners are told after the state changes.
    /// </summary>
    private void SetH5PanelShown(bool shown)
    {
        if (shown == IsH5PanelShown) return;
        IsH5PanelShown = shown;
        if (!shown) _h5UserPanelWidth = null;
        H5PanelShownChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyH5SplitColumns()
    {
        // The space for the two columns is the grid width minus every other column's actual width.
        double available = 0;
        if (Content is Grid grid)
        {
            available = grid.ActualWidth;
            foreach (var col in grid.ColumnDefinitions)
            {
                if (!ReferenceEquals(col, ChatColumn) && !ReferenceEquals(col, ThinkingColumn))
                    available -= col.ActualWidth;
            }
        }

        ChatColumn.MinWidth = 300;
        ChatColumn.MaxWidth = double.PositiveInfinity;
        ChatColumn.Width = new GridLength(1, GridUnitType.Star);
        ThinkingColumn.MinWidth = 280;
        ThinkingColumn.MaxWidth = double.PositiveInfinity;

        // Before layout the widths are 0, so a 1.2 star ratio is used instead of a pixel width.
        if (available < 1)
        {
            ThinkingColumn.Width = new GridLength(1.2, GridUnitType.Star);
            return;
        }

        // The panel gets the fixed pixel width from Split, which is given the user's dragged width
        // when there is one.
        var (_, panelWidth) = H5PanelLayout.Split(available, _h5UserPanelWidth);
        ThinkingColumn.Width = new GridLength(panelWidth);
    }

    private void OnThirdPanelSplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Only while the side panel is shown, the dragged width is saved and the layout reapplied
        // so Split can adjust it.
        if (!IsH5PanelShown) return;
        _h5UserPanelWidth = ThinkingColumn.ActualWidth;
        ApplyH5SplitColumns();
    }

    #endregion
}
