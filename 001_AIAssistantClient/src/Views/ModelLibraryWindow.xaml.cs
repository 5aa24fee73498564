/*
 * Lets the user pick a model photo, either from a remote library or from a local file, and hands
 * the choice back to the caller through SelectedImageUrl or LocalFilePath once the dialog closes
 * with DialogResult true. On load it builds four rows of filter chips and fetches the library off
 * the UI thread. Each chip click, scope-tab switch and fetch result reruns ApplyFilter.
 * ApplyFilter rebuilds the grid from _allItems, sets the empty-hint text, drops a selection that
 * is no longer visible and repaints cell highlights. Thumbnails and the preview are downloaded
 * through one shared HttpClient, which is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class ModelLibraryWindow : Window
    {
        /// <summary>
        /// Used only once, in Window_Loaded, to fetch the library.
        /// </summary>
        private readonly ServerlessAPIClient _api;
        /// <summary>
        /// Shared by every thumbnail and preview download. A request that takes longer than 15
        /// seconds fails, and LoadImageAsync swallows that failure.
        /// </summary>
        private readonly HttpClient _imgClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// The full unfiltered list. ApplyFilter always derives the grid from it, so narrowing a
        /// filter never discards items. It is empty until the fetch completes, so chip clicks
        /// before then show the empty hint.
        /// </summary>
        private List<ModelLibraryItem> _allItems = new List<ModelLibraryItem>();
        /// <summary>
        /// Id of the highlighted cell, or null when nothing is picked. RefreshSelection compares it
        /// with each cell's Tag.
        /// </summary>
        private string? _selectedModelId;

        /// <summary>
        /// The full ImageUrl of the clicked cell, not its thumbnail. It is cleared when a local
        /// file is chosen or when the selection is filtered out.
        /// </summary>
        public string? SelectedImageUrl { get; private set; }
        /// <summary>
        /// Choosing a local file clears SelectedImageUrl, and clicking a cell clears this, so at
        /// most one of the two holds a value.
        /// </summary>
        public string? LocalFilePath    { get; private set; }

        // ── 范围标签 ──────────────────────────────────────────────────────────────
        private string _scopeTab = "tenant";   // "tenant" | "private"

        // ── 筛选状态 ──────────────────────────────────────────────────────────────
        private string? _filterGender, _filterEthnicity, _filterAge, _filterStyle;

        /// <summary>
        /// These strings are both the chip captions and the exact values searched for in each
        /// item's Tags, so they must match the tag text verbatim.
        /// </summary>
        private static readonly string[] GenderLabels    = { "女", "男" };
        private static readonly string[] EthnicityLabels = { "亚洲", "欧美", "黑人", "其他" };
        private static readonly string[] AgeLabels       = { "18岁以下", "18-25岁", "25-35岁", "35-50岁", "50岁以上" };
        private static readonly string[] StyleLabels     = { "休闲", "职业", "时尚", "运动", "高端", "街头" };

        /// <summary>
        /// _api must be assigned before Window_Loaded runs, because the load handler uses it
        /// straight away.
        /// </summary>
        public ModelLibraryWindow(ServerlessAPIClient api)
        {
            _api = api;
            InitializeComponent();
            Closed += (_, _) => _imgClient.Dispose();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BuildFilterChips(GenderChips,    GenderLabels,    v => { _filterGender    = v; ApplyFilter(); });
            BuildFilterChips(EthnicityChips, EthnicityLabels, v => { _filterEthnicity = v; ApplyFilter(); });
            BuildFilterChips(AgeChips,       AgeLabels,       v => { _filterAge       = v; ApplyFilter(); });
            BuildFilterChips(StyleChips,     StyleLabels,     v => { _filterStyle     = v; ApplyFilter(); });

            // 显示 loading
            LoadingHint.Visibility = Visibility.Visible;
            EmptyHint.Visibility   = Visibility.Collapsed;

            // The library is fetched off the UI thread, and the result is marshalled back through
            // the Dispatcher because ShowModels touches controls. A failed fetch is shown as an
            // empty library, so the loading hint is replaced by the empty hint.
            _ = Task.Run(async () =>
            {
                var models = await _api.GetModelLibraryAsync();
                _ = Dispatcher.InvokeAsync(() => ShowModels(models));
            });
        }

        /// <summary>
        /// Runs on the UI thread. ApplyFilter, not this method, decides whether the empty hint
        /// replaces the loading hint.
        /// </summary>
        private void ShowModels(List<ModelLibraryItem> items)
        {
            LoadingHint.Visibility = Visibility.Collapsed;
            _allItems = items;
            ApplyFilter();
        }

        // ── 范围标签点击 ──────────────────────────────────────────────────────────
        private void TabTenant_Click(object sender, MouseButtonEventArgs e)  => SelectScopeTab("tenant");
        private void TabPrivate_Click(object sender, MouseButtonEventArgs e) => SelectScopeTab("private");

        /// <summary>
        /// Does nothing when the tab is already active. Filter values carry over between tabs, and
        /// a selection that belongs to the other tab is cleared by the ApplyFilter call at the end.
        /// </summary>
        private void SelectScopeTab(string scope)
        {
            if (_scopeTab == scope) return;
            _scopeTab = scope;

            bool onTenant = scope == "tenant";
            TabTenantBorder.BorderBrush  = onTenant ? (Brush)FindResource("DesignBlueBrush") : Brushes.Transparent;
            TabPrivateBorder.BorderBrush = onTenant ? Brushes.Transparent : (Brush)FindResource("DesignBlueBrush");
            TabTenantText.Foreground     = onTenant ? (Brush)FindResource("DesignBlueBrush") : (Brush)FindResource("TextTertiaryBrush");
            TabPrivateText.Foreground    = onTenant ? (Brush)FindResource("TextTertiaryBrush") : (Brush)FindResource("DesignBlueBrush");

            ApplyFilter();
        }

        // ── 筛选 ──────────────────────────────────────────────────────────────────
        private void ApplyFilter()
        {
            // An item passes only if its scope equals the current tab and every active filter
            // label appears in its Tags. For example, with gender "女" and style "运动" active, only
            // items tagged with both remain.
            var filtered = _allItems
                .Where(m =>
                    // 范围标签（未标记的模特归入租户公共库）
                    (string.IsNullOrEmpty(m.Scope) ? "tenant" : m.Scope) == _scopeTab &&
                    (string.IsNullOrEmpty(_filterGender)    || m.Tags.Contains(_filterGender)) &&
                    (string.IsNullOrEmpty(_filterEthnicity) || m.Tags.Contains(_filterEthnicity)) &&
                    (string.IsNullOrEmpty(_filterAge)       || m.Tags.Contains(_filterAge)) &&
                    (string.IsNullOrEmpty(_filterStyle)     || m.Tags.Contains(_filterStyle)))
                .ToList();

            // The grid is rebuilt from scratch, so every filter change creates new cells and
            // downloads their thumbnails again.
            ModelGrid.Children.Clear();
            foreach (var item in filtered)
                ModelGrid.Children.Add(BuildModelCell(item));

            // An active filter takes precedence over the tab when the empty-hint message is
            // chosen.
            bool hasFilter = !string.IsNullOrEmpty(_filterGender) ||
                             !string.IsNullOrEmpty(_filterEthnicity) ||
                             !string.IsNullOrEmpty(_filterAge) ||
                             !string.IsNullOrEmpty(_filterStyle);

            if (filtered.Count == 0)
            {
                EmptyHint.Visibility = Visibility.Visible;
                bool isPrivateTab = _scopeTab == "private";
                EmptyHintTitle.Text = hasFilter   ? "没有符合筛选条件的模特"
                                   : isPrivateTab ? "个人模特库还没有模特"
                                                  : "暂无可用模特";
                EmptyHintSub.Text = hasFilter   ? "试试调整或清除筛选条件"
                                   : isPrivateTab ? "用「人物定制」生成正面形象后存入即可"
                                                  : "当前租户还没有配置模特图库，可先使用本地图片";
            }
            else EmptyHint.Visibility = Visibility.Collapsed;

            // 清除不在当前筛选结果中的已选项
            if (_selectedModelId != null && filtered.All(m => m.Id != _selectedModelId))
            {
                // A selection hidden by the filter is dropped rather than kept. Confirm is
                // disabled and the preview reverts to its placeholder, so the dialog cannot return
                // an image that is no longer shown.
                _selectedModelId = null;
                SelectedImageUrl = null;
                BtnConfirm.IsEnabled = false;
                ShowPreview(null);
            }
            // Freshly built cells start with a transparent border, so the highlight has to be
            // reapplied after every rebuild.
            RefreshSelection();
        }

        // ── 筛选标签构建 ──────────────────────────────────────────────────────────
        private void BuildFilterChips(WrapPanel host, string[] labels, Action<string?> onSelect)
        {
            // The leading "全部" chip carries a null value and starts active. Each label in the
            // array then gets its own chip.
            host.Children.Clear();
            host.Children.Add(MakeChip("全部", null, host, onSelect, true));
            foreach (var lbl in labels)
                host.Children.Add(MakeChip(lbl, lbl, host, onSelect, false));
        }

        /// <summary>
        /// The Border's Tag holds the filter value. The inner TextBlock's Tag holds the "active"
        /// marker written by StyleChip.
        /// </summary>
        private Border MakeChip(string text, string? value, WrapPanel host, Action<string?> onSelect, bool isActiveDefault)
        {
            var tb = new TextBlock
            {
                Text = text, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = App.UiFontFamily
            };
            var chip = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 2),
                MinHeight = 24,
                Margin = new Thickness(0, 0, 6, 6),
                Child = tb,
                Tag = value,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            StyleChip(chip, isActiveDefault);

            chip.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking an already-active labelled chip toggles it off. For example, clicking
                // "男" twice gives "男" and then null. Clicking "全部" always gives null.
                bool currentlyActive = value != null && ChipIsActive(chip);
                var newValue = currentlyActive ? null : value;
                // onSelect runs ApplyFilter first. The loop that follows then activates only the
                // chip whose Tag equals newValue, which is the "全部" chip when newValue is null, so
                // exactly one chip per row is styled active.
                onSelect(newValue);
                // 更新同组所有 chip 样式
                foreach (var c in host.Children.OfType<Border>())
                    StyleChip(c, ReferenceEquals(c.Tag, newValue) || (c.Tag as string) == newValue || (newValue == null && c.Tag == null));
            };
            return chip;
        }

        /// <summary>
        /// Reads the marker from the TextBlock rather than the Border, because the Border's Tag
        /// already holds the filter value.
        /// </summary>
        private static bool ChipIsActive(Border chip)
        {
            if (chip.Child is TextBlock t)
                return t.Tag as string == "active";
            return false;
        }

        private void StyleChip(Border chip, bool active)
        {
            // This marker on the TextBlock is the state ChipIsActive later reads back.
            if (chip.Child is TextBlock tb) tb.Tag = active ? "active" : null;
            chip.Background  = active ? (Brush)FindResource("AccentBrush")   : (Brush)FindResource("SurfaceDimBrush");
            chip.BorderThickness = new Thickness(active ? 0 : 1);
            chip.BorderBrush = active ? Brushes.Transparent : (Brush)FindResource("BorderBrush");
            if (chip.Child is TextBlock t)
                t.Foreground = active ? Brushes.White : (Brush)FindResource("TextSecondaryBrush");
        }

        // ── 模特格子 ──────────────────────────────────────────────────────────────
        private UIElement BuildModelCell(ModelLibraryItem item)
        {
            // The cell's Tag is the item Id, which RefreshSelection matches against
            // _selectedModelId.
            var cell = new Border
            {
                Width = 116, Margin = new Thickness(0, 0, 14, 14),
                Padding = new Thickness(5),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = item.Id
            };

            var panel = new StackPanel();

            var imgBorder = new Border
            {
                Height = 106, CornerRadius = new CornerRadius(5),
                ClipToBounds = true,
                Background = (Brush)Application.Current.Resources["SurfaceDimBrush"]
            };
            var img = new System.Windows.Controls.Image { Stretch = Stretch.UniformToFill };
            imgBorder.Child = img;

            // Falls back to the full ImageUrl when there is no thumbnail. If both are empty, no
            // download starts and the dim background stays visible.
            string? thumbUrl = !string.IsNullOrEmpty(item.ThumbnailUrl) ? item.ThumbnailUrl : item.ImageUrl;
            if (!string.IsNullOrEmpty(thumbUrl))
                LoadImageAsync(img, thumbUrl);

            panel.Children.Add(imgBorder);
            panel.Children.Add(new TextBlock
            {
                Text = item.Name, FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 7, 0, 0),
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
            });

            cell.Child = panel;
            // A cell click discards any local path and enables Confirm. The preview then loads the
            // full-size image, not the thumbnail.
            cell.MouseLeftButtonDown += (_, _) =>
            {
                _selectedModelId = item.Id;
                SelectedImageUrl = item.ImageUrl;
                LocalFilePath    = null;
                BtnConfirm.IsEnabled = true;
                RefreshSelection();
                ShowPreview(item);
            };
            return cell;
        }

        private void ShowPreview(ModelLibraryItem? item)
        {
            // An item without an ImageUrl shows the placeholder. BtnConfirm_Click also returns
            // without closing in that case, because both result properties are empty.
            if (item == null || string.IsNullOrEmpty(item.ImageUrl))
            {
                PreviewImage.Visibility       = Visibility.Collapsed;
                PreviewImage.Source           = null;
                PreviewPlaceholder.Visibility = Visibility.Visible;
                return;
            }
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            PreviewImage.Visibility       = Visibility.Visible;
            // The previous preview image stays on screen until the new download completes and
            // replaces it.
            LoadImageAsync(PreviewImage, item.ImageUrl);
        }

        private void RefreshSelection()
        {
            // Only the cells are Borders among the grid's children, so this loop touches every
            // cell and nothing else.
            foreach (var b in ModelGrid.Children.OfType<Border>())
            {
                bool sel = b.Tag is string id && id == _selectedModelId;
                b.BorderBrush = sel ? (Brush)FindResource("DesignBlueBrush") : Brushes.Transparent;
                b.Background  = sel ? (Brush)FindResource("AccentLightBrush") : Brushes.Transparent;
            }
        }

        // ── 本地上传 ──────────────────────────────────────────────────────────────
        private void BtnLocalUpload_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp" };
            if (dlg.ShowDialog() != true) return;
            LocalFilePath    = dlg.FileName;
            SelectedImageUrl = null;
            // The caller distinguishes this outcome by LocalFilePath being set and
            // SelectedImageUrl being null.
            DialogResult     = true;
            Close();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Guards against closing with an empty result, for example when the chosen item has no
            // ImageUrl.
            if (string.IsNullOrEmpty(SelectedImageUrl) && string.IsNullOrEmpty(LocalFilePath)) return;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// SelectedImageUrl may still hold a clicked cell's URL here, so callers must check
        /// DialogResult before reading it.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void BtnClose_Click(object sender, RoutedEventArgs e)  { DialogResult = false; Close(); }

        // ── 图片加载 ──────────────────────────────────────────────────────────────
        private void LoadImageAsync(System.Windows.Controls.Image imgCtrl, string url)
        {
            // The bytes are downloaded on the thread pool, but the bitmap is built on the UI
            // thread, which owns the target control.
            _ = Task.Run(async () =>
            {
                // Network errors, timeouts, downloads still running after the window closes (when
                // the client has been disposed) and undecodable bytes are all swallowed. The
                // control keeps whatever image it already had.
                try
                {
                    var bytes = await _imgClient.GetByteArrayAsync(url);
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.StreamSource = new MemoryStream(bytes);
                            // OnLoad reads the whole stream during EndInit, so the MemoryStream is
                            // not needed afterwards. Freeze then makes the bitmap immutable.
                            bmp.CacheOption  = BitmapCacheOption.OnLoad;
                            bmp.EndInit();
                            bmp.Freeze();
                            imgCtrl.Source = bmp;
                        }
                        catch { }
                    });
                }
                catch { }
            });
        }
    }
}
