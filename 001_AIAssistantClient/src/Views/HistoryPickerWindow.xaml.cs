/*
 * Shows a dialog grid with one cell per history item and reports the OutputUrl of the item
 * clicked. The constructor builds every cell at once, or shows only the empty state when the list
 * is empty. Each cell takes its thumbnail from ThumbnailDiskCache straight away when it is already
 * cached, and otherwise starts a fetch that sets the image later through the dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class HistoryPickerWindow : Window
    {
        /// <summary>URL of the image selected by the user, or null if cancelled.</summary>
        public string? SelectedUrl { get; private set; }

        public HistoryPickerWindow(IReadOnlyList<DesignHistoryItem> items)
        {
            InitializeComponent();

            // Nothing else is built for an empty list, so the grid stays empty behind the
            // empty-state panel.
            if (items.Count == 0)
            {
                EmptyState.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            foreach (var item in items)
                ImageGrid.Children.Add(BuildCell(item));
        }

        private FrameworkElement BuildCell(DesignHistoryItem item)
        {
            // Thumbnail image
            var img = new Image
            {
                Stretch             = System.Windows.Media.Stretch.Uniform,
                Width               = 160,
                Height              = 130,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };

            // Prefers the item's thumbnail and falls back to its output URL.
            var thumbUrl = item.ThumbnailUrl ?? item.OutputUrl;
            var cached = ThumbnailDiskCache.TryGet(thumbUrl);
            if (cached is not null)
            {
                img.Source = cached;
            }
            else
            {
                // The continuation is not bound to the UI thread, so Dispatcher.Invoke is needed
                // to set the Image source; a null result leaves the cell backdrop showing.
                _ = ThumbnailDiskCache.FetchAndCacheAsync(thumbUrl, 240).ContinueWith(t =>
                {
                    if (t.Result is not null)
                        Dispatcher.Invoke(() => img.Source = t.Result);
                });
            }

            // Capability name chip at the bottom
            var chip = new TextBlock
            {
                Text       = item.CapabilityName,
                FontSize   = 10,
                FontFamily = App.UiFontFamily,
                Foreground = System.Windows.Media.Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(6, 0, 6, 5)
            };

            // Children stack in the order added: a faint dark backdrop that shows around a
            // letterboxed Uniform image, then the image, then a bottom gradient, then the chip on
            // top.
            var panel = new Grid
            {
                Width  = 160,
                Height = 130,
            };
            panel.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(24, 0, 0, 0)),
            });
            panel.Children.Add(img);
            // Gradient scrim at bottom for chip readability
            panel.Children.Add(new Border
            {
                Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(0, 0, 0, 0),
                    System.Windows.Media.Color.FromArgb(140, 0, 0, 0),
                    new System.Windows.Point(0, 0.4),
                    new System.Windows.Point(0, 1)),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Height = 32
            });
            panel.Children.Add(chip);

            var cell = new Border
            {
                Width        = 160,
                Height       = 130,
                Margin       = new Thickness(4),
                CornerRadius = new CornerRadius(7),
                ClipToBounds = true,
                Cursor       = System.Windows.Input.Cursors.Hand,
                Background   = TryFindResource("SurfaceDimBrush") as System.Windows.Media.Brush
                               ?? new System.Windows.Media.SolidColorBrush(
                                   System.Windows.Media.Color.FromRgb(240, 240, 242)),
                Child        = panel
            };

            cell.MouseEnter += (_, _) => cell.Opacity = 0.85;
            cell.MouseLeave += (_, _) => cell.Opacity = 1.0;
            // The result is the item's OutputUrl, not the thumbnail URL shown in the cell; setting
            // DialogResult closes the dialog.
            cell.MouseLeftButtonDown += (_, _) =>
            {
                SelectedUrl  = item.OutputUrl;
                DialogResult = true;
            };

            return cell;
        }
    }
}
