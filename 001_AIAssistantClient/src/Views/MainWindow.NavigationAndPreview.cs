/*
 * Animates the left sidebar between full, narrow and collapsed widths, swaps the main area between
 * lazily created and cached views, and slides the file preview pane in while showing short toasts.
 * Each animation family has its own generation counter (`_sidebarAnimGen`, `_appToastGeneration`,
 * `_previewAnimationGeneration`), and completion callbacks compare against it, so a superseded
 * animation cannot overwrite the state of a newer one. The navigation entry points clear project
 * and expert detail state before they set `CenterHost.Content`. A content-change hook installed by
 * `WireSidebarRail` then re-evaluates the sidebar layout. `ApplyFilePreview` reads the path from
 * `_appState` and then does one of three things: closes the pane, loads the file into an already
 * open pane, or slides the pane in and loads the file only after the slide ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using DrawingSize = System.Drawing.Size;

namespace AIAssistantClient.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// 左侧栏宽度动画：从当前列宽平滑过渡到目标列宽，结束后由 FinishSidebarAnim 落位。
    /// </summary>
    private void AnimateSidebarTo(double target, bool collapsing)
    {
        // 取消之前的动画：之后的尾帧校正全部用同一 generation 判定结束。
        int gen = ++_sidebarAnimGen;

        // 当前视觉宽度（Column Width 与动画到 target 中间值吻合）
        double current = SidebarCol.ActualWidth;

        // 几乎没动画的情况：直接落位（避免无意义的 0ms 动画）
        if (Math.Abs(current - target) < 0.5)
        {
            // When the widths already match within half a pixel (for example current 239.7 and
            // target 240), it finishes at once. `gen` was already incremented, so the check in
            // `FinishSidebarAnim` passes, and a `Completed` callback still pending from an older
            // animation is ignored.
            FinishSidebarAnim(gen, target, collapsing);
            return;
        }

        // While this flag is set, `ApplySidebarRailState` skips its non-animated relayout.
        // `MinWidth` is dropped to 0 so a collapse can pass below `SidebarMinWidth`. The host is
        // made visible so content shows while expanding from the collapsed state.
        _sidebarAnimating = true;
        SidebarCol.MinWidth = 0;
        SidebarHost.Visibility = Visibility.Visible;

        // 把内容宽度临时摁住，动画进行期间侧边栏本体宽度变化时，中间的内容不会跟着跳
        // （否则会感觉侧边栏动画还没结束，列表就先变宽/缩窄了）
        SidebarHost.Width = (_railMode || _sidebarCollapsed)
            ? 64
            : Math.Max(_sidebarRestoreWidth, SidebarMinWidth);
        // With a fixed width, right alignment keeps the content anchored to the column's right
        // edge while the column width changes under it.
        SidebarHost.HorizontalAlignment = HorizontalAlignment.Right;

        // 把从上一段动画留下来的 Width 属性动画移掉，确保本次动画是从当前值开始跑的
        BeginAnimation(SidebarWidthProperty, null);

        // 侧栏列宽：从当前实际视觉宽度（可能是动画中途的任意值）动画到 target。
        // CenterCol 是第二列自适应伸缩，侧边栏宽度变化时它自然跟着变。
        _sidebarAnimCurrent = current;                                            // 记录动画端点，供依赖项使用
        // Seeds the column with the measured width, so the layout base value and the animation's
        // `From` agree at the first frame.
        SidebarCol.Width = new GridLength(current);

        // The duration is `SidebarAnimMs` whatever the distance. A short correction takes as long
        // as a full collapse.
        var anim = new DoubleAnimation(current, target, TimeSpan.FromMilliseconds(SidebarAnimMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        // The lambda captures this call's `gen`. If `AnimateSidebarTo` runs again before this
        // animation ends, `FinishSidebarAnim` sees a mismatch and returns without touching the
        // layout.
        anim.Completed += (_, _) => FinishSidebarAnim(gen, target, collapsing);
        BeginAnimation(SidebarWidthProperty, anim);

        // 侧栏内容淡入淡出
        var fade = new DoubleAnimation
        {
            To = collapsing ? 0 : 1,
            Duration = TimeSpan.FromMilliseconds(SidebarAnimMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        // The fade has no `From`, so an interrupted fade continues from the host's current opacity
        // instead of jumping.
        SidebarHost.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Runs only for the newest animation. An animation's held end value would override local
    /// values, so every animation is removed first. The host then returns to auto width and
    /// stretch, the column is pinned at `target`, and `MinWidth` becomes 0 when collapsed, 64 in
    /// rail mode, or `SidebarMinWidth` otherwise.
    /// </summary>
    private void FinishSidebarAnim(int gen, double target, bool collapsing)
    {
        // 被新的动画打断：让最后那次动画的尾帧决定最终状态
        if (gen != _sidebarAnimGen) return;

        _sidebarAnimating = false;
        // 动画尾帧：移除宽度动画，把 Column Width 摆回最终值
        BeginAnimation(SidebarWidthProperty, null);
        SidebarHost.BeginAnimation(UIElement.OpacityProperty, null);   // 摘掉淡入淡出动画
        // Opacity is reset to 1 even when collapsing, because the host is hidden by `Visibility`
        // and must be opaque on its next expand.
        SidebarHost.Opacity = 1;
        SidebarHost.Width = double.NaN;
        SidebarHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        SidebarHost.Visibility = collapsing ? Visibility.Collapsed : Visibility.Visible;

        SidebarCol.Width = new GridLength(target);
        SidebarCol.MinWidth = collapsing ? 0 : (_railMode ? 64 : SidebarMinWidth);
        // `_sidebarAnimating` is already false here, so this re-check may apply a final
        // non-animated layout or start a new animated one if the mode changed meanwhile.
        ApplySidebarRailState();
    }

    /// <summary>统一入口：侧窗栏与 H5 空间切开时，相应收窄/恢复左侧栏宽度。</summary>
    private void WireSidebarRail()
    {
        _chatPanel.H5PanelShownChanged += (_, _) => ApplySidebarRailState();
        // On every change of the center content, the settings page is suspended if it still has
        // content but is no longer shown. The sidebar layout is then re-evaluated for the new
        // content.
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
            .AddValueChanged(CenterHost, (_, _) => { if (_settingsPage?.Host.Content != null && !ReferenceEquals(CenterHost.Content, _settingsPage)) SuspendSettingsPage(); ApplySidebarRailState(); });
        // Applies the layout once for the content present at wiring time.
        ApplySidebarRailState();
    }

    private bool IsH5PanelVisible()
    {
        // With the side-panel feature off, the H5 panel counts as visible only while the chat
        // panel is the center content and reports its panel shown.
        if (!SidePanelFeature.IsEnabled)
            return ReferenceEquals(CenterHost.Content, _chatPanel) && _chatPanel.IsH5PanelShown;
        return IsSidePanelShowing();
    }

    private void ApplySidebarRailState()
    {
        // 设置页 / 场景大厅 / 办公中心：不改动侧栏布局
        if (CenterHost.Content is SettingsPageControl or SceneHallControl or OfficeCenterControl)
            return;

        var prevMode = _sidebarLayout.Mode;
        // Passes the center content when it is a `DesignWebControl`, or null otherwise, along with
        // the H5 visibility, and may change `Mode`.
        _sidebarLayout.ObserveContext(CenterHost.Content as DesignWebControl, IsH5PanelVisible());
        // A mode change animates. With an unchanged mode, it re-applies without animation, but
        // only when no animation or user drag is in progress, so it does not fight either.
        if (prevMode != _sidebarLayout.Mode)
            ApplySidebarLayout(animate: true);
        else if (!_sidebarAnimating && !_sidebarInDrag)
            ApplySidebarLayout(false);
    }

    /// <summary>拉取已加入的企业列表打开账号管理（用它反灰已加入账号），选中后驱动企业码登录回流。</summary>
    private async Task ShowAddAccountAsync()
    {
        var enterprises = new List<EnterpriseAccount>();
        // On failure the list stays empty, so the dialog still opens, just with no joined accounts
        // to grey out.
        try { enterprises = await _api.GetMyEnterprisesAsync(); }
        catch (Exception ex) { Logger.Warn($"[MainWindow] my_enterprises 拉取失败: {ex.Message}"); }

        var accountWindow = new AccountManagerWindow(enterprises) { Owner = this };
        var ok = accountWindow.ShowDialog();
        // A cancelled dialog or an empty tenant code ends the flow without touching the login
        // overlay.
        if (ok != true || string.IsNullOrEmpty(accountWindow.SelectedRepresentativeTenantCode))
            return;

        var code = accountWindow.SelectedRepresentativeTenantCode;
        SetLoginOverlayVisible(true);
        SetLoginTab(false);   // 落在企业码登录页
        LoginTenantCodeInput.Text = code;
        LoginTenantCodeHint.Visibility = Visibility.Collapsed;   // 添加账号流程无错误提示
        // Starts the QR manager only after the overlay, tab and input are set up for this code.
        _qrManager.Start(code);
    }

    // ==========================================================================
    // 主导航
    // ==========================================================================

    private void NavChat_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Chat);
    /// <summary>
    /// This button opens the web view directly with a null argument instead of going through
    /// `SelectTab`.
    /// </summary>
    private void NavWhale_Click(object sender, RoutedEventArgs e) => OpenWhaleWeb(null);
    private void NavData_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Data);
    private void NavUsage_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Usage);
    private void NavDesign_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Design);
    private void NavOffice_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Office);
    private void NavPrefs_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Prefs);
    private void NavKnowledge_Click(object sender, RoutedEventArgs e) => SelectTab(NavTab.Knowledge);

    private void SelectTab(NavTab tab)
    {
        // Every tab switch first clears project and expert detail state and the preview context
        // folder, so no detail view survives the switch.
        _activeTab = tab;
        _openedProjectId = null;   // 离开项目详情
        _appState.PreviewContextFolder = null;   // 离开文件查看所属项目
        _projectListControl = null;
        _openedExpertId = null;    // 离开专家详情
        _expertListControl = null;
        UpdateTitleBarText();

        // Each view is created on first use by `??=` and reused afterwards. Whale and Persona
        // share `_personaWebControl`, and Assets and Docs share `_assetsWebControl`. Settings is
        // rebuilt through `ShowSettingsPage` on each call. Web-mode Experts consumes the pending
        // expert id.
        CenterHost.Content = tab switch
        {
            NavTab.Chat => UseWebChat ? ShowWebChat() : _chatPanel,
            NavTab.Whale => _personaWebControl ??= CreateEmbeddedWebControl(PersonaWebSite, NavTab.Persona),
            NavTab.Data => _dataControl ??= new DataAnalysisCenterControl(_menuService, _api, _config, _chat, _appState, _swissPptService),
            NavTab.Usage => _usageControl ??= new UsageCenterControl(_appState, _api, _sidebar.RefreshUsage),
            NavTab.Design => _designControl ??= CreateDesignControl(),
            NavTab.DesignWeb => _designWebControl ??= CreateDesignWebControl(),
            NavTab.Office => _officeControl ??= CreateOfficeControl(),
            NavTab.SceneHall => _sceneHallControl ??= CreateSceneHallControl(),
            NavTab.Knowledge => _knowledgeControl ??= new KnowledgeCenterControl(_knowledgeService),
            NavTab.Assets => _assetsWebControl ??= CreateEmbeddedWebControl(AssetsWebSite, NavTab.Assets),
            NavTab.Docs => _assetsWebControl ??= CreateEmbeddedWebControl(AssetsWebSite, NavTab.Assets),
            NavTab.Persona => _personaWebControl ??= CreateEmbeddedWebControl(PersonaWebSite, NavTab.Persona),
            NavTab.Projects => _projectsCenter ??= CreateProjectsCenter(),
            NavTab.Experts => UseWebChat
                ? ShowWebExperts(TakePendingWebExpert())
                : (_expertsCenter ??= CreateExpertsCenter()),
            NavTab.Prefs => ShowSettingsPage(),
            _ => _chatPanel,
        };

        // 文档中心：点击先进入已@我的回看页。
        if (tab == NavTab.Docs)
            _ = _assetsWebControl?.OpenAssetLibraryPathAsync(AssetLibraryWebRoute.InboxPath("mentions"));
        else if (tab == NavTab.Assets && _assetsWebControl != null && _assetsWebControlShownOnce)
            _ = _assetsWebControl.OpenAssetLibraryPathAsync("/assetLibrary?inbox=0");
        // The flag is set by Docs or Persona. The Persona branch does not create
        // `_assetsWebControl`, so for Assets the next navigation still depends on that control
        // existing.
        if (tab == NavTab.Docs || tab == NavTab.Persona)
            _assetsWebControlShownOnce = true;

        // Only the chat tab highlights a sidebar entry, the current session, and refreshes the
        // chat panel's third panel. Every other tab clears the highlight.
        if (tab == NavTab.Chat)
        {
            _sidebar.HighlightConversation(_chat.CurrentSessionId);
            _chatPanel.RefreshThirdPanel();
        }
        else _sidebar.ClearSelectionHighlight();
    }

    /// <summary>
    /// 侧边栏「顶层能力」点击：挂到现有 SelectTab 的主内容区，
    /// 复用对应 NavTab 的缓存实例。
    /// </summary>
    private void OnSidebarCapability(SidebarCapability cap)
    {
        // Capabilities without a case are ignored.
        switch (cap)
        {
            // 任务空间
            case SidebarCapability.Office: SelectTab(NavTab.Office); break;
            case SidebarCapability.Design: SelectTab(NavTab.Design); break;
            case SidebarCapability.DesignWeb: SelectTab(NavTab.DesignWeb); break;
            case SidebarCapability.SceneHall: SelectTab(NavTab.SceneHall); break;
            case SidebarCapability.Knowledge: SelectTab(NavTab.Knowledge); break;
            // 工作台 / 团队
            case SidebarCapability.Assets: SelectTab(NavTab.Assets); break;
            case SidebarCapability.Persona:
                // While Whale is active, Persona navigates the shared persona web view in place
                // instead of switching tab.
                if (_activeTab == NavTab.Whale)
                    OpenPersonaWeb(PersonaWebRoute.ForMatter(null));
                else
                    SelectTab(NavTab.Persona);
                break;
            case SidebarCapability.Docs: SelectTab(NavTab.Docs); break;
            case SidebarCapability.Data: SelectTab(NavTab.Data); break;
            case SidebarCapability.Projects: SelectTab(NavTab.Projects); break;
            case SidebarCapability.Experts: SelectTab(NavTab.Experts); break;
        }
    }

    /// <summary>侧边栏点击某条对话</summary>
    private void OpenConversationFromSidebar(Conversation conv)
    {
        // Mirrors the reset in `SelectTab` for the chat tab, but highlights the clicked
        // conversation instead of the current session.
        _activeTab = NavTab.Chat;
        _openedProjectId = null;   // 离开项目详情，回常规对话视图
        _appState.PreviewContextFolder = null;   // 离开文件查看所属项目
        _projectListControl = null;
        _openedExpertId = null;    // 离开专家详情，回常规对话视图
        _expertListControl = null;
        UpdateTitleBarText();
        CenterHost.Content = UseWebChat ? ShowWebChat() : _chatPanel;
        _chatPanel.RefreshThirdPanel();
        _sidebar.HighlightConversation(conv.Id);
    }

    private void OpenProject(Project project)
    {
        // `SelectTab` must run first. It clears `_openedProjectId` and rewrites the title, so
        // setting them before the call would be undone.
        SelectTab(NavTab.Projects);
        _openedProjectId = project.Id;
        _projectsCenter?.SelectProject(project.Id);
        TitleBarText.Text = string.IsNullOrEmpty(project.Name) ? "项目" : project.Name;
        _sidebar.HighlightProject(project.Id);
    }

    /// <summary>首次创建「我的项目」中心</summary>
    private MyProjectsCenterControl CreateProjectsCenter()
    {
        var companyProjects = new CompanyProjectsService(_api);
        // The path opener lazily creates one shared projects web control and navigates it to each
        // requested path.
        var center = new MyProjectsCenterControl(
            _container, _convService, _appState, _chat,
            ct => companyProjects.LoadAsync(ct),
            path => { var web = _projectsWebControl ??= CreateEmbeddedWebControl(EmbeddedWebSite.Projects, null); web.OpenPath(path, false); return web; },
            ct => companyProjects.LoadOverdueTodosAsync(ct));
        // Selecting or creating a session in the center hands off to the normal conversation view.
        center.SessionSelected += (_, conv) => OpenConversationFromSidebar(conv);
        center.SessionCreated += (_, conv) => OpenConversationFromSidebar(conv);
        return center;
    }

    /// <summary>Web 对话壳：打开/复用嵌入对话站</summary>
    private DesignWebControl ShowWebChat()
    {
        // The first call builds the web control with the current session's route. Later calls
        // reuse it and only navigate. Both paths mark the view as not on experts.
        if (_webChatControl == null)
        {
            _webChatOnExperts = false;
            return _webChatControl = CreateEmbeddedWebControl(
                EmbeddedWebSite.Swork.Entry(WebChatRoute.Path(_chat.CurrentSessionId), true, "正在打开对话…"), NavTab.Chat);
        }
        _webChatOnExperts = false;
        _ = _webChatControl.OpenAssetLibraryPathAsync(WebChatRoute.Path(_chat.CurrentSessionId));
        return _webChatControl;
    }

    /// <summary>取出并清除待跳专家（一次性）</summary>
    private string? TakePendingWebExpert()
    {
        // The read-and-clear means a pending expert id drives exactly one web navigation.
        var id = _pendingWebExpertId;
        _pendingWebExpertId = null;
        return id;
    }

    /// <summary>Web 专家壳：复用同一 WebView2，仅改路径</summary>
    private DesignWebControl ShowWebExperts(string expertId)
    {
        // Shares `_webChatControl` with the chat view, so switching between chat and experts only
        // changes the route.
        var path = WebChatRoute.ExpertsPath(expertId);
        _webChatOnExperts = true;
        if (_webChatControl == null)
            return _webChatControl = CreateEmbeddedWebControl(
                EmbeddedWebSite.Swork.Entry(path, true, "正在打开我的专家…"), NavTab.Chat);
        _ = _webChatControl.OpenAssetLibraryPathAsync(path);
        return _webChatControl;
    }

    private MyExpertsCenterControl CreateExpertsCenter()
    {
        var center = new MyExpertsCenterControl(_expertService, _convService);
        center.SessionSelected += (_, conv) => OpenConversationFromSidebar(conv);
        center.SessionCreated += (_, conv) => OpenConversationFromSidebar(conv);
        return center;
    }

    /// <summary>侧边栏点击某个专家 → 打开该专家详情（不传唤起提示词）</summary>
    private void OpenExpert(Expert expert)
    {
        // This must be set before `SelectTab`, whose Experts branch consumes it through
        // `TakePendingWebExpert`.
        if (UseWebChat) _pendingWebExpertId = expert.ExpertId;
        SelectTab(NavTab.Experts);
        // Set after `SelectTab`, which clears it.
        _openedExpertId = expert.ExpertId;
        if (!UseWebChat)
            _expertsCenter?.SelectExpert(expert.ExpertId);
        TitleBarText.Text = string.IsNullOrEmpty(expert.Name) ? "专家" : expert.Name;
        _sidebar.HighlightExpert(expert.ExpertId);
    }

    private void TracePreviewStage(string stage)
    {
        // Uses -1 when no preview operation has started the stopwatch.
        var elapsed = _previewOperationWatch?.ElapsedMilliseconds ?? -1;
        var operation = _previewOperationName;
        // The values are captured before `Task.Run`, so a later operation cannot change what this
        // entry logs, and the logging stays off the UI thread.
        _ = Task.Run(() => Logger.Info($"[FilePreviewPerf] {operation} {stage} +{elapsed}ms"));
    }

    private void ShowAppToast(string message, int durationMs)
    {
        // Any pending hide from an earlier toast sees a stale generation and does nothing.
        int generation = ++_appToastGeneration;
        _appToastTimer?.Stop();
        // Running animations are removed so the local start values below take effect instead of
        // being masked by held values.
        AppToastBorder.BeginAnimation(UIElement.OpacityProperty, null);
        AppToastScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        AppToastScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        AppToastText.Text = message;
        AppToastBorder.Visibility = Visibility.Visible;
        AppToastBorder.Opacity = 0;
        AppToastScale.ScaleX = 0.96;
        AppToastScale.ScaleY = 0.96;

        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        AppToastBorder.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        AppToastScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, duration) { EasingFunction = ease });
        AppToastScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, duration) { EasingFunction = ease });

        // A new timer is made per toast. The previous one was stopped above.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(durationMs)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            HideAppToast(generation);
        };
        _appToastTimer = timer;
        timer.Start();
    }

    private void HideAppToast(int generation)
    {
        // A newer toast has taken over, so this hide is discarded.
        if (generation != _appToastGeneration) return;
        var duration = new Duration(TimeSpan.FromMilliseconds(160));
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Only `To` is given, so the fade starts from whatever opacity is showing.
        var fade = new DoubleAnimation(0, duration) { EasingFunction = ease };
        // The generation is re-checked because a new toast may start during the 160 ms fade.
        // Otherwise the reset restores the initial hidden state for the next show.
        fade.Completed += (_, _) =>
        {
            if (generation != _appToastGeneration) return;
            AppToastBorder.Visibility = Visibility.Collapsed;
            AppToastBorder.BeginAnimation(UIElement.OpacityProperty, null);
            AppToastScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            AppToastScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            AppToastBorder.Opacity = 0;
            AppToastScale.ScaleX = 0.96;
            AppToastScale.ScaleY = 0.96;
        };
        AppToastBorder.BeginAnimation(UIElement.OpacityProperty, fade);
        AppToastScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, duration) { EasingFunction = ease });
        AppToastScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, duration) { EasingFunction = ease });
    }

    /// <summary>预览打开 / 关闭只当选文件变化时触发。</summary>
    private void ApplyFilePreview()
    {
        // When the side-panel feature is on, that panel handles file viewing, and this pane is
        // left as is.
        if (SidePanelFeature.IsEnabled) return;   // 侧窗栏接管文件查看
        var path = _appState.PreviewVisiblePath;

        // A null or empty path closes the pane.
        if (string.IsNullOrEmpty(path))
        {
            CloseFilePreviewAnimated();
            return;
        }

        // The control is created once and reused. The chat panel's refresh hook reloads the
        // preview only when the content has changed.
        if (_previewControl == null)
        {
            _previewControl = new FilePreviewControl(_appState, null)
            {
                ShowToastRequested = ShowAppToast
            };
            PreviewHost.Content = _previewControl;
            // 刷新钩子：预览控件存在时按需重新加载已变更的内容
            _chatPanel._previewControlRefreshHook = () => _previewControl?.ReloadIfChanged();
        }

        // Runs before either branch, so both the in-place load and the animated open see the new
        // path.
        _previewControl.PrepareForOpen(path);

        // When the pane is already open and visible, it loads at once with no slide.
        if (_previewIsOpen && PreviewHost.Visibility == Visibility.Visible)
        {
            QueuePreviewLoad(path);
            return;
        }

        OpenFilePreviewAnimated(path);
    }

    private void OpenFilePreviewAnimated(string path)
    {
        int generation = ++_previewAnimationGeneration;
        _previewIsOpen = true;
        _previewOperationName = $"open#{generation}";
        _previewOperationWatch = Stopwatch.StartNew();
        TracePreviewStage("animation_start");
        double targetWidth = GetPreviewTargetWidth();
        // A visible host here means the pane is partway through closing. Starting from the current
        // offset and opacity reverses the slide smoothly.
        bool reverseFromClose = PreviewHost.Visibility == Visibility.Visible;
        double fromX = reverseFromClose ? PreviewSlideTransform.X : targetWidth;
        double fromOpacity = reverseFromClose ? PreviewClipHost.Opacity : 0;

        StopPreviewSlideAnimation();

        // During the slide, the clip host overlays columns 2–4 at a fixed width on top (z-index
        // 20). The preview column stays at 0, so the center content is not re-laid out every
        // frame.
        Grid.SetColumn(PreviewClipHost, 2);
        Grid.SetColumnSpan(PreviewClipHost, 3);
        Panel.SetZIndex(PreviewClipHost, 20);
        PreviewClipHost.Width = targetWidth;
        PreviewClipHost.HorizontalAlignment = HorizontalAlignment.Right;
        PreviewClipHost.Opacity = fromOpacity;
        PreviewSlideTransform.X = Math.Clamp(fromX, 0, targetWidth);
        PreviewHost.Width = double.NaN;
        PreviewHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        PreviewHost.Visibility = Visibility.Visible;

        PreviewCol.MinWidth = 0;
        PreviewCol.Width = new GridLength(0);
        PreviewSplitter.Visibility = Visibility.Collapsed;
        PreviewSplitterCol.Width = new GridLength(0);

        // Duration scales with the remaining distance. With a target of 600: X=600 gives 260 ms,
        // X=300 gives 130 ms, and X=100 gives about 43 ms, clamped to 120. A non-positive target
        // uses the full 260.
        double distanceRatio = targetWidth <= 0 ? 1 : Math.Abs(PreviewSlideTransform.X) / targetWidth;
        double durationMs = Math.Clamp(260 * distanceRatio, 120, 260);
        AnimatePreviewSlide(PreviewSlideTransform.X, 0, fromOpacity, 1, durationMs, generation, () =>
        {
            // Skips the finish if a newer animation started or the pane was closed during the
            // slide.
            if (generation != _previewAnimationGeneration || !_previewIsOpen) return;

            StopPreviewSlideAnimation();
            PreviewSlideTransform.X = 0;
            PreviewClipHost.Opacity = 1;
            // Moves the host back into column 4 as normal layout. The column takes the target
            // width with a 300 minimum, and the 1-pixel splitter reappears.
            Grid.SetColumn(PreviewClipHost, 4);
            Grid.SetColumnSpan(PreviewClipHost, 1);
            Panel.SetZIndex(PreviewClipHost, 0);
            PreviewClipHost.Width = double.NaN;
            PreviewClipHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            PreviewHost.Width = double.NaN;
            PreviewHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            PreviewHost.Opacity = 1;
            PreviewCol.Width = new GridLength(targetWidth);
            PreviewCol.MinWidth = 300;
            PreviewSplitterCol.Width = new GridLength(1);
            PreviewSplitter.Visibility = Visibility.Visible;
            TracePreviewStage("animation_complete");
            // Content loads only after the slide ends.
            QueuePreviewLoad(path);
        });
    }

    private void AnimatePreviewSlide(
        double fromX,
        double toX,
        double fromOpacity,
        double toOpacity,
        double durationMs,
        int generation,
        Action completed)
    {
        // Clears any previous slide and sets the start values, so both animations begin from the
        // given values.
        StopPreviewSlideAnimation();
        PreviewSlideTransform.X = fromX;
        PreviewClipHost.Opacity = fromOpacity;

        var duration = new Duration(TimeSpan.FromMilliseconds(durationMs));
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var xAnimation = new DoubleAnimation(fromX, toX, duration) { EasingFunction = ease };
        var opacityAnimation = new DoubleAnimation(fromOpacity, toOpacity, duration) { EasingFunction = ease };
        // Only the X animation reports completion. It shares duration and easing with the opacity
        // fade, and stale generations are ignored.
        xAnimation.Completed += (_, _) =>
        {
            if (generation != _previewAnimationGeneration) return;
            completed();
        };

        PreviewSlideTransform.BeginAnimation(TranslateTransform.XProperty, xAnimation);
        PreviewClipHost.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
    }
}
