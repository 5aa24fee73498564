/*
 * Keeps one CoreWebView2Environment per process, rooted in a fixed per-user folder, and hands the
 * same instance to every caller. GetAsync first checks the cached environment and cached failure
 * without locking. It then takes a one-permit semaphore and checks both again before creating, so
 * concurrent first callers create at most one environment. A creation failure is cached and
 * rethrown to every later caller until ResetFailureAsync clears it; PrewarmAsync and the prewarmer
 * use that reset so a warm-up failure does not block on-demand use. Independently, the first
 * GetAsync call with countAsUse true fires RealUseObserved once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers
{
    /// <summary>
    /// WebView2 共享环境：进程级单例 CoreWebView2Environment，用户数据固定到
    /// %AppData%\AIAssistantClient\WebView2。
    ///
    /// 为什么必须做这两件事：
    /// ① 不设 UserDataFolder → WebView2 运行时落到可执行文件旁的默认路径，
    ///    和安装目录同根，跨版本更新后新 exe 会碰上旧的持久化数据。
    /// ② 多处分别 new CoreWebView2Environment 会各自起一套浏览器进程栈。
    ///
    /// 错误处理：环境创建失败会被记下，之后的调用直接抛出同一个异常，
    /// 直到 <see cref="ResetFailureAsync"/> 把它清掉。
    /// </summary>
    internal static class WebView2SharedEnvironment
    {
        /// <summary>
        /// Set once on success and never cleared, so every later call returns it before touching
        /// the lock.
        /// </summary>
        private static CoreWebView2Environment? _env;
        /// <summary>
        /// Cleared only by ResetFailureAsync, and only while _env is still null.
        /// </summary>
        private static Exception?               _initException;   // 上一次环境创建失败的异常

        // 「真的打开过 WebView2 控件」的观察者：首次**真实**要环境时调一次，回调异常只记日志。
        public static Action? RealUseObserved;

        /// <summary>
        /// Set before the observer is invoked, so an observer that throws is not called again.
        /// </summary>
        static bool _realUseNoted; // 只记一次

        /// <summary>[公开] 给 WebView2 控件设置共享用户数据目录。</summary>
        public static void Configure(Microsoft.Web.WebView2.Wpf.WebView2 webView)
        {
            // Existing creation properties are reused, so only UserDataFolder is overwritten and
            // any other settings stay.
            if (webView.CreationProperties is null)
                webView.CreationProperties = new CoreWebView2CreationProperties();
            webView.CreationProperties.UserDataFolder = UserDataFolder;
        }

        /// <summary>
        /// Single permit: serialises environment creation and failure reset.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _lock = new(1, 1);

        /// <summary>[公开] 共享环境的用户数据目录：%AppData%\AIAssistantClient\WebView2。</summary>
        public static string UserDataFolder { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "AIAssistantClient", "WebView2");

        /// <summary>获取 WebView2 环境，必要时初始化。</summary>
        /// <param name="countAsUse">传 false 表示这次调用只是为了预热运行时（<see cref="PrewarmAsync"/> 专用）
        /// ——不记「真正打开过」。</param>
        public static async Task<CoreWebView2Environment> GetAsync(bool countAsUse = true)
        {
            // Counted before the cache checks, so a real use is recorded even when the environment
            // already exists or creation fails.
            if (countAsUse)
                NoteRealUse();

            if (_env is not null)
                return _env;
            if (_initException is not null)
                throw _initException;

            // The second check under the lock makes a caller that waited behind a creator get that
            // creator's environment or exception instead of creating again.
            await _lock.WaitAsync();
            try
            {
                if (_env is not null) return _env;
                if (_initException is not null) throw _initException;

                try
                {
                    // browserExecutableFolder: null → 固定 evergreen 运行时；UserDataFolder 固定
                    // 不带版本号 → 跨版本稳定。
                    _env = await CoreWebView2Environment.CreateAsync(null, UserDataFolder, null);
                    Services.Logger.Info("[WebView2] shared environment created, userDataFolder=" + UserDataFolder);
                    return _env;
                }
                catch (Exception ex)
                {
                    // 记下失败并抛出；之后的调用直接抛出它，直到 ResetFailureAsync 清掉。
                    // 各调用站点自己 try/catch 决定回落策略。
                    _initException = ex;
                    Services.Logger.Error("[WebView2] environment creation failed: " + ex.Message, null);
                    // The bare throw rethrows to this caller with its stack trace; later callers
                    // get the same cached exception object.
                    throw;
                }
            }
            finally { _lock.Release(); }
        }

        /// <summary>[私有] 首次真实使用时通知观察者（每进程只一次）。</summary>
        private static void NoteRealUse()
        {
            if (_realUseNoted) return;
            _realUseNoted = true;
            try { RealUseObserved?.Invoke(); }
            catch (Exception ex) { Services.Logger.Warn("[WebView2] 记「用过网页面板」失败: " + ex.Message); }
        }

        /// <summary>只预热运行时、不算真实使用；失败时清掉失败记录，不影响之后按需创建。</summary>
        public static async Task PrewarmAsync()
        {
            // Any failure is logged and cleared here, so PrewarmAsync itself never throws.
            try { await GetAsync(countAsUse: false); }
            catch (Exception ex) { Services.Logger.Warn("[WebView2] 预热失败（不影响后续按需创建）: " + ex.Message); await ResetFailureAsync(); }
        }

        public static async Task ResetFailureAsync()
        {
            // Nothing to clear when an environment exists or no failure is recorded; _env is
            // checked again under the lock before clearing.
            if (_env is not null || _initException is null) return;
            await _lock.WaitAsync();
            try
            {
                if (_env is null) _initException = null;
            }
            finally { _lock.Release(); }
            Services.Logger.Info("[WebView2] 已清掉上一次的环境创建失败，下次会重新建");
        }
    }
}
