/*
 * Connects the chat panel's named XAML controls to handler methods defined elsewhere in this
 * partial class, grouped by area: sidebar, toolbar, action card, input, voice, mention lists and
 * web and sheet panels. Two buttons are built in code here: one is appended to the plus menu, the
 * other fills the cloud PC chip. It must run after InitializeComponent has set the named fields,
 * or they are still null, and only once, since a second call would subscribe every handler again
 * and add the attach button twice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIAssistantClient.Views;

public partial class ChatPanelView : UserControl
{
    /// <summary>
    /// 挂接布局控件（ChatPanelView.xaml 里的命名元素）的事件处理。
    /// </summary>
    private void InitializeLayout()
    {
        // 侧栏
        NewConvMainBtn.Click += NewConvBtn_Click;
        ConvSearchBox.TextChanged += ConvSearchBox_TextChanged;
        ConvRetryBtn.Click += ConvRetryBtn_Click;
        ConvList.SelectionChanged += ConvList_SelectionChanged;
        // The tunneling preview event reaches this handler before the list's own right-button
        // handling.
        ConvList.PreviewMouseRightButtonDown += OnConvListRightClick;
        ConvList.MouseDoubleClick += OnConvDoubleClick;

        // 聊天区工具栏 / Artifacts
        ChatContentArea.SizeChanged += ChatContentArea_SizeChanged;
        BtnToggleSidebar.Click += BtnToggleSidebar_Click;
        // Shares the sidebar button's handler, so both entry points start a conversation the same
        // way.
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
        // Enter and over share one handler so the drag feedback is set on entry and refreshed on
        // every move; preview events let the card act before the inner text box handles the drag
        // itself.
        InputCard.PreviewDragEnter += OnInputDragOver;
        InputCard.PreviewDragOver += OnInputDragOver;
        InputCard.PreviewDrop += OnInputDrop;

        // 代填辅助
        InputAssistCloseBtn.Click += InputAssistCloseBtn_Click;
        InputAssistUndoBtn.Click += OnAssistUndoClick;
        InputAssistUndoCloseBtn.Click += OnAssistUndoDismissClick;

        // 模型选择
        ModelChipBtn.Click += ModelChipBtn_Click;
        // Closed fires however the popup closes, not only through the chip button.
        ModelPickerPopup.Closed += ModelPickerPopup_Closed;

        // + 号菜单
        var plusMenuAttachBtn = new Button { Content = "图片或文档", Style = (Style)FindResource("FlatButton"), HorizontalContentAlignment = HorizontalAlignment.Left };
        // FindResource throws if the FlatButton key cannot be resolved. Children.Add puts this
        // button after the items declared in XAML.
        plusMenuAttachBtn.Click += OnPlusMenuAttach;
        PlusMenuRootPage.Children.Add(plusMenuAttachBtn);
        PlusMenuSkillBtn.Click += OnPlusMenuSkill;
        PlusMenuCloudPcBtn.Click += OnPlusMenuCloudPc;
        PlusMenuCloudPcResumeBtn.Click += OnPlusMenuCloudPcResume;
        PlusMenuExpertEntryBtn.Click += OnPlusMenuExpertEntry;
        PlusMenuExpertBackBtn.Click += OnPlusMenuExpertBack;
        // AttachBtn is wired to the plus-button handler, not to OnPlusMenuAttach.
        AttachBtn.Click += OnPlusButtonClick;

        var cloudPcChipCloseBtn = new Button { Content = "云电脑  ✕", Style = (Style)FindResource("FlatButton"), FontSize = 12, ToolTip = "关闭云电脑" };
        cloudPcChipCloseBtn.Click += OnCloudPcChipClose;
        // Assigning Child replaces whatever the chip held, so this close button becomes its only
        // content.
        CloudPcChip.Child = cloudPcChipCloseBtn;

        // 输入框 / 发送 / 语音
        AssistBtn.Click += AssistBtn_Click;
        MicEntryBtn.Click += MicEntryBtn_Click;
        InputBox.GotFocus += InputBox_GotFocus;
        InputBox.LostFocus += InputBox_LostFocus;
        InputBox.PreviewKeyDown += InputBox_PreviewKeyDown;
        InputBox.TextChanged += InputBox_TextChanged;
        SendBtn.Click += SendBtn_Click;
        VoiceExitBtn.Click += VoiceExitBtn_Click;
        VoiceActionBtn.Click += VoiceActionBtn_Click;
        VoiceStopPlayBtn.Click += VoiceStopPlayBtn_Click;
        InputExpandBtn.Click += InputExpandBtn_Click;

        // 欢迎页快捷入口
        BtnQuickPPT.Click += QuickNavOffice_Click;
        // All three quick-entry buttons share one handler, so any per-button difference has to
        // come from the sender.
        BtnQuickBlueprint.Click += QuickNavOffice_Click;
        BtnQuickTravel.Click += QuickNavOffice_Click;

        // @ 提及 / 斜杠命令
        MentionList.PreviewMouseDown += MentionList_PreviewMouseDown;
        // PreviewMouseDown fires while tunneling, ahead of the list's own mouse handling.
        SlashList.PreviewMouseDown += SlashList_PreviewMouseDown;

        // 网页 / 表格面板
        BtnWebBack.Click += BtnWebBack_Click;
        BtnWebHome.Click += BtnWebHome_Click;
        BtnWebZoomOut.Click += BtnWebZoomOut_Click;
        BtnWebZoomIn.Click += BtnWebZoomIn_Click;
        BtnWebReload.Click += BtnWebReload_Click;
        BtnCloseWebPanel.Click += OnCloseWebPanel_Click;
        // The web and sheet panels each have their own close handler.
        BtnCloseExcelPanel.Click += OnCloseExcelPanel_Click;
    }
}
