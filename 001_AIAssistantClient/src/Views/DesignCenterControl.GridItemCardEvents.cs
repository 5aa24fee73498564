/*
 * Handles the pointer and command events of one card in the design history grid. Leaving the card
 * shrinks and fades its hover bar. A click either toggles video playback or opens the preview.
 * Pressing and then moving past the system drag threshold starts a copy drag that carries the URL
 * as text. Mouse-down records dragOrigin and clears dragged, and mouse-move reads both. While a
 * drag runs, control._feedDragActive is set, so a click that arrives then is ignored. Copy and
 * download fetch the image bytes asynchronously, and the clipboard work is sent back to the UI
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    /// <summary>
    /// Sequential layout keeps X before Y in memory, as two 32-bit ints in declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    private sealed partial class HistoryGridItemState
    {
        /// <summary>
        /// Set by the first MediaOpened, so later MediaOpened events no longer pause and rewind the
        /// video.
        /// </summary>
        private bool posterDone;
        /// <summary>
        /// Position of the press in container coordinates, which Card_MouseMove measures the drag
        /// distance against.
        /// </summary>
        private Point dragOrigin;
        /// <summary>
        /// Set once a drag starts, so further MouseMove events during the same press do not start a
        /// second DoDragDrop.
        /// </summary>
        private bool dragged;

        internal void Card_MouseLeave(object sender, MouseEventArgs e)
        {
            // The width animation starts from ActualWidth and falls back to expandedWidth when
            // layout has not measured the bar yet (ActualWidth 0), then eases down to 29 over 280
            // ms.
            var easing = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            };

            // Width goes to 29, opacity goes to 0
            barBg.BeginAnimation(FrameworkElement.WidthProperty,
                new System.Windows.Media.Animation.DoubleAnimation(barBg.ActualWidth > 0 ? barBg.ActualWidth : expandedWidth, 29, TimeSpan.FromMilliseconds(280))
                {
                    EasingFunction = easing
                });
            // A favourited card keeps its bar visible, so only a non-favourite card fades out.
            if (!isFav)
            {
                var t = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = easing
                };
                // isFav is checked again on completion because it may change during the 300 ms
                // fade; the faded bar then stops taking hits so it cannot catch clicks.
                t.Completed += (_, _) =>
                {
                    if (!isFav) { barBg.IsHitTestVisible = false; }
                };
                barBg.BeginAnimation(UIElement.OpacityProperty, t);
            }
            bottomBarBg.Visibility = System.Windows.Visibility.Collapsed;
        }

        internal void Card_Click(object sender, MouseButtonEventArgs e)
        {
            // 1. 点到工具按钮或正在拖拽时忽略
            if (e.OriginalSource is FrameworkElement fe)
            {
                // TemplatedParent catches clicks on parts inside a button's template, not only on
                // the Button itself.
                if (fe.TemplatedParent is Button || fe is Button) return; // 点的是工具按钮
            }
            // The mouse-up that ends a drag would otherwise count as a click.
            if (control._feedDragActive) return;

            // 2. 视频：点击仅作为【暂停 / 继续播放】开关，不再弹独立的播放器窗口。
            if (isVideo && video != null)
            {
                // When the card is marked videoBroken, the URL goes to the shell's default handler
                // and the card does no playback.
                if (videoBroken)
                {
                    // 客户端播不了 → 用系统默认浏览器打开
                    control.ShowFeedToast("这段视频客户端播不了，已在浏览器打开");
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (Exception ex) { Services.Logger.Warn($"[Design] 视频转浏览器也失败 url={url} err={ex.Message}"); }
                    return;
                }
                try
                {
                    if (videoPlaying)
                    {
                        video.Pause();
                        if (playOverlay != null) playOverlay.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        video.Play();
                        if (playOverlay != null) playOverlay.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    // The flag flips only after Pause or Play returns. If either call throws, the
                    // flag stays as it was and the error is swallowed.
                    videoPlaying = !videoPlaying;
                }
                catch
                {
                }
                return;
            }

            // 3. 预览（可在历史中左右切换）
            control.TryOpenFromFeed(item, snapshot, url);
        }

        internal async Task CopyImageToClipboardAsync()
        {
            byte[]? bytes = await ThumbnailDiskCache.FetchRawBytesAsync(url);
            // A null result means nothing could be fetched, and the copy ends silently without a
            // toast.
            if (bytes == null) return;

            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole stream at EndInit, and Freeze then lets the bitmap be used
            // from the dispatcher thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();

            // After the await, the code may not be on the UI thread, so the clipboard and toast
            // calls are sent to it with Invoke.
            control.Dispatcher.Invoke(() =>
            {
                ClipboardHelper.TrySetImage(bmp);
                control.ShowFeedToast("已复制到剪贴板");
            });
        }

        internal async Task DownloadResultAsync(string format, string downloadsDir, string outPath)
        {
            // If the export reports failure, the downloads folder is not opened. A failure to open
            // the folder is ignored.
            if (!await control.ExportImageAsync(url, format, outPath, "已保存至下载文件夹")) return;
            try { Process.Start(new ProcessStartInfo(downloadsDir) { UseShellExecute = true }); } catch { }
        }

        internal void Video_MediaOpened(object sender, RoutedEventArgs e)
        {
            // 首帧当封面：只处理一次；没在播放时停在开头
            if (posterDone)
                return;
            posterDone = true;
            // A video the user already started keeps playing. Otherwise it is paused at position
            // zero, so its first frame serves as the cover.
            if (videoPlaying)
                return;
            try
            {
                video.Pause();
                video.Position = TimeSpan.Zero;
            }
            catch
            {
            }
        }

        internal void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragOrigin = e.GetPosition(container);
            dragged = false;
        }

        internal void Card_MouseMove(object sender, MouseEventArgs me)
        {
            if (me.LeftButton != MouseButtonState.Pressed || dragged)
                return;

            var p = me.GetPosition(container);
            // The drag starts only when either axis moves at least the system minimum. For
            // example, 2 px across and 1 px down stays a click when both minimums are 4.
            if (Math.Abs(p.X - dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            dragged = true;
            control._feedDragActive = true;
            var data = new DataObject();
            // The URL is set under both text formats, so drop targets that accept either one can
            // read it.
            data.SetData(DataFormats.UnicodeText, url);
            data.SetData(DataFormats.Text, url);
            control.SetFeedDragHighlight(true);
            var img = (bg.Child as Image)?.Source;
            // 挂一张拖拽跟随的图，拖完/取消自己摘掉
            var removeGhost = control.AttachDragGhost(container, img);
            try
            {
                // DoDragDrop blocks until the drop or cancel, so the finally block runs only after
                // the drag has ended. It removes the ghost, the highlight and both drag flags.
                DragDrop.DoDragDrop(container, data, DragDropEffects.Copy);
            }
            finally
            {
                removeGhost();
                control.SetFeedDragHighlight(false);
                control._feedDragActive = false;
                dragged = false;
            }
        }
    }
}
