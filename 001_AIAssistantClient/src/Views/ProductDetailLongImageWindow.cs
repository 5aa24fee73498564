/*
 * Builds a window entirely in code that shows one image, loaded from a URL, scaled to the window
 * width inside a vertically scrolling area. Along the bottom sit a Save As button and a Close
 * button. Save As downloads the URL again and writes the bytes unchanged to the chosen file.
 */
using System;
using System.Net.Http;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 长图拼合预览窗：展示拼合后的商详长图，并提供另存为按钮。
    /// </summary>
    internal sealed class ProductDetailLongImageWindow : System.Windows.Window
    {
        public ProductDetailLongImageWindow(string url)
        {
            Title = "商详页拼合长图";
            Width = 520;
            Height = 720;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // A resource reference rather than a fixed brush, so the background follows changes to
            // the BackgroundBrush resource.
            SetResourceReference(BackgroundProperty, "BackgroundBrush");

            var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12) };
            var bar = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 10, 0, 0),
            };
            var saveBtn = new System.Windows.Controls.Button
            {
                Content = "另存为…",
                Width = 100,
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
            };
            // The file is fetched afresh with its own HttpClient rather than taken from the
            // displayed bitmap. The response bytes are written without any re-encoding.
            saveBtn.Click += async (_, _) =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "商品详情页长图.jpg",
                    Filter = "JPEG 图片|*.jpg",
                };
                // Cancelling the dialog returns before any download starts.
                if (dlg.ShowDialog() != true)
                    return;
                try
                {
                    using var http = new System.Net.Http.HttpClient();
                    byte[] bytes = await http.GetByteArrayAsync(url);
                    System.IO.File.WriteAllBytes(dlg.FileName, bytes);
                }
                catch (Exception ex)
                {
                    // A failed download or a failed write both end up in this message box, and the
                    // window stays open.
                    System.Windows.MessageBox.Show("保存失败：" + ex.Message);
                }
            };
            // IsCancel makes Escape press this button.
            var closeBtn = new System.Windows.Controls.Button
            {
                Content = "关闭",
                Width = 80,
                IsCancel = true,
            };
            bar.Children.Add(saveBtn);
            bar.Children.Add(closeBtn);
            // The bar is docked to the bottom and added before the ScrollViewer, so the
            // ScrollViewer, as the last child, fills the remaining space.
            System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(bar);

            var image = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
            // A malformed URL throws from the Uri constructor. The catch leaves the image empty,
            // but the window still opens.
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(url);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                image.Source = bmp;
            }
            catch { }
            root.Children.Add(new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Content = image,
            });
            Content = root;
            AppTitleBar.Install(this, 6);
        }
    }
}
