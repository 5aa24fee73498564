/*
 * Turns the JSON frames of a streaming chat reply into updates of the message list and of the
 * service's session state. ApplyEvent first handles session-level frames (action cards, parameter
 * panels, model fallback). For a message that IndexOf can still find, it then dispatches on the
 * frame type. Text chunks and tool calls build CurrentContentBlocks and CurrentThinkingSteps, and
 * each update writes fresh copies of both lists back into the message record. Tool cards that
 * follow text wait in _pendingInlineCards until the text reaches a boundary, and done or error
 * frames settle everything into a terminal state. The action-card fields, _pendingActionCard and
 * _actionCardSessionId, are shared by the card handler and by the repropose, dismiss and cancel
 * methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

public partial class WebSocketChatService : INotifyPropertyChanged
{
    /// <summary>
    /// Handles one parsed frame for the reply bubble msgId. For session-level frames, a null
    /// sessionId falls back to CurrentSessionId. A frame without a type field is ignored. Once the
    /// msgId check below passes, every frame ends at EnforceIdleInvariant after the switch,
    /// including types the switch does not list.
    /// </summary>
    private void ApplyEvent(JsonElement json, string msgId, string? sessionId = null)
    {
        if (!json.TryGetProperty("type", out var typeProp)) return;
        string type = typeProp.GetString() ?? "";

        // action_card 是会话级"建议操作"事件（非流式气泡增量），不依赖 msgId；
        // sessionId 即发给 Chat() 的会话 id（ConversationService.ActiveConversationId 的值）
        if (type == "action_card")
        {
            // The msgId is passed along so that a card with a confirm action can be tied to the
            // bubble it arrived with.
            HandleActionCardEvent(json, sessionId ?? CurrentSessionId, msgId);
            return;
        }

        // param_panel：AI 向用户追问时发出的结构化"参数卡片"请求。仍是会话级事件，
        // 不依赖 msgId——派发给 MainWindow 弹框，用户填完后由 MainWindow 走
        // scene-dispatch 直连（≡ 场景大厅执行器），不调 /chat。
        if (type == "param_panel")
        {
            HandleParamPanelEvent(json, sessionId ?? CurrentSessionId);
            return;
        }

        /// 模型四控制：bad_request 已切回会话模型，派发气泡
        if (type == "model_fallback")
        {
            // An absent or empty message field falls back to the built-in default warning text.
            string fbMsg = json.TryGetProperty("message", out var fbP) && fbP.GetString() is { Length: > 0 } fbText
                ? fbText
                : "原模型已不可用，已切回默认模型";
            string? fbSess = sessionId ?? CurrentSessionId;
            // With no session id at all, the local model override is left as it is, but the
            // warning bubble still shows for 4000 ms.
            if (fbSess != null)
                ConversationService?.ClearSessionModelLocal(fbSess);
            _appState?.ShowBubble(fbMsg, BubbleType.Warning, 4000);
            return;
        }

        // Frames whose msgId IndexOf cannot find are dropped here, before any shared block or step
        // state is touched; this return also skips EnforceIdleInvariant.
        if (IndexOf(msgId) < 0) return;

        switch (type)
        {
            case "chunk":
                string chunk = json.TryGetProperty("content", out var c) ? (c.GetString() ?? "") : "";
                int ci = IndexOf(msgId);
                if (ci >= 0)
                {
                    // 累积到当前文字块（无文字块则新开一个）。
                    // 文字与工具交错的顺序被忠实记录——这是块渲染能区分"前言/操作/总结"的前提。
                    if (CurrentContentBlocks.Count > 0 && CurrentContentBlocks[^1].Type == ContentBlockType.Text)
                        CurrentContentBlocks[^1].Text += chunk;
                    else
                        CurrentContentBlocks.Add(new ContentBlock { Type = ContentBlockType.Text, Text = chunk });

                    // 待插入的工具卡：正文落到块边界，或自入队起累计满 48 字，即插入
                    if (_pendingInlineCards.Count > 0)
                    {
                        // The counter was reset when the first card was queued, so it measures
                        // text received since then. For example, chunks of 20 and 30 characters
                        // bring it to 50 and flush the queue even if no boundary character
                        // arrived.
                        _charsSinceCardQueued += chunk.Length;
                        // Only the last character of the latest text block decides a boundary, so
                        // a boundary character in the middle of a chunk does not count.
                        var lastText = CurrentContentBlocks.FindLast(b => b.Type == ContentBlockType.Text)?.Text ?? "";
                        if ((lastText.Length > 0 && InlineCardBoundaryChars.Contains(lastText[^1])) || _charsSinceCardQueued >= 48)
                            FlushPendingInlineCards();
                    }
                    // Text keeps the raw concatenation, while ContentBlocks gets a new list copy,
                    // so the record placed in Messages never shares the working list that later
                    // frames keep changing.
                    Messages[ci] = Messages[ci] with
                    {
                        Text = Messages[ci].Text + chunk,
                        ContentBlocks = new List<ContentBlock>(CurrentContentBlocks)
                    };
                }
                break;

            case "done":
                int di = IndexOf(msgId);
                if (di >= 0)
                {
                    // Queued cards are flushed first so that they land in the final block list
                    // instead of being left in the queue.
                    FlushPendingInlineCards();
                    string full = Messages[di].Text;
                    // An empty reply is replaced by a fixed notice, so a finished bubble never
                    // shows as blank.
                    if (string.IsNullOrEmpty(full)) full = "服务无响应，请稍后重试";
                    // 归一终止状态从 done 帧派生（唯一权威）
                    string doneStatus = json.TryGetProperty("status", out var stP) ? stP.GetString() ?? "" : "";
                    // A missing or empty status counts as a normal finish; any other value makes
                    // the steps settle as Failed instead of Completed.
                    if (string.IsNullOrEmpty(doneStatus)) doneStatus = "done";
                    bool isDone = doneStatus == "done";
                    // 非正常终态留日志：用户反馈"不完整"时这是唯一的判定依据
                    if (!isDone)
                    {
                        string reason = json.TryGetProperty("break_reason", out var rP) ? rP.GetString() ?? "" : "";
                        // break_reason is appended to the log line only when the frame carries a
                        // non-empty one.
                        Logger.Warn($"[WebSocketChat] 本轮以 status={doneStatus} 收尾{(reason.Length > 0 ? $"，break_reason={reason}" : "")}");
                    }

                    // 流式结束 → 每个子 step 独立落终态（仅正常收尾视为全部完成）
                    var streamEndStatus = isDone ? ThinkingStepStatus.Completed : ThinkingStepStatus.Failed;
                    // Shared assembly state is settled only when AssemblyOwnedBy confirms that
                    // this message holds it, and the settled duration is stamped at the same time.
                    if (AssemblyOwnedBy(msgId)) SettleAssemblyState(streamEndStatus, stampDuration: true);
                    // When the working lists are empty, the message's own steps and blocks are
                    // kept, so a done frame never wipes lists already stored on the message.
                    var steps = CurrentThinkingSteps.Count > 0 ? CurrentThinkingSteps : Messages[di].ThinkingSteps;
                    // 块集合也要随 done 一次性写回，深色操作磁贴区才能显示
                    var blocks = CurrentContentBlocks.Count > 0 ? CurrentContentBlocks : Messages[di].ContentBlocks;

                    // done 时落 ElapsedSeconds（按墙钟计算）
                    // 时长持久化：若已落了墙钟值，沿用。
                    double elapsed = Messages[di].ElapsedSeconds ??
                                     Math.Max(0.0, (DateTime.Now - Messages[di].Timestamp).TotalSeconds);
                    // Model takes the id the conversation service reports for the session and
                    // otherwise keeps the message's previous value. The elapsed value above
                    // prefers a stored ElapsedSeconds; without one, a message stamped 12.5 s ago
                    // gets 12.5, and Math.Max turns a negative wall-clock gap into 0.
                    var doneMsg = Messages[di] with
                    {
                        Text = full,
                        TerminalStatus = string.IsNullOrEmpty(doneStatus) ? "done" : doneStatus,
                        ThinkingSteps = new List<ThinkingStep>(steps),
                        ContentBlocks = new List<ContentBlock>(blocks),
                        ElapsedSeconds = elapsed,
                        Model = ConversationService?.EffectiveModelId(CurrentSessionId) is { Length: > 0 } doneModel
                            ? doneModel
                            : Messages[di].Model
                    };
                    // 流式 done 固化 msg_id
                    if (json.TryGetProperty("msg_id", out var doneMid) &&
                        doneMid.GetString() is { Length: > 0 } doneMidStr)
                        doneMsg.ServerMsgId = doneMidStr;
                    // EndStreaming receives the same status as the assembly settle above, so the
                    // bubble and its steps agree on Completed or Failed.
                    Messages[di] = StepSettling.EndStreaming(doneMsg, streamEndStatus, true);

                    // 通知订阅方本轮回复已完成
                    try { ReplyCompleted?.Invoke(Messages[di]); }
                    catch (Exception ex) { Logger.Warn($"[WebSocketChat] ReplyCompleted 订阅方异常: {ex.Message}"); }
                }
                // These two calls run whenever a done frame reaches this case, after the final
                // record has been written and subscribers have been notified.
                AutoNameIfDefaultAsync();
                UpdateConversationLastMessage();

                // 流式结束后 fire-and-forget 拉余额+积分
                if (_appState != null)
                {
                    // The usage fetch needs the user's union id; without one, the points balance
                    // is left untouched.
                    string? balanceUid = _config.UserUnionId;
                    if (!string.IsNullOrEmpty(balanceUid))
                    {
                        // The task is not awaited, so frame handling continues at once; a null
                        // summary leaves PointsBalance unchanged.
                        _ = Task.Run(async () =>
                        {
                            var summary = await _serverlessApi.FetchUsageSummaryAsync(balanceUid);
                            if (summary != null)
                            {
                                _appState.PointsBalance = summary.TotalPoints;
                            }
                        });
                    }
                }
                break;

            case "error":
                // A missing or null content field becomes the default failure text.
                string err = json.TryGetProperty("content", out var e) ? (e.GetString() ?? "处理失败") : "处理失败";
                // Flushing before the error text is added keeps any queued tool cards ahead of the
                // error in block order.
                FlushPendingInlineCards();
                int ei = IndexOf(msgId);
                if (ei >= 0)
                {
                    // The blank-line separator is added only when blocks already exist, so a
                    // bubble with no blocks gets just the warning sign and the message.
                    string errSegment = (CurrentContentBlocks.Count > 0 || Messages[ei].ContentBlocks.Count > 0 ? "\n\n" : "") + "⚠️ " + err;
                    if (CurrentContentBlocks.Count > 0 && CurrentContentBlocks[^1].Type == ContentBlockType.Text)
                        CurrentContentBlocks[^1].Text += errSegment;
                    else
                        CurrentContentBlocks.Add(new ContentBlock { Type = ContentBlockType.Text, Text = errSegment });

                    // error 帧的清理语义仍是“清当前消息的
                    // tool_status 块”；这里收为统一 StepSettling 入口，语义归 StepSettling。
                    string errText = Messages[ei].Text + errSegment;
                    // The block list is copied here, so the update built in the lambda uses the
                    // blocks as they stand after the error text was added.
                    var errBlocks = new List<ContentBlock>(CurrentContentBlocks);
                    // 顺序契约：error 路径终态是 Failed 且恒发游标，与 done 路径必须同构
                    // （EndStreaming 前先落 Failed）；否则 took-by-agent 误判窗口放大
                    SettleStreamEnd(msgId, ThinkingStepStatus.Failed, "error_frame", m => m with
                    {
                        Text = errText,
                        ContentBlocks = StepSettling.SettleRunning(errBlocks, ThinkingStepStatus.Failed, true)
                    });
                }
                // The 5000 ms error bubble is shown whether or not the message update above ran.
                _appState?.ShowBubble($"服务端异常：{err}", BubbleType.Error, 5000);
                break;

            case "status":
                // status 帧改写本工具步骤的进度文案（"已读取约 34 行…" 等），
                // 实现 «读取中工具卡实时显示进度文案» 的服务端进度回灌。
                // 帧格式契约（与服务端 _emit_tool_progress 对齐）：{type:"status", tool_id, text}。
                string stToolId = json.TryGetProperty("tool_id", out var stIdP) ? stIdP.GetString() ?? "" : "";
                string stText = json.TryGetProperty("text", out var stTextP) ? stTextP.GetString() ?? "" : "";
                // A frame that lacks either field changes nothing.
                if (string.IsNullOrEmpty(stToolId) || string.IsNullOrEmpty(stText)) break;

                // 1) 气泡"工作过程"面板：按 ToolId 定位本轮最后一个同名步骤（美化 progress_text 对真实工具恒存在，不依赖旧快照形状）
                int stIdx = CurrentThinkingSteps.FindLastIndex(s => s.Type == ThinkingStepType.ToolCall && s.ToolId == stToolId);
                // Progress for a tool id that has no ToolCall step yet is ignored; a status frame
                // never creates a step.
                if (stIdx < 0) break;
                // The patched record goes into a new step list and also onto the matching card, so
                // the work panel and the tile area show the same progress text.
                var stPatched = CurrentThinkingSteps[stIdx] with { ProgressText = stText };
                var stSteps = new List<ThinkingStep>(CurrentThinkingSteps);
                stSteps[stIdx] = stPatched;
                CurrentThinkingSteps = stSteps;

                // 2) 深色操作磁贴区：与 tool_result 同款，深复制后整段回写
                //    （原地赋属性会让 ContentBlocks 集合不触发 Messages 替换，磁贴区不刷新）
                int stBlk = CurrentContentBlocks.FindLastIndex(b => b.ToolStep?.ToolId == stToolId);
                // The pending queue is searched only when no block matches. A frame whose card is
                // in neither place still rewrites the message with the updated steps.
                if (stBlk >= 0)
                    CurrentContentBlocks[stBlk].ToolStep = stPatched;
                else
                {
                    // 流式中：卡片块还在 _pendingInlineCards 队列里
                    int stQIdx = _pendingInlineCards.FindLastIndex(b => b.ToolStep?.ToolId == stToolId);
                    if (stQIdx >= 0) _pendingInlineCards[stQIdx].ToolStep = stPatched;
                }
                int stMi = IndexOf(msgId);
                if (stMi >= 0)
                    Messages[stMi] = Messages[stMi] with
                    {
                        ThinkingSteps = new List<ThinkingStep>(CurrentThinkingSteps),
                        ContentBlocks = new List<ContentBlock>(CurrentContentBlocks)
                    };
                break;

            case "tool_call_start":  // 起始桩事件，尽早登记工具步骤（解决工具执行早期无"进度文案"问题）；后续完整 tool_call 到达则覆盖
            case "tool_call":
                // 用 sessionId+msgId 双重校验确认步骤归属本会话本消息
                // ApplyEvent 已做 msgId 校验，还需确认 CurrentThinkingSteps 属于正确的 sessionId
                // （CurrentThinkingSteps 按需在 Chat() 开始时 clear，跨消息安全）
                string tcToolId = json.TryGetProperty("tool_id", out var tcIdP) ? tcIdP.GetString() ?? "" : "";
                string tcName = json.TryGetProperty("tool_name", out var tcNameP) ? tcNameP.GetString() ?? "" : "";
                // tool_input keeps its raw JSON text, and a missing field becomes an empty object.
                // An eta_seconds of 0 or less, or one that is not an integer, counts as absent.
                string tcInput = json.TryGetProperty("tool_input", out var tcInputP) ? tcInputP.GetRawText() : "{}";
                // 预估耗时：服务端定的、算好剩余量的秒数——前端计数器直读
                int? tcEta = json.TryGetProperty("eta_seconds", out var etaP) && etaP.TryGetInt32(out int etaSec) && etaSec > 0
                    ? etaSec : null;

                // An empty tool id never goes through the patch path, so a frame without an id
                // always appends a new step and card.
                if (!string.IsNullOrEmpty(tcToolId))
                {
                    // start 占位 → 完整 call 的 tool_input
                    // 覆盖必须进行，否则 tool_result 的 display_summary 会读到 '{}' 导致"耗时/结果空白"
                    int existIdx = CurrentThinkingSteps.FindLastIndex(s =>
                        s.Type == ThinkingStepType.ToolCall && s.ToolId == tcToolId);
                    // Typical sequence: tool_call_start registers id x with only an ETA, then the
                    // full tool_call for x fills in the name and input here. Fields missing from
                    // the later frame keep their earlier values.
                    if (existIdx >= 0)
                    {
                        var existing = CurrentThinkingSteps[existIdx];
                        var patched = existing with
                        {
                            // 首帧（tool_call_start）只带 tool_id/eta，tool_name/tool_input 为空——
                            // 维持口径 A（隐藏 ToolName=='' 的卡）的前提下按已有值回退，避免补齐事件误折回小字
                            ToolName = string.IsNullOrEmpty(tcName) ? existing.ToolName : tcName,
                            ToolInput = IsEmptyToolInput(tcInput) ? existing.ToolInput : tcInput,
                            EtaSeconds = tcEta ?? existing.EtaSeconds
                        };
                        var existSteps = new List<ThinkingStep>(CurrentThinkingSteps);
                        existSteps[existIdx] = patched;
                        CurrentThinkingSteps = existSteps;
                        // 同步覆盖 ContentBlocks 里对应 Tool 块的 ToolStep，
                        // 避免 bubble.ToolStep 空时 T-TRACE 数字列因 DataContext=null 而空白。
                        int blkIdxEx = CurrentContentBlocks.FindLastIndex(b =>
                            b.ToolStep?.ToolId == tcToolId);
                        // The same patched record is placed on the block or the queued card, so
                        // the card reads the same name and input as the step.
                        if (blkIdxEx >= 0)
                            CurrentContentBlocks[blkIdxEx].ToolStep = patched;
                        else
                        {
                            // 响应快时 tool_call 成块前就到 → 队列里也找一遍
                            int qIdx = _pendingInlineCards.FindLastIndex(b =>
                                b.ToolStep?.ToolId == tcToolId);
                            if (qIdx >= 0) _pendingInlineCards[qIdx].ToolStep = patched;
                        }
                        int bubbleIdxEx = IndexOf(msgId);
                        if (bubbleIdxEx >= 0)
                            Messages[bubbleIdxEx] = Messages[bubbleIdxEx] with
                            {
                                ThinkingSteps = new List<ThinkingStep>(CurrentThinkingSteps),
                                ContentBlocks = new List<ContentBlock>(CurrentContentBlocks)
                            };
                        // This break skips the append below, so a repeated frame for a known id
                        // never creates a second step or card.
                        break;
                    }
                }

                // A new step starts as Running; tool_result is the frame that moves it to
                // Completed.
                var step = new ThinkingStep
                {
                    Type = ThinkingStepType.ToolCall,
                    ToolId = tcToolId,
                    ToolName = tcName,
                    ToolInput = tcInput,  // 存储 tool_input 供 TryFlushTrace 使用
                    EtaSeconds = tcEta,
                    Status = ThinkingStepStatus.Running
                };
                // 气泡 capsule：始终增量追加（状态展示需要看到历史）
                var callSteps = new List<ThinkingStep>(CurrentThinkingSteps) { step };
                CurrentThinkingSteps = callSteps;

                // 深色操作磁贴区内联显示——文字块之后追加一个 Type=Tool 的 ContentBlock
                // （"工具卡显示在思考后缀钩执行工具前半段文字出来"：顺序契约，工具块插在文字块之后）
                var toolBlock = new ContentBlock { Type = ContentBlockType.Tool, ToolStep = step };
                // 工具卡内联插入：最后一块是文字时入待插入队列，
                // 等正文到块边界再插入；否则直接追加
                if (CurrentContentBlocks.Count > 0 && CurrentContentBlocks[^1].Type == ContentBlockType.Text)
                {
                    // The counter resets only when the queue was empty, so with several cards
                    // queued, the 48-character count still runs from the first one.
                    if (_pendingInlineCards.Count == 0) _charsSinceCardQueued = 0;
                    _pendingInlineCards.Add(toolBlock);
                }
                else
                    CurrentContentBlocks.Add(toolBlock);

                // 立即把工具块整段替换到 bubble.ContentBlocks，前端能看到"输出文字 → 工具卡 → 输出文字"交替
                int mi = IndexOf(msgId);
                // The message record gets copies of both working lists, so the new card appears
                // right away when it was appended directly.
                if (mi >= 0)
                    Messages[mi] = Messages[mi] with
                    {
                        ThinkingSteps = new List<ThinkingStep>(CurrentThinkingSteps),
                        ContentBlocks = new List<ContentBlock>(CurrentContentBlocks)
                    };
                break;

            case "tool_result":
                // 归属校验——确保 tool_use_id 在 CurrentThinkingSteps 里存在
                OfficeEditorRegistry.RefreshExternalFiles(CurrentSessionId);
                // These reads run after RefreshExternalFiles has been called for the current
                // session, which happens for every tool_result frame that passes the msgId check.
                string trUseId = json.TryGetProperty("tool_use_id", out var trIdP) ? trIdP.GetString() ?? "" : "";
                string trContent = json.TryGetProperty("content", out var trContP) ? trContP.GetString() ?? "" : "";

                // Keeps the first 3000 characters and notes the full size in UTF-8 kilobytes. For
                // example, 5000 ASCII characters give 5000 / 1024 = 4 KB, while 5000 CJK
                // characters take 3 bytes each, giving 15000 / 1024 = 14 KB.
                if (trContent.Length > 3000)
                {
                    int kb = System.Text.Encoding.UTF8.GetByteCount(trContent) / 1024;
                    trContent = trContent[..3000] + $"\n…[结果已截断，原始大小约 {kb} KB]";
                }

                // Matching is on ToolId alone. When nothing matches, the steps are copied
                // unchanged and the message is still rewritten below.
                int ti = CurrentThinkingSteps.FindLastIndex(s => s.ToolId == trUseId);
                var nextSteps = new List<ThinkingStep>(CurrentThinkingSteps);
                if (ti >= 0)
                {
                    string? trSummary = json.TryGetProperty("display_summary", out var trSumP) && trSumP.ValueKind == JsonValueKind.String
                        ? trSumP.GetString()
                        : null;
                    // The step is finalized as Completed before the result is attached, and a
                    // blank or non-string display_summary keeps the summary the step already had.
                    nextSteps[ti] = nextSteps[ti].Finalize(ThinkingStepStatus.Completed, true) with
                    {
                        ToolResult = trContent,
                        DisplaySummary = string.IsNullOrWhiteSpace(trSummary) ? nextSteps[ti].DisplaySummary : trSummary
                    };
                }
                CurrentThinkingSteps = nextSteps;

                // 从后往前找对应 Type=Tool 且 ToolStep.ToolId 匹配的块，替换其 ToolStep
                if (ti >= 0)
                {
                    // Only the first match from the end is updated, and the pending queue is
                    // searched only when no block matched.
                    bool replaced = false;
                    for (int bi = CurrentContentBlocks.Count - 1; bi >= 0; bi--)
                    {
                        if (CurrentContentBlocks[bi].Type == ContentBlockType.Tool &&
                            CurrentContentBlocks[bi].ToolStep?.ToolId == trUseId)
                        {
                            CurrentContentBlocks[bi].ToolStep = nextSteps[ti];
                            replaced = true;
                            break;
                        }
                    }
                    // 流式中这张卡还在 _pendingInlineCards（由 tool_call 塞进去），CurrentContentBlocks 里还没它
                    if (!replaced)
                    {
                        for (int bi = _pendingInlineCards.Count - 1; bi >= 0; bi--)
                        {
                            if (_pendingInlineCards[bi].Type == ContentBlockType.Tool &&
                                _pendingInlineCards[bi].ToolStep?.ToolId == trUseId)
                            {
                                _pendingInlineCards[bi].ToolStep = nextSteps[ti];
                                break;
                            }
                        }
                    }
                }

                // Both lists are copied into the message record so that the finished card shows
                // its result.
                int tmi = IndexOf(msgId);
                if (tmi >= 0)
                    Messages[tmi] = Messages[tmi] with
                    {
                        ThinkingSteps = new List<ThinkingStep>(CurrentThinkingSteps),
                        ContentBlocks = new List<ContentBlock>(CurrentContentBlocks)
                    };
                break;

            case "image":
                string imgData = json.TryGetProperty("image_data", out var imgP) ? imgP.GetString() ?? "" : "";
                // A missing media_type defaults to image/png.
                string mimeType = json.TryGetProperty("media_type", out var mimeP) ? mimeP.GetString() ?? "image/png" : "image/png";
                // 附件以 OSS URL 透传、由前端拉取解码——
                // 服务端点评配图/播报业务图必须走这条链路（base64 仅播报业务图走，≤1MB）。
                string? ossUrl = json.TryGetProperty("oss_url", out var ossP) && ossP.GetString() is { Length: > 0 } ossStr
                    ? ossStr
                    : null;
                // 服务端嵌入图片随表格片段派发锚点（base64 帧答到 anchor）
                var imgAnchor = AIAssistantClient.Helpers.ChatTableImages.ParseAnchor(json);

                // Inline base64 takes priority; the URL path is used only when no base64 arrived,
                // and a frame with neither adds no image.
                if (!string.IsNullOrEmpty(imgData))
                {
                    try
                    {
                        // A malformed base64 string throws FormatException, which the empty catch
                        // drops, so no image is added for that frame.
                        byte[] imageBytes = Convert.FromBase64String(imgData);
                        var imageInfo = new MessageImage(imageBytes, mimeType, "图片", null, ossUrl, null, null, null, imgAnchor);
                        int imgIdx = IndexOf(msgId);
                        if (imgIdx >= 0)
                        {
                            var imgMsg = Messages[imgIdx];
                            var imgs = new List<MessageImage>(imgMsg.Images) { imageInfo };
                            Messages[imgIdx] = imgMsg with { Images = imgs };
                            Logger.Info($"[WS] image received mimeType={mimeType} size={imageBytes.Length}");
                        }
                    }
                    catch { }
                }
                else if (ossUrl != null)
                {
                    // base64 未随帧到达：后台按 URL 拉取 → 成功就把 URL 换成内存图
                    string targetMsgId = msgId;
                    // Copying into locals lets the background task capture fixed values for the
                    // message id, MIME type, URL and anchor.
                    string mime = mimeType, url = ossUrl;
                    var anchor = imgAnchor;
                    // The placeholder the download below replaces, matched by this URL.
                    int phIdx = IndexOf(msgId);
                    // The placeholder carries the URL as its source, so both callbacks below can
                    // find the same entry again.
                    if (phIdx >= 0)
                        Messages[phIdx] = Messages[phIdx] with { Images = new List<MessageImage>(Messages[phIdx].Images)
                            { new MessageImage(null, mime, "正在生成图片…", null, url, null, null, null, anchor) } };
                    // The download runs off the UI thread. Every change to Messages goes back
                    // through Dispatcher.Invoke, and each callback looks the message up again
                    // because it may have been removed in the meantime.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            byte[]? dl = await _serverlessApi.FetchBinaryAsync(url);
                            if (dl == null || dl.Length == 0)
                            {
                                // 图失败（OSS 过期/网络）：占位如实收口成下载失败——
                                // 否则会永远显示"正在生成图片…"
                                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                                {
                                    var idx2 = IndexOf(targetMsgId);
                                    if (idx2 < 0) return;
                                    var m2 = Messages[idx2];
                                    var imgs2 = new List<MessageImage>(m2.Images);
                                    int ph2 = imgs2.FindIndex(im => im.SourceUrl == url);
                                    if (ph2 < 0) return;
                                    // The failed entry gets a null URL, so later lookups for the
                                    // same URL no longer match it.
                                    imgs2[ph2] = new MessageImage(null, mime, "图片（下载失败）", null, null, null, null, null, anchor);
                                    Messages[idx2] = m2 with { Images = imgs2 };
                                });
                                return;
                            }
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                var idx2 = IndexOf(targetMsgId);
                                if (idx2 < 0) return;
                                var m2 = Messages[idx2];
                                var imgs2 = new List<MessageImage>(m2.Images);
                                // 换掉对应占位（按 URL 匹配）：同消息多图时顺序 FirstOrDefault 会
                                // 错位到别的占位上
                                int ph = imgs2.FindIndex(im => im.SourceUrl == url);
                                // On success, the placeholder becomes an in-memory image. If the
                                // placeholder is gone, the message is rewritten with its images
                                // unchanged.
                                if (ph >= 0)
                                    imgs2[ph] = new MessageImage(dl, mime, "图片", null, null, null, null, null, anchor);
                                Messages[idx2] = m2 with { Images = imgs2 };
                            });
                        }
                        catch { }
                    });
                }
                break;

            case "context_warning":
                // 后端：对话历史接近模型上下文 70% 阈值，提示用户精简
                string? warn = json.TryGetProperty("content", out var warnP) ? warnP.GetString() : null;
                // ContextWarning takes the server text, which is null when content is absent, and
                // the raw form is cleared.
                ContextWarning = warn;
                ContextWarningRaw = null;
                break;

            case "usage":
                // Token 用量（供 T-TOKEN-DISPLAY 使用）；缓存命中 token 也要计入（有缓存时 input_tokens 会大幅偏低）
                int tkIn = json.TryGetProperty("input_tokens", out var tkInP) ? tkInP.GetInt32() : 0;
                int tkOut = json.TryGetProperty("output_tokens", out var tkOutP) ? tkOutP.GetInt32() : 0;
                int tkCacheRead = json.TryGetProperty("cache_read_tokens", out var tkCrP) ? tkCrP.GetInt32() : 0;
                int tkCacheWrite = json.TryGetProperty("cache_creation_tokens", out var tkCwP) ? tkCwP.GetInt32() : 0;
                // Cache reads and writes count as input: input 100, cache read 900 and cache write
                // 50 add 1050 to SessionInputTokens. Both totals keep accumulating across turns.
                SessionInputTokens += tkIn + tkCacheRead + tkCacheWrite;
                SessionOutputTokens += tkOut;
                break;
        }

        // 收口点：语义收尾 status 分支 apply 之后读到的就是归一后的权威值
        // （orphan 判定/气泡状态/面板渐隐/插入态都以此为准）。流式中是空操作，零开销。
        EnforceIdleInvariant(msgId, type);
    }

    /// <summary>
    /// Keeps one pending card at a time: a parsed card replaces any earlier one and rebinds it to
    /// the given session. A frame that FromJson cannot parse leaves the current card in place. When
    /// msgId is non-empty and the card has a confirm action, msgId is recorded in
    /// _msgsWithConfirmCard.
    /// </summary>
    private void HandleActionCardEvent(JsonElement json, string? sessionId, string msgId = "")
    {
        var card = ActionCardData.FromJson(json);
        if (card == null) return;
        // 标记本轮正文有确认卡
        if (!string.IsNullOrEmpty(msgId) && card.Actions.Any(a => a.Kind == "confirm"))
            _msgsWithConfirmCard.Add(msgId);
        _pendingActionCard = card;
        _actionCardSessionId = sessionId;
        OnPropertyChanged(nameof(PendingActionCard));
    }

    /// <summary>
    /// Raised through the dispatcher by OpenParamPanelAsync, with the scene item, the session id
    /// and the prefill values.
    /// </summary>
    public event Action<SceneHallItem, string?, Dictionary<string, string>>? ParamPanelRequested;

    /// <summary>
    /// Reads skill and prefilled from the frame and hands off to OpenParamPanelAsync without
    /// awaiting it, so the scene lookup finishes after ApplyEvent has returned.
    /// </summary>
    private void HandleParamPanelEvent(JsonElement json, string? sessionId)
    {
        string skill = json.TryGetProperty("skill", out var skillP) && skillP.ValueKind == JsonValueKind.String
            ? skillP.GetString() ?? ""
            : "";
        if (string.IsNullOrEmpty(skill))
        {
            Logger.Warn("[WebSocketChat] ⚠️ param_panel 缺 skill，忽略（已回落文字追问）");
            return;
        }

        // 预填值：只收字符串/数字/布尔，空值不进预填
        var prefill = new Dictionary<string, string>();
        // Example: {"count": 3, "ok": false, "name": "", "note": null} gives count=3 and ok=false.
        // name and note are skipped, and a repeated key keeps its last value.
        if (json.TryGetProperty("prefilled", out var prefilledP) && prefilledP.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in prefilledP.EnumerateObject())
            {
                string value = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? "",
                    JsonValueKind.Number => prop.Value.ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => ""
                };
                if (value.Length > 0)
                    prefill[prop.Name] = value;
            }
        }
        Logger.Info($"[WebSocketChat] 🧾 param_panel skill={skill} 预填=[{string.Join(",", prefill.Keys)}]");
        _ = OpenParamPanelAsync(skill, prefill, sessionId);
    }

    /// <summary>
    /// 按技能 ID 在场景目录里找到对应项，并在 UI 线程派发参数卡片请求。
    /// 技能不在目录返回 false。
    /// </summary>
    public async Task<bool> OpenParamPanelAsync(string skillId, Dictionary<string, string> prefill, string? sessionId)
    {
        // The full scene list is fetched, then searched for the first item whose Id equals skillId
        // exactly.
        var scenes = await _serverlessApi.FetchAllScenesAsync(false);
        var item = scenes.FirstOrDefault(x => x.Id == skillId);
        if (item == null)
        {
            Logger.Warn($"[WebSocketChat] ⚠️ param_panel 技能不在目录：{skillId}");
            return false;
        }
        // When there is no current Application, the event is not raised, yet the method still
        // returns true.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ParamPanelRequested?.Invoke(item, sessionId, prefill);
        });
        return true;
    }

    /// <summary>
    /// 卡片重新发起：handle 失效（强刷页/清缓存丢了）→ 服务端用
    /// 服务端持有的原始意图重新调 skill-propose。成功返回空串（卡片已就位）；失败返回文案，
    /// 调用方走文案兜底。
    /// </summary>
    public async Task<string> ReproposeActionCardAsync(string handleId)
    {
        // A missing handle returns a fixed message without any server call.
        if (string.IsNullOrEmpty(handleId)) return "这张卡缺少重新发起所需的信息，请重说一遍该操作";
        // 归属校验用提议时所在的会话，而非当前会话（登记簿按提议时绑定）
        string? boundSession = _actionCardSessionId;
        // The session bound when the card was proposed is read before the await and passed to the
        // server as the owner.
        var (newCard, note) = await _serverlessApi.PostReproposeAsync(handleId, boundSession);
        // A server note is returned when one is present; otherwise a default failure text is
        // returned.
        if (newCard == null) return string.IsNullOrEmpty(note) ? "重新发起失败，请重说一遍该操作" : note;
        _pendingActionCard = newCard;
        _actionCardSessionId = boundSession;
        OnPropertyChanged(nameof(PendingActionCard));
        // Math.Min keeps the log slice in range for handles shorter than 8 characters.
        Logger.Info($"[ActionCard] repropose 成功 handle={handleId[..Math.Min(8, handleId.Length)]}");
        return "";
    }

    /// <summary>
    /// Clears the card and its session binding together and notifies bindings; the server is not
    /// told.
    /// </summary>
    public void DismissActionCard()
    {
        _pendingActionCard = null;
        _actionCardSessionId = null;
        OnPropertyChanged(nameof(PendingActionCard));
    }

    /// <summary>
    /// 源头回写：显式关闭确认卡时（区别于 DismissActionCard —— 那只清队列）
    /// 回写服务端取消。仅对未过期且带 handle 的卡回写。
    /// 用提议时绑定的会话 ID 回写，缺省时用当前会话。
    /// </summary>
    public void CancelActionCard()
    {
        // The card, handle and session are read before DismissActionCard, which nulls
        // _actionCardSessionId. An expired card, or one without a handle, is only dismissed
        // locally.
        var card = _pendingActionCard;
        string? handle = card is { } cd && !cd.IsExpired(DateTimeOffset.Now) ? cd.ConfirmHandleId : null;
        string? counterBound = _actionCardSessionId ?? CurrentSessionId;
        DismissActionCard();
        // 回写服务端取消（fire-and-forget）
        if (!string.IsNullOrEmpty(handle))
            _ = _serverlessApi.PostConfirmRejectAsync(handle, counterBound!);
    }
}
