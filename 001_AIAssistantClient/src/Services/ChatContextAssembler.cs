/*
 * Builds the two context strings sent with a chat turn from an Inputs bag. The stable part comes
 * from the folder's project memory and criteria, and the extra part is made of identity, memory,
 * pending context, folder, Excel and page sections. Each builder collects its non-empty sections
 * in a fixed order, joins them with a blank line, and returns null when none apply. Apply calls
 * both builders and writes each result into the request body only when it is non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 按组拼装一轮对话的上下文，统一从这里生成：
    /// - body.stable_context：会话全程不变 → 走 prompt cache 静态段。
    /// - body.extra_context： 渐进/每轮变化（身份/记忆/附加上下文/文件夹目录/Excel/网页） → 动态分区。
    /// 发送正文 inputText 归属调用方。
    /// </summary>
    public static class ChatContextAssembler
    {
        /// <summary>稳定组：会话全程不变（文件夹会话的 项目记忆+判断标准），进 stable_context 吃 prompt cache。</summary>
        public static string? BuildStableContext(string? folderPath)
        {
            // Without a folder there is nothing stable. With memory "A" and empty criteria the
            // result is "A", and with both present it is "A\n\nB", memory first, then criteria.
            if (string.IsNullOrEmpty(folderPath)) return null;
            var parts = new List<string>();
            var memory = ProjectMemoryStore.Context(folderPath);
            if (!string.IsNullOrEmpty(memory)) parts.Add(memory);
            var criteria = ProjectCriteriaStore.Context(folderPath);
            if (!string.IsNullOrEmpty(criteria)) parts.Add(criteria);
            return parts.Count > 0 ? string.Join("\n\n", parts) : null;
        }

        /// <summary>渐进组：进 extra_context。</summary>
        public static string? BuildExtraContext(Inputs i)
        {
            var parts = new List<string>();
            // The identity block needs only UserUnionId; a null UserName is interpolated as an
            // empty name.
            if (!string.IsNullOrEmpty(i.UserUnionId))
                parts.Add($"## 当前用户身份\n姓名：{i.UserName}\nunion_id：{i.UserUnionId}\n（分析飞书消息/群聊时，以上身份才是\"我\"，请勿将其他人的 open_id 当作用户本人）");
            if (!string.IsNullOrEmpty(i.MemoryContext)) parts.Add(i.MemoryContext);
            if (!string.IsNullOrEmpty(i.PendingExtraContext)) parts.Add(i.PendingExtraContext);

            // 文件夹会话：工作目录
            if (i.IsFolderSession && !string.IsNullOrEmpty(i.FolderPath))
            {
                // The section needs both IsFolderSession and a non-empty FolderPath. With an
                // index, the section embeds it and steers the model to it instead of glob scans;
                // without one, it points the model at glob, grep and read_file.
                if (!string.IsNullOrEmpty(i.FolderIndex))
                {
                    parts.Add($"## 当前工作文件夹\n工作目录：{i.FolderPath}\n\n" +
                              $"下方是该目录的文件索引，请直接根据索引定位文件，无需用 glob 全量扫描。\n" +
                              $"需要搜索内容时用 grep，读取文件用 read_file。\n" +
                              $"除非用户明确要求，否则将文件操作限定在该目录范围内。\n\n{i.FolderIndex}");
                }
                else
                {
                    parts.Add($"## 当前工作文件夹\n" +
                              $"你正在一个文件夹会话中，工作目录为：{i.FolderPath}\n" +
                              $"请优先使用 glob、grep、read_file 工具探索和搜索该文件夹中的内容。\n" +
                              $"除非用户明确要求，否则将文件操作限定在该目录范围内。");
                }
            }

            // Excel 拓展：当前正在编辑的 Excel 文件
            if (i.IsExcelSession && !string.IsNullOrEmpty(i.ExcelFilePath))
            {
                // The file name gets its own line before the full path, so a path ending in
                // \budget.xlsx shows budget.xlsx.
                var fileName = System.IO.Path.GetFileName(i.ExcelFilePath);
                parts.Add($"## 当前 Excel 文件\n文件名：{fileName}\n文件路径：{i.ExcelFilePath}\n\n" +
                          "操作规范：\n" +
                          "1. 先用 read_excel 工具读取文件内容，了解表格结构（列名、数据范围）\n" +
                          "2. 根据用户需求用 write_excel 工具写入单元格值或公式（公式以 = 开头）\n" +
                          "3. write_excel 执行成功后右侧界面会自动刷新，用户可实时看到变化\n" +
                          "4. 涉及公式时，请使用标准 Excel 公式语法（如 =SUM(A1:A10)、=B2*C2）");
            }

            // Web 拓展：当前页面
            if (i.HasPageHint)
            {
                // HasPageHint alone turns on the page section. Each tool becomes an indented line
                // such as "  - search：…", and the header count is PageTools.Count, so two tools
                // print 共 2 个.
                var toolsDesc = string.Join("\n", i.PageTools.Select(t => "  - " + t.Name + "：" + t.Description));
                // The doubled braces in the interpolated string produce literal braces, giving
                // tool_input: {value: <值>} in the text.
                parts.Add($"## 当前 SyneRen 网页页面支持 AI 自动化操作\n" +
                          $"\n" +
                          $"页面名称：{i.PageName}（ID: {i.PageId}）\n" +
                          $"\n" +
                          $"可用工具（共 {i.PageTools.Count} 个，通过 syneren_native webview_call_tool 调用）：\n{toolsDesc}\n" +
                          $"\n" +
                          $"⚠\uFE0F 用户正在查看此页面。如涉及填写、查询或操作表单，直接使用上方工具名调用 " +
                          $"syneren_native（action: webview_call_tool, tool_name: <工具名>, tool_input: {{value: <值>}}），" +
                          $"无需再调用 webview_get_hints。");
            }

            return parts.Count > 0 ? string.Join("\n\n", parts) : null;
        }

        /// <summary>拼装两档组，写入请求体：每档非空才写 key。</summary>
        public static void Apply(IDictionary<string, object> body, Inputs i)
        {
            // Extra is written before stable. An existing key is overwritten when a new value is
            // produced but left in place when the new value is empty.
            if (body == null) throw new ArgumentNullException(nameof(body));
            var extra = BuildExtraContext(i);
            if (!string.IsNullOrEmpty(extra)) body["extra_context"] = extra;
            var stable = BuildStableContext(i.FolderPath);
            if (!string.IsNullOrEmpty(stable)) body["stable_context"] = stable;
        }

        public sealed class PageTool
        {
            public string Name = "";
            public string Description = "";
        }

        public sealed class Inputs
        {
            public string? UserUnionId;            // extra: 身份
            public string? UserName;               // extra: 身份
            public string? MemoryContext;          // extra: 长期记忆
            public string? FolderPath;             // stable: 项目记忆/判断标准
            public string? PendingExtraContext;    // extra: 附加上下文
            public bool IsFolderSession;           // extra: 工作目录
            public string? FolderIndex;            // extra: 工作目录内容
            public bool IsExcelSession;            // extra: 当前 Excel 文件
            public string? ExcelFilePath;          // extra: 当前 Excel 文件
            public bool HasPageHint;               // extra: Web 拓展当前页面
            public string? PageName;               // extra: Web 拓展当前页面
            public string? PageId;                 // extra: Web 拓展当前页面
            /// <summary>
            /// Starts as an empty list, so the page section can enumerate it even when no tools are
            /// set.
            /// </summary>
            public List<PageTool> PageTools = new List<PageTool>(); // extra: Web 拓展当前页面
        }
    }
}
