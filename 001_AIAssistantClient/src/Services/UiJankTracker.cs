/*
 * Measures UI-thread stalls by scheduling a 100 ms DispatcherTimer tick on the UI thread and
 * treating any extra delay of at least 150 ms, but under 8 s, as one stall. Each stall goes into a
 * six-slot histogram and into a count keyed by scene and bucket. Active seconds accumulate only
 * while some app window is active. All counters belong to one local calendar day and are shared
 * under _gate. They are saved as JSON in the application data folder at most every 5 s unless
 * forced, and Start reloads them only if the saved day is today. On a day change the totals are
 * logged as a daily report and then reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AIAssistantClient.Services;

/// <summary>
/// 主线程卡顿统计。
///
/// 方法：UI 线程上每 100ms 排一次 Normal 优先级的定时回调并测量"实际调度间隔"，
/// 超出 100ms 的部分达到 150ms 即记为一次卡顿（主线程被长任务/GC/层级遍历占住，
/// 即用户肉眼感知到的卡顿）。计时器本身运行在主线程上，不需要额外线程。
/// 统计按天聚合、落盘，同一天内跨重启不丢。
/// </summary>
public static class UiJankTracker
{
    // 延迟 >= 150ms 记为一档，300ms/500ms/1s/2s/4s 分桶
    private static readonly double[] BucketFloorsMs = { 150, 300, 500, 1000, 2000, 4000 };
    /// <summary>
    /// Display names line up index by index with BucketFloorsMs; they form the bucket part of
    /// context keys and of the jank_* report fields.
    /// </summary>
    private static readonly string[] BucketNames = { "150ms", "300ms", "500ms", "1s", "2s", "4s" };

    private const double TickMs = 100;
    // 系统睡眠唤醒/调试器断点下的单次间隔膨胀会被剔除，不计入
    private const double SuspendGuardMs = 8000;
    // 卡顿前这个窗口内发生过滚动，归为"滚动中卡顿"子场景
    private const double ScrollWindowMs = 500;

    /// <summary>
    /// Supplies the scene label for each stall; CurrentScene splits it on '|', and a null or
    /// throwing provider yields "other".
    /// </summary>
    public static Func<string>? SceneProvider;

    private static DispatcherTimer? _timer;
    /// <summary>
    /// Time of the previous tick; the next interval is measured from here.
    /// </summary>
    private static DateTime _lastTick = DateTime.MinValue;
    private static DateTime _lastScroll = DateTime.MinValue;
    /// <summary>
    /// DateTime.MinValue means the active clock is stopped; otherwise it marks when the current
    /// active stretch began.
    /// </summary>
    private static DateTime _activeSince = DateTime.MinValue;
    private static readonly object _gate = new();

    // 按天聚合
    private static string _day = "";
    /// <summary>
    /// Count of ticks taken while active today; it also spaces the day-change checks every 3000
    /// ticks.
    /// </summary>
    private static long _samples;
    private static readonly long[] _histogram = new long[6];
    private static double _activeSeconds;
    private static double _maxLagMs;
    /// <summary>
    /// Stall counts keyed by "scene|bucket", for example "home|500ms".
    /// </summary>
    private static readonly Dictionary<string, long> _contextCounts = new();

    private static string _statePath = "";
    private static DateTime _lastSave = DateTime.MinValue;

    // 热路径上的 O(1) 标记
    public static void NoteScroll() => _lastScroll = DateTime.Now;

    public static void Start()
    {
        // A second call is ignored, so the timer and the handlers are attached once.
        if (_timer != null) return;

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AIAssistantClient");
        Directory.CreateDirectory(dir);
        _statePath = Path.Combine(dir, "uiperf.json");
        // Loading runs before _day is set, and a loaded day is accepted only if it equals today,
        // so _day ends up as today either way.
        LoadState();

        _day = Today();
        _lastTick = DateTime.Now;
        // If no window is active yet, the clock stays stopped until the first active tick or the
        // Activated event.
        _activeSince = IsActive() ? DateTime.Now : DateTime.MinValue;

        // 计时器跑在主线程上——它测到的间隔可以直接读作主线程的响应能力。
        _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(TickMs)
        };
        _timer.Tick += (_, _) => Sample();
        _timer.Start();

        if (Application.Current is { } app)
        {
            app.Activated += (_, _) =>
            {
                _activeSince = DateTime.Now;
                _lastTick = DateTime.Now;
                RollDayIfNeeded();
            };
            app.Deactivated += (_, _) => StopClock();
        }
    }

    public static void ReportNow() => Report(force: true);

    private static void Sample()
    {
        var now = DateTime.Now;
        // With a nominal 100 ms tick, an elapsed time of 720 ms gives a lag of 620 ms, which falls
        // in the "500ms" bucket.
        var elapsed = (now - _lastTick).TotalMilliseconds;
        _lastTick = now;

        // Ticks while no window is active are neither counted nor timed; StopClock does nothing if
        // the clock is already stopped.
        if (!IsActive())
        {
            StopClock();
            return;
        }
        if (_activeSince == DateTime.MinValue) _activeSince = now;

        lock (_gate)
        {
            _samples++;
            // 3000 ticks of 100 ms is about five minutes of active time between day-change checks.
            if (_samples % 3000 == 0) RollDayIfNeeded();
        }

        var lag = elapsed - TickMs;
        if (lag < BucketFloorsMs[0]) return;      // 150ms 内的正常抖动
        if (lag >= SuspendGuardMs) return;        // 长时间空闲/睡眠膨胀，不算卡顿

        var bucket = 0;
        // Floors ascend, so this picks the highest floor not above lag: a lag of 620 passes 150,
        // 300 and 500, fails 1000, and gives index 2.
        for (var i = 0; i < BucketFloorsMs.Length; i++)
            if (lag >= BucketFloorsMs[i]) bucket = i;

        var scene = CurrentScene();
        lock (_gate)
        {
            _histogram[bucket]++;
            if (lag > _maxLagMs) _maxLagMs = lag;
            var key = scene + "|" + BucketNames[bucket];
            _contextCounts[key] = _contextCounts.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        // This save is unforced, so it is skipped when the last save was under 5 s ago.
        SaveState();
    }

    private static string CurrentScene()
    {
        string scene;
        try { scene = SceneProvider?.Invoke() ?? "other"; }
        catch { scene = "other"; }

        // A scroll within the last 500 ms inserts "scroll" before the first part starting with
        // "m", or appends it: "home|m2" becomes "home|scroll|m2", and "home" becomes
        // "home|scroll".
        if ((DateTime.Now - _lastScroll).TotalMilliseconds <= ScrollWindowMs)
        {
            var parts = scene.Split('|').ToList();
            var idx = parts.FindIndex(p => p.StartsWith("m"));
            if (idx >= 0) parts.Insert(idx, "scroll"); else parts.Add("scroll");
            scene = string.Join("|", parts);
        }

        return scene;
    }

    private static bool IsActive()
    {
        // Any exception while reading the windows counts as inactive.
        try { return Application.Current?.Windows.Cast<Window>().Any(w => w.IsActive) == true; }
        catch { return false; }
    }

    private static void StopClock()
    {
        if (_activeSince == DateTime.MinValue) return;
        // Folds the open active stretch into _activeSeconds and force-saves, so the time survives
        // a restart.
        lock (_gate) _activeSeconds += (DateTime.Now - _activeSince).TotalSeconds;
        _activeSince = DateTime.MinValue;
        SaveState(force: true);
    }

    // 跨天先出一份日报再清零，报告能覆盖完整的一天
    private static void RollDayIfNeeded()
    {
        // Compares local date strings, so the day rolls at local midnight; the old day's report is
        // logged before the counters are cleared.
        if (Today() == _day) return;
        Report(force: false);
        lock (_gate)
        {
            _day = Today();
            _samples = 0;
            _activeSeconds = 0;
            _maxLagMs = 0;
            Array.Clear(_histogram);
            _contextCounts.Clear();
        }
        SaveState(force: true);
    }

    private static void Report(bool force)
    {
        // Closing the clock first makes _activeSeconds include the current stretch; the next
        // active tick reopens it.
        StopClock();
        string date;
        long samples, total;
        double activeMin, maxLag;
        var hist = new long[6];
        string topContext;

        lock (_gate)
        {
            date = _day;
            samples = _samples;
            total = _histogram.Sum();
            activeMin = Math.Round(_activeSeconds / 60.0, 1);
            maxLag = Math.Round(_maxLagMs);
            Array.Copy(_histogram, hist, 6);
            topContext = string.Join(",", _contextCounts
                .OrderByDescending(kv => kv.Value)
                .Take(5)
                .Select(kv => $"{kv.Key}={kv.Value}"));
        }

        // An unforced report for a day with no samples and no stalls is skipped; ReportNow always
        // logs.
        if (!force && total == 0 && samples == 0) return;

        // jank_per_min divides stalls by rounded active minutes, so 12 stalls over 30.0 minutes
        // gives 0.40; zero active minutes gives 0.
        var fields = new Dictionary<string, string>
        {
            ["metric"] = "ui_jank_daily",
            ["date"] = date,
            ["active_min"] = activeMin.ToString("0.0"),
            ["samples"] = samples.ToString(),
            ["jank_total"] = total.ToString(),
            ["jank_per_min"] = (activeMin > 0 ? Math.Round(total / activeMin, 2) : 0).ToString("0.00"),
            ["max_lag_ms"] = maxLag.ToString("0"),
            ["p95_lag_ms"] = EstimateP95(hist, total).ToString("0"),
            ["top_context"] = topContext
        };
        for (var i = 0; i < 6; i++) fields["jank_" + BucketNames[i]] = hist[i].ToString();

        AppLogger.Info("UIPerf", $"UI 卡顿日报 {date} 共 {total} 次 / 活跃 {activeMin:0.0} 分钟", fields);
    }

    // 用档位下限估个百分位，只进日志不做门禁
    private static double EstimateP95(long[] buckets, long total)
    {
        if (total == 0) return 0;
        // Walks the cumulative counts until they reach 95% of the total and returns that bucket's
        // floor: counts {10,5,3,1,1,0} give a total of 20 and a rank of 19, which is reached at
        // index 3, so the result is 1000 ms.
        var rank = total * 0.95;
        long acc = 0;
        for (var i = 0; i < buckets.Length; i++)
        {
            acc += buckets[i];
            if (acc >= rank) return BucketFloorsMs[i];
        }
        return BucketFloorsMs[^1];
    }

    // 落盘的按天统计状态
    private sealed class State
    {
        public string Day { get; set; } = "";
        public long Samples { get; set; }
        public double ActiveSeconds { get; set; }
        public double MaxLagMs { get; set; }
        /// <summary>
        /// Six slots matching the bucket arrays; LoadState copies this array only when its length
        /// is 6.
        /// </summary>
        public long[] Histogram { get; set; } = new long[6];
        public Dictionary<string, long> ContextCounts { get; set; } = new();
    }

    private static void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath)) return;
            var s = JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath));
            // A file from an earlier day is ignored rather than merged.
            if (s == null || s.Day != Today()) return;
            lock (_gate)
            {
                _day = s.Day;
                _samples = s.Samples;
                _activeSeconds = s.ActiveSeconds;
                _maxLagMs = s.MaxLagMs;
                if (s.Histogram.Length == 6) Array.Copy(s.Histogram, _histogram, 6);
                foreach (var kv in s.ContextCounts) _contextCounts[kv.Key] = kv.Value;
            }
        }
        catch { /* 状态文件坏了就当新开始 */ }
    }

    private static void SaveState(bool force = false)
    {
        if (string.IsNullOrEmpty(_statePath)) return;
        var now = DateTime.Now;
        // 采样路径上的写盘必须限流，否则卡顿期间主线程会被 IO 雪上加霜
        if (!force && (now - _lastSave).TotalSeconds < 5) return;
        // _lastSave is set before the write is attempted, so a failed write still starts the 5 s
        // window.
        _lastSave = now;

        try
        {
            State snapshot;
            lock (_gate)
            {
                snapshot = new State
                {
                    Day = _day,
                    Samples = _samples,
                    ActiveSeconds = _activeSeconds,
                    MaxLagMs = _maxLagMs,
                    Histogram = (long[])_histogram.Clone(),
                    ContextCounts = new Dictionary<string, long>(_contextCounts)
                };
            }
            // The snapshot is serialized on the calling thread; only the file write moves to a
            // background task, and its errors are swallowed.
            var json = JsonSerializer.Serialize(snapshot);
            var path = _statePath;
            Task.Run(() =>
            {
                try { File.WriteAllText(path, json); } catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Local date as yyyy-MM-dd; the saved day and every day-change check use this string.
    /// </summary>
    private static string Today() => DateTime.Now.ToString("yyyy-MM-dd");
}
