/*
 * Walks content blocks in order, collecting tool steps and non-blank thinking text into a pending
 * run. It emits that run as one activity track when any other block type interrupts it or the list
 * ends. Other blocks pass through from the rendered list at the same index.
 */
using System.Collections.Generic;
using System.Linq;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 执行日志分组。KeepExpanded：true = 执行日志默认展开；false（默认）= 默认折叠。
    /// </summary>
    public static class ChatActivityGrouping
    {
        /// <summary>
        /// Static and mutable, so one value applies to every call of Group.
        /// </summary>
        public static bool KeepExpanded = false;

        /// <summary>把内容块分组成「执行日志」(ActivityTrackVm)：工具步骤 + 夹在其中的片段「思考」归为一组；正文/文件块原样保留顺序。</summary>
        public static List<ContentBlockVm> Group(List<ContentBlock> blocks, List<ContentBlockVm> rendered, bool isStreaming)
        {
            var outList = new List<ContentBlockVm>();
            var pending = new List<ThinkingStep>();

            void Flush(int endExclusive)
            {
                if (pending.Count == 0) return;
                // Only a run that reaches the end of a still-streaming message is live; earlier
                // runs are closed.
                var isLive = isStreaming && endExclusive >= blocks.Count;
                // The pending list is copied because it is cleared right after.
                outList.Add(ContentBlockVm.ForTrack(new ActivityTrackVm(new List<ThinkingStep>(pending), isLive, KeepExpanded)));
                pending.Clear();
            }

            for (var i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                if (b.Type == ContentBlockType.Tool && b.ToolStep != null)
                {
                    pending.Add(b.ToolStep);
                }
                else if (b.Type == ContentBlockType.Thinking)
                {
                    // 纯空白片段不加入分组
                    if (!string.IsNullOrWhiteSpace(b.Text))
                        pending.Add(new ThinkingStep { Type = ThinkingStepType.Thinking, Content = b.Text, Status = ThinkingStepStatus.Completed });
                }
                else
                {
                    // Tool blocks with a null ToolStep also land here, flushing the run and
                    // passing through like text.
                    Flush(i); // 正文/文件等块：先结束当前组
                    // rendered must line up index for index with blocks; indexes past its end are
                    // dropped.
                    if (i < rendered.Count) outList.Add(rendered[i]);
                }
            }
            Flush(blocks.Count);
            return outList;
        }
    }
}
