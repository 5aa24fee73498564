/*
 * Shows a modal WPF dialog, built entirely in code, that ties a new project to a folder on disk.
 * The folder is either an existing one the user picks or a new "parent\name" folder created on
 * submit. Show keeps all dialog state in locals (source, pickedFolder, parentDir and the preview
 * fields) that its local functions capture. After every user action it reruns Sync, which
 * recomputes the target path, both notices, the footer hint and whether "创建项目" is enabled. Picking
 * an existing folder starts a background FolderPreviewInfo.Scan whose result is marshalled back to
 * the UI thread and dropped if a newer scan has started. Submit creates the folder when needed,
 * scaffolds project instructions, stores the Result and closes the window; Show returns that
 * Result, or null for any other way of closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Helpers
{
    /// <summary>
    /// 新建项目弹窗：项目 = 有界工作区。
    /// 它不创建一个空壳项目——它选定 / 创建一个【文件夹】，然后把项目绑在那个文件夹上。
    /// 小鲸就地读改里面的文件，不上传，所以用户得先告诉它"这一包东西"是哪一包。
    ///
    /// 两条路：选已有文件夹（把一包真实材料圈成项目），或先给个项目名、再选（或定下）
    /// 父目录，弹窗替用户建好"父目录\项目名"。
    ///
    /// 关于界面的形态约束：
    ///  - 一个弹窗只干一件事；
    ///  - 选"已有文件夹"时，只有真正选中了文件夹，"创建项目"才亮；
    ///  - 路径一律用卡片 / 文字展示，不为显示路径再套一层输入框。
    /// </summary>
    public static class NewProjectDialog
    {
        /// <summary>弹窗返回值。FolderPath 必须已经存在于磁盘上——弹窗自己确保这一点。</summary>
        public sealed record Result(string Name, string FolderPath);

        // Segoe MDL2 Assets 字形。
        private const string GlyphFolder = "\uE8B7";
        private const string GlyphClose = "\uE711";
        private const string GlyphChevronRight = "\uE76C";

        /// <summary>
        /// Selects which of the two paths drives TargetPath, HasCollision, Sync, SwitchSource and
        /// Submit; the dialog starts on Existing.
        /// </summary>
        private enum Source { Existing, NewFolder }

        /// <summary>
        /// BrushConverter throws on a string it cannot parse; here it is only fed a literal.
        /// </summary>
        private static Brush ParseBrush(string hex)
            => (Brush)new BrushConverter().ConvertFromString(hex);

        /// <summary>
        /// Yields null when there is no Application, the key is not found or the resource is not a
        /// Style; a null Style leaves the button on its default WPF style.
        /// </summary>
        private static Style? StyleRes(string key)
            => Application.Current?.TryFindResource(key) as Style;

        /// <summary>
        /// The Result is non-null only when Submit succeeded and set DialogResult to true; the
        /// cancel button, Esc and the close button all make this return null. existingProjects is
        /// read only to detect folders that already belong to a project.
        /// </summary>
        public static Result? Show(Window? owner = null, IEnumerable<Project>? existingProjects = null)
        {
            static string DocsDir()
            {
                // If MyDocuments resolves to an empty string, the user profile folder is used as
                // the starting parent directory instead.
                var d = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return string.IsNullOrEmpty(d) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : d;
            }

            // Materialised once because BoundProjectName scans this list on every keystroke
            // through Sync.
            var projects = existingProjects != null ? existingProjects.ToList() : new List<Project>();
            // Show blocks in ShowDialog until the window closes, so the palette is disposed only
            // after the dialog is gone and stays attached for its whole life.
            using var palette = new DialogThemePalette();
            Brush textPrimary = palette.Brush("TextPrimaryBrush", "#1D2129");
            Brush textSecondary = palette.Brush("TextSecondaryBrush", "#5A6474");
            Brush textTertiary = palette.Brush("TextTertiaryBrush", "#9BA3AF");
            Brush accent = palette.Brush("AccentBrush", "#4176E6");
            Brush border = palette.Brush("BorderBrush", "#E4E7EC");
            Brush surface = palette.Brush("SurfaceBrush", "#F8F9FA");
            Brush controlSunken = palette.Brush("ControlSunkenBrush", "#EBF0F5");
            Brush chip = palette.Brush("ControlChipBrush", "#DCEEFB");
            Brush controlOutline = palette.Brush("ControlOutlineBrush", "#E3EAF1");
            Brush sourceAssignedSoft = palette.Brush("SourceAssignedSoft", "#DCEEFB");
            Brush background = palette.Brush("BackgroundBrush", "#FFFFFF");
            Brush destructive = palette.Brush("DestructiveBrush", "#E53935");
            Brush warning = ParseBrush("#C07D16"); // 仅同名文件夹提示用
            // Takes the "UiFont" application resource when it exists and is a FontFamily,
            // otherwise App.UiFontFamily.
            FontFamily fontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? App.UiFontFamily!;

            // With no system chrome and a transparent background, the visible window is the
            // rounded card alone, so dragging comes from the header handler and closing from the
            // IsCancel buttons. SizeToContent.Height lets the window grow with the body up to the
            // scroll viewer's cap.
            var win = new Window
            {
                Title = "新建项目",
                Width = 500,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner
                                                       : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Owner = owner,
                ShowInTaskbar = false,
                FontFamily = fontFamily
            };
            palette.Attach(win);

            Source source = Source.Existing;
            // Empty means nothing picked yet; SyncPickedCard, TargetPath and therefore the OK
            // button all key off this being empty.
            string pickedFolder = "";

            // 父目录 = "新建文件夹"那一路把新文件夹放在哪儿：先决定放哪儿，再决定叫什么。
            string parentDir = DocsDir();

            // 选"已有文件夹"那一路预览出来的东西（只读到第二层 + 计个数）。
            FolderPreviewInfo? preview = null;
            // previewing is true from StartPreview until its continuation runs; previewSeq is
            // bumped once per scan so only the newest scan may write preview.
            bool previewing = false;
            int previewSeq = 0;
            // Only tracks whether the instructions section is expanded; collapsing it does not
            // clear what was typed, and Submit still reads that text.
            bool showInstructions = false;

            var card = new Border
            {
                CornerRadius = new CornerRadius(16), Background = background, BorderBrush = border,
                BorderThickness = new Thickness(1), Margin = new Thickness(16)
            };
            // Clone gives the card its own copy of the shared ShadowPopover effect instead of the
            // application-wide instance.
            card.Effect = ((DropShadowEffect)Application.Current.Resources["ShadowPopover"]).Clone();
            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            card.Child = root;
            win.Content = card;

            // —— 头部：图标 + 标题 + 说明 + 关闭；整行可拖动窗口。
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // DragMove throws unless the left button is actually down, hence the ButtonState
            // check.
            header.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) win.DragMove();
            };
            var iconBadge = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(10),
                Background = palette.Tint(accent, 0.12), Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = GlyphFolder, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 17,
                    Foreground = accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBadge, 0);
            header.Children.Add(iconBadge);
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = "新建项目", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = textPrimary
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "项目 = 绑定本机一个文件夹。小鲸就地读改里面的文件，不上传。", FontSize = 11,
                Foreground = textSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(titleStack, 1);
            header.Children.Add(titleStack);
            // IsCancel makes a click or Esc close the modal window with DialogResult false, so
            // Show returns null.
            var closeBtn = new Button
            {
                Content = new TextBlock
                {
                    Text = GlyphClose, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = textSecondary
                },
                Width = 30, Height = 30, IsCancel = true,
                VerticalAlignment = VerticalAlignment.Top,
                Style = StyleRes("IconButtonStyle")
            };
            Grid.SetColumn(closeBtn, 2);
            header.Children.Add(closeBtn);
            root.Children.Add(header);
            root.Children.Add(new Border { Height = 1, Background = border, Margin = new Thickness(0, 16, 0, 16) });

            // body 区滚动包裹：内容长、屏矮时自滚，底部按钮常驻可见；MaxHeight 由 WindowFitHelper.WorkAreaOf(win) 量取。
            var stack = new StackPanel();
            var bodyScroll = new ScrollViewer
            {
                Content = stack,
                MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Caps the body at 420 and never below 160, leaving 260 for header and footer. For
            // example, a 900-high work area gives min(420, 640) = 420, a 500-high one gives 240,
            // and a 380-high one gives max(160, 120) = 160.
            win.Loaded += (_, _) => bodyScroll.MaxHeight = Math.Min(420, Math.Max(160, WindowFitHelper.WorkAreaOf(win).Height - 260));
            root.Children.Add(bodyScroll);

            stack.Children.Add(new TextBlock
            {
                Text = "项目文件夹", FontSize = 12, FontWeight = FontWeights.Normal, Foreground = textSecondary,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // 段控件：两列 Auto 的 Grid，外面套一层圆角底。
            var segGrid = new Grid();
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Pill background holding segGrid; the two segments sit in Auto columns, so the
            // control is only as wide as its labels.
            var editTabs = new Border
            {
                Background = controlSunken, CornerRadius = (CornerRadius)Application.Current.Resources["RadiusPill"],
                Padding = new Thickness(3), BorderBrush = controlOutline, BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            editTabs.Child = segGrid;
            // SegBtn adds each segment to segGrid itself; the column index decides the order, with
            // Existing on the left.
            Border segExisting = SegBtn("选已有文件夹", 0);
            Border segNewFolder = SegBtn("新建文件夹", 1);
            stack.Children.Add(editTabs);

            // Only one of these two panels is visible at a time; SwitchSource flips them, and
            // newFolderPanel starts collapsed to match the initial Existing source.
            var existingPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            var newFolderPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            stack.Children.Add(existingPanel);
            stack.Children.Add(newFolderPanel);

            // —— 选已有文件夹（默认）：只有一个入口——点它弹系统文件夹对话框；选完后换成路径卡片。
            var dashedPickBorder = new Border
            {
                Background = palette.Tint(sourceAssignedSoft, 0.5),
                CornerRadius = (CornerRadius)Application.Current.Resources["RadiusM"],
                BorderBrush = palette.Tint(accent, 0.45),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Padding = new Thickness(12, 10, 12, 10)
            };
            var dashedPickRow = new StackPanel { Orientation = Orientation.Horizontal };
            dashedPickRow.Children.Add(new TextBlock
            {
                Text = GlyphFolder, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                Foreground = accent, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            dashedPickRow.Children.Add(new TextBlock
            {
                Text = "选择一个文件夹…", FontSize = 13, Foreground = accent, VerticalAlignment = VerticalAlignment.Center
            });
            dashedPickBorder.Child = dashedPickRow;
            existingPanel.Children.Add(dashedPickBorder);

            // 选完之后：圆角描边卡 + 文件夹图标 + 路径 + "重选"链接 + 一行内联预览结果。
            var pathCardStack = new StackPanel { Visibility = Visibility.Collapsed };
            var pathCard = new Border
            {
                Background = surface, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10)
            };
            var pathCardText = new TextBlock
            {
                FontSize = 12, Foreground = textPrimary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Reopens the same folder browser as the dashed prompt, so re-picking runs the full
            // PickExisting flow, including a new scan.
            var pickBtn = new Button
            {
                Content = "重选", FontSize = 12, Foreground = accent,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                Padding = new Thickness(8, 0, 0, 0)
            };
            var pathRow = new Grid();
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pathIcon = new TextBlock
            {
                Text = GlyphFolder, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13,
                Foreground = accent, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(pathIcon, 0);
            Grid.SetColumn(pathCardText, 1);
            Grid.SetColumn(pickBtn, 2);
            pathRow.Children.Add(pathIcon);
            pathRow.Children.Add(pathCardText);
            pathRow.Children.Add(pickBtn);
            pathCard.Child = pathRow;
            pathCardStack.Children.Add(pathCard);
            // Carries either the "scanning" text, the count summary or the empty-folder text;
            // RenderPreview chooses which.
            var previewText = new TextBlock
            {
                FontSize = 12, Foreground = textSecondary,
                Margin = new Thickness(2, 8, 0, 0), Visibility = Visibility.Collapsed
            };
            // Lists up to three sample file names joined by " · ", trimmed with an ellipsis when
            // too long for one line.
            var previewSamplesText = new TextBlock
            {
                FontSize = 12, Foreground = textTertiary,
                Margin = new Thickness(2, 3, 0, 0), Visibility = Visibility.Collapsed,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            pathCardStack.Children.Add(previewText);
            pathCardStack.Children.Add(previewSamplesText);
            existingPanel.Children.Add(pathCardStack);

            // —— 选"新建文件夹"那一路：只需要一个父目录，文件夹名就是项目名。
            // 位置：一行灰色 caption + 当前路径 + "更改…"次级文字链接，下面一行"将创建 …"。
            var locationRow = new Grid();
            locationRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            locationRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            locationRow.Children.Add(new TextBlock { Text = "位置", FontSize = 12, Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center });
            var locationPath = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var locationPathText = new TextBlock
            {
                FontSize = 12, Foreground = textSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var locationEditBtn = new Button
            {
                Content = "更改…", FontSize = 12, Foreground = accent,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                Padding = new Thickness(0)
            };
            locationPath.Children.Add(locationPathText);
            locationPath.Children.Add(locationEditBtn);
            Grid.SetColumn(locationPath, 1);
            locationRow.Children.Add(locationPath);
            newFolderPanel.Children.Add(locationRow);
            // Previews the full folder that Submit will create; Sync hides it whenever TargetPath
            // is empty, that is, when the name is blank.
            var willCreateText = new TextBlock
            {
                FontSize = 12, Foreground = textSecondary,
                Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            newFolderPanel.Children.Add(willCreateText);

            // The bound notice blocks creation, and Sync disables OK while it shows. The collision
            // notice is only a warning, and the existing folder's files are reused.
            Border boundNotice = MakeNotice(destructive);
            Border collisionNotice = MakeNotice(warning);
            stack.Children.Add(boundNotice);
            stack.Children.Add(collisionNotice);

            // —— 项目名：两路共用的唯一必填项。
            stack.Children.Add(new TextBlock
            {
                Text = "项目名", FontSize = 12, FontWeight = FontWeights.Normal, Foreground = textSecondary,
                Margin = new Thickness(0, 16, 0, 6)
            });
            // cs is reused for all three fields; each call returns the bordered container for
            // layout and the inner TextBox for reading text.
            var cs = MakeInputField("例如：Q3 财报", textPrimary, textTertiary, surface, border, accent, multiline: false, minHeight: 38);
            var nameField = cs.Container;
            TextBox nameBox = cs.Box;
            stack.Children.Add(nameField);

            // —— 一句话目标（可选）：本项目每个会话开场都会带上这句。
            stack.Children.Add(new TextBlock
            {
                Text = "一句话目标（可选）", FontSize = 12, FontWeight = FontWeights.Normal, Foreground = textSecondary,
                Margin = new Thickness(0, 16, 0, 6)
            });
            // AcceptsReturn is on for multiline fields, so Enter inserts a newline here instead of
            // pressing the default button.
            cs = MakeInputField("例如：盯住 7 月毛利，数据以 kl_sales.xlsx 为准", textPrimary, textTertiary, surface, border, accent, multiline: true, minHeight: 38, maxHeight: 84);
            var goalField = cs.Container;
            TextBox goalBox = cs.Box;
            stack.Children.Add(goalField);
            stack.Children.Add(new TextBlock
            {
                Text = "本项目每个会话开场都会带上这句，不用每次重讲背景。", FontSize = 11, Foreground = textTertiary,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0)
            });

            // —— 高级：项目说明（默认折叠），可之后在项目记忆面板再补。
            var advancedRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 16, 0, 0),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            var instructionsChevron = new TextBlock
            {
                Text = GlyphChevronRight, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9,
                Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            };
            // Rotating around the centre makes the chevron turn in place; 0 degrees means
            // collapsed and 90 means expanded.
            instructionsChevron.RenderTransformOrigin = new Point(0.5, 0.5);
            instructionsChevron.RenderTransform = new RotateTransform(0);
            advancedRow.Children.Add(instructionsChevron);
            advancedRow.Children.Add(new TextBlock
            {
                Text = "项目说明（口径 / 禁区 / 输出要求，可跳过）", FontSize = 12, Foreground = textSecondary,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(advancedRow);

            var instructionsContent = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            cs = MakeInputField("例如：口径以财务口径为准；对外材料不出现门店真实名称。", textPrimary, textTertiary, surface, border, accent, multiline: true, minHeight: 66, maxHeight: 132);
            var instructionsField = cs.Container;
            TextBox instructionsBox = cs.Box;
            instructionsContent.Children.Add(instructionsField);
            instructionsContent.Children.Add(new TextBlock
            {
                Text = "留空也行——之后在项目里「项目记忆」面板随时补。", FontSize = 11, Foreground = textTertiary,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0)
            });
            stack.Children.Add(instructionsContent);
            // Each toggle replaces the transform with a fresh RotateTransform rather than
            // animating the existing one.
            advancedRow.MouseLeftButtonUp += (_, _) =>
            {
                showInstructions = !showInstructions;
                instructionsContent.Visibility = showInstructions ? Visibility.Visible : Visibility.Collapsed;
                instructionsChevron.RenderTransform = new RotateTransform(showInstructions ? 90 : 0);
            };

            // --- 底部：提示文字 + 按钮 ---
            root.Children.Add(new Border { Height = 1, Background = border, Margin = new Thickness(0, 18, 0, 16) });
            var footer = new Grid();
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var hintText = new TextBlock
            {
                FontSize = 12, Foreground = textTertiary, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(hintText, 0);
            footer.Children.Add(hintText);

            var cancelBtn = new Button
            {
                Content = "取消", Height = 34, MinWidth = 76, IsCancel = true,
                Margin = new Thickness(0, 0, 8, 0), Style = StyleRes("DialogSecondaryBtn")
            };
            // IsDefault lets Enter in the single-line name box trigger Submit, but only while Sync
            // has the button enabled; it starts disabled until the first Sync.
            var okBtn = new Button
            {
                Content = "创建项目", Height = 34, MinWidth = 96, IsDefault = true, IsEnabled = false,
                Style = StyleRes("DialogPrimaryBtn")
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(cancelBtn);
            actions.Children.Add(okBtn);
            Grid.SetColumn(actions, 1);
            footer.Children.Add(actions);
            root.Children.Add(footer);

            // Clicking the segment that is already active does nothing, so the name box and
            // preview are not reset needlessly.
            segExisting.MouseLeftButtonUp += (_, _) =>
            {
                if (source != Source.Existing) { source = Source.Existing; SwitchSource(); }
            };
            segNewFolder.MouseLeftButtonUp += (_, _) =>
            {
                if (source != Source.NewFolder) { source = Source.NewFolder; SwitchSource(); }
            };
            dashedPickBorder.MouseLeftButtonUp += (_, _) => PickExisting();
            pickBtn.Click += (_, _) => PickExisting();
            locationEditBtn.Click += (_, _) => PickParent();
            // Only the name box triggers Sync; the goal and instructions fields never affect
            // validity or notices.
            nameBox.TextChanged += (_, _) => Sync();

            Result? result = null;
            okBtn.Click += (_, _) => Submit();

            // Local functions may be called before their declarations. This initial pass shows the
            // pick prompt, highlights "选已有文件夹" and, through Sync, disables OK with the hint
            // "先选一个文件夹".
            SyncPickedCard();
            SyncSegments();
            Sync();

            // result is assigned only inside Submit, just before DialogResult is set to true, so
            // the null check on ShowDialog is enough.
            return win.ShowDialog() == true ? result : null;

            // Builds one unstyled segment; SyncSegments later sets its background, colour and
            // weight, and reads the label back by casting Child to TextBlock.
            Border SegBtn(string text, int col)
            {
                var label = new TextBlock
                {
                    Text = text, FontSize = 13, FontWeight = FontWeights.Medium,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                var seg = new Border
                {
                    CornerRadius = (CornerRadius)Application.Current.Resources["RadiusPill"],
                    Height = (double)Application.Current.Resources["ControlHeightS"],
                    Padding = new Thickness(14, 0, 14, 0),
                    Child = label,
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent
                };
                Grid.SetColumn(seg, col);
                segGrid.Children.Add(seg);
                return seg;
            }

            // 提示条：文字放在 Tag 里，Sync 时改写。
            Border MakeNotice(Brush color)
            {
                var text = new TextBlock { FontSize = 12, Foreground = color, TextWrapping = TextWrapping.Wrap };
                var notice = new Border
                {
                    Background = palette.Tint(color, 0.08), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 0),
                    Child = text, Visibility = Visibility.Collapsed, Tag = text
                };
                return notice;
            }

            // For Existing this is the picked path as-is. For NewFolder it combines the parent
            // with the trimmed name, so parentDir "D:\Work" and name " Q3 " give "D:\Work\Q3". A
            // blank name gives "", which disables OK.
            string TargetPath()
            {
                if (source == Source.Existing) return pickedFolder;
                var name = nameBox.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(parentDir)) return "";
                return Path.Combine(parentDir, name);
            }

            // 目标文件夹已经绑着哪个项目（没有则 null）。
            string? BoundProjectName(string targetPath)
            {
                var t = NormalizePath(targetPath);
                if (string.IsNullOrEmpty(t)) return null;
                return projects.FirstOrDefault(p => !string.IsNullOrEmpty(p.FolderPath)
                    && string.Equals(NormalizePath(p.FolderPath), t, StringComparison.OrdinalIgnoreCase))?.Name;
            }

            // 新建那一路：目标位置已有同名、且非空的文件夹。
            bool HasCollision(string targetPath)
            {
                if (source != Source.NewFolder || string.IsNullOrEmpty(targetPath) || !Directory.Exists(targetPath)) return false;
                try
                {
                    return Directory.EnumerateFileSystemEntries(targetPath).Any(e => !Path.GetFileName(e).StartsWith("."));
                }
                catch
                {
                    return false;
                }
            }

            // Three states: scanning, finished (summary plus optional samples) and no preview. For
            // example, Total 500, Truncated true and DirCount 3 render "500+ 个文件 · 3 个子文件夹". Total
            // counts files only, so zero files shows the empty-folder text even when subfolders
            // exist.
            void RenderPreview()
            {
                if (previewing)
                {
                    previewText.Text = "正在看这个文件夹里有什么…";
                    previewText.Visibility = Visibility.Visible;
                    previewSamplesText.Visibility = Visibility.Collapsed;
                    return;
                }
                if (preview != null)
                {
                    previewText.Text = preview.Total != 0
                        ? $"{preview.Total}{(preview.Truncated ? "+" : "")} 个文件{(preview.DirCount > 0 ? $" · {preview.DirCount} 个子文件夹" : "")}"
                        : "空文件夹——小鲸生成的文件会放进这里。";
                    previewText.Visibility = Visibility.Visible;
                    if (preview.Samples.Count > 0)
                    {
                        previewSamplesText.Text = string.Join(" · ", preview.Samples);
                        previewSamplesText.Visibility = Visibility.Visible;
                        return;
                    }
                    previewSamplesText.Visibility = Visibility.Collapsed;
                    return;
                }
                previewText.Visibility = Visibility.Collapsed;
                previewSamplesText.Visibility = Visibility.Collapsed;
            }

            // 后台扫一遍；只认最后一次发起的扫描结果。
            void StartPreview(string dir)
            {
                int seq = ++previewSeq;
                previewing = true;
                preview = null;
                RenderPreview();
                Task.Run(() => FolderPreviewInfo.Scan(dir)).ContinueWith(t => win.Dispatcher.Invoke(() =>
                {
                    if (seq != previewSeq) return;
                    preview = t.Result;
                    previewing = false;
                    RenderPreview();
                }));
            }

            // Toggles between the dashed prompt and the path card purely on whether pickedFolder
            // is empty; the card text is only rewritten when something is picked.
            void SyncPickedCard()
            {
                bool picked = !string.IsNullOrEmpty(pickedFolder);
                dashedPickBorder.Visibility = picked ? Visibility.Collapsed : Visibility.Visible;
                pathCardStack.Visibility = picked ? Visibility.Visible : Visibility.Collapsed;
                if (picked) pathCardText.Text = DisplayPath(pickedFolder);
            }

            // Recomputes everything derived from the current inputs. The bound check runs first,
            // and collision is only evaluated when the folder is not already a project, so at most
            // one notice shows. For example, a new "D:\Work\Q3" that exists with files shows only
            // the warning and keeps OK enabled.
            void Sync()
            {
                var target = TargetPath();
                var boundName = BoundProjectName(target);
                bool collision = boundName == null && HasCollision(target);

                boundNotice.Visibility = boundName != null ? Visibility.Visible : Visibility.Collapsed;
                if (boundName != null && boundNotice.Tag is TextBlock boundText)
                    boundText.Text = "这个文件夹已经是项目「" + boundName + "」。换一个文件夹，或直接去那个项目里开会话。";

                collisionNotice.Visibility = collision ? Visibility.Visible : Visibility.Collapsed;
                if (collision && collisionNotice.Tag is TextBlock collisionText)
                    collisionText.Text = "这个位置已经有同名文件夹了，创建后会直接用它里面的文件。";

                if (source == Source.NewFolder)
                {
                    locationPathText.Text = DisplayPath(parentDir);
                    willCreateText.Visibility = string.IsNullOrEmpty(target) ? Visibility.Collapsed : Visibility.Visible;
                    willCreateText.Text = string.IsNullOrEmpty(target) ? "" : "将创建 " + DisplayPath(target);
                }

                // OK needs a non-blank name, a non-empty target and a target not bound to another
                // project; a collision alone does not disable it.
                okBtn.IsEnabled = !string.IsNullOrWhiteSpace(nameBox.Text) && !string.IsNullOrEmpty(target) && boundName == null;

                // No hint is shown while the bound notice is visible. Otherwise a missing target
                // wins over a missing name; on the Existing path that gives "先选一个文件夹" even when
                // the name is also blank.
                string? hint = null;
                if (boundName == null)
                {
                    if (string.IsNullOrEmpty(target))
                        hint = source == Source.Existing ? "先选一个文件夹" : "先给项目起个名";
                    else if (string.IsNullOrWhiteSpace(nameBox.Text))
                        hint = "还差项目名";
                }
                hintText.Visibility = hint != null ? Visibility.Visible : Visibility.Collapsed;
                hintText.Text = hint ?? "";
            }

            // The active segment gets the chip background, accent colour and SemiBold; the other
            // reverts to transparent, secondary colour and Medium.
            void SyncSegments()
            {
                bool existing = source == Source.Existing;
                segExisting.Background = existing ? chip : Brushes.Transparent;
                ((TextBlock)segExisting.Child).Foreground = existing ? accent : textSecondary;
                ((TextBlock)segExisting.Child).FontWeight = existing ? FontWeights.SemiBold : FontWeights.Medium;
                segNewFolder.Background = !existing ? chip : Brushes.Transparent;
                ((TextBlock)segNewFolder.Child).Foreground = !existing ? accent : textSecondary;
                ((TextBlock)segNewFolder.Child).FontWeight = !existing ? FontWeights.SemiBold : FontWeights.Medium;
            }

            // Clears the preview but keeps pickedFolder, so switching back to Existing shows the
            // same path card. Entering NewFolder with a blank name fills "新项目", so TargetPath is
            // immediately parentDir plus that name.
            void SwitchSource()
            {
                SyncSegments();
                existingPanel.Visibility = source == Source.Existing ? Visibility.Visible : Visibility.Collapsed;
                newFolderPanel.Visibility = source == Source.NewFolder ? Visibility.Visible : Visibility.Collapsed;
                preview = null;
                if (source == Source.NewFolder && string.IsNullOrWhiteSpace(nameBox.Text))
                    nameBox.Text = "新项目";
                Sync();
            }

            // Cancelling the folder browser leaves all state untouched. The name is filled from
            // the folder's last segment only when it is blank or still the "新项目" default, so a
            // typed name survives; "D:\Reports\Q3\" becomes "Q3" after trailing separators are
            // trimmed.
            void PickExisting()
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "选择项目工作文件夹" };
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                pickedFolder = dlg.SelectedPath;
                if (string.IsNullOrWhiteSpace(nameBox.Text) || nameBox.Text == "新项目")
                    nameBox.Text = Path.GetFileName(pickedFolder.TrimEnd('/', '\\'));
                // Order matters: the card must show before StartPreview writes into its preview
                // lines, and Sync then validates the new target and name.
                SyncPickedCard();
                StartPreview(pickedFolder);
                Sync();
                // Focus moves to the name box so the user can confirm or edit the auto-filled name
                // and press Enter to submit.
                nameBox.Focus();
            }

            // The browser opens at the current parent directory; cancelling keeps it, and an
            // accepted choice reruns Sync to refresh the location line, the "将创建" line and
            // collision checks.
            void PickParent()
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择新项目文件夹要放在哪个目录下",
                    SelectedPath = parentDir
                };
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                parentDir = dlg.SelectedPath;
                Sync();
            }

            // Repeats the OK-button checks, so a stale click cannot submit an empty name, an empty
            // target or an already bound folder. Only the NewFolder path creates a directory;
            // CreateDirectory returns without error when the folder already exists, which is how
            // the collision case reuses it.
            void Submit()
            {
                var name = nameBox.Text?.Trim() ?? "";
                var target = TargetPath();
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(target) || BoundProjectName(target) != null) return;
                if (source == Source.NewFolder)
                {
                    try
                    {
                        Directory.CreateDirectory(target);
                    }
                    catch (Exception ex)
                    {
                        // On failure the message box is owned by the dialog, and returning here
                        // keeps the dialog open with all input intact.
                        MessageBox.Show(win, "创建文件夹失败：" + ex.Message, "新建项目", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                // Goal and instructions are trimmed and may be empty strings; this runs only after
                // the target folder is known to exist.
                ProjectMemoryStore.ScaffoldInstructions(target, goalBox.Text?.Trim() ?? "", instructionsBox.Text?.Trim() ?? "");
                result = new Result(name, target);
                // Setting DialogResult on a modal window closes it, so ShowDialog returns true and
                // Show hands back result.
                win.DialogResult = true;
            }
        }

        // 选中文件夹的轻量预览：数根层和根层子文件夹里的文件、根层子文件夹个数，最多数到 CountCap。
        private sealed record FolderPreviewInfo(int Total, int DirCount, bool Truncated, List<string> Samples)
        {
            /// <summary>
            /// Scanning stops as soon as the file count reaches this value, and the summary then
            /// shows it with a "+" suffix.
            /// </summary>
            private const int CountCap = 500;

            /// <summary>
            /// Root-level subfolders with these names, compared case-insensitively, still count
            /// toward DirCount but are not walked into.
            /// </summary>
            private static readonly HashSet<string> SkipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".swork", ".git", "node_modules", "__pycache__", ".venv", "venv", "build", "dist", "bin", "obj"
            };

            /// <summary>
            /// Only two levels are read. Root files and files inside non-skipped root subfolders
            /// are counted, while deeper folders are neither counted nor entered. Entries are
            /// sorted case-insensitively and walked in that order, so samples are the first three
            /// files reached and may come from a subfolder. For example, a root holding "a.txt" and
            /// folder "m" with 600 files yields a.txt plus 499 from m, giving Total 500, DirCount 1
            /// and Truncated true.
            /// </summary>
            public static FolderPreviewInfo Scan(string dir)
            {
                int files = 0;
                int dirs = 0;
                bool truncated = false;
                var samples = new List<string>();

                void Walk(string path, int depth)
                {
                    if (truncated) return;
                    IEnumerable<string> entries;
                    try
                    {
                        entries = Directory.EnumerateFileSystemEntries(path);
                    }
                    catch
                    {
                        // A folder that cannot be listed is skipped silently and contributes
                        // nothing to the counts.
                        return;
                    }
                    foreach (var entry in entries.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        if (truncated) return;
                        var name = Path.GetFileName(entry);
                        // Entries starting with "." are ignored entirely, files and folders alike,
                        // before any counting.
                        if (name.StartsWith(".")) continue;
                        bool isDir;
                        try
                        {
                            isDir = Directory.Exists(entry);
                        }
                        catch
                        {
                            // An entry whose existence check throws is skipped, counted neither as
                            // file nor folder.
                            continue;
                        }
                        if (isDir)
                        {
                            if (depth == 0) dirs++;
                            if (depth == 0 && !SkipDirs.Contains(name)) Walk(entry, depth + 1);
                        }
                        else
                        {
                            files++;
                            if (samples.Count < 3) samples.Add(name);
                            if (files >= CountCap)
                            {
                                truncated = true;
                                return;
                            }
                        }
                    }
                }

                Walk(dir, 0);
                return new FolderPreviewInfo(files, dirs, truncated, samples);
            }
        }

        /// <summary>
        /// The 22 subtracted from the heights is the container's 10+10 vertical padding plus its
        /// 1+1 border, so the whole field spans minHeight to maxHeight. For example, 38 gives a box
        /// MinHeight of 16, and 66/132 give 44/110.
        /// </summary>
        private static (Border Container, TextBox Box) MakeInputField(
            string placeholder, Brush textPrimary, Brush textTertiary, Brush surface, Brush border, Brush accent,
            bool multiline, double minHeight, double? maxHeight = null)
        {
            var box = new TextBox
            {
                FontSize = 14, Foreground = textPrimary,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = multiline, CaretBrush = accent,
                MinHeight = Math.Max(0, minHeight - 22), VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center
            };
            if (maxHeight != null) { box.MaxHeight = Math.Max(box.MinHeight, maxHeight.Value - 22); box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
            // The placeholder sits under the transparent TextBox in the same grid cell and ignores
            // hit testing, so clicks reach the box while the hint shows through.
            var ph = new TextBlock
            {
                Text = placeholder, FontSize = 14, Foreground = textTertiary,
                IsHitTestVisible = false, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center
            };
            var grid = new Grid();
            grid.Children.Add(ph);
            grid.Children.Add(box);
            // The placeholder shows only while the box is completely empty; a single space hides
            // it.
            void Sync() => ph.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            box.TextChanged += (_, _) => Sync();
            Sync();
            var container = new Border
            {
                Background = surface, BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)Application.Current.Resources["RadiusM"], Padding = new Thickness(12, 10, 12, 10), MinHeight = minHeight
            };
            container.Child = grid;
            // The container border shows the accent colour only while the inner TextBox has
            // keyboard focus.
            box.GotKeyboardFocus += (_, _) => container.BorderBrush = accent;
            box.LostKeyboardFocus += (_, _) => container.BorderBrush = border;
            return (container, box);
        }

        /// <summary>
        /// Returns the path unchanged; every path shown in the dialog goes through it.
        /// </summary>
        private static string DisplayPath(string path) => path;

        // 规范化路径（全路径、去掉结尾分隔符），用于比较。
        internal static string NormalizePath(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd('\\', '/');
        }
    }
}
