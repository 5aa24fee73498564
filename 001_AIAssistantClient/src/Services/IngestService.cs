/*
 * Brings externally supplied text or file paths into the app on the UI thread. The main window is
 * activated first. An unauthenticated user is then sent to the chat tab, while for an
 * authenticated user the input goes to SendHandler.
 */
using System.Collections.Generic;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 外部送入的文字 / 文件的入口：激活主窗口；未登录时切到聊天 tab，
/// 已登录时交给 <see cref="SendHandler"/> 发送。
/// </summary>
public class IngestService
{
    private readonly AppState _appState;

    public IngestService(AppState appState) => _appState = appState;

    /// <summary>
    /// 发送入口（宿主填充）：(文本, 文件路径列表)→ 走和正常聊天一样的发送路径。
    /// </summary>
    public Func<string, IReadOnlyList<string>, Task>? SendHandler { get; set; }

    public void Ingest(string text, IReadOnlyList<string> paths, IngestSource source)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running WPF application there is no dispatcher, and the input is dropped.
        if (dispatcher is null) return;

        _ = dispatcher.InvokeAsync(async () =>
        {
            // Input with no text and no paths is ignored before the window is touched.
            if (string.IsNullOrWhiteSpace(text) && (paths is null || paths.Count == 0)) return;

            System.Windows.Application.Current.MainWindow?.Activate();

            if (!_appState.IsAuthenticated)
            {
                // 未登录：只激活窗口 + 切到聊天 tab。
                _appState.RequestNavigateToTab("chat");
                return;
            }

            if (SendHandler is null) return;
            try
            {
                // A null path list is replaced by an empty array, so the handler never receives
                // null.
                await SendHandler(text, paths ?? Array.Empty<string>());
            }
            catch (Exception ex)
            {
                Logger.Warn($"[Ingest] 发送失败: {ex.Message}");
            }
        });
    }
}
