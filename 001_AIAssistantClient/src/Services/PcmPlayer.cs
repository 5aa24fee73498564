/*
 * Plays a stream of small mono 16-bit 24 kHz PCM chunks. The first Enqueue starts the output
 * device and a 120 ms polling timer under _lock, and later chunks are added to the same buffer.
 * The timer raises OnFinished once the buffer drains after it has seen data. Stop tears everything
 * down, and the next Enqueue starts fresh.
 */
using NAudio.Wave;

namespace AIAssistantClient.Services;

/// <summary>
/// 接收 24kHz PCM16 小块并连续播放的流式播放器。
/// 首 chunk 到达时惰性启动 WaveOutEvent，后续 chunk AddSamples；BufferedWaveProvider
/// 设为「读空则静音」，保证播完后 BufferedBytes == 0，可由轮询判定自然播完。
/// </summary>
public sealed class PcmPlayer
{
    /// <summary>
    /// At 2 bytes per sample and one channel this is 48000 bytes per second, so the 60-second
    /// buffer holds 2,880,000 bytes before overflow is discarded.
    /// </summary>
    private static readonly WaveFormat Format = new(24000, 16, 1);

    private readonly object _lock = new();
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _provider;
    private System.Threading.Timer? _drainTimer;
    /// <summary>
    /// Set only by the timer when it sees queued bytes, so a drain raises OnFinished once per burst
    /// of data.
    /// </summary>
    private bool _hadData;

    /// <summary>播完且无数据排队时回调（在 UI 线程触发）。调用方可挂载以恢复「说话」按钮。</summary>
    public Action? OnFinished;

    private volatile bool _playing;

    /// <summary>正在播放（已启动且缓冲区还有待播字节）。</summary>
    public bool IsPlaying
    {
        // This turns false as soon as the buffer drains, even though the device keeps running and
        // outputs silence.
        get { lock (_lock) return _playing && _provider != null && _provider.BufferedBytes > 0; }
    }

    public void Enqueue(byte[]? pcm)
    {
        if (pcm == null || pcm.Length == 0) return;
        lock (_lock)
        {
            // If startup fails the chunk is dropped; state is reset, so the next Enqueue tries to
            // start again.
            if (!EnsureStartedLocked()) return;
            try { _provider!.AddSamples(pcm, 0, pcm.Length); }
            catch (Exception ex) { Logger.Warn("[PcmPlayer] AddSamples 失败: " + ex.Message); }
        }
    }

    private bool EnsureStartedLocked()
    {
        if (_waveOut != null) return true;
        try
        {
            _provider = new BufferedWaveProvider(Format)
            {
                BufferDuration = TimeSpan.FromSeconds(60),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };
            _waveOut = new WaveOutEvent { DesiredLatency = 200, NumberOfBuffers = 3 };
            _waveOut.Init(_provider);
            _waveOut.Play();
            _hadData = false;
            _playing = true;
            _drainTimer = new System.Threading.Timer(DrainTick, null, 120, 120);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[PcmPlayer] 启动播放失败: " + ex.Message);
            StopLocked();
            return false;
        }
    }

    // 后台轮询：出现过数据后缓冲清空 → 触发 OnFinished（回 UI 线程）。
    private void DrainTick(object? state)
    {
        Action? fin = null;
        lock (_lock)
        {
            if (_provider == null) return;
            if (_provider.BufferedBytes > 0) { _hadData = true; return; }
            // Clearing the flag stops repeat notifications until new data is seen.
            if (_hadData) { _hadData = false; fin = OnFinished; }
        }
        // The handler is captured under the lock but run outside it, so it never executes while
        // holding _lock.
        if (fin != null)
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d != null) d.BeginInvoke(fin);
            else fin();
        }
    }

    public void Stop()
    {
        lock (_lock) StopLocked();
    }

    private void StopLocked()
    {
        // A tick already waiting on the lock then finds _provider null and returns without
        // notifying.
        try { _drainTimer?.Dispose(); } catch { }
        _drainTimer = null;
        try { _waveOut?.Stop(); } catch { }
        try { _waveOut?.Dispose(); } catch { }
        _waveOut = null;
        _provider = null;
        _hadData = false;
        _playing = false;
    }
}
