/*
 * Handles buttons on inline action cards, and adds local chat bubbles that show a confirm request
 * and its result. A confirm click dismisses the card and adds a user bubble plus an assistant
 * placeholder. It then posts the confirmation and replaces the placeholder with the reply. It may
 * restore the card or continue the turn through the local agent. The pending card, its session id,
 * the active-stream map and the continuation map are shared with other members. Changes to bound
 * collections run through the WPF dispatcher.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

public partial class WebSocketChatService : INotifyPropertyChanged
{
    // ── 心跳 / 重连 / 隔离常量 ──
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SessionCacheTTL = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MemoryCacheTTL = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FolderIndexTTL = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Matched case-insensitively, so ".SVG" and ".svg" are both excluded.
    /// </summary>
    private static readonly HashSet<string> FolderIndexIgnoredExts = new(StringComparer.OrdinalIgnoreCase)
    {
        // SVG 是矢量 XML，搜索和读取都按文本处理时噪点极高；对绘图请求应优先使用图片工具。
        ".svg", ".svgz",
    };
    private static readonly HashSet<char> InlineCardBoundaryChars = new("。！？!?；;：:…\n");

    // ── InlineActionCard dispatch ──
    // 按 button.Kind 分派卡片动作:open_url / reply / enable_cloud_pc / confirm / dismiss。
    public async Task DispatchActionCardActionAsync(ActionButton button)
    {
        // A null button is ignored, and a Kind not listed below falls through the switch with no
        // effect.
        if (button is null) return;
        switch (button.Kind)
        {
            case "open_url":
                if (!string.IsNullOrEmpty(button.Url)) ExternalLink.Open(button.Url);
                break;

            case "reply":
                // The card is dismissed even when Value is empty and nothing gets sent.
                DismissActionCard();
                if (!string.IsNullOrEmpty(button.Value)) await SendToLocalAgentAsync(button.Value);
                break;

            case "enable_cloud_pc":
            {
                // Consent is stored for the session current at click time; if the session or value
                // is missing, the card stays visible and only a warning is logged.
                var sidConsent = CurrentSessionId;
                if (!string.IsNullOrEmpty(sidConsent) && !string.IsNullOrEmpty(button.Value))
                {
                    _config.CloudPcConsent.Set(true, sidConsent);
                    DismissActionCard();
                    await SendToLocalAgentAsync(button.Value);
                }
                else
                {
                    Logger.Warn("[ActionCard] enable_cloud_pc 缺 value 或会话");
                }
                break;
            }

            case "confirm":
                var sid = CurrentSessionId;
                // An empty label falls back to a default so the user bubble is never blank.
                var clickedLabel = string.IsNullOrEmpty(button.Label) ? "确认执行" : button.Label;

                // Expiry is checked only when a card is pending; with no pending card the confirm
                // still goes to the server.
                if (_pendingActionCard != null && _pendingActionCard.IsExpired(DateTimeOffset.Now))
                {
                    Logger.Warn("[ActionCard] 已过期，忽略 confirm");
                    break;
                }

                // Captured before dismissal so the same card and session can be put back if the
                // server says it is still live.
                var cardBefore = _pendingActionCard;
                var cardSidBefore = _actionCardSessionId;

                // 确认卡退场,改由本地 user 气泡 + assistant 占位气泡承接提交过程与结果。
                DismissActionCard();
                AppendLocalUser(clickedLabel);
                var confirmPendingId = AppendLocalAssistantPending("⏳ 正在提交，请稍候…");

                // The session id is read before the await, so the post and any continuation target
                // the click's session even if the user switches meanwhile.
                var (ok, msg, cardState, continueTurn) = await _serverlessApi
                    .PostConfirmActionAsync(button.HandleId, sid, button.Remember);
                // A null, empty or whitespace-only server message becomes a generic completion
                // text.
                var text = string.IsNullOrWhiteSpace(msg) ? "操作已完成。" : msg;
                ResolveLocalAssistant(confirmPendingId, text);

                // Restoration needs both a Live state and a card that existed at click time;
                // otherwise the card stays dismissed.
                if (cardState == ConfirmCardState.Live && cardBefore != null)
                {
                    _pendingActionCard = cardBefore;
                    _actionCardSessionId = cardSidBefore;
                    OnPropertyChanged(nameof(PendingActionCard));
                }

                if (continueTurn != null)
                {
                    await ContinueAfterConfirmAsync(continueTurn, sid);
                }
                break;

            case "dismiss":
                CancelActionCard();
                break;
        }
    }

    /// <summary>确认完成后服务端返回 continue_turn:仅当点击时的会话仍是当前会话、且该会话没有进行中的回复时,
    /// 登记续跑 id 并把续跑文本发给本地 Agent。</summary>
    private async Task ContinueAfterConfirmAsync(ConfirmContinueTurn turn, string sidAtClick)
    {
        // 切走:接力会话已不是当前 → 跳过。
        if (string.IsNullOrEmpty(sidAtClick) || CurrentSessionId != sidAtClick)
        {
            // Runs when the click had no session or the user has since switched; nothing is
            // registered or sent.
            Logger.Info("[ActionCard] continue_turn 跳过：已切走会话 id=" + turn.Id);
            return;
        }
        // 会话正挂着一轮流式回复 → 丢弃 continue_turn,避免打断正在进行的回复。
        if (_activeStreams.ContainsKey(sidAtClick))
        {
            Logger.Info("[ActionCard] continue_turn 跳过：会话正在回复 id=" + turn.Id);
            return;
        }
        // 登记放在跳过判定之后,跳过分支不留残余登记。
        if (!string.IsNullOrEmpty(turn.Id))
            _pendingConfirmContinuation[sidAtClick] = turn.Id;
        // Only the first 8 characters of a long session id are logged, e.g. "abcdef123456" logs as
        // "abcdef12".
        Logger.Info("[ActionCard] continue_turn 发出 sid=" + (sidAtClick.Length > 8 ? sidAtClick[..8] : sidAtClick) + " id=" + turn.Id);
        await SendToLocalAgentAsync(turn.Text);
    }

    /// <summary>按 msgId 查 Messages 当前下标(下标易失,一律经 msgId 重定向)。</summary>
    private int IndexOf(string msgId) => Messages.IndexOf(Messages.FirstOrDefault(m => m.Id == msgId));

    // upload key = (name|mime|len)
    private static string UploadKey(string? fileName, string mimeType, int byteLength)
        => $"{fileName ?? ""}|{mimeType}|{byteLength}";

    /// <summary>本地追加一条 user 气泡。</summary>
    private void AppendLocalUser(string text)
    {
        // The "N" format gives 32 hex digits without hyphens, so local ids never collide with each
        // other.
        var localId = $"local-user-{Guid.NewGuid():N}";
        // Invoke is synchronous, so the bubble exists on the UI thread before the caller
        // continues.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Messages.Add(new ChatMessage { Id = localId, Role = MessageRole.User, Text = text });
        });
    }

    /// <summary>本地追加一条 assistant 占位气泡,返回其 id 供事后替换。</summary>
    private string AppendLocalAssistantPending(string text)
    {
        var pendingId = $"local-assistant-{Guid.NewGuid():N}";
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Messages.Add(new ChatMessage { Id = pendingId, Role = MessageRole.Assistant, Text = text, IsStreaming = false });
        });
        return pendingId;
    }

    /// <summary>占位气泡原位收口 —— 用真实返回的文案替换占位文案,并清掉 IsStreaming。</summary>
    private void ResolveLocalAssistant(string pendingId, string text)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // IndexOf yields -1 when no message has this id, because FirstOrDefault returns null.
            var i = IndexOf(pendingId);
            if (i >= 0)
            {
                // The record is replaced with a modified copy rather than mutated, so the
                // collection sees a replacement.
                Messages[i] = Messages[i] with { Text = text, IsStreaming = false };
            }
            else
            {
                // 占位气泡已不在当前列表,补一条,避免看不到真实回复。
                Messages.Add(new ChatMessage { Id = $"local-assistant-{Guid.NewGuid():N}", Role = MessageRole.Assistant, Text = text, IsStreaming = false });
            }
        });
    }

    /// <summary>把累积步骤列表(副本)写进对应气泡。</summary>
    private void UpdateMessageThinkingSteps(string msgId, List<ThinkingStep> steps)
    {
        // The list is copied, so later changes to the caller's accumulating list don't alter the
        // stored bubble.
        var i = IndexOf(msgId);
        if (i >= 0) Messages[i] = Messages[i] with { ThinkingSteps = new List<ThinkingStep>(steps) };
    }

    /// <summary>刷新会话列表以取得自动命名后的标题,并记录刷新前后的标题。</summary>
    private async Task AutoNameIfDefaultAsync()
    {
        if (ConversationService == null) return;
        var sid = CurrentSessionId;
        var entryTitle = ConversationService.Conversations.FirstOrDefault(c => c.Id == sid)?.Title;
        Logger.Info("[AutoName] 触发刷新 session=" + sid + " title_before=" + (entryTitle ?? "<null>"));
        // A failed refresh is logged and swallowed; the after-title is still logged, usually
        // matching the before-title.
        try { await ConversationService.LoadConversationsAsync(); }
        catch (Exception ex) { Logger.Warn("[AutoName] 刷新异常 " + ex.Message); }
        var afterTitle = ConversationService.Conversations.FirstOrDefault(c => c.Id == sid)?.Title;
        Logger.Info("[AutoName] 刷新完成 session=" + sid + " title_after=" + (afterTitle ?? "<null>"));
    }

    /// <summary>
    /// For example "新对话 2" and an empty title count as default, and "new conversation" does not,
    /// because the comparison is exact.
    /// </summary>
    private static bool IsDefaultName(string? title) =>
        string.IsNullOrEmpty(title) || title.StartsWith("新对话") || title == "New Conversation";

    /// <summary>更新会话列表的最后消息预览。</summary>
    private void UpdateConversationLastMessage()
    {
        var sessionId = CurrentSessionId;
        if (sessionId == null || ConversationService == null) return;
        // Streaming assistant messages are skipped, so the preview reflects the last finished
        // reply.
        var lastAssistant = Messages.LastOrDefault(m => m.Role == MessageRole.Assistant && !m.IsStreaming);
        if (lastAssistant == null) return;
        // Line breaks become spaces for a single-line preview; a 100-character reply is cut to its
        // first 60 UTF-16 units.
        var preview = lastAssistant.Text.Trim().Replace("\r", "").Replace("\n", " ");
        if (preview.Length > 60) preview = preview.Substring(0, 60);
        // The index is found outside the dispatcher call and then used inside it to replace that
        // entry with an updated copy.
        var idx = ConversationService.Conversations.IndexOf(
            ConversationService.Conversations.FirstOrDefault(c => c.Id == sessionId));
        if (idx >= 0)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ConversationService.Conversations[idx] = ConversationService.Conversations[idx] with { LastMessage = preview };
            });
        }
    }

    // ── INotifyPropertyChanged ──
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Produces, for code "x" and message "y",
    /// {"success":false,"error":{"code":"x","message":"y"}}.
    /// </summary>
    internal static string BuildErrorJson(string code, string message)
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            success = false,
            error = new { code, message }
        });

    // ── Folder Index (共用) ──
    private record FolderIndexEntry(string IndexText, DateTime BuiltAt);

    /// <summary>
    /// Holds the state of one streaming reply: its bubble id, cancellation source, batched frames,
    /// dropped-frame count and millisecond timestamps.
    /// </summary>
    private class ActiveStream
    {
        public long LastFlushMs;
        public int DroppedFrames;
        public string MsgId = "";
        public CancellationTokenSource Cts = new();
        public List<JsonElement> Batch = new();
        /// <summary>
        /// Set at creation, so a new stream is timed from when it was made and not from zero.
        /// </summary>
        public long LastByteMs = Environment.TickCount64;
    }
}
