/*
 * Lets the user pick product images from a remote goods library, or a single local file, and
 * exposes the choice through SelectedPicUrls or LocalFilePath once the dialog closes. A search
 * fills _goodsList, and RenderBody shows it either as a grid of goods cards or, once a goods is
 * chosen, as a split view: a goods list on the left and that goods' pictures on the right.
 * Thumbnails in the grid and the picture area register with a lazy list and are fetched only when
 * EvaluateLazy finds their card near the visible part of its ScrollViewer. Clicking a picture
 * updates SelectedPicUrls, which drives every card's highlight, the counter, the Confirm button
 * and the bottom tray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 图片库商品图选择器 — 图库式浏览：
    ///   ① 商品卡宫格（全部商品）→ ② 左侧商品列表 + 右侧该商品全部图片（分栏详情）
    ///   → ③ 点图片选中/取消 → ④ 底部已选托盘（最多 MaxSelect 张）→ 确定。
    /// 图片与商品缩略图均做懒加载（进入视口才拉取）。
    /// 顶部「本地上传」直接返回所选本地文件路径。
    /// </summary>
    public partial class GoodsPickerWindow : Window
    {
        /// <summary>
        /// Remote service used for goods search and for a goods' picture list; it is supplied by
        /// the caller and never replaced.
        /// </summary>
        private readonly ServerlessAPIClient _api;

        /// <summary>
        /// Result of the last search, shared by the card grid and the split view's left list;
        /// switching between the two views reuses it without searching again.
        /// </summary>
        private List<GoodsSummaryInfo> _goodsList = new List<GoodsSummaryInfo>();
        private List<GoodsPictureInfo> _pictures = new List<GoodsPictureInfo>();
        private GoodsSummaryInfo? _activeGoods;     // 当前查看的商品；null = 全商品搜索态
        /// <summary>
        /// Guards DoSearchAsync against starting a second request while one is pending, for example
        /// from Enter and the button in quick succession.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// Set once any search has finished, so an empty list shows the "no results" message
        /// instead of the initial prompt.
        /// </summary>
        private bool _searched;

        /// <summary>最大可选张数（1=单选，>=2=多选）。</summary>
        public int MaxSelect { get; set; } = 1;
        /// <summary>兼容字段：第一张选中的图片地址。</summary>
        public string? SelectedPicUrl => SelectedPicUrls.FirstOrDefault();
        /// <summary>多选结果（按选择顺序）。</summary>
        public List<string> SelectedPicUrls { get; } = new List<string>();
        /// <summary>本地上传时所选文件路径。</summary>
        public string? LocalFilePath { get; private set; }

        // 缩略图懒加载登记
        private readonly List<LazyImg> _lazyGoods = new List<LazyImg>();
        /// <summary>
        /// Pending lazy slots for the goods grid and the picture area; each list is cleared
        /// whenever its panel is rebuilt, so entries for discarded cards are dropped.
        /// </summary>
        private readonly List<LazyImg> _lazyPics = new List<LazyImg>();

        /// <summary>一个待懒加载的 Image 槽位（anchor 用于视口判定与“加载后再判一次”触发）。</summary>
        private sealed class LazyImg
        {
            /// <summary>
            /// The card whose position and height decide whether the image is near the viewport;
            /// the image itself is not measured.
            /// </summary>
            public FrameworkElement Anchor = null!;
            public Image Target = null!;
            /// <summary>
            /// Set just before the fetch starts, so a slot is fetched at most once however many
            /// times EvaluateLazy runs.
            /// </summary>
            public bool Loaded;
            public string Url = "";
        }

        /// <summary>
        /// Callers set MaxSelect after construction; the Loaded handler runs UpdateCount so the
        /// counter shows that value instead of the default 1.
        /// </summary>
        public GoodsPickerWindow(ServerlessAPIClient api)
        {
            _api = api;
            InitializeComponent();
            Loaded += (_, _) => UpdateCount();
            // Scrolling evaluates with the wide buffer, so cards up to about one viewport above or
            // below start loading before they come into view.
            GoodsScroll.ScrollChanged += (_, _) => EvaluateLazy(_lazyGoods, GoodsScroll);
            PicScroll.ScrollChanged += (_, _) => EvaluateLazy(_lazyPics, PicScroll);
        }

        // ==========================================================
        // 懒加载：图片与商品缩略图在进入视口时才拉取（缓存尺寸 240）
        // ==========================================================
        private void RegisterLazy(List<LazyImg> list, ScrollViewer scroll, FrameworkElement anchor, Image img, string url)
        {
            // An empty URL leaves the image blank and registers nothing.
            if (string.IsNullOrEmpty(url)) return;
            // On a memory cache hit the image is filled at once and never enters the lazy list, so
            // rebuilding a panel does not flash empty images.
            var mem = ThumbnailDiskCache.TryGetMemory(url);   // 内存命中优先（刷新/切换零闪烁）
            if (mem != null) { img.Source = mem; return; }
            list.Add(new LazyImg { Anchor = anchor, Target = img, Url = url });
            // The anchor's Loaded event gives each newly created card one check of its own,
            // because building cards does not raise ScrollChanged.
            anchor.Loaded += (_, _) => EvaluateLazy(list, scroll, true);
        }

        /// <summary>
        /// Starts a fetch for every pending slot whose anchor lies within the viewport plus a
        /// buffer; viewportOnly narrows the buffer to 50 for the checks made right after layout.
        /// </summary>
        private void EvaluateLazy(List<LazyImg> list, ScrollViewer scroll, bool viewportOnly = false)
        {
            double vp = scroll.ViewportHeight;
            // Before layout the viewport height is zero, so nothing could be judged visible; a
            // later event repeats the check.
            if (vp <= 0) return;
            // Example: a 300-high viewport while scrolling gives buf = max(300, 400) = 400, so
            // anchors whose top is anywhere from about -500 down to 700 are loaded.
            double buf = viewportOnly ? 50 : Math.Max(vp, 400);   // 布局完成时可视即触发，无需等滚动
            foreach (var l in list)
            {
                // Anchors not yet in the visual tree cannot be positioned and are left for their
                // own Loaded event.
                if (l.Loaded || !l.Anchor.IsLoaded) continue;
                double y;
                // The anchor's top-left corner relative to the ScrollViewer; if the anchor is not
                // inside that viewer the transform throws and the slot is skipped.
                try { y = l.Anchor.TransformToVisual(scroll).Transform(new Point(0, 0)).Y; }
                catch { continue; }
                // Heights under 100, including 0 before measuring, count as 100. Example: y =
                // -450, height 126, buf 400 gives -324, which is not below -400, so the card still
                // loads.
                if (y + Math.Max(l.Anchor.ActualHeight, 100) < -buf || y > vp + buf) continue; // 视口（含缓冲）之外暂不加载
                l.Loaded = true;
                LoadImageAsync(l.Target, l.Url);
            }
        }

        // ==========================================================
        // 搜索
        // ==========================================================
        private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter starts the same search as the button; the task is not awaited.
            if (e.Key == Key.Enter) DoSearchAsync();
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e) => DoSearchAsync();

        private async Task DoSearchAsync()
        {
            // A search already in flight makes further requests no-ops until it finishes.
            if (_searching) return;
            var kw = SearchBox.Text.Trim();
            _searching = true;
            // A new search always returns to the all-goods view and drops the pictures of the
            // previously opened goods.
            _activeGoods = null;
            _pictures = new List<GoodsPictureInfo>();
            ShowStatus("搜索中…");
            // Any failure from the service is treated as an empty result, which RenderBody reports
            // as "no goods found".
            try { _goodsList = await _api.SearchGoodsAsync(kw); }
            catch { _goodsList = new List<GoodsSummaryInfo>(); }
            finally { _searching = false; _searched = true; }
            // Runs after the finally block, so _searched is already true when the empty-list text
            // is chosen.
            RenderBody();
        }

        // ==========================================================
        // 主区渲染（商品卡宫格 ↔ 分栏详情）
        // ==========================================================
        private void RenderBody()
        {
            // An opened goods takes priority; in that case the split view is shown instead of the
            // grid.
            if (_activeGoods != null) { ShowSplit(); return; }
            if (_goodsList.Count == 0)
            {
                // The title and hint depend on whether a search has already run: before the first
                // search the prompt is shown, afterwards the "no results" message.
                ShowStatus(_searched ? "没有找到相关商品" : "搜索商品图库",
                    _searched ? "换个关键字再试试，或上传本地图片" : "输入商品名称或编码，查找可用商品图", showIcon: true);
                return;
            }
            StatusPanel.Visibility = Visibility.Collapsed;
            SplitView.Visibility = Visibility.Collapsed;
            GoodsScroll.Visibility = Visibility.Visible;
            // The lazy list is cleared together with the panel so EvaluateLazy never walks cards
            // that are no longer displayed.
            _lazyGoods.Clear();
            GoodsWrap.Children.Clear();
            // Every tile is rebuilt on each render; cached thumbnails are filled synchronously
            // inside RegisterLazy.
            foreach (var g in _goodsList) GoodsWrap.Children.Add(BuildGoodsTile(g));
            // 布局完成后再判一次视口（数据常已缓存、直接同步填充；ScrollChanged 不会触发，需主动判）。
            // 用 BeginInvoke 等待一次布局/测量完成，避免窗口尚未显示完毕时 ActualHeight 为 0。
            Dispatcher.BeginInvoke(new Action(() => EvaluateLazy(_lazyGoods, GoodsScroll, true)), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Replaces the main area with a status panel; the description line is hidden when desc is
        /// null or empty.
        /// </summary>
        private void ShowStatus(string title, string? desc = null, bool showIcon = false)
        {
            GoodsScroll.Visibility = Visibility.Collapsed;
            SplitView.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Visible;
            StatusIcon.Visibility = showIcon ? Visibility.Visible : Visibility.Collapsed;
            StatusTitle.Text = title;
            StatusDesc.Text = desc ?? "";
            StatusDesc.Visibility = string.IsNullOrEmpty(desc) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>商品卡：缩略图 + 名称（无名称时显示编码）；点击 → 分栏详情。</summary>
        private UIElement BuildGoodsTile(GoodsSummaryInfo goods)
        {
            // The outer card is also the lazy anchor, so its 150-wide box decides visibility for
            // the thumbnail.
            var card = new Border
            {
                Width = 150, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(6),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand
            };
            var stack = new StackPanel();

            var imgBorder = new Border
            {
                Height = 126, CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Background = (Brush)Application.Current.Resources["SurfaceDimBrush"]
            };
            var img = new Image { Stretch = Stretch.Uniform };
            imgBorder.Child = img;
            // Goods without a picture URL keep only the dimmed background.
            if (!string.IsNullOrEmpty(goods.PicUrl)) RegisterLazy(_lazyGoods, GoodsScroll, card, img, goods.PicUrl);

            // Falls back to the goods code when the name is empty, the same rule the split view
            // uses for its title and list.
            var label = new TextBlock
            {
                Text = string.IsNullOrEmpty(goods.GoodsName) ? goods.GoodsCode : goods.GoodsName,
                FontSize = 12, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 8, 0, 0),
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"]
            };

            stack.Children.Add(imgBorder);
            stack.Children.Add(label);
            card.Child = stack;

            // Hover shows the same blue border and light fill that marks the active goods and
            // selected pictures; leaving restores transparency.
            var hover = new Action(() => { card.BorderBrush = (Brush)FindResource("DesignBlueBrush"); card.Background = (Brush)new BrushConverter().ConvertFromString("#F4F7FF")!; });
            card.MouseEnter += (_, _) => hover();
            card.MouseLeave += (_, _) => { card.BorderBrush = Brushes.Transparent; card.Background = Brushes.Transparent; };
            // Clicking a card opens that goods in the split view.
            card.MouseLeftButtonDown += (_, _) => SelectGoods(goods);

            return card;
        }

        /// <summary>
        /// Sets the active goods first so ShowSplit highlights it and shows its title, then starts
        /// the picture request for its code.
        /// </summary>
        private void SelectGoods(GoodsSummaryInfo goods)
        {
            _activeGoods = goods;
            _pictures = new List<GoodsPictureInfo>();
            ShowSplit();
            // The request keys on GoodsCode, which LoadPictures later compares with the active
            // goods to discard late answers.
            LoadPictures(goods.GoodsCode);
        }

        // ==========================================================
        // 分栏详情：左侧商品列表（当前高亮 + 返回）+ 右侧商品图库
        // ==========================================================
        private void ShowSplit()
        {
            // The split view replaces both the status panel and the card grid.
            StatusPanel.Visibility = Visibility.Collapsed;
            GoodsScroll.Visibility = Visibility.Collapsed;
            SplitView.Visibility = Visibility.Visible;
            // The back button shows how many goods the last search returned.
            BackText.Text = $"全部商品 · {_goodsList.Count}";
            MainTitle.Text = _activeGoods == null ? "" :
                (string.IsNullOrEmpty(_activeGoods.GoodsName) ? _activeGoods.GoodsCode : _activeGoods.GoodsName);
            // The left list is rebuilt from scratch on every switch so only the newly active goods
            // is highlighted.
            GoodsListPanel.Children.Clear();
            foreach (var g in _goodsList) GoodsListPanel.Children.Add(BuildGoodsListItem(g));
        }

        /// <summary>左侧商品列表项：小图 + 名称/编码；当前 = 高亮边框 + 浅底。</summary>
        private UIElement BuildGoodsListItem(GoodsSummaryInfo goods)
        {
            // Goods are matched by code, not by object identity.
            bool isActive = _activeGoods?.GoodsCode == goods.GoodsCode;
            var item = new Border
            {
                Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(8),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = isActive ? (Brush)FindResource("DesignBlueBrush") : Brushes.Transparent,
                Background = isActive ? (Brush)new BrushConverter().ConvertFromString("#F4F7FF")! : Brushes.Transparent
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var thumb = new Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Background = (Brush)Application.Current.Resources["SurfaceDimBrush"],
                Margin = new Thickness(0, 0, 12, 0)
            };
            var th = new Image { Stretch = Stretch.Uniform };
            thumb.Child = th;
            // Left-list thumbnails are loaded straight away rather than lazily.
            if (!string.IsNullOrEmpty(goods.PicUrl)) LoadImageAsync(th, goods.PicUrl);

            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(goods.GoodsName) ? goods.GoodsCode : goods.GoodsName,
                FontSize = 13, FontWeight = FontWeights.Normal,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            txt.Children.Add(new TextBlock
            {
                Text = goods.GoodsCode, FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextTertiaryBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            Grid.SetColumn(thumb, 0);
            Grid.SetColumn(txt, 1);
            grid.Children.Add(thumb);
            grid.Children.Add(txt);
            item.Child = grid;

            item.MouseLeftButtonDown += (_, _) =>
            {
                // Clicking the goods already open does nothing, so its pictures are not reloaded
                // and the right side does not flash.
                if (_activeGoods?.GoodsCode == goods.GoodsCode) return;
                SelectGoods(goods);
            };
            return item;
        }

        /// <summary>
        /// Returns to the grid using the stored search results without calling the service again.
        /// </summary>
        private void BtnBackToGoods_Click(object sender, RoutedEventArgs e)
        {
            _activeGoods = null;
            _pictures = new List<GoodsPictureInfo>();
            // With _activeGoods now null, RenderBody shows the grid or the empty-result status.
            RenderBody();
        }

        // ==========================================================
        // 图片库（查看器右侧）
        // ==========================================================
        private void LoadPictures(string goodsCode)
        {
            // Old picture cells and their lazy slots are removed at once so the previous goods'
            // images cannot appear under the new title.
            PicWrap.Children.Clear();
            _lazyPics.Clear();
            PicStatus.Text = "图片加载中…";
            PicStatus.Visibility = Visibility.Visible;
            MainSub.Text = "";
            // The service call runs on a pool thread; the result is handed back to the UI thread
            // through the dispatcher.
            Task.Run(async () =>
            {
                List<GoodsPictureInfo> pics;
                // A failed request becomes an empty list, which ShowPictures reports as "no
                // pictures available".
                try { pics = await _api.GetGoodsPicturesAsync(goodsCode); }
                catch { pics = new List<GoodsPictureInfo>(); }
                Dispatcher.InvokeAsync(() =>
                {
                    // Drops the answer when the user has since opened another goods or gone back
                    // to the grid. Example: A is clicked, then B; A's late reply fails this check
                    // and is ignored.
                    if (_activeGoods?.GoodsCode != goodsCode) return; // 用户已切换商品
                    ShowPictures(pics);
                });
            });
        }

        /// <summary>
        /// Fills the right side with one cell per picture, or shows an empty message when the list
        /// has no items.
        /// </summary>
        private void ShowPictures(List<GoodsPictureInfo> pics)
        {
            // The list is stored before any early return, so an empty answer also becomes the
            // current picture list.
            _pictures = pics;
            _lazyPics.Clear();
            PicWrap.Children.Clear();
            if (pics.Count == 0)
            {
                PicStatus.Text = "该商品暂无可用图片";
                PicStatus.Visibility = Visibility.Visible;
                MainSub.Text = "";
                return;
            }
            PicStatus.Visibility = Visibility.Collapsed;
            MainSub.Text = $"共 {pics.Count} 张图";
            // Cells are created in the order the service returned them.
            foreach (var p in pics) PicWrap.Children.Add(BuildPictureCell(p));
            // As with the grid, one check after layout is needed because freshly built cells do
            // not raise ScrollChanged.
            Dispatcher.BeginInvoke(new Action(() => EvaluateLazy(_lazyPics, PicScroll, true)), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>商品图片格：主色角标 + 图型角标 + 选中角标 + 底部色名；点击切换选中。</summary>
        private UIElement BuildPictureCell(GoodsPictureInfo pic)
        {
            // Tag holds the picture so RefreshCellSelection can recover it from the card alone.
            var card = new Border
            {
                Width = 150, Margin = new Thickness(0, 0, 16, 16), Padding = new Thickness(6),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                Tag = pic
            };

            var stack = new StackPanel();

            // 固定高度的图片区，图片按比例完整显示。
            var grid = new Grid { Height = 134 };

            var inner = new Border { CornerRadius = new CornerRadius(5), ClipToBounds = true, Background = (Brush)Application.Current.Resources["SurfaceDimBrush"] };
            var img = new Image { Stretch = Stretch.Uniform };
            inner.Child = img;
            // An empty PicUrl leaves the cell image blank, because RegisterLazy returns early.
            RegisterLazy(_lazyPics, PicScroll, card, img, pic.PicUrl);

            grid.Children.Add(inner);

            // 左上主色角标
            if (pic.IsMainColor)
            {
                // Only pictures flagged as main colour get this top-left badge; it has no fixed
                // width, so the check-badge search never matches it.
                grid.Children.Add(new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6),
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2),
                    Background = (Brush)FindResource("DesignBlueBrush"),
                    Child = new TextBlock { Text = "主色", FontSize = 10, Foreground = Brushes.White }
                });
            }
            // 右下图型角标
            grid.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(204, 34, 36, 42)),
                Child = new TextBlock { Text = pic.PicTypeLabel, FontSize = 10, Foreground = Brushes.White }
            });

            // 选中角标（右上）
            var checkBadge = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6), BorderThickness = new Thickness(1.5), BorderBrush = Brushes.White,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 0, 0, 0)),
                Child = new TextBlock { Text = "✓", FontSize = 12, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed }
            };
            // The check badge is the only Border in this grid with Width 20; RefreshCellSelection
            // finds it by that width, so changing the size breaks the selected look.
            grid.Children.Add(checkBadge);

            var label = new TextBlock
            {
                Text = pic.ColorName, FontSize = 12, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 7, 0, 0),
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
            };

            stack.Children.Add(grid);
            stack.Children.Add(label);
            card.Child = stack;

            // Applies the current selection at build time, so pictures chosen earlier appear
            // selected when the user returns to a goods.
            RefreshCellSelection(card);
            card.MouseLeftButtonDown += (_, _) => TogglePicture(pic);
            return card;
        }

        /// <summary>点击图片：多选模式累加/取消；单选模式切换选中（連续=替换；再点=取消）。</summary>
        private void TogglePicture(GoodsPictureInfo pic)
        {
            // Pictures are compared by normalized URL, so two URLs that differ only in their query
            // string count as the same picture.
            var key = NormalizeUrl(pic.PicUrl);
            var existing = SelectedPicUrls.FirstOrDefault(u => NormalizeUrl(u) == key);
            // Clicking a selected picture removes the stored entry, even if it was added with a
            // different query string.
            if (existing != null) SelectedPicUrls.Remove(existing);
            else
            {
                // When the limit is reached, single-select replaces the current choice, while
                // multi-select ignores the click. Example: MaxSelect = 3 with three chosen, a
                // fourth click changes nothing.
                if (SelectedPicUrls.Count >= MaxSelect)
                {
                    if (MaxSelect == 1) SelectedPicUrls.Clear();
                    else return;
                }
                // The original URL, not the normalized key, is stored, and in click order.
                SelectedPicUrls.Add(pic.PicUrl);
            }
            // Every visible cell is refreshed, because in single-select mode the previously chosen
            // cell must lose its highlight too.
            RefreshAllCells();
            UpdateCount();
        }

        /// <summary>刷新图片格的选中态（边框 + 浅蓝底 + check）。</summary>
        private void RefreshAllCells()
        {
            // Only Border children are picture cards; RefreshCellSelection itself skips any whose
            // Tag is not a picture.
            foreach (Border card in PicWrap.Children.OfType<Border>())
                RefreshCellSelection(card);
        }

        /// <summary>
        /// Sets a card's border, fill and check badge from whether its picture's normalized URL is
        /// in SelectedPicUrls.
        /// </summary>
        private void RefreshCellSelection(Border card)
        {
            // Cards without a picture in Tag are left untouched.
            if (card.Tag is not GoodsPictureInfo pic) return;
            bool sel = SelectedPicUrls.Any(u => NormalizeUrl(u) == NormalizeUrl(pic.PicUrl));
            card.BorderBrush = sel ? (Brush)FindResource("DesignBlueBrush") : Brushes.Transparent;
            card.Background = sel ? (Brush)new BrushConverter().ConvertFromString("#F4F7FF")! : Brushes.Transparent;
            // 找选中角标（图片区 Grid 中宽 20 的 Border）
            if (card.Child is StackPanel innerSp && innerSp.Children.Count > 0 && innerSp.Children[0] is Grid g)
            {
                // Walks the image-area grid, the first child of the card's StackPanel, as built by
                // BuildPictureCell.
                foreach (UIElement child in g.Children)
                {
                    // Identifies the check badge by its 20-pixel width and its text child, then
                    // shows the tick and switches to the blue fill when selected.
                    if (child is Border b && b.Width == 20 && b.Child is TextBlock tb)
                    {
                        tb.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
                        b.Background = sel ? (Brush)FindResource("DesignBlueBrush") : new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 0, 0, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Shows "selected / limit", and Confirm is enabled only while at least one picture is
        /// chosen.
        /// </summary>
        private void UpdateCount()
        {
            CountLabel.Text = $"已选 {SelectedPicUrls.Count} / {MaxSelect}";
            BtnConfirm.IsEnabled = SelectedPicUrls.Count > 0;
            // 底部托盘：所有模式均显示已选缩略图（MaxSelect=1 时自动换）
            SelectedStrip.Children.Clear();
            // With no selection the tray is hidden entirely.
            if (SelectedPicUrls.Count == 0) { SelectedStripScroll.Visibility = Visibility.Collapsed; return; }
            SelectedStripScroll.Visibility = Visibility.Visible;
            // The tray is rebuilt from the whole list, in selection order, on every change.
            foreach (var url in SelectedPicUrls)
            {
                var b = new Border
                {
                    Width = 34, Height = 34, Margin = new Thickness(0, 0, 6, 0),
                    CornerRadius = new CornerRadius(5), ClipToBounds = true, BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)Application.Current.Resources["BorderBrush"],
                    Background = (Brush)Application.Current.Resources["SurfaceDimBrush"]
                };
                var img = new Image { Stretch = Stretch.UniformToFill };
                b.Child = img;
                // Each tray thumbnail uses the same memory cache as the grid, so pictures already
                // shown usually appear at once.
                LoadImageAsync(img, url);
                SelectedStrip.Children.Add(b);
            }
        }

        // ==========================================================
        // 上传 / 确定 / 取消 / 关闭
        // ==========================================================
        private void BtnLocalUpload_Click(object sender, RoutedEventArgs e)
        {
            // Closing the file dialog without a file leaves the picker open and its selection
            // unchanged.
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp" };
            if (dlg.ShowDialog() != true) return;
            LocalFilePath = dlg.FileName;
            // A local file and library pictures are never returned together; the caller sees
            // LocalFilePath with an empty URL list.
            SelectedPicUrls.Clear(); // 走本地上传时清除库图选择，避免混用
            // DialogResult true marks the outcome as accepted for the caller of ShowDialog.
            DialogResult = true; Close();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Confirm without a selection is ignored, matching the disabled button.
            if (SelectedPicUrls.Count == 0) return;
            DialogResult = true; Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel and the close button both report false; LocalFilePath is set only by a local
            // upload.
            DialogResult = false; Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; Close();
        }

        // ==========================================================
        // 工具
        // ==========================================================
        private static string NormalizeUrl(string url)
        {
            try { return new Uri(url).AbsolutePath; }
            catch { return url.Split('?')[0]; }
        }

        /// <summary>
        /// Fills an image from the memory cache, or asks ThumbnailDiskCache for a 240-size version
        /// and assigns it when it arrives.
        /// </summary>
        private void LoadImageAsync(Image imgCtrl, string url)
        {
            var mem = ThumbnailDiskCache.TryGetMemory(url);
            if (mem != null) { imgCtrl.Source = mem; return; }  // 内存命中
            // The fetch is not awaited; the continuation runs off the UI thread.
            _ = ThumbnailDiskCache.FetchAndCacheAsync(url, 240).ContinueWith(t =>
            {
                // A null result leaves the image blank; a non-null one is assigned through the
                // dispatcher because the continuation runs off the UI thread.
                if (t.Result != null) Dispatcher.Invoke(() => imgCtrl.Source = t.Result);
            });
        }
    }
}
