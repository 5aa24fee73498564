/*
 * Builds the view model for one collapsible run of tool steps and interleaved thinking fragments.
 * The constructor computes everything once: it wraps each raw step, counts completed and failed
 * tool steps, and derives the title, duration text and live digest, none of which change
 * afterwards. Only the expansion flag changes later, through the toggle command, and its setter
 * raises notifications for every property that reads it. Live and finished runs use different
 * title builders. Thinking blocks appear in the item list but are left out of counts, durations,
 * the finished title and the digest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 一组连续过程（工具 / 片段思考）的「执行日志」VM：可折叠，默认折叠且流式时实时刷新为当前一步。
    /// </summary>
    public class ActivityTrackVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Every block in input order, thinking fragments included, each wrapped as a step view
        /// model; the expanded log lists these.
        /// </summary>
        public List<ThinkingStepVm> Items { get; }
        /// <summary>工具步骤（排除夹在其中的片段「思考」），用于标题/计数；展开时逐步日志仍用 Items 完整列出。</summary>
        public List<ThinkingStepVm> Steps { get; }
        public bool IsLive { get; }
        /// <summary>
        /// Counted from activityBlocks, so thinking fragments never count as completed or failed
        /// steps.
        /// </summary>
        public int CompletedCount { get; }
        public int FailedCount { get; }

        /// <summary>
        /// Backing field for IsExpanded, seeded from keepExpanded so a new instance can start
        /// already open.
        /// </summary>
        private bool _isExpanded;

        public ActivityTrackVm(List<ThinkingStep> blocks, bool isLive, bool keepExpanded = false)
        {
            // Tool steps only. Counts, the finished title, the duration and the digest use this
            // list, while the live title still looks at all blocks so trailing thinking text can
            // show.
            var activityBlocks = blocks.Where(s => s.Type != ThinkingStepType.Thinking).ToList();

            Items = blocks.Select(s => new ThinkingStepVm(s, keepExpanded)).ToList();
            Steps = Items.Where(v => !v.IsThinking).ToList();
            IsLive = isLive;
            _isExpanded = keepExpanded;
            CompletedCount = activityBlocks.Count(s => s.Status == ThinkingStepStatus.Completed);
            FailedCount = activityBlocks.Count(s => s.Status == ThinkingStepStatus.Failed);
            // If several steps are Running, the last one in list order wins; null means nothing is
            // running.
            var running = activityBlocks.LastOrDefault(s => s.Status == ThinkingStepStatus.Running);

            Title = isLive ? BuildLiveTitle(running, blocks) : BuildDoneTitle(activityBlocks);
            DurationText = isLive ? "" : BuildDurationText(activityBlocks);
            // The last two non-pending tool steps; for example, A completed, B running and C
            // pending yields the titles of A and B.
            LiveDigest = isLive
                ? activityBlocks.Where(s => s.Status != ThinkingStepStatus.Pending).TakeLast(2).Select(StepTitle).ToList()
                : new List<string>();

            // The command only flips IsExpanded; the setter raises the notifications.
            ToggleExpandCommand = new RelayCmd(() => IsExpanded = !IsExpanded);
        }

        public string Title { get; }

        /// <summary>有当前 Running 步骤显示步骤标题；否则显示「正在思考…」并尽量贴出最后一段思考正文（解决只显示几个字）。</summary>
        private static string BuildLiveTitle(ThinkingStep? running, List<ThinkingStep> blocks)
        {
            // With no running step, the last thinking line is preferred, then a generic label that
            // depends on whether any thinking block exists.
            if (running == null)
            {
                var last = LastThinkingLine(blocks);
                if (!string.IsNullOrEmpty(last)) return last;
                return blocks.Any(s => s.Type == ThinkingStepType.Thinking) ? "正在思考…" : "正在处理…";
            }

            var vm = new ThinkingStepVm(running);
            var hint = RunningHint(vm);
            // With a hint, every "…" is removed from the running text before "：" and the hint are
            // appended.
            return string.IsNullOrEmpty(hint) ? vm.RunningText : vm.RunningText.Replace("…", "") + "：" + hint;
        }

        private static string? LastThinkingLine(List<ThinkingStep> blocks)
        {
            if (blocks.Count == 0) return null;
            // Only a thinking block at the very end counts; an earlier fragment followed by a tool
            // step returns null.
            var last = blocks[^1];
            if (last.Type != ThinkingStepType.Thinking) return null;  // 最后一块非思考
            // Takes the last non-blank line, drops leading '#' and all '**' markers; "## **Plan**"
            // becomes " **Plan**", then " Plan", then "Plan".
            var line = ((last.Content ?? "").Split('\n').LastOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "")
                .Trim().TrimStart('#').Replace("**", "").Trim();
            if (line.Length == 0) return null;
            return line.Length <= 60 ? line : line.Substring(0, 60) + "…";
        }

        private static string RunningHint(ThinkingStepVm vm)
        {
            // Only the first translated parameter is used, cut to 20 characters plus an ellipsis.
            var first = vm.TranslatedParams.FirstOrDefault()?.Value?.Trim();
            if (string.IsNullOrEmpty(first)) return "";
            return first.Length <= 20 ? first : first.Substring(0, 20) + "…";
        }

        private static string BuildDoneTitle(List<ThinkingStep> steps)
        {
            if (steps.Count == 0) return "思考过程";
            if (steps.Count == 1) return StepTitle(steps[0]);
            var failed = steps.Count(s => s.Status == ThinkingStepStatus.Failed);
            var ok = steps.Count(s => s.Status == ThinkingStepStatus.Completed);
            // Any failure replaces the step list with counts; pending or running steps are counted
            // in neither number.
            if (failed > 0) return $"已完成 {ok} 步 · {failed} 步改用了其他方式";
            var joined = string.Join(" · ", steps.Select(StepTitle));
            // Over 72 characters, the first 34 and last 34 are kept around "……", giving 70
            // characters.
            if (joined.Length > 72)
                joined = joined.Substring(0, 34) + "……" + joined.Substring(joined.Length - 34);
            return $"已完成 {steps.Count} 步：" + joined;
        }

        private static string StepTitle(ThinkingStep step) => new ThinkingStepVm(step).Title;

        private static string BuildDurationText(List<ThinkingStep> steps)
        {
            if (steps.Count == 0) return "";
            // Start is the first step's timestamp rather than the earliest, and end is the latest
            // timestamp plus duration, with a missing duration counted as zero. A first step at 0s
            // and a second at 5s lasting 3.4s gives 8.4s.
            var start = steps[0].Timestamp;
            var end = steps.Aggregate(start, (acc, s) =>
            {
                var e = s.Timestamp.AddSeconds(s.DurationSeconds ?? 0);
                return e > acc ? e : acc;
            });
            var seconds = (end - start).TotalSeconds;
            // A zero or negative span yields an empty string, which turns HasDuration off.
            return seconds <= 0 ? "" : "· 用时 " + MessageVm.FormatElapsed(seconds);
        }

        /// <summary>完成态标题后附的总时长（如「· 用时 8.4s」），供 XAML 绑定。</summary>
        public string DurationText { get; }
        public bool HasDuration => !string.IsNullOrEmpty(DurationText);

        /// <summary>执行中标题后附的完成计数（如「· 已 1 步」），流式隔段 flush 后能感知推进。</summary>
        public string CompletedBadge => IsLive && CompletedCount > 0 ? $"· 已 {CompletedCount} 步" : "";
        public bool HasCompletedBadge => !string.IsNullOrEmpty(CompletedBadge);

        /// <summary>执行日志标题行上的次级信息（状态行）：完成→「用时 8.4s」；执行中→「· 已 N 步」。空串表示不显示该行。</summary>
        public string DurationInline => HasDuration ? "  " + DurationText : "";
        public string BadgeInline => HasCompletedBadge ? "  " + CompletedBadge : "";
        /// <summary>
        /// A live run has no duration and a finished run has no badge, so at most one suffix is
        /// appended.
        /// </summary>
        public string TitleLine => Title + DurationInline + BadgeInline;

        /// <summary>状态图标：执行中「●」，完成「✓」，含失败步骤「⚠」。</summary>
        public string StatusText => IsLive ? "●" : (HasFailure ? "⚠" : "✓");
        public bool IconLive => IsLive;
        public bool IconFailed => !IsLive && HasFailure;
        /// <summary>
        /// Exactly one of these three icon flags is true for any instance.
        /// </summary>
        public bool IconDone => !IsLive && !HasFailure;

        public bool HasFailure => FailedCount > 0;

        /// <summary>执行中折叠态下显示的最近 1-2 条进度摘要（展开时由逐步日志代替）。</summary>
        public List<string> LiveDigest { get; }
        /// <summary>
        /// Depends on IsExpanded, which is why the setter raises it.
        /// </summary>
        public bool ShowLiveDigest => IsLive && !IsExpanded && LiveDigest.Count > 0;

        public bool HasSteps => Steps.Count > 0;
        public bool HasItems => Items.Count > 0;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // An unchanged value returns early so no redundant notifications fire.
                if (_isExpanded == value) return;
                _isExpanded = value;
                Raise(nameof(IsExpanded));
                Raise(nameof(IsCollapsed));
                Raise(nameof(ChevronAngle));
                Raise(nameof(ShowLiveDigest));
            }
        }

        public bool IsCollapsed => !IsExpanded;
        public double ChevronAngle => IsExpanded ? 180 : 0;

        public ICommand ToggleExpandCommand { get; }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// A minimal command that can always execute; its CanExecuteChanged accessors do nothing
        /// because that state never changes.
        /// </summary>
        private class RelayCmd : ICommand
        {
            private readonly Action _action;
            public RelayCmd(Action action) => _action = action;
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _action();
        }
    }
}
