/*
 * Builds the team-space part of the design center feed and the team canvas overlay that opens from
 * it. BuildTeamSpaceFeed picks one of three states from the shared fields _teamSpaceLoading,
 * _teamProjects and _teamSpaceError: skeleton cards, an empty or error panel, or project cards.
 * Each state is laid out by BuildTeamGrid and appended to OutputFeedPanel. Clicking a project card
 * calls OpenTeamCanvas, which hosts a CanvasDetailControl, hides the feed chrome and routes the
 * canvas search box to it; CloseTeamCanvas reverses those steps and reselects the team filter. The
 * JSON helpers and the next-step and centred-text builders are standalone helpers for folder
 * previews and feed items.
 */
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Text.Json;

namespace AIAssistantClient.Views
{
    public partial class DesignCenterControl : UserControl
    {
        /// <summary>detail.stats 存在时按 imageCount+videoCount 降序取≤8（探索率高的优先），否则 fallback 前 8（对齐 web ringFolders）。</summary>
        private static IEnumerable<System.Text.Json.JsonElement> GetPreviewLeafFolders(List<System.Text.Json.JsonElement> folders)
        {
            // An empty list returns at once. Otherwise the result never holds more than
            // TeamPreviewLimit folders.
            if (folders.Count == 0) return Enumerable.Empty<System.Text.Json.JsonElement>();
            // One folder with a "stats" property is enough to switch the whole list to count-based
            // ordering. Folders without stats then get a null count.
            var hasStats = folders.Any(f => f.TryGetProperty("stats", out _));
            // Without any stats, the folders keep their incoming order.
            if (!hasStats) return folders.Take(TeamPreviewLimit);
            // Only folders with a known count of 0 are dropped; null counts pass and sort as 0.
            // Ties are broken by ascending sortOrder, with 0 when it is missing. Example: counts
            // 5, null, 0, 3 give the order 5, 3, null.
            return folders.Where(f => GetFolderFileCount(f) is null or > 0)
                .OrderByDescending(f => GetFolderFileCount(f) ?? 0).ThenBy(f => f.TryGetProperty("sortOrder", out var so) ? so.GetInt32() : 0)
                .Take(TeamPreviewLimit);
        }

        /// <summary>detail.stats.imageCount + videoCount（对齐 web folderFileCountFromStats）；无 stats 时 null。</summary>
        private static int? GetFolderFileCount(System.Text.Json.JsonElement folder)
        {
            // Null, rather than 0, tells a folder with no stats apart from one whose stats are
            // empty. GetPreviewLeafFolders keeps the first kind and drops the second.
            if (!folder.TryGetProperty("stats", out var raw)) return null;
            // A missing or non-numeric count counts as 0. For example, imageCount 3 with no
            // videoCount gives 3.
            var i = raw.TryGetProperty("imageCount", out var ic) && ic.ValueKind == System.Text.Json.JsonValueKind.Number ? ic.GetInt32() : 0;
            var v = raw.TryGetProperty("videoCount", out var vc) && vc.ValueKind == System.Text.Json.JsonValueKind.Number ? vc.GetInt32() : 0;
            return i + v;
        }

        /// <summary>
        /// True only when the node's "type" string is exactly "folder".
        /// </summary>
        private static bool IsCanvasFolder(System.Text.Json.JsonElement node)
            => node.TryGetProperty("type", out var t) && t.GetString() == "folder";

        /// <summary>对齐 web getCanvasNodeSnapshotUrl：缩略图优先，再退完整图；都没有时返回 null。</summary>
        private static string GetCanvasNodeSnapshotUrl(System.Text.Json.JsonElement node)
        {
            // The thumbnail is tried before the full image. The first non-empty string wins.
            foreach (var key in new[] { "thumbnailUrl", "fullUrl" })
            {
                // A key that is missing or not a JSON string is skipped instead of read.
                if (!node.TryGetProperty(key, out var el) || el.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                var url = el.GetString();
                if (!string.IsNullOrEmpty(url)) return url;
            }
            // The null-forgiving operator only silences the nullable warning; callers really
            // receive null when neither URL is present.
            return null!;
        }

        /// <summary>对齐 web formatTeamProjectUpdatedLabel：相对时间（"更新于 X 前"），解析失败默认"最近更新"。</summary>
        private static string FormatTeamUpdatedLabel(string createdAt)
        {
            // RoundtripKind keeps a "Z" or an offset in the string, so ToUniversalTime below
            // converts from the right zone. Unparseable input gets the generic label.
            if (!DateTime.TryParse(createdAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) return "最近更新";
            // A value with no zone info has Unspecified kind, which ToUniversalTime treats as
            // local time.
            var diff = DateTime.UtcNow - dt.ToUniversalTime();
            // A timestamp in the future, such as from clock skew, also falls back to the generic
            // label.
            if (diff.TotalSeconds < 0) return "最近更新";
            // Anything under an hour shows at least one minute: 30 seconds gives 1 minute, 45
            // minutes gives 45.
            if (diff.TotalHours < 1) return $"更新于{Math.Max(1, (int)diff.TotalMinutes)}分钟前";
            // Hours are truncated, so 90 minutes reads as 1 hour.
            if (diff.TotalHours < 24) return $"更新于{(int)diff.TotalHours}小时前";
            // From 24 hours up to 48 the label reads "yesterday". For example, 30 hours falls
            // here.
            if (diff.TotalDays < 2) return "更新于昨天";
            // From 48 hours on, whole days are truncated, so 50 hours gives 2 days.
            return $"更新于{(int)diff.TotalDays}天前";
        }

        // MARK: Feed

        /// <summary>构建团队空间 grid（加载中/空/填充三态 + 响应式列数，最多 3 列）。</summary>
        private void BuildTeamSpaceFeed()
        {
            // 32 px of side padding is taken off, with a floor of 220 px. Before the first layout
            // pass, ActualWidth is 0 and the floor yields one 220 px column.
            var available = Math.Max(220, OutputFeed.ActualWidth - 32);
            // 244 is one 220 px card plus a 24 px gap. The +24 makes up for having no gap after
            // the last column. Example: ActualWidth 800 gives available 768 and floor(792/244) = 3
            // columns.
            var cols = Math.Max(1, Math.Min(3, (int)Math.Floor((available + 24) / 244)));
            // Gaps are subtracted before splitting the width. In the 800 px example that is (768 −
            // 48) / 3 = 240 px per card.
            var cardW = (available - 24 * (cols - 1)) / cols;

            // Loading takes priority over both the empty state and data.
            if (_teamSpaceLoading)
            {
                // Six skeleton cards fill the grid. The lambda captures cardW, so the 0 passed as
                // the grid's card width is ignored.
                BuildTeamGrid(cols, 24, 38, 6, (_, _) => BuildTeamSkeletonCard(cardW), 0);
                return;
            }

            // A null or empty project list shows the empty panel, which also serves as the error
            // panel.
            if (_teamProjects == null || _teamProjects.Count == 0)
            {
                var emptyPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 60, 0, 0)
                };
                emptyPanel.Children.Add(new TextBlock
                {
                    Text = "\uE91B", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 52, Foreground = new SolidColorBrush(Color.FromRgb(0x7C, 0x80, 0x91)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Opacity = 0.5
                });
                // An error message, when set, replaces the default empty text.
                emptyPanel.Children.Add(new TextBlock
                {
                    Text = _teamSpaceError ?? "暂无团队空间内容", FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7C, 0x80, 0x91)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 12, 0, 0)
                });
                // The retry button appears only in the error case, never on a plain empty result.
                if (_teamSpaceError != null)
                {
                    var retry = new System.Windows.Controls.Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6)),
                        CornerRadius = new CornerRadius(8), Height = 32,
                        Padding = new Thickness(14, 0, 14, 0), Cursor = Cursors.Hand,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 12, 0, 0),
                        Child = new TextBlock
                        {
                            Text = "重新加载", FontSize = 12, Foreground = Brushes.White,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    retry.MouseLeftButtonUp += (_, _) =>
                    {
                        // The error is cleared before the rebuild, so the rebuilt feed no longer
                        // shows the error text or this button.
                        _teamSpaceError = null;
                        BuildOutputFeed();
                        // The reload is not awaited, so the click handler returns at once.
                        LoadTeamSpaceAsync();
                    };
                    emptyPanel.Children.Add(retry);
                }
                OutputFeedPanel.Children.Add(emptyPanel);
                return;
            }

            // Every project gets a card. Each card is given the cardW computed above.
            BuildTeamGrid(cols, 24, 38, _teamProjects.Count, (i, w) => BuildTeamProjectCard(_teamProjects[i], w), cardW);
            // Background priority runs after layout and render work. The lazy-image check
            // therefore sees the cards just added with their final sizes.
            Dispatcher.BeginInvoke(new Action(() => EvaluateLazyImages(true)), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>构建等宽列 grid：列/行之间插入 colGap/rowGap 间隔列/行，卡片按序放入非间隔格。</summary>
        private void BuildTeamGrid(int cols, double colGap, double rowGap, int count,
            Func<int, double, UIElement> buildCell, double cardW = 0)
        {
            // Cards sit in star columns, so they split the width equally. Fixed gap columns and
            // rows lie between them.
            var grid = new Grid();
            for (int c = 0; c < cols; c++)
            {
                // For 3 columns the definitions are star, gap, star, gap, star, so cards land at
                // indices 0, 2 and 4.
                if (c > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colGap) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // Rows are rounded up. For example, 7 items in 3 columns need 3 card rows, which makes
            // 5 row definitions with gaps. A count of 0 makes no rows, but an empty grid is still
            // appended.
            int rows = (int)Math.Ceiling((double)count / cols);
            for (int r = 0; r < rows; r++)
            {
                if (r > 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowGap) });
                // Auto-height rows let each row take the height of its tallest card.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int i = 0; i < count; i++)
            {
                // Items fill left to right and then wrap. Item 6 with 3 columns goes to column 0,
                // row 2.
                var col = i % cols;
                var row = i / cols;
                var cell = buildCell(i, cardW);
                // Doubling the index skips the gap columns. The check for 0 gives the same result
                // as 0 × 2.
                Grid.SetColumn(cell, col == 0 ? 0 : col * 2);
                Grid.SetRow(cell, row == 0 ? 0 : row * 2);
                grid.Children.Add(cell);
            }
            OutputFeedPanel.Children.Add(grid);
        }

        /// <summary>
        /// Shapes match BuildTeamProjectCard's preview, title and date lines, so the layout does
        /// not jump when data arrives.
        /// </summary>
        private static UIElement BuildTeamSkeletonCard(double cardW)
        {
            // Width-to-height ratio of the preview. A 240 px card gives a preview about 138 px
            // tall.
            const double ratio = 1.74;
            var previewH = cardW / ratio;
            // One brush instance is shared by all three placeholder blocks.
            var skeletonBg = new SolidColorBrush(Color.FromRgb(240, 241, 245));
            var block = new System.Windows.Controls.Border
            {
                Height = previewH,
                CornerRadius = new CornerRadius(9),
                Background = skeletonBg
            };
            // The title and date placeholders are 42% and 28% of the card width.
            var line1 = new System.Windows.Controls.Border
            {
                Width = cardW * 0.42, Height = 14, Margin = new Thickness(0, 14, 0, 0),
                CornerRadius = new CornerRadius(7), Background = skeletonBg,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var line2 = new System.Windows.Controls.Border
            {
                Width = cardW * 0.28, Height = 12, Margin = new Thickness(0, 10, 0, 0),
                CornerRadius = new CornerRadius(6), Background = skeletonBg,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var panel = new StackPanel();
            panel.Children.Add(block);
            panel.Children.Add(line1);
            panel.Children.Add(line2);
            return panel;
        }

        /// <summary>团队项目卡片：点阵背景预览 + 标题 + 更新时间。</summary>
        private UIElement BuildTeamProjectCard(TeamProject project, double cardW)
        {
            // Same ratio as the skeleton card, so loaded and loading cards are the same height.
            const double ratio = 1.74;
            var previewH = cardW / ratio;

            // 点阵背景：18px 平铺，点为淡蓝 α≈.047
            var bgDraw = new DrawingGroup();
            bgDraw.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromRgb(248, 249, 252)), null,
                new RectangleGeometry(new System.Windows.Rect(0, 0, 18, 18))));
            // An alpha of 12 out of 255 gives the ≈.047 opacity. The 1 px-radius dot sits at (1,1)
            // in each tile.
            bgDraw.Children.Add(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(12, 0x41, 0x76, 0xE6)), null,
                new EllipseGeometry(new Point(1, 1), 1.0, 1.0)));
            // Absolute Viewport and Viewbox units fix each tile at 18 px. The dot spacing
            // therefore stays the same at any card size.
            var gridBg = new DrawingBrush
            {
                Drawing = bgDraw,
                TileMode = TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 18, 18),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new System.Windows.Rect(0, 0, 18, 18),
                ViewboxUnits = BrushMappingMode.Absolute
            };

            var previewBorder = new System.Windows.Controls.Border
            {
                Height = previewH, CornerRadius = new CornerRadius(9),
                Background = gridBg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(232, 233, 239)), BorderThickness = new Thickness(1),
                ClipToBounds = true
            };

            // ClipToBounds on this padded border hides preview tiles that wrap past the preview
            // height.
            var inner = new System.Windows.Controls.Border
            {
                Margin = new Thickness(24, 20, 24, 20),
                ClipToBounds = true
            };

            // A project with no items shows the folder icon and "no folders" text instead of
            // tiles.
            if (project.Items.Count == 0)
            {
                // 空画布
                var emptyPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var icon = new TextBlock
                {
                    Text = "\uED41", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 36, Foreground = new SolidColorBrush(Color.FromRgb(0xB2, 0xC3, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var emptyTxt = new TextBlock
                {
                    Text = "暂无文件夹", FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0x86, 0xA8)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                emptyPanel.Children.Add(icon);
                emptyPanel.Children.Add(emptyTxt);
                inner.Child = emptyPanel;
            }
            else
            {
                var wrap = new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // At most TeamPreviewLimit items are drawn, in the project's own order.
                var items = project.Items.Take(TeamPreviewLimit).ToList();
                // Image tiles are 16% of the card width, clamped to 42–112 px. At a 240 px card
                // width that is 38.4, raised to 42. Dividing by 0.77 makes the tile portrait,
                // about 54.5 px tall.
                var imgW = Math.Max(42, Math.Min(112, cardW * 0.16));
                var imgH = imgW / 0.77;

                foreach (var it in items)
                {
                    // Only Type "folder" gets a folder tile. Any other type is drawn as an image
                    // tile.
                    if (it.Type == "folder")
                    {
                        // Folder tiles are 20% of the card width, clamped to 72–118 px. The icon
                        // font is 55% of that, so a 72 px tile gets a 39.6 px icon.
                        var folderW = Math.Max(72, Math.Min(118, cardW * 0.20));
                        var nameBlock = new TextBlock
                        {
                            Text = it.FolderTitle ?? "未命名", FontSize = 17,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x21, 0x3E)),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxWidth = folderW, LineHeight = 17
                        };
                        var subIcon = new TextBlock
                        {
                            Text = "\uED41", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                            FontSize = folderW * 0.55,
                            Foreground = new SolidColorBrush(Color.FromRgb(0xB2, 0xC3, 0xFF)),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 7, 0, 0)
                        };
                        var folderPanel = new StackPanel { Width = folderW, Margin = new Thickness(0, 0, 12, 0) };
                        folderPanel.Children.Add(nameBlock);
                        folderPanel.Children.Add(subIcon);
                        wrap.Children.Add(folderPanel);
                    }
                    else
                    {
                        // The tile's right margin is the spacing between wrapped items. Its grey
                        // background stays visible when no image is set.
                        var imgBrd = new System.Windows.Controls.Border
                        {
                            Width = imgW, Height = imgH, CornerRadius = new CornerRadius(6),
                            Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xE9, 0xF2)),
                            ClipToBounds = true, Margin = new Thickness(0, 0, 12, 10)
                        };
                        imgBrd.Effect = new DropShadowEffect
                        {
                            BlurRadius = 3, ShadowDepth = 1,
                            Color = Color.FromRgb(0, 0, 0), Opacity = 0.08, Direction = 270
                        };
                        var img = new Image { Stretch = Stretch.Uniform };
                        // An item with an empty URL is not registered, so it stays a grey
                        // placeholder.
                        if (!string.IsNullOrEmpty(it.Url))
                            RegisterLazyImage(imgBrd, img, it.Url, null);
                        imgBrd.Child = img;
                        wrap.Children.Add(imgBrd);
                    }
                }
                inner.Child = wrap;
            }

            previewBorder.Child = inner;

            // 标题 + 时间
            var title = new TextBlock
            {
                Text = project.Title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x26, 0x2D)),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 12, 0, 0)
            };
            var updated = new TextBlock
            {
                Text = project.UpdatedLabel, FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x7C, 0x80, 0x91)),
                Margin = new Thickness(0, 6, 0, 0)
            };

            var card = new StackPanel { Cursor = Cursors.Hand };
            card.Children.Add(previewBorder);
            card.Children.Add(title);
            card.Children.Add(updated);

            // hover 边框蓝
            card.MouseEnter += (_, _) =>
            {
                // The border grows from 1 to 2 px on hover. This shrinks the inner area by one
                // pixel on each side.
                previewBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x41, 0x76, 0xE6)); previewBorder.BorderThickness = new Thickness(2);
            };
            card.MouseLeave += (_, _) =>
            {
                // Restores the initial 232/233/239 border colour and the 1 px width.
                previewBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xE9, 0xEF)); previewBorder.BorderThickness = new Thickness(1);
            };
            card.MouseLeftButtonUp += (_, _) =>
            {
                // The canvas is opened by project Id and Title alone; the other view-model
                // arguments are null.
                OpenTeamCanvas(new CanvasViewModel(project.Id, project.Title, null, null));
            };
            return card;
        }

        private void OpenTeamCanvas(CanvasViewModel vm)
        {
            // Without a canvas service the click does nothing and no state changes.
            if (CanvasService == null) return;
            _teamCanvasOpen = true;
            var canvasCtrl = new CanvasDetailControl(CanvasService, vm);
            canvasCtrl.BackRequested += (_, _) => CloseTeamCanvas();
            canvasCtrl.FileDetailRequested += ShowCanvasFileDetail;
            // Re-edit requests with an unknown capability id are ignored, and the canvas stays
            // open.
            canvasCtrl.ReeditRequested += (capId, url, extra) =>
            {
                // 关掉 canvas 回设计中心并选中该能力
                var cap = DesignCapability.All.FirstOrDefault(c => c.Id == capId);
                if (cap == null) return;
                // The canvas is closed first, so the design view is visible again before
                // navigation and capability selection run.
                CloseTeamCanvas();
                _design.NavigateNextStep(capId, url, extra);
                SelectCapability(cap);
            };
            // _teamCanvas is set before the search box is cleared below. If clearing changes the
            // text, TextChanged then forwards the empty query to this new canvas.
            _teamCanvas = canvasCtrl;
            TeamCanvasHost.Content = canvasCtrl;
            TeamCanvasHost.Visibility = Visibility.Visible;
            // The feed, its tabs, filters and header are hidden while the canvas bar and search
            // bar are shown. CloseTeamCanvas reverses this.
            OutputFeed.Visibility = Visibility.Collapsed;
            FeedTabsBar.Visibility = Visibility.Collapsed;
            FeedFiltersBar.Visibility = Visibility.Collapsed;
            OutputHeaderTitle.Visibility = Visibility.Collapsed;
            TeamCanvasBar.Visibility = Visibility.Visible;
            TeamCanvasTitleTb.Text = vm.Name;
            TeamCanvasSearchBox.Text = "";
            TeamCanvasSearchBar.Visibility = Visibility.Visible;
        }

        private void ShowCanvasFileDetail(ViewNode node)
        {
            // Here the full image is preferred over the thumbnail, unlike
            // GetCanvasNodeSnapshotUrl. Nodes with neither URL open nothing.
            var url = node.FullUrl ?? node.ThumbnailUrl;
            if (string.IsNullOrEmpty(url)) return;
            // A time string without a zone is read as UTC and then shown in local time.
            var created = DateTime.TryParse(node.CreatedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var cd)
                ? cd.ToLocalTime() : default;
            // A failed parse leaves default, which is replaced by the current time.
            if (created == default) created = DateTime.Now;
            // 标题：有 title 用 title，否则按类型给默认文案
            var derivedTitle = !string.IsNullOrEmpty(node.Title) ? node.Title
                : node.Type == ViewNodeType.Video ? "团队空间视频"
                : "团队空间图片";
            // The node becomes a single-item history list so the standard preview window can show
            // it. The derived title fills both title slots.
            var item = new DesignHistoryItem(
                node.Id, node.Capability ?? "",
                derivedTitle, url,
                new[] { url }, node.ThumbnailUrl,
                created,
                derivedTitle, null, null, null, null, null, null, null, null, false, null, null, null);

            var fetchSubtitle = new Func<string, Task<AudioSubtitle>>(_design.FetchSubtitleAsync);

            var win = new DesignHistoryPreviewWindow(new[] { item }, 0, fetchSubtitle)
            {
                // Quick actions are offered only when the node has a capability id.
                Owner = Window.GetWindow(this),
                QuickAction = !string.IsNullOrEmpty(node.Capability) ? (capId, u) => PreviewQuickAction(capId, u) : null,
                // 删除
                RemoveAsync = async () =>
                {
                    // Deletion uses the node id plus the thumbnail URL, or the displayed URL when
                    // there is no thumbnail.
                    await _design.DeleteHistoryItemAsync(node.Id, node.ThumbnailUrl ?? url);
                }
            };
            // Show keeps the window modeless; Owner keeps it tied to the window that holds this
            // control.
            win.Show();
        }

        private void CloseTeamCanvas()
        {
            // Clearing _teamCanvas makes the search handlers below do nothing until a canvas opens
            // again.
            _teamCanvasOpen = false;
            _teamCanvas = null;
            TeamCanvasHost.Content = null;
            TeamCanvasHost.Visibility = Visibility.Collapsed;
            TeamCanvasBar.Visibility = Visibility.Collapsed;
            TeamCanvasSearchBar.Visibility = Visibility.Collapsed;
            FeedTabsBar.Visibility = Visibility.Visible;
            FeedFiltersBar.Visibility = Visibility.Collapsed;
            OutputHeaderTitle.Visibility = Visibility.Collapsed;
            // The tab checks are reset so the team tab is the selected one again after returning.
            FeedFilterAll.IsChecked = false;
            FeedFilterFav.IsChecked = false;
            FeedFilterTeam.IsChecked = true;
            ShowOutputState(false, false, false, false, true);
        }

        private void TeamCanvasBack_Click(object sender, MouseButtonEventArgs e) => CloseTeamCanvas();

        private void TeamCanvasSearch_TextChanged(object? sender, TextChangedEventArgs e)
        {
            var q = TeamCanvasSearchBox.Text;
            // The placeholder is visible only while the box is empty.
            TeamCanvasSearchPlaceholder.Visibility = string.IsNullOrEmpty(q) ? Visibility.Visible : Visibility.Collapsed;
            // When no canvas is open, the query is dropped.
            _teamCanvas?.ApplySearch(q);
        }

        private void TeamCanvasSearch_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                _teamCanvas?.FocusFirstHit();
                // Marking the event handled stops Enter from reaching other handlers after the
                // jump to the first hit.
                e.Handled = true;
            }
        }

        // MARK: - Feed build

        private static bool IsFeedImageResult(DesignHistoryItem item)
        {
            // The URL is lower-cased so that "A.MP4" matches ".mp4". A null URL becomes an empty
            // string and counts as not an image.
            var u = (item.OutputUrl ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(u)) return false;
            // Any non-empty URL that does not end in one of these video or audio extensions counts
            // as an image.
            return !u.EndsWith(".mp4") && !u.EndsWith(".mov") && !u.EndsWith(".mp3") && !u.EndsWith(".m4a") && !u.EndsWith(".wav");
        }

        /// <summary>按能力给「继续操作」建议（对齐 web buildFeedNextStep，复用 DesignNextStepConfig）。</summary>
        private FrameworkElement? BuildFeedNextStep(DesignHistoryItem item)
        {
            // A capability with no entry or an empty suggestion list gets no next-step block, and
            // the method returns null.
            if (!AIAssistantClient.Models.DesignNextStepConfig.Suggestions.TryGetValue(item.CapabilityId, out var suggestions) || suggestions.Count == 0)
                return null;
            var fontFamily = App.UiFontFamily;
            // The negative top margin pulls the block up under the item above it.
            var root = new StackPanel { Margin = new Thickness(0, -16, 0, 28) };
            root.Children.Add(new TextBlock { Text = "继续操作", FontSize = 11, FontWeight = FontWeights.Normal, FontFamily = fontFamily, Foreground = Br("DesignTimeBrush"), Margin = new Thickness(0, 0, 0, 6) });
            var wrap = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var s in suggestions)
            {
                // The tag carries the target capability and the item's output URL, but only when
                // the suggestion uses the output as input; otherwise it is null. NextStepBtn_Click
                // reads it.
                var b = new Button { Content = s.Label, Style = (Style)FindResource("SecondaryButtonStyle"), Height = 28, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 6, 6), Tag = (s.TargetCapabilityId, useOutput: s.UseOutputAsInput ? item.OutputUrl : null) };
                b.Click += NextStepBtn_Click;
                wrap.Children.Add(b);
            }
            root.Children.Add(wrap);
            return root;
        }

        private TextBlock FeedCenterText(string text, double topMargin = 60)
        {
            var fontFamily = App.UiFontFamily;
            // The bottom margin is 0 when the top margin exceeds 20, and 10 otherwise. The default
            // 60 gives (0,60,0,0), while 12 gives (0,12,0,10).
            return new TextBlock
            {
                Text = text, FontSize = 13,
                FontFamily = fontFamily,
                Foreground = Br("DesignTimeBrush"), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, topMargin, 0, topMargin > 20 ? 0 : 10)
            };
        }
    }
}
