/*
 * Supports the capability rail on the left of the design panel, together with the visuals around
 * it. Each enabled capability is built as a card in its group, and selection highlighting is kept
 * in sync with `_selectedCap` through the shared `_capCards` list. Cards accept dragged file paths
 * by media type and, on a drop, select that capability and load the path. Input-zone borders get
 * short colour animations on hover and drag, and theme switches recolour headers, cards and
 * borders. During drags, an adorner ghost image follows the cursor.
 */
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// AI 设计中心 — 左侧功能列表。
    /// </summary>
    public partial class DesignCenterControl : System.Windows.Controls.UserControl
    {
        // ── 拖拽幽灵 ──────────────────────────────────────
        // WPF 拖拽没有浏览器那样的图片幽灵，所以用装饰层绘制一张：随鼠标移动，
        // 压在装饰层之下的内容之上。

        /// <summary>起拖幽灵：在装饰层挂一张随光标移动的图，返回移除它的回调。</summary>
        private Action AttachDragGhost(UIElement source, ImageSource? image)
        {
            // Without an image there is nothing to draw, so a no-op remover is returned and the
            // caller can always invoke the result unconditionally.
            if (image == null) return static () => { };
            var layer = AdornerLayer.GetAdornerLayer(this);
            // No adorner layer above this control means the ghost cannot be shown, so this also
            // returns a no-op remover.
            if (layer == null) return static () => { };
            // Images that report zero size fall back to a 160×160 ghost.
            double gw = image.Width > 0 ? image.Width : 160, gh = image.Height > 0 ? image.Height : 160;
            // Only the width is capped, and the aspect ratio is kept. For example, 320×200 becomes
            // 160×100, while a tall 100×400 image stays 100×400.
            if (gw > 160) { gh *= 160.0 / gw; gw = 160; }
            var ghost = new DragGhostAdorner(this, image, gw, gh);
            layer.Add(ghost);
            // GiveFeedback fires repeatedly on the drag source for the whole drag. Each call reads
            // the screen cursor position and converts it into this control's coordinates to move
            // the ghost.
            GiveFeedbackEventHandler fb = (_, fe) =>
            {
                // Handled stops default feedback processing, while UseDefaultCursors keeps the
                // normal copy/none drag cursors.
                fe.UseDefaultCursors = true; fe.Handled = true;   // 使用系统拖拽光标
                if (GetCursorPos(out POINT p))
                    try { ghost.UpdatePosition(PointFromScreen(new Point(p.X, p.Y))); } catch { }
            };
            source.GiveFeedback += fb;
            // The returned action must run once the drag ends. Otherwise the feedback handler
            // stays attached to the source and the ghost stays in the layer. Removal errors are
            // swallowed so cleanup never throws.
            return () => { source.GiveFeedback -= fb; try { layer.Remove(ghost); } catch { } };
        }

        // ── 主题色刷新（切日夜主题时调用）──────────────────────
        private void RefreshThemeColors()
        {
            // 分组标题小字
            foreach (var h in _headerLabels)
                h.Foreground = Br("DesignSceneTitleBrush");

            // 左侧卡片选中/未选中背景 + 文字色
            if (_selectedCap != null)
                RefreshCardSelection(_selectedCap);
            else
                foreach (var card in _capCards)
                    card.Background = Brushes.Transparent;

            // 输入框边框色随主题切换（DynamicResource 会自动更新，但动画脚本不会，需手动刷）
            RefreshInputBorderColors();

            // 连续出图计数 / 图片提取模式显示
            RefreshCountVisual();
            RefreshExtractionModeVisual();
        }

        // ── 输入框悬停高亮（渐变动画）──────────────
        // 日间主题 = 白灰底 (243,244,246)；夜间主题 = 深灰。所有输入框边框色写死，
        // 不走 DynamicResource（动画需要纯 Color，DynamicResource 返回 Brush 不行）。
        private System.Windows.Media.Color InputBorderRest => ThemeManager.Shared.IsDarkMode
            ? System.Windows.Media.Color.FromRgb(0x2E, 0x2E, 0x2B)
            : System.Windows.Media.Color.FromRgb(0xF3, 0xF4, 0xF6);
        /// <summary>
        /// These properties are re-evaluated on every read, so each handler picks up the colours of
        /// whichever theme is active at that moment.
        /// </summary>
        private System.Windows.Media.Color InputBorderHover => ThemeManager.Shared.IsDarkMode
            ? System.Windows.Media.Color.FromArgb(0x50, 0x5E, 0x8B, 0xEE)   // 夜间薰衣草靛
            : System.Windows.Media.Color.FromArgb(0x7F, 0x41, 0x76, 0xE6);  // 半透明薰衣草靛

        /// <summary>
        /// The animation has no From value, so it starts from the brush's current (possibly
        /// mid-animation) colour. Quick enter/leave sequences therefore blend instead of jumping.
        /// </summary>
        private void AnimateInputBorder(System.Windows.Media.SolidColorBrush brush, System.Windows.Media.Color to)
        {
            var a = new System.Windows.Media.Animation.ColorAnimation(
                to, new System.Windows.Duration(TimeSpan.FromMilliseconds(180)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            // Starting a new animation on the same property replaces the previous one, so the last
            // hover or drag event decides the final colour.
            brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, a);
        }

        /// <summary>主题切换后刷新所有输入框边框色（因为 SolidColorBrush 不订阅 DynamicResource）。</summary>
        private void RefreshInputBorderColors()
        {
            // The resting colour is read once, so every drop-zone brush gets the same value.
            var r = InputBorderRest;
            Image1DropBrush.Color = r;
            Image2DropBrush.Color = r;
            StyleGarmentDropBrush.Color = r;
            VmGarmentDropBrush.Color = r;
            RefImageDropBrush.Color = r;
            SourceDropBrush.Color = r;
            AccessoryDropBrush.Color = r;
            InpaintRefDropBrush.Color = r;
            // 提示词输入框：日间用单独的浅灰
            PromptBoxBrush.Color = ThemeManager.Shared.IsDarkMode
                ? r
                : System.Windows.Media.Color.FromRgb(0xDC, 0xDC, 0xD7);
        }

        // ── 图1/图2 输入框 ──
        private void Image1Drop_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(Image1DropBrush, InputBorderHover);
        /// <summary>
        /// Mouse hover handlers ignore `_feedDragActive`. Only the drag enter/leave handlers below
        /// check it, and they leave the border untouched while it is set.
        /// </summary>
        private void Image1Drop_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(Image1DropBrush, InputBorderRest);
        private void Image1Drop_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(Image1DropBrush, InputBorderHover); }
        private void Image1Drop_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(Image1DropBrush, InputBorderRest); }
        private void Image2Drop_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(Image2DropBrush, InputBorderHover);
        private void Image2Drop_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(Image2DropBrush, InputBorderRest);
        private void Image2Drop_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(Image2DropBrush, InputBorderHover); }
        private void Image2Drop_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(Image2DropBrush, InputBorderRest); }

        // ── 服装 / 配饰 / 源图输入框 ──
        private void StyleGarmentEmpty_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(StyleGarmentDropBrush, InputBorderHover);
        private void StyleGarmentEmpty_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(StyleGarmentDropBrush, InputBorderRest);
        private void StyleGarmentEmpty_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(StyleGarmentDropBrush, InputBorderHover); }
        private void StyleGarmentEmpty_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(StyleGarmentDropBrush, InputBorderRest); }

        private void AccessoryEmpty_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(AccessoryDropBrush, InputBorderHover);
        private void AccessoryEmpty_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(AccessoryDropBrush, InputBorderRest);
        private void AccessoryEmpty_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(AccessoryDropBrush, InputBorderHover); }
        private void AccessoryEmpty_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(AccessoryDropBrush, InputBorderRest); }

        private void SourceEmpty_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(SourceDropBrush, InputBorderHover);
        private void SourceEmpty_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(SourceDropBrush, InputBorderRest);
        private void SourceEmpty_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(SourceDropBrush, InputBorderHover); }
        private void SourceEmpty_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(SourceDropBrush, InputBorderRest); }

        /// <summary>
        /// This zone reacts only to drag enter and leave in this file.
        /// </summary>
        private void VmGarmentEmpty_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(VmGarmentDropBrush, InputBorderHover); }
        private void VmGarmentEmpty_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(VmGarmentDropBrush, InputBorderRest); }

        // ── 参考图输入框 ──
        private void RefImageZone_DragEnter(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(RefImageDropBrush, InputBorderHover); }
        /// <summary>
        /// The reference-image zone likewise responds only to drags here.
        /// </summary>
        private void RefImageZone_DragLeave(object sender, DragEventArgs e)
        { if (!_feedDragActive) AnimateInputBorder(RefImageDropBrush, InputBorderRest); }

        // ── 提示词输入框 ──
        private void PromptBox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(PromptBoxBrush, InputBorderHover);
        /// <summary>
        /// The prompt box has hover handlers only, and no drag reaction.
        /// </summary>
        private void PromptBox_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => AnimateInputBorder(PromptBoxBrush, InputBorderRest);

        // ── 左侧功能列表 ─────────────────────────────────

        /// <summary>根据功能清单过滤显示能力列表。</summary>
        private void BuildCapabilityList(FeatureConfig? cfg = null)
        {
            // With no argument, the stored `_featureConfig` decides which capabilities appear.
            var activeCfg = cfg ?? _featureConfig;
            // Groups are emitted in the order GroupedFrom returns them. Items are appended to the
            // existing panel without clearing it, so callers must clear first, as
            // RebuildCapabilityList does.
            var groups = DesignCapability.GroupedFrom(_design.RenderableCapabilities);
            foreach (var (groupName, groupCaps) in groups)
            {
                var filteredCaps = groupCaps
                    .Where(c => activeCfg.IsDesignCapabilityEnabled(c.Id))
                    .ToList();
                // A group whose capabilities are all disabled gets no header and no cards.
                if (filteredCaps.Count == 0) continue;

                var header = new System.Windows.Controls.TextBlock
                {
                    Text = groupName,
                    FontSize = 10,
                    Foreground = Br("DesignSceneTitleBrush"),
                    Margin = new Thickness(16, 14, 8, 10),
                };
                // Each header is tracked in `_headerLabels` for theme recolouring and in
                // `_groupHeaders` by name. A repeated group name overwrites the earlier dictionary
                // entry.
                _headerLabels.Add(header);
                CapabilityGroupsPanel.Children.Add(header);
                _groupHeaders[groupName] = header;

                foreach (var cap in filteredCaps)
                    CapabilityGroupsPanel.Children.Add(BuildRailItem(cap));
            }
        }

        /// <summary>功能清单更新后重建功能列表 + 分组跳转栏。</summary>
        public void RebuildCapabilityList(FeatureConfig cfg)
        {
            // The new config is stored before rebuilding, so later code that reads
            // `_featureConfig` sees the updated feature set.
            _featureConfig = cfg;
            // Every collection that the build methods append to is cleared first. Without this,
            // cards, headers and jump-bar items would be duplicated on each rebuild.
            CapabilityGroupsPanel.Children.Clear();
            GroupJumpBar.Children.Clear();
            _capCards.Clear();
            _headerLabels.Clear();
            _groupHeaders.Clear();
            BuildCapabilityList(cfg);
            BuildGroupJumpBar(cfg);
            // 保留当前选中卡片，否则选第一个可用功能
            var caps = _design.RenderableCapabilities;
            // The current selection survives only if it is still enabled and still renderable.
            // Otherwise the first enabled capability is selected. If none is enabled,
            // `_selectedCap` is left as it was.
            if (_selectedCap != null && cfg.IsDesignCapabilityEnabled(_selectedCap.Id) && caps.Any(c => c.Id == _selectedCap.Id))
                RefreshCardSelection(_selectedCap);
            else if (caps.FirstOrDefault(c => cfg.IsDesignCapabilityEnabled(c.Id)) is { } first)
                SelectCapability(first);

            // 根据画布开关控制 Team Space 显示
            var canvasEnabled = cfg.IsEnabled("tab_canvas");
            // The team filter is shown only when the "tab_canvas" feature is on.
            FeedFilterTeam.Visibility = canvasEnabled ? Visibility.Visible : Visibility.Collapsed;
            // If team space was active when the canvas feature was turned off, the team canvas is
            // closed and the feed filters reset to All. The feed is then refreshed so it no longer
            // shows team content.
            if (!canvasEnabled && _feedTeamSpace)
            {
                if (_teamCanvasOpen) CloseTeamCanvas();
                _feedTeamSpace = false;
                _feedFavoriteOnly = false;
                FeedFilterAll.IsChecked = true;
                FeedFilterFav.IsChecked = false;
                FeedFilterTeam.IsChecked = false;
                FeedFiltersBar.Visibility = Visibility.Visible;
                RefreshFeedWithFilters();
            }
        }

        /// <summary>
        /// Builds one rail card. The card's Tag holds its capability, and its child layout (icon
        /// first, label second) is what RefreshCardSelection relies on.
        /// </summary>
        private Border BuildRailItem(DesignCapability cap)
        {
            var isCs = cap.IsComingSoon;
            // Coming-soon cards use the tertiary text brush for both icon and label.
            var normalB = isCs ? Br("TextTertiaryBrush") : Br("DesignLabelBrush");
            FrameworkElement iconElement;

            // SVG 图标（自定义 SVG 路径）—— 颜色由 SetNormalBrush / SetSelected 切换
            if (cap.SvgIcon is { } svgPath)
            {
                // The SVG icon is 18 wide, matching the text icon's Width of 18, so labels line up
                // whichever icon kind a card uses.
                var svgIcon = new SvgRailIcon(svgPath, 18)
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 11, 0)
                };
                svgIcon.SetNormalBrush(normalB);
                iconElement = svgIcon;
            }
            else
            {
                // Segoe MDL2 文字图标
                iconElement = new TextBlock
                {
                    Text = cap.Icon, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14, Width = 18, TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = normalB,
                    Margin = new Thickness(0, 0, 11, 0)
                };
            }
            var label = new TextBlock
            {
                Text = cap.Name, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = normalB
            };
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(iconElement);
            stack.Children.Add(label);
            UIElement content = stack;

            if (isCs)
            {
                // 灰色"即将推出"徽章（右侧）
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(20), Padding = new Thickness(5, 2, 5, 2),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 128, 128, 128)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "即将", FontSize = 8, FontWeight = FontWeights.Bold,
                        FontFamily = App.UiFontFamily,
                        Foreground = System.Windows.Media.Brushes.White
                    }
                };
                // A single-cell Grid overlays the right-aligned badge on the same row as the
                // icon/label stack. RefreshCardSelection looks inside this Grid for the stack.
                content = new System.Windows.Controls.Grid
                {
                    Children = { stack, badge }
                };
            }

            // Tag carries the capability, so RefreshCardSelection can identify each card without a
            // separate lookup.
            var row = new Border
            {
                Width = 128, Height = 44,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(11, 0, 11, 0),
                CornerRadius = new CornerRadius(6),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = cap,
                Child = content
            };
            // Every card is registered, including coming-soon ones, so theme and selection
            // refreshes reach all of them.
            _capCards.Add(row);

            // 鼠标点击选择能力（coming soon 不选中）
            if (!cap.IsComingSoon)
            {
                row.MouseLeftButtonDown += (_, _) => SelectCapability(cap);
            }

            // 即将推出卡片：不接受拖拽
            if (cap.IsComingSoon) return row;

            // 接受图片拖拽（非 coming soon 的卡片）
            row.AllowDrop = true;
            // Only UnicodeText data is considered, and it is treated as a path. A .mp4 or .mov
            // ending counts as video, anything else as an image. For example, "clip.MOV" over a
            // card with NeedsVideo and no music tints green with Copy, while "a.png" over a card
            // without NeedsImage1 tints red with None.
            row.DragEnter += (_, e) =>
            {
                if (!e.Data.GetDataPresent(DataFormats.UnicodeText)) return;
                var path = (string)e.Data.GetData(DataFormats.UnicodeText)!;
                var isVid = path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);
                var canAccept = isVid ? (cap.NeedsVideo && !cap.IsMusicCapability) : (cap.NeedsImage1 && !cap.IsMusicCapability);
                row.Background = new SolidColorBrush(canAccept
                    ? System.Windows.Media.Color.FromArgb(48, 52, 199, 89)
                    : System.Windows.Media.Color.FromArgb(48, 255, 45, 85));
                e.Effects = canAccept ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            // Leaving restores all cards via RefreshCardSelection. When nothing is selected, the
            // green or red tint is not cleared here.
            row.DragLeave += (_, _) =>
            {
                if (_selectedCap != null) RefreshCardSelection(_selectedCap);
            };
            // The same check is repeated because the allowed effect has to be set on every
            // DragOver. Otherwise the cursor would not reflect acceptance while moving over the
            // card.
            row.DragOver += (_, e) =>
            {
                if (!e.Data.GetDataPresent(DataFormats.UnicodeText)) return;
                var path = (string)e.Data.GetData(DataFormats.UnicodeText)!;
                var isVid = path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);
                var canAccept = isVid ? (cap.NeedsVideo && !cap.IsMusicCapability) : (cap.NeedsImage1 && !cap.IsMusicCapability);
                e.Effects = canAccept ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            // The background is restored before validation, so a rejected drop also clears the red
            // tint.
            row.Drop += (_, e) =>
            {
                // 恢复背景
                if (_selectedCap != null) RefreshCardSelection(_selectedCap);
                if (!e.Data.GetDataPresent(DataFormats.UnicodeText)) return;
                var path = (string)e.Data.GetData(DataFormats.UnicodeText)!;
                var isVid = path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);
                var canAccept = isVid ? (cap.NeedsVideo && !cap.IsMusicCapability) : (cap.NeedsImage1 && !cap.IsMusicCapability);
                if (!canAccept) return;

                // The capability is selected before LoadImageFromUrl runs, so the load happens
                // with the dropped card already selected.
                SelectCapability(cap);
                LoadImageFromUrl(path);
                // A stronger green flash confirms the drop. After 400 ms, the continuation runs on
                // a pool thread and marshals back through the Dispatcher to restore card
                // backgrounds on the UI thread.
                row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 52, 199, 89));
                _ = Task.Delay(400).ContinueWith(_ => Dispatcher.Invoke(() =>
                {
                    if (_selectedCap != null) RefreshCardSelection(_selectedCap);
                }));
            };

            return row;
        }

        /// <summary>
        /// Restyles every card from scratch, so exactly the cards matching the selection get the
        /// selected look and all others revert.
        /// </summary>
        private void RefreshCardSelection(DesignCapability selectedCap)
        {
            var selB = Br("DesignBlueBrush");
            foreach (var card in _capCards)
            {
                var cap = (DesignCapability)card.Tag!;
                // Matching uses both Id and GroupName, so a capability appearing in two groups is
                // highlighted only in the group that was chosen.
                var isSel = cap.Id == selectedCap.Id && cap.GroupName == selectedCap.GroupName;
                var normalB = cap.IsComingSoon ? Br("TextTertiaryBrush") : Br("DesignLabelBrush");
                // coming soon 卡片静态灰底，普通卡片基于选中/空
                card.Background = cap.IsComingSoon
                    ? Br("DesignCardInnerBrush")
                    : (isSel ? Br("DesignSelBrush") : System.Windows.Media.Brushes.Transparent);
                // The stack is found either as the card's direct child or as the first StackPanel
                // inside the coming-soon Grid. The assignment `sp = sp2` makes both paths continue
                // with the same variable.
                if (card.Child is System.Windows.Controls.StackPanel sp ||
                    (card.Child is System.Windows.Controls.Grid grid && grid.Children.OfType<System.Windows.Controls.StackPanel>().FirstOrDefault() is System.Windows.Controls.StackPanel sp2 && (sp = sp2) != null))
                {
                    if (sp is System.Windows.Controls.StackPanel stack)
                    {
                        // Children[0] is the icon and Children[1] is the name label, matching the
                        // order BuildRailItem adds them. The selected state gets the blue brush,
                        // and the label also becomes semi-bold.
                        if (stack.Children[0] is System.Windows.Controls.TextBlock iconLabel)
                            iconLabel.Foreground = isSel ? selB : normalB;
                        else if (stack.Children[0] is SvgRailIcon svgIcon)
                            svgIcon.SetSelected(isSel, normalB, selB);
                        if (stack.Children[1] is System.Windows.Controls.TextBlock nameLabel)
                        {
                            nameLabel.Foreground = isSel ? selB : normalB;
                            nameLabel.FontWeight = isSel ? FontWeights.SemiBold : FontWeights.Normal;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 从 #RRGGBB 字符串转 System.Windows.Media.Color。
        /// </summary>
        private static System.Windows.Media.Color HexToColor(string hex)
        {
            // The leading '#' is stripped, and the first six characters are read as three hex byte
            // pairs. For example, "#1E90FF" gives R=30, G=144, B=255. Fewer than six characters
            // makes Substring throw, and non-hex characters make Convert.ToByte throw.
            hex = hex.TrimStart('#');
            return System.Windows.Media.Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }
    }
}
