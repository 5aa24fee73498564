/*
 * Captures 16 kHz 16-bit mono microphone audio through NAudio into an in-memory buffer and tracks
 * its loudness. Start resets the statistics and opens the device. Each capture callback appends
 * the data, passes a copy to OnChunk, updates RMS and peak values under the shared lock, and
 * reports a display level. Once speech onset is seen, sustained quiet raises OnSilenceAutoStop.
 * Stop closes the device and returns the buffered bytes. A static helper boosts quiet PCM toward a
 * target peak.
 */
using System;
using System.IO;
using NAudio.Wave;
namespace AIAssistantClient.Services;
public sealed class MicRecorder
{
  private readonly object _lock = new object();
  private readonly MemoryStream _buffer = new MemoryStream();
  /// <summary>
  /// 16000 samples per second times 2 bytes gives 32000 bytes per second, the divisor Stop uses to
  /// log duration.
  /// </summary>
  private static readonly WaveFormat TargetFormat = new WaveFormat(16000, 16, 1);
  public double SilenceAutoStopSeconds { get; set; } = 1.0;
  /// <summary>
  /// Both thresholds are RMS on a 0 to 1 full scale. After onset, levels between 0.012 and 0.02
  /// reset the silence timer, yet before onset they cannot start speech.
  /// </summary>
  private const double SilenceRms = 0.012;
  private const double SpeechOnsetRms = 0.02;
  private WaveInEvent? _waveIn;
  private bool _isRunning;
  private double _silenceAccum;
  private bool _speechStarted;
  private double _peakLevel;
  private double _sumSq;
  private long _sampleCount;
  private int _peakAbs;
  public Action<float>? OnLevel;
  public Action<byte[]>? OnChunk;
  public Action? OnSilenceAutoStop;
  /// <summary>
  /// This is the RMS of the whole take, not of one block, and it is 0 before any samples arrive.
  /// </summary>
  public double CapturedRms { get { lock (_lock) { return _sampleCount > 0 ? Math.Sqrt(_sumSq / _sampleCount) / 32768.0 : 0; } } }
  public int CapturedPeak { get { lock (_lock) { return _peakAbs; } } }
  public float PeakLevel { get { lock (_lock) { return (float)_peakLevel; } } }
  public bool SpeechDetected { get { lock (_lock) { return _speechStarted; } } }
  public bool IsRecording { get { lock (_lock) { return _isRunning; } } }
  public bool Start()
  {
    lock (_lock)
    {
      // A repeat call reports success and keeps the current buffer intact.
      if (_isRunning)
        return true;
      _buffer.SetLength(0);
      _silenceAccum = 0;
      _speechStarted = false;
      _peakLevel = 0;
      _sumSq = 0;
      _sampleCount = 0;
      _peakAbs = 0;
      try
      {
        _waveIn = new WaveInEvent
        {
          WaveFormat = TargetFormat,
          BufferMilliseconds = 100,
          NumberOfBuffers = 3
        };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();
        _isRunning = true;
        return true;
      }
      catch (Exception ex)
      {
        Logger.Warn("[MicRecorder] 启动录音失败: " + ex.Message);
        // Unhooks and drops a partly built device so the next Start begins fresh.
        DisposeWaveIn();
        _isRunning = false;
        return false;
      }
    }
  }
  public byte[] Stop()
  {
    lock (_lock)
    {
      // The previous take stays readable until the next Start clears it.
      if (!_isRunning)
        return _buffer.ToArray();
      // Cleared before StopRecording so a callback still in flight sees the flag and discards its
      // data.
      _isRunning = false;
      try
      {
        _waveIn?.StopRecording();
      }
      catch
      {
      }
      DisposeWaveIn();
      byte[] result = _buffer.ToArray();
      Logger.Info($"[MicRecorder] 停录：{result.Length} 字节 / {(result.Length / 32000.0):F1}s，峰值电平={_peakLevel:F3}，检测到说话={_speechStarted}");
      return result;
    }
  }
  private void DisposeWaveIn()
  {
    if (_waveIn == null)
      return;
    _waveIn.DataAvailable -= OnDataAvailable;
    _waveIn.RecordingStopped -= OnRecordingStopped;
    try
    {
      _waveIn.Dispose();
    }
    catch
    {
    }
    _waveIn = null;
  }
  private void OnRecordingStopped(object? sender, StoppedEventArgs e)
  {
    if (e.Exception != null)
      Logger.Warn("[MicRecorder] 录音异常终止: " + e.Exception.Message);
  }
  private void OnDataAvailable(object? sender, WaveInEventArgs e)
  {
    int bytesRecorded = e.BytesRecorded;
    if (bytesRecorded <= 0)
      return;
    // OnChunk and the buffer both get this private copy rather than the device's array.
    byte[] chunk = new byte[bytesRecorded];
    Buffer.BlockCopy(e.Buffer, 0, chunk, 0, bytesRecorded);
    lock (_lock)
    {
      if (!_isRunning)
        return;
      _buffer.Write(chunk, 0, bytesRecorded);
    }
    OnChunk?.Invoke(chunk);
    int sampleCount = bytesRecorded / 2;
    if (sampleCount == 0)
      return;
    double sum = 0.0;
    for (int i = 0; i < sampleCount; i++)
    {
      // Samples are little-endian: the low byte comes first.
      short val = (short)(chunk[i * 2] | (chunk[i * 2 + 1] << 8));
      double normalized = val / 32768.0;
      sum += normalized * normalized;
      int abs = Math.Abs((int)val);
      if (abs > _peakAbs)
        _peakAbs = abs;
    }
    lock (_lock)
    {
      _sumSq += sum;
      _sampleCount += sampleCount;
    }
    double rms = Math.Sqrt(sum / sampleCount);
    lock (_lock)
    {
      if (rms > _peakLevel)
        _peakLevel = rms;
      if (!_speechStarted && rms >= SpeechOnsetRms)
        _speechStarted = true;
    }
    // RMS is scaled by 4 and capped at 1, so rms 0.1 shows 0.4 and rms 0.3 shows 1.0.
    float displayLevel = (float)Math.Min(1.0, rms * 4.0);
    OnLevel?.Invoke(displayLevel);
    double threshold = SilenceAutoStopSeconds;
    // A threshold of zero or less disables auto-stop, and quiet before speech onset is never
    // timed.
    if (!(threshold > 0.0) || !_speechStarted)
      return;
    // A 100 ms block is 1600 / 16000 = 0.1 s, so the default 1.0 s needs ten quiet blocks in a
    // row.
    double chunkSeconds = (double)sampleCount / TargetFormat.SampleRate;
    if (rms < SilenceRms)
    {
      _silenceAccum += chunkSeconds;
      if (_silenceAccum >= threshold)
      {
        // The timer resets so the callback fires once per quiet stretch, and capture continues
        // unless the handler calls Stop.
        _silenceAccum = 0.0;
        OnSilenceAutoStop?.Invoke();
      }
    }
    else
    {
      _silenceAccum = 0.0;
    }
  }
  /// <summary>
  /// This only amplifies: gain is targetPeak * 32767 / peak, capped at maxGain. With a peak of
  /// 4096, gain is about 4.0. With a peak of 1000, 16.4 is capped to 12. Input with no samples,
  /// silent input or input already loud enough comes back as the same array.
  /// </summary>
  public static byte[] NormalizePcm16(byte[] pcm, double targetPeak = 0.5, double maxGain = 12.0)
  {
    if (pcm.Length < 2)
      return pcm;
    int sampleCount = pcm.Length / 2;
    int peak = 0;
    for (int i = 0; i < sampleCount; i++)
    {
      int abs = Math.Abs((int)(short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)));
      if (abs > peak)
        peak = abs;
    }
    if (peak == 0)
      return pcm;
    double gain = targetPeak * 32767.0 / peak;
    if (gain <= 1.0)
      return pcm;
    if (gain > maxGain)
      gain = maxGain;
    byte[] result = new byte[pcm.Length];
    for (int j = 0; j < sampleCount; j++)
    {
      short val = (short)(pcm[j * 2] | (pcm[j * 2 + 1] << 8));
      int scaled = (int)Math.Round(val * gain);
      // The result is clamped to the 16-bit range so that loud samples clip instead of wrapping
      // around.
      if (scaled > 32767)
        scaled = 32767;
      else if (scaled < -32768)
        scaled = -32768;
      result[j * 2] = (byte)(scaled & 0xFF);
      result[j * 2 + 1] = (byte)((scaled >> 8) & 0xFF);
    }
    return result;
  }
}
