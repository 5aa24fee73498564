/*
 * Turns files into chat attachments in two ways. IngestFilesAsync takes explicit paths, reads the
 * existing supported ones through ReadAttachmentForModel, registers each path with app state, and
 * starts a send without waiting for it. InjectMentionedFilesAsync resolves paths matched by
 * _mentionRegex against the working folder. It attaches images and documents as bytes, replaces
 * Office files with a note giving their absolute path, and inlines other files as fenced text in a
 * referenced_files block placed before the user's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Views;

public partial class ChatPanelView
{
    /// <summary>
    /// 统一文件入口：可识别的附件（见 IsSupportedAttachmentPath）读入后随消息发给模型；
    /// 没有文字时用默认提示，必要时先新建会话。
    /// </summary>
    public async Task IngestFilesAsync(string? text, IReadOnlyList<string> paths)
    {
        var images = new List<MessageImage>();
        // A null list counts as empty. Any exception from one file skips just that file, so the
        // rest are still read.
        foreach (var path in paths ?? Array.Empty<string>())
        {
            try
            {
                if (!System.IO.File.Exists(path) || !IsSupportedAttachmentPath(path)) continue;
                var (bytes, mime, name) = ReadAttachmentForModel(path);
                images.Add(new MessageImage(bytes, mime, name, path));
                _appState.RegisterAttachmentPath(path);
            }
            catch { }
        }

        var prompt = !string.IsNullOrWhiteSpace(text) ? text!.Trim() : "";
        // Nothing is sent when there is neither text nor a readable file. Files alone get the
        // default prompt.
        if (string.IsNullOrEmpty(prompt) && images.Count == 0) return;
        if (string.IsNullOrEmpty(prompt)) prompt = "帮我看下这些文件";
        if (_chat.CurrentSessionId == null)
            await _conv.CreateConversationAsync();
        // The send task is discarded, so this method returns at once and exceptions from sending
        // do not reach its caller.
        _ = SendWithMentionsAsync(prompt, images);
    }

    /// <summary>
    /// 从输入文本中解析 @相对路径 引用，读取后注入工作区文件内容：
    /// - 图片 / 文档类型 → <c>imageList</c>，按图片消息喂模型
    /// - Office 文档（OfficeDocExts）→ 不嵌字节，给一段指令，引导模型用工具按绝对路径读
    /// - 其它文本类 → <c>textSb</c>（代码围栏包裹），拼进消息前缀
    /// 路径一律校验在工作文件夹内（防路径穿越）。
    /// </summary>
    private async Task<(string textWithFiles, List<MessageImage> imageList)> InjectMentionedFilesAsync(string text)
    {
        // Without a working folder the text passes through unchanged and nothing is attached.
        var rootPath = _appState.WorkingFolderPath;
        if (string.IsNullOrEmpty(rootPath))
            return (text, new List<MessageImage>());

        var paths = _mentionRegex.Matches(text)
            .Cast<Match>()
            .Select(m => m.Groups[1].Value.TrimEnd('.', ',', ':', ';', '!', '?'))
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (paths.Count == 0)
            return (text, new List<MessageImage>());

        var textSb = new StringBuilder();
        var binImages = new List<MessageImage>();
        // The trailing separator makes the prefix check reject sibling folders. With root C:\work,
        // the path "..\work2\a.txt" resolves to C:\work2\a.txt, which does not start with
        // "C:\work\".
        var rootPrefix = rootPath.EndsWith(System.IO.Path.DirectorySeparatorChar)
            ? rootPath
            : rootPath + System.IO.Path.DirectorySeparatorChar;

        foreach (var rel in paths)
        {
            // Forward slashes become the platform separator, and GetFullPath collapses ".."
            // segments before the prefix check runs.
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootPath, rel.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            // 安全：只允许工作文件夹内的文件
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!System.IO.File.Exists(fullPath)) continue;

            var ext = System.IO.Path.GetExtension(fullPath);
            try
            {
                // The checks run in this order: image or document bytes first, then Office notes,
                // then everything else read as text.
                if (_imageExts.Contains(ext) || _docExts.Contains(ext))
                {
                    var img = await System.IO.File.ReadAllBytesAsync(fullPath);
                    var mime = ImageMimeFor(fullPath);
                    binImages.Add(new MessageImage(img, mime, System.IO.Path.GetFileName(fullPath), fullPath));
                }
                else if (OfficeDocExts.Contains(ext))
                {
                    // Office 文档是二进制 zip 容器，不能当文本内联喂模型。
                    // 给一段自然语言指令，让模型调 read_excel / read_file 工具按绝对路径读取。
                    textSb.AppendLine($"<file path=\"{rel}\" note=\"Office 文档，请用 read_excel / read_file 等工具按绝对路径读取：{fullPath}\" />");
                }
                else
                {
                    var content = await System.IO.File.ReadAllTextAsync(fullPath);
                    var lang = ext.TrimStart('.').ToLowerInvariant();
                    if (string.IsNullOrEmpty(lang)) lang = "text";
                    textSb.AppendLine($"<file path=\"{rel}\">");
                    textSb.AppendLine($"```{lang}");
                    textSb.Append(content);
                    // Adds a newline when the content lacks one at the end, so the closing fence
                    // always starts on its own line.
                    if (content.Length > 0 && content[content.Length - 1] != '\n')
                        textSb.AppendLine();
                    textSb.AppendLine("```");
                    textSb.AppendLine("</file>");
                }
            }
            catch { }
        }

        var textWithFiles = textSb.Length > 0
            ? $"<referenced_files>\n{textSb}</referenced_files>\n\n{text}"
            : text;
        return (textWithFiles, binImages);
    }
}
