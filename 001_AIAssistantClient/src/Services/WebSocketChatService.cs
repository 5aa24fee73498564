/*
 * Keeps one chat gateway WebSocket open and holds the chat view's state for it: the message list,
 * the thinking steps and content blocks of the reply being assembled, per-session caches, and
 * token counts. ConnectAsync bumps a generation counter, swaps in a fresh socket and cancellation
 * source, sends a register frame, then starts a ping timer and a receive loop. A failed connect
 * goes to ScheduleReconnectAsync, which waits with a doubling delay and reconnects with the last
 * token; every step checks Superseded and stops after sign-out or when a newer connection exists.
 * In-flight replies are tracked per session in _activeStreams, and stop, session switch and
 * reconnect all pass through settle helpers that turn leftover Running steps into a terminal
 * status. FollowSignIn ties the connection to authentication and tenant changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 稳定 WebSocket 通道（长连接 + 断线重连 + 指数退避）
/// </summary>
public partial class WebSocketChatService : INotifyPropertyChanged
{
    /// <summary>
    /// Supplies the gateway URL, device id and tenant code used when connecting, and raises
    /// TenantCodeChanged, which FollowSignIn listens to.
    /// </summary>
    private readonly ConfigManager _config;
    private readonly HeartbeatService _heartbeat;
    private readonly ServerlessAPIClient _serverlessApi;
    /// <summary>
    /// These collaborators are attached after construction through the Set… methods below, so each
    /// may still be null when read; the shown code only touches _appState, always through a null
    /// check.
    /// </summary>
    private TaskExecutor? _executor;
    private AppState? _appState;
    private WhaleTasksService? _whaleTasks;
    private CloudDocInboxService? _docInbox;
    private PersonaDelegateService? _personaDelegate;

    /// <summary>
    /// Replaced on every ConnectAsync, which first aborts the previous socket and cancels the
    /// previous source.
    /// </summary>
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by ConnectWithTokenAsync and reused by ScheduleReconnectAsync; while null, reconnects go
    /// through ConnectAsync and no Authorization header is sent.
    /// </summary>
    private string? _lastToken;
    private Timer? _pingTimer;
    /// <summary>
    /// Back-off delay: starts at 1 s, doubles after each completed wait up to MaxReconnectDelay,
    /// and returns to 1 s on a successful connect.
    /// </summary>
    private TimeSpan _reconnectDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Cleared by Disconnect and set again only by a signed-in Rejoin in FollowSignIn; Superseded
    /// reads it so pending reconnects stop after sign-out.
    /// </summary>
    private bool _shouldReconnect = true;
    private int _reconnectAttempt;
    /// <summary>
    /// Incremented by each ConnectAsync; each connect and reconnect captures its value and gives up
    /// once it no longer matches.
    /// </summary>
    private int _connGeneration;
    /// <summary>
    /// Keeps the user alert to one per run of failures; cleared on a successful connect, so a later
    /// run of five failures alerts again.
    /// </summary>
    private bool _reconnectAlertShown;
    private const int ReconnectAlertThreshold = 5; // 连续重连到此次数时提醒用户一次

    // 会话流空窗防护参数
    private const int StreamIdleTimeoutMs = 45_000;   // 流进行中且这么久无任何入站帧 → 判坏
    private const int StreamIdleTickMs = 5_000;       // Watchdog 巡检周期
    private const int StreamReconcileMinGapMs = 30_000; // 流沉默时的对账节流
    private const int DisconnectReconcileGapMs = 8_000; // 断连对账每轮最小间隔
    private const int DisconnectReconcileMaxAttempts = 40;
    private const int SseFlushIntervalMs = 50;          // SSE 帧攒批交 UI 线程的间隔

    /// <summary>
    /// Built up by AppendPendingExtraContext and meant to go out with the next send.
    /// </summary>
    private string? _pendingExtraContext;

    // 当前会话 token 消耗
    private int _sessionInputTokens;
    private int _sessionOutputTokens;
    public int SessionInputTokens
    {
        get => _sessionInputTokens;
        // The setters are private so the counts change only through AddTokens,
        // UpdateSessionTokensIfCurrent and the reset in RestoreSessionCache; each write raises
        // PropertyChanged for binding.
        private set { _sessionInputTokens = value; OnPropertyChanged(nameof(SessionInputTokens)); }
    }
    public int SessionOutputTokens
    {
        get => _sessionOutputTokens;
        private set { _sessionOutputTokens = value; OnPropertyChanged(nameof(SessionOutputTokens)); }
    }
    /// <summary>工具 SDK 调用 token 累加（每次独立计费）</summary>
    public void AddTokens(int input, int output)
    {
        // Zero or negative amounts are ignored, so the totals never go down here.
        if (input > 0) SessionInputTokens += input;
        if (output > 0) SessionOutputTokens += output;
    }

    // ===== 消息加载状态（列表虚拟化 + 分页）=====
    private bool _isLoadingMessages;
    private bool _isLoadingMore;
    private bool _hasMoreMessages = true;
    /// <summary>
    /// Starting at -1 makes the first register frame always log; afterwards a log line is written
    /// only when the capability count changes.
    /// </summary>
    private int _lastRegisteredCapsCount = -1; // 避免每次心跳都打日志
    public bool IsLoadingMessages { get => _isLoadingMessages; set { _isLoadingMessages = value; OnPropertyChanged(nameof(IsLoadingMessages)); } }
    public bool IsLoadingMore { get => _isLoadingMore; set { _isLoadingMore = value; OnPropertyChanged(nameof(IsLoadingMore)); } }
    public bool HasMoreMessages { get => _hasMoreMessages; set { _hasMoreMessages = value; OnPropertyChanged(nameof(HasMoreMessages)); } }
    private WsConnectionState _connectionState;

    public ConversationService? ConversationService { get; set; }

    /// <summary>
    /// ChatView 🎯按钮选中的技能 id，随下一条消息作为 skill 参数传给服务端。
    /// </summary>
    public string? ForcedSkillIdForNextSend { get; set; }

    /// <summary>
    /// 随下一条消息下发的强制技能参数。
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object?>? ForcedSkillArgsForNextSend { get; set; }

    /// <summary>Agent 回复完成后触发（用于播放系统提示音）</summary>
    public event Action<ChatMessage>? ReplyCompleted;

    public WebSocketChatService(ConfigManager config, HeartbeatService heartbeat, ServerlessAPIClient serverlessApi)
    {
        _config = config;
        _heartbeat = heartbeat;
        _serverlessApi = serverlessApi;
    }

    public void SetTaskExecutor(TaskExecutor executor) => _executor = executor;
    public void SetAppState(AppState appState) => _appState = appState;
    public void SetWhaleTasksService(WhaleTasksService whaleTasks) => _whaleTasks = whaleTasks;
    public void SetCloudDocInboxService(CloudDocInboxService docInbox) => _docInbox = docInbox;
    public void SetPersonaDelegateService(PersonaDelegateService svc) => _personaDelegate = svc;

    /// <summary>v1.6.237: 追加文件分析结果到下一条 send.extra_context</summary>
    public void AppendPendingExtraContext(string text)
    {
        // The first text is stored as is and each later one is joined with a blank line, so "a"
        // then "b" becomes "a\n\nb".
        _pendingExtraContext = _pendingExtraContext == null
            ? text
            : _pendingExtraContext + "\n\n" + text;
    }

    public WsConnectionState ConnectionState
    {
        get => _connectionState;
        private set
        {
            // IsConnected is derived from this field, so both properties are raised; AppState gets
            // a mirrored flag only once it has been attached.
            _connectionState = value;
            OnPropertyChanged(nameof(ConnectionState));
            OnPropertyChanged(nameof(IsConnected));
            if (_appState != null)
                _appState.IsWebSocketConnected = value == WsConnectionState.Connected;
        }
    }

    public bool IsConnected => _connectionState == WsConnectionState.Connected;

    // ===== AI 消息（本地数据 + Thinking Steps + 确认卡）=====
    public ObservableCollection<ChatMessage> Messages { get; } = new();

    /// <summary>当前 AI 回复的思维链集合（Markdown 正文保持纯粹，工具/编辑/命令操作统一归入折叠面板）</summary>
    private List<ThinkingStep> _currentThinkingSteps = new();
    public List<ThinkingStep> CurrentThinkingSteps
    {
        get => _currentThinkingSteps;
        set { _currentThinkingSteps = value; OnPropertyChanged(nameof(CurrentThinkingSteps)); }
    }

    /// <summary>当前 AI 回复的内容块（文本与工具卡片按顺序排列）</summary>
    public List<ContentBlock> CurrentContentBlocks { get; private set; } = new();

    /// <summary>暂存的工具卡片，flush 时并入 CurrentContentBlocks</summary>
    private readonly List<ContentBlock> _pendingInlineCards = new();

    /// <summary>
    /// Moves queued tool cards to the end of CurrentContentBlocks in one step and restarts the
    /// character count kept since the last card was queued.
    /// </summary>
    private void FlushPendingInlineCards()
    {
        if (_pendingInlineCards.Count == 0) return;
        CurrentContentBlocks.AddRange(_pendingInlineCards);
        _pendingInlineCards.Clear();
        _charsSinceCardQueued = 0;
    }

    private int _charsSinceCardQueued;

    /// <summary>带确认卡的消息 id</summary>
    private readonly HashSet<string> _msgsWithConfirmCard = new();
    private readonly Dictionary<string, string> _pendingConfirmContinuation = new();

    private string? _currentSessionId;
    public string? CurrentSessionId
    {
        get => _currentSessionId;
        set
        {
            // PendingActionCard depends on the current session id, so it is raised here as well.
            _currentSessionId = value;
            OnPropertyChanged(nameof(CurrentSessionId));
            OnPropertyChanged(nameof(PendingActionCard));
        }
    }

    // 保持 ActionCard 状态独立字段（不走 Messages 集合），供 MainWindow 数据绑定
    private ActionCardData? _pendingActionCard;
    private string? _actionCardSessionId;
    /// <summary>
    /// The card is exposed only while its recorded session matches the current one; after a switch
    /// the binding sees null.
    /// </summary>
    public ActionCardData? PendingActionCard => (_pendingActionCard != null && _actionCardSessionId == CurrentSessionId) ? _pendingActionCard : null;
    public bool HasConfirmCard(string msgId) => _msgsWithConfirmCard.Contains(msgId);

    // 上下文滑窗裁剪横幅（Services 层只暴露纯文本属性，UI 层自行包装）
    private string? _contextWarning;
    private string? _contextWarningRaw;
    public string? ContextWarning { get => _contextWarning; set { _contextWarning = value; OnPropertyChanged(nameof(ContextWarning)); } }
    public string? ContextWarningRaw { get => _contextWarningRaw; set { _contextWarningRaw = value; OnPropertyChanged(nameof(ContextWarningRaw)); } }

    /// <summary>历史消息会话缓存 —— 切回上一个会话无需重新请求网络</summary>
    private readonly Dictionary<string, List<ChatMessage>> _sessionCache = new();
    private readonly Dictionary<string, List<ThinkingStep>> _sessionThinkingCache = new();
    private readonly Dictionary<string, List<ContentBlock>> _sessionContentBlocksCache = new();
    /// <summary>
    /// One UTC timestamp per session governs all three caches above; eviction removes the four
    /// entries together.
    /// </summary>
    private readonly Dictionary<string, DateTime> _sessionCacheTime = new(); // TTL 记录

    /// <summary>CONSTITUTION.md + MEMORY.md 合并注入缓存</summary>
    private string _cachedMemoryContext = "";
    private DateTime _memoryFetchedAt = DateTime.MinValue;
    /// <summary>
    /// v1.7.170: 根目录 INDEX 缓存
    /// </summary>
    private readonly Dictionary<string, FolderIndexEntry> _folderIndexCache = new();
    private readonly HashSet<string> _reconciledDoneMsgIds = new();
    /// <summary>当前在飞流式会话（按 session 隔离，切会话不串）</summary>
    private readonly Dictionary<string, ActiveStream> _activeStreams = new();

    /// <summary>
    /// v1.7.194 —— 任务快照 handle 表。
    /// </summary>
    private readonly Dictionary<string, ProjectSnapshotHandle> _taskSnapshots = new();
    private readonly HashSet<string> _taskSnapshotsClosed = new(); // 防止重复关单
    private readonly object _taskSnapshotLock = new();

    /// <summary>v1.6.237: 会话切走时缓存后台 thinking steps（供切回时恢复进度显示）</summary>
    private readonly Dictionary<string, List<ThinkingStep>> _bgThinkingSteps = new();

    /// <summary>
    /// v1.6.237: 当前正在流式回复的会话集合（供侧边栏绘制进度圈）。
    /// 每次 _activeStreams 变化时同步更新。
    /// </summary>
    public readonly HashSet<string> StreamingSessionIds = new();

    /// <summary>
    /// 保存会话缓存
    /// v1.7.138: 有在飞流会话时保留活快照；否则对所有气泡 EndStreaming
    /// </summary>
    internal void SaveSessionCache(string sessionId)
    {
        // v1.7.130: 逐出过期条目
        EvictExpiredCaches();

        // Long lists are trimmed: above 100 messages only the last 80 are kept, so 150 messages
        // cache items 70 to 149; otherwise the whole list is copied.
        var snapshot = Messages.Count > 100
            ? Messages.Skip(Messages.Count - 80).ToList()
            : new List<ChatMessage>(Messages);

        // A session with a live stream keeps its bubbles and steps as they are; any other session
        // is cached in settled form.
        bool hasActiveStream = _activeStreams.ContainsKey(sessionId);

        // v1.7.138: 区分两种路径
        // 有在飞流：保留活状态（IsStreaming=true），切回时快照直接可用
        // 没有在飞流：对所有气泡调 EndStreaming 而非只动 snapshot.Last()
        List<ChatMessage> cachedMsgs;
        if (hasActiveStream)
        {
            // 在飞：保留 IsStreaming=true 状态，让切回后气泡仍是流式状态
            cachedMsgs = snapshot;
        }
        else
        {
            // Bubbles still streaming or carrying Running steps are ended as Failed, without a
            // duration stamp (the false argument), so a restored idle session shows no spinner.
            cachedMsgs = snapshot.Select(m => m.IsStreaming || StepSettling.HasRunningSteps(m)
                ? StepSettling.EndStreaming(m, ThinkingStepStatus.Failed, false)
                : m).ToList();
        }

        _sessionCache[sessionId] = cachedMsgs;
        // A live session gets plain copies of the current steps and blocks; an idle one gets
        // copies with Running entries settled as Failed.
        _sessionThinkingCache[sessionId] = hasActiveStream
            ? new List<ThinkingStep>(CurrentThinkingSteps)
            : StepSettling.SettleRunning(CurrentThinkingSteps, ThinkingStepStatus.Failed, false);
        _sessionContentBlocksCache[sessionId] = hasActiveStream
            ? new List<ContentBlock>(CurrentContentBlocks)
            : StepSettling.SettleRunning(CurrentContentBlocks, ThinkingStepStatus.Failed, false);
        _sessionCacheTime[sessionId] = DateTime.UtcNow;
    }

    /// <summary>
    /// v1.7.130: 逐出超过 TTL 的缓存条目
    /// </summary>
    private void EvictExpiredCaches()
    {
        // Keys are collected with ToList first so the dictionaries are not modified while being
        // enumerated.
        foreach (var key in _sessionCacheTime
            .Where(kv => DateTime.UtcNow - kv.Value > SessionCacheTTL)
            .Select(kv => kv.Key).ToList())
        {
            _sessionCache.Remove(key);
            _sessionThinkingCache.Remove(key);
            _sessionContentBlocksCache.Remove(key);
            _sessionCacheTime.Remove(key);
        }
    }

    /// <summary>
    /// 恢复/初始化会话缓存，确保无残留 IsStreaming 气泡
    /// v1.7.138: 无在飞流时对所有气泡调 EndStreaming 而非只动 Messages.Last()
    /// </summary>
    internal void RestoreSessionCache(string sessionId)
    {
        // v1.7.130: 逐出过期条目
        if (_sessionCacheTime.TryGetValue(sessionId, out var cacheTime) &&
            DateTime.UtcNow - cacheTime > SessionCacheTTL)
        {
            // An expired entry is dropped before the lookup, so a stale snapshot is never
            // restored.
            _sessionCache.Remove(sessionId);
            _sessionThinkingCache.Remove(sessionId);
            _sessionContentBlocksCache.Remove(sessionId);
            _sessionCacheTime.Remove(sessionId);
        }

        // With no cached messages, Messages is left as it is; the clear and refill run on the UI
        // thread because the collection is bound to the view.
        if (_sessionCache.TryGetValue(sessionId, out var cached))
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Messages.Clear();
                foreach (var msg in cached) Messages.Add(msg);
            });
        }
        // Steps come from the session cache first, then from background steps recorded for the
        // session, and otherwise start empty.
        if (_sessionThinkingCache.TryGetValue(sessionId, out var steps))
        {
            CurrentThinkingSteps = new List<ThinkingStep>(steps);
        }
        else if (_bgThinkingSteps.TryGetValue(sessionId, out var bgSteps))
        {
            CurrentThinkingSteps = new List<ThinkingStep>(bgSteps);
        }
        else
        {
            CurrentThinkingSteps = new List<ThinkingStep>();
        }
        CurrentContentBlocks = _sessionContentBlocksCache.TryGetValue(sessionId, out var blocks)
            ? new List<ContentBlock>(blocks)
            : new List<ContentBlock>();

        // Queued inline cards belong to the previous assembly, so they and their character count
        // are reset.
        _pendingInlineCards.Clear();
        _charsSinceCardQueued = 0;
        // 切换到无在飞流的会话时主动终态化所有气泡，
        // 防止快照里的气泡仍是 IsStreaming=true 导致切回后加载标志卡死
        if (!_activeStreams.ContainsKey(sessionId))
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                () => SettleOrphanStreams("restore_cache", stampDuration: false));
        }
        // v1.7.138: 切会话时重置 token 计数
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // The counts restart at zero for every restored session; UpdateSessionTokensIfCurrent
            // raises them again while that session streams.
            SessionInputTokens = 0;
            SessionOutputTokens = 0;
        });
    }

    /// <summary>
    /// v1.7.138: 流式 token 计数只写当前会话
    /// </summary>
    public void UpdateSessionTokensIfCurrent(string sessionId, int inputTokens, int outputTokens)
    {
        // Updates for a session that is not shown are dropped.
        if (CurrentSessionId != sessionId) return;
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Values only ever rise: with 500 input tokens shown, a later report of 300 leaves
            // 500.
            if (inputTokens > SessionInputTokens) SessionInputTokens = inputTokens;
            if (outputTokens > SessionOutputTokens) SessionOutputTokens = outputTokens;
        });
    }

    private void UpdateStreamingState()
    {
        // Rebuilt from _activeStreams each time; the set itself raises no change events, so
        // PropertyChanged is raised for the whole property.
        StreamingSessionIds.Clear();
        foreach (var sid in _activeStreams.Keys)
            StreamingSessionIds.Add(sid);
        OnPropertyChanged(nameof(StreamingSessionIds));
    }

    /// <summary>
    /// v1.6.237: 清理 UI 侧的流式回复占位气泡。
    /// 只做 UI，不发 WS 取消，不删 _activeStreams（由调用方决定）。
    /// 先把进行中的工具步骤结算为 Failed；末条为正文空的助手气泡时将其移除，
    /// 并返回其前最近一条用户消息原文，供 stop 退回输入框。
    /// </summary>
    private string? CleanupUIPlaceholder()
    {
        // Running steps are settled first, so whatever bubble remains has none left spinning.
        FinalizeRunningToolSteps();
        var last = Messages.LastOrDefault();
        if (last == null) return null;
        // Only an empty assistant bubble at the end is removed; one that already has text is kept
        // and null is returned.
        if (last.Role == MessageRole.Assistant && string.IsNullOrEmpty(last.Text))
        {
            Messages.Remove(last);
            // 移除助手占位后，最近一条 User 消息即为 stop 前用户发送的原文
            var userMsg = Messages.LastOrDefault();
            // Text is returned only if the message now last is the user's; otherwise nothing is
            // handed back to the input box.
            if (userMsg?.Role == MessageRole.User)
                return userMsg.Text;
        }
        return null;
    }

    /// <summary>用户输入框回填 WS 流被取消时返回的原始发送文本</summary>
    public event Action<string>? UserDraftReturned;

    /// <summary>manage_tasks create/assign → 主窗打开 todo.html</summary>
    public event Action<string>? TodoWebChanged;

    /// <summary>
    /// v1.7.192 —— 将助手气泡内"进行中"的工具/步骤卡片标记为 Failed 并结算耗时，
    ///   防止 stop 后卡片永久停在"进行中"。
    /// v1.7.194 —— 转调 StepSettling.SettleRunningSteps(stampDuration=true)，作用于所有挂着 Running 步骤的助手气泡。
    /// </summary>
    private void FinalizeRunningToolSteps()
    {
        // Assigning through the indexer makes ObservableCollection raise a Replace event, so the
        // view redraws the settled bubble.
        for (int i = 0; i < Messages.Count; i++)
        {
            var m = Messages[i];
            if (m.Role != MessageRole.Assistant || !StepSettling.HasRunningSteps(m)) continue;
            Messages[i] = StepSettling.SettleRunningSteps(m, ThinkingStepStatus.Failed, stampDuration: true);
        }
    }

    // =====================================================================
    // 会话流收尾
    // =====================================================================

    /// <summary>
    /// 当前装配面（CurrentThinkingSteps/ContentBlocks）是否归属该消息：
    /// 没有其他仍在 Messages 中的在飞流时才算归属。
    /// </summary>
    private bool AssemblyOwnedBy(string msgId) =>
        !_activeStreams.Values.Any(s => s.MsgId != msgId && IndexOf(s.MsgId) >= 0);

    /// <summary>
    /// 收尾当前正在组装的那条气泡（含其下挂的 CurrentThinkingSteps/ContentBlocks）。
    /// 全程走 StepSettling.SettleRunning —— Running 一条不剩。
    /// </summary>
    private void SettleAssemblyState(ThinkingStepStatus status, bool stampDuration = true)
    {
        // The steps list is replaced only when something is Running, avoiding a needless
        // PropertyChanged; blocks and pending cards are settled in place.
        if (StepSettling.HasRunning(CurrentThinkingSteps))
            CurrentThinkingSteps = StepSettling.SettleRunning(CurrentThinkingSteps, status, stampDuration);
        StepSettling.SettleRunningInPlace(CurrentContentBlocks, status);
        StepSettling.SettleRunningInPlace(_pendingInlineCards, status);
    }

    /// <summary>
    /// 【单事件收尾原语】请求级终局归位。
    /// 收尾该流消息；该流是当前装配消息时，
    /// 连装配面（<see cref="CurrentThinkingSteps"/> / <see cref="CurrentContentBlocks"/>）一并落到终态。
    /// </summary>
    /// <param name="settleAs">终局归位状态：done→Done；error/工具拒→Failed；用户主动停止→Failed。</param>
    /// <param name="decorate">可选：在归位后再贴一层（如确认决议态）。</param>
    private void SettleStreamEnd(
        string msgId,
        ThinkingStepStatus settleAs,
        string exit,
        Func<ChatMessage, ChatMessage>? decorate = null)
    {
        // An id no longer in Messages, for instance a removed placeholder, is ignored.
        var idx = IndexOf(msgId);
        if (idx < 0) return;

        // 装配面归位先于消息收尾
        if (AssemblyOwnedBy(msgId))
            SettleAssemblyState(settleAs, stampDuration: true);

        // The original is kept to check afterwards whether Running steps were present, which
        // decides the log line.
        var before = Messages[idx];
        var settled = StepSettling.EndStreaming(before, settleAs, true);
        // The optional decoration is applied to the settled copy, so it can overwrite the settled
        // state.
        if (decorate != null) settled = decorate(settled);

        Messages[idx] = settled;

        // 收尾前气泡关联步骤仍为 Running 时记一笔，便于排查漏扫的终态路径
        if (StepSettling.HasRunningSteps(before))
            Logger.Info($"[WebSocketChat] 收尾归位 exit={exit} as={settleAs} msgId={Trunc8(msgId)}");
    }

    /// <summary>
    /// 【兜底扫描】收尾没人负责的孤儿气泡：
    /// 不属于在飞流的流式气泡，以及非流式却挂着 Running 步骤的气泡，一律归位为 Failed。
    /// 调用点：切回无在飞流的会话 / 用户 stop / 计划重连时。
    /// </summary>
    private void SettleOrphanStreams(string exit, bool stampDuration = true)
    {
        // Message ids of all in-flight streams; a streaming bubble whose id is here is still owned
        // and left alone.
        var active = new HashSet<string>(_activeStreams.Values.Select(s => s.MsgId));
        int scanned = 0;
        for (int i = 0; i < Messages.Count; i++)
        {
            var m = Messages[i];
            if (m.Role != MessageRole.Assistant) continue;
            // 非在飞流的流式气泡 / 非流式气泡挂着 Running = 孤儿 → 归位
            if (m.IsStreaming ? !active.Contains(m.Id) : StepSettling.HasRunningSteps(m))
            {
                Messages[i] = StepSettling.EndStreaming(m, ThinkingStepStatus.Failed, stampDuration);
                scanned++;
            }
        }
        // 若没有任何在飞流了，装配面上的 Running 也一并归位
        if (!_activeStreams.Values.Any(s => IndexOf(s.MsgId) >= 0))
            SettleAssemblyState(ThinkingStepStatus.Failed, stampDuration);
        if (scanned > 0)
            Logger.Warn($"[WebSocketChat] ⚠\uFE0F 孤儿扫描 exit={exit}：{scanned} 条气泡收尾为 Failed");
    }

    /// <summary>
    /// 不变量自检（防回归）：
    /// 一旦发现非流式 assistant 气泡挂 Running 立刻归位并记日志。
    /// </summary>
    private void EnforceIdleInvariant(string msgId, string source)
    {
        var idx = IndexOf(msgId);
        if (idx < 0) return;
        // The helper reports how many steps it forced to a terminal state; zero means the bubble
        // was consistent and nothing changes.
        var settled = StepSettling.EnforceNoRunningWhenIdle(Messages[idx], out int forcedTerminal);
        if (forcedTerminal == 0) return;
        Messages[idx] = settled;
        if (AssemblyOwnedBy(msgId))
            SettleAssemblyState(ThinkingStepStatus.Failed, stampDuration: true);
        Logger.Warn(
            $"[WebSocketChat] ⚠\uFE0F 不变量破了：非流式气泡上挂着 {forcedTerminal} 个 Running 步骤，" +
            $"已归位 Failed（来源={source}）msgId={Trunc8(msgId)}");
    }

    private static bool IsEmptyToolInput(string? input)
    {
        // Null, whitespace, "{}", "[]" and "null" all count as empty, so " {} " returns true.
        if (string.IsNullOrWhiteSpace(input)) return true;
        var trimmed = input.Trim();
        return trimmed == "{}" || trimmed == "[]" || trimmed == "null";
    }

    /// <summary>切走当前会话：在飞流留在后台继续，只清理 UI 占位</summary>
    public void DetachCurrentSession()
    {
        var sid = CurrentSessionId;
        // Does nothing unless the current session has a live stream; the stream keeps running in
        // the background and only the placeholder is removed.
        if (sid == null || !_activeStreams.ContainsKey(sid)) return;
        System.Windows.Application.Current.Dispatcher.Invoke(() => CleanupUIPlaceholder());
        UpdateStreamingState();
    }

    /// <summary>用户主动停止当前会话的流式回复</summary>
    public void CancelStreaming()
    {
        var sid = CurrentSessionId;
        string? stoppedMsgId = null;
        // The stream is cancelled and unregistered before the UI step, so the scan below no longer
        // sees its bubble as owned.
        if (sid != null && _activeStreams.TryGetValue(sid, out var stream))
        {
            stoppedMsgId = stream.MsgId;
            stream.Cts.Cancel();
            _activeStreams.Remove(sid);
            _bgThinkingSteps.Remove(sid);
        }
        // This runs even when no stream was found, so orphans are still settled; the stopped
        // bubble is settled if the placeholder cleanup left it in place.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var userText = CleanupUIPlaceholder();
            if (stoppedMsgId != null)
                SettleStreamEnd(stoppedMsgId, ThinkingStepStatus.Failed, "stop");
            SettleOrphanStreams("stop");
            if (!string.IsNullOrWhiteSpace(userText))
            {
                Logger.Info($"[WebSocketChat] ↩ stop: 用户原文退回输入框 len={userText.Length}");
                UserDraftReturned?.Invoke(userText);
            }
        });
        UpdateStreamingState();
    }

    /// <summary>
    /// The cache is saved after CancelStreaming, so it stores settled bubbles; calling
    /// CancelStreaming inside Invoke is fine because Dispatcher.Invoke on the UI thread runs
    /// inline.
    /// </summary>
    public void ClearCurrentSession()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            CancelStreaming();
            if (CurrentSessionId != null)
                SaveSessionCache(CurrentSessionId);
            Messages.Clear();
            CurrentSessionId = null;
            CurrentThinkingSteps = new List<ThinkingStep>();
            ContextWarning = null;
            ContextWarningRaw = null;
        });
    }

    /// <summary>
    /// Clearing _shouldReconnect first makes any pending reconnect see Superseded; Abort drops the
    /// socket without a close handshake.
    /// </summary>
    public void Disconnect()
    {
        _shouldReconnect = false;
        _cts?.Cancel();
        _ws?.Abort();
        ConnectionState = WsConnectionState.Disconnected;
        StopPingTimer();
    }

    private async Task SendRegisterMessageAsync()
    {
        if (_ws == null || _ws.State != WebSocketState.Open) return;

        // The capability list is the base set, officecli when available, plus five fixed entries.
        var caps = new List<string>(HeartbeatService.BaseCapabilities);
        if (HeartbeatService.HasOfficeCli) caps.Add("officecli");
        caps.Add("project_memory");
        caps.Add("oss_upload");
        caps.Add("open_file");
        caps.Add("file_edit");
        caps.Add("file_download");

        var json = JsonSerializer.Serialize(new { type = "register", capabilities = caps });
        try
        {
            // Send failures are logged and swallowed, so a failed register does not stop the
            // caller.
            await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
            if (caps.Count != _lastRegisteredCapsCount)
            {
                Logger.Info($"[WebSocketChat] register 帧已发送，能力数: {caps.Count}");
                _lastRegisteredCapsCount = caps.Count;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[WebSocketChat] register 发送失败: " + ex.Message);
        }
    }

    private void StartPingTimer()
    {
        StopPingTimer();
        // The callback starts the ping without awaiting it; the first tick comes after one
        // interval, then once per interval.
        _pingTimer = new Timer(state => _ = SendPingAsync(), null, PingInterval, PingInterval);
    }

    private void StopPingTimer()
    {
        _pingTimer?.Dispose();
        _pingTimer = null;
    }

    private async Task SendPingAsync()
    {
        if (_ws == null || _ws.State != WebSocketState.Open) return;
        try
        {
            // An empty binary frame keeps the link alive; register is resent on every ping, which
            // is why its log is throttled by count.
            await _ws.SendAsync(new ArraySegment<byte>(Array.Empty<byte>()), WebSocketMessageType.Binary, true, CancellationToken.None);
            _ = SendRegisterMessageAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[WebSocketChat] ping 失败: " + ex.Message);
        }
    }

    private async Task ScheduleReconnectAsync()
    {
        if (!_shouldReconnect) return;
        // The generation is captured before waiting so a connect or sign-out during the delay can
        // be detected afterwards.
        var generation = _connGeneration;

        _reconnectAttempt++;
        Logger.Info($"[WebSocketChat] {_reconnectDelay.TotalSeconds}s 后重连（第 {_reconnectAttempt} 次）...");
        IncidentRecorder.Shared.Record(
            "websocket_reconnect_scheduled", "warn", "websocket", "reconnect_scheduled", "WebSocket 已计划重连",
            new Dictionary<string, string>
            {
                ["attempt"] = _reconnectAttempt.ToString(),
                ["delay_seconds"] = _reconnectDelay.TotalSeconds.ToString("0"),
            });
        ConnectionState = WsConnectionState.Reconnecting;
        StopPingTimer();

        // Placeholder cleanup and the orphan scan only run when no stream is in flight. Streams
        // that are alive keep their bubbles streaming across the reconnect, so their replies can
        // still finish or be reconciled.
        // With no messages on screen there is nothing to settle, and no UI thread is needed.
        if (_activeStreams.Count == 0 && Messages.Count > 0) SettleOrphansForReconnect();

        // Equality rather than a range check makes the alert fire once, on the fifth attempt.
        if (_reconnectAttempt == ReconnectAlertThreshold && !_reconnectAlertShown)
        {
            _reconnectAlertShown = true;
            IncidentRecorder.Shared.Record(
                "websocket_reconnect_loop", "error", "websocket", "reconnect_threshold_reached", "WebSocket 连续重连达到提醒阈值",
                new Dictionary<string, string>
                {
                    ["attempt"] = _reconnectAttempt.ToString(),
                });
            _appState?.RequestErrorAlert("无法连接到云端服务，正在持续重连中。\n\n请检查网络连接，或稍后重试。");
        }

        await Task.Delay(_reconnectDelay);
        // A sign-out during the wait ends the reconnect (the old account's token is not reused), and
        // so does a newer connection (a sign-in or team switch meanwhile), which this one would replace.
        if (Superseded(generation)) return;
        // Doubled after the wait, so the delays run 1, 2, 4, 8 s and so on until MaxReconnectDelay
        // caps them.
        _reconnectDelay = TimeSpan.FromSeconds(Math.Min(_reconnectDelay.TotalSeconds * 2, MaxReconnectDelay.TotalSeconds));

        // Going through ConnectWithTokenAsync stores the same token again, keeping the
        // Authorization header for later reconnects.
        if (_lastToken != null)
            await ConnectWithTokenAsync(_lastToken);
        else
            await ConnectAsync();
    }

    /// <summary>
    /// Runs synchronously on the dispatcher, so the scan finishes before the reconnect wait starts.
    /// </summary>
    private void SettleOrphansForReconnect() => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        CleanupUIPlaceholder();
        SettleOrphanStreams("reconnect");
    });

    /// <summary>
    /// 登录、重新登录与切换团队时带设备令牌（重新）连上聊天网关，并恢复断线重连；登出时断开。
    /// </summary>
    public void FollowSignIn(AppState appState, Func<string?> deviceToken)
    {
        // Signed out disconnects; signed in with a non-empty token re-enables reconnecting and
        // connects without awaiting; signed in with no token does nothing.
        void Rejoin(bool signedIn)
        {
            if (!signedIn) Disconnect();
            else if (deviceToken() is { Length: > 0 } token) { _shouldReconnect = true; _ = ConnectWithTokenAsync(token); }
        }
        appState.AuthenticationChanged += (_, signedIn) => Rejoin(signedIn);
        appState.AccountReauthenticated += (_, _) => Rejoin(true);
        // A tenant switch reconnects with the new tenant header while signed in, and disconnects
        // otherwise.
        _config.TenantCodeChanged += () => Rejoin(appState.IsAuthenticated);
        if (appState.IsAuthenticated) Rejoin(true);
    }

    /// <summary>记下令牌后连接聊天网关（重连沿用这个令牌）。</summary>
    public async Task ConnectWithTokenAsync(string token)
    {
        // The token is stored before connecting so that reconnects reuse it.
        _lastToken = token;
        await ConnectAsync();
    }

    /// <summary>
    /// 连接 ChatGatewayUrl：换上新的 socket 与接收代次，连上后登记能力、起 ping、开接收循环；
    /// 连不上则按退避计划重连。
    /// </summary>
    public async Task ConnectAsync()
    {
        // ClientWebSocket takes only ws/wss, while the settings may name the gateway by http(s).
        var url = VoiceService.WebSocketUrl(_config.ChatGatewayUrl);
        // Without a gateway URL nothing is opened and no reconnect is scheduled.
        if (string.IsNullOrEmpty(url))
        {
            Logger.Warn("[WebSocketChat] 未配置 chat_gateway_url，不连接");
            return;
        }
        // A new generation first, so the receive loop of the socket aborted here does not schedule
        // a reconnect of its own.
        var generation = ++_connGeneration;
        _cts?.Cancel();
        _ws?.Abort();
        var ws = new ClientWebSocket();
        // The bearer header is added only when a token is known.
        if (!string.IsNullOrEmpty(_lastToken))
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _lastToken);
        ws.Options.SetRequestHeader("X-Client-OS", "windows");
        foreach (var (name, value) in ClientIdentityHeaders.For(ClientIdentityHeaders.CurrentVersion, _config.DeviceId))
            ws.Options.SetRequestHeader(name, value);
        var tenant = _config.TenantCode;
        if (!string.IsNullOrEmpty(tenant))
            ws.Options.SetRequestHeader("User-Tenant-Code", tenant);
        // Stored before the handshake so Disconnect or a newer ConnectAsync can abort this socket
        // while it opens.
        _ws = ws;
        _cts = new CancellationTokenSource();
        try
        {
            await ws.ConnectAsync(new Uri(url), _cts.Token);
        }
        catch (Exception ex)
        {
            Logger.Warn("[WebSocketChat] 连接失败: " + ex.Message);
            // Only the newest connection schedules a reconnect; an older attempt that failed just
            // returns.
            if (generation == _connGeneration) _ = ScheduleReconnectAsync();
            return;
        }
        // A sign-out or a newer connection while this one was opening leaves it aside.
        if (Superseded(generation)) return;
        Logger.Info("[WebSocketChat] 已连接 " + url);
        // A successful connect resets the attempt count, the back-off delay and the alert flag.
        _reconnectAttempt = 0;
        _reconnectDelay = TimeSpan.FromSeconds(1);
        _reconnectAlertShown = false;
        ConnectionState = WsConnectionState.Connected;
        // Register goes out before the ping timer and receive loop start; the loop is handed this
        // socket and generation so it can tell when it has been replaced.
        await SendRegisterMessageAsync();
        if (Superseded(generation)) return;
        StartPingTimer();
        _ = ReceiveLoopAsync(ws, generation);
    }

    /// <summary>登出了，或已有更新的连接：这一代的连接与重连就此作罢。</summary>
    private bool Superseded(int generation) => !_shouldReconnect || generation != _connGeneration;
}
