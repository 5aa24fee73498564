/*
 * Settles thinking steps and tool blocks left in the Running state by giving them a final status.
 * The list and message overloads build new lists and a copied message via with, while
 * SettleRunningInPlace replaces ToolStep on the given blocks. EnforceNoRunningWhenIdle and
 * ForDisplay treat anything still running on a message that is no longer streaming as Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models
{
    public static class StepSettling
    {
        public static bool HasRunning(this IEnumerable<ThinkingStep> steps)
            => steps.Any(s => s.Status == ThinkingStepStatus.Running);

        public static bool HasRunningTool(this IEnumerable<ContentBlock> blocks)
            => blocks.Any(b => b.Type == ContentBlockType.Tool && b.ToolStep?.Status == ThinkingStepStatus.Running);

        public static bool HasRunningSteps(this ChatMessage m)
            => m.ThinkingSteps.HasRunning() || m.ContentBlocks.HasRunningTool();

        public static List<ThinkingStep> SettleRunning(
            this IEnumerable<ThinkingStep> steps, ThinkingStepStatus status, bool stampDuration = true)
            => steps.Select(s => s.Status == ThinkingStepStatus.Running ? s.Finalize(status, stampDuration) : s).ToList();

        public static List<ContentBlock> SettleRunning(
            this IEnumerable<ContentBlock> blocks, ThinkingStepStatus status, bool stampDuration = true)
            => blocks.Select(b => b.Type == ContentBlockType.Tool && b.ToolStep?.Status == ThinkingStepStatus.Running
                ? new ContentBlock { Type = b.Type, Text = b.Text, FileChange = b.FileChange,
                                     ToolStep = b.ToolStep.Finalize(status, stampDuration) }
                : b).ToList();

        /// <summary>
        /// Mutates the blocks' ToolStep and returns how many were settled, always stamping
        /// duration.
        /// </summary>
        public static int SettleRunningInPlace(List<ContentBlock> blocks, ThinkingStepStatus status)
        {
            var n = 0;
            foreach (var b in blocks)
                if (b.Type == ContentBlockType.Tool && b.ToolStep?.Status == ThinkingStepStatus.Running)
                {
                    b.ToolStep = b.ToolStep.Finalize(status, stampDuration: true);
                    n++;
                }
            return n;
        }

        public static ChatMessage SettleRunningSteps(
            this ChatMessage m, ThinkingStepStatus status, bool stampDuration = true)
            => m.HasRunningSteps()
                ? m with { ThinkingSteps = m.ThinkingSteps.SettleRunning(status, stampDuration),
                           ContentBlocks = m.ContentBlocks.SettleRunning(status, stampDuration) }
                : m;

        public static ChatMessage EndStreaming(
            this ChatMessage m, ThinkingStepStatus settleAs, bool stampDuration = true)
            => m.SettleRunningSteps(settleAs, stampDuration) with { IsStreaming = false };

        public static ChatMessage EnforceNoRunningWhenIdle(this ChatMessage m, out int settled)
        {
            settled = 0;
            // Skipped while streaming or when nothing runs, and settled stays 0.
            if (m.IsStreaming || !m.HasRunningSteps()) return m;
            // Counts before settling, since afterwards none are Running.
            settled = m.ThinkingSteps.Count(s => s.Status == ThinkingStepStatus.Running)
                    + m.ContentBlocks.Count(b => b.Type == ContentBlockType.Tool && b.ToolStep?.Status == ThinkingStepStatus.Running);
            return m.SettleRunningSteps(ThinkingStepStatus.Failed);
        }

        public static IList<ThinkingStep> ForDisplay(IList<ThinkingStep> steps, bool isStreaming)
            => !isStreaming && steps.HasRunning() ? steps.SettleRunning(ThinkingStepStatus.Failed, stampDuration: false) : steps;

        public static List<ContentBlock> ForDisplay(List<ContentBlock> blocks, bool isStreaming)
            => !isStreaming && blocks.HasRunningTool() ? blocks.SettleRunning(ThinkingStepStatus.Failed, stampDuration: false) : blocks;
    }
}
