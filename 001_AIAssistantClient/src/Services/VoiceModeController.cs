/*
 * Coordinates a microphone recorder and a voice service into one push-to-talk flow plus
 * per-message playback, and exposes the state through property-change notifications.
 * BeginRecording opens a streaming transcription session and forwards microphone chunks to it.
 * StopRecordingAndSend drops short taps and near-silent captures, then ends the stream. After
 * that, three paths race to close the session: the streaming final, a delayed one-shot
 * transcription and a 15-second watchdog. The _finalized flag lets only the first closer act.
 * Callbacks from the recorder, the service and background tasks, as well as property
 * notifications, are routed to the WPF dispatcher through RunOnUi.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 语音模式控制器：把麦克风（MicRecorder）+ 语音服务（VoiceService）+ 模式/播放状态
/// 集中起来，对外只暴露几个意图方法与可通知的状态。
/// 状态由以下几项叠加表达：
///   模式(文字/语音) × 录音(空闲/录音/转写) × 播放(单播) × 错误(气泡)。
/// </summary>
public sealed class VoiceModeController : INotifyPropertyChanged
{
    public enum Mode { Text, Voice }
    public enum RecordingStateKind { Idle, Recording, Transcribing }

    private readonly VoiceService _voice;
    private readonly AppState _appState;
    /// <summary>
    /// Created and owned by the controller; it is reused for every recording session.
    /// </summary>
    private readonly MicRecorder _recorder = new();

    private Mode _mode = Mode.Text;
    private RecordingStateKind _recordingState = RecordingStateKind.Idle;
    private float _micLevel;
    private string _liveTranscript = "";
    private string? _playingMessageId;
    private string? _errorMessage;

    /// <summary>录音起始时刻：用于过滤「瞬按」（按下 <0.3 秒）的录音——多为误触/误按，
    /// 转写不到内容。</summary>
    private DateTime? _recordStartAt;
    /// <summary>本次录音会话是否已收尾：流式终态、一次性兜底、看门狗可能先后到达，只认第一个。</summary>
    private volatile bool _finalized;
    /// <summary>一次性兜底识别的墙钟看门狗：到时还没出结果就强制收尾。</summary>
    private CancellationTokenSource? _watchdogCts;

    /// <summary>识别结果为寒暄/应答类短语时不播应答音。</summary>
    private static readonly HashSet<string> TrivialUtterances = new()
    {
        "你好", "您好", "你好呀", "你好啊", "哈喽", "哈啰", "嗨", "hi", "hello",
        "在吗", "在不在", "在么", "在嘛",
        "早", "早上好", "中午好", "下午好", "晚上好", "晚安",
        "谢谢", "谢谢你", "谢谢啦", "多谢", "感谢", "辛苦了", "辛苦啦",
        "好的", "好", "嗯", "嗯嗯", "行", "可以", "收到", "ok", "okay", "好嘞",
        "拜拜", "再见", "回头见",
    };

    public VoiceModeController(VoiceService voice, AppState appState)
    {
        _voice = voice;
        _appState = appState;
        // Recorder callbacks may arrive on a non-UI thread, so both are routed through RunOnUi.
        _recorder.OnLevel = level => RunOnUi(() => MicLevel = level);
        // Silence auto-stop goes through the same path as a manual stop, so its guards apply here
        // too.
        _recorder.OnSilenceAutoStop = () => RunOnUi(StopRecordingAndSend);
    }

    public Mode CurrentMode { get => _mode; private set => Set(ref _mode, value); }
    public RecordingStateKind RecordingState { get => _recordingState; private set => Set(ref _recordingState, value); }
    public float MicLevel { get => _micLevel; private set => Set(ref _micLevel, value); }
    /// <summary>边说边出的临时转写（流式 partial）。为空表示尚未出字。</summary>
    public string LiveTranscript { get => _liveTranscript; private set => Set(ref _liveTranscript, value); }
    /// <summary>正在播放的 AI 消息 Id；null 表示没在播。一条消息一个播放按钮：
    /// 同一条再按一次 = 停止，按下另一条 = 切换（先停旧的）。</summary>
    public string? PlayingMessageId { get => _playingMessageId; private set => Set(ref _playingMessageId, value); }
    public string? ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
    public bool IsVoiceMode => _mode == Mode.Voice;
    public bool IsRecording => _recordingState == RecordingStateKind.Recording;

    /// <summary>识别完成后把文本交给聊窗引擎发送。</summary>
    public Action<string>? SendTranscript { get; set; }

    // ===== 模式切换 =====

    /// <summary>进入语音模式（打开设置里的「语音模式」开关 / 点播放时确保模式开启）。</summary>
    public void EnterVoiceMode()
    {
        ErrorMessage = null;
        CurrentMode = Mode.Voice;
    }

    /// <summary>退出语音模式：取消进行中的录音、停止播放，回到文字模式。</summary>
    public void ExitVoiceMode()
    {
        // Only a live recording is cancelled. A session already in Transcribing is left to close
        // through its own paths.
        if (RecordingState == RecordingStateKind.Recording) CancelRecording();
        StopPlaying();
        CurrentMode = Mode.Text;
    }

    // ===== 录音（按住说话 / 点击开始结束均调用这里）=====

    public void StartRecording(bool autoStopOnSilence = true)
    {
        // Also blocks starting while the previous session is still Transcribing.
        if (RecordingState != RecordingStateKind.Idle) return;
        BeginRecording(autoStopOnSilence);
    }

    private void BeginRecording(bool autoStopOnSilence)
    {
        if (RecordingState != RecordingStateKind.Idle) return;

        StopPlaying();                 // 打断当前播放
        _voice.CancelSpeak();          // 并让语音服务停止朗读

        // Resets per-session state. Clearing _finalized reopens the first-closer gate for this
        // session.
        LiveTranscript = "";
        _finalized = false;
        _recordStartAt = DateTime.Now;

        // 启动流式识别会话。partial 驱动上屏打字机，final 由会话发出。
        _voice.StartTranscribeStream(
            onPartial: text => RunOnUi(() => LiveTranscript = text),
            onFinal: text => RunOnUi(() => FinishWithFinal(text)),
            onError: () => RunOnUi(OnStreamError));

        // 静音 ≥1s 即截断发送（录音中松开也照常发送）。
        _recorder.SilenceAutoStopSeconds = autoStopOnSilence ? 1.0 : 0.0;
        // Chunks are sent to the streaming session as they are captured. Stop and cancel clear
        // this handler so late chunks are not forwarded.
        _recorder.OnChunk = pcm => _voice.SendAudioChunk(pcm);
        MicLevel = 0;
        // If the recorder fails to start, the stream session opened above is cancelled and the
        // state stays Idle.
        if (_recorder.Start())
        {
            RecordingState = RecordingStateKind.Recording;
        }
        else
        {
            Logger.Warn("[Voice] recorder.Start() 返回 false");
            _recorder.OnChunk = null;
            _voice.CancelTranscribeStream();
            _appState.ShowBubble("无法启动录音，请检查麦克风", BubbleType.Warning, 4000);
        }
    }

    /// <summary>结束说话并发送（双击悬浮球 / 空格键 / 设置按钮 / 静音自动截断）。</summary>
    public void StopRecordingAndSend()
    {
        // A repeated stop, for example silence auto-stop racing a manual stop, does nothing once
        // the state has left Recording.
        if (RecordingState != RecordingStateKind.Recording) return;
        var bytes = _recorder.Stop();
        // Taken at stop time. It later picks which no-speech message NoSpeechRecognized shows.
        var micSilent = _recorder.PeakLevel < 0.02f;   // 全程几乎无电平 = 麦克风根本没采到声音
        _recorder.OnChunk = null;                      // 先解绑：终态后不再转发
        MicLevel = 0;

        // 瞬按过滤：录音不足 0.3 秒（误触/连按）直接取消会话、不识别不发送。
        if (_recordStartAt is { } start && (DateTime.Now - start).TotalSeconds < 0.3)
        {
            // For example, a release after 0.2 s cancels the session, sends nothing and shows no
            // bubble.
            _voice.CancelTranscribeStream();
            LiveTranscript = "";
            RecordingState = RecordingStateKind.Idle;
            return;
        }
        // Transcribing blocks new recordings until one of the closers resets the state to Idle.
        RecordingState = RecordingStateKind.Transcribing;

        // 诊断：用采集电平先分清两种"没识别出来"——根本没采到声音（RMS≈0：麦克风无权限/被禁用/无输入设备/被静音）
        // vs 采到了声音但没认出（太远/太小声/噪声）。两者修复方向完全不同。
        double capRms = _recorder.CapturedRms;
        int capPeak = _recorder.CapturedPeak;
        var partial = (LiveTranscript ?? "").Trim();

        Logger.Info($"[Voice] 停止说话，录音 {bytes.Length} 字节，RMS={capRms:F4} peak={capPeak} partial=「{partial}」");

        // This branch never calls EndTranscribeStream. Either FinishWithFinal or the explicit
        // cancel below closes the stream.
        if (capRms < 0.008)
        {
            // 采集几乎全静音（RMS < 0.008）：
            // - 若流式识别已经出了字，就认它，不要丢用户的话；
            // - 否则大概率根本没采到声音——麦克风无权限/被禁用/无输入设备/被静音，
            //   发一个错误气泡给用户一个明确方向。
            if (partial.Length > 0)
            {
                FinishWithFinal(partial);
                return;
            }
            _voice.CancelTranscribeStream();
            NoSpeechCaptured(capRms);
            return;
        }

        // 采集有电平 → 先把录音做电平归一化，供一次性兜底识别使用。
        var normPcm = MicRecorder.NormalizePcm16(bytes, 0.5, 12.0);
        // 结束流式会话的音频输入；会话关闭前仍会等待最终结果。
        _voice.EndTranscribeStream();
        // One token is shared by the one-shot task and the watchdog. It is stored so that any
        // closer's CancelWatchdog stops both.
        var cts = new CancellationTokenSource();
        _watchdogCts = cts;
        // 后台一次性识别兜底：流式迟迟没出终态时仍有机会拿到结果，结果通过 RunOnUi 回到 UI。
        _ = Task.Run(async () =>
        {
            // The 1.5 s wait gives the streaming final a chance to arrive. Cancellation only ends
            // the wait early, and the _finalized check below then exits.
            try { await Task.Delay(1500, cts.Token); } catch { /* 已到或被取消 */ }
            // This read happens on a thread-pool thread, which is why _finalized is volatile.
            if (_finalized) return;
            string? text = null;
            // Exceptions are logged and leave text null, so the fallbacks below still run.
            try { text = await _voice.TranscribeAsync(normPcm); }
            catch (Exception ex) { Logger.Warn($"[Voice] 一次性识别异常: {ex.Message}"); }
            RunOnUi(() =>
            {
                // Rechecked on the UI thread because another closer may have run during the
                // transcription call.
                if (_finalized || cts.IsCancellationRequested || RecordingState != RecordingStateKind.Transcribing) return;
                // Priority is the one-shot text, then the streaming partial, then the no-speech
                // message.
                if (!string.IsNullOrWhiteSpace(text)) { FinishWithFinal(text!); return; }
                // 一次性识别也没出结果，但流式已经出过字就用它
                if (!string.IsNullOrWhiteSpace(LiveTranscript)) { FinishWithFinal(LiveTranscript); return; }
                NoSpeechRecognized(micSilent);
            });
        });

        // 墙钟看门狗：15 秒后仍未收尾就强制结束。
        _ = Task.Delay(15000, cts.Token).ContinueWith(task =>
        {
            // The delay is cancelled when any closer calls CancelWatchdog.
            if (task.IsCanceled) return;   // 正常结束已 Cancel
            RunOnUi(() =>
            {
                if (_finalized || RecordingState != RecordingStateKind.Transcribing) return;
                Logger.Warn("[Voice] 识别超时兜底收尾");
                if (!string.IsNullOrWhiteSpace(LiveTranscript)) { FinishWithFinal(LiveTranscript); return; }
                NoSpeechRecognized(micSilent);
            });
        }, TaskScheduler.Default);
    }

    /// <summary>统一的成功收尾：确定文本 → 交给聊窗引擎发送。</summary>
    private void FinishWithFinal(string text)
    {
        // First-closer gate. For example, a streaming final that arrives after the one-shot result
        // was already sent is ignored.
        if (_finalized) return;
        _finalized = true;
        CancelWatchdog();
        // The streaming session is closed even when it supplied the final text itself.
        _voice.CancelTranscribeStream();
        var t = (text ?? "").Trim();
        // An empty final falls back to the partial. If both are empty, the state is reset and the
        // method returns silently, with no send and no bubble.
        if (t.Length == 0) t = (LiveTranscript ?? "").Trim();
        RecordingState = RecordingStateKind.Idle;
        LiveTranscript = "";
        MicLevel = 0;
        if (t.Length == 0) return;
        // The text is handed to the chat first; the acknowledgement sound follows only for
        // non-trivial text.
        SendTranscript?.Invoke(t);
        // 非寒暄类内容先播一句应答音，告诉用户已在处理。
        if (!IsTrivialUtterance(t)) _voice.PlayAck();
    }

    /// <summary>采集几乎全静音（RMS 近 0）= 本地根本没采到声：麦克风无权限/被禁用/无输入设备，
    /// 而非只是说话太小声。直接给出"请检查麦克风"的明确文案。</summary>
    private void NoSpeechCaptured(double rms)
    {
        // Unlike NoSpeechRecognized, this does not cancel the stream; its caller has already done
        // so.
        if (_finalized) return;
        _finalized = true;
        CancelWatchdog();
        RecordingState = RecordingStateKind.Idle;
        LiveTranscript = "";
        MicLevel = 0;
        Logger.Warn($"[Voice] 采集能量过低（RMS={rms:F4}），判定没采到语音——提示提高麦克风电平");
        _appState.ShowBubble("没听到你说话——请离麦克风近一点、大声些，或在「声音设置 › 输入设备 › 麦克风加强」调高电平",
            BubbleType.Warning, 6000);
    }

    /// <summary>没听到内容（静音/噪声）：区分"麦克风根本没采到声"与"采到了声但没识别出内容"（太小声/太远/噪声）。</summary>
    private void NoSpeechRecognized(bool micSilent)
    {
        if (_finalized) return;
        _finalized = true;
        CancelWatchdog();
        _voice.CancelTranscribeStream();
        RecordingState = RecordingStateKind.Idle;
        LiveTranscript = "";
        MicLevel = 0;
        if (micSilent)
        {
            Logger.Warn("[Voice] 未采到声音（峰值电平≈0，麦克风可能未授权/被静音/无输入设备）");
            _appState.ShowBubble("没有采集到声音——请确认已选对麦克风、未静音，并在「Windows 设置 › 隐私 › 麦克风」允许桌面应用访问后重试",
                BubbleType.Warning, 6000);
        }
        else
        {
            Logger.Warn("[Voice] 采到声音但未识别出内容（可能离麦太远/太小声/噪声）");
            _appState.ShowBubble("没太听清，请离麦克风近一点、大声一些再说一次", BubbleType.Warning, 5000);
        }
    }

    /// <summary>去掉首尾空白与标点、转小写后，是否为寒暄/应答类短语。</summary>
    private static bool IsTrivialUtterance(string text)
    {
        // Trim only strips the ends, so inner punctuation stays and "你好，在吗" is not trivial.
        // Lowercasing makes "Hello" match "hello".
        var s = text.Trim(' ', '\t', '\n', '，', '。', '！', '？', '、', '~', '～', '.', '!', '?', ',').ToLowerInvariant();
        return TrivialUtterances.Contains(s);
    }

    /// <summary>流式识别不可用（没连上/出错）：不影响已录的音频——一次性兜底还会跑，
    /// 结果仍由那条路径收尾；这里不立刻判死，把机会留给兜底。</summary>
    private void OnStreamError()
    {
        // It neither sets _finalized nor changes state, so the one-shot and the watchdog can still
        // close the session.
        if (_finalized) return;
        Logger.Warn("[Voice] 流式识别不可用，改由一次性识别兜底（不影响本次录音）");
    }

    /// <summary>取消录音（不识别、不发送）。</summary>
    public void CancelRecording()
    {
        // A session in Transcribing cannot be cancelled here.
        if (RecordingState != RecordingStateKind.Recording) return;
        _recorder.OnChunk = null;
        _recorder.Stop();
        _voice.CancelTranscribeStream();
        CancelWatchdog();
        LiveTranscript = "";
        MicLevel = 0;
        RecordingState = RecordingStateKind.Idle;
    }

    private void CancelWatchdog()
    {
        // Exceptions from Cancel are ignored. Clearing the field keeps a later call from touching
        // this session's token.
        try { _watchdogCts?.Cancel(); } catch { /* ignore */ }
        _watchdogCts = null;
    }

    // ===== 播放 =====

    /// <summary>AI 回复到达后调用：语音模式下直接朗读该条消息并进入播放态。</summary>
    public void AutoPlayReplyIfVoiceMode(string messageId, string text)
    {
        if (!IsVoiceMode) return;
        Speak(messageId, text);
    }

    public void TogglePlay(string messageId, string text)
    {
        // The same id stops playback, while any other id starts that message.
        if (PlayingMessageId == messageId) StopPlaying();
        else Speak(messageId, text);
    }

    private void Speak(string messageId, string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return;
        // The completion callback clears the id only if this message is still the current one. A
        // late finish of a replaced message therefore leaves the new one's button alone.
        _voice.Speak(t, null, messageId, () => RunOnUi(() =>
        {
            if (PlayingMessageId == messageId) PlayingMessageId = null;
        }), null);
        PlayingMessageId = messageId;   // 先点亮停止按钮，不必等到真正起播
    }

    public void StopPlaying()
    {
        // When nothing is marked as playing, CancelSpeak is not called.
        if (PlayingMessageId == null) return;
        PlayingMessageId = null;
        _voice.CancelSpeak();
    }

    // ===== INotifyPropertyChanged =====

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no notification.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // The name comes from CallerMemberName, which is the property whose setter called Set.
        RunOnUi(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }

    private static void RunOnUi(Action action)
    {
        var d = Application.Current?.Dispatcher;
        // With no Application dispatcher, or when already on the UI thread, the action runs
        // synchronously. Otherwise it is queued, and the caller continues before it runs.
        if (d == null || d.CheckAccess()) action();
        else d.BeginInvoke(action);
    }
}
