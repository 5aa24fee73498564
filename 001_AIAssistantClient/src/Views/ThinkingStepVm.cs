/*
 * Builds the view models that message rendering binds to. ThinkingStepVm turns one ThinkingStep
 * into fixed display text, a glyph, translated tool parameters and a result summary. After
 * construction only its two expand flags change, and each change raises events for the properties
 * computed from that flag. ContentBlockVm wraps a content block, building a ThinkingStepVm or
 * FileChangeVm for its tool step or file change, or it wraps an activity track. FileChangeVm reads
 * and writes the settled state in the shared FileChangeData, so undo or keep is decided once per
 * change set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>思考/工具折叠块 ViewModel。时间线中逐条展示：深度思考 / 使用 MCP。</summary>
    public class ThinkingStepVm : INotifyPropertyChanged
    {
        /// <summary>
        /// These are set once in the constructor; only IsExpanded and IsRawExpanded change later.
        /// </summary>
        public string StatusText { get; }
        public string StatusColor { get; }
        public bool IsThinking { get; }
        public string ThinkingText { get; } = "";
        public bool IsFailed { get; }
        public bool IsRunning { get; }

        /// <summary>进行中 / 完成的状态图标（混排）。</summary>
        public bool IconLive => IsRunning;
        /// <summary>
        /// The three icon flags are mutually exclusive: running takes precedence over failed, and
        /// done means neither.
        /// </summary>
        public bool IconFailed => !IsRunning && IsFailed;
        public bool IconDone => !IsRunning && !IsFailed;
        public bool HasThinkingText => ThinkingText.Length > 0;

        /// <summary>状态图标 Glyph（思考 / 工具专属）。</summary>
        public string DisplayGlyph { get; }

        /// <summary>执行中标题（工具专属动词）。</summary>
        public string RunningText { get; }

        /// <summary>执行成功标题（名词化 DoneText）。</summary>
        public string DoneText { get; }

        /// <summary>当前标题：思考=「思考中…」/「思考过程」；工具=専属动词。</summary>
        public string Title { get; }

        /// <summary>工具参数（中文标签对）。</summary>
        public List<ToolParamVm> TranslatedParams { get; } = new();
        public bool HasParams => TranslatedParams.Count > 0;

        /// <summary>结果摘要（人话化）。</summary>
        public string? ResultSummary { get; }
        public bool HasResultSummary => !string.IsNullOrEmpty(ResultSummary);

        /// <summary>原始日志数据。</summary>
        public string? RawData { get; }
        public bool HasRawData => !string.IsNullOrEmpty(RawData);

        /// <summary>完成耗时。</summary>
        public string? DurationText { get; }
        public bool HasDuration => !string.IsNullOrEmpty(DurationText);

        /// <summary>标题后接的耗时（无耗时为空）。</summary>
        public string DurationInline => HasDuration ? "  " + DurationText : "";

        /// <summary>标题栏单行文本（标题 + 耗时）。</summary>
        public string TitleLine => Title + DurationInline;

        /// <summary>折叠态在标题下补一行摘要（标题已承载耗时）。</summary>
        public bool ShowCollapsedSummary => IsCollapsed && !IsFailed && HasResultSummary && ResultSummary != Title;

        /// <summary>
        /// Aliases for Title, ResultSummary, HasResultSummary and RawData, so bindings using either
        /// name read the same values.
        /// </summary>
        public string Signature => Title;
        public string? ResultPreview => ResultSummary;
        public bool HasResult => HasResultSummary;
        public string? FullResult => RawData;

        /// <summary>
        /// The constructor writes this field directly, before any handler can subscribe; afterwards
        /// it changes only through IsExpanded.
        /// </summary>
        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            // Equal values return early with no events. A change also notifies IsCollapsed,
            // ChevronAngle and ShowCollapsedSummary, because they are computed from this flag and
            // would otherwise show stale values.
            set { if (_isExpanded == value) return; _isExpanded = value;
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCollapsed)));
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChevronAngle)));
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowCollapsedSummary))); }
        }
        public bool IsCollapsed => !IsExpanded;
        /// <summary>
        /// False for every thinking step, since params, summary and raw data are set only for tool
        /// steps.
        /// </summary>
        public bool HasDetails => HasParams || HasResultSummary || HasRawData;
        public ICommand ToggleExpandCommand { get; }
        public ICommand ToggleRawCommand { get; }
        public double ChevronAngle => IsExpanded ? 180 : 0;

        private bool _isRawExpanded;
        public bool IsRawExpanded
        {
            get => _isRawExpanded;
            set { if (_isRawExpanded == value) return; _isRawExpanded = value;
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRawExpanded)));
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RawChevronAngle))); }
        }
        /// <summary>
        /// The raw-data arrow is rotated by -90 degrees while collapsed and by 0 while open.
        /// </summary>
        public double RawChevronAngle => IsRawExpanded ? 0 : -90;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ThinkingStepVm(ThinkingStep step, bool keepExpanded = false)
        {
            IsThinking = step.Type == ThinkingStepType.Thinking;
            IsFailed = step.Status == ThinkingStepStatus.Failed;
            IsRunning = step.Status == ThinkingStepStatus.Running;
            // Steps with no duration get an empty string, so HasDuration is false and TitleLine is
            // just the title.
            DurationText = step.DurationSeconds is { } dur ? MessageVm.FormatElapsed(dur) : "";

            // The commands only flip the flags; the setters raise the change events.
            ToggleExpandCommand = new RelayCmd(() => IsExpanded = !IsExpanded);
            ToggleRawCommand = new RelayCmd(() => IsRawExpanded = !IsRawExpanded);

            // 状态图标
            StatusText = step.Status switch { ThinkingStepStatus.Completed => "✓", ThinkingStepStatus.Failed => "⚠", _ => "●" };
            // Completed is green and Failed is red; any other status, including Running, gets the
            // orange dot.
            StatusColor = step.Status switch { ThinkingStepStatus.Completed => "#34C759", ThinkingStepStatus.Failed => "#FF3B30", _ => "#FF8C00" };

            if (step.Type == ThinkingStepType.Thinking)
            {
                DisplayGlyph = "\uE9D2";
                RunningText = "思考中…";
                DoneText = "思考过程";
                // keepExpanded applies only to thinking steps, so tool steps always start
                // collapsed.
                Title = IsRunning ? "思考中…" : "思考过程";
                ThinkingText = (step.Content ?? "").Trim();
                _isExpanded = keepExpanded;
            }
            else
            {
                var display = ToolDisplayMapping.Display(step.ToolName);
                DisplayGlyph = display.Glyph;
                // Live progress text from the step replaces the mapped verb when present. A
                // non-blank display summary likewise replaces the mapped done text, after it is
                // normalised.
                RunningText = string.IsNullOrWhiteSpace(step.ProgressText) ? display.RunningText : step.ProgressText!;
                DoneText = string.IsNullOrWhiteSpace(step.DisplaySummary)
                    ? display.DoneText : ToolDisplayMapping.NormalizePlatformText(step.DisplaySummary);
                // A failed tool shows a fixed message instead of either title, and
                // ShowCollapsedSummary stays false for it.
                Title = IsFailed ? "⚠\uFE0F 这一步没有成功，已自动尝试其他方式" : (IsRunning ? RunningText : DoneText);

                TranslatedParams = BuildTranslatedParams(step.ToolInput, display.ParamLabels);
                // RawData and the summary are set only when the tool returned a result. An empty
                // result gives RawData "", so HasRawData stays false and the summary is null.
                if (step.ToolResult is { } raw) { RawData = raw; ResultSummary = BuildResultSummary(raw); }
            }
        }

        /// <summary>
        /// Keeps only top-level properties that have a label, a string, number or boolean value,
        /// and non-blank text. They stay in JSON order, and values over 80 characters are cut to 80
        /// plus an ellipsis. E.g. {"path":"a.txt","opts":{}} with a label only for path yields one
        /// pair. Invalid JSON or a non-object root yields an empty list.
        /// </summary>
        private static List<ToolParamVm> BuildTranslatedParams(string? inputJson, IReadOnlyDictionary<string, string> paramLabels)
        {
            var result = new List<ToolParamVm>();
            if (string.IsNullOrEmpty(inputJson) || paramLabels.Count == 0) return result;
            try
            {
                using var doc = JsonDocument.Parse(inputJson!);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (!paramLabels.TryGetValue(prop.Name, out var zh)) continue;
                    if (!IsSimpleValue(prop.Value)) continue;
                    var value = GetSimpleString(prop.Value).Trim();
                    if (string.IsNullOrEmpty(value)) continue;
                    if (value.Length > 80) value = value[..80] + "…";
                    result.Add(new ToolParamVm(zh, value));
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// JSON-looking text is summarised by its shape. "[1,2,3]" gives a count of 3, an object
        /// gives its top-level field count, and text that fails to parse gives the generic message.
        /// Other text keeps the first two non-blank lines that don't look like type names, capped
        /// at 160 characters. If none remain, the result is null and HasResultSummary is false.
        /// </summary>
        private static string? BuildResultSummary(string raw)
        {
            var trimmed = raw.TrimStart();
            if (trimmed.StartsWith("[") || trimmed.StartsWith("{"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(trimmed);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        return $"返回了 {doc.RootElement.GetArrayLength()} 条数据";
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        var keys = 0; foreach (var _ in doc.RootElement.EnumerateObject()) keys++;
                        return $"返回了数据（{keys} 个字段）";
                    }
                }
                catch { }
                return "返回了数据";
            }

            var lines = raw.Split('\n')
                           .Where(l => !string.IsNullOrWhiteSpace(l) && !LooksLikeTypeName(l))
                           .Take(2);
            var text = string.Join("\n", lines).Trim();
            if (string.IsNullOrEmpty(text)) return null;
            return text.Length <= 160 ? text : text[..160] + "…";
        }

        /// <summary>
        /// A line counts as a type name if it starts with Markdig. or System., or if it is a dotted
        /// token made only of letters, digits, dots and plus signs, e.g. "Foo.Bar+Baz". A bare
        /// number like "1.5" also matches, while any space rules a line out.
        /// </summary>
        private static bool LooksLikeTypeName(string line)
        {
            var t = line.Trim();
            if (t.StartsWith("Markdig.") || t.StartsWith("System.")) return true;
            if (t.Contains('.') && t.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '+'))
                return true;
            return false;
        }

        private static bool IsSimpleValue(JsonElement e) =>
            e.ValueKind is JsonValueKind.String or JsonValueKind.Number
                or JsonValueKind.True or JsonValueKind.False;

        /// <summary>
        /// Strings are unquoted through GetString; numbers and booleans keep their JSON text, such
        /// as 3.5 or true.
        /// </summary>
        private static string GetSimpleString(JsonElement e) =>
            e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : e.ToString();

        /// <summary>
        /// Always executable, so CanExecuteChanged never needs raising and its accessors do
        /// nothing.
        /// </summary>
        private class RelayCmd : ICommand
        {
            private readonly Action _action;
            public RelayCmd(Action action) { _action = action; }
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _action();
        }
    }

    public class ToolParamVm
    {
        public string Label { get; }
        public string Value { get; }
        public ToolParamVm(string label, string value) { Label = label; Value = value; }
    }

    /// <summary>消息内容块 VM：文本、工具、文件改动或活动轨道。</summary>
    public class ContentBlockVm
    {
        public bool IsText { get; }
        public bool IsTool { get; }
        public bool IsFileChange { get; }
        public string Text { get; }
        public string CopySourceText { get; }
        public bool IsStreaming { get; }
        public ThinkingStepVm? ToolStep { get; }
        public FileChangeVm? FileChange { get; }
        /// <summary>活动轨道块。</summary>
        public bool IsTrack { get; }
        public ActivityTrackVm? Track { get; }

        public ContentBlockVm(ContentBlock block, bool isLastAndStreaming = false, string? textOverride = null)
        {
            IsText = block.Type == ContentBlockType.Text;
            IsTool = block.Type == ContentBlockType.Tool;
            IsFileChange = block.Type == ContentBlockType.FileChange;
            // Text is what is displayed and may be replaced by textOverride, while CopySourceText
            // always keeps the block's own text for copying.
            Text = textOverride ?? block.Text;
            CopySourceText = block.Text;
            // Only a text block can be streaming.
            IsStreaming = IsText && isLastAndStreaming;

            // The tool step is built without keepExpanded, so it starts collapsed.
            if (block.ToolStep is not null)
                ToolStep = new ThinkingStepVm(block.ToolStep);
            if (block.FileChange is not null)
                FileChange = new FileChangeVm(block.FileChange);
        }
        /// <summary>
        /// Track blocks leave IsText, IsTool, IsFileChange and IsStreaming false and carry no tool
        /// step or file change.
        /// </summary>
        private ContentBlockVm(ActivityTrackVm track)
        {
            IsTrack = true;
            Track = track;
            Text = string.Empty;
            CopySourceText = string.Empty;
        }
        /// <summary>按轨道构建内容块。</summary>
        public static ContentBlockVm ForTrack(ActivityTrackVm track) => new(track);
    }

    /// <summary>文件改动块 VM：头由父块渲染，这里只管可撤销的文件列表。</summary>
    public class FileChangeVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The shared model holds the change list, the snapshot handle and the settled state. Every
        /// property reads through it, so a new view model over the same data shows the same state.
        /// </summary>
        private readonly FileChangeData _data;

        public FileChangeVm(FileChangeData data)
        {
            _data = data;
            UndoCommand = new SimpleCmd(() => UndoAsync());
            KeepCommand = new SimpleCmd(Keep);
        }

        public System.Windows.Input.ICommand UndoCommand { get; }
        public System.Windows.Input.ICommand KeepCommand { get; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

        public System.Collections.Generic.List<Services.ProjectFileChange> Changes => _data.Changes;
        /// <summary>折叠态一眼看清做了什么。</summary>
        public string Summary
        {
            get
            {
                // Any kind other than Added or Modified counts as deleted. Parts appear in
                // modified, added, deleted order, e.g. 2 modified and 1 added give "改了 2 个、新增 1
                // 个文件", and an empty list gives "文件无变化".
                int added = 0, modified = 0, deleted = 0;
                foreach (var c in _data.Changes)
                {
                    if (c.Kind == Services.ProjectFileChangeKind.Added) added++;
                    else if (c.Kind == Services.ProjectFileChangeKind.Modified) modified++;
                    else deleted++;
                }
                var parts = new System.Collections.Generic.List<string>();
                if (modified > 0) parts.Add($"改了 {modified} 个");
                if (added > 0) parts.Add($"新增 {added} 个");
                if (deleted > 0) parts.Add($"删除 {deleted} 个");
                return parts.Count > 0 ? string.Join("、", parts) + "文件" : "文件无变化";
            }
        }

        /// <summary>
        /// One line per change in list order, e.g. "修改 · src/a.cs".
        /// </summary>
        public System.Collections.Generic.List<string> Lines => _data.Changes.ConvertAll(c =>
            (c.Kind == Services.ProjectFileChangeKind.Added ? "新增"
                : c.Kind == Services.ProjectFileChangeKind.Modified ? "修改" : "删除") + " · " + c.RelPath);
        public bool Settled => _data.Settled;
        public string SettledText => _data.SettledText;
        /// <summary>能撤销 = 快照在手 + 未决案。过大项目跳过快照时按钮隐去。</summary>
        public bool CanUndo => !_data.Settled && _data.Handle.Cloned;
        /// <summary>未决时显示操作区。</summary>
        public bool ActionsVisible => !_data.Settled;
        /// <summary>没有快照时解释为何不能撤销。</summary>
        public string NoUndoHint => _data.Handle.Cloned ? "" : "文件夹过大，本次未留快照，不能一键撤销";

        public async System.Threading.Tasks.Task UndoAsync()
        {
            // Undo needs an unsettled change set with a snapshot. The restore receives the same
            // handle and change list that the card shows.
            if (!CanUndo) return;
            // Settled before the restore starts, so a second undo or a keep while it runs does
            // nothing, and settled even when the restore fails, so undo is not offered again.
            _data.Settled = true;
            RaiseAll();
            // The restore runs off the UI thread. The await resumes on the caller's context before
            // the text below is updated.
            var ok = await System.Threading.Tasks.Task.Run(
                () => Services.ProjectSnapshotService.Shared.Restore(_data.Handle, _data.Changes));
            // The result text replaces any earlier settled text, and the second RaiseAll shows it.
            _data.SettledText = ok ? "已撤销，文件恢复到任务前" : "撤销未完全成功，请检查文件";
            RaiseAll();
        }

        public void Keep()
        {
            // Keep is one-shot like undo: once settled, later keeps and undos do nothing. The
            // snapshot discard is started and not waited on before the card updates.
            if (_data.Settled) return;
            Services.ProjectSnapshotService.Shared.DiscardAsync(_data.Handle);
            _data.Settled = true;
            _data.SettledText = "已保留本次改动";
            RaiseAll();
        }

        /// <summary>
        /// Raises every property derived from the settled state. Summary and Lines are not raised
        /// because the change list is not altered here.
        /// </summary>
        private void RaiseAll()
        {
            Raise(nameof(Settled)); Raise(nameof(SettledText));
            Raise(nameof(CanUndo)); Raise(nameof(ActionsVisible));
        }

        /// <summary>
        /// The same always-enabled command shape as RelayCmd.
        /// </summary>
        private class SimpleCmd : System.Windows.Input.ICommand
        {
            private readonly System.Action _action;
            public SimpleCmd(System.Action action) { _action = action; }
            public event System.EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _action();
        }
    }
}
