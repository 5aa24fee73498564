using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>
/// 后台任务执行器：服务端推来的任务（聊天、飞书、定时）在它自己的会话与文件夹里交给
/// 对话智能体（POST /api/native/chat/events）跑完，再把回复上报（飞书任务回写飞书消息）。
/// 定时任务运行期间把会话登记到 ScheduledTaskFolders，本机工具调用据此落在它的文件夹里。
/// </summary>
public class TaskExecutor
{
    private readonly ServerlessAPIClient _api;
    private readonly ConfigManager _config;
    private readonly HttpClient _http;

    public TaskExecutor(ServerlessAPIClient api, ConfigManager config)
        : this(api, config, ApiHttp.Create(ScheduledTaskFolders.ServerTurnCeiling)) { }

    internal TaskExecutor(ServerlessAPIClient api, ConfigManager config, HttpClient http)
    {
        _api = api;
        _config = config;
        _http = http;
    }

    /// <summary>心跳轮询到的定时任务。</summary>
    public Task ExecuteScheduledTaskAsync(int pendingTaskId, string name, string prompt, string sessionId, string folderPath)
        => ExecuteAsync("scheduled", prompt, "", new List<string>(), pendingTaskId.ToString(),
            sessionId: sessionId,
            extra: new { scheduled = true, pending_task_id = pendingTaskId, task_name = name },
            folderPath: folderPath);

    public async Task ExecuteAsync(string taskType, string userInput, string userId, List<string> memories, string taskId,
        string? sessionId = null, object? extra = null, string? folderPath = null, string? messageSnapshotJson = null)
    {
        var extraJson = extra == null ? default : JsonSerializer.SerializeToElement(extra);
        string? Extra(string name) => extraJson.ValueKind == JsonValueKind.Object && extraJson.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var scheduled = taskType == "scheduled";
        if (scheduled) ScheduledTaskFolders.Shared.Register(sessionId, folderPath);
        string text = "", error = "";
        try
        {
            Logger.Info($"[TaskExecutor] 开始任务 {taskId} type={taskType} session={sessionId}");
            (text, error) = await RunAgentAsync(userInput, userId, memories, sessionId, folderPath);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            if (scheduled) ScheduledTaskFolders.Shared.Release(sessionId);
        }
        if (error.Length > 0) Logger.Warn($"[TaskExecutor] 任务 {taskId} 失败：{error}");
        try
        {
            bool reported;
            if (Extra("source") == "feishu" && Extra("loading_message_id") is { Length: > 0 } loadingMessageId)
                reported = await _api.SubmitFeishuTaskResultAsync(loadingMessageId, error.Length > 0 ? "任务执行失败：" + error : text);
            else
                reported = await _api.ReportTaskResultAsync(taskId, error.Length > 0 ? "failed" : "completed",
                    new { text, error = error.Length > 0 ? error : null, task_type = taskType, extra });
            if (!reported) Logger.Warn($"[TaskExecutor] 任务 {taskId} 结果上报未成功");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[TaskExecutor] 任务 {taskId} 结果上报失败：{ex.Message}");
        }
    }

    /// <summary>一轮对话：在任务的会话里发出输入，收集流式回复全文；返回 (回复, 错误)。</summary>
    private async Task<(string Text, string Error)> RunAgentAsync(string userInput, string userId, List<string> memories, string? sessionId, string? folderPath)
    {
        var context = new List<string>();
        if (memories.Count > 0) context.Add("用户记忆：\n" + string.Join("\n", memories.Select(m => "- " + m)));
        if (!string.IsNullOrEmpty(folderPath)) context.Add("工作文件夹：" + folderPath);
        var body = new Dictionary<string, object?>
        {
            ["messages"] = new[] { new { role = "user", content = userInput } },
            ["max_tokens"] = 8192,
            ["business_module"] = string.IsNullOrEmpty(folderPath) ? "chat" : "folder_session",
        };
        if (!string.IsNullOrEmpty(sessionId)) body["session_id"] = sessionId;
        if (!string.IsNullOrEmpty(userId)) body["user_id"] = userId;
        if (context.Count > 0) body["extra_context"] = string.Join("\n\n", context);

        using var request = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl + "/api/native/chat/events")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        WebSocketChatService.ApplyChatHeaders(request, _api.GetCurrentToken(), _config);

        using var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!resp.IsSuccessStatusCode) return ("", $"HTTP {(int)resp.StatusCode}");
        var text = new StringBuilder();
        await foreach (var frame in WebSocketChatService.ReadSseFramesAsync(await resp.Content.ReadAsStreamAsync(), CancellationToken.None))
        {
            if (frame is not { } root) continue;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            var content = root.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
            if (type == "chunk") text.Append(content);
            else if (type == "error") return (text.ToString(), content.Length > 0 ? content : "未知错误");
            else if (type == "done") break;
        }
        return (text.ToString(), "");
    }
}
