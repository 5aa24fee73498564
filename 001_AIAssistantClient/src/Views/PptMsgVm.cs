/*
 * Wraps a PptChatMessage for the chat list, relaying its change notifications and computing
 * DisplayText from its text and flags. User text is shown as typed, cut at 4000 characters.
 * Assistant text is shown as typed until it contains HTML; after that, a status line replaces the
 * markup.
 */
using System;
using System.ComponentModel;

namespace AIAssistantClient.Views;

/// <summary>
/// 消息显示视图模型 —— 封装 DisplayText 计算逻辑
/// </summary>
public class PptMsgVm : INotifyPropertyChanged
{
    private readonly Services.PptChatMessage _msg;

    public PptMsgVm(Services.PptChatMessage msg)
    {
        _msg = msg;
        // Forwards each change under the same name, and also raises DisplayText for Text or
        // IsStreaming, because DisplayText is computed and bindings would not refresh it
        // otherwise.
        msg.PropertyChanged += (_, e) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
            // PptChatMessage Text/IsStreaming 变化时通知 UI 刷新 DisplayText
            if (e.PropertyName is nameof(_msg.Text) or nameof(_msg.IsStreaming))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsUser => _msg.IsUser;
    public bool IsAssistant => _msg.IsAssistant;
    public bool IsStreaming => _msg.IsStreaming;

    public string DisplayText
    {
        get
        {
            string text = _msg.Text;

            if (IsUser)
            {
                // 用户消息过长时回显时截断（AI 已收到完整内容）
                const int MaxDisplay = 4000;
                // Example: a 5000-character message shows its first 4000 characters plus a note
                // citing 5000.
                if (text.Length > MaxDisplay)
                    return text[..MaxDisplay]
                        + $"\n\n…（内容较长，此处仅预览前 {MaxDisplay} 字，完整 {text.Length} 字已随请求发送）";
                return text;
            }

            // AI 助手消息
            if (text.Length == 0)
                return IsStreaming ? (!_msg.IsInitialGeneration ? "⏳ 思考中..." : "⏳ 正在生成 PPT...") : "";

            // 检测是否是 PPT 代码回复（包含 <!doctype html> 或 <html）
            bool hasHtml = text.Contains("<!doctype html>", StringComparison.OrdinalIgnoreCase) ||
                           text.Contains("<html", StringComparison.OrdinalIgnoreCase);

            // Assistant checks run in order: empty text gives a placeholder, then text without
            // HTML is shown unchanged, then HTML is checked for completeness.
            if (!hasHtml)
                return text; // 不是代码，正常显示（部分修改回答可能含说明文字）

            // 含 HTML 代码
            bool isHtmlComplete = text.Contains("</html>", StringComparison.OrdinalIgnoreCase);
            // With no closing html tag yet, the reply is still streaming, so a progress line is
            // shown.
            if (!isHtmlComplete)
                return "⏳ 正在生成 PPT 代码...";

            // A complete document yields a status line; the choice depends on whether this was the
            // first generation or a later edit.
            return _msg.IsInitialGeneration
                ? "✅ PPT 已生成，请在右侧预览区查看。\n点击右侧页码可切换幻灯片，支持进一步对话修改。"
                : "✅ 修改已应用，右侧预览已同步。\n可继续告诉我需要哪些调整。";
        }
    }
}
