/*
 * Wraps a BlueprintChatMessage for WPF binding by re-raising each of the message's property
 * changes under the same name and adding display-only properties: whether text or an image exists,
 * a small decoded thumbnail, and a DisplayText that hides raw HTML in assistant replies. When Text
 * or IsStreaming change, the derived DisplayText and HasText are announced as well, so bound views
 * refresh them together with the underlying value.
 */
using System.ComponentModel;
using System.Windows;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public class BpMsgVm : INotifyPropertyChanged
    {
        private readonly AIAssistantClient.Services.BlueprintChatMessage _msg;
        public event PropertyChangedEventHandler? PropertyChanged;
        public bool IsUser => _msg.IsUser;
        public bool IsAssistant => _msg.IsAssistant;
        public string? Text => _msg.Text;
        public bool HasText => !string.IsNullOrEmpty(_msg.Text);
        public bool IsStreaming => _msg.IsStreaming;
        public bool HasImage => _msg.ImageBytes != null;
        public System.Windows.Media.Imaging.BitmapImage? ImageSource
        {
            get
            {
                // Each read decodes a new bitmap; DecodePixelWidth keeps the decoded image 200
                // pixels wide, OnLoad reads the stream fully during EndInit, and bytes that cannot
                // be decoded yield null instead of throwing into the binding.
                if (_msg.ImageBytes == null) return null;
                try
                {
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    img.StreamSource = new System.IO.MemoryStream(_msg.ImageBytes);
                    img.DecodePixelWidth = 200;
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    img.EndInit();
                    return img;
                }
                catch { return null; }
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // 给「助手消息」在 UI 上的显示做净化：流式阶段不播报原始 HTML，
        // 而是显示一个稳定的占位提示。最终文本里如果是 HTML 代码，也用人话兜底。
        // 用户消息、普通文本消息直接透传原文。
        // 注意：这只影响 UI 显示，不影响 _msg.Text。
        public string DisplayText
        {
            get
            {
                if (IsUser) return Text;
                var t = Text;
                // An assistant message with no text yet shows a thinking placeholder while
                // streaming and an empty string once streaming has stopped.
                if (string.IsNullOrEmpty(t)) return IsStreaming ? "⏳ 思考中…" : "";
                var lower = t.ToLowerInvariant();
                // The comparison is case-insensitive because it runs on the lowered copy; for
                // example, a partial "<!DOCTYPE HTML><head>" has no "</html>" and shows the
                // generating placeholder, and the finished document shows the done notice.
                if (lower.Contains("<!doctype html>") || lower.Contains("<html"))
                {
                    return !lower.Contains("</html>")
                        ? "⏳ 正在生成蓝图代码…"
                        : "✅ 蓝图已生成，请在右侧查看。";
                }
                return t;
            }
        }

        public BpMsgVm(AIAssistantClient.Services.BlueprintChatMessage msg)
        {
            _msg = msg;
            msg.PropertyChanged += (_, e) =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
                // Only these two names trigger the derived notifications, because DisplayText
                // reads both Text and IsStreaming.
                if (e.PropertyName is "Text" or "IsStreaming")
                {
                    // Text 变化时，DisplayText 也要刷新
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasText)));
                }
            };
        }
    }
}
