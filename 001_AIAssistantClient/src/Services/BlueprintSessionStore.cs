/*
 * Persists blueprint chat sessions under the user's roaming application-data folder, one JSON meta
 * file per session plus numbered HTML page files named by the session Guid. Upsert filters the
 * live messages into records, shrinks user images to PNG thumbnails, derives a title, and
 * overwrites the meta file and every current page. LoadAll reads every meta file back newest
 * first, LoadPages rebuilds the page list by probing consecutive indices, and Delete removes the
 * meta file and probes the same index range. File and decode errors are swallowed throughout, so
 * callers get empty or null results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Services
{
    /// <summary>蓝图会话中的一条消息（落盘用）。</summary>
    public record BlueprintMessageRecord(string Role, string Text, string? ImageBase64 = null);

    /// <summary>蓝图会话的元数据：标题、页数、更新时间与消息列表。</summary>
    public record BlueprintSessionSummary(Guid Id, string Title, int PageCount, DateTime UpdatedAt, List<BlueprintMessageRecord> Messages);

    /// <summary>
    /// 蓝图会话的本地存储：每个会话一份 meta.json，外加若干 pageN.html。
    /// </summary>
    public class BlueprintSessionStore
    {
        /// <summary>
        /// Upper bound on page indices probed by LoadPages and Delete; Upsert itself writes as many
        /// pages as the service holds.
        /// </summary>
        private const int MaxPages = 20;

        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIAssistantClient", "blueprint_sessions");

        /// <summary>
        /// Skipping nulls on write leaves ImageBase64 out of the JSON for messages that carry no
        /// thumbnail.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public BlueprintSessionStore()
        {
            // Creating the folder up front lets the later writes and Directory.GetFiles assume it
            // exists; the call does nothing if it already does.
            Directory.CreateDirectory(Dir);
        }

        public void Upsert(Guid sessionId, BlueprintService service)
        {
            // Any exception ends the save silently, so the caller gets no signal that the session
            // was not stored.
            try
            {
                // 跳过空消息、错误提示和系统消息；用户图片只存缩略图
                var messages = service.Messages
                    .Where(m => !string.IsNullOrEmpty(m.Text) && !m.Text.StartsWith("❌") && !m.IsSystem)
                    .Select(m => new BlueprintMessageRecord(
                        m.IsUser ? "user" : "assistant",
                        m.Text,
                        m.IsUser && m.ImageBytes != null ? CreateThumbnailBase64(m.ImageBytes) : null))
                    .ToList();

                // The title comes from the first kept user message, or the fixed fallback when
                // none survives the filter.
                string firstUserText = messages.FirstOrDefault(m => m.Role == "user")?.Text ?? "蓝图会话";
                // A 25-character text becomes its first 20 characters plus an ellipsis; 20 or
                // fewer are kept whole.
                string title = firstUserText.Length > 20 ? firstUserText.Substring(0, 20) + "…" : firstUserText;

                // UpdatedAt is local time and is what LoadAll sorts on.
                var summary = new BlueprintSessionSummary(sessionId, title, service.HtmlPages.Count, DateTime.Now, messages);
                File.WriteAllText(MetaPath(sessionId), JsonSerializer.Serialize(summary, _json));

                for (int i = 0; i < service.HtmlPages.Count; i++)
                    File.WriteAllText(PagePath(sessionId, i), service.HtmlPages[i]);
            }
            catch
            {
            }
        }

        public List<BlueprintSessionSummary> LoadAll()
        {
            var result = new List<BlueprintSessionSummary>();
            try
            {
                foreach (string file in Directory.GetFiles(Dir, "*.meta.json"))
                {
                    // Each file has its own catch, so one corrupt meta file is skipped without
                    // losing the rest.
                    try
                    {
                        var summary = JsonSerializer.Deserialize<BlueprintSessionSummary>(File.ReadAllText(file), _json);
                        if (summary != null)
                            result.Add(summary);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // Newest sessions come first.
            return result.OrderByDescending(s => s.UpdatedAt).ToList();
        }

        public List<string>? LoadPages(Guid sessionId)
        {
            var pages = new List<string>();
            // Pages are read in index order and the scan stops at the first missing index, so a
            // gap hides every later page.
            for (int i = 0; i < MaxPages; i++)
            {
                string path = PagePath(sessionId, i);
                if (!File.Exists(path))
                    break;
                pages.Add(File.ReadAllText(path));
            }
            // Null rather than an empty list signals that the session has no stored pages.
            return pages.Count > 0 ? pages : null;
        }

        public void Delete(Guid sessionId)
        {
            try
            {
                File.Delete(MetaPath(sessionId));
            }
            catch
            {
            }

            // Each index gets its own try so a locked file does not stop the remaining deletions;
            // deleting a file that does not exist does not throw.
            for (int i = 0; i < MaxPages; i++)
            {
                try
                {
                    File.Delete(PagePath(sessionId, i));
                }
                catch
                {
                }
            }
        }

        private static string? CreateThumbnailBase64(byte[] imageBytes)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(imageBytes);
                // Only the width is set, so WPF scales the height to keep the aspect ratio.
                bitmap.DecodePixelWidth = 320;
                // OnLoad decodes the whole image during EndInit, so the bitmap no longer depends
                // on the stream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var output = new MemoryStream();
                encoder.Save(output);
                return Convert.ToBase64String(output.ToArray());
            }
            catch
            {
                // On decode failure the message is still saved, just without an image.
                return null;
            }
        }

        private static string MetaPath(Guid id) => Path.Combine(Dir, $"{id}.meta.json");

        private static string PagePath(Guid id, int idx) => Path.Combine(Dir, $"{id}.page{idx}.html");
    }
}
