/*
 * Wraps a backend's speech endpoints: streaming speech recognition over a WebSocket, a one-shot
 * HTTP transcription fallback, and speech synthesis whose audio is streamed into a shared
 * PcmPlayer, plus short local acknowledgement clips. For recognition, StartTranscribeStream builds
 * the socket and starts a background task that connects, flushes audio buffered during the
 * handshake, then runs a receive loop that turns JSON events into callbacks. SendAudioChunk and
 * EndTranscribeStream either buffer under _preLock or send through SendFrameAsync, which
 * serializes frames with _sendLock. For synthesis, Speak cancels any earlier speech, records its
 * owner and end callback, and downloads audio in the background. Completion is reported through
 * FireEnd at most once per Speak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 语音服务：对接后端三个接口：
    ///   - POST /api/native/voice/transcribe          整段音频 -> 识别文字（兜底）
    ///   - WS   /api/native/voice/stream              边说边传 + 实时识别文字（主路径）
    ///   - POST /api/native/voice/tts                 朗读文字 -> 音频流（回复语音播报）
    /// 实时听写鉴权使用客户端保存的 device_token。
    /// 音频只在 Native 侧通过 PcmPlayer 播放。
    /// 合成音频按需拉取；垫音从本地资源目录读取。
    /// </summary>
    public sealed class VoiceService
    {
        /// <summary>
        /// Supplies ApiBaseUrl, TenantCode and the selected voice; _credentials supplies the device
        /// token for the stream handshake.
        /// </summary>
        private readonly ConfigManager _config;
        private readonly CredentialManager _credentials;
        private readonly PcmPlayer _player;

        public VoiceService(ConfigManager config, CredentialManager credentials, PcmPlayer player)
        {
            _config = config;
            _credentials = credentials;
            _player = player;
        }

        /// <summary>对外暴露播放器（合成音频播放进度/电平/打断都走它）。</summary>
        public PcmPlayer Player => _player;

        /// <summary>当前生效的音色 ID。</summary>
        public string SelectedVoice => VoiceCatalog.Selected(_config);

        /// <summary>
        /// Read on every request, so a changed base URL applies to the next call.
        /// </summary>
        private string ApiBase => _config.ApiBaseUrl;

        /// <summary>http(s) 地址换成 ws(s)：ClientWebSocket 只认 ws/wss。</summary>
        internal static string WebSocketUrl(string url)
            => url.Replace("https://", "wss://", StringComparison.OrdinalIgnoreCase)
                  .Replace("http://", "ws://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 开始一段实时听写：建连 WS、随后 Send 音频块、
        /// 说完 EndTranscribeStream()。onPartial 给上屏实时文字，onFinal 给整段最终文字，
        /// onError 表示连接/传输/服务端出问题 —— 回调可能跑在线程池线程上，
        /// 上层要自己切回 UI 线程。
        /// 再次调用会先取消上一段。
        ///
        /// 连接期间（握手完成前）Send 来的音频会进预缓冲，握手一完成立刻按序补发，
        /// 避免慢连接期间采集到的开头音频丢失。
        /// </summary>
        public void StartTranscribeStream(
            Action<string> onPartial,
            Action<string> onFinal,
            Action onError)
        {
            // Tears down any earlier socket and clears its callbacks; the earlier background task
            // then sees that _streamWs no longer refers to its socket and stops reporting.
            CancelTranscribeStream();

            var url = WebSocketUrl(ApiBase) + "/api/native/voice/stream";

            _streamOnPartial = onPartial;
            _streamOnFinal = onFinal;
            _streamOnError = onError;
            _streamFinished = false;
            _wsConnected = false;
            _bytesSent = 0;
            // Cleared under _preLock because SendAudioChunk may be adding to the buffer from
            // another thread.
            lock (_preLock) { _preBuffer.Clear(); _endPending = false; }

            // A fresh source per stream, so cancelling an old stream never cancels the new one.
            var cts = new CancellationTokenSource();
            _streamCts = cts;

            try
            {
                // Only construction and header setup happen here; the handshake itself runs later
                // in the background task.
                var socket = new ClientWebSocket();
                var token = _credentials.LoadDeviceToken();
                // With no stored token the handshake goes out without an Authorization header.
                if (!string.IsNullOrEmpty(token))
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                socket.Options.SetRequestHeader("X-Client-OS", "windows");
                // 有租户编码时才带上租户头。
                var tenant = _config.TenantCode;
                if (!string.IsNullOrEmpty(tenant))
                    socket.Options.SetRequestHeader("User-Tenant-Code", tenant);
                _streamWs = socket;
            }
            catch (Exception ex)
            {
                Logger.Warn("[VoiceService] 构造 ASR WS 失败: " + ex.Message);
                // Reports the failure synchronously on the caller's thread; _streamWs stays null,
                // so later sends and ends are ignored.
                InvokeStreamError();
                return;
            }

            Logger.Info("[VoiceService] ASR WS 开始连接 " + url);

            var cancel = cts.Token;
            // Captured locally so this task keeps using its own socket even after a newer stream
            // replaces _streamWs.
            var net = _streamWs;
            _ = Task.Run(async () =>
            {
                try
                {
                    await net.ConnectAsync(new Uri(url), cancel);
                    Logger.Info($"[VoiceService] ASR WS 已连接 state={net.State}");
                    // 先把握手期间缓存的音频补发完，再让后续音频直发 —— 用同一把 _sendLock 串行化，
                    // 保证补发帧排在后来帧之前。
                    await FlushPreConnectBufferAsync(net, cancel);
                    await ReceiveStreamLoopAsync(net, cancel);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Logger.Warn("[VoiceService] ASR 流异常: " + ex.GetType().Name + ": " + ex.Message);
                    // A newer stream has taken over; this stale task must not fire the new
                    // stream's error callback or cancel it.
                    if (!ReferenceEquals(_streamWs, net)) return;
                    // After asr_final the user already has a result, so a late failure is not
                    // reported.
                    if (!_streamFinished) InvokeStreamError();
                    CancelTranscribeStream();
                }
            });
        }

        /// <summary>
        /// 补发握手期间缓存的音频（见 StartTranscribeStream 说明）。
        /// 走同一把 _sendLock 并循环到缓冲清空，确保补发帧与握手完成后才进来的活帧
        /// 保持有序。
        /// </summary>
        private async Task FlushPreConnectBufferAsync(ClientWebSocket ws, CancellationToken ct)
        {
            bool sendEnd = false;
            // Chunks arriving while a batch is being sent land in _preBuffer, because _wsConnected
            // is still false, so the loop drains again. For example, 3 buffered chunks are sent, 2
            // more arrive meanwhile, the second pass sends those 2, and the third pass finds the
            // buffer empty.
            while (true)
            {
                List<byte[]> drained;
                lock (_preLock)
                {
                    if (_preBuffer.Count == 0)
                    {
                        // Flipped inside the same lock that SendAudioChunk checks, so no chunk can
                        // fall between the buffered path and the live path.
                        _wsConnected = true;
                        // A deferred end marker is taken here and sent only after every buffered
                        // chunk.
                        sendEnd = _endPending;
                        break;
                    }
                    // Copied and cleared so the awaited sends run outside the lock.
                    drained = new List<byte[]>(_preBuffer);
                    _preBuffer.Clear();
                }
                Logger.Info($"[VoiceService] 补发握手期间缓存音频 {drained.Count} 段");
                foreach (var pcm in drained)
                {
                    _bytesSent += pcm.Length;
                    await SendFrameAsync(ws, pcm, WebSocketMessageType.Binary, ct);
                }
            }
            if (sendEnd)
            {
                // The end marker travels as a text frame, while the audio goes as binary frames.
                var end = System.Text.Encoding.UTF8.GetBytes("{\"op\":\"asr_end\"}");
                await SendFrameAsync(ws, end, WebSocketMessageType.Text, ct);
            }
        }

        /// <summary>
        /// 发一段 PCM 音频。握手完成前先进预缓冲，完成后直接发送。
        /// </summary>
        public void SendAudioChunk(byte[] pcm)
        {
            var ws = _streamWs;
            var cts = _streamCts;
            // No active stream: the chunk is dropped.
            if (ws == null || cts == null) return;
            // 握手尚未完成：进预缓冲，握手一完成就补发。
            bool live;
            lock (_preLock)
            {
                if (_wsConnected)
                {
                    live = true;
                }
                else
                {
                    // At most 200 chunks are held during the handshake; any chunk beyond that is
                    // discarded without notice.
                    if (_preBuffer.Count < PreBufferMaxChunks) _preBuffer.Add(pcm);
                    live = false;
                }
            }
            if (!live) return;
            _bytesSent += pcm.Length;
            // Fire-and-forget; _sendLock keeps it from overlapping other sends on this socket.
            _ = SendFrameAsync(ws, pcm, WebSocketMessageType.Binary, cts.Token);
        }

        /// <summary>
        /// 告诉服务端这一段的音频已经全部发完（{"op":"asr_end"}），触发最终识别与收尾。
        /// 不等服务端关闭连接。它和 CancelTranscribeStream（整段作废）不是一回事。
        /// </summary>
        public void EndTranscribeStream()
        {
            var ws = _streamWs;
            var cts = _streamCts;
            if (ws == null || cts == null) return;
            Logger.Info($"[VoiceService] 发送 asr_end（本段已上行 {_bytesSent} 字节，state={ws.State}）");
            // While the handshake is still running, the end marker is deferred and sent after the
            // buffered audio. It is skipped for a closed socket.
            lock (_preLock)
            {
                // The handshake has not finished, so FlushPreConnectBufferAsync sends the marker
                // after the buffered audio.
                if (!_wsConnected) { _endPending = true; return; }
            }
            // A socket that is no longer Open gets no marker.
            if (ws.State != WebSocketState.Open) return;
            var end = System.Text.Encoding.UTF8.GetBytes("{\"op\":\"asr_end\"}");
            _ = SendFrameAsync(ws, end, WebSocketMessageType.Text, cts.Token);
        }

        /// <summary>
        /// 跨线程发帧：ClientWebSocket 禁止并发 SendAsync，用信号量排队。
        /// </summary>
        private async Task SendFrameAsync(ClientWebSocket ws, byte[] data,
            WebSocketMessageType type, CancellationToken ct)
        {
            // Cancellation while waiting for the lock drops the frame silently.
            try { await _sendLock.WaitAsync(ct); }
            catch { return; }
            try
            {
                // The state is checked per frame, because the socket may have closed while this
                // frame waited for the lock.
                if (ws.State == WebSocketState.Open)
                    await ws.SendAsync(new ArraySegment<byte>(data), type, endOfMessage: true, ct);
            }
            catch { /* 连接已断等 —— 由 ReceiveStreamLoop 统一报错 */ }
            finally { _sendLock.Release(); }
        }

        /// <summary>
        /// A single permit means only one SendAsync is in progress on the socket at any time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        // 握手未完成时的音频预缓冲上限（块数）。详见 StartTranscribeStream。
        private const int PreBufferMaxChunks = 200;
        private readonly object _preLock = new object();
        private readonly List<byte[]> _preBuffer = new List<byte[]>();
        /// <summary>
        /// Volatile because CancelTranscribeStream writes it outside _preLock.
        /// </summary>
        private volatile bool _wsConnected;
        /// <summary>
        /// Guarded by _preLock; reset only by StartTranscribeStream.
        /// </summary>
        private bool _endPending;
        /// <summary>
        /// Used only in log lines.
        /// </summary>
        private long _bytesSent;

        /// <summary>取消当前实时听写流（关闭连接）。</summary>
        public void CancelTranscribeStream()
        {
            // Cancelling first stops pending lock waits, receives and the handshake before the
            // socket is aborted.
            try { _streamCts?.Cancel(); } catch { /* ignore */ }
            var ws = _streamWs;
            if (ws is not null)
            {
                // Abort() 直接断开连接，不走 CloseAsync 等待对端的 Close 帧。
                try { ws.Abort(); } catch { /* ignore */ }
                try { ws.Dispose(); } catch { /* ignore */ }
            }
            _streamWs = null;
            _streamCts = null;
            // With the callbacks cleared, events still arriving from this socket reach nobody.
            _streamOnPartial = null;
            _streamOnFinal = null;
            _streamOnError = null;
            _wsConnected = false;
            lock (_preLock) { _preBuffer.Clear(); }
        }

        private void InvokeStreamError()
        {
            // May run on a thread-pool thread.
            _streamOnError?.Invoke();
        }

        private async Task ReceiveStreamLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // 单帧单段/多帧拼接都兼容 —— 按 EndOfMessage 累积再解析 JSON。
            var buffer = new byte[8192];
            // 整条消息拼好再解码，避免多字节字符被切在块边界时丢字。
            var asm = new WsTextAssembler();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Logger.Warn("[VoiceService] ASR receive 失败: " + ex.Message);
                    // Reported only while no final result has arrived and this socket is still the
                    // current one.
                    if (!_streamFinished && ReferenceEquals(_streamWs, ws)) InvokeStreamError();
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Logger.Warn($"[VoiceService] ASR WS 被服务端关闭 status={result.CloseStatus} desc={result.CloseStatusDescription}");
                    // A close after asr_final is the normal end of a stream, not an error.
                    if (_streamFinished) break;
                    InvokeStreamError();
                    break;
                }

                string raw;
                try
                {
                    asm.Append(buffer, result.Count, result.EndOfMessage);
                    if (!result.EndOfMessage) continue;
                    // Reached only when EndOfMessage is set, so raw holds one complete message.
                    raw = asm.Take();
                }
                catch (DecoderFallbackException dex)
                {
                    Logger.Warn("[VoiceService] ASR 消息不是合法 UTF-8，已丢弃整条：" + dex.Message);
                    // Reset so the next message does not begin with leftovers from the rejected
                    // one.
                    asm.Reset();
                    continue;
                }

                HandleStreamEvent(raw);
            }
        }

        private void HandleStreamEvent(string raw)
        {
            string? ev;
            string text;
            try
            {
                // Text that is not valid JSON is ignored without a callback.
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // A missing ev yields null, which no case matches, so the message is ignored.
                ev = root.TryGetProperty("ev", out var e) ? e.GetString() : null;
                // A missing or null text becomes an empty string.
                text = root.TryGetProperty("text", out var t) ? (t.GetString() ?? "") : "";
            }
            catch { return; }

            switch (ev)
            {
                case "asr_partial":
                    _streamOnPartial?.Invoke(text);
                    break;
                case "asr_final":
                {
                    Logger.Info($"[VoiceService] 收到 asr_final：「{text}」");
                    // Set before teardown so the close and error paths that follow do not report
                    // an error.
                    _streamFinished = true;
                    // Captured because CancelTranscribeStream clears _streamOnFinal.
                    var cb = _streamOnFinal;
                    CancelTranscribeStream();
                    // Runs after teardown, so a stream started from inside the callback is not
                    // torn down by this one.
                    cb?.Invoke(text);
                    break;
                }
                case "error":
                {
                    Logger.Warn("[VoiceService] 收到 ASR error 事件: " + raw);
                    if (!_streamFinished) InvokeStreamError();
                    // Any server error event ends the stream.
                    CancelTranscribeStream();
                    break;
                }
            }
        }

        /// <summary>整段音频 -> 识别文字（兜底）。</summary>
        public async Task<string?> TranscribeAsync(byte[] pcm)
        {
            try
            {
                // 12 seconds covers the whole upload and reply for this one-shot request.
                using var client = ApiHttp.Create(TimeSpan.FromSeconds(12), authless: true);
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    ApiBase + "/api/native/voice/transcribe");
                // The raw PCM bytes form the entire request body.
                req.Content = new ByteArrayContent(pcm);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                using var resp = await client.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[VoiceService] transcribe HTTP {(int)resp.StatusCode}");
                    // Every failure, whether an HTTP status, a network error or bad JSON, returns
                    // null instead of throwing.
                    return null;
                }

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                return doc.RootElement.TryGetProperty("text", out var el) ? el.GetString() : null;
            }
            catch (Exception ex)
            {
                Logger.Warn("[VoiceService] transcribe 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 听到后的垫音，在 Native 侧播放。
        /// 优先播当前音色下的随机垫音；没有时退回出厂音色；都没有就不播。
        /// 随机策略：三条里随机挑一条，但不连续两次一样。
        /// </summary>
        private static readonly string[] AckClips = { "ack_1", "ack_2", "ack_3" };
        /// <summary>
        /// Starts at -1, so the first pick is unrestricted.
        /// </summary>
        private int _lastAckIndex = -1;

        public void PlayAck()
        {
            int i = System.Random.Shared.Next(0, AckClips.Length);
            // A repeated draw moves to the next clip, for example last = 2 and draw = 2 gives (2 +
            // 1) % 3 = 0.
            if (i == _lastAckIndex && AckClips.Length > 1) i = (i + 1) % AckClips.Length;
            _lastAckIndex = i;

            string file = AckClips[i] + ".pcm";
            string appDir = AppContext.BaseDirectory;
            // Looks for Resources/VoiceAck/<selected voice>/ack_N.pcm under the application
            // directory.
            string path = Path.Combine(appDir, "Resources", "VoiceAck", SelectedVoice, file);
            // 当前音色没有垫音时退回出厂音色
            if (!File.Exists(path))
                path = Path.Combine(appDir, "Resources", "VoiceAck", "zh_female_tianmeixiaoyuan_moon_bigtts", file);
            if (!File.Exists(path)) return;

            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch (Exception ex)
            {
                Logger.Warn("[VoiceService] 读取垫音失败: " + ex.Message);
                return;
            }
            // An empty file is not queued.
            if (data.Length == 0) return;

            // Detached so that the end of the clip does not run the drained handler of an earlier
            // speech.
            _player.OnFinished = null;
            _player.Enqueue(data);
        }

        /// <summary>
        /// 播一段回复语音：向后端拉取音频并流式送进 PcmPlayer（边收边播）。
        /// voice 不传就用客户端当前生效的音色。onEnd 只回调一次，有 UI 调度器时在 UI 线程上回调。
        /// 重复调用会先取消上一段。
        /// owner 是触发这段播报的对象：之后调 CancelSpeakOwnedBy(它) 才会停掉它。
        /// </summary>
        public void Speak(string text, string? voice = null, string? messageId = null,
                          Action? onEnd = null, object? owner = null)
        {
            // Fires the previous speech's onEnd before the new callback is stored.
            CancelSpeak();
            // Blank text completes at once on the caller's thread, without going through the
            // dispatcher.
            if (string.IsNullOrWhiteSpace(text)) { onEnd?.Invoke(); return; }

            lock (_ttsLock)
            {
                _speechOwner = owner;
                _ttsOnEnd = onEnd;
                _ttsDownloadDone = false;
                _ttsEndFired = false;
            }
            var cts = new CancellationTokenSource();
            _ttsCts = cts;
            // OnPlaybackDrained can end the speech only after the download has finished.
            _player.OnFinished = OnPlaybackDrained;

            var spk = voice ?? SelectedVoice;
            // Runs in the background, so Speak returns before any audio is fetched.
            _ = Task.Run(() => RunTtsAsync(text, spk, messageId, cts.Token));
        }

        private async Task RunTtsAsync(string text, string voice, string? messageId, CancellationToken ct)
        {
            try
            {
                // A much longer timeout than transcription, because the reply is read as a stream.
                using var client = ApiHttp.Create(TimeSpan.FromSeconds(120), authless: true);
                var payload = new Dictionary<string, object?> { ["text"] = text, ["voice"] = voice };
                // message_id is included only when a value is given.
                if (messageId is not null) payload["message_id"] = messageId;

                using var req = new HttpRequestMessage(HttpMethod.Post,
                    ApiBase + "/api/native/voice/tts")
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json"),
                };

                // ResponseHeadersRead lets the body be read as it arrives instead of being
                // buffered whole.
                using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[VoiceService] tts HTTP {(int)resp.StatusCode}");
                    _player.Stop();
                    FireEnd();
                    return;
                }

                // 按需拉取，边收边播
                using var stream = await resp.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    // Copied because the read buffer is reused by the next read.
                    var chunk = new byte[read];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                    _player.Enqueue(chunk);
                }

                // Set before the IsPlaying check, so a drain that happens afterwards finds the
                // download complete.
                lock (_ttsLock) { _ttsDownloadDone = true; }
                // 下载已完而播放器已不在播放，直接收尾
                if (!_player.IsPlaying)
                {
                    _player.Stop();
                    FireEnd();
                }
            }
            catch (OperationCanceledException) { /* 正常打断 */ }
            catch (Exception ex)
            {
                Logger.Warn("[VoiceService] tts 失败: " + ex.Message);
                _player.Stop();
                FireEnd();
            }
        }

        /// <summary>停止当前朗读与垫音。</summary>
        public void CancelSpeak()
        {
            _speechOwner = null;
            try { _ttsCts?.Cancel(); } catch { /* ignore */ }
            _ttsCts = null;
            _player.Stop();
            // With no speech pending, this only marks the end as fired; Speak resets that flag.
            FireEnd();
        }

        /// <summary>
        /// 只有触发这段播报的 owner 才能停掉它，其它调用方不影响正在进行的播报。
        /// </summary>
        public void CancelSpeakOwnedBy(object owner)
        {
            // CancelSpeak takes _ttsLock again inside FireEnd; C# locks are reentrant on the same
            // thread, so this nesting does not block.
            lock (_ttsLock)
            {
                if (ReferenceEquals(_speechOwner, owner))
                    CancelSpeak();
            }
        }

        // 队列已播空 + 下载已完 = 均播完
        private void OnPlaybackDrained()
        {
            bool downloadDone;
            lock (_ttsLock) { downloadDone = _ttsDownloadDone; }
            // The queue is empty and the download is complete, so the speech has fully played.
            if (downloadDone) { _player.Stop(); FireEnd(); }
        }

        // onEnd 保证只回调一次，并切回 UI 线程
        private void FireEnd()
        {
            Action? cb;
            lock (_ttsLock)
            {
                // Each Speak gets at most one end callback, whichever of the download, drain or
                // cancel paths arrives first.
                if (_ttsEndFired) return;
                _ttsEndFired = true;
                cb = _ttsOnEnd;
                _ttsOnEnd = null;
            }
            // Detached so a later drain does not re-enter this finished speech.
            _player.OnFinished = null;
            if (cb is null) return;
            // The callback is posted to the WPF dispatcher when an Application exists; otherwise
            // it runs on the current thread.
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d is not null) d.BeginInvoke(cb);
            else cb();
        }

        // --- 实时听写流（WS）---
        private ClientWebSocket? _streamWs;
        private CancellationTokenSource? _streamCts;
        private Action<string>? _streamOnPartial;
        private Action<string>? _streamOnFinal;
        private Action? _streamOnError;

        // --- 合成音频播放状态 ---
        private CancellationTokenSource? _ttsCts;
        private Action? _ttsOnEnd;
        private bool _ttsDownloadDone;
        private bool _ttsEndFired;
        /// <summary>
        /// Set by asr_final and read by every error path of the stream.
        /// </summary>
        private bool _streamFinished;
        /// <summary>
        /// Compared by reference in CancelSpeakOwnedBy; null after any cancel.
        /// </summary>
        private object? _speechOwner;
        private readonly object _ttsLock = new object();
    }
}
