/*
 * Shows a dialog grid of past generated images, either every output image or only favourites, and
 * reports the one the user clicks. On load, BuildEntries flattens the history items into one entry
 * per image and adds a card for each. It then starts LoadImagesAsync in the background, which
 * fills the cards through _imageByUrl from ThumbnailDiskCache until _cts is cancelled in OnClosed.
 * While open, the window stays centred on its owner through the owner's LocationChanged event,
 * which it unhooks on close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class HistoryLibraryWindow : Window
    {
        private readonly IReadOnlyList<DesignHistoryItem> _items;
        /// <summary>
        /// When true, only favourite images are listed; otherwise every output image of every item
        /// is listed.
        /// </summary>
        private readonly bool _favoriteOnly;
        /// <summary>
        /// Maps an image URL to the Image control of the first card built for it, so
        /// LoadImagesAsync can set its Source; a later card with the same URL is not recorded here.
        /// </summary>
        private readonly Dictionary<string, Image> _imageByUrl = new();
        /// <summary>
        /// Cancelled and disposed in OnClosed; LoadImagesAsync checks it before and after each
        /// fetch so no image is set once the window is gone.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>URL of the image selected by the user, or null if cancelled.</summary>
        public string? SelectedImageUrl { get; private set; }

        public HistoryLibraryWindow(IReadOnlyList<DesignHistoryItem> items, bool favoriteOnly)
        {
            InitializeComponent();
            _items        = items;
            _favoriteOnly = favoriteOnly;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Follow owner window position changes (e.g. window being dragged).
            if (Owner is not null)
                Owner.LocationChanged += OnOwnerLocationChanged;
            BuildEntries();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Cancelling comes first so a pending LoadImagesAsync loop stops at its next check;
            // unhooking the owner event stops the owner from moving this window after close.
            _cts.Cancel();
            _cts.Dispose();
            if (Owner is not null)
                Owner.LocationChanged -= OnOwnerLocationChanged;
        }

        private void OnOwnerLocationChanged(object? sender, EventArgs e)
        {
            if (Owner is null) return;
            // Centres this window over the owner: an owner at Left 100 and 800 wide with a 400
            // wide window gives Left 100 + (800 − 400) / 2 = 300.
            Left = Owner.Left + (Owner.ActualWidth  - ActualWidth)  / 2;
            Top  = Owner.Top  + (Owner.ActualHeight - ActualHeight) / 2;
        }

        private void BuildEntries()
        {
            // Collect all individual images to display
            var entries = new List<(string url, string capabilityName, string thumbnailUrl)>();
            foreach (var item in _items)
            {
                // In favourite mode, explicit favourite URLs take precedence; an item with none
                // still counts when it is flagged as favourite as a whole and has an OutputUrl.
                if (_favoriteOnly)
                {
                    var favUrls = item.FavoriteImageUrls?.ToList() ?? new List<string>();
                    if (favUrls.Count > 0)
                    {
                        // The thumbnail is the image's own URL when the item has several outputs,
                        // since the item's single ThumbnailUrl can stand for only one of them;
                        // with a single output the item thumbnail is used if present.
                        foreach (var url in favUrls)
                            entries.Add((url, item.CapabilityName, item.OutputUrls?.Count > 1 ? url : item.ThumbnailUrl ?? url));
                    }
                    else if (item.IsFavorite && !string.IsNullOrEmpty(item.OutputUrl))
                    {
                        entries.Add((item.OutputUrl, item.CapabilityName, item.ThumbnailUrl ?? item.OutputUrl));
                    }
                }
                else
                {
                    // Prefers the OutputUrls list and falls back to the lone OutputUrl; an item
                    // with neither adds nothing. Example: OutputUrls [a, b] gives entries (a,
                    // thumb a) and (b, thumb b), while OutputUrl a alone with ThumbnailUrl t gives
                    // (a, thumb t).
                    IReadOnlyList<string>? urls = item.OutputUrls?.Count > 0
                        ? item.OutputUrls
                        : (!string.IsNullOrEmpty(item.OutputUrl) ? new List<string> { item.OutputUrl } : null);
                    if (urls is not null)
                        foreach (var url in urls)
                            entries.Add((url, item.CapabilityName, urls.Count > 1 ? url : item.ThumbnailUrl ?? url));
                }
            }

            // With no images the empty-state panel is shown and no loading starts.
            if (entries.Count == 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                return;
            }

            foreach (var (url, capName, _) in entries)
            {
                var card = BuildCard(url, capName);
                ImageGrid.Children.Add(card);
            }

            // Not awaited: the cards are already in the grid, and images appear one by one as each
            // fetch finishes.
            _ = LoadImagesAsync(entries);
        }

        /// <summary>
        /// Builds a fixed 180 by 180 tile whose image fills and crops to the tile, with the
        /// capability name in a 60% black strip at the bottom left; the click handler keeps this
        /// card's URL.
        /// </summary>
        private FrameworkElement BuildCard(string url, string capabilityName)
        {
            var img = new Image { Stretch = Stretch.UniformToFill };
            if (!_imageByUrl.ContainsKey(url)) _imageByUrl[url] = img;

            var label = new Border
            {
                Background      = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
                CornerRadius    = new CornerRadius(0, 6, 0, 0),
                Padding         = new Thickness(6, 3, 6, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
                Child = new TextBlock
                {
                    Text       = capabilityName,
                    FontSize   = 11,
                    Foreground = Brushes.White,
                    MaxWidth   = 160,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };

            var panel = new Grid();
            panel.Children.Add(img);
            panel.Children.Add(label);

            var card = new Border
            {
                Width        = 180,
                Height       = 180,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Cursor       = Cursors.Hand,
                Margin       = new Thickness(0, 0, 8, 8),
                Background   = new SolidColorBrush(Color.FromRgb(238, 238, 242)),
                Child        = panel
            };

            card.MouseEnter += (_, _) => card.Opacity = 0.85;
            card.MouseLeave += (_, _) => card.Opacity = 1.0;
            card.MouseLeftButtonUp += (_, _) =>
            {
                SelectedImageUrl = url;
                // Setting DialogResult closes the dialog, so the caller reads SelectedImageUrl
                // after ShowDialog returns true.
                DialogResult     = true;
            };

            return card;
        }

        /// <summary>
        /// Fetches one entry at a time, in order, using each entry's thumbnail URL but finding the
        /// card by its image URL; a null bitmap leaves that card's grey background showing.
        /// </summary>
        private async Task LoadImagesAsync(List<(string url, string capabilityName, string thumbnailUrl)> entries)
        {
            foreach (var (url, _, thumbUrl) in entries)
            {
                if (_cts.IsCancellationRequested) break;
                if (!_imageByUrl.TryGetValue(url, out var img)) continue;
                var bmp = await ThumbnailDiskCache.FetchAndCacheAsync(thumbUrl, 240);
                // Checked again after the await because the window may have closed during the
                // fetch.
                if (_cts.IsCancellationRequested) break;
                if (bmp is not null)
                    Dispatcher.Invoke(() => img.Source = bmp);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
