/*
 * Pays the WebView2 runtime's startup cost early by building one hidden WebView2 in a host panel
 * and loading a page there. The shared environment is fetched without counting as real use, the
 * core is created, and then the page load races a timer. Whichever finishes first runs Finish,
 * which unhooks, logs the split timings and parks the control on about:blank. On any exception the
 * control is taken out of the host and the shared environment's recorded failure is cleared, so a
 * later on-demand creation can retry. The _started flag lets this run at most once per process,
 * even after a failure.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers;

/// <summary>"让第一次打开快起来"的后台热身：把 WebView2 运行时的代价提前、且在看不见的地方付掉。
/// 运行时是**进程级**单例——进程里只要被建过一次，之后所有 WebView2 控件都吃得到，
/// 所以不必预留/缓存控件：它隐着放在宿主里（left/top = -4000）载入，载入完立刻
/// 收掉事件回 about:blank。</summary>
internal static class WebView2Prewarmer
{
    /// <summary>记录"用户真实打开过网页类面板"的设置键。</summary>
    public const string UsedBeforeKey = "WebView2PanelUsed";
    /// <summary>
    /// Upper bound on the page load; once it passes, Finish runs anyway, because the runtime itself
    /// is already up.
    /// </summary>
    static readonly TimeSpan LoadTimeout  = TimeSpan.FromSeconds(20);
    private const double ViewportWidth    = 1280;
    private const double ViewportHeight   = 800;
    /// <summary>
    /// Canvas.Left/Top only place the control when the host is a Canvas; -4000 on both axes keeps
    /// the 1280×800 view entirely out of sight.
    /// </summary>
    private const double OffscreenOffset  = 4000; // 往左上藏进"屏幕外"

    /// <summary>
    /// Points at the warm-up control while it sits in the host; set back to null on failure.
    /// </summary>
    static Microsoft.Web.WebView2.Wpf.WebView2? _warm;
    static bool _started;


    /// <summary>把一次性的热身窗体挂进给定宿主（必须是一个 UI 面板上的常驻 Panel）。</summary>
    public static async Task WarmAsync(System.Windows.Controls.Panel host, string url)
    {
        // Set before the first await, so a second call made while the first is still running also
        // returns; a failed run is not retried.
        if (_started) return;
        _started = true;
        var sw = Stopwatch.StartNew();
        WebView2? wv = null;
        try
        {
            wv = new WebView2 { Width = ViewportWidth, Height = ViewportHeight, Visibility = System.Windows.Visibility.Visible };
            System.Windows.Controls.Canvas.SetLeft(wv, -OffscreenOffset);
            System.Windows.Controls.Canvas.SetTop(wv,  -OffscreenOffset);
            // Must come before EnsureCoreWebView2Async, which reads the creation properties, so
            // this control uses the same user data folder as every other one.
            WebView2SharedEnvironment.Configure(wv);
            host.Children.Add(wv);
            _warm = wv;
            host.UpdateLayout(); // 强迫挂上可视树
            // countAsUse false keeps the warm-up from firing RealUseObserved.
            var env = await WebView2SharedEnvironment.GetAsync(countAsUse: false);  // 运行时的代价：在这里付，而不是在用户打开的时候付
            await wv.EnsureCoreWebView2Async(env);
            // Split point for the log: msCore is the core creation time, and the rest of sw is the
            // page load.
            long msCore = sw.ElapsedMilliseconds;
            var core = wv.CoreWebView2;
            if (core is null) { Services.Logger.Warn("[WebView2] 后台预热：CoreWebView2 建完仍为 null，放弃这一趟"); return; }
            var timer = new DispatcherTimer { Interval = LoadTimeout };
            bool finished = false;
            // Shared by the load path and the timeout path; the finished flag makes the second
            // caller a no-op.
            void Finish(string how)
            {
                if (finished) return;   // 正常载入完成 vs 超时 只算一次
                finished = true;
                timer.Stop();
                core.NavigationCompleted -= OnLoaded;
                Services.Logger.Info($"[WebView2] 后台预热{how}：建 CoreWebView2 {msCore}ms ＋ 拉页面 {sw.ElapsedMilliseconds - msCore}ms");
                // 不论载入成不成，都把页面收走，只留一个空白 about:blank。
                try { core.Navigate("about:blank"); }
                catch (Exception ex) { Services.Logger.Warn("[WebView2] 后台预热收尾失败: " + ex.Message); }
            }
            // A failed navigation still counts as finished, because the browser processes have
            // already started.
            void OnLoaded(object? _, CoreWebView2NavigationCompletedEventArgs e) => Finish(e.IsSuccess ? "完成" : "页面没拉成（进程仍已热好）");
            timer.Tick += (_, _) => Finish($"超时（{LoadTimeout.TotalSeconds:0} 秒）");
            core.NavigationCompleted += OnLoaded;
            timer.Start();
            // The handler and the timer are attached before Navigate, so a very fast completion
            // cannot be missed.
            core.Navigate(url);
        }
        catch (Exception ex)
        {
            Services.Logger.Warn("[WebView2] 后台预热失败（不影响按需创建）: " + ex.Message);
            // A failed removal is swallowed so the failure reset below still runs.
            try { if (wv is not null) host.Children.Remove(wv); } catch { }
            _warm = null;
            // Without this, later real GetAsync calls would rethrow the cached warm-up exception
            // instead of trying again.
            await WebView2SharedEnvironment.ResetFailureAsync();
        }
    }
}
