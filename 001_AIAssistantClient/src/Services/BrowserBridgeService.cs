/*
 * Runs the app side of a bridge to a browser extension: it registers a native messaging host
 * manifest for the allowed extension IDs, listens on a per-user named pipe for the host process,
 * and relays JSON command frames over whichever connection arrived last. A background accept
 * thread keeps one pipe instance waiting at a time. On each connection it makes that link the
 * current Conn and cancels the previous one, and a separate read thread per connection handles
 * hello and result frames. ExecuteAsync sends commands only while there is a connection and an
 * unexpired binding. Each command registers its request id in the pending table before sending,
 * and it completes on the matching result, on a timeout, or on a bulk failure when the link drops,
 * the binding ends or the bridge stops. Shared state is guarded by _stateLock, outgoing writes are
 * ordered through a task chain, and UI-visible properties raise change notifications through the
 * WPF dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Timer = System.Threading.Timer;

namespace AIAssistantClient.Services;

// 单连接语义：最后连上的扩展进程赢。换链路（关旧 cts、放 current）与命令的 pending 登记及发送
// 互斥；接受循环等待连接不持锁；每条连接的处理线程只管自己那条（不设轮次标记，避免轮次交错让
// 先挂起者误把新连接当成自己的断开而清空）
public sealed class BrowserBridgeService : System.ComponentModel.INotifyPropertyChanged
{
    // app ↔ host 消息帧的协议版本；有效动作集按它协商，老客户端遇新扩展不误开新命令
    public const int ProtocolVersion = 1;

    // 本会话白名单动作全集。握手时与扩展声明的动作取交集，得到有效动作集
    public static readonly string[] SupportedActions =
    {
        "snapshot", "get", "screenshot", "url", "tab_list",
        "navigate", "back", "forward", "reload", "tab_new", "tab_close",
        "click", "fill", "type", "press", "select_option", "scroll", "hover", "check", "uncheck"
    };

    // 绑定有效期与命令超时
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(30);
    /// <summary>
    /// ExecuteAsync waits this long once per command, and its whole seconds (45) appear in the
    /// timeout error message.
    /// </summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(45);

    // ---------- 测试可换的入口（生产用默认值；单测换掉，不碰 HKCU / 真文件 / 真配置库 / 真管道）----------

    // manifest 目录（默认 %LocalAppData%\SWork）
    public static Func<string> ManifestDirProvider { get; set; } = () =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen");

    // 写 host 清单的每个浏览器根（默认 Chrome/Edge/Chromium）
    public static Func<string[]> RegistryRootsProvider { get; set; } = () => new[]
    {
        @"Software\Google\Chrome\NativeMessagingHosts",
        @"Software\Microsoft\Edge\NativeMessagingHosts",
        @"Software\Chromium\NativeMessagingHosts"
    };

    // syneren-bridge-host.exe 路径（默认主程序同目录；解析不出返回 null）
    public static Func<string?> HostExeProvider { get; set; } = () =>
    {
        // If ProcessPath is null, the empty string yields no directory, so the provider returns
        // null and InstallNativeMessagingManifest throws FileNotFoundException.
        var dir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
        return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "syneren-bridge-host.exe");
    };

    // 命名管道名（默认由 BrowserBridgeProtocol 派生；单测可换成可控的名字）
    public static Func<string> PipeNameProvider { get; set; } = () => BrowserBridgeProtocol.PipeName();

    // ---------- 扩展 ID 白名单的读写入口（默认读写本机配置库；单测可换成内存替身）----------

    public static Func<IList<string>> ExtensionIdsReader { get; set; } = ReadIdsFromConfig;
    /// <summary>
    /// UpdateExtensionIds calls the writer only after every ID has passed IsValidExtensionId.
    /// </summary>
    public static Action<IList<string>> ExtensionIdsWriter { get; set; } = WriteIdsToConfig;

    /// <summary>
    /// Has on this key separates "never configured", which falls back to the store ID, from
    /// "configured as empty", which disables the bridge.
    /// </summary>
    public const string ExtensionIdsSettingKey = "BrowserBridgeExtensionIDs";

    /// <summary>
    /// The config manager is kept in a static field. Until it is set, the default reader and writer
    /// throw InvalidOperationException, and Start lets that escape.
    /// </summary>
    public static void SetConfigManager(ConfigManager cfg) => _config = cfg;

    // ---------- UI 绑定状态（变更通知走 UI 线程）----------

    private bool _extensionConnected;
    /// <summary>
    /// Set to true by the accept loop on every new connection. Reset to false only when the read
    /// loop of the still-current connection ends; ExtensionIsConnected reads the live stream
    /// instead.
    /// </summary>
    public bool ExtensionConnected
    {
        get => _extensionConnected;
        private set => SetUi(ref _extensionConnected, value);
    }

    private BridgeBinding? _binding;
    /// <summary>
    /// UI-facing copy of _lockedBinding. Bind and Unbind write the locked copy first, and
    /// ExecuteAsync reads only that one.
    /// </summary>
    public BridgeBinding? Binding
    {
        get => _binding;
        private set => SetUi(ref _binding, value);
    }

    private string? _lastError;
    /// <summary>
    /// Set when the manifest cannot be installed, when the pipe name cannot be resolved, or when
    /// the protocol versions differ. Cleared by a successful handshake and by UpdateExtensionIds.
    /// </summary>
    public string? LastError
    {
        get => _lastError;
        private set => SetUi(ref _lastError, value);
    }

    private IReadOnlyList<string> _effectiveActions = Array.Empty<string>();
    /// <summary>
    /// Stays empty until a hello handshake succeeds, and goes back to empty when the current
    /// connection ends.
    /// </summary>
    public IReadOnlyList<string> EffectiveActions
    {
        get => _effectiveActions;
        private set => SetUi(ref _effectiveActions, value);
    }

    private IReadOnlyList<string> _extensionIds = Array.Empty<string>();
    /// <summary>
    /// IDs last read in Start or saved by UpdateExtensionIds. Their count alone decides whether
    /// listening starts.
    /// </summary>
    public IReadOnlyList<string> ExtensionIds
    {
        get => _extensionIds;
        private set => SetUi(ref _extensionIds, value);
    }

    // ---------- 后台线程共享状态（统一锁 _stateLock）----------

    private readonly object _stateLock = new();
    private BridgeBinding? _lockedBinding;
    /// <summary>
    /// Name used by the most recently started accept loop. An exiting loop marks the pipe Stopped
    /// only if this still matches its own name.
    /// </summary>
    private string _pipeName = "";
    private AcceptLoopState _lockedAcceptLoop = AcceptLoopState.NeverStarted;
    private PipeState _lockedPipeState = PipeState.NeverStarted;
    /// <summary>
    /// The one link that commands are written to. It is replaced by each new connection and cleared
    /// by Stop or by its own read loop ending.
    /// </summary>
    private Conn? _current;
    /// <summary>
    /// The instance currently blocked waiting for a client. It is kept so Stop can dispose it and
    /// break that wait.
    /// </summary>
    private NamedPipeServerStream? _listening;
    /// <summary>
    /// Cancels the accept loop. It is non-null while StartListening has run and Stop has not run
    /// since.
    /// </summary>
    private CancellationTokenSource? _cts;

    // ---------- 诊断可见性（只读；不泄漏管道名/路径）----------
    public BridgeBinding? CurrentBinding { get { lock (_stateLock) return _lockedBinding; } }
    /// <summary>
    /// Reads the live pipe state, which can turn false before the read loop notices and clears
    /// ExtensionConnected.
    /// </summary>
    public bool ExtensionIsConnected { get { lock (_stateLock) return _current?.Stream?.IsConnected == true; } }
    public AcceptLoopState AcceptLoop { get { lock (_stateLock) return _lockedAcceptLoop; } }
    public PipeState State { get { lock (_stateLock) return _lockedPipeState; } }

    // 进行中的命令、发送串行链与绑定到期计时器
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BridgeResult>> _pending = new();
    /// <summary>
    /// Guards only the reassignment of _sendChain, so concurrent Send calls append their writes in
    /// a single order.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// Each write is chained after the previous one, so frames from different threads never
    /// interleave on the pipe.
    /// </summary>
    private Task _sendChain = Task.CompletedTask;
    /// <summary>
    /// One-shot timer that unbinds the current binding when its lifetime runs out.
    /// </summary>
    private Timer? _expiryTimer;

    /// <summary>
    /// Process-wide instance; shared statics such as the config manager and the providers apply to
    /// it as to any other instance.
    /// </summary>
    public static readonly BrowserBridgeService Shared = new();

    // =================================================================================
    // 启动 / 停止 / 监听
    // =================================================================================

    // 启动：装 manifest（白名单为空则移除），有 ID 才起监听
    public void Start()
    {
        // This runs outside the try, so an unwired config manager makes Start throw instead of
        // logging.
        ExtensionIds = ExtensionIdsReader().ToArray();
        try
        {
            // With no valid ID this removes the manifest and registry entries instead of writing
            // them.
            InstallNativeMessagingManifest();
        }
        catch (Exception ex)
        {
            SetLastError($"host manifest 装不上：{ex.Message}");
            Logger.Warn($"[BrowserBridge] manifest 装不上：{ex}");
            // A manifest failure leaves the bridge not listening, even when IDs are configured.
            return;
        }

        if (ExtensionIds.Count == 0) return; // 零 ID 不起监听
        StartListening();
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        Conn? conn;
        NamedPipeServerStream? listening;
        // Fields are swapped under the lock, but Cancel and Dispose run after it is released, so
        // anything they trigger never runs while _stateLock is held.
        lock (_stateLock)
        {
            cts = _cts;
            _cts = null;
            conn = _current;
            _current = null;
            listening = _listening;
            _listening = null;
            _lockedPipeState = PipeState.Stopped;
        }
        // The accept loop stops at its next check. Cancelling the connection's source ends its
        // read loop, which then only disposes its stream because _current is already null.
        SafeCancel(cts);
        SafeCancel(conn?.CancelSource);
        // Disposing the waiting instance breaks the accept thread out of WaitForConnectionAsync.
        try { listening?.Dispose(); } catch (Exception ex) { Logger.Warn($"[BrowserBridge] 关闭监听实例失败：{ex.Message}"); }
        // Unbind runs first, so with a binding in place pending commands fail as not_bound and the
        // next call finds nothing. They get bridge_stopped only when there was no binding. The
        // unbind frame is dropped because _current is already null.
        Unbind("bridge_stopped");
        FailAllPending("bridge_stopped", "浏览器桥已停止");
    }

    private void StartListening()
    {
        string name;
        try
        {
            // On failure no state changes; only LastError is set.
            name = PipeNameProvider();
        }
        catch (Exception ex)
        {
            SetLastError(ex.Message);
            return;
        }

        var cts = new CancellationTokenSource();
        lock (_stateLock)
        {
            // 先读共享状态再写：同名幂等、异名换元（免重复监听/重复占管道名）
            if (_cts != null && _lockedPipeState == PipeState.Listening && _pipeName == name)
            {
                // Already listening under the same name: nothing changes and the unused source is
                // disposed. For example, saving a non-empty ID list again ends here.
                cts.Dispose();
                return;
            }
            // Recorded before the thread starts, so State reads Listening at once.
            _pipeName = name;
            _cts = cts;
            _lockedPipeState = PipeState.Listening;
        }
        // The thread captures this token rather than reading _cts later, so a restart or Stop does
        // not redirect it.
        new Thread(() => AcceptLoopBody(name, cts.Token)) { IsBackground = true, Name = "BrowserBridge.accept" }.Start();
    }

    // 串行等连接：等满一个、让出再等下一个（任一时刻只存在一个监听实例）
    private void AcceptLoopBody(string name, CancellationToken ct)
    {
        try
        {
            // Cancellation is checked at the top of each pass. The 200 ms sleeps in the retry
            // paths are not interrupted, so a stop can take that long to be seen.
            while (!ct.IsCancellationRequested)
            {
                lock (_stateLock) _lockedAcceptLoop = AcceptLoopState.WaitingForConnection;

                NamedPipeServerStream server;
                try
                {
                    server = CreateServer(name);
                }
                catch (Exception ex)
                {
                    // 抢名字、安全权限建不出来等：几乎不会发生；退避重试，别让应用启动崩掉
                    Logger.Warn($"[BrowserBridge] 建管道实例失败：{ex.Message}，200ms 后重试");
                    Thread.Sleep(200);
                    continue;
                }

                lock (_stateLock)
                {
                    // 挂起对象：Stop 放掉监听实例时能拿到它（那一刻阻塞在 WaitForConnectionAsync 里的线程会被打断）
                    _listening = server;
                }

                try
                {
                    server.WaitForConnectionAsync(ct).GetAwaiter().GetResult(); // 后台独占线程；不持锁
                }
                catch (Exception ex)
                {
                    lock (_stateLock)
                    {
                        // Stop may already have taken and cleared _listening. Clearing only when
                        // it is still this instance never drops one recorded by another loop.
                        if (ReferenceEquals(_listening, server)) _listening = null;
                    }
                    try { server.Dispose(); } catch (ObjectDisposedException) { }
                    // Stop cancels the token before disposing the instance, so whatever exception
                    // that disposal raises, ct is already set and the loop returns.
                    if (ct.IsCancellationRequested || ex is OperationCanceledException) return;
                    Logger.Warn($"[BrowserBridge] 等连接失败：{ex.Message}");
                    Thread.Sleep(200);
                    continue;
                }

                lock (_stateLock)
                {
                    // Connected: this instance is no longer waiting, so Stop must not dispose it
                    // as the listener.
                    if (ReferenceEquals(_listening, server)) _listening = null;
                }
                // A Stop that raced with the connection wins, and the new link is closed without
                // ever becoming current.
                if (ct.IsCancellationRequested)
                {
                    server.Dispose();
                    break;
                }

                lock (_stateLock) _lockedAcceptLoop = AcceptLoopState.HandlingConnection;

                // Each link has its own cancel source, separate from the loop token, so a replaced
                // link can be closed without stopping the accept loop.
                var conn = new Conn(server, new CancellationTokenSource()); // 换链路：取代并主动断开旧链路
                Conn? old;
                lock (_stateLock)
                {
                    old = _current;
                    _current = conn;
                }
                // The old read loop wakes on cancellation, finds _current already points at the
                // new link, and only disposes its own stream.
                SafeCancel(old?.CancelSource);
                ExtensionConnected = true;

                // 读线程自己沿用这条链路；不设轮次标记，只管自己那条——交错时不会误把新连接当成自己的断开
                new Thread(() => Serve(conn)) { IsBackground = true, Name = "BrowserBridge.read" }.Start();
                // 不等对端断开：回到接受循环，管道始终保持一个空闲实例可连
            }
        }
        finally
        {
            lock (_stateLock)
            {
                _lockedAcceptLoop = AcceptLoopState.Exited;
                // The name check keeps a loop started under an older name from marking a newer
                // loop's pipe as stopped.
                if (_pipeName == name) _lockedPipeState = PipeState.Stopped;
            }
        }
    }

    // 当前用户自己的连接；只接受当前用户——不把管道暴露给其他本机身份
    private static NamedPipeServerStream CreateServer(string name)
    {
        // The current user's SID becomes both owner and the single allow rule below, so no other
        // local identity is granted access.
        var sid = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("取不到当前用户 SID");
        var acl = new PipeSecurity();
        acl.SetOwner(sid);
        acl.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
        // MaxAllowedServerInstances lets a fresh waiting instance exist while earlier connected
        // ones stay open. Asynchronous is needed for the cancellable wait, and each direction gets
        // a 64 KiB buffer.
        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            65536,
            65536,
            acl);
    }

    // 单条连接的读循环（独占后台线程）
    private void Serve(Conn conn)
    {
        var stream = conn.Stream;
        var ct = conn.CancelSource.Token;
        try
        {
            while (true)
            {
                // Blocks this dedicated thread. Cancelling the link's token (replacement, Stop,
                // protocol mismatch) ends the wait with an exception caught below.
                var frame = BrowserBridgeProtocol.ReadFrameAsync(stream, ct).GetAwaiter().GetResult();
                if (frame == null) break; // 对端断开
                // A frame that fails to process is logged and skipped; the link stays up.
                try { HandleMessage(frame); }
                catch (Exception ex) { Logger.Warn($"[BrowserBridge] 处理帧失败：{ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[BrowserBridge] 读循环异常退出：{ex.Message}");
        }

        // 退出循环意味着这条链路已不可用（断开/出错）。只在它仍是当前链路时才撤状态——
        // 不设轮次标记，只管自己那条
        bool wasCurrent;
        lock (_stateLock)
        {
            // ReferenceEquals is used because Conn is a record, whose == compares members rather
            // than identity.
            wasCurrent = ReferenceEquals(_current, conn);
            if (wasCurrent) _current = null;
        }
        try { stream.Dispose(); } catch (Exception ex) { Logger.Warn($"[BrowserBridge] 关闭连接失败：{ex.Message}"); }
        // The source is disposed here; SafeCancel tolerates a later cancel attempt on it from
        // another thread.
        conn.CancelSource.Dispose();
        if (!wasCurrent) return; // 已被新连接取代：旧的怎么走都不撤

        ExtensionConnected = false;
        EffectiveActions = Array.Empty<string>();
        // Pending commands fail before Unbind, so callers see not_connected. Unbind then finds
        // none, and its unbind frame is dropped because _current is null.
        FailAllPending("not_connected", "浏览器扩展已断开");
        Unbind("extension_disconnected");
    }

    // 扩展 → app
    private void HandleMessage(byte[] frame)
    {
        JsonElement root;
        try
        {
            root = JsonSerializer.Deserialize<JsonElement>(frame);
        }
        catch (JsonException)
        {
            Logger.Warn("[BrowserBridge] 收到非 JSON 帧，丢弃");
            return;
        }
        // Valid JSON that is not an object is dropped without logging.
        if (root.ValueKind != JsonValueKind.Object) return;
        // A missing or non-string type becomes null and falls into the ignored default branch.
        var type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;

        switch (type)
        {
            case "hello":
            {
                // A missing or non-integer protocol becomes -1, which never matches. For example,
                // protocol 2 gives "app v1 / 扩展 v2".
                var protocol = root.TryGetProperty("protocol", out var p) && p.TryGetInt32(out var pv) ? pv : -1;
                if (protocol != ProtocolVersion)
                {
                    var msg = $"协议版本不兼容：app v{ProtocolVersion} / 扩展 v{protocol}";
                    SetLastError(msg);
                    Logger.Warn($"[BrowserBridge] {msg}");
                    Conn? current;
                    lock (_stateLock) { current = _current; }
                    // Cancels whatever link is current; its read loop then clears the connection
                    // state and fails pending commands.
                    SafeCancel(current?.CancelSource);
                    return;
                }

                // Ordinal set: duplicates collapse, case matters, and non-string entries are
                // skipped.
                var declared = new HashSet<string>(StringComparer.Ordinal);
                if (root.TryGetProperty("actions", out var actions) && actions.ValueKind == JsonValueKind.Array)
                    foreach (var a in actions.EnumerateArray())
                        if (a.ValueKind == JsonValueKind.String) declared.Add(a.GetString()!);
                // The result follows the order of SupportedActions. For example, declared
                // ["click","eval","snapshot","click"] gives ["snapshot","click"].
                var effective = SupportedActions.Where(declared.Contains).ToArray(); // 取交集

                // The ack echoes the intersection so the extension uses the same effective set as
                // the app.
                Send(new Dictionary<string, object?>
                {
                    ["type"] = "hello_ack",
                    ["protocol"] = ProtocolVersion,
                    ["app_version"] = AppVersion(),
                    ["actions"] = effective
                });
                LastError = null;
                EffectiveActions = effective;
                Logger.Info($"[BrowserBridge] 扩展握手完成，有效动作 {effective.Length} 个");
                break;
            }
            case "result":
            {
                if (!root.TryGetProperty("request_id", out var rid) || rid.ValueKind != JsonValueKind.String) break;
                // TryRemove also ensures a request completes once, whether by this result, its
                // timeout or FailAllPending.
                if (!_pending.TryRemove(rid.GetString()!, out var tcs)) break; // 不认识/已超时：丢弃
                // Only a JSON true counts as success; false, a missing field or the string "true"
                // all take the failure branch.
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    // RawJson is the whole frame's text, including type and request_id.
                    tcs.TrySetResult(new BridgeResult(true, root.GetRawText(), null, null));
                }
                else
                {
                    // Without an error object the result carries code "unknown" and an empty
                    // message.
                    var code = "unknown";
                    var message = "";
                    if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                    {
                        if (err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString()!;
                        if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString()!;
                    }
                    tcs.TrySetResult(new BridgeResult(false, null, code, message));
                }
                break;
            }
            default:
                break; // 未知类型忽略（向前兼容）
        }
    }

    // ---------- 发送（独占序列化；断开/取消后静默丢弃，超时由单次超时收统一 bridge_timeout）----------

    private void Send(Dictionary<string, object?> obj)
    {
        NamedPipeServerStream? stream;
        // The stream is captured once, so this frame goes to that stream even if a new link
        // replaces it before the write runs.
        lock (_stateLock) stream = _current?.Stream;
        if (stream == null || !stream.IsConnected) return;

        byte[] data;
        // Serializing happens before taking the lock, so the lock covers only the chaining.
        try { data = JsonSerializer.SerializeToUtf8Bytes(obj); }
        catch (Exception ex) { Logger.Warn($"[BrowserBridge] 序列化失败：{ex.Message}"); return; }

        lock (_sendLock)
        {
            // ContinueWith runs after the previous write finishes however it ended. Write errors
            // are caught inside, so the chain never faults.
            _sendChain = _sendChain.ContinueWith(_ =>
            {
                try { BrowserBridgeProtocol.WriteFrame(stream, data); }
                catch (Exception ex) { Logger.Warn($"[BrowserBridge] 发送失败：{ex.Message}"); }
            }, TaskScheduler.Default);
        }
    }

    // =================================================================================
    // 绑定
    // =================================================================================

    // 一次只接一个会话：新绑定取代旧绑定，并重设到期计时器
    public BridgeBinding Bind(string sessionId, string label, TimeSpan? ttl = null)
    {
        var lifetime = ttl ?? DefaultTtl;
        // "br_" plus the first 16 of the GUID's 32 hex digits gives a 19-character id.
        var bridgeId = "br_" + Guid.NewGuid().ToString("N")[..16];
        var expiry = DateTime.UtcNow + lifetime;
        var binding = new BridgeBinding(bridgeId, sessionId, expiry);

        lock (_stateLock)
        {
            // The replaced binding gets no unbind frame, and its in-flight commands are not failed
            // here.
            _lockedBinding = binding;
            _expiryTimer?.Dispose();
            _expiryTimer = null;
        }
        Binding = binding;
        // Without a connection the frame is dropped but the binding still holds locally.
        // expires_at is Unix seconds with a fraction, e.g. 1700000000123 ms gives 1700000000.123.
        Send(new Dictionary<string, object?>
        {
            ["type"] = "bind",
            ["bridge_id"] = bridgeId,
            ["expires_at"] = new DateTimeOffset(expiry).ToUnixTimeMilliseconds() / 1000.0,
            ["label"] = label
        });

        // A due time of lifetime with an infinite period makes the timer fire once, calling
        // Unbind("expired").
        var timer = new Timer(_ => Unbind("expired"), null, lifetime, Timeout.InfiniteTimeSpan);
        lock (_stateLock) _expiryTimer = timer;
        return binding;
    }

    // app 侧解除绑定：清到期计时器，通知扩展，并让进行中的命令失败
    public void Unbind(string reason)
    {
        BridgeBinding? old;
        Timer? timer;
        lock (_stateLock)
        {
            // Taking and clearing the binding under the lock makes repeated Unbind calls act only
            // once.
            old = _lockedBinding;
            _lockedBinding = null;
            timer = _expiryTimer;
            _expiryTimer = null;
        }
        // The timer is disposed outside the lock; when called from the timer's own callback, this
        // just releases it.
        timer?.Dispose();
        Binding = null;
        // With no prior binding, no frame is sent and pending commands are left alone.
        if (old == null) return; // 原本没有绑定：无需通知
        Send(new Dictionary<string, object?> { ["type"] = "unbind", ["bridge_id"] = old.BridgeId, ["reason"] = reason });
        // Commands in flight under the ended binding complete with not_bound.
        FailAllPending("not_bound", "浏览器接管已解除");
    }

    // =================================================================================
    // 命令执行（单次超时，按 request_id 关联结果）
    // =================================================================================

    public async Task<BridgeResult> ExecuteAsync(string action, IDictionary<string, object?> parameters)
    {
        BridgeBinding? binding;
        bool connected;
        lock (_stateLock)
        {
            binding = _lockedBinding;
            connected = _current?.Stream?.IsConnected == true;
        }
        // The connection is checked first, so with neither a link nor a binding the caller gets
        // not_connected.
        if (!connected) return new BridgeResult(false, null, "not_connected", "浏览器扩展没有连接到客户端");
        // Remaining is clamped at zero, so an expired binding is rejected even before its timer
        // has run.
        if (binding == null || binding.Remaining <= TimeSpan.Zero)
            return new BridgeResult(false, null, "no_binding", "浏览器没有接入本会话");

        var rid = Guid.NewGuid().ToString();
        // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline on
        // the read thread that calls TrySetResult.
        var tcs = new TaskCompletionSource<BridgeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[rid] = tcs; // 登记后再发，关联永不丢

        // If the link dropped after the check, this frame is silently dropped and the call ends by
        // timeout or FailAllPending.
        Send(new Dictionary<string, object?>
        {
            ["type"] = "cmd",
            ["request_id"] = rid,
            ["bridge_id"] = binding.BridgeId,
            ["action"] = action,
            ["params"] = parameters
        });

        // 单次超时（不重试——重试会把点击重放）
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(CommandTimeout)).ConfigureAwait(false);
        // On timeout the entry is removed, so a late result is discarded in HandleMessage.
        if (completed != tcs.Task)
        {
            _pending.TryRemove(rid, out _);
            return new BridgeResult(false, null, "bridge_timeout", $"浏览器 {(int)CommandTimeout.TotalSeconds} 秒内没有返回结果");
        }
        // The task has already completed here; awaiting it only unwraps the result.
        return await tcs.Task.ConfigureAwait(false);
    }

    private static void SafeCancel(CancellationTokenSource? cts)
    {
        try { cts?.Cancel(); } catch (ObjectDisposedException) { } // 换链路取消与另一端收尾可能并发
    }

    private void FailAllPending(string code, string message)
    {
        // Keys are snapshotted first. TryRemove makes each pending command complete once even when
        // a result or timeout races with this.
        foreach (var key in _pending.Keys.ToArray())
            if (_pending.TryRemove(key, out var tcs))
                tcs.TrySetResult(new BridgeResult(false, null, code, message));
    }

    // =================================================================================
    // 扩展 ID 白名单 + Native Messaging host manifest
    // =================================================================================

    // 商店版扩展 ID：白名单未配置时使用它
    public const string StoreExtensionId = "gnbioahlgkooomeeaglcoabkfnibdjof";
    // 商店列表地址
    public const string StoreListingUrl =
        "https://chromewebstore.google.com/detail/gnbioahlgkooomeeaglcoabkfnibdjof";

    /// <summary>
    /// Only exact 32-character strings of lowercase a to p pass; 31 characters or any uppercase
    /// letter fail.
    /// </summary>
    public static bool IsValidExtensionId(string id) =>
        id.Length == 32 && id.All(c => c is >= 'a' and <= 'p'); // Chrome base32 alphabet

    // 未配置才用默认（空白名单显式设"已停用"，不回退）
    public static IList<string> ResolveIds(IList<string>? configured) =>
        configured ?? new[] { StoreExtensionId };

    // 扩展 ID 白名单——走本机配置库（config）
    private static IList<string> ReadIdsFromConfig()
    {
        try
        {
            var cfg = Cfg();
            // An absent key is the only case that falls back to the store ID; an empty stored list
            // stays empty.
            if (!cfg.Has(ExtensionIdsSettingKey))
                return ResolveIds(null); // 未配置：退化为默认商店 ID（唯一的回退路径）

            var stored = cfg.Get<string[]>(ExtensionIdsSettingKey);
            if (stored == null)
            {
                // 已配置但读不出来：按「已停用」处理
                Logger.Warn($"[BrowserBridge] 扩展 ID 配置项读不出来（{ExtensionIdsSettingKey}），本次按「已停用」处理");
                return Array.Empty<string>();
            }
            // Stored IDs are returned unvalidated; AllowedOrigins filters them when the manifest
            // is built.
            return stored;
        }
        catch (InvalidOperationException) { throw; } // 依赖没接线：不吞（编程错误）
        catch (Exception ex)
        {
            // Any other read failure disables the bridge for this run instead of falling back.
            Logger.Warn($"[BrowserBridge] 读扩展 ID 失败：{ex.Message}");
            return Array.Empty<string>();
        }
    }
    /// <summary>
    /// Throws InvalidOperationException through Cfg when no config manager was set.
    /// </summary>
    private static void WriteIdsToConfig(IList<string> ids) => Cfg().Set(ExtensionIdsSettingKey, ids.ToArray());

    private static ConfigManager Cfg() =>
        _config ?? throw new InvalidOperationException("BrowserBridgeService 没接线：App 启动时应调用 SetConfigManager()");

    private static ConfigManager? _config;

    public void InstallNativeMessagingManifest()
    {
        // IDs are read again through the reader, not the ExtensionIds property, and invalid ones
        // are filtered out. If none remain, the manifest is removed even though a non-zero ID
        // count can still start listening.
        var origins = AllowedOrigins(ExtensionIdsReader());
        if (origins.Length == 0)
        {
            RemoveNativeMessagingManifest();
            Logger.Warn("[BrowserBridge] 未配置扩展 ID，已移除 host manifest 与注册表项");
            return;
        }

        var hostPath = HostExeProvider();
        if (string.IsNullOrEmpty(hostPath))
            throw new FileNotFoundException("解析不出 syneren-bridge-host.exe 该在的目录（主程序路径拿不到）");
        // Start catches this and stays idle. UpdateExtensionIds lets it propagate after the IDs
        // were already saved.
        if (!File.Exists(hostPath)) throw new FileNotFoundException("找不到 syneren-bridge-host.exe：" + hostPath);

        var dir = ManifestDirProvider();
        Directory.CreateDirectory(dir);
        // The file name matches the host name written into the manifest and the registry key.
        var file = Path.Combine(dir, "cn.syneren.browser_bridge.json");
        // Native messaging manifest fields: "stdio" has the browser launch the host exe and talk
        // to it over stdin/stdout. allowed_origins lists which extensions may connect.
        var manifest = new Dictionary<string, object?>
        {
            ["name"] = "cn.syneren.browser_bridge",
            ["description"] = "SyneRen Browser Operator bridge",
            ["type"] = "stdio",
            ["path"] = hostPath,
            ["allowed_origins"] = origins
        };
        // Overwritten on each install, as indented UTF-8 without a byte order mark.
        File.WriteAllText(file, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));

        // 注册： 每个浏览器把自己独立的 HKCU NativeMessagingHosts\<root>\<host> 指向 manifest 文件
        foreach (var root in RegistryRootsProvider())
        {
            // CreateSubKey opens the key or creates it, so reinstalling just rewrites the value.
            using var key = Registry.CurrentUser.CreateSubKey($@"{root}\cn.syneren.browser_bridge");
            if (key == null) continue;
            // A null name sets the key's default value to the manifest path.
            key.SetValue(null, file, RegistryValueKind.String);
        }
        Logger.Info($"[BrowserBridge] host manifest 已装：{file}（{origins.Length} 个 origin）");
    }

    public void RemoveNativeMessagingManifest()
    {
        // Each root is handled separately: a failure is logged and the remaining roots are still
        // tried, and missing keys are not an error.
        foreach (var root in RegistryRootsProvider())
        {
            try { Registry.CurrentUser.DeleteSubKeyTree($@"{root}\cn.syneren.browser_bridge", false); }
            catch (Exception ex) { Logger.Warn($"[BrowserBridge] 删注册表项失败（{root}）：{ex.Message}"); }
        }
        try
        {
            var file = Path.Combine(ManifestDirProvider(), "cn.syneren.browser_bridge.json");
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) { Logger.Warn($"[BrowserBridge] 删 manifest 文件失败：{ex.Message}"); }
    }

    // 设置面板保存 ID 白名单：落库 → 重写 host manifest；零 ID 停掉监听，有 ID 就起监听
    public void UpdateExtensionIds(IList<string> ids)
    {
        // Every ID is validated before anything is saved, so one bad ID leaves the config
        // unchanged.
        foreach (var id in ids)
            if (!IsValidExtensionId(id))
                throw new ArgumentException("扩展 ID 形状不对（应为 32 个 a-p 字母）：" + id);

        ExtensionIdsWriter(ids);
        ExtensionIds = ids.ToArray();
        // This can throw after the IDs were saved, and listening is then not changed.
        InstallNativeMessagingManifest(); // 零 ID 则是移除
        SetLastError(null);
        if (ExtensionIds.Count == 0) { Stop(); return; }
        // Listening under an unchanged name is left as it is.
        StartListening();
    }

    private static string[] AllowedOrigins(IEnumerable<string> ids) =>
        ids.Where(IsValidExtensionId).Select(id => "chrome-extension://" + id + "/").ToArray();

    /// <summary>
    /// Returns an empty string when there is no entry assembly or version.
    /// </summary>
    private static string AppVersion() => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

    // =================================================================================
    // UI 通知
    // =================================================================================

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The field is assigned at once on the calling thread. The notification is posted to the
    /// dispatcher, or raised synchronously when there is no WPF Application, as in tests. There is
    /// no equality check, so it fires even when the value is unchanged.
    /// </summary>
    private void SetUi<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        field = value;
        var app = System.Windows.Application.Current;
        if (app == null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            return;
        }
        app.Dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name)));
    }

    private void SetLastError(string? msg) => LastError = msg;

    // ---------- 结果 / 绑定 ----------

    public sealed record BridgeResult(bool Ok, string? RawJson, string? ErrorCode, string? ErrorMessage);

    public sealed record BridgeBinding(string BridgeId, string SessionId, DateTime ExpiresAtUtc)
    {
        public TimeSpan Remaining
        {
            get
            {
                var left = ExpiresAtUtc - DateTime.UtcNow;
                // Clamped so callers never see a negative span; zero means expired.
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    /// <summary>
    /// Progress of the accept thread, readable through AcceptLoop for diagnostics.
    /// </summary>
    public enum AcceptLoopState { NeverStarted, WaitingForConnection, HandlingConnection, Exited }
    /// <summary>
    /// Whether an accept loop is meant to be running; set under _stateLock by StartListening, Stop
    /// and the loop's exit.
    /// </summary>
    public enum PipeState { NeverStarted, Listening, Stopped }

    /// <summary>
    /// Pairs a connected pipe with the token that ends its read loop; identity, not value, marks
    /// which link is current.
    /// </summary>
    private sealed record Conn(NamedPipeServerStream Stream, CancellationTokenSource CancelSource);

}
