/*
 * Polls the server for pending scheduled tasks on a timer and hands each valid one to TaskExecutor
 * without waiting for it to finish. Start creates a single timer that fires after 30 seconds and
 * then every 180; Stop disposes it so that Start can create a new one. Each poll requires DeviceId
 * and UserUnionId and uses its own short-lived HttpClient, adding the current bearer token when
 * there is one. HTTP errors or an unrecognised body shape end the poll quietly.
 */
using System.Net.Http;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

public class HeartbeatService
{
    private readonly ServerlessAPIClient _api;
    private readonly AppState _appState;
    private readonly TaskExecutor _executor;
    private readonly ConfigManager _config;

    private Timer? _timer;
    // 保活由 WebSocket 长连承担；这里只定时轮询 pending_tasks。
    private const int HeartbeatIntervalSeconds = 180;

    /// <summary>本机是否装了 OfficeCLI（能解析出其可执行文件路径）。</summary>
    internal static bool HasOfficeCli => NativeAPIServer.ResolveOfficeCliExe() != null;

    /// <summary>能力清单 — 服务端按此截取工具，降低 token 消耗。</summary>
    internal static readonly string[] BaseCapabilities =
    {
        "screen_capture", "screen_control", "file_operations",
        "file_search", "file_organize", "shell_exec", "file_move",
        "office_editor"
    };

    public HeartbeatService(
        ServerlessAPIClient api, AppState appState,
        TaskExecutor executor, ConfigManager config)
    {
        _api = api;
        _appState = appState;
        _executor = executor;
        _config = config;
    }

    public void Start()
    {
        // Calling Start while already running does nothing, so only one timer exists at a time.
        if (_timer != null) return;

        Logger.Info($"[Heartbeat] ✓ 定时任务轮询已启动（间隔 {HeartbeatIntervalSeconds}s，保活由 WebSocket 承担）");

        // The callback discards the returned task, so a slow poll does not hold up the next tick
        // and two polls can overlap; exceptions are handled inside the method.
        _timer = new Timer(
            state => _ = FetchAndExecutePendingTasksAsync(),
            null,
            TimeSpan.FromSeconds(30),  // 首次延迟 30s
            TimeSpan.FromSeconds(HeartbeatIntervalSeconds));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        Logger.Info("[Heartbeat] 定时任务轮询已停止");
    }

    /// <summary>立即触发一次待执行任务轮询。</summary>
    public void PollNow()
    {
        // This fires one poll at once; it can overlap with a timer-driven poll.
        _ = FetchAndExecutePendingTasksAsync();
    }

    public async Task FetchAndExecutePendingTasksAsync()
    {
        // Returns before any request is made when either id is missing or empty.
        if (string.IsNullOrEmpty(_config.DeviceId) || string.IsNullOrEmpty(_config.UserUnionId))
            return;

        try
        {
            // 后台轮询用独立实例，并带 15s 超时。
            using var bg = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var url = $"{_config.ApiBaseUrl}/api/native/pending_tasks?device_id={_config.DeviceId}&union_id={_config.UserUnionId}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var token = _api.GetCurrentToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // There is no retry; a non-success status ends this poll until the next tick.
            var response = await bg.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // 兼容两种形状：顶层裸数组，或被包装为 {"data": [...]}。
            JsonElement array;
            // Both [{...}] and {"data":[{...}]} are accepted. Any other root, including
            // {"data":null}, ends the poll.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                array = doc.RootElement;
            else if (doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array)
                array = d;
            else
                return;

            var tasks = array.EnumerateArray().ToList();
            if (tasks.Count == 0) return;

            Logger.Info($"[Heartbeat] 收到 {tasks.Count} 个待执行定时任务");

            foreach (var item in tasks)
            {
                // A missing pending_task_id becomes 0 and a missing name becomes the default
                // label; only an empty action_prompt causes the item to be skipped.
                var taskId = item.TryGetProperty("pending_task_id", out var tid) ? tid.GetInt32() : 0;
                var prompt = item.TryGetProperty("action_prompt", out var ap) ? ap.GetString() ?? "" : "";
                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "定时任务" : "定时任务";
                // 兼容缺该字段的旧服务端。
                var sessionId = item.TryGetProperty("session_id", out var sid) && sid.ValueKind == JsonValueKind.String
                    ? sid.GetString() ?? ""
                    : "";
                var folderPath = item.TryGetProperty("folder_path", out var fp) && fp.ValueKind == JsonValueKind.String
                    ? fp.GetString() ?? ""
                    : "";

                if (string.IsNullOrEmpty(prompt))
                {
                    Logger.Warn($"[Heartbeat] 跳过无效定时任务 id={taskId}");
                    continue;
                }

                Logger.Info($"[Heartbeat] 执行定时任务 id={taskId} name={name}");
                // Tasks are started one after another without awaiting, so several can run at once
                // and their failures are not observed here.
                _ = _executor.ExecuteScheduledTaskAsync(taskId, name, prompt, sessionId, folderPath);
            }
        }
        catch (Exception ex)
        {
            // Network, timeout and JSON errors all end up here and abandon the rest of the list
            // for this poll.
            Logger.Warn($"[Heartbeat] FetchAndExecutePendingTasks 失败: {ex.Message}");
        }
    }
}
