using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>喂图画布里展开了字幕的任务 id，存到本地（与缩略图缓存同一父目录）。</summary>
public static class FeedExpansionStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AIAssistantClient", "feed_expanded.json");

    /// <summary>写盘失败只记日志，不打断界面操作。</summary>
    public static void Save(IEnumerable<string> taskIds)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(taskIds));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Design] 保存字幕展开状态失败: {ex.Message}");
        }
    }
}
