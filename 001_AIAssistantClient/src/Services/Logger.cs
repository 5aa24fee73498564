/*
 * Appends a timestamped, level-tagged line to a per-month UTF-8 log file under the user's
 * application-data folder. One lock serializes all writes, and any write failure is discarded.
 */
using System;
using System.IO;
using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// 日志服务 - 每次追加一行，按月分文件（%AppData%/AIAssistantClient/app_yyyyMM.log）。
/// </summary>
public static class Logger
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AIAssistantClient");

    private static readonly object _lock = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception ex = null)
    {
        // Example: Error("save", new IOException("disk full")) logs "save | IOException: disk
        // full", then the stack trace as a second ERROR line when one exists.
        var text = ex == null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}";
        Write("ERROR", text);
        if (ex?.StackTrace != null) Write("ERROR", ex.StackTrace);
    }

    private static void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            // The file's month and the line's timestamp come from one clock reading, so each line
            // lands in its own month's file.
            var path = Path.Combine(LogDir, $"app_{now:yyyyMM}.log");
            var line = $"[{now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
            lock (_lock)
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // 最后一层兜底：写失败也不能让主流程崩，swallow
        }
    }
}
