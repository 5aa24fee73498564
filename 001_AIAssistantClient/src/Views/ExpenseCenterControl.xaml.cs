/*
 * Code-behind for a reimbursement panel driven by an AutoExpenseService. The chat list binds
 * directly to the service's Messages, while the invoice list binds to local row view models that
 * are rebuilt from PendingInvoices on every ListChanged. Ticking a row calls back into
 * OnRowToggled, which edits the service's SelectedIds and refreshes the submit button; toolbar and
 * row buttons forward to service methods. The input card's border colour follows the theme and
 * animates between a rest colour and a hover colour.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 智能报销中心 — 复用 <see cref="AutoExpenseService"/> 的聊天 + 发票核心，
    /// 中栏为「对话」，右栏为「我的发票」常驻面板（可勾选、可发起报销）。
    /// </summary>
    public partial class ExpenseCenterControl : UserControl
    {
        private readonly AutoExpenseService _svc;
        private readonly ObservableCollection<InvoiceRowVm> _rows = new ObservableCollection<InvoiceRowVm>();
        /// <summary>
        /// True only while RebuildRows runs, so row callbacks raised during a rebuild do not write
        /// into SelectedIds.
        /// </summary>
        private bool _suppressToggle;

        public ExpenseCenterControl(AutoExpenseService svc)
        {
            _svc = svc;
            InitializeComponent();
            MsgList.ItemsSource = _svc.Messages;
            InvoiceList.ItemsSource = _rows;

            // Every service event handler here goes through Dispatcher.InvokeAsync, so controls
            // are only updated on the control's own thread, whichever thread raises the event.
            _svc.Messages.CollectionChanged += (_, __) => Dispatcher.InvokeAsync(() =>
            {
                // The hint shows only when there are no messages, and each change also scrolls to
                // the newest one.
                EmptyHint.Visibility = _svc.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                MsgScroll.ScrollToEnd();
            });
            _svc.ListChanged += () => Dispatcher.InvokeAsync(RebuildRows);
            _svc.SelectionChanged += () => Dispatcher.InvokeAsync(UpdateSubmitState);
            _svc.PropertyChanged += OnServiceChanged;

            // On load, the border starts at the rest colour and the list and submit button reflect
            // the service's current state before the refresh is awaited.
            Loaded += async (_, __) =>
            {
                InputBorderBrush.Color = InputBorderRest;
                RebuildRows();
                UpdateSubmitState();
                await _svc.RefreshListAsync();
            };
            // Only IsDarkMode changes reset the border, because the rest colour is chosen per
            // theme.
            ThemeManager.Shared.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ThemeManager.IsDarkMode))
                    Dispatcher.InvokeAsync(() => InputBorderBrush.Color = InputBorderRest);
            };
        }

        private void OnServiceChanged(object? sender, PropertyChangedEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // While IsUploading is true, the upload button is disabled and shows its
                // recognising text.
                UploadBtn.Content = _svc.IsUploading ? "识别中…" : "上传发票";
                UploadBtn.IsEnabled = !_svc.IsUploading;
                UpdateSubmitState();
            });
        }

        // ===== 发票行 =====

        private void RebuildRows()
        {
            _suppressToggle = true;
            _rows.Clear();
            int idx = 1;
            // Rows are numbered from 1 in service order. A row's title is Original, or "发票 " plus
            // the invoice number when Original is empty, and its tick comes from SelectedIds.
            foreach (var inv in _svc.PendingInvoices)
            {
                _rows.Add(new InvoiceRowVm(inv.InvoiceId, idx, string.IsNullOrEmpty(inv.Original) ? "发票 " + inv.InvoiceNumber : inv.Original, BuildSubtitle(inv),
                    _svc.SelectedIds.Contains(inv.InvoiceId), OnRowToggled));
                idx++;
            }
            _suppressToggle = false;
            // The count label is blank rather than "0" when nothing is pending, and the list is
            // swapped for EmptyState.
            CountLabel.Text = _svc.PendingInvoices.Count > 0 ? _svc.PendingInvoices.Count.ToString() : "";
            bool empty = _svc.PendingInvoices.Count == 0;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            ListScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            UpdateSubmitState();
        }

        private static string BuildSubtitle(PendingInvoice inv)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Only non-empty parts are kept, joined by two spaces: number "123" and amount "45.00"
            // give "No.123  ¥45.00", and with neither the subtitle is empty.
            if (!string.IsNullOrEmpty(inv.InvoiceNumber)) parts.Add("No." + inv.InvoiceNumber);
            if (!string.IsNullOrEmpty(inv.TotalAmount)) parts.Add("¥" + inv.TotalAmount);
            return string.Join("  ", parts);
        }

        private void OnRowToggled(string invoiceId, bool selected)
        {
            if (_suppressToggle) return;
            if (selected) _svc.SelectedIds.Add(invoiceId);
            else _svc.SelectedIds.Remove(invoiceId);
            UpdateSubmitState();
        }

        private void UpdateSubmitState()
        {
            // Submitting needs at least one selected id and no submit in progress; with three
            // selected, the label reads 发起报销（3）.
            SubmitBtn.IsEnabled = _svc.SelectedIds.Count > 0 && !_svc.IsSubmitting;
            SubmitBtn.Content = _svc.SelectedIds.Count > 0
                ? $"发起报销（{_svc.SelectedIds.Count}）"
                : "发起报销";
        }

        // ===== 聊天输入 =====

        private void SendBtn_Click(object sender, RoutedEventArgs e) => Send();

        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter sends; with either Shift key held, the key press is left to the TextBox.
            if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;   // 吃掉回车，避免 TextBox 插入换行
                Send();
            }
        }

        /// <summary>
        /// The send button is enabled only when the text holds a non-whitespace character.
        /// </summary>
        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
            => SendBtn.IsEnabled = !string.IsNullOrWhiteSpace(InputBox.Text);

        private void Send()
        {
            var text = InputBox.Text;
            // The box is cleared before the text is handed to the service.
            InputBox.Text = string.Empty;
            _svc.HandleUserInput(text);
        }

        // ===== 输入框边框：静止用与其它面板相同的 --gray-300，悬停时变蓝（New / Q&A 同款） =====

        /// <summary>输入框边框静止色 — 跟随主题分色（亮色灰 #DEE2E6 / 暗色 #3C3C3F），避免亮色下过重。</summary>
        private System.Windows.Media.Color InputBorderRest =>
            ThemeManager.Shared.IsDarkMode
                ? System.Windows.Media.Color.FromRgb(0x3C, 0x3C, 0x3F)
                : System.Windows.Media.Color.FromRgb(0xDE, 0xE2, 0xE6);

        /// <summary>输入框边框悬停色 — 半透明蓝，柔和不刺眼。</summary>
        private System.Windows.Media.Color InputBorderHover =>
            ThemeManager.Shared.IsDarkMode
                ? System.Windows.Media.Color.FromArgb(0x50, 0x40, 0xA9, 0xFF)   // 暗色蓝 #40A9FF a=0.31（半透明）
                : System.Windows.Media.Color.FromArgb(0x7F, 0x66, 0x7E, 0xEA);  // 设计蓝 #667EEA a=0.5（亮色半透明）

        /// <summary>平滑过渡输入框边框颜色 — 对 XAML 内声明的固定 SolidColorBrush 直接以 ColorAnimation 驱动 Brush.Color。</summary>
        private void AnimateInputBorder(System.Windows.Media.Color to)
        {
            // With no From value, the 180 ms ease-out starts from the brush's current colour, so a
            // quick enter and leave reverses from wherever the colour is.
            var anim = new ColorAnimation(to, new Duration(TimeSpan.FromMilliseconds(180)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            InputBorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        private void InputCard_MouseEnter(object sender, MouseEventArgs e)
            => AnimateInputBorder(InputBorderHover);

        private void InputCard_MouseLeave(object sender, MouseEventArgs e)
            => AnimateInputBorder(InputBorderRest);

        private void ClearBtn_Click(object sender, RoutedEventArgs e) => _svc.ClearMessages();

        // ===== 右侧工具栏 / 底部 =====

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e) => await _svc.RefreshListAsync();

        private async void UploadBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = "发票 (pdf/jpg/png/webp/bmp)|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.bmp"
            };
            // Files are passed on only when the dialog is confirmed with at least one file;
            // several can be picked at once.
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
                await _svc.UploadAndOcrAsync(dlg.FileNames);
        }

        private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
            => await _svc.StartBillForSelectionAsync();

        private async void DeleteInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The invoice id comes from the clicked element's Tag, and a non-string or empty Tag
            // does nothing; the detail and transfer handlers below follow the same rule.
            if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
                await _svc.DeleteInvoiceAsync(id);
        }

        /// <summary>点发票行的「详情图标」 → 交给 service.RequestInvoiceDetail。</summary>
        private void InvoiceDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
                _svc.RequestInvoiceDetail(id);
        }

        /// <summary>点发票行的「转发图标」 → 交给 service.RequestInvoiceTransfer。</summary>
        private void InvoiceTransfer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
                _svc.RequestInvoiceTransfer(id);
        }
    }

    /// <summary>我的发票的一行 — 复选 + 序号方块 + 文件名 + 元数据 + 删除。IsSelected 绑复选，
    /// 写入时通过 onToggle 回调上抛给主面板写 _svc.SelectedIds。</summary>
    public class InvoiceRowVm : INotifyPropertyChanged
    {
        private readonly Action<string, bool> _onToggle;
        private bool _isSelected;

        public string InvoiceId { get; }
        public int Index { get; }
        public string Title { get; }
        public string Subtitle { get; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Writing the same value does nothing. A real change raises PropertyChanged first,
                // then reports the id and the new value to the owner.
                if (_isSelected == value) return;
                _isSelected = value;
                OnProp();
                _onToggle.Invoke(InvoiceId, value);
            }
        }

        public InvoiceRowVm(string invoiceId, int index, string title, string subtitle, bool isSelected, Action<string, bool> onToggle)
        {
            InvoiceId = invoiceId;
            Index = index;
            Title = title;
            Subtitle = subtitle;
            // The initial state goes straight into the field, so building a row never calls
            // onToggle.
            _isSelected = isSelected;
            _onToggle = onToggle;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, here IsSelected.
        /// </summary>
        private void OnProp([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
