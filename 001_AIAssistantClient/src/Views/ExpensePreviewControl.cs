/*
 * Displays a reimbursement bill preview raised by the service's PreviewReady event. It builds
 * editors for bill fields, cards for detail rows and a list of invoice rows, then checks required
 * fields before confirming the bill through the service. Each field row's visibility is bound to
 * the field's Visible flag, and selection changes call the preview's RefreshVisibility so that
 * visibleWhen rules take effect. Remote selects are stored by field key, so a new selection can
 * clear downstream fields and apply an autofill patch fetched from the service. Bank account
 * values are stored as one "bank/account" string but edited in two text boxes that are kept in
 * sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

/// <summary>
/// 报销预填预览
///
/// 能力覆盖：
///   - widget / visibleWhen / 值变更后的可见性联动
///   - remote-select：fetchOptions + 级联清空
///   - autofill-fetch：选中后带回数据
///   - 发票行点击详情
///
/// 数据来源：AutoExpenseService.PreviewReady 事件
/// </summary>
public partial class ExpensePreviewControl : UserControl
{
    private readonly AutoExpenseService _svc;
    /// <summary>
    /// Maps each field key to the remote select built for it. It is emptied whenever bill fields
    /// are rebuilt, and ClearDependents and ApplyAutofillAsync look up controls here to reset their
    /// shown selection.
    /// </summary>
    private readonly Dictionary<string, RemoteSelectControl> _remoteControls = new();
    /// <summary>
    /// Holds the preview currently shown, or null while the control is hidden. The confirm handler
    /// and the service PropertyChanged handler both test it.
    /// </summary>
    private BillPreview? _preview;

    // 银行账号字段（拆为开户行与账号两个输入框）
    private static readonly HashSet<string> BankAccountKeys = new()
    {
        "employeeBankAccount",
    };

    public ExpensePreviewControl(AutoExpenseService svc)
    {
        _svc = svc;
        InitializeComponent();

        // The handler posts to the Dispatcher, so WPF elements are built on the control's thread
        // whichever thread raises the event.
        _svc.PreviewReady += preview =>
        {
            Dispatcher.InvokeAsync(() => ShowPreview(preview));
        };

        // Any service property change re-evaluates the confirm button, but only while a preview is
        // shown.
        _svc.PropertyChanged += (_, e) =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (_preview is not null)
                    PreviewConfirmBtn.IsEnabled = !_svc.IsSubmitting;
            });
        };
    }

    // ══════════════════ 显示/隐藏 ══════════════════

    private void ShowPreview(BillPreview p)
    {
        // _preview is set before the rows are built, because static combo handlers read this field
        // rather than the passed preview.
        _preview = p;
        PreviewTotal.Text = $"合计 ¥{p.CostAmount:0.00}";
        PreviewErrorBanner.Visibility = Visibility.Collapsed;

        // Each builder clears its own panel or list first, so a new preview replaces the previous
        // content instead of adding to it.
        BuildBillFields(p);
        BuildDetailRows(p);
        BuildInvoiceRows(p);

        PreviewConfirmBtn.IsEnabled = !_svc.IsSubmitting;
        Visibility = Visibility.Visible;
    }

    private void HidePreview()
    {
        Visibility = Visibility.Collapsed;
        // Clearing the preview makes a late confirm click return early and stops service property
        // changes from touching the button.
        _preview = null;
    }

    private void PreviewCancel_Click(object sender, RoutedEventArgs e)
    {
        HidePreview();
    }

    private async void PreviewConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_preview is null) return;

        var missing = new List<string>();
        foreach (var f in _preview.BillFields)
        {
            // Hidden fields are skipped even when required, and IsRequired also counts keys in
            // ForceRequiredKeys.
            if (!f.Visible || !IsRequired(f)) continue;
            // A bank field counts as missing unless both halves are filled. For example, the value
            // "X/" splits to ("X", ""), so it is reported with the bank-and-account suffix.
            if (BankAccountKeys.Contains(f.Key))
            {
                var (bank, acct) = SplitBank(f.Value);
                if (string.IsNullOrWhiteSpace(bank) || string.IsNullOrWhiteSpace(acct))
                    missing.Add(f.Label + "（开户行与账号）");
            }
            else if (string.IsNullOrWhiteSpace(f.Value))
            {
                missing.Add(f.Label);
            }
        }

        if (missing.Count > 0)
        {
            // Missing labels are joined with the Chinese enumeration comma and shown in the
            // banner, and the bill is not submitted.
            PreviewErrorText.Text = "请填写：" + string.Join("、", missing);
            PreviewErrorBanner.Visibility = Visibility.Visible;
            return;
        }
        PreviewErrorBanner.Visibility = Visibility.Collapsed;

        var ok = await _svc.ConfirmBillAsync(_preview, false);
        // On failure the preview stays open, so the user can correct the input and confirm again.
        if (ok) HidePreview();
    }

    private static bool IsRequired(FieldVm f) => f.Required || ForceRequiredKeys.Contains(f.Key);

    /// <summary>
    /// Keys that BuildFieldEditor gives a plain text box even when the field is not editable text,
    /// provided its widget is not "select".
    /// </summary>
    private static readonly HashSet<string> ForceEditableKeys = new()
    {
        "employeeBankAccount",
    };

    private static readonly HashSet<string> ForceRequiredKeys = new()
    {
        "employeeBankAccount",
    };

    /// <summary>
    /// Splits on the first '/' only. "A/B/C" gives ("A", "B/C"), a value with no slash is all bank
    /// with an empty account, and null gives two empty strings.
    /// </summary>
    private static (string bank, string acct) SplitBank(string value)
    {
        var s = value ?? "";
        var i = s.IndexOf('/');
        return i < 0 ? (s, "") : (s[..i], s[(i + 1)..]);
    }

    // ══════════════════ 单据字段构建 ══════════════════

    private void BuildBillFields(BillPreview p)
    {
        FieldsPanel.Children.Clear();
        // Remote controls belong to the rows being discarded, so the map is emptied together with
        // the panel.
        _remoteControls.Clear();

        foreach (var f in p.BillFields)
        {
            var row = BuildFieldRow(p, f);
            if (row is null) continue;
            // Binding Visible through the BoolToVis resource lets RefreshVisibility show or hide
            // rows without rebuilding them.
            row.SetBinding(FrameworkElement.VisibilityProperty, new System.Windows.Data.Binding("Visible")
            {
                Source = f,
                Converter = (System.Windows.Data.IValueConverter)FindResource("BoolToVis"),
            });
            FieldsPanel.Children.Add(row);
        }
    }

    private FrameworkElement? BuildFieldRow(BillPreview p, FieldVm f)
    {
        // A field that is not visible and has no visibleWhen rule can never appear, so no row is
        // built. Fields with a rule are built and then hidden by the binding.
        if (!f.BaseVisible && f.VisibleWhen == null)
            return null;

        // 银行账号 → 拆为两个输入框
        if (BankAccountKeys.Contains(f.Key))
            return BuildBankAccountRow(f);

        var container = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                BuildFieldLabel(f.Label, IsRequired(f)),
                BuildFieldEditor(p, f),
            }
        };
        return container;
    }

    private FrameworkElement BuildFieldLabel(string label, bool required)
    {
        var tb = new TextBlock { FontSize = 11 };
        tb.Inlines.Add(new Run(label) { Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush") });
        // Required fields get a red asterisk after the label.
        if (required)
            tb.Inlines.Add(new Run(" *") { Foreground = (System.Windows.Media.Brush)FindResource("DestructiveBrush") });
        return tb;
    }

    /// <summary>银行账号行 — 拆为「开户行名称」+「银行账号」两个独立输入框。</summary>
    private FrameworkElement BuildBankAccountRow(FieldVm f)
    {
        var (bank, acct) = SplitBank(f.Value);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { BuildFieldLabel(f.Label, IsRequired(f)) } };

        var bg = (Brush)FindResource("SurfaceBrush");
        var bankBox = new TextBox { Margin = new Thickness(0, 4, 0, 0), Background = bg };
        var acctBox = new TextBox { Margin = new Thickness(0, 4, 0, 0), Background = bg };
        // The updating flag breaks a loop: writing f.Value raises PropertyChanged, which would
        // call Read and overwrite the boxes while typing, and Read sets the boxes, which raises
        // TextChanged and would call Write.
        bool updating = false;
        void Read()
        {
            updating = true;
            var (b, a) = SplitBank(f.Value);
            bankBox.Text = b;
            acctBox.Text = a;
            updating = false;
        }
        void Write()
        {
            if (updating) return;
            var b = bankBox.Text?.Trim() ?? "";
            var a = acctBox.Text?.Trim() ?? "";
            updating = true;
            // Both halves empty store "", so the required check sees an empty value. Otherwise the
            // trimmed halves are joined; bank "A" with an empty account stores "A/", which
            // SplitBank reads back as ("A", "").
            f.Value = b == "" && a == "" ? "" : b + "/" + a;
            updating = false;
        }
        Read();
        bankBox.TextChanged += (_, _) => Write();
        acctBox.TextChanged += (_, _) => Write();
        // External changes to the value, such as an autofill patch, repaint both boxes.
        f.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FieldVm.Value) && !updating) Read();
        };

        panel.Children.Add(WithHint(bankBox, "开户行名称"));
        panel.Children.Add(WithHint(acctBox, "银行账号（数字卡号）"));
        return panel;
    }

    private FrameworkElement WithHint(TextBox box, string hint) => new StackPanel
    {
        Margin = new Thickness(0, 4, 0, 0),
        Children =
        {
            new TextBlock { Text = hint, FontSize = 10, Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush") },
            box
        }
    };

    private FrameworkElement BuildFieldEditor(BillPreview p, FieldVm f)
    {
        // The editor is chosen in this order: editable text, then a forced text box, then static
        // select, then remote select, and finally a read-only view.
        if (f.IsEditableText) return MakeTextBox(f);
        if (f.Widget != "select" && ForceEditableKeys.Contains(f.Key)) return MakeTextBox(f);
        if (f.IsStaticSelect) return MakeStaticCombo(f);
        if (f.IsRemoteSelect) return MakeRemoteSelect(p, f);
        return MakeReadonly(f);
    }

    private FrameworkElement MakeTextBox(FieldVm f)
    {
        var tb = new TextBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            Background = (Brush)FindResource("SurfaceBrush"),
            TextWrapping = f.Key == "explanation" ? TextWrapping.Wrap : TextWrapping.NoWrap,
            AcceptsReturn = f.Key == "explanation",
            MinHeight = f.Key == "explanation" ? 48 : 0,
        };
        // A TwoWay binding with the PropertyChanged trigger writes each keystroke into f.Value, so
        // validation at confirm sees the current text even if the box still has focus.
        var b = new System.Windows.Data.Binding(nameof(FieldVm.Value))
        {
            Source = f,
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
        };
        tb.SetBinding(TextBox.TextProperty, b);
        return tb;
    }

    private FrameworkElement MakeReadonly(FieldVm f)
    {
        var tb = new TextBlock
        {
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        };
        // The read-only view shows DisplayText, not the raw Value.
        var b = new System.Windows.Data.Binding(nameof(FieldVm.DisplayText)) { Source = f };
        tb.SetBinding(TextBlock.TextProperty, b);

        var border = new Border
        {
            Margin = new Thickness(0, 4, 0, 0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6),
            Background = (Brush)FindResource("SurfaceBrush"),
            BorderBrush = (Brush)FindResource("BorderSubtleBrush"),
            BorderThickness = new Thickness(1),
            Child = tb,
        };
        return border;
    }

    private FrameworkElement MakeStaticCombo(FieldVm f)
    {
        var combo = new ComboBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            Background = (Brush)FindResource("SurfaceBrush"),
            ItemsSource = f.OptionsStatic,
        };
        var b = new System.Windows.Data.Binding(nameof(FieldVm.SelectedOption)) { Source = f, Mode = System.Windows.Data.BindingMode.TwoWay };
        combo.SetBinding(Selector.SelectedItemProperty, b);
        // visibleWhen 联动：选中变化时重算可见性
        combo.SelectionChanged += (_, _) => _preview?.RefreshVisibility();
        return combo;
    }

    private FrameworkElement MakeRemoteSelect(BillPreview p, FieldVm f)
    {
        var r = f.Remote!;
        // With no parent fields the predicate is null. Otherwise it returns true while any parent
        // key listed in DependsOn has an empty value.
        Func<bool>? disabled = r.DependsOn.Count == 0 ? null
            : () => r.DependsOn.Any(dep => string.IsNullOrEmpty(p.Bill(dep)?.Value));

        var ctrl = new RemoteSelectControl(_svc, r.Source, r.Searchable,
            f.Value, f.ValueLabel,
            () =>
            {
                // The lambda reads parent values when it is invoked, so it reflects the latest
                // selections, and parents with empty values are left out.
                var ctx = new Dictionary<string, string>();
                foreach (var dep in r.DependsOn)
                {
                    var d = p.Bill(dep);
                    if (d != null && !string.IsNullOrEmpty(d.Value)) ctx[dep] = d.Value;
                }
                return ctx;
            },
            disabled)
        {
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Registering the control lets cascade clearing and autofill reset it. A later field with
        // the same key replaces the earlier entry.
        _remoteControls[f.Key] = ctrl;

        ctrl.Selected += async item =>
        {
            // The new value is stored before dependents are cleared and before autofill runs, so
            // the autofill patch is applied after the cascade and is not wiped by it.
            f.Value = item.Value;
            f.ValueLabel = item.Label;
            p.RefreshVisibility();
            // 级联清空依赖本字段的下游 remote 字段
            ClearDependents(p, f.Key);

            // An explicit AutofillFetch takes precedence. Without one, a field whose source is
            // "employee" fetches "employee-bank", and other sources fetch nothing.
            if (!string.IsNullOrEmpty(r.AutofillFetch))
            {
                await ApplyAutofillAsync(p, f, r.AutofillFetch);
            }
            else
            {
                // 未配置 autofillFetch 时按数据源隐式回填
                string? implicitFetch = ImplicitFetchOf(r.Source);
                if (implicitFetch != null)
                    await ApplyAutofillAsync(p, f, implicitFetch);
            }
        };

        return ctrl;
    }

    /// <summary>数据源 → 隐式 autofill 端点。员工→员工银行信息，其余无。</summary>
    private static string? ImplicitFetchOf(string source) => source switch
    {
        "employee" => "employee-bank",
        _ => null
    };

    // ══════════════════ 级联清空 + autofill ══════════════════

    private void ClearDependents(BillPreview p, string changedKey)
    {
        // Clears every field whose DependsOn lists changedKey, then recurses with that field's
        // key. In a chain where C depends on B and B depends on A, changing A clears both B and C.
        foreach (var f in p.BillFields)
        {
            var r = f.Remote;
            if (r is null) continue;
            if (!r.DependsOn.Contains(changedKey)) continue;
            f.Value = "";
            f.ValueLabel = "";
            if (_remoteControls.TryGetValue(f.Key, out var ctrl))
            {
                // Resets the control's shown selection and lets it re-evaluate its
                // parent-dependent state.
                ctrl.Clear();
                ctrl.RefreshParentState();
            }
            ClearDependents(p, f.Key);
        }
    }

    private async Task ApplyAutofillAsync(BillPreview p, FieldVm trigger, string fetch)
    {
        // The fetch context carries only the triggering field's key and value.
        var ctx = new Dictionary<string, string> { [trigger.Key] = trigger.Value };
        var payload = await _svc.FetchOptionsAsync(fetch, ctx);
        // A null or non-object payload is ignored. Only an object-valued "patch" member is
        // applied.
        if (payload is null || payload.Value.ValueKind != JsonValueKind.Object) return;

        if (!payload.Value.TryGetProperty("patch", out var patch)
            || patch.ValueKind != JsonValueKind.Object) return;

        // Each patch entry names a bill field and is either a scalar or an object with "value" and
        // an optional string "valueLabel". Names that match no field are skipped.
        foreach (var kv in patch.EnumerateObject())
        {
            var target = p.Bill(kv.Name);
            if (target is null) continue;

            var v = kv.Value;
            if (v.ValueKind == JsonValueKind.Object)
            {
                if (v.TryGetProperty("value", out var vv))
                    target.Value = ScalarOf(vv);
                if (v.TryGetProperty("valueLabel", out var lab) && lab.ValueKind == JsonValueKind.String)
                    target.ValueLabel = lab.GetString() ?? "";
            }
            else
            {
                target.Value = ScalarOf(v);
            }

            // Any remote control for a patched field has its shown selection cleared.
            if (_remoteControls.TryGetValue(target.Key, out var ctrl))
                ctrl.Clear();
        }

        // Visibility is refreshed once, after all patch entries have been applied.
        p.RefreshVisibility();
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 12.50 stays "12.50". Null, arrays and objects become
    /// "".
    /// </summary>
    private static string ScalarOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "",
    };

    // ══════════════════ 明细行 ══════════════════

    private void BuildDetailRows(BillPreview p)
    {
        DetailPanel.Children.Clear();
        var has = p.DetailRows.Count > 0;
        // The detail header is collapsed when there are no detail rows.
        DetailHeader.Visibility = has ? Visibility.Visible : Visibility.Collapsed;

        foreach (var row in p.DetailRows)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Background = (Brush)FindResource("SurfaceBrush"),
            };
            var inner = new StackPanel();
            foreach (var f in row)
            {
                if (f.BaseVisible || f.VisibleWhen != null)
                {
                    // Detail fields reuse BuildFieldRow, so bank rows and remote selects inside
                    // cards behave like bill fields and are registered in the map under their own
                    // keys.
                    var rowEl = BuildFieldRow(p, f);
                    if (rowEl == null) continue;
                    rowEl.SetBinding(FrameworkElement.VisibilityProperty, new System.Windows.Data.Binding("Visible")
                    {
                        Source = f,
                        Converter = (System.Windows.Data.IValueConverter)FindResource("BoolToVis"),
                    });
                    inner.Children.Add(rowEl);
                }
            }
            card.Child = inner;
            DetailPanel.Children.Add(card);
        }
    }

    // ══════════════════ 发票行 ══════════════════

    private void BuildInvoiceRows(BillPreview p)
    {
        var rows = new List<PreviewInvoiceVm>();
        foreach (var row in p.InvoiceRows)
        {
            // Returns the DisplayText of the first cell with the given key, or "" when no cell has
            // that key.
            string Get(string key) => row.FirstOrDefault(c => c.Key == key)?.DisplayText ?? "";

            // 标题依次取 invoiceNumber、original，都缺失时显示「发票」
            var invoiceId = row.FirstOrDefault(c => c.Key is "invoiceId" or "id")?.Value ?? "";
            var title = Get("invoiceNumber");
            if (string.IsNullOrEmpty(title)) title = Get("original");
            if (string.IsNullOrEmpty(title)) title = "发票";

            var amount = Get("totalAmount");
            // Adds a ¥ prefix unless one is already there, so "128.00" becomes "¥128.00". An empty
            // amount stays empty.
            if (!string.IsNullOrEmpty(amount) && !amount.StartsWith("¥")) amount = "¥" + amount;

            // The invoice id comes from the Value of the first "invoiceId" or "id" cell, or ""
            // when neither exists.
            rows.Add(new PreviewInvoiceVm(title, amount, invoiceId));
        }
        // The heading shows the invoice count and is blank when there are no invoices.
        PreviewInvoiceTitle.Text = rows.Count > 0 ? $"发票信息（{rows.Count} 张）" : "";
        PreviewInvoiceList.ItemsSource = rows;
    }

    private void InvoiceDetail_Click(object sender, RoutedEventArgs e)
    {
        // A detail request is made only when the sender's Tag is a non-empty string, so rows
        // without an invoice id do nothing.
        if (sender is FrameworkElement el && el.Tag is string invoiceId && !string.IsNullOrEmpty(invoiceId))
            _svc.RequestInvoiceDetail(invoiceId);
    }
}

/// <summary>
/// Row model for the invoice list, holding the fallback title, the ¥-prefixed amount and the
/// invoice id.
/// </summary>
public record PreviewInvoiceVm(string Title, string Amount, string InvoiceId);
