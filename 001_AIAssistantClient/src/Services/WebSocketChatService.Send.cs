/*
 * Sends one user turn to the /api/native/chat/events endpoint and streams the server's SSE reply
 * into the assistant bubble. SendMessageAsync drives the round. On the UI thread it registers an
 * ActiveStream under the session id and adds the user and placeholder bubbles. Off the UI thread
 * it gathers memory, folder index, attachments and page context into one request body, then posts
 * it for up to three attempts. Response frames pass through ReadSseFramesAsync and
 * ReadSseStreamAsync and are applied in batches on the UI thread. HTTP failures, 409 round
 * rejections and dropped streams are settled by reconciling with the server; once the UI is
 * prepared, the finally block always calls EndSendOnUi.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Models;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Presentation;

using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

namespace AIAssistantClient.Services;

/// <summary>
/// 原生 Chat 客户端（驱动 /api/native/chat/events 的 SSE）。
/// </summary>
public partial class WebSocketChatService : INotifyPropertyChanged
{
    /// <summary>
    /// Runs a whole send round and finishes when the round is settled: done, failed, cancelled or
    /// blocked by the upload quota. It never returns the reply itself, because the reply reaches
    /// the UI through the streamed frames.
    /// </summary>
    public async Task SendMessageAsync(string text, List<MessageImage>? images = null)
    {
        // A null session maps to the empty-string key, so all sends without a session share one
        // registration slot. A send for a session that already has a registered stream returns at
        // once and does nothing.
        var sid = CurrentSessionId ?? "";
        if (_activeStreams.ContainsKey(sid)) return;

        var msgImages = images ?? new List<MessageImage>();
        var msgId = Guid.NewGuid().ToString();
        var requestSessionId = sid;
        var activeStream = new ActiveStream { MsgId = msgId };
        var historySnapshot = new List<ChatMessage>();
        // Dispatcher.Invoke blocks until PrepareSendOnUi returns, so historySnapshot is already
        // filled when the body is built below.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            PrepareSendOnUi(sid, msgId, text, msgImages, activeStream, historySnapshot));

        try
        {

        var snapshotFolder = _appState?.WorkingFolderPath;
        if (!string.IsNullOrEmpty(snapshotFolder))
        {
            var folderForSnap = snapshotFolder;
            // The snapshot is not awaited, so the request does not wait for it. BeginTaskSnapshot
            // copes with the round ending before the snapshot is ready.
            _ = Task.Run(() => BeginTaskSnapshot(msgId, folderForSnap));
        }

        var memoryContext = await FetchMemoryContextAsync();

        string? folderIndex = null;
        var folderPath = _appState?.WorkingFolderPath;
        if (!string.IsNullOrEmpty(folderPath))
        {
            // The folder scan is shown as a running tool-call step, and it is completed with the
            // index text once BuildFolderIndexAsync returns. JsonSerializer escapes the path, so a
            // folder C:\a becomes {"path": "C:\\a"}.
            var checkStep = new ThinkingStep
            {
                Type = ThinkingStepType.ToolCall,
                ToolName = "check_folder_changes",
                ToolInput = "{\"path\": " + JsonSerializer.Serialize(folderPath) + "}",
                Status = ThinkingStepStatus.Running
            };
            System.Windows.Application.Current.Dispatcher.Invoke(() => AddThinkingStep(msgId, checkStep));
            folderIndex = await BuildFolderIndexAsync(folderPath);
            System.Windows.Application.Current.Dispatcher.Invoke(() => CompleteThinkingStep(msgId, checkStep, folderIndex));
        }

        // Asset references are not uploaded or read. They travel only as kind/refId pairs in
        // body["asset_refs"], and msgImages keeps just the real attachments.
        var assetRefs = msgImages
            .Where(i => i.IsAssetRef)
            .Select(i => new Dictionary<string, string> { ["kind"] = i.AssetRefKind, ["refId"] = i.AssetRefId })
            .ToList();
        msgImages = msgImages.Where(i => !i.IsAssetRef).ToList();

        object content;
        if (msgImages.Count > 0)
        {
            // ReadAttachment may copy each source file into the working folder, so the paths
            // listed for the model point at those copies.
            var imgData = msgImages.Select(i => ReadAttachment(i)).ToList();
            // Attachments with these MIME types are never uploaded. BuildUserContent instead
            // inlines their extracted text from the local path.
            var inlineDocMimes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                "application/vnd.ms-excel",
                "application/vnd.ms-powerpoint",
                "application/msword",
                "application/vnd.ms-word.document.macroEnabled.12",
                "application/vnd.ms-excel.sheet.macroEnabled.12",
                "application/vnd.ms-powerpoint.presentation.macroEnabled.12"
            };
            bool ShouldUpload(string mime) => !inlineDocMimes.Contains(mime);

            // The numbering counts only attachments that have a local path. If the first
            // attachment has no path, the second one is labelled 附件1.
            var attachmentLines = imgData
                .Where(img => !string.IsNullOrEmpty(img.Item4))
                .Select((img, index) => $"- 附件{index + 1}: 文件名={img.Item3}; 绝对路径={img.Item4}; MIME={img.Item2}")
                .ToList();

            var uploadedUrls = new Dictionary<string, string>();
            string? quotaMessage = null;
            // Uploads run one at a time. Each URL is stored under UploadKey(name, type, length) so
            // BuildUserContent can find it again. Two attachments with the same name, type and
            // length share one key and both resolve to the URL stored last. A failed upload that
            // carries no quota message leaves no entry.
            foreach (var (bytes, mime, fileName, _) in imgData)
            {
                if (!ShouldUpload(mime)) continue;
                var upload = await _serverlessApi.ChatAttachmentUploadAsync(
                    bytes, string.IsNullOrWhiteSpace(fileName) ? "chat-attachment" : fileName, mime);
                // The first quota message stops the loop, and the whole message is then withheld.
                if (upload.QuotaMessage != null)
                {
                    quotaMessage = upload.QuotaMessage;
                    break;
                }
                if (upload.OssUrl != null)
                    uploadedUrls[UploadKey(fileName, mime, bytes.Length)] = upload.OssUrl;
            }

            // ShowUploadQuotaBlocked settles the bubble and ends the send on the UI thread. The
            // return still runs the finally block, whose EndSendOnUi then finds no registration
            // for this msgId and only settles orphans.
            if (quotaMessage != null)
            {
                Logger.Info("[ChatUpload] 🛑 附件被存储配额拦下，本条消息未发送");
                System.Windows.Application.Current.Dispatcher.Invoke(() => ShowUploadQuotaBlocked(msgId, quotaMessage));
                DiscardTaskSnapshot(msgId);
                return;
            }

            var txtCapture = text;
            if (attachmentLines.Count > 0)
            {
                var attachmentBlock = "## 用户本次发送的图片/文件附件\n" + string.Join("\n", attachmentLines)
                    + "\n\n如果用户要求分析图片、文档或附件，必须优先使用上方附件的绝对路径（可用 read_excel / read_file 等工具读取 Office、Excel 等文件），不要猜测其他文件名。";
                // With empty user text the attachment block becomes the whole text. Otherwise it
                // follows the text after a blank line.
                txtCapture = string.IsNullOrWhiteSpace(txtCapture) ? attachmentBlock : txtCapture + "\n\n" + attachmentBlock;
            }
            // Document extraction and base64 encoding run on the thread pool. The result is a list
            // of content blocks, whereas the branch without attachments sends a plain string.
            content = await Task.Run(() => BuildUserContent(txtCapture, imgData, uploadedUrls, inlineDocMimes));
        }
        else
        {
            content = text;
        }

        var url = _config.ApiBaseUrl + "/api/native/chat/events";
        var isFolderSession = !string.IsNullOrEmpty(folderPath);
        var excelFilePath = _appState?.ExcelFilePath;
        var isExcelSession = !string.IsNullOrEmpty(excelFilePath);
        // A working folder takes precedence over an Excel file. For example, with both set the
        // module is folder_session, and with neither it is chat.
        string businessModule;
        if (isFolderSession) businessModule = "folder_session";
        else if (isExcelSession) businessModule = "excel_session";
        else businessModule = "chat";

        var messages = new List<object>();
        // Only the text of earlier messages is resent, not their images. Every role other than
        // User is sent as assistant, and the new user content is always the last entry.
        foreach (var m in historySnapshot)
        {
            var role = m.Role == MessageRole.User ? "user" : "assistant";
            messages.Add(new { role, content = (object)m.Text });
        }
        messages.Add(new { role = "user", content });

        var bodyObj = new Dictionary<string, object>
        {
            ["messages"] = messages,
            ["max_tokens"] = 8192,
            ["business_module"] = businessModule,
            ["client_caps"] = SidePanelProtocol.ClientCaps(
                new[] { "action_card", "param_panel", "cloud_pc_consent", "expert_model_picker" },
                sid.Length > 0 ? sid : null)
        };

        // Pending consent is adopted only when a session id exists. This happens before Apply
        // writes the consent state into the body.
        if (sid.Length > 0)
            _config.CloudPcConsent.AdoptPending(sid);
        _config.CloudPcConsent.Apply(bodyObj, sid.Length > 0 ? sid : null);

        // Remove takes the continuation out of the map, so it is attached to this send only and
        // never repeated.
        if (sid.Length > 0 && _pendingConfirmContinuation.Remove(sid, out var confirmContinuation))
            bodyObj["confirm_continuation"] = confirmContinuation;

        if (SidePanelProtocol.IsEnabled && bodyObj["client_caps"] is JsonArray caps)
            Logger.Info("[SidePanel] 能力位 sid=" + (sid.Length > 8 ? sid.Substring(0, 8) : sid) + " " + SidePanelProtocol.Describe(caps));

        if (assetRefs.Count > 0)
            bodyObj["asset_refs"] = assetRefs;
        if (sid.Length > 0)
            bodyObj["session_id"] = sid;

        // Both forced-skill values are cleared before they are checked, so they apply to exactly
        // one send even when they are empty.
        var forcedSkillId = ForcedSkillIdForNextSend;
        ForcedSkillIdForNextSend = null;
        if (!string.IsNullOrEmpty(forcedSkillId))
            bodyObj["forced_skill_id"] = forcedSkillId;

        var forcedSkillArgs = ForcedSkillArgsForNextSend;
        ForcedSkillArgsForNextSend = null;
        if (forcedSkillArgs != null && forcedSkillArgs.Count > 0)
            bodyObj["forced_skill_args"] = forcedSkillArgs;

        var pageHint = _appState?.CurrentPageHint;
        if (pageHint != null)
            bodyObj["webview_mode"] = true;

        string? pageContext = null;
        if (System.Windows.Application.Current != null)
        {
            // CollectPageContextAsync must run on the UI thread. InvokeAsync yields a
            // DispatcherOperation wrapping a Task<string?>, and Unwrap awaits the inner task.
            // Without an Application the page context stays null.
            pageContext = await System.Windows.Application.Current.Dispatcher
                .InvokeAsync(() => CollectPageContextAsync(sid)).Task.Unwrap();
        }

        // PendingExtraContext joins only the non-empty parts with a blank line. If only the page
        // context exists, it is passed unchanged; if neither exists, the value is the empty
        // string.
        ChatContextAssembler.Apply(bodyObj, new ChatContextAssembler.Inputs
        {
            UserUnionId = _config.UserUnionId,
            UserName = _config.UserName,
            MemoryContext = memoryContext,
            FolderPath = folderPath,
            PendingExtraContext = string.Join("\n\n", new[] { _pendingExtraContext, pageContext }.Where(v => !string.IsNullOrEmpty(v))),
            IsFolderSession = isFolderSession,
            FolderIndex = folderIndex,
            IsExcelSession = isExcelSession,
            ExcelFilePath = excelFilePath,
            HasPageHint = pageHint != null,
            PageName = pageHint?.PageName,
            PageId = pageHint?.PageId,
            PageTools = pageHint?.Tools.Select(t => new ChatContextAssembler.PageTool { Name = t.Name, Description = t.Description }).ToList()
                        ?? new List<ChatContextAssembler.PageTool>()
        });
        // The extra context is consumed by this send, so the next send starts without it.
        _pendingExtraContext = null;

        var attempt = 0;
        var done = false;
        var userCancelled = false;
        Exception? lastError = null;
        string? fatalHint = null;
        var keepUnaccepted = false;
        // One request id is created per send and reused on every attempt below.
        var sendRequestId = NativeChatRoundRejection.NewSendRequestId();

            // The loop stops on success, on user cancellation, on a final hint reached by a break,
            // or after the third attempt.
            while (attempt < 3 && !done && !userCancelled)
            {
                attempt++;
                var shouldRetry = false;
                try
                {
                    // Cancelling activeStream.Cts ends the HTTP call, the SSE read and the retry
                    // delay alike.
                    var ct = activeStream.Cts.Token;
                    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                    // bodyObj does not change between attempts, so every attempt serializes the
                    // same JSON.
                    var json = await Task.Run(() => JsonSerializer.Serialize(bodyObj));
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                    ApplyChatHeaders(request, _serverlessApi.GetCurrentToken(), _config);
                    ApplyBrowserBridgeHeaders(request, requestSessionId);
                    NativeChatRoundRejection.ApplyRequestId(request, sendRequestId);

                    // ResponseHeadersRead returns as soon as the headers arrive, so the SSE body
                    // is read as a stream rather than buffered whole.
                    using var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var status = (int)resp.StatusCode;
                        string? errorBody = null;
                        // Reading the error body is best-effort. Any failure leaves errorBody
                        // null, and Parse still receives the status.
                        try
                        {
                            errorBody = await resp.Content.ReadAsStringAsync(ct);
                        }
                        catch
                        {
                        }

                        var failure = ChatHttpFailure.Parse(status, errorBody);
                        var detail = failure.Detail;
                        var requestBytes = ChatHttpFailure.RequestBytes(json);
                        Logger.Warn($"[WebSocketChat] HTTP {status} msgId={msgId.Substring(0, 8)} bytes={requestBytes} "
                                    + $"has_detail={failure.HasServerDetail} detail={detail}"
                                    + (failure.HasServerDetail ? "" : " body=" + failure.BodyPreview));

                        // Classify reads response headers through this lookup, which returns the
                        // first value of a header or null when the header is absent.
                        var rejection = NativeChatRoundRejection.Classify(status,
                            name => resp.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null);
                        // Only responses that are not round rejections are sent to the error
                        // reporter.
                        if (rejection.Kind == RoundRejectionKind.NotInFlight)
                        {
                            _ = ErrorReporter.Instance.ReportAsync("api_chat_http_error", $"HTTP {status} /api/native/chat/events", null,
                                ChatHttpFailure.ReportExtra(failure, "/api/native/chat/events", requestBytes, requestSessionId,
                                    sendRequestId, attempt, messages.Count, resp.Content.Headers.ContentType?.MediaType));
                        }

                        // A round rejection always ends the loop after the settle step, whatever
                        // Decide chose.
                        if (rejection.Kind != RoundRejectionKind.NotInFlight)
                        {
                            Logger.Info($"[WebSocketChat] 🔁 409 {rejection.Kind}（{rejection.DuplicateKind ?? "-"}{(rejection.IsReplay ? ", replay" : "")}）原轮={Trunc8(rejection.DuplicateMsg ?? "")}，"
                                        + $"改走对账 msgId={msgId.Substring(0, 8)}");
                            var inFlightHint = !string.IsNullOrWhiteSpace(detail) ? detail : "上一轮还在进行中，它的结果会自己落到这个会话里。";
                            System.Windows.Application.Current.Dispatcher.Invoke(() => ShowInFlightHint(msgId, inFlightHint));

                            // PullAnswer ends as done; every other decision ends with fatalHint set.
                            (done, fatalHint, keepUnaccepted) = await SettleRoundRejectionAsync(rejection.Kind, requestSessionId, msgId, inFlightHint, ct);
                            break;
                        }

                        // A 409 that is not classified as a round rejection, and every other 4xx,
                        // fail with a hint and are not retried. Any remaining non-success status,
                        // such as 5xx, falls through to a retry.
                        if (status == 409)
                        {
                            fatalHint = ChatHttpFailure.UserHint(failure);
                            break;
                        }
                        if (status >= 400 && status < 500)
                        {
                            fatalHint = ChatHttpFailure.UserHint(failure);
                            break;
                        }
                        shouldRetry = true;
                        lastError = new Exception($"HTTP {status}");
                    }
                    else
                    {
                        using var stream = await resp.Content.ReadAsStreamAsync();
                        // LastByteMs is set before the idle watcher starts, so idle time is
                        // counted from the arrival of the headers. The watcher's token is linked
                        // to ct and cancelled once reading ends.
                        activeStream.LastByteMs = Environment.TickCount64;
                        var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        _ = WatchIdleStreamAsync(requestSessionId, msgId, activeStream, idleCts.Token);
                        await Task.Run(() => ReadSseStreamAsync(stream, requestSessionId, msgId, activeStream, ct));
                        idleCts.Cancel();
                    }
                }
                catch (OperationCanceledException)
                {
                    // If msgId is recorded in _reconciledDoneMsgIds, the cancellation counts as a
                    // completed round. Remove also clears that entry.
                    if (_reconciledDoneMsgIds.Remove(msgId))
                    {
                        Logger.Info("[WebSocketChat] ✅ 对账收尾（服务端已完成）msgId=" + msgId.Substring(0, 8));
                        done = true;
                        break;
                    }
                    // Any other cancellation ends the round with no failure text and no retry.
                    Logger.Info("[WebSocketChat] SSE cancelled (session switch)");
                    userCancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and marks the attempt for retry.
                    Logger.Error($"[WebSocketChat] SSE 失败 attempt={attempt}", ex);
                    shouldRetry = true;
                    lastError = ex;
                }

                // A clean stream end only counts as done once the placeholder has stopped
                // streaming. A stream that closes before its final frame still goes through
                // reconciliation and retry.
                var stillStreaming = false;
                System.Windows.Application.Current.Dispatcher.Invoke(() => stillStreaming = IsAssistantStreaming(msgId));
                if (!shouldRetry && !stillStreaming)
                {
                    done = true;
                    break;
                }

                // Once a confirm card has been issued for this msgId, the round is treated as done
                // rather than resent.
                if (_msgsWithConfirmCard.Contains(msgId))
                {
                    Logger.Info("[WebSocketChat] ⛔\uFE0F 已下发确认卡，跳过自动重试 msgId=" + msgId.Substring(0, 8));
                    done = true;
                    break;
                }

                // Reconciliation needs a session id. Done and Failed end the loop, and any other
                // outcome falls through to the retry delay.
                if ((shouldRetry || stillStreaming) && !string.IsNullOrEmpty(requestSessionId))
                {
                    var (outcome, failureHint) = await ReconcileAfterDisconnectAsync(requestSessionId, msgId, activeStream.Cts.Token);
                    if (outcome == ReconcileOutcome.Done)
                    {
                        done = true;
                        break;
                    }
                    if (outcome == ReconcileOutcome.Failed)
                    {
                        fatalHint = failureHint ?? "这轮处理未能完成，请重新发送。";
                        break;
                    }
                }

                if (attempt < 3)
                {
                    // The first retry waits 2000 ms and the second waits 5000 ms. No wait
                    // follows the third attempt.
                    var delay = attempt == 1 ? 2000 : 5000;
                    Logger.Info($"[WebSocketChat] 🔁 retry attempt={attempt + 1} delay={delay}ms msgId={msgId.Substring(0, 8)}");
                    // Cancelling during the wait counts as a user cancel, so no failure is shown.
                    try
                    {
                        await Task.Delay(delay, activeStream.Cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        userCancelled = true;
                        break;
                    }
                }
            }

            if (!done && !userCancelled)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => ShowSendFailure(msgId, fatalHint, lastError));
                // This flag is set only by the PullPriorKeepUnaccepted path of
                // SettleRoundRejectionAsync.
                if (keepUnaccepted)
                    await ReloadKeepingUnacceptedAsync(requestSessionId, msgId);
            }
            else if (done)
            {
                // MarkAssistantDone does nothing if the done frame has already settled the bubble.
                // Auto-naming runs without being awaited.
                System.Windows.Application.Current.Dispatcher.Invoke(() => MarkAssistantDone(msgId));
                _ = AutoNameIfDefaultAsync();
            }

            // The folder snapshot is kept only for a completed round; cancelled and failed rounds
            // discard it.
            if (done && !userCancelled)
                FinalizeTaskSnapshot(msgId);
            else
                DiscardTaskSnapshot(msgId);
        }
        catch
        {
            // Any unexpected exception discards the snapshot and is rethrown, and the finally
            // block still unregisters the stream.
            DiscardTaskSnapshot(msgId);
            throw;
        }
        finally
        {
            // EndSendOnUi removes the registration only if it still belongs to this msgId.
            System.Windows.Application.Current.Dispatcher.Invoke(() => EndSendOnUi(sid, msgId));
        }
    }

    /// <summary>
    /// 409 回合拒绝：与服务端对账后按 <see cref="NativeChatRoundRejection.Decide"/> 定终局——
    /// 是否算完成、给用户的提示、是否保留这条未受理的消息。
    /// </summary>
    internal async Task<(bool Done, string? FatalHint, bool KeepUnaccepted)> SettleRoundRejectionAsync(
        RoundRejectionKind kind, string sessionId, string msgId, string inFlightHint, CancellationToken ct)
    {
        // Without a session id there is nothing to reconcile against, so the outcome stays Unknown
        // and the in-flight hint is shown.
        var (outcome, failureHint) = string.IsNullOrEmpty(sessionId)
            ? (ReconcileOutcome.Unknown, null)
            : await ReconcileAfterDisconnectAsync(sessionId, msgId, ct);
        // Decide maps the rejection kind and the reconcile outcome to a next step. PullAnswer
        // counts as done, and the caller then settles the bubble and reloads. ShowFailure uses the
        // reconcile hint or a default text. PullPriorKeepUnaccepted fails with a fixed hint and
        // asks the caller to reload while keeping this message. Any other step fails with the
        // in-flight hint.
        return NativeChatRoundRejection.Decide(kind, outcome) switch
        {
            RoundRejectionNext.PullAnswer => (true, null, false),
            RoundRejectionNext.ShowFailure => (false, failureHint ?? "这轮处理未能完成，请重新发送。", false),
            RoundRejectionNext.PullPriorKeepUnaccepted => (false, "上一轮已经结束，结果见上方。这条消息当时没有被受理、没有运行，需要的话请重新发送。", true),
            _ => (false, inFlightHint, false),
        };
    }

    /// <summary>发送按钮的目标：把用户消息交给原生对话通道。</summary>
    public Task SendToLocalAgentAsync(string text, List<MessageImage>? images = null) => SendMessageAsync(text, images);

    /// <summary>发送前的界面准备（UI 线程）：登记在飞流，取历史快照，放入用户消息与流式占位回复。</summary>
    private void PrepareSendOnUi(string sid, string msgId, string text, List<MessageImage> msgImages,
        ActiveStream activeStream, List<ChatMessage> historySnapshot)
    {
        // Registration happens before anything is sent, so the check at the start of
        // SendMessageAsync rejects a second send in this session until EndSendOnUi removes it.
        _activeStreams[sid] = activeStream;
        UpdateStreamingState();
        // The history is taken before this round's bubbles are added; bubbles still streaming and
        // empty ones are left out.
        historySnapshot.AddRange(Messages.Where(m => !m.IsStreaming && !string.IsNullOrEmpty(m.Text)));
        // The user bubble gets msgId + "-user" and the placeholder gets msgId itself, so
        // IndexOf(msgId) always finds the assistant bubble.
        Messages.Add(new ChatMessage { Id = msgId + "-user", Role = MessageRole.User, Text = text, Images = msgImages });
        // The per-round state is reset here: thinking steps, content blocks, queued inline cards,
        // the card character counter and the context warning.
        CurrentThinkingSteps = new List<ThinkingStep>();
        CurrentContentBlocks = new List<ContentBlock>();
        _pendingInlineCards.Clear();
        _charsSinceCardQueued = 0;
        ContextWarning = null;
        ContextWarningRaw = null;
        Messages.Add(new ChatMessage { Id = msgId, Role = MessageRole.Assistant, IsStreaming = true });
    }

    /// <summary>本轮开始时给工作文件夹拍快照（后台线程）并按 msgId 登记；本轮已收尾则直接丢弃。</summary>
    private void BeginTaskSnapshot(string msgId, string folder)
    {
        // Begin runs outside the lock, so the lock covers only the closed-set check and the
        // registration.
        var handle = ProjectSnapshotService.Shared.Begin(folder);
        lock (_taskSnapshotLock)
        {
            if (!_taskSnapshotsClosed.Contains(msgId))
            {
                _taskSnapshots[msgId] = handle;
                return;
            }
        }
        // The round ended while the snapshot was being taken, so nothing would close it any more.
        ProjectSnapshotService.Shared.Discard(handle);
    }

    /// <summary>给本轮回复追加一个步骤（UI 线程）。</summary>
    private void AddThinkingStep(string msgId, ThinkingStep step)
    {
        // A new list replaces CurrentThinkingSteps instead of being appended to, so lists handed
        // out earlier are never changed.
        CurrentThinkingSteps = new List<ThinkingStep>(CurrentThinkingSteps) { step };
        UpdateMessageThinkingSteps(msgId, CurrentThinkingSteps);
    }

    /// <summary>把 AddThinkingStep 加入的步骤收尾为完成并记下结果（UI 线程）。</summary>
    private void CompleteThinkingStep(string msgId, ThinkingStep step, string? result)
    {
        var steps = new List<ThinkingStep>(CurrentThinkingSteps);
        // Steps are matched by Id. If the step is no longer in the current list, nothing is
        // updated.
        var i = steps.FindIndex(s => s.Id == step.Id);
        if (i < 0) return;
        // The step is finalized as Completed, and the with expression then attaches the result
        // text to the returned copy.
        steps[i] = steps[i].Finalize(ThinkingStepStatus.Completed) with { ToolResult = result };
        CurrentThinkingSteps = steps;
        UpdateMessageThinkingSteps(msgId, steps);
    }

    /// <summary>取附件的字节、类型、文件名与本机路径；有工作文件夹时把来源文件拷进去。</summary>
    private (byte[] Bytes, string Mime, string FileName, string? Path) ReadAttachment(MessageImage img)
    {
        var path = img.SourcePath;
        var folder = _appState?.WorkingFolderPath;
        // The copy happens only when both the source path and the working folder exist. Otherwise
        // the original path, or null, is returned.
        if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(folder))
            path = CopyIntoWorkingFolder(path, folder);
        // Missing data becomes an empty byte array, so the upload key still gets a length of 0.
        return (img.Data ?? Array.Empty<byte>(), img.MimeType, img.FileName, path);
    }

    /// <summary>
    /// 组装多模态用户内容：图片用上传后的 URL（没传上则内联 base64），其他已上传文件用 URL，
    /// Office 文档按本机路径抽出正文内联；文字放最后。
    /// </summary>
    private static List<object> BuildUserContent(string text,
        List<(byte[] Bytes, string Mime, string FileName, string? Path)> attachments,
        Dictionary<string, string> uploadedUrls, HashSet<string> inlineDocMimes)
    {
        var blocks = new List<object>();
        foreach (var (bytes, mime, fileName, path) in attachments)
        {
            // An Office file without a local path, or whose extraction fails or yields no text,
            // adds no block at all.
            if (inlineDocMimes.Contains(mime))
            {
                // Office documents are not uploaded: their text goes inline when the file is on
                // this machine and can be read.
                if (string.IsNullOrEmpty(path)) continue;
                var doc = FilePreviewContent.Load(path);
                if (doc.Ok && doc.Text.Length > 0)
                    blocks.Add(new { type = "text", text = $"## 附件：{fileName}\n{doc.Text}" });
                continue;
            }
            // url stays null when the upload failed or was skipped.
            uploadedUrls.TryGetValue(UploadKey(fileName, mime, bytes.Length), out var url);
            // Images fall back to inline base64 when they have no URL. Other files without a URL
            // are left out. For example, a PNG whose upload failed still reaches the model, but a
            // PDF in the same state does not.
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                blocks.Add(new
                {
                    type = "image",
                    source = url != null
                        ? (object)new { type = "url", url }
                        : new { type = "base64", media_type = mime, data = Convert.ToBase64String(bytes) }
                });
            else if (url != null)
                blocks.Add(new { type = "document", source = new { type = "url", url }, title = fileName });
        }
        // Text always comes after every attachment block, and empty text adds no block.
        if (!string.IsNullOrEmpty(text)) blocks.Add(new { type = "text", text });
        return blocks;
    }

    /// <summary>本轮要带上的页面上下文：当前会话绑定的 Office 编辑器状态（UI 线程；取不到为 null）。</summary>
    private async Task<string?> CollectPageContextAsync(string sessionId)
    {
        // Without a session there is no editor to ask. Any exception from the registry is logged
        // and also yields null.
        if (string.IsNullOrEmpty(sessionId)) return null;
        try
        {
            return await OfficeEditorRegistry.ContextAsync(sessionId);
        }
        catch (Exception ex)
        {
            Logger.Warn("[WebSocketChat] 编辑器上下文读取失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>聊天请求（/api/native/chat/events）的身份头：设备 token、平台、客户端身份与租户。</summary>
    internal static void ApplyChatHeaders(HttpRequestMessage request, string? token, ConfigManager config)
    {
        // The token and tenant headers are added only when non-empty; for example, token abc gives
        // "Bearer abc". TryAddWithoutValidation skips header value validation.
        if (!string.IsNullOrEmpty(token))
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        request.Headers.TryAddWithoutValidation("X-Client-OS", "windows");
        ClientIdentityHeaders.Apply(request, config.DeviceId);
        var tenantCode = config.TenantCode;
        if (!string.IsNullOrEmpty(tenantCode))
            request.Headers.TryAddWithoutValidation("User-Tenant-Code", tenantCode);
    }

    /// <summary>SSE 响应体的 "data: " 帧，逐帧解析；不是 JSON 的帧给 null。onLine 在每行到达时调用（空闲计时）。</summary>
    internal static async IAsyncEnumerable<JsonElement?> ReadSseFramesAsync(Stream stream,
        [EnumeratorCancellation] CancellationToken ct, Action? onLine = null)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // ReadLineAsync returns null at end of stream, which ends the loop.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // onLine runs for every line, including blank and non-data lines, so any traffic
            // resets the idle timer.
            onLine?.Invoke();
            // Only lines that start with exactly "data: ", with the space, are frames.
            // Substring(6) strips that prefix.
            if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
            JsonElement? frame;
            try
            {
                using var doc = JsonDocument.Parse(line.Substring(6));
                // Clone copies the element so it stays valid after the JsonDocument is disposed at
                // the end of the block.
                frame = doc.RootElement.Clone();
            }
            catch (JsonException) { frame = null; }
            // A null frame tells the caller that the line was not valid JSON.
            yield return frame;
        }
    }

    /// <summary>
    /// 读 SSE 响应体：每一帧进批，隔 SseFlushIntervalMs 交 UI 线程一次，
    /// 流正常结束时同步冲掉余下的帧；不是 JSON 的帧跳过并计数。
    /// </summary>
    private async Task ReadSseStreamAsync(Stream stream, string sessionId, string msgId, ActiveStream active, CancellationToken ct)
    {
        // Each line read refreshes LastByteMs, which the idle watcher compares against.
        await foreach (var frame in ReadSseFramesAsync(stream, ct, () => active.LastByteMs = Environment.TickCount64))
        {
            if (frame is not { } json)
            {
                active.DroppedFrames++;
                continue;
            }
            active.Batch.Add(json);
            // Frames are flushed once SseFlushIntervalMs has passed since LastFlushMs, so frames
            // arriving closer together are delivered in one batch.
            if (Environment.TickCount64 - active.LastFlushMs >= SseFlushIntervalMs)
                FlushSseBatchBlocking(msgId, active, sessionId);
        }
        // The final flush is blocking, so every frame has been applied before the method returns.
        // This happens only when the stream ends without an exception.
        FlushSseBatchBlocking(msgId, active, sessionId, blocking: true);
        if (active.DroppedFrames > 0)
            Logger.Warn($"[WebSocketChat] SSE 跳过 {active.DroppedFrames} 个非 JSON 帧 msgId={Trunc8(msgId)}");
    }

    /// <summary>把一批 SSE 帧按序落到气泡（UI 线程）。</summary>
    internal void ApplySseBatch(string msgId, List<JsonElement> frames)
    {
        // Frames are applied in arrival order, because later events build on earlier ones.
        foreach (var json in frames) ApplyEvent(json, msgId);
    }

    private bool IsAssistantStreaming(string msgId)
    {
        // A missing bubble counts as not streaming.
        var i = IndexOf(msgId);
        return i >= 0 && Messages[i].IsStreaming;
    }

    /// <summary>
    /// 本轮按完成收尾（UI 线程）。done 帧已落时无事可做；对账判定服务端已完成时占位仍在流式，
    /// 收尾后从服务端拉取这一轮的结果。
    /// </summary>
    private void MarkAssistantDone(string msgId)
    {
        // This is a no-op when the done frame has already ended streaming. Otherwise the bubble is
        // settled as Completed and the current session's messages are reloaded.
        if (!IsAssistantStreaming(msgId)) return;
        SettleStreamEnd(msgId, ThinkingStepStatus.Completed, "reconciled_done");
        var sid = CurrentSessionId;
        if (sid != null && ConversationService != null)
            _ = ConversationService.ReloadCurrentMessagesAsync(sid);
    }

    /// <summary>409 回合进行中：占位回复先显示提示，等对账定终局（UI 线程）。</summary>
    private void ShowInFlightHint(string msgId, string hint)
    {
        var i = IndexOf(msgId);
        // Only the text changes; the bubble stays streaming until the rejection is settled.
        if (i >= 0) Messages[i] = Messages[i] with { Text = hint };
    }

    /// <summary>发送最终失败（UI 线程）：占位回复收尾为失败并显示原因；已流出的正文保留，原因接在后面。</summary>
    private void ShowSendFailure(string msgId, string? fatalHint, Exception? lastError)
    {
        // When there is no hint, the network message is used. lastError is only logged and never
        // shown to the user.
        var hint = fatalHint ?? "发送失败，请检查网络后重试。";
        if (lastError != null)
            Logger.Warn($"[WebSocketChat] 发送失败 msgId={Trunc8(msgId)}：{lastError.Message}");
        // With no content blocks the hint replaces the text. Otherwise it is appended, so "Part A"
        // with hint X becomes "Part A\n\n⚠️ X".
        SettleStreamEnd(msgId, ThinkingStepStatus.Failed, "send_failure", m => m with
        {
            Text = m.ContentBlocks.Count == 0 ? hint : m.Text + "\n\n⚠️ " + hint,
            TerminalStatus = "error"
        });
    }

    /// <summary>附件被存储配额拦下、本条未发出（UI 线程）：占位回复改成配额提示，结束本次发送。</summary>
    private void ShowUploadQuotaBlocked(string msgId, string quotaMessage)
    {
        SettleStreamEnd(msgId, ThinkingStepStatus.Failed, "upload_quota", m => m with { Text = quotaMessage });
        // The session is found by scanning registrations for this msgId; with no match, Key is
        // null and EndSendOnUi is skipped.
        var sid = _activeStreams.FirstOrDefault(kv => kv.Value.MsgId == msgId).Key;
        if (sid != null) EndSendOnUi(sid, msgId);
    }

    /// <summary>本次发送收尾（UI 线程）：撤下这条的在飞流登记，再收尾仍挂着的孤儿气泡。</summary>
    private void EndSendOnUi(string sid, string msgId)
    {
        // A newer send in the same session keeps its registration.
        if (_activeStreams.TryGetValue(sid, out var stream) && stream.MsgId == msgId)
        {
            // The background thinking steps of the session are dropped together with the
            // registration.
            _activeStreams.Remove(sid);
            _bgThinkingSteps.Remove(sid);
        }
        // Orphan settling and the streaming-state refresh run even when the registration belonged
        // to a newer send.
        SettleOrphanStreams("send_end");
        UpdateStreamingState();
    }
}
