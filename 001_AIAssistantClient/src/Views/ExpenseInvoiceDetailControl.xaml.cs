/*
 * Shows a detail panel for one invoice whenever the service raises InvoiceDetailRequested. The
 * handler is queued onto the UI dispatcher, and Show fetches the invoice JSON asynchronously, then
 * rebuilds DetailContent from scratch. Top-level fields become label/value rows. After them comes
 * the invoiceInfo object: its array properties become numbered cards, its scalar properties become
 * rows, and nested objects are skipped. A per-call counter lets only the most recent request
 * render.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    public partial class ExpenseInvoiceDetailControl : UserControl
    {
        private readonly AutoExpenseService _svc;
        /// <summary>
        /// Bumped once per Show call; a reply renders only if no later Show has started since its
        /// request was sent.
        /// </summary>
        private int _showVersion;

        public ExpenseInvoiceDetailControl(AutoExpenseService svc)
        {
            _svc = svc;
            InitializeComponent();
            // The event may be raised off the UI thread, so Show is queued through the dispatcher
            // before it touches any elements. The id! only silences the nullable warning and
            // passes the value through unchanged.
            _svc.InvoiceDetailRequested += id => Dispatcher.InvokeAsync(() => Show(id!));
        }

        /// <summary>
        /// Clears the old rows and shows a placeholder before awaiting, so stale content never sits
        /// under a new request. It also makes the panel visible again after DetailClose_Click has
        /// collapsed it.
        /// </summary>
        private async void Show(string invoiceId)
        {
            DetailContent.Children.Clear();
            DetailContent.Children.Add(new TextBlock { Text = "加载中…", Foreground = (Brush)FindResource("TextSecondaryBrush") });
            Visibility = Visibility.Visible;

            // Two requests can overlap: if another invoice is picked before this await returns,
            // the earlier reply is discarded so it cannot overwrite the newer rows.
            var version = ++_showVersion;
            var detail = await _svc.GetInvoiceDetailAsync(invoiceId);
            if (version != _showVersion) return;
            DetailContent.Children.Clear();
            // A null result or a non-object reply, such as an array or a JSON null, shows the
            // failure text and nothing else.
            if (detail == null || detail.Value.ValueKind != JsonValueKind.Object)
            {
                DetailContent.Children.Add(new TextBlock { Text = "获取发票详情失败", Foreground = (Brush)FindResource("TextSecondaryBrush") });
                return;
            }
            RenderInvoiceDetail(detail.Value);
        }

        /// <summary>
        /// Renders the fixed top-level fields first, in this order, and then the free-form
        /// invoiceInfo block.
        /// </summary>
        private void RenderInvoiceDetail(JsonElement d)
        {
            void Kv(string label, string value)
            {
                // StrProp returns "" for missing keys, nulls, objects and arrays, so such fields
                // produce no row at all.
                if (string.IsNullOrEmpty(value)) return;
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // A fixed 110-unit label column keeps labels aligned across rows; the value column
                // takes the remaining width and wraps.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var l = new TextBlock { Text = label, FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush") };
                var v = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextPrimaryBrush") };
                Grid.SetColumn(v, 1);
                row.Children.Add(l); row.Children.Add(v);
                DetailContent.Children.Add(row);
            }

            Kv("发票号码", StrProp(d, "invoiceNumber"));
            Kv("票种",     StrProp(d, "invoiceClassName"));
            Kv("状态",     StrProp(d, "statusName"));
            Kv("文件名",   StrProp(d, "fileName"));
            Kv("识别原文", StrProp(d, "original"));
            Kv("创建时间", StrProp(d, "createdAt"));

            if (d.TryGetProperty("invoiceInfo", out JsonElement info) && info.ValueKind == JsonValueKind.Object)
                RenderInvoiceInfo(info);
        }

        private void RenderInvoiceInfo(JsonElement info)
        {
            // Properties render in the order they appear in the JSON.
            foreach (var prop in info.EnumerateObject())
            {
                var v = prop.Value;
                if (v.ValueKind == JsonValueKind.Array)
                {
                    // Section header
                    DetailContent.Children.Add(new TextBlock
                    {
                        Text = prop.Name,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 2),
                        Foreground = (Brush)FindResource("TextSecondaryBrush")
                    });
                    // Only object items advance idx, so non-object items leave no gaps: for [obj,
                    // 5, obj] the cards read #1 and #2.
                    int idx = 1;
                    foreach (var item in v.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var cell = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4), Background = (Brush)FindResource("SurfaceBrush") };
                        var sp = new StackPanel();
                        sp.Children.Add(new TextBlock { Text = $"#{idx}", FontSize = 11, Foreground = (Brush)FindResource("TextSecondaryBrush") });
                        foreach (var p in item.EnumerateObject())
                            AppendInlineKv(sp, p.Name, ScalarOf(p.Value));
                        cell.Child = sp;
                        DetailContent.Children.Add(cell);
                        idx++;
                    }
                }
                else if (v.ValueKind != JsonValueKind.Object)
                {
                    // Unlike Kv, this branch adds the row even when the value is empty, so a JSON
                    // null shows its name with a blank value.
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var l = new TextBlock { Text = prop.Name, FontSize = 12, Foreground = (Brush)FindResource("TextSecondaryBrush") };
                    var r = new TextBlock { Text = ScalarOf(v), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextPrimaryBrush") };
                    Grid.SetColumn(r, 1);
                    row.Children.Add(l); row.Children.Add(r);
                    DetailContent.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Stacks "label：value" lines inside an array item's card and skips empty values.
        /// </summary>
        private void AppendInlineKv(StackPanel sp, string label, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            sp.Children.Add(new TextBlock { Text = $"{label}：{value}", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("TextPrimaryBrush") });
        }

        private static string StrProp(JsonElement d, string key)
            => d.TryGetProperty(key, out var v) ? ScalarOf(v) : "";

        /// <summary>
        /// Numbers use their raw text, so 12.50 stays "12.50" rather than being reformatted through
        /// a double.
        /// </summary>
        private static string ScalarOf(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };

        /// <summary>
        /// Only hides the panel. Its rows stay in place until the next Show clears them.
        /// </summary>
        private void DetailClose_Click(object sender, RoutedEventArgs e) => Visibility = Visibility.Collapsed;
    }
}
