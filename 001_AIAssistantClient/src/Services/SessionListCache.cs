/*
 * Stores and reads JSON snapshots of conversation lists on local disk, one file per user, tenant,
 * scope and key. Load, Save and Remove all build their path through FilePath. FilePath sanitizes
 * the identifying parts and returns null when the user id or key ends up empty, and then nothing
 * is read, written or deleted. Each public method catches any exception and logs a warning, so
 * callers never see I/O or JSON failures. Load reports such a failure as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 侧边会话列表的 UI 快照。
/// 目录：<LocalAppData>/SyneRen/session-lists/
/// 文件：{unionId}_{tenantCode|none}_{scope}_{key}.json  （内容为 List&lt;Conversation&gt;）
/// scope: index / project / expert
/// </summary>
public static class SessionListCache
{
    /// <summary>
    /// Scope names form the third part of the file name. FilePath inserts the scope as given,
    /// without passing it through Sanitize.
    /// </summary>
    public const string ScopeIndex = "index";
    public const string ScopeProject = "project";
    public const string ScopeExpert = "expert";

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    private static string BaseDirectory()
    {
        // Creating the folder on every call lets callers assume it exists. CreateDirectory does
        // nothing if the folder is already there.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "session-lists");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>仅保留安全字符，避免路径分隔符/.. 注入。</summary>
    private static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Only letters, digits, '-' and '_' survive, so "a/../b" becomes "ab". Different inputs
        // can therefore map to the same name.
        return new string(s.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
    }

    private static string? FilePath(string scope, string key, string unionId, string? tenantCode)
    {
        var u = Sanitize(unionId);
        if (u.Length == 0) return null;
        var k = Sanitize(key);
        if (k.Length == 0) return null;
        var tc = Sanitize(tenantCode ?? "");
        // A missing or fully stripped tenant code becomes "none". For example, unionId "u1" with
        // no tenant, scope "index" and key "k" gives u1_none_index_k.json.
        if (tc.Length == 0) tc = "none";
        return Path.Combine(BaseDirectory(), $"{u}_{tc}_{scope}_{k}.json");
    }

    /// <summary>读取快照；不存在 / 读取失败返回 null。</summary>
    public static List<Conversation>? Load(string scope, string key, string unionId, string? tenantCode)
    {
        try
        {
            var path = FilePath(scope, key, unionId, tenantCode);
            if (path == null || !File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            var list = JsonSerializer.Deserialize<List<Conversation>>(json, JsonOpts);
            // The list is returned newest first by UpdatedAt, whatever order it was saved in.
            return list == null ? null : list.OrderByDescending(c => c.UpdatedAt).ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SessionListCache", "读取快照失败", new Dictionary<string, string>
            {
                ["scope"] = scope,
                ["err"] = ex.Message
            });
            return null;
        }
    }

    /// <summary>写入快照（原子替换）；失败仅记录日志。</summary>
    public static void Save(string scope, string key, IEnumerable<Conversation> list, string unionId, string? tenantCode)
    {
        try
        {
            var path = FilePath(scope, key, unionId, tenantCode);
            if (path == null) return;
            var json = JsonSerializer.Serialize(list.ToList(), JsonOpts);
            // The full JSON goes to a side file first, so the existing snapshot is removed only
            // after the new content is on disk.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            // File.Move does not overwrite an existing target, so the old snapshot has to be
            // deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SessionListCache", "写入快照失败", new Dictionary<string, string>
            {
                ["scope"] = scope,
                ["err"] = ex.Message
            });
        }
    }

    /// <summary>删除指定 scope+key 的快照。</summary>
    public static void Remove(string scope, string key, string unionId, string? tenantCode)
    {
        try
        {
            var path = FilePath(scope, key, unionId, tenantCode);
            if (path != null && File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SessionListCache", "删除快照失败", new Dictionary<string, string>
            {
                ["scope"] = scope,
                ["err"] = ex.Message
            });
        }
    }

    /// <summary>清空所有快照。</summary>
    public static void ClearAll()
    {
        try
        {
            var dir = BaseDirectory();
            // This removes the snapshots of every user and tenant at once. BaseDirectory recreates
            // the folder on its next call.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SessionListCache", "清空快照失败", new Dictionary<string, string> { ["err"] = ex.Message });
        }
    }
}
