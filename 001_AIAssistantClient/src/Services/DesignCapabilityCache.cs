/*
 * Keeps a per-tenant JSON snapshot of design capability ids in the user's local application data
 * folder. Save replaces a tenant's file, Load reads it back as an ordinal set, and ClearAll
 * deletes the whole folder. Every file path passes through FileFor, which sanitizes the tenant
 * code into the file name. Errors are logged and swallowed, so callers see only null or no effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>
/// Design 左栏能力清单的本地快照：成功拉到实时清单即 <see cref="Save"/> 整份替换缓存，
/// 冷启动时可用 <see cref="Load"/> 读取上次快照作为渲染基线。
/// 按租户分文件（caps-&lt;租户&gt;.json），<see cref="ClearAll"/> 清掉全部快照。
/// </summary>
public static class DesignCapabilityCache
{
    private static string BaseDirectory()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWork", "design-capabilities");
        // This runs on every path lookup, so the folder exists before any read or write, even
        // right after ClearAll; an existing folder is not an error.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Sanitize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "default";
        // Only letters, digits, - and _ are kept, so t1/ab becomes t1ab and ../ becomes default.
        // Codes that differ only in removed characters therefore share a file.
        var cleaned = new string((s ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return cleaned.Length == 0 ? "default" : cleaned;
    }

    private static string FileFor(string tenantCode) => Path.Combine(BaseDirectory(), $"caps-{Sanitize(tenantCode)}.json");

    /// <summary>整份替换快照（空 id 集不写，避免毁掉上次可用快照）。</summary>
    public static void Save(string tenantCode, IEnumerable<string> ids)
    {
        try
        {
            // Empty ids are removed and duplicates dropped, keeping first-seen order.
            var list = ids.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            if (list.Count == 0) return;
            File.WriteAllText(FileFor(tenantCode), JsonSerializer.Serialize(list));
        }
        catch (Exception ex)
        {
            Logger.Warn("[Design] 能力清单缓存写盘失败: " + ex.Message);
        }
    }

    /// <summary>读取快照；无缓存 / 不可读 / 为空返回 null。</summary>
    public static HashSet<string>? Load(string tenantCode)
    {
        try
        {
            var path = FileFor(tenantCode);
            if (!File.Exists(path)) return null;
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            if (list == null || list.Count == 0) return null;
            // Ordinal comparison, so ids differing only in letter case stay distinct.
            return new HashSet<string>(list, StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Design] 能力清单缓存读取失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>清掉本机所有快照（含其它租户遗留）。</summary>
    public static void ClearAll()
    {
        try
        {
            var dir = BaseDirectory();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Design] 能力清单缓存清理失败: " + ex.Message);
        }
    }
}
