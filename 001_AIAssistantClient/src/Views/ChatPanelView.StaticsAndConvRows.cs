/*
 * Holds the chat panel's static data and two click handlers, plus the view models and template
 * selector for the conversation sidebar list. The two dependency properties carry the user's
 * initial (default "U") and avatar (default null). The string arrays, mention regex,
 * ignored-directory set and extension sets are shared by every panel instance. ConvRowVm wraps one
 * Conversation and computes its display strings on each read, raising PropertyChanged only for its
 * editable state. ConvListTemplateSelector picks a template by the item's runtime type, so the
 * list can mix header and row items.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class ChatPanelView : UserControl
{
    public static readonly DependencyProperty UserInitialProperty =
        DependencyProperty.Register(nameof(UserInitial), typeof(string), typeof(ChatPanelView), new PropertyMetadata("U"));

    public static readonly DependencyProperty UserAvatarProperty =
        DependencyProperty.Register(nameof(UserAvatar), typeof(ImageSource), typeof(ChatPanelView), new PropertyMetadata(null));

    private static readonly string[] FallbackExpertSuggestions =
    {
        "帮我分析一下当前最该关注的核心问题",
        "从你的专业视角，我该优先做什么？",
        "用你的方法论帮我拆解这件事",
        "给我一个可落地的行动建议",
    };

    private static readonly string[] InputGreetings =
    {
        "今天帮你做些什么？",
        "有什么我能帮上忙的？",
        "想让我做点什么？",
        "在忙什么？我来搭把手",
        "说说看，需要什么帮助？",
        "今天想完成什么？",
        "有什么任务交给我？",
        "需要我处理点什么？",
    };

    private static readonly Random _greetingRng = new();

    private static readonly Regex _mentionRegex = new(@"@(\S+)", RegexOptions.Compiled);

    private static readonly HashSet<string> _mentionIgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", "node_modules", "vendor", "DerivedData", "__pycache__", ".build",
        "dist", ".next", "bin", "obj", ".vs", ".idea", ".gradle",
    };

    private static readonly HashSet<string> _imageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp"
    };

    private static readonly HashSet<string> _docExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf"
    };

    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp"
    };

    private static readonly HashSet<string> OfficeDocExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx"
    };

    private static readonly HashSet<string> SupportedExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp",
        ".pdf", ".txt", ".csv", ".md",
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
    };

    /// <summary>下拉动态选项的加载状态</summary>
    private enum DynamicOptionsState
    {
        /// <summary>
        /// Idle is the first member, so an uninitialised field of this type reads as Idle.
        /// </summary>
        Idle,
        Loading,
        Ready,
        Unavailable,
        NeedsLogin,
        Loaded,
        Empty,
    }

    /// <summary>操作卡片按钮：分派动作，打开链接后刷新卡片</summary>
    private async void ActionCardButton_Click(object sender, RoutedEventArgs e)
    {
        // Buttons without an ActionButton in Tag are ignored.
        if ((sender as FrameworkElement)?.Tag is not ActionButton action) return;
        // The catch keeps a failed dispatch from escaping this async void handler, where it would
        // be rethrown on the UI dispatcher.
        try
        {
            await _chat.DispatchActionCardActionAsync(action);
            // The card is re-rendered only for open_url actions that Add reports as newly
            // recorded, so repeat clicks on the same action skip the redraw.
            if (action.Kind == "open_url" && _actionCardOpenedActions.Add(action))
                RenderActionCard();
        }
        catch (Exception ex)
        {
            Logger.Warn("[ActionCard] 分派失败: " + ex.Message);
        }
    }

    /// <summary>「+」菜单 → 与选中专家开启新会话</summary>
    private async void OnPlusMenuExpert(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PlusMenuExpertItem item) return;
        // The popup closes before the await, so the menu disappears even while the conversation is
        // still being created.
        AttachMenuPopup.IsOpen = false;

        Conversation? conv = null;
        try
        {
            conv = await _conv.CreateConversationAsync(null, item.Expert.ExpertId, null);
        }
        catch (Exception ex)
        {
            Logger.Error("[Expert] 「+」开专家会话抛异常 expert=" + item.Expert.ExpertId, ex);
        }

        // A thrown exception and a null result both fall through to the same warning path below.
        if (conv != null)
        {
            InputBox.Focus();
            return;
        }

        Logger.Warn("[Expert] 「+」专家会话没建成 expert=" + item.Expert.ExpertId);
        _appState.ShowBubble("没能开启「" + item.Expert.Name + "」的会话，请稍后重试", BubbleType.Warning, 3000);
        // On failure, a reload of the expert list is started with argument 2.
        _experts.LoadExpertsAsync(2);
    }
}

// ── 会话列表项：分组表头 + 会话行（走 ItemTemplateSelector）──

/// <summary>会话列表分组表头</summary>
public class ConvGroupHeaderVm
{
    public string Label { get; }
    public ConvGroupHeaderVm(string label) { Label = label; }
}

/// <summary>会话列表行</summary>
public class ConvRowVm : System.ComponentModel.INotifyPropertyChanged
{
    public AIAssistantClient.Models.Conversation Conv { get; }
    private bool _isEditing;
    /// <summary>
    /// Setters here raise PropertyChanged only when the value actually changes.
    /// </summary>
    public bool IsEditing { get => _isEditing; set { if (_isEditing != value) { _isEditing = value; OnPropertyChanged(nameof(IsEditing)); } } }
    private string _draftTitle = "";
    public string DraftTitle { get => _draftTitle; set { if (_draftTitle != value) { _draftTitle = value; OnPropertyChanged(nameof(DraftTitle)); } } }
    private bool _isRunning;
    public bool IsRunning { get => _isRunning; set { if (_isRunning != value) { _isRunning = value; OnPropertyChanged(nameof(IsRunning)); } } }
    /// <summary>
    /// Whitespace-only messages still count as present here, unlike LastMessageTooltip.
    /// </summary>
    public bool HasLastMessage => !string.IsNullOrEmpty(Conv.LastMessage);

    // ── 会话归属（发起智能体/专家）──
    public string? OwnerName { get; set; }     // null ⇒ 不显示归属行
    public bool OwnerIsExpert { get; set; }    // true=专家(菱形 E77B) / false=智能体(IDCard E8B7)
    public string OwnerIcon => OwnerIsExpert ? "\uE77B" : "\uE8B7";
    // 归属行可见性
    public bool HasOwner => !string.IsNullOrEmpty(OwnerName);

    /// <summary>侧栏标题：压平换行，避免长标题串显示。
    /// 默认标题「新对话」时回退到首条消息摘要，一眼能辨认对话内容。</summary>
    public string TitleOneLine
    {
        get
        {
            // Replacing \n before removing \r turns a CRLF pair into one space: "a\r\nb" becomes
            // "a\r b" and then "a b".
            var t = Conv.Title?.Replace("\n", " ").Replace("\r", "").Trim() ?? "";
            // A real title wins; an empty or default title falls through to the message summary.
            if (!string.IsNullOrEmpty(t) && t != "新对话") return t;
            var s = Conv.LastMessage?.Replace("\n", " ").Replace("\r", "").Trim() ?? "";
            // Summaries are cut to their first 20 characters, e.g. a 30-character message shows
            // only characters 0 to 19.
            if (!string.IsNullOrEmpty(s)) return s.Length <= 20 ? s : s.Substring(0, 20);
            // With no message, an empty title and the default title both end up showing the
            // default title.
            return string.IsNullOrEmpty(t) ? "新对话" : t;
        }
    }

    /// <summary>摘要压平换行（ToolTip 显示全文）</summary>
    public string LastMessageOneLine => Conv.LastMessage?.Replace("\n", " ").Replace("\r", "") ?? "";

    /// <summary>Tooltip 显示的最近消息全文（不截断、保留换行）</summary>
    public string? LastMessageTooltip =>
        string.IsNullOrWhiteSpace(Conv.LastMessage) ? null : Conv.LastMessage.Trim();

    /// <summary>来源图标：ConversationKind 的视觉层映射（主库 E8BD、Web E774、Excel E9D2）</summary>
    public string KindIcon => Conv.Kind switch
    {
        AIAssistantClient.Models.ConversationKind.Web => "\uE774",
        AIAssistantClient.Models.ConversationKind.Excel => "\uE9D2",
        _ => "\uE8BD",
    };

    /// <summary>飞书会话（来源飞书机器人）</summary>
    public bool IsFeishu => (Conv.Id ?? "").StartsWith("feishu_", StringComparison.Ordinal);

    /// <summary>相对时间：刚刚/N分钟前（<60min）、今天 HH:mm、昨天、周X（<7天）、M/d（更早）</summary>
    public string RelativeTimeStr
    {
        get
        {
            var d = Conv.UpdatedAt;
            // MinValue marks a conversation with no timestamp, shown as an empty string.
            if (d == DateTime.MinValue) return "";
            var now = DateTime.Now;
            // The cast truncates, so 59.9 minutes gives 59; a time in the future gives a negative
            // count and shows as just now.
            var minutes = (int)(now - d).TotalMinutes;
            if (minutes < 1) return "刚刚";
            if (minutes < 60) return $"{minutes}分钟前";
            var todayStart = now.Date;
            // Only reached at 60 minutes or more, so a same-day time at least an hour old shows
            // its clock time.
            if (d.Date == todayStart) return d.ToString("HH:mm");
            // Date comparison ignores the hour gap: at 00:30, an update at 22:30 the previous day
            // is 120 minutes old and shows as yesterday.
            if (d.Date == todayStart.AddDays(-1)) return "昨天";
            // Dates two to six days back show a weekday name; seven or more days back fall through
            // to month/day.
            if ((todayStart - d.Date).TotalDays < 7) return d.DayOfWeek switch
            {
                DayOfWeek.Monday => "周一", DayOfWeek.Tuesday => "周二", DayOfWeek.Wednesday => "周三",
                DayOfWeek.Thursday => "周四", DayOfWeek.Friday => "周五", DayOfWeek.Saturday => "周六",
                _ => "周日",
            };
            return d.ToString("M/d");
        }
    }

    private bool _isMenuOpen;
    /// <summary>
    /// Unlike the other setters, this one raises PropertyChanged on every assignment, even when the
    /// value is unchanged.
    /// </summary>
    public bool IsMenuOpen { get => _isMenuOpen; set { _isMenuOpen = value; OnPropertyChanged(nameof(IsMenuOpen)); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    public ConvRowVm(AIAssistantClient.Models.Conversation conv) => Conv = conv;
}

/// <summary>会话列表：按 DataTemplateSelector 区分「分组表头」与「会话行」</summary>
public class ConvListTemplateSelector : DataTemplateSelector
{
    public DataTemplate? GroupHeaderTemplate { get; set; }
    public DataTemplate? ConvRowTemplate { get; set; }

    /// <summary>
    /// Items that are neither a header nor a row get the base selector's result.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container) => item switch
    {
        ConvGroupHeaderVm => GroupHeaderTemplate,
        ConvRowVm => ConvRowTemplate,
        _ => base.SelectTemplate(item, container),
    };
}
