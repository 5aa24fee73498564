/*
 * Hands an approved expense claim to a chosen person for entry. The service raises a transfer
 * request carrying an invoice id, and the panel then shows itself with a fresh employee picker.
 * Confirm sends the id and the picked person to the service; Cancel, or a successful transfer,
 * hides the panel and clears its state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 自动录入报销 —— 批准后的「转给谁录入」：选一人，点确定就把单转给 TA 录入。
    /// 复用 RemoteSelectControl 做人员搜索/下拉；订阅
    /// AutoExpenseService.InvoiceTransferRequested，收到转交请求时显示本面板，
    /// 选好点【确定】调 AutoExpenseService.TransferInvoiceAsync 转交。
    /// </summary>
    public partial class ExpenseTransferControl : UserControl
    {
        private readonly AutoExpenseService _svc;
        private string? _invoiceId;
        private RemoteSelectControl? _picker;

        public ExpenseTransferControl(AutoExpenseService svc)
        {
            _svc = svc;
            InitializeComponent();
            // The handler is queued on this control's Dispatcher, so Show and its UI changes run
            // on the UI thread.
            _svc.InvoiceTransferRequested += invoiceId =>
                Dispatcher.InvokeAsync(() => Show(invoiceId));
        }

        private void Show(string invoiceId)
        {
            _invoiceId = invoiceId;
            // 人员搜索（employee API）；
            // extras 给空（转交不需要额外上下文参数）
            _picker = new RemoteSelectControl(_svc, "employee",
                true, "", "",
                () => new System.Collections.Generic.Dictionary<string, string>(), null);
            // Confirm is enabled only while the picker holds a non-empty value.
            _picker.Selected += _ => ConfirmBtn.IsEnabled = !string.IsNullOrEmpty(_picker.CurrentValue);
            PickerHost.Content = _picker;
            ConfirmBtn.IsEnabled = false;
            Visibility = Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Hide();

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_invoiceId) || _picker == null) return;
            var id = _picker.CurrentValue;
            if (string.IsNullOrEmpty(id)) return;
            ConfirmBtn.IsEnabled = false;
            // If the transfer fails, the button is enabled again so the user can retry with the
            // same selection.
            var ok = await _svc.TransferInvoiceAsync(_invoiceId, null, null, id);
            if (ok) Hide(); else ConfirmBtn.IsEnabled = true;
        }

        private void Hide()
        {
            Visibility = Visibility.Collapsed;
            // Clearing the id and picker makes any late Confirm click return early at the first
            // guard.
            _invoiceId = null;
            _picker = null;
            PickerHost.Content = null;
        }
    }
}
