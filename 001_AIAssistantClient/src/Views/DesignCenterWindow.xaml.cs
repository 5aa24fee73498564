/*
 * Drives a window where the user picks a design capability, supplies up to two images and a
 * prompt, and asks DesignService to generate an output, then shows progress, the result and a
 * strip of past outputs. The capability list is built once in the constructor. Choosing an entry
 * records it in the service, shows or hides the input panels, and requests that capability's
 * history. Dropped or picked images are re-encoded to JPEG bytes and held in fields until the
 * generate click passes them on. The window follows the service only through PropertyChanged,
 * redrawing the output area on IsGenerating or ActiveTask and the thumbnails on HistoryItems.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public partial class DesignCenterWindow : Window
{
    /// <summary>
    /// Service that owns generation state, the selected capability id and history; this window
    /// reads it and listens to its change notifications.
    /// </summary>
    private readonly DesignService _design;
    /// <summary>
    /// Null only until the constructor selects the first capability; the generate click does
    /// nothing while it is null.
    /// </summary>
    private DesignCapability? _selectedCap;
    /// <summary>
    /// JPEG bytes of the first input image, or null when none is loaded, a load failed, or the slot
    /// was cleared.
    /// </summary>
    private byte[]? _image1Jpeg;
    private byte[]? _image2Jpeg;
    /// <summary>
    /// Set only when a completed task is shown, so a later failure leaves the open and copy buttons
    /// acting on the previous result.
    /// </summary>
    private string? _lastOutputUrl;

    public DesignCenterWindow(DesignService design)
    {
        _design = design;
        InitializeComponent();
        BuildCapabilityList();
        // First throws if All is empty; selecting up front makes _selectedCap non-null and loads
        // the first capability's history.
        SelectCapability(DesignCapability.All.First());

        _design.PropertyChanged += OnDesignServiceChanged;
        // Detaching on close stops the service from calling back into a window that is no longer
        // shown.
        Closed += (_, _) => _design.PropertyChanged -= OnDesignServiceChanged;
    }

    // ── 能力选择器构建 ────────────────────────────────────────────────────

    private void BuildCapabilityList()
    {
        // Each group adds a gray header followed by its own ListBox to CapabilityGroupsPanel, in
        // the order Grouped yields them.
        foreach (var (group, caps) in DesignCapability.Grouped)
        {
            var header = new TextBlock
            {
                Text = group,
                FontSize = 11,
                FontWeight = FontWeights.Normal,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(6, 10, 6, 2),
            };
            CapabilityGroupsPanel.Children.Add(header);

            var listBox = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                ItemContainerStyle = (Style)FindResource("CapItemStyle"),
            };

            foreach (var cap in caps)
            {
                var item = new ListBoxItem { Tag = cap };
                item.Content = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children = {
                        new TextBlock { Text = cap.Icon, FontSize = 13, Margin = new Thickness(0,0,6,0), VerticalAlignment = System.Windows.VerticalAlignment.Center },
                        new TextBlock { Text = cap.Name, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center },
                    }
                };
                // Items sit in separate ListBoxes, one per group, so selecting one clears the other
                // groups' selections, letting a later click on those items raise Selected again.
                item.Selected += (_, _) =>
                {
                    // OfType skips the header TextBlocks that sit in the same panel between the
                    // ListBoxes.
                    foreach (var other in CapabilityGroupsPanel.Children.OfType<ListBox>())
                        if (other != listBox) other.SelectedItem = null;
                    SelectCapability(cap);
                };
                listBox.Items.Add(item);
            }

            CapabilityGroupsPanel.Children.Add(listBox);
        }
    }

    // ── 选择能力 ─────────────────────────────────────────────────────────

    private void SelectCapability(DesignCapability cap)
    {
        // Both the local field and the service's id are set, so the generate path and the service
        // agree on the current capability.
        _selectedCap = cap;
        _design.SelectedCapabilityId = cap.Id;

        WorkspaceTitle.Text = cap.Name;

        // Panels are only hidden, not cleared, so an image or prompt entered earlier stays in its
        // field and is still passed to Generate.
        Image1Panel.Visibility = cap.NeedsImage1 ? Visibility.Visible : Visibility.Collapsed;
        Image2Panel.Visibility = cap.NeedsImage2 ? Visibility.Visible : Visibility.Collapsed;
        PromptPanel.Visibility = cap.NeedsPrompt ? Visibility.Visible : Visibility.Collapsed;

        // The history that comes back is shown when the service raises HistoryItems.
        _design.FetchHistory(cap.Id);
    }

    // ── 图片上传区 — 拖拽 ────────────────────────────────────────────────

    private void ImageZone_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the Copy effect; marking the event handled keeps that effect from
        // being replaced by default handling.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Image1Zone_Drop(object sender, DragEventArgs e)
    {
        // Only the first file of a multi-file drop is used.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            LoadImage1(files[0]);
    }

    private void Image2Zone_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            LoadImage2(files[0]);
    }

    private void Image1Zone_Click(object sender, MouseButtonEventArgs e)
        => PickImage(LoadImage1);

    private void Image2Zone_Click(object sender, MouseButtonEventArgs e)
        => PickImage(LoadImage2);

    /// <summary>
    /// Shared by both zones; the loader argument decides which slot receives the chosen file.
    /// </summary>
    private void PickImage(Action<string> loader)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
            Title = "选择图片"
        };
        // ShowDialog returns bool?, so only an explicit true from OK loads the file.
        if (dlg.ShowDialog(this) == true)
            loader(dlg.FileName);
    }

    private void LoadImage1(string path)
    {
        // The bytes are assigned before the check, so a failed decode empties this slot and
        // returns without touching the preview.
        _image1Jpeg = LoadJpeg(path);
        if (_image1Jpeg == null) return;
        // The preview decodes the original file again rather than the re-encoded bytes.
        Image1Preview.Source = LoadBitmap(path);
        Image1Preview.Visibility = Visibility.Visible;
        Image1Placeholder.Visibility = Visibility.Collapsed;
        Image1ClearBtn.Visibility = Visibility.Visible;
    }

    private void LoadImage2(string path)
    {
        _image2Jpeg = LoadJpeg(path);
        if (_image2Jpeg == null) return;
        Image2Preview.Source = LoadBitmap(path);
        Image2Preview.Visibility = Visibility.Visible;
        Image2Placeholder.Visibility = Visibility.Collapsed;
        Image2ClearBtn.Visibility = Visibility.Visible;
    }

    private void Image1Clear_Click(object sender, RoutedEventArgs e)
    {
        // Restores the same state the slot had before any image was loaded.
        _image1Jpeg = null;
        Image1Preview.Source = null;
        Image1Preview.Visibility = Visibility.Collapsed;
        Image1Placeholder.Visibility = Visibility.Visible;
        Image1ClearBtn.Visibility = Visibility.Collapsed;
    }

    private void Image2Clear_Click(object sender, RoutedEventArgs e)
    {
        _image2Jpeg = null;
        Image2Preview.Source = null;
        Image2Preview.Visibility = Visibility.Collapsed;
        Image2Placeholder.Visibility = Visibility.Visible;
        Image2ClearBtn.Visibility = Visibility.Collapsed;
    }

    // ── 生成按钮 ─────────────────────────────────────────────────────────

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        // The button is also disabled while generating, but this check still stops a second job if
        // the click slips through.
        if (_selectedCap == null || _design.IsGenerating) return;

        var quality = QualityHD.IsChecked == true ? "hd" : "standard";
        // Count4 is checked before Count2, so if both were checked the count is 4; with neither it
        // is 1.
        int count = Count4.IsChecked == true ? 4 : Count2.IsChecked == true ? 2 : 1;

        _design.Generate(
            _selectedCap,
            PromptBox.Text.Trim(),
            _image1Jpeg,
            _image2Jpeg,
            quality: quality,
            count: count
        );
    }

    // ── DesignService 状态响应 ─────────────────────────────────────────

    private void OnDesignServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names are matched as strings, so a renamed property in DesignService would stop
        // these updates.
        if (e.PropertyName is "IsGenerating" or "ActiveTask")
            UpdateOutputCanvas();

        if (e.PropertyName == "HistoryItems")
            UpdateHistory();
    }

    private void UpdateOutputCanvas()
    {
        var task = _design.ActiveTask;
        var generating = _design.IsGenerating;

        BtnGenerate.IsEnabled = !generating;
        BtnGenerateText.Text = generating ? "生成中…" : "开始生成";

        // Trace: no task and not generating shows empty; generating or Pending/Processing shows
        // loading; Failed shows error; Completed with a URL shows the result. Completed without a
        // URL leaves the previous pane visible.
        if (task == null && !generating)
        {
            ShowOutputState(empty: true);
            return;
        }

        if (generating || task?.Status is DesignTaskStatus.Pending or DesignTaskStatus.Processing)
        {
            // Processing gets the AI label; Pending, or generating with no task yet, gets the
            // time-estimate label.
            var label = task?.Status == DesignTaskStatus.Processing ? "生成中…（AI 处理）" : "生成中…（30-90秒）";
            OutputLoadingText.Text = label;
            ShowOutputState(loading: true);
            return;
        }

        if (task?.Status == DesignTaskStatus.Failed)
        {
            OutputErrorText.Text = task.ErrorMessage ?? "生成失败，请重试";
            ShowOutputState(error: true);
            return;
        }

        if (task?.Status == DesignTaskStatus.Completed && task.OutputUrl != null)
        {
            // Stored before the image loads, so open and copy still work if the image fails to
            // display.
            _lastOutputUrl = task.OutputUrl;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // A relative or malformed URL makes the Uri constructor throw, which the catch
                // turns into the error pane.
                bmp.UriSource = new Uri(task.OutputUrl);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                OutputImage.Source = bmp;
                ShowOutputState(result: true);
            }
            catch
            {
                OutputErrorText.Text = "图片加载失败";
                ShowOutputState(error: true);
            }
        }
    }

    /// <summary>
    /// Each caller passes one flag, so exactly one pane is visible; passing none hides all four.
    /// </summary>
    private void ShowOutputState(bool empty = false, bool loading = false, bool error = false, bool result = false)
    {
        OutputEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        OutputLoading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        OutputError.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        OutputResult.Visibility = result ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── 输出操作 ─────────────────────────────────────────────────────────

    private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (_lastOutputUrl != null)
            OpenWebUrl(_lastOutputUrl);
    }

    private void BtnCopyUrl_Click(object sender, RoutedEventArgs e)
    {
        if (_lastOutputUrl != null) ClipboardHelper.TrySetText(_lastOutputUrl);
    }

    /// <summary>
    /// Refreshes the history of the capability currently selected.
    /// </summary>
    private void BtnRefreshHistory_Click(object sender, RoutedEventArgs e)
        => _design.FetchHistory(_selectedCap?.Id);

    // ── 历史记录 ─────────────────────────────────────────────────────────

    private void UpdateHistory()
    {
        // The whole strip is rebuilt on every notification; old cards are discarded.
        HistoryPanel.Children.Clear();
        var items = _design.HistoryItems;
        HistoryEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var item in items)
        {
            var card = new Border
            {
                Width = 86,
                Height = 86,
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Cursor = Cursors.Hand,
                ToolTip = $"{item.CapabilityName}  {item.CreatedAt:MM-dd HH:mm}",
            };

            var thumb = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(item.OutputUrl);
                // Decoding at 86 pixels wide, the card's width, avoids holding full-size images
                // for thumbnails.
                bmp.DecodePixelWidth = 86;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                thumb.Source = bmp;
            }
            catch { }

            card.Child = thumb;

            // Copied into a local so each card's handler opens its own item's URL.
            string url = item.OutputUrl;
            card.MouseLeftButtonDown += (_, _) =>
            {
                OpenWebUrl(url);
            };

            HistoryPanel.Children.Add(card);
        }
    }

    // ── 工具方法 ─────────────────────────────────────────────────────────

    private static void OpenWebUrl(string? url)
    {
        // Only absolute http or https URLs are launched, so file paths or other schemes are never
        // handed to the shell.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // UseShellExecute lets the system open the URL in the default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Decodes any format WPF can read and re-encodes it as JPEG at quality 82; for example a PNG
    /// becomes JPEG bytes, while a non-image file or a missing path returns null. OnLoad reads the
    /// whole file during EndInit, so the file is not kept open.
    /// </summary>
    private static byte[]? LoadJpeg(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();

            var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// <summary>
    /// Has no catch; it is called only after LoadJpeg has already decoded the same path
    /// successfully.
    /// </summary>
    private static BitmapImage LoadBitmap(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        return bmp;
    }
}
