/*
 * Maps an attachment's file name and MIME type to an icon glyph, a tint colour and a kind label,
 * and builds the display objects for attachments: pending chips above the input box, and file
 * cards and images inside messages. PendingImageVm and MessageFileChip both call
 * AttachmentKindInfo.Of, so the same file gets the same icon, colour and kind in both places.
 * MessageFileChip.Open picks a path to open, either the original file or a copy written to a
 * per-chip temp folder. It then sends that path to the in-chat Office editor or to the OS shell.
 * LoadingPhaseTracker keeps one static phase and its start time, shared by every caller, and
 * reports when a phase has lasted eight seconds.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace AIAssistantClient.Views
{
    /// <summary>附件卡片的「类型档案」单一事实源。</summary>
    public static class AttachmentKindInfo
    {
        public static (string Icon, string TintKey, string Kind) Of(string fileName, string mimeType)
        {
            // A null MIME becomes empty so every StartsWith and Contains below can run; an empty
            // MIME matches none of them and ends at the generic kind.
            var m = mimeType ?? "";
            if (m.StartsWith("image/")) return ("\uEB9F", "#5B7FE8", "图片");

            // A null name becomes empty, giving an empty extension that matches no case. The
            // leading dot is trimmed and case is folded, so "Notes.MD" reaches the "md" case.
            var ext = System.IO.Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "xlsx": case "xlsm": case "xls": case "csv":
                    return ("\uE9D2", "#1E9E62", "电子表格");
                case "docx": case "doc": case "rtf": case "odt":
                    return ("\uE8A5", "#2B6CE6", "文档");
                case "pptx": case "ppt":
                    return ("\uE8A5", "#E8703A", "演示文稿");
                case "pdf":
                    return ("\uEA90", "#E0483E", "PDF");
                case "log": case "txt": case "md":
                    return ("\uE8A5", "#7A8794", "文本");
                case "json": case "java": case "yaml": case "html": case "css": case "xml":
                case "yml": case "py": case "cs": case "js": case "ts": case "go": case "sh":
                    return ("\uEB9F", "#6E56CF", "代码");
                case "zip": case "rar": case "tar": case "gz": case "7z":
                    return ("\uE8A5", "#B0873A", "压缩包");
                case "flac": case "mp3": case "wav": case "aac": case "m4a":
                    return ("\uE8A5", "#D6469C", "音频");
                case "webm": case "mov": case "mp4": case "avi": case "mkv":
                    return ("\uE8A5", "#16A0A6", "视频");
            }

            // These checks are reached only when the extension matched no case above, so a MIME
            // type never overrides a recognised extension.
            if (m == "application/pdf") return ("\uEA90", "#E0483E", "PDF");
            if (m.StartsWith("text/")) return ("\uE8A5", "#7A8794", "文本");
            // Substring tests cover the long Office MIME types, such as the spreadsheetml and
            // ms-excel forms, without listing each one.
            if (m.Contains("spreadsheet") || m.Contains("excel")) return ("\uE9D2", "#1E9E62", "电子表格");
            if (m.Contains("wordprocessing") || m.Contains("msword")) return ("\uE8A5", "#2B6CE6", "文档");
            if (m.Contains("presentation") || m.Contains("powerpoint")) return ("\uE8A5", "#E8703A", "演示文稿");
            if (m.StartsWith("audio/")) return ("\uE8A5", "#D6469C", "音频");
            if (m.StartsWith("video/")) return ("\uE8A5", "#16A0A6", "视频");
            return ("\uE8A5", "#7A8794", "文件");
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a solid brush; ConvertFromString throws on text it can't
        /// parse, so it expects hex values like those Of returns. Freezing makes the brush
        /// read-only, which lets WPF use it from any thread.
        /// </summary>
        public static Brush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>输入框上方附件预览徽章（多附件用 WrapPanel 排一行）：缩略图/图标 + 文件名 + X。</summary>
    public class PendingImageVm
    {
        public byte[] Data { get; }
        public string MimeType { get; }
        public string FileName { get; }
        public string FilePath { get; }
        public string SourcePath { get; }
        public string SourceUrl { get; }
        public bool IsImage { get; }
        public ImageSource Source { get; }
        /// <summary>
        /// True only for image attachments whose thumbnail decode returned a source; non-images
        /// never set Source.
        /// </summary>
        public bool HasPreview => Source != null;
        public string? AssetRefKind { get; }
        public string? AssetRefId { get; }

        public string FileIcon { get; }
        public string Subtitle { get; }
        public Brush Tint { get; }

        public PendingImageVm(byte[] data, string mimeType, string fileName = "", string? filePath = null, string? sourcePath = null, string? sourceUrl = null,
            string? assetRefKind = null, string? assetRefId = null)
        {
            AssetRefKind = assetRefKind;
            AssetRefId = assetRefId;
            Data = data;
            MimeType = mimeType;
            FileName = fileName;
            FilePath = filePath;
            SourcePath = sourcePath;
            SourceUrl = sourceUrl;
            // mimeType must be non-null here because StartsWith is called on it directly, unlike
            // Of, which accepts null.
            IsImage = mimeType.StartsWith("image/");

            // Kind info is worked out once, so the icon, brush and subtitle stay fixed for the
            // life of the chip.
            var (icon, tint, kind) = AttachmentKindInfo.Of(fileName, mimeType);
            FileIcon = icon;
            Tint = AttachmentKindInfo.Brush(tint);
            var size = FormatSize(data?.Length ?? 0);
            // Data may be null, which counts as zero length. The subtitle joins kind and size,
            // e.g. a 1536-byte PNG gives "图片 · 1.5 KB"; with no bytes the size is empty and only
            // the kind shows.
            Subtitle = string.IsNullOrEmpty(size) ? kind : $"{kind} · {size}";

            // Only images get a thumbnail, decoded from the bytes with 256 as the size argument.
            if (IsImage)
                Source = Helpers.ImageDecodeHelper.DecodeThumbnail(data, 256);
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or GB is reached, keeping at most one
        /// decimal above bytes: 500 gives "500 B", 1536 gives "1.5 KB", 1048576 gives "1 MB". Zero
        /// or negative gives an empty string, which callers use to drop the size.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "";
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return i == 0 ? $"{(long)v} {units[i]}" : $"{v:0.#} {units[i]}";
        }
    }

    /// <summary>消息里的文件附件卡（MCP 通道带回的任意文件）。点击打开。</summary>
    public class MessageFileChip
    {
        private readonly byte[] _data;
        private readonly string _sourcePath;
        private readonly string _mimeType;
        /// <summary>
        /// A random folder key that stays fixed for the chip's lifetime, so repeated opens reuse
        /// one temp copy and chips with the same file name never write to the same path.
        /// </summary>
        private readonly string _tempKey = Guid.NewGuid().ToString("N");

        public string Icon { get; }
        public string Name { get; }
        public string Size { get; }
        public string Subtitle { get; }
        public Brush Tint { get; }
        public bool HasSize => !string.IsNullOrEmpty(Size);
        public bool CanOpen { get; }
        /// <summary>
        /// Cards that can't open are dimmed to 0.6 opacity and get the explanatory tooltip instead
        /// of the open hint.
        /// </summary>
        public string OpenTip => CanOpen ? "点击打开" : "这个附件的云端副本缺失，无法打开";
        public double CardOpacity => CanOpen ? 1.0 : 0.6;

        public MessageFileChip(Models.MessageImage img)
        {
            // An empty file name is shown as a generic label, but Of still gets the original name,
            // so the kind comes from the MIME type.
            Name = string.IsNullOrEmpty(img.FileName) ? "文件" : img.FileName;
            var (icon, tint, kind) = AttachmentKindInfo.Of(img.FileName, img.MimeType);
            Icon = icon;
            Tint = AttachmentKindInfo.Brush(tint);
            // Null data becomes an empty array, so every later length check and the temp write can
            // use _data without a null test.
            _data = img.Data ?? Array.Empty<byte>();
            _sourcePath = img.SourcePath;
            _mimeType = img.MimeType ?? "";
            // Size prefers the bytes held locally and falls back to the size reported for the
            // remote copy; if both are zero or missing, the size is empty and HasSize is false.
            Size = FormatSize(_data.Length > 0 ? _data.Length : (img.RemoteSize ?? 0));
            Subtitle = string.IsNullOrEmpty(Size) ? kind : $"{kind} · {Size}";
            // Decided once at construction: a non-blank source path counts even if that file
            // disappears later, which Open checks again.
            CanOpen = !string.IsNullOrWhiteSpace(_sourcePath) || _data.Length > 0;
        }

        /// <summary>
        /// Same rules as the pending chip's formatter, e.g. 2048 bytes gives "2 KB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "";
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return i == 0 ? $"{(long)v} {units[i]}" : $"{v:0.#} {units[i]}";
        }

        /// <summary>点击 = 立即打开文件。优先用原始路径；没有则落地到临时文件。</summary>
        public void Open()
        {
            if (!CanOpen) return;
            // Any exception from the file checks, the temp write or the process start is
            // swallowed, so a failed open shows nothing.
            try
            {
                // The source path is used only if the file exists now; otherwise the in-memory
                // bytes are written out, and with neither there is nothing to open.
                var hasSource = !string.IsNullOrWhiteSpace(_sourcePath) && File.Exists(_sourcePath);
                if (!hasSource && _data.Length == 0)
                    return;

                var path = hasSource ? _sourcePath! : WriteTemp();
                // When the side panel is enabled, file types the Office editor supports open
                // inside the chat instead of in an external program.
                if (Models.SidePanelFeature.IsEnabled && Services.OfficeLocalFile.Supports(path))
                {
                    Services.OfficeEditorRegistry.OpenInChatAsync(path);
                    return;
                }

                // Files whose extension would run as a program are not handed to the shell.
                // UseShellExecute makes the OS open the rest with their associated program.
                if (IsRunnable(path))
                    return;
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Entries are lower-case and include the leading dot, which matches what IsRunnable
        /// builds.
        /// </summary>
        private static readonly string[] RunnableExts =
        {
            ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".msc", ".cpl",
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".psm1", ".hta", ".jar",
            ".lnk", ".url", ".scf", ".reg", ".inf", ".application", ".appref-ms", ".gadget",
            ".settingcontent-ms"
        };

        private static bool IsRunnable(string path)
        {
            // Trailing dots and spaces are removed first, so "report.exe. " still yields ".exe".
            // Only the last extension counts, so "a.tar.gz" gives ".gz".
            var ext = Path.GetExtension(path.TrimEnd('.', ' ')).ToLowerInvariant();
            return Array.IndexOf(RunnableExts, ext) >= 0;
        }

        private string WriteTemp()
        {
            // Each chip writes under its own folder in the system temp directory, keyed by
            // _tempKey.
            var dir = Path.Combine(Path.GetTempPath(), "swork-attachments", _tempKey);
            Directory.CreateDirectory(dir);

            // 文件名尽量保留原名，没有时回退为 attachment。
            var name = string.IsNullOrEmpty(Name) ? "attachment" : Path.GetFileName(Name!);
            if (string.IsNullOrEmpty(Path.GetExtension(name)))
                name += ExtForMime(_mimeType); // 没扩展名时按 MIME 补

            var path = Path.Combine(dir, name);
            if (!File.Exists(path))
                File.WriteAllBytes(path, _data); // 已写入过就直接用
            return path;
        }

        /// <summary>
        /// Only the listed MIME types map to an extension; any other type adds nothing and leaves
        /// the temp file without one.
        /// </summary>
        private static string ExtForMime(string mime) => mime switch
        {
            "application/pdf" => ".pdf",
            "application/msword" => ".doc",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
            "application/vnd.ms-excel" => ".xls",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
            "application/vnd.ms-powerpoint" => ".ppt",
            "application/vnd.openxmlformats-officedocument.presentationml.presentation" => ".pptx",
            "text/plain" => ".txt",
            "text/csv" => ".csv",
            "text/markdown" => ".md",
            "application/json" => ".json",
            "application/zip" => ".zip",
            "image/svg+xml" => ".svg",
            "image/svg" => ".svg",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            _ => ""
        };
    }

    /// <summary>消息里的图片（MCP 通道带回的 type=image）。</summary>
    public class MessageImageVm
    {
        public ImageSource Thumb { get; }
        public byte[] Data { get; }
        public string Mime { get; }
        public string? SourceUrl { get; }
        public string? FileName { get; }
        /// <summary>来自 AI 设计结果（URL 含 /design-results/）。</summary>
        public bool IsDesignResult => SourceUrl?.Contains("/design-results/") == true;

        public MessageImageVm(Models.MessageImage img, ImageSource thumb)
        {
            Thumb = thumb;
            Data = img.Data ?? Array.Empty<byte>();
            // A missing MIME defaults to image/png. An empty file name is stored as null, so
            // FileName is either a real name or null.
            Mime = img.MimeType ?? "image/png";
            SourceUrl = img.SourceUrl;
            FileName = string.IsNullOrEmpty(img.FileName) ? null : img.FileName;
        }
    }

    /// <summary>静止期进度反馈所需的共享静态状态。</summary>
    public static class LoadingPhaseTracker
    {
        /// <summary>
        /// A phase counts as stalled once it has stayed unchanged for this many seconds.
        /// </summary>
        private const double StallSeconds = 8.0;
        /// <summary>
        /// One phase and one start time are shared by all callers, so a call with a different phase
        /// restarts the clock for everyone.
        /// </summary>
        private static string _phase = "";
        private static DateTime _phaseStart = DateTime.MinValue;

        /// <summary>step.LoadingPhase 状态机的唯一判定入口（便于单测）。</summary>
        public static bool IsStalled(string? phase)
        {
            // Meant to be called repeatedly with the current phase. Null or empty resets the
            // state, a new phase records its start and returns false, and the same phase returns
            // true after 8 seconds. For example, "a" at 0 s gives false, "a" at 9 s gives true,
            // and "b" at 10 s gives false again.
            if (string.IsNullOrEmpty(phase)) { Reset(); return false; }
            if (phase != _phase)             { _phase = phase!; _phaseStart = DateTime.Now; return false; }
            return (DateTime.Now - _phaseStart).TotalSeconds >= StallSeconds;
        }

        public static void Reset() { _phase = ""; _phaseStart = DateTime.MinValue; }
    }
}
