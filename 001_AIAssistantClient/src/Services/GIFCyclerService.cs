/*
 * Rotates a pet animation by exposing the path of one GIF from the application's base directory as
 * an observable property. The constructor scans for GIFs, keeps eat.gif apart from the rotation
 * pool, picks a first GIF and starts a DispatcherTimer. Each tick picks a different GIF and
 * schedules the next tick at a random 8 to 15 seconds. StartFeeding pauses rotation, shows eat.gif
 * for 4 seconds, then resumes, and SkipToNext forces an immediate change.
 */
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AIAssistantClient.Services;

/// <summary>
/// 宠物GIF轮换服务：
/// - 程序根目录下所有GIF文件参与轮换（不区分待机/游动，eat.gif 除外）
/// - 每 8~15 秒随机换一只
/// - 提供 StartFeeding() 方法供外部调用，播放 eat.gif 4 秒后回到普通循环
/// </summary>
public partial class GIFCyclerService : ObservableObject
{
    /// <summary>全局共享实例</summary>
    public static GIFCyclerService Shared { get; } = new();
    /// <summary>
    /// The toolkit generates a CurrentGIFPath property from this field that raises PropertyChanged,
    /// which is how a bound view switches animations.
    /// </summary>
    [ObservableProperty]
    private string _currentGIFPath = string.Empty;

    /// <summary>
    /// The rotation pool is sorted by path, so an index refers to the same file for the lifetime of
    /// the service.
    /// </summary>
    private List<string> _gifPaths = new();
    private DispatcherTimer? _cycleTimer;
    private DispatcherTimer? _feedingTimer;
    /// <summary>
    /// A start value of -1 lets the first pick choose any GIF, since no index equals it.
    /// </summary>
    private int _lastIndex = -1;
    private bool _isFeeding;
    private const double FeedingDuration = 4.0; // eat.gif 播放时长（秒）
    private string? _eatGifPath;
    private readonly Random _rng = new();

    /// <summary>随机换一次 GIF 的时间间隔范围（秒）</summary>
    private const double MinInterval = 8.0;
    private const double MaxInterval = 15.0;

    private GIFCyclerService()
    {
        // The order matters: the pool must exist before picking, and scheduling returns without a
        // timer when the pool has one GIF or none.
        LoadAvailableGIFs();
        PickNextGIF();
        ScheduleNextCycle();
    }

    // ===== 初始化 =====

    /// <summary>扫描程序根目录下所有GIF文件（不区分待机/游动）</summary>
    private void LoadAvailableGIFs()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var all = Directory.GetFiles(dir, "*.gif", SearchOption.TopDirectoryOnly);

        // 识别 eat.gif 专属动图
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "eat.gif" };
        // eat.gif is matched case-insensitively by file name, and stays null if absent, which
        // disables feeding.
        _eatGifPath = all.FirstOrDefault(f => reserved.Contains(Path.GetFileName(f)));

        // 普通轮换池：所有GIF，排除 eat.gif
        _gifPaths = all
            .Where(f => !reserved.Contains(Path.GetFileName(f)))
            .OrderBy(f => f)
            .ToList();
    }

    // ===== 轮换逻辑 =====

    /// <summary>随机挑选下一个 GIF（严格避免与上一次连续相同）</summary>
    private void PickNextGIF()
    {
        if (_gifPaths.Count == 0) return;
        // With one GIF the reroll loop below could never end, so that GIF is shown directly; with
        // none, the path stays unchanged.
        if (_gifPaths.Count == 1) { _lastIndex = 0; CurrentGIFPath = _gifPaths[0]; return; }

        int next;
        // Rerolls until the index differs from the last one, so consecutive GIFs are never the
        // same when there are at least two.
        do { next = _rng.Next(_gifPaths.Count); } while (next == _lastIndex);

        _lastIndex = next;
        CurrentGIFPath = _gifPaths[next];
    }

    /// <summary>设置下一次随机换 GIF 的定时器</summary>
    private void ScheduleNextCycle()
    {
        if (_gifPaths.Count <= 1) return;
        _cycleTimer?.Stop();

        // Example: NextDouble 0.5 gives 8 + 0.5 × 7 = 11.5 seconds.
        var seconds = MinInterval + _rng.NextDouble() * (MaxInterval - MinInterval);
        // A fresh timer is built for each cycle after stopping the previous one, so only one cycle
        // timer is live at a time.
        _cycleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(seconds)
        };
        _cycleTimer.Tick += (_, _) =>
        {
            _cycleTimer.Stop();
            PickNextGIF();
            ScheduleNextCycle();
        };
        _cycleTimer.Start();
    }

    // ===== 投喂逻辑（供外部调用） =====

    /// <summary>
    /// 触发投喂动画：播放 eat.gif 4 秒后回到普通循环。
    /// 幂等调用：如果正在投喂中，忽略重复调用。
    /// </summary>
    public void StartFeeding()
    {
        if (_eatGifPath == null || !File.Exists(_eatGifPath))
        {
            Logger.Warn("[GIFCycler] 找不到 eat.gif，跳过投喂");
            return;
        }

        // A second call during feeding is ignored, so the 4-second window is not restarted.
        if (_isFeeding) return;

        // Rotation is stopped first so a cycle tick cannot replace eat.gif before the feeding
        // timer ends.
        _cycleTimer?.Stop();
        _feedingTimer?.Stop();

        _isFeeding = true;
        CurrentGIFPath = _eatGifPath;

        Logger.Info("[GIFCycler] 🍖 开始投喂");

        _feedingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(FeedingDuration)
        };
        _feedingTimer.Tick += (_, _) =>
        {
            _feedingTimer.Stop();
            _isFeeding = false;
            // 回到普通循环
            PickNextGIF();
            ScheduleNextCycle();
            Logger.Info("[GIFCycler] 投喂结束，恢复游动");
        };
        _feedingTimer.Start();
    }

    /// <summary>跳过当前 GIF，立即切换到下一只（用于事件通知等强制刷新场景）</summary>
    public void SkipToNext()
    {
        _cycleTimer?.Stop();
        PickNextGIF();
        ScheduleNextCycle();
    }
}
