/*
 * Handles the main window's routing to its centres and its team (tenant) changes. Several paths
 * carry one request to a web page when it can and to a native control when it can't: scene-hall
 * skills, asset links, file previews, design navigation and failed design navigation. Sign-in runs
 * a one-time team picker, then loads the feature config, the team name and the Feishu status. A
 * team switch clears the old team's UI at once, stores the new code, reloads config and profile,
 * and then refetches each data set. Async steps read the tenant, the user or the session before an
 * await and compare them again after it, so a result that arrives late for an old context is
 * dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class MainWindow : Window
{
    #region Design nav callbacks (page → customer for each `NavigateTo` failure / timeout)

    /// <summary>
    /// The web centre could not land a navigation. Two outcomes, by reason:
    /// • <c>unknown_capability</c> — the web page does not build this
    ///   module yet, so fall back to the classic native centre (which still
    ///   has it) rather than strand the user on a blank area. The requested
    ///   capability is re-selected there, no second click required;
    /// • any other refusal (an agent invocation that does not exist or is not
    ///   yours, an update timeout, a bridge error) — stay put and say so.
    ///   Falling back would only dump the user on a module unrelated to what
    ///   they asked for, losing their place, without fixing the miss.
    /// </summary>
    private void OnDesignWebNavFailed(string reason)
    {
        // Capability is null when no web navigation has been recorded. The native fallback then
        // can't run, and the user gets the message bubble.
        string capability = _lastDesignWebNav?.Capability;
        // Falling back needs all three: the reason is unknown_capability, a capability is known,
        // and the native design tab is enabled. If tab_design is off, unknown_capability drops to
        // the message path below and shows an Error bubble.
        if (reason == "unknown_capability" && !string.IsNullOrEmpty(capability) && _appState.FeatureConfig.IsEnabled("tab_design"))
        {
            Logger.Info("[MainWindow] 网页没有能力 " + capability + "，回落旧设计中心");
            _appState.ShowBubble("该功能网页还没有，已回到设计中心", BubbleType.Info, 4000);
            SelectTab(NavTab.Design);
            // The tab is selected before navigating, so the native control exists and is visible
            // when it re-selects the capability.
            _designControl?.NavigateTo(capability);
            return;
        }

        Logger.Warn($"[MainWindow] 网页接不住这一跳（{reason}，能力 {(string.IsNullOrEmpty(capability) ? "-" : capability)}）：只提示，不换模块");
        string message = reason switch
        {
            "unknown_capability" => "该功能暂未在网页开放",
            "not_found" => "没找到这条记录",
            "forbidden" => "这条记录不属于当前团队",
            "timeout" => "网页版没能接住这一跳，可能还在加载",
            _ => "网页版没能接住这一跳",
        };
        // Only a timeout is shown as a Warning, since the page may still be loading. Every other
        // reason, including unknown ones, is shown as an Error.
        _appState.ShowBubble(message, reason == "timeout" ? BubbleType.Warning : BubbleType.Error, 4000);
    }

    #endregion

    /// <summary>
    /// Until a manager is set, OnDesignWebNotify shows an in-app bubble instead of a system
    /// notification.
    /// </summary>
    public void SetNotificationManager(NotificationManager manager)
    {
        _notificationManager = manager;
    }

    private void OnDesignWebNotify(string title, string body, NavTab homeTab = NavTab.DesignWeb)
    {
        // The notification is skipped only when the user is already looking at the source tab: the
        // window is active, visible and not minimized, and homeTab is showing. If any one of these
        // fails, for example the window is minimized on the right tab, the notification is still
        // sent.
        if (IsActive && IsVisible && WindowState != WindowState.Minimized && _activeTab == homeTab)
        {
            Logger.Info("[MainWindow] 设计页在前台，不弹系统通知：" + title);
            return;
        }

        if (_notificationManager == null)
        {
            _appState.ShowBubble(title + "：" + body, BubbleType.Info, 4000);
            return;
        }

        // Clicking the notification reopens the window on the tab that raised it.
        _notificationManager.SendCustomNotification(title, body, System.Windows.Forms.ToolTipIcon.Info, () =>
        {
            // The click callback goes through the dispatcher, so the window and tab changes run on
            // the UI thread whatever thread raises the click.
            Dispatcher.InvokeAsync(() =>
            {
                BringSelfToFront();
                SelectTab(homeTab);
            });
        });
    }

    private async void OnDesignWebLoginRequested(string reason)
    {
        // A stale ticket with no local session only needs the login overlay refreshed; there is
        // nothing to log out of.
        if (!_appState.IsAuthenticated)
        {
            UpdateLoginOverlay();
            return;
        }

        Logger.Warn("[MainWindow] 设计平台网页报告票已失效（" + reason + "），本机走重新登录");
        _appState.ShowBubble("登录已过期，请重新登录", BubbleType.Warning, 4000);
        // Open Office editors are closed before logging out. If CloseAllAsync reports false, the
        // whole logout is abandoned and the user stays signed in on the current tab.
        if (!await OfficeEditorRegistry.CloseAllAsync())
        {
            return;
        }
        // The tab moves to Chat before Logout, so the next sign-in starts on Chat and not on a
        // tenant-specific centre.
        SelectTab(NavTab.Chat);
        _oauthManager.Logout();
    }

    private async void OnSidebarLogout()
    {
        // Same closing order as the forced re-login above, but it runs only after the user
        // confirms in the dialog.
        if (!ConfirmDialog.Show(this, "退出登录", "确定要退出登录吗？\n退出后需重新扫码授权才能使用。", "退出", true))
        {
            return;
        }
        if (!await OfficeEditorRegistry.CloseAllAsync())
        {
            return;
        }
        SelectTab(NavTab.Chat);
        _oauthManager.Logout();
    }

    private void UpdateTitleBarText()
    {
        // When signed out, the title always reads the login text, whatever tab is active.
        if (!_appState.IsAuthenticated)
        {
            TitleBarText.Text = "登录";
            return;
        }

        // Design and DesignWeb share one title, so switching between the native and web design
        // centres doesn't change the bar. Any tab not listed shows the Chat title.
        TitleBarText.Text = _activeTab switch
        {
            NavTab.Chat => "消息",
            NavTab.Whale => "小鲸",
            NavTab.Persona => "我的分身",
            NavTab.Assets => "资料库",
            NavTab.Docs => "云文档",
            NavTab.Projects => "我的项目",
            NavTab.Experts => "我的专家",
            NavTab.Data => "数据",
            NavTab.Usage => "用量",
            NavTab.Design => "设计",
            NavTab.DesignWeb => "设计",
            NavTab.Office => "办公",
            NavTab.SceneHall => "场景馆",
            NavTab.Knowledge => "知识库",
            NavTab.Prefs => "设置",
            _ => "消息",
        };
    }

    private OfficeCenterControl CreateOfficeControl()
    {
        // The office centre hosts the four sub-controls passed in here and sends its chat requests
        // back through SelectTab.
        var control = new OfficeCenterControl(_blueprintControl, _travelControl, _expenseControl, _swissControl);
        control.NavigateToChatRequested += (_, _) => SelectTab(NavTab.Chat);
        // The current config is applied at creation. Later config changes reach the control
        // through ApplyFeatureConfig.
        control.ApplyFeatureConfig(_appState.FeatureConfig);
        return control;
    }

    private SceneHallControl CreateSceneHallControl()
    {
        var control = new SceneHallControl(_api);
        control.UseRequested += (sender, e) =>
        {
            var (item, useInChat) = e;
            // Any pending web-chat skill selection is cancelled first on every path, including the
            // locked and design paths below.
            _webChatSkills.CancelSelection();

            if (item.Locked)
            {
                MessageBox.Show(this,
                    string.IsNullOrEmpty(item.Expert) ? "该技能尚未对你开通，请联系管理员。" : "「" + item.Expert + "」尚未对你开通，请联系管理员。",
                    "需要授权", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Design skills that aren't meant for chat open their capability: in the web design
            // centre when it accepts the target, otherwise in the native design centre.
            if (!useInChat && item.Source == "design" && !string.IsNullOrEmpty(item.CapabilityId))
            {
                if (_appState.TryNavigateToDesign(new DesignNavTarget(item.CapabilityId, null, null, null, null, null, null)))
                {
                    return;
                }
                SelectTab(NavTab.Design);
                _designControl?.NavigateTo(item.CapabilityId);
                return;
            }

            SelectTab(NavTab.Chat);

            // In web chat, the work continues asynchronously under a fresh selection token, so a
            // later click can replace it.
            if (UseWebChat)
            {
                long selection = _webChatSkills.BeginSelection();
                _ = UseSceneInWebChatAsync(item, selection);
                return;
            }

            // Expert skills open a new conversation scoped to the expert. If creation returns
            // null, the user sees a failure dialog and no skill is bound.
            if (item.IsExpert && !string.IsNullOrEmpty(item.ExpertScope))
            {
                string who = string.IsNullOrEmpty(item.Expert) ? item.Name : item.Expert;
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    if (await _convService.CreateConversationAsync(null, item.ExpertScope, null) == null)
                    {
                        MessageBox.Show(this, "打开「" + who + "」失败，请稍后重试。", "新建会话失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // The example text becomes a draft only when the skill has no parameter panel
                    // and the example isn't blank. Skills with a panel collect their input there.
                    if (!item.HasParamPanel && !string.IsNullOrWhiteSpace(item.Example))
                    {
                        _chatPanel.SetDraftText(item.Example);
                    }
                    _chatPanel.BindForcedSkill(item.Id, item.Name, item);
                });
                return;
            }

            // Plain skills either prefill a draft from the example (which is awaited) or create a
            // fresh unscoped conversation. In both cases the skill is bound afterwards.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                if (!item.HasParamPanel && !string.IsNullOrWhiteSpace(item.Example))
                {
                    await _chatPanel.PrefillDraftAsync(item.Example);
                }
                else
                {
                    await _convService.CreateConversationAsync(null, null, null);
                }
                _chatPanel.BindForcedSkill(item.Id, item.Name, item);
            });
        };
        return control;
    }

    private async Task UseSceneInWebChatAsync(SceneHallItem item, long selection)
    {
        // Tenant and user are taken before any await, so the checks below can tell whether the
        // account changed while the conversation was being created.
        string tenant = _config.TenantCode;
        string user = _config.UserUnionId;

        // StillWanted is true only while this selection token is still current and the tenant and
        // user are unchanged. It is passed into CreateConversationAsync and used again before the
        // failure dialog, so a stale request fails silently.
        bool StillWanted() =>
            _webChatSkills.IsCurrentSelection(selection)
            && _config.TenantCode == tenant
            && _config.UserUnionId == user;

        try
        {
            Conversation conversation = await _convService.CreateConversationAsync(null, item.IsExpert ? item.ExpertScope : null, StillWanted);
            if (conversation == null)
            {
                if (StillWanted())
                {
                    MessageBox.Show(this, "打开技能会话失败，请稍后重试。", "新建会话失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            // The hand-off needs the new conversation to be the current session, web chat still
            // on, the user signed in and the same tenant and user. If any of these fails, the
            // conversation stays without the skill intent.
            if (_chat.CurrentSessionId == conversation.Id && UseWebChat && _appState.IsAuthenticated
                && _config.TenantCode == tenant && _config.UserUnionId == user)
            {
                TryHandOffSkillToWebChat(item);
            }
        }
        catch (Exception ex)
        {
            // Failures here are only logged. The user sees no bubble or dialog.
            Logger.Warn("[SceneHall] 网页技能会话创建失败 skill=" + item.Id + ": " + ex.Message);
        }
    }

    private bool TryHandOffSkillToWebChat(SceneHallItem item)
    {
        if (!UseWebChat)
        {
            return false;
        }
        string sessionId = _chat.CurrentSessionId;
        if (string.IsNullOrEmpty(sessionId))
        {
            return false;
        }

        // The draft follows the same rule as the native path: the example is used only when there
        // is no parameter panel and it isn't blank, otherwise null.
        string draft = !item.HasParamPanel && !string.IsNullOrWhiteSpace(item.Example) ? item.Example : null;
        // The intent is keyed by session id, so it is tied to the conversation that is current
        // right now.
        WebChatSkillHandoff.Intent intent = _webChatSkills.Register(sessionId, item.Id, item.Name, draft, null);
        Logger.Info($"[SceneHall] 交给网页聊天 skill={item.Id} session={sessionId} intent={intent.IntentId}");
        return true;
    }

    private void OpenAssetLibraryWeb(string path)
    {
        BringSelfToFront();
        // This is read before SelectTab, because selecting the Assets tab may create the control.
        // It only changes the log line.
        bool created = _assetsWebControl == null;
        // The shown-once flag is reset before the tab is selected.
        _assetsWebControlShownOnce = false;
        SelectTab(NavTab.Assets);
        // The deep link is opened through the null-conditional call, so nothing opens if the
        // control is still null after the tab switch.
        _assetsWebControl?.OpenAssetLibraryPathAsync(path);
        Logger.Info($"[MainWindow] 资料库深链 {path}（{(created ? "新建控件" : "页内切")}）");
    }

    private async Task OnAssetAttachRequestedAsync(AssetAttachRequest req)
    {
        try
        {
            BringSelfToFront();
            SelectTab(NavTab.Chat);
            // The thumbnail is fetched before the reference is attached, so the chat chip appears
            // with its image. Any failure, including in the fetch, ends in the error bubble and
            // nothing is attached.
            var (thumb, thumbMime) = await _assetService.FetchChipThumbAsync(req.ToAssetItem());
            _chatPanel.AttachAssetRef(req.Kind, req.RefId, req.Title, thumb, thumbMime);
            _appState.ShowBubble("已引用「" + req.Title + "」，说说要拿它做什么", BubbleType.Info, 3000);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[MainWindow] @ 到对话失败 kind={req.Kind} refId={req.RefId}: {ex.Message}");
            _appState.ShowBubble("没能把这件产物带进对话，请重试", BubbleType.Error, 3000);
        }
    }

    private void OnAssetNavRequested(AssetNavTarget target)
    {
        switch (target.Kind)
        {
            case AssetNavTargetKind.CloudDoc:
                // Cross-tenant documents are refused only when both tenant codes are known and
                // differ, compared exactly (ordinal). For example, target "A" and current "B"
                // shows the warning, while an empty target tenant opens directly.
                if (!string.IsNullOrEmpty(target.TenantCode) && !string.IsNullOrEmpty(_config.TenantCode)
                    && !string.Equals(target.TenantCode, _config.TenantCode, StringComparison.Ordinal))
                {
                    _appState.ShowBubble("这篇文档在另一个企业下，切换到那家企业再打开", BubbleType.Warning, 3000);
                    return;
                }
                CloudDocWindow.Open(target.DocId, _config, _cloudDocAuth, null, target.ThreadId, target.BlockId);
                return;

            case AssetNavTargetKind.Report:
                try
                {
                    // Our own report opens in the report window with the signed-in token; any
                    // other page goes out through the external link.
                    if (ReportWindow.IsReportUrl(target.Url, _config)) ReportWindow.Open(target.Url, _config, new CredentialManager(), this);
                    else ExternalLink.Open(target.Url);
                }
                catch (Exception ex)
                {
                    _appState.ShowBubble("打开失败：" + ex.Message, BubbleType.Error, 3000);
                }
                return;

            case AssetNavTargetKind.Design:
                // With a task id, the web design centre opens that task's detail view at the given
                // result index. Without one, it opens at its default view.
                DesignNavTarget designTarget = target.TaskId != null
                    ? new DesignNavTarget(null, null, target.TaskId, target.ResultIndex, "detail", null, null)
                    : new DesignNavTarget(null, null, null, null, null, null, null);
                // If the web centre doesn't accept the target, the native design tab is shown
                // instead, without the task.
                if (!_appState.TryNavigateToDesign(designTarget))
                {
                    SelectTab(NavTab.Design);
                }
                return;

            case AssetNavTargetKind.Canvas:
                // A canvas has no native fallback. When the web design centre refuses it, the user
                // only gets a hint.
                if (!_appState.TryNavigateToDesign(new DesignNavTarget(null, null, null, null, null, "teamCanvas", target.CanvasId)))
                {
                    _appState.ShowBubble("请在设计模块里打开这块画布", BubbleType.Info, 3000);
                }
                return;

            default:
                return;
        }
    }

    private async Task OpenWebChatFileAsync(string sid, AssetFilePreviewRequest req)
    {
        // Every failure here is raised as an InvalidOperationException whose message is already
        // phrased for the user.
        if (!SidePanelFeature.IsEnabled || SidePanelRouter.Store == null)
        {
            throw new InvalidOperationException("请先开启文件侧栏");
        }

        string tenant = _config.TenantCode;
        string user = _config.UserUnionId;
        // An empty user id or a session other than sid stops the call before anything is
        // downloaded.
        if (string.IsNullOrEmpty(user) || _chat.CurrentSessionId != sid)
        {
            throw new InvalidOperationException("会话或登录状态已变化，请重新打开附件");
        }

        PreviewDownload download = await _assetService.DownloadForPreviewAsync(req.ToAssetItem(), req.Url);
        // The download is awaited, so tenant, user and session are checked again. A file that
        // arrives for a context that has since changed is discarded and never shown.
        if (_config.TenantCode != tenant || _config.UserUnionId != user || _chat.CurrentSessionId != sid)
        {
            throw new InvalidOperationException("会话或账号已变化，请重新打开附件");
        }
        if (download.Outcome != PreviewDownloadOutcome.Ok || download.Path == null)
        {
            throw new InvalidOperationException(download.Message ?? "附件无法在侧栏打开，请下载后查看");
        }

        // The path is registered as an attachment before the side panel opens it under the sid
        // session as owner. The refresh that follows shows the panel.
        _appState.RegisterAttachmentPath(download.Path);
        SidePanelRouter.OpenFile(download.Path, PanelOwner.Session(sid));
        RefreshSidePanel(false);
    }

    private async Task OnFilePreviewRequestedAsync(AssetFilePreviewRequest req)
    {
        _appState.ShowBubble("正在打开…", BubbleType.Info, 1500);
        PreviewDownload download = await _assetService.DownloadForPreviewAsync(req.ToAssetItem(), req.Url);
        switch (download.Outcome)
        {
            // Ok with a null path matches neither case, so it falls through to the error bubble
            // below, the same as any other outcome.
            case PreviewDownloadOutcome.Ok when download.Path != null:
                // Files the local Office editor supports open in the chat editor. All other files
                // get a preview window owned by this window.
                if (OfficeLocalFile.Supports(download.Path))
                {
                    await OfficeEditorRegistry.OpenInChatAsync(download.Path);
                    return;
                }
                new FilePreviewWindow(_appState, download.Path, (msg, ms) => _appState.ShowBubble(msg, BubbleType.Info, ms))
                {
                    Owner = this
                }.Show();
                return;

            case PreviewDownloadOutcome.TooBig:
                // Files over the size limit aren't opened in the client. The bubble shows the
                // size, for example a short form such as "12 MB", and the original URL goes to the
                // system browser.
                _appState.ShowBubble("文件有 " + ByteFormat.Short(download.Bytes) + "，太大了不在客户端里打开，已交给浏览器", BubbleType.Warning, 4000);
                ExternalLink.OpenInSystemBrowser(req.Url);
                return;
        }

        // Any outcome not handled above reports the download's own message.
        _appState.ShowBubble("打不开：" + download.Message, BubbleType.Error, 3000);
    }

    private void ForwardDocInboxChanged(string kind)
    {
        // Does nothing until the asset library control exists. The post is not awaited.
        _assetsWebControl?.PostDocInboxChangedAsync(kind);
    }

    private DesignCenterControl CreateDesignControl()
    {
        var control = new DesignCenterControl(_designService) { CanvasService = _canvasService };
        // A team-space request is routed to the web design centre, and its result is ignored, so a
        // refusal has no fallback.
        control.TeamSpaceRequested += () =>
            _appState.TryNavigateToDesign(new DesignNavTarget(null, null, null, null, null, "teamSpace", null));
        FeatureConfig cfg = _appState.FeatureConfig;
        // The capability list is built now only if a config has already loaded. Otherwise
        // ApplyFeatureConfig builds it once the config arrives.
        if (cfg != null)
        {
            control.RebuildCapabilityList(cfg);
        }
        return control;
    }

    private async Task OnAuthenticatedAsync()
    {
        try
        {
            // The picker returns true only when it applied a tenant, which already loads the
            // feature config. The config is loaded here only on false, so it isn't loaded twice.
            // The team menu is refreshed either way.
            if (!await ShowTenantPickerIfNeededAsync())
            {
                await LoadFeatureConfigAsync();
            }
            await RefreshTeamMenuAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] OnAuthenticatedAsync 失败: " + ex.Message);
        }
    }

    private async Task RefreshTeamMenuAsync()
    {
        try
        {
            var teams = await _api.FetchTenantListAsync();
            // The list is cached so that a team switch can redraw the sidebar with the new current
            // code without fetching again.
            _cachedTeams = teams;
            Logger.Info($"[MainWindow] RefreshTeamMenuAsync: 拉到 {teams.Count} 个团队");
            _sidebar.SetTeams(teams, _config.TenantCode);
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] RefreshTeamMenuAsync 失败: " + ex.Message);
        }
    }

    private async Task OnSwitchTeamAsync(string code, string name)
    {
        Logger.Info($"[MainWindow] OnSwitchTeamAsync: 目标={name}({code}), 当前={_config.TenantCode}");
        // An empty code or the code already in use does nothing, not even close editors.
        if (string.IsNullOrEmpty(code) || code == _config.TenantCode)
        {
            return;
        }

        try
        {
            // Open Office editors must close first. If they refuse, the switch is cancelled and
            // the tenant is unchanged.
            if (!await OfficeEditorRegistry.CloseAllAsync())
            {
                return;
            }
            // forceReinit is false, but a previous tenant that differs from the new one still
            // triggers the full reinit inside.
            await ApplyTenantSelectionAsync(code, name, false);
            _sidebar.SetTeams(_cachedTeams, _config.TenantCode);
            _appState.ShowBubble("已切换至 " + name, BubbleType.Success, 2500);
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切换团队失败: " + ex.Message);
            _appState.ShowBubble("切换团队失败，请稍后重试", BubbleType.Warning, 3000);
        }
    }

    private async Task<bool> ShowTenantPickerIfNeededAsync()
    {
        // The guards return false (nothing applied) when: the picker already finished, the user is
        // signed out, a tenant is already set, or a picker run is already in progress.
        if (_config.TenantPickerCompleted)
        {
            return false;
        }
        if (!_appState.IsAuthenticated)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(_config.TenantCode))
        {
            return false;
        }
        if (_tenantPickerInFlight)
        {
            return false;
        }

        // The flag stops a second caller from opening a second picker while this one awaits. The
        // finally block clears it even when the fetch or apply throws.
        _tenantPickerInFlight = true;
        try
        {
            var teams = await _api.FetchTenantListAsync();
            // With no teams, the caller loads the config for the empty tenant.
            if (teams.Count == 0)
            {
                return false;
            }
            // A single team is applied without asking. Since no previous tenant is set, no reinit
            // happens.
            if (teams.Count == 1)
            {
                await ApplyTenantSelectionAsync(teams[0].Item1, teams[0].Item2, false);
                return true;
            }

            var picker = new TenantPickerWindow(teams, _config.TenantCode) { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedCode))
            {
                // A choice in the dialog forces a reinit, and the display name falls back to the
                // code when the picker gives no name.
                await ApplyTenantSelectionAsync(picker.SelectedCode, picker.SelectedName ?? picker.SelectedCode, true);
                return true;
            }
            return false;
        }
        finally
        {
            _tenantPickerInFlight = false;
        }
    }

    private async Task ApplyTenantSelectionAsync(string code, string name, bool forceReinit = false)
    {
        string previous = _config.TenantCode;
        // For example, a first pick with previous "" and force false means no reinit. Previous "A"
        // and code "B" means a reinit. Previous "A" and code "A" without force means no reinit.
        bool needsReinit = forceReinit || (!string.IsNullOrEmpty(previous) && previous != code);
        _config.TenantCode = code;
        _config.TenantName = name;
        _appState.TenantName = name;
        // Marking the picker complete stops ShowTenantPickerIfNeededAsync from prompting again.
        _config.TenantPickerCompleted = true;
        if (needsReinit)
        {
            // The old tenant's UI is cleared before any await, so its data disappears as soon as
            // the user clicks, not after the network calls.
            ClearTenantScopedUiImmediately();
        }
        // The config and the profile load before the reinit, so the reloads that follow run with
        // the new tenant's feature set.
        await LoadFeatureConfigAsync();
        await RefreshUserProfileAsync(code);
        if (needsReinit)
        {
            await ReinitForTenantSwitchAsync();
        }
    }

    private void ClearTenantScopedUiImmediately()
    {
        // Any running voice input is cancelled and the web-chat folder state is dropped before the
        // shared conversation state is touched.
        _webChatVoiceCancel?.Invoke();
        _webChatPendingFolder = null;
        _webChatFolders.Clear();
        try
        {
            // The count is taken only for the log line that compares conversations before and
            // after.
            int before = _convService.Conversations.Count;
            // The H5 panel is hidden and the current session cleared before switching to Chat and
            // emptying the lists, so no view is left bound to a removed conversation.
            _convService.HideH5PanelForTenantSwitch();
            _chat.ClearCurrentSession();
            // All steps share one try block, so a throw at any step skips the resets after it. The
            // failure is only logged.
            SelectTab(NavTab.Chat);
            _convService.Conversations.Clear();
            _convService.ServerLoadedIds.Clear();
            SessionListCache.ClearAll();
            DesignCapabilityCache.ClearAll();
            _container.Projects.Clear();
            _projectsCenter?.ResetCompanyProjects(true);
            _expertService.Reset();
            _appState.ActiveAgentId = null;
            _appState.ActiveContainerId = null;
            _sceneHallControl?.ResetForTenantSwitch();
            _whaleTasks.ClearAllOptimistic();
            _whaleTasks.ResetNoticeMemory();
            _docInbox.ResetForTenantSwitch();
            _personaDelegate.ResetForTenantSwitch();
            _whaleTasks.Board = null;
            // The sidebar conversation list is rebuilt last, after every collection it shows has
            // been emptied.
            _sidebar.ForceRebuildConvList();
            Logger.Info($"[MainWindow] 切租户-点击即清：会话 {before}→{_convService.Conversations.Count}");
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-点击即清失败: " + ex.Message);
        }
    }

    private async Task ReinitForTenantSwitchAsync()
    {
        Logger.Info("[MainWindow] 切租户重初始化开始 tenant=" + _config.TenantCode);
        try
        {
            // Each reload has its own try block, so one failing source is logged and the rest
            // still load. Conversations come before models, and the sidebar is rebuilt once both
            // have loaded.
            await _convService.LoadConversationsAsync();
            await _convService.LoadSelectableModelsAsync();
            _sidebar.ForceRebuildConvList();
            Logger.Info($"[MainWindow] 切租户-会话重拉完成：{_convService.Conversations.Count} 条");
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-会话/模型重拉失败: " + ex.Message);
        }
        try
        {
            await _whaleTasks.Refresh();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-小鲸看板重拉失败: " + ex.Message);
        }
        try
        {
            await _container.LoadProjectsAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-项目重拉失败: " + ex.Message);
        }
        try
        {
            await _expertService.LoadExpertsAsync(2);
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-专家重拉失败: " + ex.Message);
        }
        try
        {
            // The cache is invalidated before fetching, so the menu groups are requested again for
            // the new tenant rather than served from the cached result.
            _menuService.InvalidateCache();
            await _menuService.GetMenuGroupsAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-菜单重拉失败: " + ex.Message);
        }
        try
        {
            _sidebar.RefreshUsage();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-用量重拉失败: " + ex.Message);
        }
        try
        {
            _swissControl.ReloadForTenantSwitch();
        }
        catch (Exception ex)
        {
            Logger.Warn("[MainWindow] 切租户-PPT 历史重拉失败: " + ex.Message);
        }
        Logger.Info("[MainWindow] 切租户重初始化完成");
    }

    private async Task RefreshUserProfileAsync(string forTenantCode)
    {
        // Nothing is fetched when signed out or when no tenant code is given.
        if (!_appState.IsAuthenticated || string.IsNullOrEmpty(forTenantCode))
        {
            return;
        }

        var (userName, avatarUrl) = await _api.GetUserProfileAsync(forTenantCode);
        // The tenant may have changed during the fetch. A profile for a tenant that is no longer
        // current is dropped.
        if (_config.TenantCode != forTenantCode)
        {
            return;
        }
        if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(avatarUrl))
        {
            return;
        }

        // Each field is stored only when it is non-empty, so an empty name keeps the saved one
        // while a new avatar is still applied.
        if (!string.IsNullOrEmpty(userName))
        {
            _config.UserName = userName;
        }
        if (!string.IsNullOrEmpty(avatarUrl))
        {
            _config.UserAvatarUrl = avatarUrl;
            // The avatar is cached per tenant and only when no cached file exists for it yet.
            // Caching isn't awaited.
            if (!File.Exists(ConfigManager.CachedAvatarPathForTenant(forTenantCode)))
            {
                _ = ConfigManager.TryCacheAvatarAsync(avatarUrl, forTenantCode);
            }
        }

        // Observable app state is updated on the dispatcher, with the same non-empty rules as the
        // saved config.
        await Dispatcher.InvokeAsync(() =>
        {
            if (!string.IsNullOrEmpty(userName))
            {
                _appState.UserName = userName;
            }
            if (!string.IsNullOrEmpty(avatarUrl))
            {
                _appState.UserAvatarUrl = avatarUrl;
            }
        });
    }

    private async Task LoadFeatureConfigAsync()
    {
        // A null tenant code is sent as an empty string, which also skips the team-name lookup
        // below.
        string tenantCode = _config.TenantCode ?? "";
        FeatureConfig cfg = await _api.FetchFeatureConfigAsync(tenantCode);
        // Remote design capabilities are fetched before the config is published, so the rebuilds
        // it triggers see the new capability set.
        await _designService.FetchRemoteCapabilitiesAsync();
        // Setting it has the UI apply the config on the dispatcher (the AppState listener in the
        // constructor), not awaited, while the team name and Feishu status load.
        _appState.FeatureConfig = cfg;

        if (!string.IsNullOrEmpty(tenantCode) && _appState.IsAuthenticated)
        {
            // The saved name is shown at once. The fetched name replaces it only when it comes
            // back non-empty.
            if (!string.IsNullOrEmpty(_config.TenantName))
            {
                _appState.TenantName = _config.TenantName;
            }
            string tenantName = await _api.FetchTenantNameAsync(tenantCode);
            if (!string.IsNullOrEmpty(tenantName))
            {
                _config.TenantName = tenantName;
                _appState.TenantName = tenantName;
            }
        }

        await RefreshFeishuAuthStatusAsync();
    }

    public async Task RefreshFeishuAuthStatusAsync()
    {
        // Without a session or a tenant there is nothing to query. The state is set to not
        // authorized but available, and checked, so the UI doesn't wait for a result.
        if (!_appState.IsAuthenticated || string.IsNullOrEmpty(_config.TenantCode))
        {
            _appState.FeishuAuthorized = false;
            _appState.FeishuAvailable = true;
            _appState.FeishuAuthChecked = true;
            return;
        }

        // Checked is false while the query runs, so the UI can show a pending state. It becomes
        // true only after both results are stored.
        _appState.FeishuAuthChecked = false;
        _appState.FeishuAvailable = true;
        var (authorized, available) = await _api.FetchFeishuAuthStatusAsync();
        _appState.FeishuAuthorized = authorized;
        _appState.FeishuAvailable = available;
        _appState.FeishuAuthChecked = true;
    }

    private void ApplyFeatureConfig(FeatureConfig cfg)
    {
        _sidebar.ApplyFeatureConfig(cfg);
        // The whale task board is fetched only if it was never loaded. Both refreshes here run
        // without being awaited.
        if (cfg.IsEnabled("tab_whale_tasks") && _whaleTasks.Board == null)
        {
            _ = _whaleTasks.Refresh();
        }
        if (cfg.IsEnabled("tab_self_persona") && _appState.IsAuthenticated)
        {
            _ = _personaDelegate.RefreshBadgeAsync();
        }

        // Nine feature-gated tabs are checked. Chat, Assets, Docs, Projects, Experts, Prefs and
        // any tab not listed are never forced away by a config change.
        bool activeTabDisabled =
            (_activeTab == NavTab.Whale && !cfg.IsEnabled("tab_whale_tasks"))
            || (_activeTab == NavTab.Office && !cfg.IsEnabled("tab_office"))
            || (_activeTab == NavTab.Design && !cfg.IsEnabled("tab_design"))
            || (_activeTab == NavTab.DesignWeb && !cfg.IsEnabled("tab_design_web"))
            || (_activeTab == NavTab.Data && !cfg.IsEnabled("tab_data"))
            || (_activeTab == NavTab.Usage && !cfg.IsEnabled("tab_usage"))
            || (_activeTab == NavTab.Knowledge && !cfg.IsEnabled("tab_knowledge"))
            || (_activeTab == NavTab.SceneHall && !cfg.IsEnabled("tab_scene_hall"))
            || (_activeTab == NavTab.Persona && !cfg.IsEnabled("tab_self_persona"));
        // While a project is open, the active tab is kept even if its feature was turned off.
        if (activeTabDisabled && _openedProjectId == null)
        {
            SelectTab(NavTab.Chat);
        }

        // The design and office controls are updated only if they have been created. The chat
        // panel is always updated.
        _designControl?.RebuildCapabilityList(cfg);
        _officeControl?.ApplyFeatureConfig(cfg);
        _chatPanel.ApplyFeatureConfig(cfg);
    }

    /// <summary>
    /// The theme's accent brush is used when it exists and is a SolidColorBrush. Otherwise a new
    /// brush with a fixed colour is built on each read.
    /// </summary>
    private SolidColorBrush ActiveBg =>
        Application.Current.Resources["AccentLightBrush"] as SolidColorBrush
        ?? new SolidColorBrush(Color.FromRgb(229, 242, 255));

    private void UpdateNavHighlight()
    {
    }

    private void UpdateTaskbarBadge()
    {
        try
        {
            // A null total counts as zero, which clears both the overlay and the description.
            int count = _personaDelegate.Total ?? 0;
            // The taskbar info object is created the first time a badge is set.
            TaskbarItemInfo ??= new TaskbarItemInfo();
            TaskbarItemInfo.Overlay = count > 0 ? RenderBadge(count) : null;
            TaskbarItemInfo.Description = count > 0 ? $"{count} 件等你处理" : null;
        }
        catch (Exception ex)
        {
            // A failed badge update is only logged and doesn't reach the caller.
            Logger.Warn("[MainWindow] 任务栏角标更新失败: " + ex.Message);
        }
    }
}
