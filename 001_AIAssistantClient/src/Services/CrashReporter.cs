using System.IO;
using System.Windows;
using AIAssistantClient.Helpers;

namespace AIAssistantClient.Services;

/// <summary>
/// 崩溃报告：UI 线程与后台线程上没人接住的异常，在进程结束前写一份报告——本地日志（Logger），
/// 再经 ErrorReporter 记 incident、以 error 级进 AppLogger 并等它上报。
/// 整形在 <see cref="CrashReportShaping"/>：栈保留首尾，随附字体目录的实况；一个进程只写第一份
/// （UI 线程的异常没人处理时还会再从 AppDomain 报一次）。报告本身不往外抛，免得压掉原来的异常。
/// </summary>
public static class CrashReporter
{
    private static readonly CrashReportShaping.ReentryGate Gate = new();

    /// <summary>启动时接上：UI 线程（Dispatcher）和任意线程（AppDomain）的未处理异常。</summary>
    public static void Install(Application app)
    {
        app.DispatcherUnhandledException += (_, e) => Report("dispatcher", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report("domain", e.ExceptionObject as Exception);
    }

    /// <summary>写报告并返回它的正文；这个进程已写过一份时什么都不做，返回 null。</summary>
    public static string? Report(string source, Exception? ex)
    {
        if (!Gate.TryEnter()) return null;
        var body = $"source={source}\nfonts={CrashReportShaping.FontFileSnapshot(
            Path.Combine(AppContext.BaseDirectory, "Resources", "Fonts"), MarkdownHtmlRenderer.Fonts.Select(f => f.File))}\n"
            + (CrashReportShaping.TrimStack(ex?.ToString()) ?? "(no exception object)");
        try
        {
            Logger.Error("[Crash] " + body);
            ErrorReporter.Instance.ReportAsync("client_crash", ex?.Message ?? source, body).Wait(TimeSpan.FromSeconds(5));
            AppLogger.Shared.FlushSync();
        }
        catch (Exception reportError) { Logger.Warn("[Crash] 崩溃报告没写完: " + reportError.Message); }
        return body;
    }
}
