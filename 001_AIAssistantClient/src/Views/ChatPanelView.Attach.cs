using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIAssistantClient.Views;

public partial class ChatPanelView : UserControl
{
    // ============================================================
    // 布局：列
    // ============================================================
    internal ColumnDefinition SidebarColumn = new();
    internal ColumnDefinition SidebarSplitterColumn = new();
    internal ColumnDefinition ChatColumn = new();
    internal ColumnDefinition ThinkingColumn = new();

    // ============================================================
    // 侧栏：会话列表 / 搜索 / token 用量
    // ============================================================
    internal Grid SidebarPanel = new();
    /// <summary>
    /// Every control field is created by its initializer, not taken from XAML. The handlers below
    /// attach to these exact instances, so assigning a new instance to a field afterwards leaves it
    /// with no handlers.
    /// </summary>
    internal Button NewConvMainBtn = new();
    internal TextBox ConvSearchBox = new();
    internal StackPanel ConvEmptyState = new();
    internal TextBlock ConvEmptyText = new();
    internal Button ConvRetryBtn = new();
    internal ListBox ConvList = new();
    internal Border TokenDailyPanel = new();
    internal TextBlock TbTokenPercent = new();
    internal ProgressBar TokenProgressBar = new();
    internal TextBlock TbTokenUsed = new();
    internal TextBlock TbTokenIO = new();

    // ============================================================
    // 聊天区：工具栏 / Artifacts
    // ============================================================
    internal Grid ChatContentArea = new();
    internal Button BtnToggleSidebar = new();
    internal Button BtnNewConvToolbar = new();
    internal Button ProjectBackBtn = new();
    internal TextBlock ProjectBackText = new();
    internal Button ExpertBackBtn = new();
    internal TextBlock ExpertBackText = new();
    internal TextBlock ChatTitleText = new();
    internal Button ChatFilesBtn = new();
    internal Border ArtifactsPlaceholder = new();
    internal Button ProjectFilesBtn = new();
    internal ContentControl ProjectFilesBtnIconHost = new();
    internal TextBlock ProjectFilesBtnCount = new();
    internal Button ArtifactsBtn = new();
    internal TextBlock ArtifactsBtnGlyph = new();
    internal TextBlock ArtifactsBtnCount = new();
    internal Popup ArtifactsPopup = new();
    internal Border ArtifactsCountPill = new();
    internal TextBlock ArtifactsCountText = new();
    internal Button ArtifactsCloseBtn = new();
    internal Border ArtifactsDivider = new();
    internal ScrollViewer ArtifactsScroll = new();
    internal ItemsControl ArtifactsList = new();
    internal Border ArtifactsScrim = new();
    internal StackPanel ArtifactsEmpty = new();
    internal TextBlock ArtifactsEmptyTitle = new();
    internal TextBlock ArtifactsEmptyHint = new();

    // ============================================================
    // 提示条 / 自动化工具 / 消息列表
    // ============================================================
    internal Border ContextWarningBanner = new();
    internal TextBlock ContextWarningText = new();
    internal Button DismissWarningBtn = new();
    internal Border AutomationBanner = new();
    internal Button AutomationExpandBtn = new();
    internal TextBlock AutomationToolCount = new();
    internal TextBlock AutomationExpandChevron = new();
    internal Border AutomationToolList = new();
    internal StackPanel AutomationToolsPanel = new();
    internal Canvas MsgRail = new();
    internal ItemsControl MessageList = new();
    internal Border RailCard = new();
    internal TextBlock RailCardText = new();

    // ============================================================
    // 输入区：操作确认卡
    // ============================================================
    internal Border ComposerArea = new();
    internal Border ActionCardHost = new();
    internal StackPanel ActionCardFullContent = new();
    internal TextBlock ActionCardTitle = new();
    internal TextBlock ActionCardCountdown = new();
    internal Button ActionCardMinimizeBtn = new();
    internal Button ActionCardCloseBtn = new();
    internal TextBlock ActionCardSource = new();
    internal ScrollViewer ActionCardMessageScroll = new();
    internal TextBlock ActionCardMessage = new();
    internal StackPanel ActionCardExpiredNotice = new();
    internal TextBlock ActionCardExpiredText = new();
    internal Button ActionCardReproposeButton = new();
    internal StackPanel ActionCardButtons = new();
    internal Button ActionCardPillBtn = new();
    internal TextBlock ActionCardPillIcon = new();
    internal TextBlock ActionCardPillTitle = new();
    internal TextBlock ActionCardPillCountdown = new();

    // ============================================================
    // 输入区：Skill 参数 / 强制 Skill / 浏览器桥接
    // ============================================================
    internal Border SkillParamPanel = new();
    internal StackPanel SkillParamPanelHeader = new();
    internal ScrollViewer SkillParamPanelScroll = new();
    internal StackPanel SkillParamPanelBody = new();
    internal Border ForcedSkillPill = new();
    internal TextBlock ForcedSkillName = new();
    internal Button ForcedSkillClearBtn = new();
    internal Border BrowserBridgePill = new();
    internal TextBlock BrowserBridgeText = new();
    internal Button BrowserBridgeActionBtn = new();
    internal Button BrowserBridgeUnbindBtn = new();

    // ============================================================
    // 输入卡片：文件夹 / 待发图片 / 代填辅助
    // ============================================================
    internal Border InputCard = new();
    /// <summary>
    /// This is a brush, not a control. Changing its Color affects every element that uses this same
    /// brush instance.
    /// </summary>
    internal SolidColorBrush InputCardBorder = new();
    internal StackPanel FolderChip = new();
    internal TextBlock FolderChipText = new();
    internal TextBlock FolderChipSeparator = new();
    internal TextBlock FolderChipPath = new();
    internal ScrollViewer PendingImageScroll = new();
    internal ItemsControl PendingImageList = new();
    internal Border InputAssistBar = new();
    internal TextBlock InputAssistTitle = new();
    internal Button InputAssistCloseBtn = new();
    internal StackPanel InputAssistMissingPanel = new();
    internal TextBlock InputAssistFilledText = new();
    internal ItemsControl InputAssistFieldsList = new();
    internal TextBlock InputAssistQuestion = new();
    internal Border InputAssistUndoPill = new();
    internal TextBlock InputAssistUndoLabel = new();
    internal Button InputAssistUndoBtn = new();
    internal Button InputAssistUndoCloseBtn = new();

    // ============================================================
    // 模型选择 / + 号菜单
    // ============================================================
    internal Button ModelChipBtn = new();
    internal TextBlock ModelChipText = new();
    internal Popup ModelPickerPopup = new();
    internal StackPanel ModelPickerList = new();
    internal Popup AttachMenuPopup = new();
    internal StackPanel PlusMenuRootPage = new();
    internal Button PlusMenuSkillBtn = new();
    internal Button PlusMenuCloudPcBtn = new();
    internal CheckBox PlusMenuCloudPcToggle = new();
    internal Button PlusMenuCloudPcResumeBtn = new();
    internal StackPanel PlusMenuExpertEntry = new();
    internal Button PlusMenuExpertEntryBtn = new();
    internal StackPanel PlusMenuExpertPage = new();
    internal Button PlusMenuExpertBackBtn = new();
    internal ItemsControl PlusMenuExpertList = new();
    internal Button AttachBtn = new();
    internal Border CloudPcChip = new();

    // ============================================================
    // 输入框 / 发送 / 语音
    // ============================================================
    internal Button AssistBtn = new();
    internal Button MicEntryBtn = new();
    internal TextBox InputBox = new();
    internal Button SendBtn = new();
    internal Path SendArrowIcon = new();
    internal TextBlock SendStopIcon = new();
    internal Border VoiceBar = new();
    internal Button VoiceExitBtn = new();
    internal Button VoiceActionBtn = new();
    internal Ellipse VoiceRecDot = new();
    internal TextBlock VoiceStatusText = new();
    internal Button VoiceStopPlayBtn = new();
    internal Button InputExpandBtn = new();
    internal TextBlock InputExpandIcon = new();

    // ============================================================
    // 欢迎页 / 快捷入口 / 场景卡片
    // ============================================================
    internal Border WebLockoutPanel = new();
    internal Border NoSessionOverlay = new();
    internal Rectangle WelcomeWhaleIcon = new();
    internal StackPanel ProjectWelcomeHeader = new();
    internal TextBlock WelcomeProjectName = new();
    internal StackPanel ExpertWelcomeHeader = new();
    internal TextBlock ExpertWelcomeGlyph = new();
    internal TextBlock ExpertWelcomeName = new();
    internal TextBlock ExpertWelcomeDesc = new();
    internal TextBlock WelcomeGreetingTitle = new();
    internal TextBlock WelcomeGreetingSubtitle = new();
    internal TextBlock QuickSectionLabel = new();
    internal StackPanel QuickActionRow = new();
    internal Button BtnQuickPPT = new();
    internal Button BtnQuickBlueprint = new();
    internal Button BtnQuickTravel = new();
    internal TextBlock TryLabel = new();
    internal UniformGrid SuggestionGrid = new();
    internal StackPanel ProjectScenarioPanel = new();
    internal StackPanel ExpertScenarioPanel = new();
    internal UniformGrid ExpertSuggestionGrid = new();

    // ============================================================
    // @ 提及 / 斜杠命令
    // ============================================================
    internal Popup MentionPopup = new();
    internal ListBox MentionList = new();
    internal Popup SlashPopup = new();
    internal TextBlock SlashEmptyHint = new();
    internal ListBox SlashList = new();

    // ============================================================
    // 第三栏：思考过程 / 网页 / 表格
    // ============================================================
    internal GridSplitter ThirdPanelSplitter = new();
    internal Grid ThinkingPanel = new();
    internal Ellipse ThinkingStatusDot = new();
    internal TextBlock ThinkingStatusText = new();
    internal StackPanel ThinkingEmptyState = new();
    internal ScrollViewer ThinkingScroll = new();
    internal ItemsControl ThinkingList = new();
    internal Border WebPanelBorder = new();
    internal Button BtnWebBack = new();
    internal Button BtnWebHome = new();
    internal TextBlock WebPanelTitle = new();
    internal Button BtnWebZoomOut = new();
    internal Button BtnWebZoomIn = new();
    internal Button BtnWebReload = new();
    internal Button BtnCloseWebPanel = new();
    /// <summary>
    /// The web panel and the Excel panel each have their own WebView2, so navigation, zoom and
    /// reload in one do not touch the other.
    /// </summary>
    internal Microsoft.Web.WebView2.Wpf.WebView2 MainWebView2 = new();
    internal Border ExcelPanelBorder = new();
    internal TextBlock ExcelPanelTitle = new();
    internal Button BtnCloseExcelPanel = new();
    internal Microsoft.Web.WebView2.Wpf.WebView2 ExcelWebView2 = new();

    /// <summary>
    /// 挂接布局控件的事件处理。
    /// </summary>
    private void InitializeLayout()
    {
        // 侧栏
        NewConvMainBtn.Click += NewConvBtn_Click;
        ConvSearchBox.TextChanged += ConvSearchBox_TextChanged;
        ConvRetryBtn.Click += ConvRetryBtn_Click;
        ConvList.SelectionChanged += ConvList_SelectionChanged;
        // The tunnelling right-button event fires before ListBox changes selection, so the handler
        // sees the item under the cursor before any SelectionChanged.
        ConvList.PreviewMouseRightButtonDown += OnConvListRightClick;
        ConvList.MouseDoubleClick += OnConvDoubleClick;

        // 聊天区工具栏 / Artifacts
        ChatContentArea.SizeChanged += ChatContentArea_SizeChanged;
        BtnToggleSidebar.Click += BtnToggleSidebar_Click;
        // The toolbar button and the sidebar button share NewConvBtn_Click, so both paths start a
        // new conversation the same way.
        BtnNewConvToolbar.Click += NewConvBtn_Click;
        ProjectBackBtn.Click += ProjectBackBtn_Click;
        ExpertBackBtn.Click += ExpertBackBtn_Click;
        ChatFilesBtn.Click += ChatFilesBtn_Click;
        ProjectFilesBtn.Click += ProjectFilesBtn_Click;
        ArtifactsBtn.Click += ArtifactsBtn_Click;
        ArtifactsCloseBtn.Click += ArtifactsCloseBtn_Click;

        // 提示条 / 自动化 / 消息导轨
        DismissWarningBtn.Click += DismissWarningBtn_Click;
        AutomationExpandBtn.Click += AutomationExpandBtn_Click;
        // The rail reacts to pointer movement and leaving; MsgRail_MouseLeave is where anything
        // shown on hover, such as RailCard, gets cleared.
        MsgRail.MouseMove += MsgRail_MouseMove;
        MsgRail.MouseLeave += MsgRail_MouseLeave;
        MsgRail.SizeChanged += MsgRail_SizeChanged;

        // 操作确认卡
        ActionCardMinimizeBtn.Click += ActionCardMinimize_Click;
        ActionCardCloseBtn.Click += ActionCardClose_Click;
        ActionCardReproposeButton.Click += ActionCardRepropose_Click;
        ActionCardPillBtn.Click += ActionCardPill_Click;

        // 强制 Skill / 浏览器桥接
        ForcedSkillClearBtn.Click += OnForcedSkillClear;
        BrowserBridgeActionBtn.Click += OnBrowserBridgeBind;
        BrowserBridgeUnbindBtn.Click += OnBrowserBridgeUnbind;

        // 输入卡片(悬停 + 拖放)
        InputCard.MouseEnter += InputCard_MouseEnter;
        InputCard.MouseLeave += InputCard_MouseLeave;
        // DragEnter and DragOver share one handler so the drop effect is set from the first moment
        // a drag enters. The Preview (tunnelling) versions run before the inner InputBox handles
        // the drag.
        InputCard.PreviewDragEnter += OnInputDragOver;
        InputCard.PreviewDragOver += OnInputDragOver;
        // PreviewDrop lets the card take the drop before the TextBox can insert the dropped data
        // as text.
        InputCard.PreviewDrop += OnInputDrop;

        // 代填辅助
        InputAssistCloseBtn.Click += InputAssistCloseBtn_Click;
        InputAssistUndoBtn.Click += OnAssistUndoClick;
        InputAssistUndoCloseBtn.Click += OnAssistUndoDismissClick;

        // 模型选择
        ModelChipBtn.Click += ModelChipBtn_Click;
        // Closed fires on every close, including light dismiss when the user clicks outside, not
        // only when a model is picked.
        ModelPickerPopup.Closed += ModelPickerPopup_Closed;

        // + 号菜单
        var plusMenuAttachBtn = new Button();
        // This attach entry exists only as a local and is appended after any children
        // PlusMenuRootPage already has, so its position in the menu depends on when this runs.
        plusMenuAttachBtn.Click += OnPlusMenuAttach;
        PlusMenuRootPage.Children.Add(plusMenuAttachBtn);
        PlusMenuSkillBtn.Click += OnPlusMenuSkill;
        PlusMenuCloudPcBtn.Click += OnPlusMenuCloudPc;
        PlusMenuCloudPcResumeBtn.Click += OnPlusMenuCloudPcResume;
        PlusMenuExpertEntryBtn.Click += OnPlusMenuExpertEntry;
        PlusMenuExpertBackBtn.Click += OnPlusMenuExpertBack;
        AttachBtn.Click += OnPlusButtonClick;

        // Border holds a single child, so this assignment replaces whatever CloudPcChip held
        // before. The close button is created here rather than kept as a field, so
        // OnCloudPcChipClose is its only hook.
        var cloudPcChipCloseBtn = new Button();
        cloudPcChipCloseBtn.Click += OnCloudPcChipClose;
        CloudPcChip.Child = cloudPcChipCloseBtn;

        // 输入框 / 发送 / 语音
        AssistBtn.Click += AssistBtn_Click;
        MicEntryBtn.Click += MicEntryBtn_Click;
        // GotFocus and LostFocus are paired, so any focus styling applied on one is reverted on
        // the other.
        InputBox.GotFocus += InputBox_GotFocus;
        InputBox.LostFocus += InputBox_LostFocus;
        // PreviewKeyDown sees keys before the TextBox acts on them, so Enter or navigation keys
        // for the popups can be intercepted before they are typed.
        InputBox.PreviewKeyDown += InputBox_PreviewKeyDown;
        InputBox.TextChanged += InputBox_TextChanged;
        SendBtn.Click += SendBtn_Click;
        VoiceExitBtn.Click += VoiceExitBtn_Click;
        VoiceActionBtn.Click += VoiceActionBtn_Click;
        VoiceStopPlayBtn.Click += VoiceStopPlayBtn_Click;
        InputExpandBtn.Click += InputExpandBtn_Click;

        // 欢迎页快捷入口
        BtnQuickPPT.Click += QuickNavOffice_Click;
        BtnQuickBlueprint.Click += QuickNavOffice_Click;
        BtnQuickTravel.Click += QuickNavOffice_Click;

        // Adds exactly three suggestion buttons and sets no content, so their text must be filled
        // in elsewhere. Each call appends three more, and Suggestion_Click has to tell the buttons
        // apart by sender.
        for (int i = 0; i < 3; i++)
        {
            var suggestionBtn = new Button();
            suggestionBtn.Click += Suggestion_Click;
            SuggestionGrid.Children.Add(suggestionBtn);
        }

        // Four scenario buttons go into ProjectScenarioPanel only; ExpertScenarioPanel and
        // ExpertSuggestionGrid get no buttons or handlers here.
        for (int i = 0; i < 4; i++)
        {
            var scenarioBtn = new Button();
            scenarioBtn.Click += ScenarioCard_Click;
            ProjectScenarioPanel.Children.Add(scenarioBtn);
        }

        // @ 提及 / 斜杠命令
        MentionList.PreviewMouseDown += MentionList_PreviewMouseDown;
        SlashList.PreviewMouseDown += SlashList_PreviewMouseDown;

        // 网页 / 表格面板
        BtnWebBack.Click += BtnWebBack_Click;
        BtnWebHome.Click += BtnWebHome_Click;
        BtnWebZoomOut.Click += BtnWebZoomOut_Click;
        BtnWebZoomIn.Click += BtnWebZoomIn_Click;
        BtnWebReload.Click += BtnWebReload_Click;
        BtnCloseWebPanel.Click += OnCloseWebPanel_Click;
        BtnCloseExcelPanel.Click += OnCloseExcelPanel_Click;
    }
}
