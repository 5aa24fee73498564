/*
 * Runs the chat panel's right-hand column and its attachments. ApplyThirdPanelMode reads the
 * shared app state to pick the right column's content: the side-panel path, an H5 preview, a web
 * report, an Excel view, or the chat alone. The MainWeb and ExcelWeb wrappers are built on first
 * use and do the navigation. Page hints reported by the report browser are stored in app state and
 * drive the automation banner, which is rebuilt from the hint's tool list. Files dropped or pasted
 * into the input box, and http(s) image links dragged onto it, become pending attachments; remote
 * images are fetched in the background and checked before they join the list on the UI thread.
 * Chat images are previewed, saved or located in the design history by handlers that take the
 * MessageImageVm from the sender's DataContext.
 */
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using AIAssistantClient.Views.SidePanel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace AIAssistantClient.Views;

public partial class ChatPanelView
{
    /// <summary>
    /// Picks the layout by priority: the side-panel feature, then an H5 preview, then Web mode with
    /// info present, then Excel mode with a non-empty path, and otherwise the chat alone.
    /// Navigation only starts when IsLoaded is true, so a call made before load only sets
    /// visibility and columns. RefreshThirdPanel re-runs the whole decision.
    /// </summary>
    private void ApplyThirdPanelMode()
    {
        if (SidePanelFeature.IsEnabled)
        {
            // The early return leaves every panel, the H5 flag and FolderChip exactly as they
            // were, because the side-panel path owns the layout.
            ApplyThirdPanelModeWithSidePanel();
            return;
        }
        // H5 预览优先（和 SidePanelHost 规则一致）：有 h5Preview 走右侧单窗口，左侧保持正常尺寸
        if (_appState.H5PreviewPanel != null)
        {
            ThinkingPanel.Visibility = Visibility.Collapsed;
            ExcelPanelBorder.Visibility = Visibility.Collapsed;
            ThirdPanelSplitter.Visibility = Visibility.Visible;
            Grid.SetColumn(WebPanelBorder, 4);  // H5 走右侧大窗口
            Grid.SetColumnSpan(WebPanelBorder, 1);
            // 面板首次显示时清空用户拖动过的宽度
            if (!IsH5PanelShown) _h5UserPanelWidth = null;
            // The width is reset only while the panel is not yet marked shown. Re-applying while
            // the H5 preview stays open therefore keeps the user's dragged width, and
            // SetH5PanelShown(true) right after makes later passes count as already shown.
            ApplyH5SplitColumns();
            SetH5PanelShown(true);
            // The navigation task is started but not awaited, so this method returns before the
            // page has loaded.
            if (IsLoaded)
                NavigateWebPanelAsync(
                    _appState.H5PreviewPanel.Url,
                    _appState.H5PreviewPanel.Title,
                    _appState.H5PreviewPanel.BfpToken);
            // The return skips the shared tail below, so SetH5PanelShown(false) and the FolderChip
            // collapse only run for the web, Excel and fallback branches.
            return;
        }
        // Both conditions must hold. Web mode with null WebPanelInfo fails here and also fails the
        // Excel test, so it falls through to the chat-only branch.
        if (_appState.ThirdPanelMode == ThirdPanelMode.Web && _appState.WebPanelInfo != null)
        {
            ThinkingPanel.Visibility = Visibility.Collapsed;
            ExcelPanelBorder.Visibility = Visibility.Collapsed;
            ThirdPanelSplitter.Visibility = Visibility.Visible;
            Grid.SetColumn(WebPanelBorder, 4);  // Web 也占右侧
            Grid.SetColumnSpan(WebPanelBorder, 1);
            SetSplitColumns();
            if (IsLoaded)
                NavigateWebPanelAsync(
                    _appState.WebPanelInfo.Url,
                    _appState.WebPanelInfo.Title,
                    _appState.WebPanelInfo.BfpToken);
        }
        else if (_appState.ThirdPanelMode == ThirdPanelMode.Excel
                 && !string.IsNullOrEmpty(_appState.ExcelFilePath))
        {
            // The web border is hidden explicitly in this branch because only
            // NavigateWebPanelAsync makes it visible again.
            WebPanelBorder.Visibility = Visibility.Collapsed;
            ThinkingPanel.Visibility = Visibility.Collapsed;
            ThirdPanelSplitter.Visibility = Visibility.Visible;
            SetSplitColumns();
            ExcelPanelBorder.Visibility = Visibility.Visible;
            if (IsLoaded)
                NavigateExcelPanelAsync(_appState.ExcelFilePath);
        }
        else
        {
            // Covers Thinking mode, Web mode without info, and Excel mode with an empty path. The
            // web border goes back to column 4 with span 1, so a later web show starts in the
            // right column.
            WebPanelBorder.Visibility = Visibility.Collapsed;
            ExcelPanelBorder.Visibility = Visibility.Collapsed;
            ThinkingPanel.Visibility = Visibility.Collapsed;
            ThirdPanelSplitter.Visibility = Visibility.Collapsed;
            SetSingleChatColumn();
            Grid.SetColumn(WebPanelBorder, 4);
            Grid.SetColumnSpan(WebPanelBorder, 1);
        }
        // Every non-H5 branch clears the H5 shown flag, so the next H5 preview counts as a first
        // show and starts from the default width.
        SetH5PanelShown(false);
        FolderChip.Visibility = Visibility.Collapsed;
        UpdateNoSessionOverlay();
    }

    /// <summary>
    /// 右侧报告浏览器,首次访问时创建。
    /// </summary>
    private H5PanelWebView MainWeb
    {
        // The wrapper is created on first access and cached, so the NavigationCompletedUi handler
        // is subscribed only once. BeforeNavigate clears the stored hint and hides the banner
        // until the new page reports its own hint.
        get
        {
            if (_mainWeb != null) return _mainWeb;
            // Page hints from this browser are routed to ApplyPageHint through CreateH5Deps.
            _mainWeb = new H5PanelWebView(MainWebView2, CreateH5Deps(ApplyPageHint), true, null)
            {
                // 切页前清空页面提示,避免旧提示残留
                BeforeNavigate = () => { _appState.CurrentPageHint = null; UpdateAutomationBanner(); }
            };
            // 导航完成后刷新后退键
            _mainWeb.NavigationCompletedUi += UpdateWebBackButton;
            return _mainWeb;
        }
    }

    /// <summary>
    /// Created lazily with ??= on the first Excel navigation and reused afterwards.
    /// </summary>
    private ExcelPanelWebView ExcelWeb => _excelWeb ??= new ExcelPanelWebView(ExcelWebView2);


    /// <summary>
    /// 创建生成面板的依赖(生成分享页 / 转到普通对话 / 页面提示)。
    /// </summary>
    /// <param name="onPageHint">写入本会话的页面提示(自动化条带)。</param>
    internal H5PanelWebView.Deps CreateH5Deps(System.Action<PageHintBadge> onPageHint)
    {
        // The lambda reads CurrentSessionId each time it is invoked, not when the deps are built,
        // so it always gives the origin URL of the session that is current at that moment. It
        // gives null when no session is open.
        string? sessionWebUrl() => _chat.CurrentSessionId is { } id ? _conv.WebOriginUrl(id) : null;

        // Adapts the task-returning handler to the void callback; the returned task is discarded.
        void onLivePublish(IReadOnlyList<string> ids) => HandleLivePublishAsync(ids);

        void onLiveHandoff(IReadOnlyList<string> ids) => HandleLiveHandoff(ids);

        return new H5PanelWebView.Deps(_config, _api, _menuService, sessionWebUrl,
            onLivePublish, onLiveHandoff, onPageHint);
    }

    /// <summary>
    /// 设本会话的页面提示(自动化条带)。
    /// </summary>
    internal void ApplyPageHint(PageHintBadge hint)
    {
        // Stores the hint for this session, mirrors its registry config into the shared
        // WebViewRegistry, then redraws the banner. All three steps follow from the one hint.
        _appState.CurrentPageHint = hint;
        WebViewRegistry.Shared.CurrentPageConfig = H5PanelWebView.RegistryConfigOf(hint);
        UpdateAutomationBanner();
    }

    private async Task NavigateExcelPanelAsync(string filePath)
    {
        // Only the file name is shown in the title, not the full path.
        ExcelPanelTitle.Text = Path.GetFileName(filePath);
        // 先让布局拿到真实尺寸再导航
        UpdateLayout();
        await ExcelWeb.NavigateAsync(filePath);
    }

    private void BtnWebBack_Click(object sender, RoutedEventArgs e)
    {
        // Before CoreWebView2 is initialised, the null-conditional makes the test false and the
        // click does nothing.
        if (MainWebView2.CoreWebView2?.CanGoBack == true)
            MainWebView2.CoreWebView2.GoBack();
    }

    /// <summary>
    /// Home returns to the URL that NavigateWebPanelAsync last recorded. If none is recorded yet,
    /// or it is not an absolute URI, the click is ignored.
    /// </summary>
    private void BtnWebHome_Click(object sender, RoutedEventArgs e)
    {
        // "主页" 回到本会话的来源地址
        if (_webOriginUrl != null && Uri.TryCreate(_webOriginUrl, UriKind.Absolute, out var uri))
            MainWebView2.Source = uri;
    }

    private void BtnWebReload_Click(object sender, RoutedEventArgs e)
    {
        MainWebView2.CoreWebView2?.Reload();
    }

    private void BtnWebZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Steps by 0.1 and is capped at 3.0; for example, 2.95 becomes 3.0 rather than 3.05.
        MainWebView2.ZoomFactor = Math.Min(MainWebView2.ZoomFactor + 0.1, 3.0);
    }

    private void BtnWebZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // Steps down by 0.1 with a floor of 0.5; for example, 0.55 becomes 0.5.
        MainWebView2.ZoomFactor = Math.Max(MainWebView2.ZoomFactor - 0.1, 0.5);
    }

    /// <summary>导航完成后刷新后退按钮状态</summary>
    private void UpdateWebBackButton()
    {
        BtnWebBack.IsEnabled = MainWebView2.CoreWebView2?.CanGoBack == true;
    }

    /// <summary>跳转完成后补注入深色主题 —— 经 MainWeb</summary>
    private void InjectDarkThemeToWebView()
    {
        // Does nothing if the browser was never created, so the report browser is not built just
        // to inject a theme.
        _mainWeb?.InjectDarkTheme();
    }

    /// <summary>
    /// 右侧报告窗口导航 —— 经 MainWeb。
    /// </summary>
    private async Task NavigateWebPanelAsync(string url, string title, string? bfpToken = null)
    {
        WebPanelTitle.Text = title;
        WebPanelBorder.Visibility = Visibility.Visible;
        // Recorded before navigating so the Home button can return to this address after later
        // in-page navigation.
        _webOriginUrl = url;
        UpdateLayout();                     // 让 WebPanelBorder / WebView2 拿到最终布局尺寸
        await MainWeb.NavigateAsync(url, bfpToken);
    }

    /// <summary>生成面板"点击生成分享页"。</summary>
    private async Task HandleLivePublishAsync(IReadOnlyList<string> ids)
    {
        // The outgoing message text is built from the report ids before any session work, so it
        // does not depend on which session ends up current.
        var text = SelfHostedReport.PublishMessageText(ids);
        Logger.Info("[H5Live] 点击生成分享页 ids=" + string.Join(",", ids));
        try
        {
            // With no current session a new one is created first. If creation returns null, the
            // user is told and nothing is sent.
            if (_chat.CurrentSessionId == null)
            {
                // 创建会话后立刻切过去，避免往错会话发消息
                var conv = await _conv.CreateConversationAsync();
                if (conv == null)
                {
                    _appState.ShowBubble("新建会话失败，这句没发出去", BubbleType.Error);
                    return;
                }
                // Switches only if the current id is not already the new one, so a switch is not
                // repeated when creation has already made it current.
                if (_chat.CurrentSessionId != conv.Id)
                    _conv.SwitchConversation(conv);
            }

            // Any streaming message in the current session blocks the send; the user is asked to
            // click again after the reply ends.
            if (_chat.Messages.Any(m => m.IsStreaming))
            {
                _appState.ShowBubble("这一轮还在回复，结束后再点「生成分享页」", BubbleType.Warning);
                Logger.Warn("[H5Live] 生成分享页未发出：当前会话正在流式");
                return;
            }

            // The message is sent with an empty image list, so only the text goes out.
            await _chat.SendToLocalAgentAsync(text, new List<MessageImage>());
        }
        catch (Exception ex)
        {
            // Any failure, whether creating, switching or sending, ends here with a log line and
            // an error bubble; nothing is rethrown.
            Logger.Warn("[H5Live] 生成分享页发送失败: " + ex.Message);
            _appState.ShowBubble("这句没发出去，请稍后再试", BubbleType.Error);
        }
    }

    /// <summary>生成面板「转到普通对话」深链。</summary>
    private void HandleLiveHandoff(IReadOnlyList<string> ids)
    {
        // 快照当前会话：路由落地前用户若已切走，仍带原会话
        string? handedFrom = _chat.CurrentSessionId;
        // The session id is read once and passed in, so a later session switch does not change the
        // link. A null result is treated as having no session to hand off from.
        var url = SelfHostedReport.HandoffUrl(ids, handedFrom);
        if (url == null)
        {
            Logger.Warn("[H5Live] 转到普通对话未发出：没有当前会话 ids=" + string.Join(",", ids));
            _appState.ShowBubble("找不到这份报告所在的会话，没能转过去", BubbleType.Warning);
            return;
        }
        Logger.Info("[H5Live] 点击转到普通对话 ids=" + string.Join(",", ids)
            + " from=" + (handedFrom is { Length: > 8 } hs ? hs.Substring(0, 8) : handedFrom));
        // A false return means the in-process deep-link router did not accept the URL, and the
        // user is asked to retry.
        if (!DeepLinkService.RouteInProcess(url))
        {
            Logger.Warn("[H5Live] 转到普通对话未发出：深链路由尚未就绪");
            _appState.ShowBubble("客户端还没准备好，稍后再点一次", BubbleType.Warning);
        }
    }

    /// <summary>更新自动化条状栏</summary>
    private void UpdateAutomationBanner()
    {
        // With no hint the banner is hidden and the tool list is left as it was. With a hint the
        // count text and the expand button show only when there is at least one tool; for example,
        // 3 tools give "3 个字段", and 0 tools give an empty label and no button.
        var hint = _appState.CurrentPageHint;
        if (hint == null)
        {
            AutomationBanner.Visibility = Visibility.Collapsed;
            return;
        }
        AutomationBanner.Visibility = Visibility.Visible;
        var count = hint.Tools.Count;
        AutomationToolCount.Text = count > 0 ? $"{count} 个字段" : "";
        AutomationExpandBtn.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // 重建工具明细
        AutomationToolsPanel.Children.Clear();
        if (hint.Tools.Count > 0)
        {
            // The page name heads the list and is added only when there are tools to list.
            AutomationToolsPanel.Children.Add(new TextBlock
            {
                Text = hint.PageName,
                FontSize = 10,
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromArgb(178, 124, 58, 237)),
                Margin = new Thickness(0, 0, 0, 4),
                FontFamily = App.UiFontFamily
            });
            // Each tool becomes one horizontal row: a bullet, then a column holding the name in
            // the mono font and, when present, a wrapped description.
            foreach (var schema in hint.Tools)
            {
                var toolPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                toolPanel.Children.Add(new TextBlock
                {
                    Text = "·",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromArgb(128, 124, 58, 237)),
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Top
                });
                var toolText = new StackPanel();
                toolText.Children.Add(new TextBlock
                {
                    Text = schema.Name,
                    FontSize = 10,
                    FontFamily = App.MonoFontFamily,
                    Foreground = new SolidColorBrush(Color.FromArgb(191, 29, 33, 41))
                });
                // Tools with a null or empty description get only the name line.
                if (!string.IsNullOrEmpty(schema.Description))
                    toolText.Children.Add(new TextBlock
                    {
                        Text = schema.Description,
                        FontSize = 10,
                        FontFamily = App.UiFontFamily,
                        Foreground = new SolidColorBrush(Color.FromArgb(128, 90, 100, 116)),
                        TextWrapping = TextWrapping.Wrap
                    });
                toolPanel.Children.Add(toolText);
                AutomationToolsPanel.Children.Add(toolPanel);
            }
        }
    }

    private void AutomationExpandBtn_Click(object sender, RoutedEventArgs e)
    {
        // The flag is never reset when the banner is rebuilt, so an expanded list stays expanded
        // for the next page's hint.
        _automationExpanded = !_automationExpanded;
        AutomationToolList.Visibility = _automationExpanded ? Visibility.Visible : Visibility.Collapsed;
        // The two glyph codes are the expanded and collapsed chevrons.
        AutomationExpandChevron.Text = _automationExpanded ? "\uE70E" : "\uE70D";
    }

    /// <summary>重新应用右侧面板模式。</summary>
    public void RefreshThirdPanel()
    {
        ApplyThirdPanelMode();
    }

    private void OnCloseWebPanel_Click(object sender, RoutedEventArgs e)
    {
        // In side-panel mode, closing is handed to the router and none of the app-state fields
        // below are changed.
        if (SidePanelFeature.IsEnabled)
        {
            // 侧边栏模式下关闭即收起报告
            SidePanelRouter.CloseReport(null);
            return;
        }
        // H5 预览优先：关闭就清 h5Preview 与页面提示
        if (_appState.H5PreviewPanel != null)
        {
            // Only state is cleared here; this method does not call ApplyThirdPanelMode itself.
            _appState.H5PreviewPanel = null;
            _appState.CurrentPageHint = null;
            UpdateAutomationBanner();
            return;
        }
        // Switching to Thinking mode means ApplyThirdPanelMode takes its chat-only branch, since
        // every branch keeps ThinkingPanel collapsed.
        _appState.ThirdPanelMode = ThirdPanelMode.Thinking;
        // Web 关闭时清空页面提示
        _appState.CurrentPageHint = null;
        UpdateAutomationBanner();
    }

    private void OnCloseExcelPanel_Click(object sender, RoutedEventArgs e)
    {
        _appState.ThirdPanelMode = ThirdPanelMode.Thinking;
        // The path is cleared as well, so the Excel branch's non-empty-path test cannot reopen the
        // old file.
        _appState.ExcelFilePath = null;
    }

    /// <summary>输入区拖放附件：本地文件，或网页上的 http(s) 图片地址</summary>
    private void OnInputDragOver(object sender, DragEventArgs e)
    {
        // A file drop is accepted only when the input is enabled, Copy is allowed, and at least
        // one path passes IsSupportedAttachmentPath. A mix of supported and unsupported items is
        // still accepted here, and OnInputDrop reports the rest.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            bool accept = InputBox.IsEnabled
                && (e.AllowedEffects & DragDropEffects.Copy) != 0
                && e.Data.GetData(DataFormats.FileDrop) is string[] fs
                && fs.Any(IsSupportedAttachmentPath);
            e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // Dragged text is marked handled only when it trims to an absolute http or https URI. Any
        // other text is left unhandled so the default drag behaviour applies.
        if (e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text))
        {
            string? text = e.Data.GetData(DataFormats.UnicodeText) as string
                ?? e.Data.GetData(DataFormats.Text) as string;
            if (!string.IsNullOrWhiteSpace(text)
                && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                e.Effects = InputBox.IsEnabled && (e.AllowedEffects & DragDropEffects.Copy) != 0
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// 从剪贴板粘贴文件附件（最多 5 个）。
    /// 返回是否真正带入了文件。
    /// </summary>
    private bool TryPasteClipboardFiles()
    {
        if (!Clipboard.ContainsFileDropList()) return false;
        // Empty and nonexistent entries are filtered out before Take(5), so up to five existing
        // files are tried even if earlier entries were invalid. IsSupportedAttachmentPath is not
        // applied on this path.
        var paths = Clipboard.GetFileDropList().Cast<string>()
            .Where(f => !string.IsNullOrEmpty(f) && File.Exists(f)).Take(5).ToList();
        if (paths.Count == 0) return false;
        // The count from before the loop shows whether anything was added. If every file fails to
        // read, the method returns false and the UI is not refreshed.
        int before = _pendingImages.Count;
        foreach (var path in paths)
        {
            try
            {
                var (bytes, mime, fileName) = ReadAttachmentForModel(path);
                // The fourth and sixth arguments are null for local files; the fifth is whatever
                // CopyIntoProjectIfNeeded returns for this path.
                _pendingImages.Add(new PendingImageVm(bytes, mime, fileName, null, CopyIntoProjectIfNeeded(path), null));
            }
            catch { /* 单个文件读失败不影响其它 */ }
        }
        if (_pendingImages.Count == before) return false;
        RefreshPendingImagesUI();
        return true;
    }

    private void OnInputDrop(object sender, DragEventArgs e)
    {
        // 1) 本地文件 → 本地附件（沿用粘贴口的大小 / 数量 / 类型校验，复用同一条发送链）
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Handled and Effects are set first, so every early return below reports a handled
            // drop with no effect.
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!InputBox.IsEnabled || (e.AllowedEffects & DragDropEffects.Copy) == 0) return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] all) return;
            // Unsupported entries, including folders, start the skipped count; read failures below
            // add to it.
            string[] paths = all.Where(IsSupportedAttachmentPath).ToArray();
            int added = 0, skipped = all.Length - paths.Length; // 文件夹 / 不支持的文件一并计入
            // Only the first five supported paths are read. For example, 7 supported files plus 1
            // folder add 5, give skipped 1, and show both bubbles; the 2 leftover files are
            // covered by the batch bubble, not by skipped.
            foreach (var path in paths.Take(5))
            {
                try
                {
                    var (bytes, mime, fileName) = ReadAttachmentForModel(path);
                    _pendingImages.Add(new PendingImageVm(bytes, mime, fileName, null, CopyIntoProjectIfNeeded(path), null));
                    added++;
                }
                catch (Exception ex)
                {
                    skipped++;
                    Logger.Warn("[ChatPanel] 拖入附件失败：" + ex.Message);
                }
            }
            // Refreshes even when nothing was added, which keeps the strip in step with the list.
            RefreshPendingImagesUI();
            if (added > 0)
            {
                e.Effects = DragDropEffects.Copy;
                InputBox.Focus();
            }
            if (skipped > 0)
                _appState.ShowBubble($"{skipped} 项未能添加，请确认是可读取的文件；暂不支持拖入文件夹", BubbleType.Warning, 4000);
            if (paths.Length > 5)
                _appState.ShowBubble("一次最多拖入 5 个文件，其余文件请分批添加", BubbleType.Warning, 4000);
            return;
        }
        // 2) 网页上拖来的 http(s) 地址 → 远程图附件
        if (e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Text))
        {
            string? text = e.Data.GetData(DataFormats.UnicodeText) as string
                ?? e.Data.GetData(DataFormats.Text) as string;
            // Empty text or a non-http(s) value leaves the event unhandled, matching the test in
            // OnInputDragOver.
            if (!string.IsNullOrWhiteSpace(text)                                            // 空 data 不 Handled
                && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))   // 非 http(s) 不 Handled
            {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                if (!InputBox.IsEnabled || (e.AllowedEffects & DragDropEffects.Copy) == 0) return;
                e.Effects = DragDropEffects.Copy;
                // The fetch runs without being awaited, so the drop returns at once and the image
                // appears later, or a warning bubble does.
                AddRemoteImageAsync(uri);
            }
        }
    }

    /// <summary>
    /// 外部入口把一个远程图挂进待发附件。
    /// url 不是 http(s)、拉取失败或超限都记 Warn 并气泡提示、不打断流程；沿用 32 MB 上限。
    /// </summary>
    public void AttachRemoteImage(string url)
    {
        // A null url becomes an empty string, which fails TryCreate and takes the same failure
        // path as a malformed or non-http(s) address.
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            FailRemoteImage("这张图的地址不对，没能带进对话", "url 不合法: " + url);
            return;
        }
        // Shares AddRemoteImageAsync with dropped URLs, so the same checks, size limit and bubbles
        // apply.
        AddRemoteImageAsync(uri);   // fire-and-forget：和拖入图片 URL 同一路径
    }

    /// <summary>
    /// 远程图挂附件失败：Warn 日志详情 + 气泡告知用户。拉取在线程池线程跑，气泡须回 UI 线程。
    /// </summary>
    private void FailRemoteImage(string userText, string logDetail)
    {
        Logger.Warn("[ChatPanel] 远程图没能挂进待发条：" + logDetail);
        // Dispatcher.Invoke marshals the bubble to the UI thread and waits for it. Called on the
        // UI thread, it runs the action directly.
        Dispatcher.Invoke(() => _appState.ShowBubble(userText, BubbleType.Warning, 4000));
    }

    /// <summary>按文件头魔数判断字节是否为常见图片格式。</summary>
    private static bool LooksLikeImage(byte[] b)
    {
        // The minimum of 12 bytes is required because the RIFF/WEBP test reads offsets 8 to 11.
        // Shorter payloads are rejected even if their first bytes match a signature.
        if (b.Length < 12) return false;
        if (b[0] == 0xFF && b[1] == 0xD8) return true;                       // JPEG
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;   // PNG
        if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return true;       // GIF
        if (b[0] == 0x42 && b[1] == 0x4D) return true;                       // BMP
        if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && // RIFF
            b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return true; // WEBP
        return false;
    }

    /// <summary>网页图片 URL：后台拉取后进待发队列（魔数核验；失败时气泡提示）</summary>
    private async Task AddRemoteImageAsync(Uri uri)
    {
        try
        {
            // A new client with a 15-second timeout is used for each fetch. A timeout throws and
            // lands in the generic catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var resp = await http.GetAsync(uri);
            if (!resp.IsSuccessStatusCode)
            {
                FailRemoteImage($"取这张图失败（HTTP {(int)resp.StatusCode}），没能带进对话",
                    $"HTTP {(int)resp.StatusCode} {uri.AbsoluteUri}");
                return;
            }
            // 32 MB 上限：先按声明的大小剪枝，读出后再核一次
            if (resp.Content.Headers.ContentLength is > RemoteImageMaxBytes)
            {
                FailRemoteImage("这张图太大（超过 32MB），没能带进对话",
                    $"Content-Length {resp.Content.Headers.ContentLength} 超限 {uri.AbsoluteUri}");
                return;
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // An empty body is reported as its own case before the size and header checks.
            if (bytes.Length == 0)
            {
                FailRemoteImage("这张图是空的，没能带进对话", "0 字节 " + uri.AbsoluteUri);
                return;
            }
            if (bytes.Length > RemoteImageMaxBytes)
            {
                FailRemoteImage("这张图太大（超过 32MB），没能带进对话",
                    $"{bytes.Length} 字节超限 {uri.AbsoluteUri}");
                return;
            }
            // 魔数核验：只有图片才往后走
            if (!LooksLikeImage(bytes))
            {
                FailRemoteImage("取回来的不是图片，没能带进对话",
                    $"字节头不是已知图片格式（{bytes.Length} 字节）{uri.AbsoluteUri}");
                return;
            }
            // The name comes from the URL path; a path with no file part, such as "/", falls back
            // to image.png.
            string fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName)) fileName = "image.png";
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            // The MIME type follows the URL extension, not the checked header bytes. A .gif URL
            // gets image/gif, while a .bmp or extensionless URL gets image/png.
            string mime = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                _ => "image/png"                                  // 无扩展名或未知扩展名按 png
            };
            // 待发集合须在 UI 线程修改；网络回调落在线程池线程，切回调度器
            Dispatcher.Invoke(() =>
            {
                // Remote attachments carry no local copy path (fifth argument null) and keep the
                // absolute URL as the last argument.
                _pendingImages.Add(new PendingImageVm(bytes, mime, fileName, null, null, uri.AbsoluteUri));
                RefreshPendingImagesUI();
            });
        }
        catch (Exception ex)
        {
            FailRemoteImage("取这张图失败，没能带进对话", $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    // ── 聊天图片查看 / 保存 / 进设计大师 ──
    // 各入口以 DataContext 上的 MessageImageVm 取图
    private void ChatImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each image handler ignores senders whose DataContext is not a MessageImageVm.
        if ((sender as FrameworkElement)?.DataContext is MessageImageVm vm) OpenChatImagePreview(vm);
    }

    private void ChatImagePreview_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MessageImageVm vm) OpenChatImagePreview(vm);
    }

    private void ChatImageSave_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MessageImageVm vm) SaveChatImage(vm);
    }

    private void ChatImageOpenDesign_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MessageImageVm vm) OpenInDesignCenter(vm);
    }

    private void OpenChatImagePreview(MessageImageVm vm)
    {
        // An image with no bytes opens nothing.
        if (vm.Data.Length == 0) return;
        // The design-center action is passed only for design results, so other images get null for
        // that callback.
        Action? openDesign = vm.IsDesignResult ? () => OpenInDesignCenter(vm) : null;
        var win = new ChatImagePreviewWindow(vm.Data, vm.Mime, () => SaveChatImage(vm), openDesign)
        {
            Owner = Window.GetWindow(this),
        };
        // Modal, with this panel's window as owner.
        win.ShowDialog();
    }

    private void SaveChatImage(MessageImageVm vm)
    {
        if (vm.Data.Length == 0) return;
        // Any MIME type containing "png" is offered as .png and every other type as .jpg; the
        // bytes are written unchanged. For example, image/webp is suggested as swork-image.jpg
        // when there is no file name.
        bool png = vm.Mime.Contains("png");
        string ext = png ? "png" : "jpg";
        string baseName = string.IsNullOrEmpty(vm.FileName)
            ? "swork-image"
            : Path.GetFileNameWithoutExtension(vm.FileName);
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = baseName + "." + ext,
            Filter = png ? "PNG 图片|*.png" : "JPG 图片|*.jpg"
        };
        if (dlg.ShowDialog() != true) return;
        // A failed write is ignored without a message.
        try { File.WriteAllBytes(dlg.FileName, vm.Data); }
        catch { /* 保存失败忽略 */ }
    }

    /// <summary>进设计大师看原图：按 sourceUrl 在历史里定位，切页并在详情弹窗定焦</summary>
    private async void OpenInDesignCenter(MessageImageVm vm)
    {
        // Images with no source URL do nothing. Otherwise the design history is searched for that
        // URL, and idx >= 0 means it was found in list.
        var oss = vm.SourceUrl;
        if (string.IsNullOrEmpty(oss)) return;
        var (list, idx) = await _designService.LocateByResultUrlAsync(oss);
        // 找到则直跳详情；找不到则跳到设计首页
        if (_appState.TryNavigateToDesign(idx >= 0
            ? new DesignNavTarget(null, null, list[idx].Id,
                DesignService.FindResultIndexInItem(list[idx], oss), "detail")
            : new DesignNavTarget(Page: "home")))
            return;
        // Fallback when direct navigation is refused: switch to the design tab, then either show
        // the history preview at the found item or turn on the history view and load all history.
        _appState.RequestNavigateToTab("design");
        if (idx >= 0)
        {
            new DesignHistoryPreviewWindow(list, idx, _designService.FetchSubtitleAsync)
            {
                Owner = Window.GetWindow(this),
            }.ShowDialog();
        }
        else
        {
            _designService.ShowingHistory = true;
            _designService.FetchAllHistory();
        }
    }

    /// <summary>为正文 Markdown 图片构造 MessageImageVm</summary>
    private MessageImageVm MakeMarkdownImageVm(byte[] data, string mime, string? url)
    {
        // Markdown images have an empty file name, a null fourth argument, and the source URL as
        // the last argument, so OpenInDesignCenter can look them up.
        var img = new MessageImage(data, mime, "", null, url);
        // Only non-empty data is decoded, as a 256 thumbnail; empty data leaves the preview source
        // null.
        var src = data.Length > 0 ? Helpers.ImageDecodeHelper.DecodeThumbnail(data, 256) : null;
        return new MessageImageVm(img, src);
    }
}
