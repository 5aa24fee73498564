/*
 * Builds and shows a modal, borderless dialog that lists the memory rows saved for one project
 * folder and lets the user add, edit and delete them. Show assembles the whole window in code and
 * then wires local functions around it: DoReload rebuilds the list from ProjectMemoryBoard.Load,
 * BuildRow makes the view and edit controls for each row, and every write goes through
 * ReportWrite, which reloads on success or when the board reports it is stale. The footer shows
 * CriteriaAutoExtract's status line, and Flash replaces it for a short time. The refresh button
 * and the CriteriaChanged event both re-read the folder, and the palette is disposed once
 * ShowDialog returns or building the window throws.
 */
using System;
using System.Runtime.Versioning;
using AIAssistantClient.Services;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AIAssistantClient.Helpers
{
    /// <summary>"小鲸在这个项目里记住的" — 一文件夹一份，每行可改可删，顶上能加一行</summary>
    [SupportedOSPlatform("windows")]
    public static class ProjectMemoryDialog
    {
        /// <summary>
        /// Glyph pair for the quote toggle, drawn in Segoe MDL2 Assets: Down is shown while the
        /// quote is collapsed and Up while it is expanded (see chevBtn.Click).
        /// </summary>
        private const string GlyphChevronDown = "\uE70D";
        private const string GlyphChevronUp = "\uE70E";

        /// <summary>
        /// Converts a color string through BrushConverter, which throws for text it cannot parse,
        /// so it is only called with a fixed literal.
        /// </summary>
        private static Brush ParseBrush(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        private static Style? StyleRes(string key)
        {
            // Returns null when there is no Application or the key does not resolve to a Style; a
            // null Button.Style leaves the button on its default look.
            return Application.Current?.TryFindResource(key) as Style;
        }

        /// <summary>侧栏同款 brain 图标</summary>
        private static UIElement BrainIcon(Brush fill, double size) => SvgIcon.Build("brain", fill, size);

        /// <summary>看板 path 是 files/xxx.md，归属行给人看去掉目录和 .md 后缀</summary>
        private static string ShortName(string path)
        {
            var name = System.IO.Path.GetFileName(path);
            // Case-insensitive: "files/Plan.MD" becomes "Plan" and "notes.txt" becomes "notes";
            // any other extension, e.g. "a.pdf", is returned unchanged.
            if (name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) return name[..^3];
            if (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return name[..^4];
            return name;
        }

        /// <summary>
        /// Blocks until the dialog closes, because it ends in ShowDialog. A null owner centers the
        /// window on screen instead of over the owner.
        /// </summary>
        public static void Show(Window owner, string folder)
        {
            // The palette resolves theme brushes with a hex fallback for each key; the finally
            // block disposes it even when building the window throws.
            var palette = new DialogThemePalette();
            try
            {
                var textPrimary = palette.Brush("TextPrimaryBrush", "#1D2129");
                var textSecondary = palette.Brush("TextSecondaryBrush", "#5A6474");
                var accent = palette.Brush("AccentBrush", "#4176E6");
                var border = palette.Brush("BorderBrush", "#E4E7EC");
                var surface = palette.Brush("SurfaceBrush", "#F8F9FA");
                var bg = palette.Brush("BackgroundBrush", "#FFFFFF");
                var uiFont = Application.Current?.TryFindResource("UiFont") as FontFamily
                             ?? App.UiFontFamily;

                // No system chrome plus a transparent background, so the rounded card is the
                // visible window; the card's 16px margin leaves room for its shadow inside the
                // window bounds.
                var win = new Window
                {
                    Title = "项目记忆",
                    Width = 560, Height = 520,
                    WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.None, AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Owner = owner, ShowInTaskbar = false,
                    FontFamily = uiFont
                };
                palette.Attach(win);

                var card = new Border { CornerRadius = new CornerRadius(16), Background = bg,
                    BorderBrush = border, BorderThickness = new Thickness(1), Margin = new Thickness(16) };
                // Requires a DropShadowEffect under ShadowPopover in the application resources;
                // Clone gives this card its own copy instead of the shared resource instance.
                card.Effect = ((System.Windows.Media.Effects.DropShadowEffect)Application.Current.Resources["ShadowPopover"]).Clone();

                var root = new Grid { Margin = new Thickness(20, 16, 20, 14) };
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 0 头部
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 1 分割线
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 2 添加区
                // Only the list row is star-sized, so it takes whatever height the header, add box
                // and footer leave and scrolls inside that space.
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 3 列表
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // 4 脚注
                card.Child = root;
                win.Content = card;

                // 头部
                var header = new Grid();
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // With WindowStyle None there is no title bar, so dragging the header moves the
                // window. DragMove throws unless the left button is down, which is why the state
                // is checked.
                header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) win.DragMove(); };

                UIElement brain = BrainIcon(accent, 15);
                brain.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                brain.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                Grid.SetColumn(brain, 0); header.Children.Add(brain);

                var title = new TextBlock { Text = "小鲸在这个项目里记住的", FontSize = 15, FontWeight = FontWeights.SemiBold,
                    Foreground = textPrimary, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(title, 1); header.Children.Add(title);

                // 重新读＋关闭
                var closeBtn = new Button { Content = new TextBlock { Text = "×", FontFamily = uiFont, FontSize = 18, Foreground = textSecondary }, Width = 30, Height = 30, IsCancel = true, Style = StyleRes("IconButtonStyle"), ToolTip = "关闭" };
                AutomationProperties.SetName(closeBtn, "关闭项目记忆");
                closeBtn.Click += (_, _) => win.Close();
                var refreshBtn = new Button { Content = new TextBlock { Text = "\uE72C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = textSecondary }, Width = 30, Height = 30, Style = StyleRes("IconButtonStyle"), ToolTip = "重新读一遍这个文件夹的文档" };
                var headerBtns = new StackPanel { Orientation = Orientation.Horizontal };
                headerBtns.Children.Add(refreshBtn);
                headerBtns.Children.Add(closeBtn);
                Grid.SetColumn(headerBtns, 2); header.Children.Add(headerBtns);

                Grid.SetRow(header, 0); root.Children.Add(header);

                // 分割线
                var sep1 = new Border { Height = 1, Background = border, Margin = new Thickness(0, 12, 0, 0) };
                Grid.SetRow(sep1, 1); root.Children.Add(sep1);

                // 添加区：一个圆角卡片，里面是提示语 + 添加按钮
                var addBox = new TextBox { FontSize = 12, Foreground = textPrimary, Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0), Padding = new Thickness(0),
                    VerticalContentAlignment = VerticalAlignment.Center, CaretBrush = accent, MinHeight = 20 };
                // The placeholder sits behind the TextBox in the same cell and shows through its
                // transparent background; with IsHitTestVisible false, clicks pass through it to
                // the box.
                var addPlaceholder = new TextBlock { Text = "添加一条你的规矩…（每个会话都会遵守）", FontSize = 12, Foreground = textSecondary,
                    IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
                // 添加按钮跟在输入行右侧；只在有字时显示
                var addBtn = new Button
                {
                    Content = new TextBlock { Text = "添加", FontSize = 11, FontWeight = FontWeights.Medium, Foreground = accent },
                    Style = StyleRes("IconButtonStyle"), Height = 22, Padding = new Thickness(8, 0, 8, 0),
                    Visibility = Visibility.Collapsed
                };
                var addRow = new Grid();
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var addInputHost = new Grid();
                addInputHost.Children.Add(addPlaceholder);
                addInputHost.Children.Add(addBox);
                Grid.SetColumn(addInputHost, 0); addRow.Children.Add(addInputHost);
                Grid.SetColumn(addBtn, 1); addRow.Children.Add(addBtn);
                var addCard = new Border { Background = surface, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 8, 8, 8), Margin = new Thickness(0, 12, 0, 0) };
                addCard.Child = addRow;

                Grid.SetRow(addCard, 2); root.Children.Add(addCard);

                // 列表
                var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
                Grid.SetRow(scroll, 3); root.Children.Add(scroll);

                // 脚注（平时是固定一句话；重新读的时候这里即时告诉用户在干嘛，读完换成结果）
                var defaultFooter = "把会议纪要、方案放进这个文件夹，小鲸会自己读。";
                var footer = new TextBlock { Text = defaultFooter,
                    FontSize = 11, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
                Grid.SetRow(footer, 4); root.Children.Add(footer);
                // Fixed red used for failed status lines and failed writes. It does not come from
                // the theme palette.
                var errorBrush = ParseBrush("#D93026");

                // ── 逻辑 ──
                Action reload = () => { };

                // 底部常驻一行：状态（读文档中/刚读完N条/在等你确认/出错）优先，
                // 平时退回那句固定说明。
                void UpdateFooter()
                {
                    // StatusLine may return null; null falls back to the fixed sentence, and a
                    // status with failed set is drawn in red.
                    var st = CriteriaAutoExtract.StatusLine(folder);
                    footer.Text = st?.text ?? defaultFooter;
                    footer.Foreground = st is { failed: true } ? errorBrush : textSecondary;
                }
                // Shows text for 4 s, then restores the status only if the footer still shows that
                // same text. Example: Flash("A") and, 2 s later, Flash("B"): at 4 s the first sees
                // "B" and leaves it, and the second restores the status at 6 s.
                async void Flash(string text, bool isError)
                {
                    footer.Text = text;
                    footer.Foreground = isError ? errorBrush : textSecondary;
                    await System.Threading.Tasks.Task.Delay(4000);
                    if (footer.Text == text) UpdateFooter();
                }

                // There are three outcomes. Ok runs then before reloading. Stale means the board
                // changed underneath: the footer is blanked for four seconds and the list reloads,
                // with no error shown. Any other result shows a red message and logs it, and the
                // list is not reloaded, so the row keeps its old text.
                void ReportWrite(ProjectMemoryBoard.WriteResult r, Action? then = null)
                {
                    if (r.Ok)
                    {
                        then?.Invoke();
                        reload();
                    }
                    else if (r.Stale)
                    {
                        // 看板自己变了 → 静默刷新，不当错误处理
                        Flash("", false);
                        reload();
                    }
                    else
                    {
                        Flash("没保存成功：" + (r.Error ?? "未知原因"), true);
                        Logger.Warn("[ProjectMemory] 看板写失败 file=" + r.File + " err=" + (r.Error ?? "?"));
                    }
                }

                // Each row stacks a read-only TextBlock and a hidden TextBox in one cell, and
                // clicking the text swaps them. The delete button has Opacity 0, not Collapsed, so
                // it keeps its layout space and still takes clicks before hover reveals it.
                FrameworkElement BuildRow(ProjectMemoryBoard.Row row)
                {
                    var stack = new StackPanel();

                    var textGrid = new Grid();
                    textGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    textGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var textView = new TextBlock { Text = row.Text, FontSize = 12, Foreground = textPrimary, TextWrapping = TextWrapping.Wrap, Cursor = Cursors.IBeam };
                    var textEdit = new TextBox { Text = row.Text, FontSize = 12, Foreground = textPrimary, Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0), Padding = new Thickness(0), TextWrapping = TextWrapping.Wrap,
                        AcceptsReturn = false, CaretBrush = accent, VerticalContentAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };

                    var textHost = new Grid();
                    textHost.Children.Add(textView);
                    textHost.Children.Add(textEdit);
                    Grid.SetColumn(textHost, 0); textGrid.Children.Add(textHost);

                    var delBtn = new Button { Content = new TextBlock { Text = "×", FontFamily = uiFont, FontSize = 14, Foreground = textSecondary },
                        Width = 22, Height = 22, Style = StyleRes("IconButtonStyle"),
                        ToolTip = row.Kind == ProjectMemoryBoard.Kind.Criterion ? "删掉这条（重新提炼时不会再加回来）" : "删掉这条",
                        Opacity = 0 };
                    Grid.SetColumn(delBtn, 1); textGrid.Children.Add(delBtn);

                    stack.Children.Add(textGrid);

                    // 归属行：第一句话就是「凭什么信这条」
                    var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
                    // The quote box is built for every row, but it can only be opened when a
                    // Criterion row has both a source file and a quote.
                    var quoteBox = new Border { Background = surface, CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed,
                        Child = new TextBlock { Text = "「" + row.SourceQuote + "」", FontSize = 11, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap } };

                    // Criterion rows with a source file show a "来自《name》" attribution. All other
                    // rows show ProjectMemoryBoard.Label for their kind.
                    if (row.Kind == ProjectMemoryBoard.Kind.Criterion && !string.IsNullOrEmpty(row.SourceFile))
                    {
                        sub.Children.Add(new TextBlock { Text = "来自《" + ShortName(row.SourceFile) + "》", FontSize = 10,
                            Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center });
                        if (!string.IsNullOrEmpty(row.SourceQuote))
                        {
                            var chevron = new TextBlock { Text = GlyphChevronDown, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                                FontSize = 8, Foreground = textSecondary };
                            var chevBtn = new Button { Content = chevron, Style = StyleRes("IconButtonStyle"),
                                Width = 20, Height = 18, Margin = new Thickness(2, 0, 0, 0), ToolTip = "看原话" };
                            chevBtn.Click += (_, _) =>
                            {
                                // Reads the current state from quoteBox.Visibility, so the box and
                                // the chevron glyph always flip together.
                                bool expanded = quoteBox.Visibility == Visibility.Visible;
                                quoteBox.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
                                chevron.Text = expanded ? GlyphChevronDown : GlyphChevronUp;
                            };
                            sub.Children.Add(chevBtn);
                        }
                    }
                    else
                    {
                        sub.Children.Add(new TextBlock { Text = ProjectMemoryBoard.Label(row.Kind), FontSize = 10,
                            Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center });
                    }
                    stack.Children.Add(sub);
                    stack.Children.Add(quoteBox);

                    var rowBorder = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 7, 6, 7), Background = Brushes.Transparent, Child = stack };
                    // The hover tint is a 6% wash of the secondary text color. Leaving the row
                    // hides the delete button again.
                    rowBorder.MouseEnter += (_, _) => { rowBorder.Background = palette.Tint(textSecondary, 0.06); delBtn.Opacity = 1; };
                    rowBorder.MouseLeave += (_, _) => { rowBorder.Background = Brushes.Transparent; delBtn.Opacity = 0; };

                    // 编辑
                    bool committing = false;
                    void Commit()
                    {
                        if (committing) return;
                        committing = true;
                        var newText = textEdit.Text ?? "";
                        textEdit.Visibility = Visibility.Collapsed;
                        textView.Visibility = Visibility.Visible;
                        // The check compares trimmed text, so "abc " against "abc" writes nothing.
                        // The untrimmed text is what goes to Update.
                        if (newText.Trim() == row.Text.Trim()) { committing = false; return; }
                        ReportWrite(ProjectMemoryBoard.Update(folder, row, newText));
                        committing = false;
                    }
                    // SelectAll makes typing replace the whole text.
                    textView.MouseLeftButtonDown += (_, _) => { textView.Visibility = Visibility.Collapsed; textEdit.Visibility = Visibility.Visible; textEdit.Focus(); textEdit.SelectAll(); };
                    textEdit.LostKeyboardFocus += (_, _) => Commit();
                    textEdit.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter)
                        {
                            e.Handled = true;   // 单行输入框：Enter 确认，提交后 keyboard focus 移走也会走 Commit
                            Commit();
                        }
                        else if (e.Key == Key.Escape)
                        {
                            e.Handled = true;
                            // Escape restores the original text and swaps back without writing.
                            // The focus loss that may follow reaches Commit, but the text now
                            // equals row.Text, so nothing is saved.
                            textEdit.Text = row.Text;
                            textEdit.Visibility = Visibility.Collapsed;
                            textView.Visibility = Visibility.Visible;
                        }
                    };

                    delBtn.Click += (_, _) =>
                    {
                        // Delete works on the Row object captured from the last load. If the board
                        // moved since then, the Stale path in ReportWrite reloads the list.
                        var r = ProjectMemoryBoard.Delete(folder, row);
                        ReportWrite(r, then: () =>
                        {
                            // When the delete also added rejections, the footer is blanked for
                            // four seconds after the reload.
                            if (r.NewlyRejected > 0) Flash("", false);
                        });
                    };

                    return rowBorder;
                }

                void DoReload()
                {
                    // Every reload rebuilds all rows from scratch, so any edit still open in a row
                    // is dropped along with its controls.
                    list.Children.Clear();
                    ProjectMemoryBoard.Board board;
                    // If the load throws, the exception is logged and an empty board is shown, so
                    // the dialog still opens.
                    try { board = ProjectMemoryBoard.Load(folder); }
                    catch (Exception ex)
                    {
                        // 沉默坏数据风险：解析报错不静默无视，日志记一笔再返回空看板
                        Logger.Warn("[ProjectMemory] 看板读失败 folder=" + folder + " err=" + ex.Message);
                        board = new ProjectMemoryBoard.Board();
                    }

                    // An empty board gets an accent-tinted explanation card instead of a blank
                    // list.
                    if (board.Rows.Count == 0)
                    {
                        // 这个文件夹一条记忆都没攒下——诚实地说，别留个看着全满的空壳
                        var empty = new Border { Background = palette.Tint(accent, 0.08), CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0),
                            Child = new TextBlock { Text = "还没记住什么。\n在上面写一条你的规矩，或者把会议纪要放进这个文件夹——小鲸会自己读，提炼出你平时怎么做判断。", FontSize = 12, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap } };
                        list.Children.Add(empty);
                        return;
                    }
                    foreach (var row in board.Rows)
                        list.Children.Add(BuildRow(row));
                }

                void DoAdd()
                {
                    // Whitespace-only input is ignored. On Ok the box, placeholder and button are
                    // reset before the list reloads.
                    var text = (addBox.Text ?? "").Trim();
                    if (text.Length == 0) return;
                    ReportWrite(ProjectMemoryBoard.AddRule(folder, text), then: () =>
                    {
                        addBox.Text = "";
                        addPlaceholder.Visibility = Visibility.Visible;
                        addBtn.Visibility = Visibility.Collapsed;
                    });
                }

                reload = DoReload;

                addBox.TextChanged += (_, _) =>
                {
                    // 占位提示有字时退场，按钮有字时出现；两者互斥，整行不会挤动
                    var has = !string.IsNullOrWhiteSpace(addBox.Text);
                    // The placeholder uses IsNullOrEmpty and the button uses IsNullOrWhiteSpace,
                    // so "   " hides the placeholder without showing a button; DoAdd would ignore
                    // it anyway.
                    addPlaceholder.Visibility = string.IsNullOrEmpty(addBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                    addBtn.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
                };
                // Enter adds the text instead of reaching the single-line box. Handled stops
                // further handling of the key.
                addBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; DoAdd(); } };
                addBtn.Click += (_, _) => DoAdd();

                // ── 重新读 ──
                // 只处理同一文件夹的变更
                var canonFolder = CriteriaCandidates.CanonicalBase(folder);

                void SetBusy(bool busy)
                {
                    // While busy, the refresh button is disabled and dimmed and the footer shows a
                    // reading message; when done, the footer returns to the status line.
                    refreshBtn.IsEnabled = !busy;
                    refreshBtn.Opacity = busy ? 0.4 : 1;
                    if (busy)
                    {
                        footer.Text = "正在读这个文件夹的文档…";
                        footer.Foreground = textSecondary;
                    }
                    else
                    {
                        UpdateFooter();
                    }
                }

                Action<string> onChanged = f =>
                {
                    if (!string.Equals(CriteriaCandidates.CanonicalBase(f), canonFolder,
                        StringComparison.OrdinalIgnoreCase)) return;
                    // Work is marshalled through the window's Dispatcher before any control is
                    // touched, so it runs whichever thread raises the event. Busy is cleared here
                    // too, for runs the refresh button did not start.
                    win.Dispatcher.BeginInvoke(new Action(() => { SetBusy(false); reload(); }));
                };
                CriteriaAutoExtract.CriteriaChanged += onChanged;
                // The event is static, so without unsubscribing on Closed it would keep this
                // closed window's closures alive and keep reloading them.
                win.Closed += (_, _) => CriteriaAutoExtract.CriteriaChanged -= onChanged;

                refreshBtn.Click += (_, _) =>
                {
                    SetBusy(true);
                    // The callback ignores its result argument and just clears busy and reloads.
                    // CriteriaChanged for the same folder may reload again, which is harmless.
                    CriteriaAutoExtract.RunNow(folder, r =>
                    {
                        win.Dispatcher.BeginInvoke(new Action(() => { SetBusy(false); reload(); }));
                    });
                };

                // The list and footer are filled before ShowDialog, so the first frame already
                // shows the board.
                reload();
                UpdateFooter();
                win.ShowDialog();
            }
            finally
            {
                palette.Dispose();
            }
        }
    }
}
