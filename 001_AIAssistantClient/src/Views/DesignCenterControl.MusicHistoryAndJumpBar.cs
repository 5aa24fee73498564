/*
 * Builds two parts of the design center view: the music history list and the horizontal jump bar
 * of capability group tabs. UpdateMusicHistory turns each entry of _design.MusicHistoryItems into
 * a clickable card in HistoryPanel. Cards with an output URL show that URL in the output canvas
 * when clicked and offer open, copy and download actions from a context menu. BuildGroupJumpBar
 * adds one tab per enabled capability group, and clicking a tab scrolls to that group's header.
 * The four mouse handlers share drag state so the jump bar can be scrolled by dragging.
 */
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIAssistantClient.Views;

public partial class DesignCenterControl : UserControl
{
    // ─── 音乐历史面板 ──────────────────────────────────────────────
    private void UpdateMusicHistory()
    {
        var items = _design.MusicHistoryItems;
        // The placeholder shows only when there are no items; cards are added to HistoryPanel
        // whatever the count.
        HistoryEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var accent = new SolidColorBrush(HexToColor("#FF6B35"));
        // This is the same orange as the accent at alpha 26 of 255, about 10% opacity, so it gives
        // a faint tint behind the icon.
        var iconBg = new SolidColorBrush(Color.FromArgb(26, 255, 107, 53));

        foreach (var item in items)
        {
            // 每条卡片
            var card = new Border
            {
                Margin = new Thickness(3, 1, 3, 1),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(8),
                Background = Br("SurfaceBrush"),
                Cursor = Cursors.Hand,
            };

            // 音乐图标
            var iconBorder = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Background = iconBg,
                Child = new TextBlock
                {
                    Text = item.Status == DesignTaskStatus.Failed ? "\uE7BA" : "\uE8D6",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                    Foreground = item.Status == DesignTaskStatus.Failed ? Brushes.Gray : accent,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
            };

            // 文字列
            var prompt = !string.IsNullOrEmpty(item.Prompt) ? item.Prompt
                         : item.Capability == "music_cover" ? "参考翻唱" : "音乐生成";
            // Pending and Running tasks show a progress label, and Failed tasks show a failure
            // label. Finished tasks show their length in seconds with one decimal, so 12345 ms
            // becomes "12.3s". If no duration is known the string stays empty.
            var timeStr = item.Status is DesignTaskStatus.Pending or DesignTaskStatus.Running ? "生成中…"
                          : item.Status == DesignTaskStatus.Failed ? "生成失败"
                          : item.MusicDurationMs is { } dur ? $"{dur / 1000.0:F1}s" : "";

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = prompt, FontSize = 11, FontWeight = FontWeights.Normal,
                Foreground = Br("TextPrimaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The second line is added only when there is something to show, so a card with no
            // duration has just the prompt line.
            if (!string.IsNullOrEmpty(timeStr))
                textStack.Children.Add(new TextBlock
                {
                    Text = timeStr, FontSize = 10,
                    Foreground = item.Status == DesignTaskStatus.Failed
                        ? Brushes.Tomato : Br("TextTertiaryBrush"),
                    Margin = new Thickness(0, 2, 0, 0),
                });

            // 卡片布局
            var innerGrid = new Grid();
            // The columns are icon (auto width), text (takes the remaining width, so the prompt
            // can trim with an ellipsis) and an auto-width third column.
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(iconBorder, 0);
            Grid.SetColumn(textStack, 1);
            innerGrid.Children.Add(iconBorder);
            innerGrid.Children.Add(textStack);
            Grid.SetColumn(textStack, 1);
            textStack.Margin = new Thickness(10, 0, 0, 0);

            // 悬停高亮层
            var hoverOverlay = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(10, 255, 107, 53)),
                Visibility = Visibility.Collapsed,
            };

            // 外层 Grid 叠加悬停和文字
            var outerGrid = new Grid();
            outerGrid.Children.Add(innerGrid);
            // The overlay is added after the content, so it sits on top of it and tints the whole
            // card while the mouse is over it.
            outerGrid.Children.Add(hoverOverlay);
            card.Child = outerGrid;

            card.MouseEnter += (_, _) => hoverOverlay.Visibility = Visibility.Visible;
            card.MouseLeave += (_, _) => hoverOverlay.Visibility = Visibility.Collapsed;

            // 点击 → 查看
            if (item.OutputUrl is { } url)
            {
                card.MouseLeftButtonDown += (_, _) =>
                {
                    // The URL is stored before the canvas and output state are updated, so the
                    // rest of the control sees which output is now shown.
                    _lastOutputUrl = url;
                    ShowUrlInOutputCanvas(url);
                    ShowOutputState(result: true);
                };

                var menu = new ContextMenu();
                var open = new MenuItem { Header = "在浏览器中打开" };
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                open.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

                var copy = new MenuItem { Header = "复制音频链接" };
                copy.Click += (_, _) => ClipboardHelper.TrySetText(url);

                var sep = new Separator();
                var dl = new MenuItem { Header = "下载到本地…" };
                dl.Click += (_, _) => DownloadFromContext(url);

                menu.Items.Add(open); menu.Items.Add(copy); menu.Items.Add(sep); menu.Items.Add(dl);
                card.ContextMenu = menu;
            }
            HistoryPanel.Children.Add(card);
        }
    }

    // ─── 图片工具方法（预加载、缩放）────────────────────────────────────

    /// <summary>使用 WIC 解码并缩放图片为 JPEG 字节流。</summary>
    private static byte[] LoadJpeg(string path, int maxSide = 1024)
    {
        // Any failure while decoding, scaling or encoding is caught, and null is returned instead
        // of bytes.
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not kept open after this
            // call.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();

            BitmapSource src = bmp;
            var w = bmp.PixelWidth;
            var h = bmp.PixelHeight;

            // The image is scaled only when its longer side is over maxSide, and the aspect ratio
            // is kept. For example, 4000x3000 with maxSide 1024 gives a scale of 0.256, which
            // makes it 1024x768. Smaller images are encoded at their original size.
            if (Math.Max(w, h) > maxSide)
            {
                var scale = (double)maxSide / Math.Max(w, h);
                src = new TransformedBitmap(bmp, new ScaleTransform(scale, scale));
            }

            // Every output is re-encoded as JPEG at quality 82, even when no scaling was needed.
            var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(src));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// <summary>同步加载 BitmapImage（OnLoad 缓存）。</summary>
    private static BitmapImage LoadBitmap(string path)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri(path, UriKind.Absolute);
        img.CacheOption = BitmapCacheOption.OnLoad;
        // Because the cache option is OnLoad, the pixels are read synchronously here and the
        // source file is released once this method returns.
        img.EndInit();
        return img;
    }

    // ─── 分组标签横条 ─────────────────────────────────────────────────

    private void GroupJumpScrollViewer_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Records where the drag started and the scroll offset at that time; MouseMove measures
        // from both of these.
        _groupJumpDragging = false;
        _groupJumpDragStart = e.GetPosition(GroupJumpScrollViewer);
        _groupJumpScrollStart = GroupJumpScrollViewer.HorizontalOffset;
    }

    private void GroupJumpScrollViewer_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        // The difference is start minus current X, so moving the mouse left raises the offset and
        // scrolls the content right.
        var diff = _groupJumpDragStart.X - e.GetPosition(GroupJumpScrollViewer).X;
        // Movement of 3 pixels or less counts as a click, not a drag, so a small jitter doesn't
        // scroll the bar.
        if (Math.Abs(diff) > 3)
        {
            _groupJumpDragging = true;
            GroupJumpScrollViewer.ScrollToHorizontalOffset(_groupJumpScrollStart + diff);
        }
    }

    private void GroupJumpScrollViewer_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // After a real drag the release is marked handled, so it stops routing further as an
        // ordinary button-up.
        if (_groupJumpDragging) e.Handled = true;
        _groupJumpDragging = false;
    }

    private void GroupJumpScrollViewer_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _groupJumpDragging = false;
    }

    private void BuildGroupJumpBar(FeatureConfig cfg = null)
    {
        // A passed-in config takes priority, and when cfg is null the control's current feature
        // config is used.
        var config = cfg ?? _featureConfig;

        foreach (var (gn, caps) in DesignCapability.GroupedFrom(_design.RenderableCapabilities))
        {
            // A group gets a tab only if at least one of its capabilities is enabled in the
            // config.
            if (!caps.Any(c => config.IsDesignCapabilityEnabled(c.Id)))
                continue;

            // The tab takes its colour from the group's first capability. Its background is that
            // colour at alpha 31 of 255, about 12% opacity.
            var accent = HexToColor(caps[0].GroupAccentHex);
            var accentBrush = new SolidColorBrush(accent);
            var tabBg      = new SolidColorBrush(Color.FromArgb(31, accent.R, accent.G, accent.B));

            // Uses the short name from GroupShortNames when there is one, otherwise the full group
            // name.
            var displayName = GroupShortNames.TryGetValue(gn, out var s) ? s : gn;
            var card = new Border
            {
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 6, 0),
                Background = tabBg,
                Cursor = Cursors.Hand,
            };
            card.Child = new TextBlock
            {
                Text = displayName,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                FontFamily = App.UiFontFamily,
                Foreground = accentBrush,
            };
            card.MouseLeftButtonDown += (_, _) =>
            {
                // Clicking does nothing if no header has been registered for this group in
                // _groupHeaders.
                if (_groupHeaders.TryGetValue(gn, out var hdr))
                    hdr.BringIntoView();
            };
            GroupJumpBar.Children.Add(card);
        }
    }
}
