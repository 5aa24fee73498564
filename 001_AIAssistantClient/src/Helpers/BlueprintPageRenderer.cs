/*
 * Captures each chapter's HTML as a 2560×1440 PNG. Each page is written to a temp file, a WebView2
 * navigates to it, FitScript fits the body to the viewport, and after a short wait
 * CapturePreviewAsync takes the image. RenderAllAsync walks the pages in order through
 * RenderOneAsync. RenderOneAsync first tries one reused off-screen WebView parked far outside a
 * caller-supplied Canvas. Once that view returns nothing or a single-colour image, it switches for
 * good to the caller's FallbackWebView. The give-up flag lasts for the renderer's lifetime, while
 * UsedFallback is reset on each RenderAllAsync call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIAssistantClient.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIAssistantClient.Helpers
{
    /// <summary>
    /// 把排版交付页逐章截图回来（走 WebView2 CapturePreviewAsync），供本地 docx 生成用。
    /// </summary>
    internal sealed class BlueprintPageRenderer : System.IDisposable
    {
        /// <summary>
        /// 截图视口尺寸：2560×1440（16:9）。
        /// </summary>
        public const int RenderWidth = 2560;
        /// <summary>
        /// The off-screen view is sized to these values. FitScript then sets body zoom to
        /// clientWidth / body width, so a body laid out 1280 px wide in a 2560 px viewport gets
        /// zoom 2. It is also centred vertically, and any overflow is cut off.
        /// </summary>
        public const int RenderHeight = 1440;

        /// <summary>
        /// 把 body 按视口宽度等比缩放，并让页面在视口里纵向居中、裁掉溢出。
        /// </summary>
        public const string FitScript = @"(function(){
    var html = document.documentElement;
    var body = document.body;
    if (!body) return;
    var vw = html.clientWidth;
    body.style.zoom = '1';
    var bw = Math.max(body.scrollWidth, body.offsetWidth);
    if (bw > 0 && vw > 0) body.style.zoom = String(vw / bw);
    html.style.height = '100%';
    html.style.display = 'flex';
    html.style.flexDirection = 'column';
    html.style.justifyContent = 'center';
    html.style.overflow = 'hidden';
    body.style.margin = '0 auto';
    body.style.overflowX = 'hidden';
})();";

        /// <summary>
        /// SettleDelay is awaited after FitScript and before the capture. NavigateTimeout caps the
        /// wait for NavigationCompleted on each page; when it runs out, that page yields null.
        /// </summary>
        private static readonly System.TimeSpan SettleDelay = System.TimeSpan.FromMilliseconds(400);
        private static readonly System.TimeSpan NavigateTimeout = System.TimeSpan.FromSeconds(20);

        /// <summary>
        /// The Canvas the off-screen view is added to; Dispose removes the view from it again.
        /// </summary>
        private readonly Canvas _host;

        /// <summary>屏外截不到画面时改用的预览 WebView。</summary>
        public WebView2? FallbackWebView { get; set; }

        /// <summary>
        /// 切到回落截图前调用的钩子（由调用方把预览侧指回去）。
        /// </summary>
        public System.Action? PrepareFallback { get; set; }

        /// <summary>本次会话是否改走了预览 WebView 截图。</summary>
        public bool UsedFallback { get; private set; }

        /// <summary>
        /// 一旦屏外宿主截不到画面就置位，之后不再试屏外。
        /// </summary>
        private bool _offscreenGiveUp;

        /// <summary>复用的屏外截图宿主（各章共用一个）。</summary>
        private WebView2? _offscreen;

        public BlueprintPageRenderer(Canvas host)
        {
            _host = host;
        }

        /// <summary>按顺序截每一章；截不到的一章以 null 交给回调。</summary>
        public async Task RenderAllAsync(
            System.Collections.Generic.IReadOnlyList<string> pages,
            System.Guid sessionId,
            System.Action<int, byte[]> onPage,
            CancellationToken ct)
        {
            // Only UsedFallback is reset here. _offscreenGiveUp is not, so a renderer that already
            // gave up goes straight to the fallback on the next run and reports it again.
            UsedFallback = false;
            for (int i = 0; i < pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                byte[]? png = await RenderOneAsync(pages[i], sessionId, i, ct);
                // Checking again after the await means a page finished after cancellation is never
                // handed to onPage.
                ct.ThrowIfCancellationRequested();
                // onPage gets one call per page, in order. The value passed is null when neither
                // view produced an image.
                onPage(i, png!);
            }
        }

        private async Task<byte[]?> RenderOneAsync(string html, System.Guid sessionId, int index, CancellationToken ct)
        {
            if (!_offscreenGiveUp)
            {
                // The off-screen view is created or initialised lazily on first use. A null or
                // single-colour result is read as "off-screen capture does not work here", not as
                // a bad page.
                byte[]? png = await CaptureWithAsync(await EnsureOffscreenAsync(), html, sessionId, index, ct);
                if (png != null && !IsUniform(png)) return png;

                // The page that just failed is captured again by the fallback below, so it is not
                // lost. PrepareFallback runs only at this switch, and its exceptions are swallowed
                // so the hook cannot stop the fallback.
                _offscreenGiveUp = true;
                UsedFallback = true;
                Logger.Warn("[Blueprint] 屏外截图拿不到画面（回图为空或纯色），改用屏上的预览 WebView 逐页截");
                try { PrepareFallback?.Invoke(); } catch { /* ignore */ }
            }

            WebView2? fallback = FallbackWebView;
            // Off-screen capture is never retried, so without an initialised fallback view every
            // later page also returns null.
            if (fallback?.CoreWebView2 == null)
            {
                Logger.Error("[Blueprint] 屏外截图不可用，且没有可回落的预览 WebView");
                return null;
            }
            UsedFallback = true;
            return await CaptureWithAsync(fallback, html, sessionId, index, ct);
        }

        private async Task<WebView2?> EnsureOffscreenAsync()
        {
            // There are three states. A ready view is reused. A created view whose core is not yet
            // initialised only re-runs the init. With no view, one is created and placed at canvas
            // offsets −4560, −3440.
            if (_offscreen?.CoreWebView2 != null) return _offscreen;
            if (_offscreen == null)
            {
                var wv = new WebView2 { Width = RenderWidth, Height = RenderHeight, Visibility = Visibility.Visible };
                Canvas.SetLeft(wv, -(RenderWidth + 2000));
                Canvas.SetTop(wv, -(RenderHeight + 2000));
                WebView2SharedEnvironment.Configure(wv);
                _host.Children.Add(wv);
                _offscreen = wv;
            }
            await _offscreen.EnsureCoreWebView2Async(await WebView2SharedEnvironment.GetAsync(true));
            return _offscreen;
        }

        /// <summary>
        /// 从 PNG 解码后抽样扫描：抽到的像素全是同一个颜色 → 认作没拿到画面。
        /// </summary>
        internal static bool IsUniform(byte[] png)
        {
            try
            {
                using var s = new MemoryStream(png);
                BitmapSource src = new PngBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // Converting to Bgra32 guarantees 4 bytes per pixel, which the stride w*4 and
                // offset x*4 below rely on.
                if (src.Format != PixelFormats.Bgra32)
                    src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

                int w = src.PixelWidth, h = src.PixelHeight;
                if (w == 0 || h == 0) return true; // 空图按没拿到画面处理

                int stride = w * 4;
                var row = new byte[stride];
                uint first = 0;
                bool have = false;
                // The sampling step is max(1, size/24). For 2560×1440 that checks rows 0, 60, …,
                // 1380 and columns 0, 106, …, 2544, which is 600 pixels in all. The scan stops at
                // the first pixel that differs from the first sample.
                for (int y = 0; y < h; y += Math.Max(1, h / 24))
                {
                    src.CopyPixels(new Int32Rect(0, y, w, 1), row, stride, 0);
                    for (int x = 0; x < w; x += Math.Max(1, w / 24))
                    {
                        int i = x * 4;
                        // Packs the B, G, R, A bytes into one uint so each sample compares in a
                        // single step, alpha included.
                        uint p = (uint)(row[i] | row[i + 1] << 8 | row[i + 2] << 16 | row[i + 3] << 24);
                        if (!have) { first = p; have = true; }
                        else if (p != first) return false;
                    }
                }
                return true;
            }
            catch
            {
                return true; // 解析不了也按没拿到画面处理
            }
        }

        /// <summary>
        /// 把一页写到临时 .html 文件，导航过去后截图。
        /// </summary>
        private static async Task<byte[]?> CaptureWithAsync(WebView2 wv, string html, System.Guid sessionId, int index, CancellationToken ct)
        {
            string? tmp = null;
            try
            {
                if (wv.CoreWebView2 == null) return null;

                // The session id and page index in the name keep pages and sessions from
                // overwriting each other's file; the finally block deletes it.
                tmp = Path.Combine(Path.GetTempPath(), $"bp_shot_{sessionId:N}_p{index}.html");
                await File.WriteAllTextAsync(tmp, html, System.Text.Encoding.UTF8, ct);

                // RunContinuationsAsynchronously keeps the awaiting code from running inside the
                // NavigationCompleted handler. TrySetResult ignores any later events.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                void Handler(object? _, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
                wv.CoreWebView2.NavigationCompleted += Handler;
                try
                {
                    wv.CoreWebView2.Navigate(new System.Uri(tmp).AbsoluteUri);
                    // If ct is cancelled during this wait, the delay finishes first. The page is
                    // then logged as a timeout and returns null, and the check after the await in
                    // RenderAllAsync throws.
                    if (await Task.WhenAny(done.Task, Task.Delay(NavigateTimeout, ct)) != done.Task)
                    {
                        Logger.Warn($"[Blueprint] 第 {index + 1} 页渲染超时");
                        return null;
                    }
                    if (!done.Task.Result)
                    {
                        Logger.Warn($"[Blueprint] 第 {index + 1} 页导航失败");
                        return null;
                    }
                }
                finally
                {
                    // Unsubscribing keeps this page's handler from reacting to the next page's
                    // navigation on the same reused view.
                    wv.CoreWebView2.NavigationCompleted -= Handler;
                }

                // 按当前视口适配并等比缩放章节内容。
                try { await wv.CoreWebView2.ExecuteScriptAsync(FitScript); } catch { }

                // 等样式/图片落地
                await Task.Delay(SettleDelay, ct);

                // A cancellation during SettleDelay throws here and is rethrown by the first
                // catch.
                using var ms = new MemoryStream();
                await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                return ms.ToArray();
            }
            catch (OperationCanceledException)
            {
                throw; // 让外层感知取消
            }
            catch (System.Exception ex)
            {
                Logger.Error($"[Blueprint] 第 {index + 1} 页截图失败: {ex.Message}");
                return null;
            }
            finally
            {
                // Runs on every path, including timeout, failure and cancellation.
                if (tmp != null && File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
            }
        }

        /// <summary>从宿主上移除并释放屏外截图宿主。</summary>
        public void Dispose()
        {
            // Only the off-screen view is released; the fallback view belongs to the caller.
            // Errors are swallowed and the field is cleared regardless, so a second call does
            // nothing.
            if (_offscreen == null) return;
            try { _host.Children.Remove(_offscreen); _offscreen.Dispose(); } catch { }
            _offscreen = null;
        }
    }
}
