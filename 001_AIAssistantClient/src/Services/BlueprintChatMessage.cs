/*
 * Holds one message of a blueprint-editing chat: its text, whether the user sent it, optional
 * image bytes and status flags. Only Text and IsStreaming raise PropertyChanged, so a bound view
 * refreshes as streamed text grows or streaming ends, while other settable properties change
 * without notification.
 */
using System;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 蓝图改图对话的消息模型。
    /// </summary>
    public class BlueprintChatMessage : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Id and Timestamp are set once at construction; Timestamp uses local time.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        private string _text = "";
        /// <summary>文本内容（AI 流式回复时会不断追加，因此支持变更通知。）</summary>
        public string Text
        {
            get => _text;
            // Notifies on every assignment, even when the value is unchanged.
            set { _text = value; OnPropChanged(); }
        }

        public bool IsUser { get; init; }

        /// <summary>true 表示 AI 消息(IsUser=false)。</summary>
        public bool IsAssistant => !IsUser;

        /// <summary>是否仍在流式输出中。</summary>
        private bool _isStreaming;
        public bool IsStreaming
        {
            get => _isStreaming;
            set { _isStreaming = value; OnPropChanged(); }
        }

        /// <summary>是否为系统消息。</summary>
        public bool IsSystem { get; set; }

        public DateTime Timestamp { get; } = DateTime.Now;

        /// <summary>消息所携带的图片字节；文本消息为 null。</summary>
        public byte[] ImageBytes { get; set; }

        /// <summary>是否为初次生成。</summary>
        public bool IsInitialGeneration { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the property name, so the Text setter raises the event with
        /// "Text".
        /// </summary>
        private void OnPropChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
