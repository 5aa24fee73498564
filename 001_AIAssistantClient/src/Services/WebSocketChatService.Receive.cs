namespace AIAssistantClient.Services;

using System.IO;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text;
using AIAssistantClient.Models;

public partial class WebSocketChatService : INotifyPropertyChanged
{
    /// <summary>
    /// Returns null when the folder is missing or nothing gets listed. Otherwise it returns a
    /// header line, then up to 300 relative file paths, then, for git folders, up to 20 "git status
    /// --short" lines. The process spawning and directory walking are synchronous, so they run
    /// inside Task.Run.
    /// </summary>
    private async Task<string?> BuildFolderIndexAsync(string folderPath)
    {
        // No cache entry is written for a missing folder, so a later call checks the disk again.
        if (!Directory.Exists(folderPath)) return null;

        // The cache is keyed by the exact path string. An entry older than FolderIndexTTL is
        // rebuilt, and the new one replaces it further down.
        if (_folderIndexCache.TryGetValue(folderPath, out var cached) && DateTime.UtcNow - cached.BuiltAt < FolderIndexTTL)
            return cached.IndexText;

        return await Task.Run(() =>
        {
            var lines = new List<string>();
            var recentChanges = new List<string>();
            bool isGitRepo = false;

            // 优先用 git 列出已追踪文件（遵守 .gitignore）
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("git", "ls-files")
                {
                    WorkingDirectory = folderPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // If git cannot be started, the exception falls into the empty catch below, and
                // isGitRepo stays false, so the directory walk runs instead.
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc is not null)
                {
                    // 读取输出流
                    var output = proc.StandardOutput.ReadToEndAsync();
                    // Both streams start draining before the wait, so a child that fills its
                    // stderr pipe is not left blocked while this thread waits for it to exit.
                    var error = proc.StandardError.ReadToEndAsync();
                    var rawList = "";

                    // 等待进程退出（最多 3 秒），超时则结束进程树
                    if (proc.WaitForExit(3000))
                    {
                        // Output is read only after a timely exit. On timeout rawList stays empty,
                        // so the check below fails and the directory walk runs.
                        rawList = output.GetAwaiter().GetResult();
                        error.GetAwaiter().GetResult(); // 丢弃 stderr
                    }
                    else
                    {
                        // Kill(true) ends the whole process tree. Errors, such as the process
                        // exiting in the meantime, are ignored.
                        try { proc.Kill(true); } catch { }
                    }

                    // A non-zero exit (for example, a folder that is not a repository) or an empty
                    // listing both count as "not git".
                    if (proc.HasExited && proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(rawList))
                    {
                        isGitRepo = true;
                        // The extension filter runs before the 300 cap, so ignored files do not
                        // use up slots.
                        lines.AddRange(rawList
                            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .Where(p => !FolderIndexIgnoredExts.Contains(Path.GetExtension(p)))
                            .Take(300));

                        // 收集近期变更文件（git status --short）
                        var statusPsi = new System.Diagnostics.ProcessStartInfo("git", "status --short")
                        {
                            WorkingDirectory = folderPath,
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // Only runs after ls-files succeeded. Stderr is not redirected here, and
                        // only stdout is read.
                        using var statusProc = System.Diagnostics.Process.Start(statusPsi);
                        if (statusProc is not null)
                        {
                            var statusOutput = statusProc.StandardOutput.ReadToEndAsync();
                            var statusRaw = "";

                            // 等待进程退出（最多 3 秒），超时则结束进程树
                            if (statusProc.WaitForExit(3000))
                            {
                                statusRaw = statusOutput.GetAwaiter().GetResult();
                            }
                            else
                            {
                                // On timeout statusRaw stays empty, so no recent changes are
                                // reported.
                                try { statusProc.Kill(true); } catch { }
                            }

                            // Each kept line keeps git's short status prefix, e.g. " M src/a.cs".
                            recentChanges.AddRange(
                                statusRaw.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(20));
                        }
                    }
                }
            }
            catch { /* git not available */ }

            // 非 git 仓库 fallback：遍历目录，跳过已知大目录和非文本文件
            if (!isGitRepo)
            {
                // The segment checks use backslash separators, matching Windows full paths. Any
                // exception during enumeration ends the walk and is swallowed.
                try
                {
                    // The 300 cap applies before the paths are made relative. Backslashes become
                    // '/', so both branches produce paths in the same style as git output.
                    lines.AddRange(Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
                        .Where(f => !f.Contains("\\node_modules\\")
                                 && !f.Contains("\\bin\\")
                                 && !f.Contains("\\obj\\")
                                 && !f.Contains("\\.git\\")
                                 && !f.Contains("\\.svn\\")
                                 && !f.Contains("\\vendor\\")
                                 && !f.Contains("\\__pycache__\\")
                                 && !f.Contains("\\.build\\")
                                 && !f.Contains("\\dist\\")
                                 && !f.Contains("\\.next\\")
                                 && !f.Contains("\\build\\")
                                 && !FolderIndexIgnoredExts.Contains(Path.GetExtension(f)))
                        .Take(300)
                        .Select(f => Path.GetRelativePath(folderPath, f).Replace('\\', '/')));
                }
                catch { }
            }

            // An empty result is not cached, so the next call tries again.
            if (lines.Count == 0) return null;

            var repoType = isGitRepo ? "git 仓库" : "普通目录";
            // The flag is set whenever the count reaches 300. A folder with exactly 300 eligible
            // files is therefore also labelled truncated.
            var truncated = lines.Count >= 300 ? "，已截断" : "";
            // Example header for 42 tracked files: "文件索引（共 42 个，git 仓库）：".
            var parts = new List<string>
            {
                $"文件索引（共 {lines.Count} 个，{repoType}{truncated}）："
            };
            parts.AddRange(lines);

            if (recentChanges.Count > 0)
            {
                // The blank line separates the file list from the status section.
                parts.Add("");
                parts.Add("近期变更：");
                parts.AddRange(recentChanges);
            }

            var indexText = string.Join("\n", parts);

            // The build time is stored in UTC so the TTL check above compares like with like.
            _folderIndexCache[folderPath] = new FolderIndexEntry(indexText, DateTime.UtcNow);
            Logger.Info($"[WebSocketChat] folder index built: {lines.Count} files, git={isGitRepo}");
            return indexText;
        });
    }

    /// <summary>将用户记忆 JSON dict 格式化为可读 Markdown（注入 enrichedInput）</summary>
    private static string FormatMemory(Dictionary<string, List<string>> facts)
    {
        // Categories are emitted in this fixed order with these labels. Keys in facts outside
        // these four are ignored.
        var sections = new[] { ("persona", "人设"), ("personal", "个人信息"), ("preferences", "偏好"), ("context", "背景") };
        // The heading carries its own "\n", so after the join a blank line follows it.
        var lines = new List<string> { "## 用户记忆\n" };
        foreach (var (cat, label) in sections)
        {
            // A missing or empty category gets no subheading at all.
            if (!facts.TryGetValue(cat, out var arr) || arr.Count == 0) continue;
            lines.Add($"### {label}");
            foreach (var item in arr)
            {
                // Empty items are skipped. A category whose items are all empty still gets its
                // subheading and a trailing blank line.
                if (!string.IsNullOrEmpty(item))
                    lines.Add($"- {item}");
            }
            lines.Add("");
        }
        // A count of 1 means only the top heading was added, so "" is returned. Example:
        // {"preferences":["简洁"]} gives "## 用户记忆\n\n### 偏好\n- 简洁\n".
        return lines.Count <= 1 ? "" : string.Join("\n", lines);
    }
    /// <summary>
    /// generation identifies the connection this loop was started for. It is compared at the end so
    /// that a stale loop does not trigger a reconnect.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, int generation)
    {
        // One 8192-byte buffer is reused for every read. Larger messages arrive over several reads
        // and are joined by the assembler.
        byte[] buffer = new byte[8192];
        var asm = new WsTextAssembler();
        try
        {
            // The loop reads its own socket: by the time it starts, a newer connect may have replaced _ws.
            while (ws.State == WebSocketState.Open)
            {
                // Clears anything left over from the previous message before a new one starts.
                asm.Reset();
                var closed = false;
                string message;
                try
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        // The token is read from _cts on each receive. Cancelling it raises
                        // OperationCanceledException, which the outer catch swallows so the loop
                        // exits quietly.
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts!.Token);
                        // A Close frame ends reading for the whole connection, not just the
                        // current message.
                        if (result.MessageType == WebSocketMessageType.Close) { closed = true; break; }
                        // Bytes and the end-of-message flag go to the assembler. Invalid UTF-8
                        // surfaces as a DecoderFallbackException from it, which the catch below
                        // handles.
                        asm.Append(buffer, result.Count, result.EndOfMessage);
                    } while (!result.EndOfMessage);
                    // Leaves the outer loop, so the reconnect check at the end still runs.
                    if (closed) break;

                    message = asm.Take();
                }
                catch (System.Text.DecoderFallbackException e)
                {
                    // 坏字节只毁掉这一条消息：丢弃整条重组缓冲、继续读下一帧，连接本身保活。
                    Logger.Warn($"[WebSocketChat] 收到的消息不是合法 UTF-8，已丢弃整条：{e.Message}");
                    asm.Reset();
                    continue;
                }

                // Runs synchronously on the loop, so the next frame is not read until this
                // returns. Long work is therefore pushed onto Task.Run in the handler.
                HandleIncoming(message);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.Warn($"[WebSocketChat] 接收错误: {ex.Message}"); }
        // Example: a loop started as generation 3 that ends after a newer connect set
        // _connGeneration to 4 schedules nothing. The reconnect task is not awaited.
        if (_shouldReconnect && generation == _connGeneration) _ = ScheduleReconnectAsync();
    }
    /// <summary>
    /// Every exception here, including malformed JSON or a property of the wrong kind, is swallowed
    /// by the final catch, so a bad frame never stops the receive loop. Frames without "type", and
    /// unmatched frames without "msg_id", are ignored.
    /// </summary>
    private void HandleIncoming(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Cloning lets the element outlive the disposed JsonDocument. This is needed because
            // json is captured by the Task.Run lambdas and dispatcher callbacks below.
            var json = doc.RootElement.Clone();

            if (!json.TryGetProperty("type", out var typeProp)) return;
            // A non-string "type" makes GetString throw, which drops the frame through the outer
            // catch.
            var type = typeProp.GetString() ?? "";

            // task：后端发来后台任务
            if (type == "task" && _executor is not null)
            {
                // The task fields may be nested under "task" or sit directly on the frame.
                var task = json.TryGetProperty("task", out var t) ? t : json;
                // A missing or null task_id is replaced with a fresh GUID.
                var taskId = task.TryGetProperty("task_id", out var tid) ? tid.GetString() ?? Guid.NewGuid().ToString() : Guid.NewGuid().ToString();
                var taskType = task.TryGetProperty("task_type", out var tt) ? tt.GetString() ?? "" : "";
                var userInput = task.TryGetProperty("user_input", out var ui) ? ui.GetString() ?? "" : "";
                var userId = task.TryGetProperty("user_id", out var uid) ? uid.GetString() ?? "" : "";
                var memories = new List<string>();
                // At most the first five array entries are examined. Only those with non-empty
                // string "content" are kept.
                if (task.TryGetProperty("memories", out var mems) && mems.ValueKind == JsonValueKind.Array)
                    foreach (var m in mems.EnumerateArray().Take(5))
                        if (m.TryGetProperty("content", out var c) && c.GetString() is { Length: > 0 } content) memories.Add(content);

                // Math.Min keeps each slice within the string, e.g. a 12-character input is logged
                // whole.
                Logger.Info($"[WS] task: taskId={taskId} type={taskType} input={userInput[..Math.Min(40, userInput.Length)]}");
                // 显示气泡："⏳ 正在处理：{用户输入前20字}"
                var preview = userInput.Length > 20 ? userInput[..20] + "..." : userInput;
                // The preview keeps 20 characters. A 25-character input shows its first 20
                // followed by "...".
                _appState?.ShowBubble("⏳ 正在处理：" + preview, BubbleType.Info, 120000);

                // 任务执行不能阻塞 WS 接收循环。
                _ = Task.Run(async () =>
                {
                    // Session and folder are read when the background task starts, not when the
                    // frame arrived.
                    var taskSessionId = CurrentSessionId;
                    var taskFolderPath = _config.FolderPath;
                    // The whole frame's raw JSON goes to the executor as a snapshot.
                    var taskSnapshot = json.GetRawText();
                    await _executor.ExecuteAsync(taskType, userInput, userId, memories, taskId,
                        sessionId: taskSessionId,
                        folderPath: taskFolderPath,
                        messageSnapshotJson: taskSnapshot);
                });
            }

            // feishu_task：后端发来飞书任务
            else if (type == "feishu_task" && _executor is not null)
            {
                // Missing Feishu fields become "" rather than null, so the slices in the log line
                // below work.
                var unionId = json.TryGetProperty("union_id", out var uidProp) ? uidProp.GetString() ?? "" : "";
                var chatId = json.TryGetProperty("chat_id", out var cidProp) ? cidProp.GetString() ?? "" : "";
                var rawContent = json.TryGetProperty("content", out var contentProp) ? contentProp.GetString() ?? "" : "";
                var loadingMsgId = json.TryGetProperty("loading_message_id", out var lmidProp) ? lmidProp.GetString() ?? "" : "";
                var userInput = rawContent;
                // content 字段实际是 JSON 字符串 {"text":"..."}，需解析
                try { using var d = JsonDocument.Parse(rawContent); if (d.RootElement.TryGetProperty("text", out var textEl)) userInput = textEl.GetString() ?? rawContent; } catch { }
                // Same GUID fallback as the plain task branch.
                var taskId = json.TryGetProperty("task_id", out var tidProp) ? tidProp.GetString() ?? Guid.NewGuid().ToString() : Guid.NewGuid().ToString();

                // Identifiers are cut to 12 characters in the log.
                Logger.Info($"[WS] feishu_task: unionId={unionId[..Math.Min(12, unionId.Length)]} chatId={chatId[..Math.Min(12, chatId.Length)]} input={userInput[..Math.Min(40, userInput.Length)]} loadingMsgId={loadingMsgId[..Math.Min(12, loadingMsgId.Length)]}");
                _ = Task.Run(async () =>
                {
                    var taskSessionId = CurrentSessionId;
                    var taskFolderPath = _config.FolderPath;
                    var taskSnapshot = json.GetRawText();
                    // Runs as "chat" with an empty user id and no memories. The Feishu routing
                    // values travel in the extra object.
                    await _executor.ExecuteAsync("chat", userInput, "", new List<string>(), taskId,
                        sessionId: taskSessionId,
                        extra: new { source = "feishu", chat_id = chatId, union_id = unionId, loading_message_id = loadingMsgId },
                        folderPath: taskFolderPath,
                        messageSnapshotJson: taskSnapshot);
                });
            }
            // scheduled_task：后端定时器触发，执行 action prompt
            else if (type == "scheduled_task" && _executor is not null)
            {
                // A missing id becomes 0. A non-numeric id makes GetInt32 throw, which drops the
                // whole frame.
                var pendingTaskId = json.TryGetProperty("pending_task_id", out var ptid) ? ptid.GetInt32() : 0;
                var actionPrompt = json.TryGetProperty("action_prompt", out var ap) ? ap.GetString() ?? "" : "";
                var taskName = json.TryGetProperty("name", out var tn) ? tn.GetString() ?? "定时任务" : "定时任务";
                // Unlike the other task branches, session and folder come from the frame itself,
                // and anything that is not a string becomes "".
                var taskSessionId = json.TryGetProperty("session_id", out var ssid) && ssid.ValueKind == JsonValueKind.String ? ssid.GetString() ?? "" : "";
                var taskFolderPath = json.TryGetProperty("folder_path", out var fp) && fp.ValueKind == JsonValueKind.String ? fp.GetString() ?? "" : "";

                // An empty or missing action_prompt means nothing runs and nothing is logged.
                if (!string.IsNullOrEmpty(actionPrompt))
                {
                    Logger.Info($"[WS] scheduled_task: id={pendingTaskId} name={taskName}");
                    _ = Task.Run(async () =>
                    {
                        // A new GUID is made on each run, so repeated triggers of one pending task
                        // get distinct task ids.
                        await _executor.ExecuteAsync("scheduled", actionPrompt, "", new List<string>(),
                            Guid.NewGuid().ToString(),
                            sessionId: taskSessionId,
                            extra: new { scheduled = true, pending_task_id = pendingTaskId, task_name = taskName },
                            folderPath: taskFolderPath,
                            messageSnapshotJson: json.GetRawText());
                    });
                }
            }
            // task_board_update：任务广场推送 → 更新任务卡片
            else if (type == "task_board_update" && _whaleTasks is not null)
            {
                // Any of these values may be null. They are passed on as they are.
                var evt = json.TryGetProperty("event", out var e) ? e.GetString() : null;
                var source = json.TryGetProperty("source", out var s) ? s.GetString() : null;
                // The task id is accepted as camelCase "taskId" first, then snake_case "task_id".
                var taskId = json.TryGetProperty("taskId", out var t) ? t.GetString()
                          : json.TryGetProperty("task_id", out var t2) ? t2.GetString() : null;
                string? noticeTitle = null, noticeBody = null;
                if (json.TryGetProperty("notice", out var n) && n.ValueKind == JsonValueKind.Object)
                {
                    noticeTitle = n.TryGetProperty("title", out var nt) ? nt.GetString() : null;
                    noticeBody = n.TryGetProperty("body", out var nb) ? nb.GetString() : null;
                }
                // title 仅取字符串，否则为 null
                string? htmlTitle = json.TryGetProperty("title", out var tl) && tl.ValueKind == JsonValueKind.String ? tl.GetString() : null;
                Logger.Info($"[WS] task_board_update: event={evt} source={source} taskId={taskId} notice={!string.IsNullOrEmpty(noticeTitle)}");
                // Reached only when _whaleTasks exists. Otherwise the frame falls through to the
                // later branches.
                _whaleTasks.HandleRealtimePush(evt, source, taskId, noticeTitle, noticeBody, htmlTitle);
            }
            // mention：有人在云文档里 @ 了当前用户 → 写收件箱
            else if (type == "mention" && _docInbox is not null)
            {
                // Each missing field is passed as null.
                var mentionId = json.TryGetProperty("mentionId", out var mi) ? mi.GetString() : null;
                var docId = json.TryGetProperty("docId", out var di) ? di.GetString() : null;
                var tenantCode = json.TryGetProperty("tenantCode", out var tc) ? tc.GetString() : null;
                var docTitle = json.TryGetProperty("docTitle", out var dt) ? dt.GetString() : null;
                var actorName = json.TryGetProperty("actorName", out var an) ? an.GetString() : null;
                var source = json.TryGetProperty("source", out var so) ? so.GetString() : null;
                var threadId = json.TryGetProperty("threadId", out var ti) ? ti.GetString() : null;
                var blockId = json.TryGetProperty("blockId", out var bi) ? bi.GetString() : null;
                var snippet = json.TryGetProperty("snippet", out var sn) ? sn.GetString() : null;
                // unread is null unless it is a JSON number. A number that does not fit an Int32,
                // e.g. 3.5, throws and drops the frame.
                int? unread = json.TryGetProperty("unread", out var un) && un.ValueKind == JsonValueKind.Number ? un.GetInt32() : null;
                _docInbox.HandleMentionPush(mentionId, docId, tenantCode, docTitle, actorName, source, threadId, blockId, snippet, unread);
            }
            // 持久分身帧：交给分身服务处理
            else if (AIAssistantClient.Models.PersonaFrameRouter.IsPersonaFrame(type))
            {
                // Returning here keeps a persona frame from reaching the msg_id branch at the end.
                if (_personaDelegate is null)
                {
                    // 分身服务未注入时丢弃
                    Logger.Warn($"[WS] {type} 帧到了但分身服务没注入，丢弃");
                    return;
                }
                _personaDelegate.HandlePush(type, json);
            }
            // todo_changed：后端推来待办整份状态，判型后转发
            else if (type == "todo_changed")
            {
                // Decide classifies the frame. Only a Forward verdict carries a payload onward.
                var v = TodoWebChange.Decide(json);
                if (v.Kind == TodoWebVerdictKind.Malformed)
                {
                    Logger.Warn("[WS] todo_changed 坏帧不转：" + v.Reason + " " + v.Summary);
                    return;
                }
                // Verdicts other than Malformed and Forward are dropped silently; only Malformed
                // is logged.
                if (v.Kind != TodoWebVerdictKind.Forward) return;

                Logger.Info("[WS] todo_changed → todo.changed " + v.Summary);
                // A throwing subscriber is logged and does not reach the outer catch.
                try { TodoWebChanged?.Invoke(v.PayloadJson); }
                catch (Exception ex) { Logger.Warn("[WS] todo.changed 转发回调异常：" + ex.Message); }
            }
            // tool_invoke：后端发来工具调用，执行后回传结果
            // 无 requestId 时不处理；执行失败/无工具名时也回传 text=""
            else if (type == "tool_invoke")
            {
                // Missing ids become "". An empty request_id leads to the return below, and no
                // result is posted.
                var requestId = json.TryGetProperty("request_id", out var ridProp) ? ridProp.GetString() ?? "" : "";
                var sessionId = json.TryGetProperty("session_id", out var sidProp) ? sidProp.GetString() ?? "" : "";
                // The raw tool_input, or "{}" when absent, is combined with the frame's session id
                // through ToolInvokeInput.WithSessionId.
                var toolInput = ToolInvokeInput.WithSessionId(
                    json.TryGetProperty("tool_input", out var ip) ? ip.GetRawText() : "{}",
                    sessionId, SidePanelProtocol.SessionScopedActions);
                var invokeTool = json.TryGetProperty("tool_name", out var tnProp) ? tnProp.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(requestId)) return;
                // Any failure, or an empty tool name, still posts an empty text so the backend
                // receives a reply for every request id. The frame's session goes on with the call,
                // so a background or scheduled session's tool runs in its own folder.
                _ = Task.Run(async () => { var text = ""; try { if (!string.IsNullOrEmpty(invokeTool)) text = await ExecuteToolInvokeAsync(invokeTool, toolInput, sessionId); } catch { } await _serverlessApi.PostToolResultAsync(requestId, text); });
            }
            else if (type == "session_list_updated")
            {
                // Null-conditional: without a conversation service the frame is ignored.
                ConversationService?.RequestPushRefresh();
            }
            else if (type == "session_messages_updated")
            {
                // A missing id is passed as "".
                var sid = json.TryGetProperty("session_id", out var sidProp) ? sidProp.GetString() ?? "" : "";
                ConversationService?.RefreshTailIfCurrent(sid);
            }
            // open_h5：后端推来的页面展示指令；来源不可信时拒绝
            else if (type == "open_h5")
            {
                // The title falls back to "页面预览" when absent.
                var url = json.TryGetProperty("url", out var urlProp) ? urlProp.GetString() ?? "" : "";
                var title = json.TryGetProperty("title", out var titleProp) ? titleProp.GetString() ?? "页面预览" : "页面预览";
                // Only a URL that Classify rates as Other, measured against ApiBaseUrl, is
                // refused. The log keeps at most 80 characters of it.
                if (!string.IsNullOrEmpty(url) && PanelOriginPolicy.Classify(url, _config.ApiBaseUrl) == PanelOrigin.Other)
                {
                    Logger.Warn("[H5Panel] open_h5 拒绝：来源不可信 url=" + url[..Math.Min(80, url.Length)]);
                    return;
                }
                // An empty URL, or no app state, means nothing is shown.
                if (!string.IsNullOrEmpty(url) && _appState is not null)
                {
                    var info = new AppState.H5PreviewInfo(url, title);
                    // Dispatcher.Invoke blocks this receive thread until the UI thread has run the
                    // call. The async panel task itself is not awaited.
                    if (SidePanelFeature.IsEnabled)
                        System.Windows.Application.Current.Dispatcher.Invoke(() => _ = _appState.ApplyPagePanelAsync(info));
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() => _appState.PromoteLegacyWindowH5Preview(info)); // 旧 @h5/@pdf 路径
                        // On this path the panel is also saved into the current session's
                        // conversation, when a session exists.
                        if (CurrentSessionId is not null) ConversationService?.SaveH5Panel(info, CurrentSessionId);
                    }
                }
            }
            // close_h5：后端推来的关闭面板指令
            else if (type == "close_h5")
            {
                // The session id is used only when it is a string, otherwise null. Passing a null
                // info asks the panel to close.
                var payloadSid = json.TryGetProperty("session_id", out var csid) && csid.ValueKind == JsonValueKind.String ? csid.GetString() : null;
                System.Windows.Application.Current.Dispatcher.Invoke(() => _ = _appState?.ApplyPagePanelAsync(null, payloadSid));
            }
            else if (type == "session_id")
            {
                // 后端会话重绑：更新 client 的 sessionId
                if (json.TryGetProperty("session_id", out var sidProp))
                {
                    // A non-string value makes GetString throw, which drops the frame.
                    var newSessionId = sidProp.GetString();
                    // Nothing happens when the id is null or unchanged. Otherwise the old
                    // session's cache is saved first, the UI is re-anchored synchronously, and
                    // only then is the new session's cache restored.
                    if (newSessionId is not null && newSessionId != CurrentSessionId)
                    {
                        // 旧 session cache 存盘
                        if (CurrentSessionId is not null)
                            SaveSessionCache(CurrentSessionId);
                        // UI 先换锚再恢复
                        System.Windows.Application.Current.Dispatcher.Invoke(() => _appState?.ReanchorToCanonical(newSessionId!));
                        // 恢复新 session cache
                        RestoreSessionCache(newSessionId);
                    }
                }
            }
            // 其他后端推送消息（message / tool_use / emotion）
            else if (json.TryGetProperty("msg_id", out var msgIdProp))
            {
                // A null msg_id becomes "".
                var msgId = msgIdProp.GetString() ?? "";
                // The call blocks until ApplyEvent has run on the UI thread, so events are applied
                // in arrival order.
                System.Windows.Application.Current.Dispatcher.Invoke(() => OnMessageReceived(msgId, json));
            }
        }
        catch { }
    }

    /// <summary>WS 推来的带 msg_id 的消息帧：按流式事件落到对应气泡（UI 线程）。</summary>
    private void OnMessageReceived(string msgId, JsonElement json) => ApplyEvent(json, msgId);
}
