using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>
/// 剪贴板写入。别的程序正占着剪贴板时 OpenClipboard 会失败（COMException CLIPBRD_E_CANT_OPEN），
/// 这里短暂重试，失败时把原因交给调用方显示，不抛异常。须在 UI 线程调用。
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// The synchronous path makes 10 attempts with 9 sleeps of 50 ms between them, so it can block
    /// the UI thread for about 450 ms.
    /// </summary>
    private const int RetryDelayMs = 50;
    private const int SyncAttempts = 10;

    public static bool TrySetText(string text) => TrySetText(text, out _);

    public static bool TrySetText(string text, out string? error)
    {
        // Null text is written as an empty string. The true argument keeps the data on the
        // clipboard after the process exits.
        if (TryRun(() => Clipboard.SetDataObject(text ?? "", true), SyncAttempts, out error)) return true;
        Logger.Warn("[Clipboard] 写入剪贴板失败: " + error);
        return false;
    }

    /// <summary>异步重试直到成功或超过 timeoutMs；重试间隔让出 UI 线程。</summary>
    public static async Task<(bool Ok, string? Error)> TrySetTextAsync(string text, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            // One attempt per pass, so there is no Thread.Sleep; the await between passes lets the
            // UI thread run.
            if (TryRun(() => Clipboard.SetDataObject(text ?? "", true), 1, out var error)) return (true, null);
            // The deadline is checked after an attempt, so a timeoutMs of zero or less still makes
            // one attempt.
            if (Environment.TickCount64 >= deadline)
            {
                Logger.Warn("[Clipboard] 写入剪贴板失败: " + error);
                return (false, error);
            }
            await Task.Delay(RetryDelayMs);
        }
    }

    public static bool TrySetImage(BitmapSource image)
    {
        if (TryRun(() => Clipboard.SetImage(image), SyncAttempts, out var error)) return true;
        Logger.Warn("[Clipboard] 图片写入剪贴板失败: " + error);
        return false;
    }

    public static bool ContainsText()
    {
        try { return Clipboard.ContainsText(); }
        catch (ExternalException) { return false; }
    }

    /// <summary>
    /// Only ExternalException is retried. Any other exception stops at once and returns its
    /// message.
    /// </summary>
    private static bool TryRun(Action set, int attempts, out string? error)
    {
        error = null;
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                set();
                return true;
            }
            catch (ExternalException)
            {
                error = "剪贴板被其他程序占用";
                // There is no sleep after the last attempt.
                if (i + 1 < attempts) Thread.Sleep(RetryDelayMs);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                break;
            }
        }
        return false;
    }
}
