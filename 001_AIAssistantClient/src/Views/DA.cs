/*
 * View models and persistence DTOs for a data-assistant chat. DaMsgVm holds one message, its
 * loading flag, final conclusion text, export state and an observable list of DAStepVm progress
 * steps, and whenever an input changes it raises change notifications for the derived flags that
 * depend on it. DAStepVm turns a step name and status string into a display label, a frozen status
 * brush and an icon glyph, all fixed at construction. DaMsgPersisted and DaStepPersisted mirror
 * those fields under snake_case JSON names for a serialized session snapshot.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 数据助手聊天消息 ViewModel。
    /// 用于实时流式接收 SSE 事件并更新 UI。
    /// </summary>
    public class DaMsgVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string Text { get; }
        public bool IsUser { get; }
        public bool IsAssistant => !IsUser;

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            // The computed properties have no setters of their own, so every input setter must
            // raise their names too or bound UI would keep showing stale values.
            set { _isLoading = value; OnPropChanged(nameof(IsLoading)); OnPropChanged(nameof(IsLoadingWithNoSteps)); OnPropChanged(nameof(CanExport)); }
        }

        /// <summary>
        /// 加载中且尚无步骤时为真。
        /// </summary>
        public bool IsLoadingWithNoSteps => IsLoading && Steps.Count == 0;

        private string _finalText = "";
        /// <summary>
        /// 最终返回的完整分析结论文本。
        /// </summary>
        public string FinalText
        {
            get => _finalText;
            set { _finalText = value; OnPropChanged(nameof(FinalText)); OnPropChanged(nameof(HasFinalText)); OnPropChanged(nameof(CanExport)); }
        }

        /// <summary>
        /// FinalText 是否已到达（驱动结论卡片显示）。
        /// </summary>
        public bool HasFinalText => !string.IsNullOrEmpty(_finalText);

        /// <summary>
        /// 是否可以发起导出：有最终文本、有步骤（有查询结果可展示）、且已不再 loading。
        /// </summary>
        public bool CanExport => HasFinalText && Steps.Count > 0 && !IsLoading;

        private bool _isExportingDoc;
        /// <summary>
        /// 是否正在导出文档（本地 + 上传中）。
        /// </summary>
        public bool IsExportingDoc
        {
            get => _isExportingDoc;
            set { _isExportingDoc = value; OnPropChanged(nameof(IsExportingDoc)); OnPropChanged(nameof(NotExportingDoc)); OnPropChanged(nameof(GenerateDocLabel)); }
        }

        public bool NotExportingDoc => !_isExportingDoc;

        public string GenerateDocLabel => _isExportingDoc ? "生成中…" : "生成云文档";

        public ObservableCollection<DAStepVm> Steps { get; } = new();

        public DaMsgVm(string text, bool isUser)
        {
            Text = text;
            IsUser = isUser;
            // Adding or removing steps changes IsLoadingWithNoSteps and CanExport without touching
            // a setter, so the collection event forwards those notifications.
            Steps.CollectionChanged += (_, _) =>
            {
                OnPropChanged(nameof(IsLoadingWithNoSteps));
                OnPropChanged(nameof(CanExport));
            };
        }
    }

    /// <summary>
    /// Immutable display record for one progress step; a new instance is needed to show a different
    /// status.
    /// </summary>
    public class DAStepVm
    {
        public string StepLabel { get; }
        public string Summary { get; }
        public bool HasSummary => !string.IsNullOrEmpty(Summary);
        public string StatusIcon { get; }
        public Brush StatusBrush { get; }

        public DAStepVm(string step, string status, string summary)
        {
            // Known step codes map to Chinese labels, an empty code shows a generic processing
            // label, and any other code is shown as-is.
            StepLabel = step switch
            {
                "sql_gen" => "生成 SQL",
                "sql_exec" => "执行查询",
                "analysis" => "数据分析",
                "done" => "完成",
                "error" => "出错",
                "" => "处理中",
                _ => step
            };
            Summary = summary;

            // Either the step code or the status can mark a step as error or done, and error is
            // checked first, so step "done" with status "error" still renders as an error.
            bool err = step == "error" || status == "error";
            bool ok = step == "done" || status == "done";

            // Priority is error, then done, then status "warn", then "running", and any other
            // status falls to the last brush.
            var colorBrush = err
                ? new SolidColorBrush(Color.FromRgb(0xD9, 0x30, 0x25))
                : ok
                    ? new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59))
                    : status == "warn"
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x00))
                        : status == "running"
                            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00))
                            : new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C));
            // Freezing makes the brush immutable, which lets WPF share it and use it from threads
            // other than the one that created it.
            colorBrush.Freeze();
            StatusBrush = colorBrush;

            // Follows the same priority order as the brush so the icon and colour always agree.
            StatusIcon = err
                ? "\uE783"
                : ok
                    ? "\uE73E"
                    : status == "warn"
                        ? "\uE7BA"
                        : status == "running"
                            ? "\uE9F5"
                            : "\uF16A";
        }
    }

    /// <summary>
    /// 会话状态快照 DTO（用于 JSON 序列化）。
    /// </summary>
    internal class DaMsgPersisted
    {
        /// <summary>
        /// Plain settable copy of DaMsgVm's state; it stores step codes and statuses rather than
        /// DAStepVm, so steps can be rebuilt through the DAStepVm constructor.
        /// </summary>
        [JsonPropertyName("is_user")] public bool IsUser { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("is_loading")] public bool IsLoading { get; set; }
        [JsonPropertyName("steps")] public List<DaStepPersisted> Steps { get; set; } = new();
        [JsonPropertyName("final_text")] public string FinalText { get; set; } = "";
    }

    internal class DaStepPersisted
    {
        [JsonPropertyName("step")] public string Step { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("summary")] public string Summary { get; set; } = "";
    }
}
