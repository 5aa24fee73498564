/*
 * Stores PPT sessions as two files per session in a per-user application data folder: an indented
 * JSON meta file with the summary and message history, and an HTML file with the slides.
 * UpsertSwiss writes both files, while UpsertPlan rewrites only the meta and carries over slide
 * count and input markdown from the stored meta through Load. LoadAll scans every meta file and
 * returns them newest first. Apart from LoadHtml, file failures are caught, so callers get null,
 * an empty list or no effect instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Services;

// ── 数据类型 ──────────────────────────────────────────────────────────────────


public record PPTSessionSummary(
    Guid     Id,
    string   Title,
    int      MessageCount,
    int      SlideCount,
    DateTime UpdatedAt,
    List<PPTMessageRecord> Messages,
    string?  Engine = null,
    string?  InputMarkdown = null);

// ── 会话存储（%APPDATA%/AIAssistantClient/ppt_sessions/）─────────────────────

public class PPTSessionStore
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient", "ppt_sessions");

    /// <summary>
    /// Null Engine and InputMarkdown are left out of the JSON, and when read back they take the
    /// record's default of null.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented         = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Creating the folder here lets the write methods and GetFiles assume it exists, and
    /// CreateDirectory does nothing when it already does.
    /// </summary>
    public PPTSessionStore() => Directory.CreateDirectory(Dir);

    /// <summary>统一保存：meta.json 包含对话历史 + 幻灯片数，.html 文件存 HTML</summary>
    public void UpsertSwiss(Guid sessionId, string title, string html, int slideCount,
        List<PPTMessageRecord> messages, string inputMarkdown)
    {
        try
        {
            // A negative slide count is stored as 0, and a blank title gets a default.
            var meta = new PPTSessionSummary(
                sessionId,
                string.IsNullOrWhiteSpace(title) ? "瑞士风 PPT" : title,
                messages.Count, Math.Max(slideCount, 0), DateTime.Now, messages,
                Engine: "swiss",
                InputMarkdown: inputMarkdown);
            File.WriteAllText(MetaPath(sessionId), JsonSerializer.Serialize(meta, _json));
            // The meta is written first, so a failed HTML write still leaves the new meta saved.
            File.WriteAllText(HtmlPath(sessionId), html);
        }
        catch { }
    }

    /// <summary>没有 HTML 时，仅更新 meta.json（规划/生成中也写）</summary>
    public void UpsertPlan(Guid sessionId, string title, List<PPTMessageRecord> messages)
    {
        try
        {
            // For a new session Load returns null, so the slide count becomes 0 and InputMarkdown
            // stays null.
            var existing = Load(sessionId);
            var meta = new PPTSessionSummary(
                sessionId,
                string.IsNullOrWhiteSpace(title) ? "未命名 PPT" : title,
                messages.Count, existing?.SlideCount ?? 0, DateTime.Now, messages,
                Engine: "swiss",
                InputMarkdown: existing?.InputMarkdown);
            File.WriteAllText(MetaPath(sessionId), JsonSerializer.Serialize(meta, _json));
        }
        catch { }
    }

    public PPTSessionSummary? Load(Guid sessionId)
    {
        try
        {
            var path = MetaPath(sessionId);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<PPTSessionSummary>(File.ReadAllText(path), _json);
        }
        catch { return null; }
    }

    public List<PPTSessionSummary> LoadAll()
    {
        var list = new List<PPTSessionSummary>();
        try
        {
            foreach (var f in Directory.GetFiles(Dir, "*.meta.json"))
            {
                // Each file has its own try, so one unreadable file is skipped without dropping
                // the rest.
                try
                {
                    var s = JsonSerializer.Deserialize<PPTSessionSummary>(File.ReadAllText(f), _json);
                    if (s is not null) list.Add(s);
                }
                catch { }
            }
        }
        catch { }
        return list.OrderByDescending(s => s.UpdatedAt).ToList();
    }

    public string? LoadHtml(Guid sessionId)
    {
        var path = HtmlPath(sessionId);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Delete(Guid sessionId)
    {
        try { File.Delete(MetaPath(sessionId)); } catch { }
        // A separate try means the HTML delete still runs when the meta delete fails.
        try { File.Delete(HtmlPath(sessionId)); } catch { }
    }

    /// <summary>
    /// The ".meta.json" suffix is what LoadAll's search pattern matches.
    /// </summary>
    private static string MetaPath(Guid id) => Path.Combine(Dir, $"{id}.meta.json");
    private static string HtmlPath(Guid id) => Path.Combine(Dir, $"{id}.html");
}
