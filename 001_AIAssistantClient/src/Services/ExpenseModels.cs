/*
 * Turns the build-bill JSON into view models. BillPreview parses sections.billFields as a flat
 * list and sections.detailFields and sections.invoiceFields as rows of FieldVm, and keeps a clone
 * of the original JSON. FieldVm carries a field's schema flags, options and current value, tracks
 * edits through Dirty, and exposes four mutually exclusive widget flags for the view.
 * RefreshVisibility evaluates visibleWhen against bill fields. ToConfirmPayload collects editable
 * or changed values and hands them, with the stored JSON, to AutoExpenseService.PatchSchemaValues.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AIAssistantClient.Services
{
    // -----------------------------------------------------------
    // 预览数据类型（字段驱动，与 schema seam 叠加）
    // -----------------------------------------------------------
    public record PendingInvoice(string InvoiceId, string InvoiceNumber, string TotalAmount, string Original, string FileUrl);

    /// <summary>会话【消息流】的一条：系统 agent 回复 或 用户消息。</summary>
    public class ExpenseMessage
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Text { get; init; } = "";
        public bool IsUser { get; init; }
        public bool IsAssistant => !IsUser;
    }

    /// <summary>schema option 项（static：{value,label}；remote：{value,label?,source}）。</summary>
    public record OptionItem(string Value, string Label)
    {
        /// <summary>
        /// Returns Label, so controls that show items through ToString display the readable text
        /// rather than the machine value.
        /// </summary>
        public override string ToString() => Label;
    }

    public class RemoteConfig
    {
        /// <summary>
        /// Copied from options.source; empty when the schema gives none.
        /// </summary>
        public string Source { get; init; } = "";
        public bool Searchable { get; init; }
        /// <summary>
        /// Taken from options.dependsOn with non-string entries dropped; empty when absent.
        /// </summary>
        public List<string> DependsOn { get; init; } = new();
        /// <summary>
        /// Taken from options.autofill.fetch, or null when absent.
        /// </summary>
        public string? AutofillFetch { get; init; }
    }

    /// <summary>visibleWhen：暂只认 {field,op,value} 具名键（有限 DSL）。</summary>
    public record VisibleWhen(string Field, string Op, string Value);

    /// <summary>
    /// 字段视图模型：一个 bill/detail/invoice 字段。Value 是【机器键】（widget=select 时）；
    /// DisplayText 绑定在只读渲染（见卡片 DataTrigger）。Dirty 供 confirm diff 用。
    /// </summary>
    public class FieldVm : INotifyPropertyChanged
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        /// <summary>
        /// Defaults to text; ParseField also substitutes text when the schema's widget is missing
        /// or empty.
        /// </summary>
        public string Widget { get; init; } = "text";
        public bool Editable { get; init; }
        public bool Required { get; init; }
        /// <summary>schema 自带的 visibleWhen（仅基线显隐，不依赖可编辑值）。</summary>
        public bool BaseVisible { get; init; } = true;
        public VisibleWhen? VisibleWhen { get; init; }
        public List<OptionItem> OptionsStatic { get; init; } = new();
        public RemoteConfig? Remote { get; init; }

        private string _value = "";
        public string Value
        {
            get => _value;
            // Any real change marks the field Dirty, including the assignments made while a
            // FieldVm is first built, which is why BillPreview resets Dirty after parsing.
            // DisplayText and SelectedOption derive from Value, so their change notices are raised
            // too.
            set { if (_value == value) return; _value = value; Dirty = true; OnProp(); OnProp(nameof(DisplayText)); OnProp(nameof(SelectedOption)); }
        }
        private string _valueLabel = "";
        public string ValueLabel
        {
            get => _valueLabel;
            // Same rules as Value; a label change on its own also marks the field Dirty.
            set { if (_valueLabel == value) return; _valueLabel = value; Dirty = true; OnProp(); OnProp(nameof(DisplayText)); OnProp(nameof(SelectedOption)); }
        }

        /// <summary>
        /// Only the two setters above set it and ResetDirty clears it; ToConfirmPayload reads it to
        /// include read-only fields that changed.
        /// </summary>
        public bool Dirty { get; private set; }
        public void ResetDirty() => Dirty = false;

        private bool _visible = true;
        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; OnProp(); }
        }

        // view 层绑定用（避免 XAML 依赖枚举）：
        public bool IsEditableText => Editable && Widget != "select";
        /// <summary>
        /// Exactly one of these four flags is true for any field. Read-only fields get IsReadonly
        /// and editable non-select fields get IsEditableText. Editable selects split on whether
        /// Remote is set.
        /// </summary>
        public bool IsReadonly => !Editable;
        public bool IsStaticSelect => Editable && Widget == "select" && Remote == null;
        public bool IsRemoteSelect => Editable && Widget == "select" && Remote != null;

        /// <summary>
        /// Falls back to the machine value when no label is known, e.g. Value "2" with an empty
        /// ValueLabel shows "2".
        /// </summary>
        public string DisplayText => string.IsNullOrEmpty(ValueLabel) ? Value : ValueLabel;

        /// <summary>下拉（static）的当前 OptionItem：Value 一致时选中；两向同步。</summary>
        public OptionItem? SelectedOption
        {
            // Matches on Value only, so an option is selected even if ValueLabel differs; no match
            // returns null.
            get => OptionsStatic.FirstOrDefault(o => o.Value == Value);
            // Choosing an option writes both Value and ValueLabel, each raising its own notices. A
            // null from the view is ignored, so clearing the selection does not wipe the value.
            set { if (value != null) { Value = value.Value; ValueLabel = value.Label; } }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnProp([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// 前端单一费用申请预览视图模型。
    /// </summary>
    public class BillPreview
    {
        /// <summary>
        /// Clone makes this copy independent of the JsonDocument that produced it, so
        /// ToConfirmPayload can still read it later.
        /// </summary>
        private readonly JsonElement _root;

        public ObservableCollection<FieldVm> BillFields { get; } = new();
        public List<List<FieldVm>> DetailRows { get; } = new();
        public List<List<FieldVm>> InvoiceRows { get; } = new(); // 每行一个发票
        /// <summary>
        /// Read once from the bill field keyed costAmount; later edits to that field do not update
        /// it.
        /// </summary>
        public double CostAmount { get; }
        public int InvoiceCount => InvoiceRows.Count;

        public BillPreview(JsonElement data)
        {
            _root = data.Clone();
            foreach (var f in FieldsOf(data, "billFields"))
                BillFields.Add(ParseField(f));
            foreach (var row in RowsOf(data, "detailFields"))
                DetailRows.Add(row.Select(ParseField).ToList());
            foreach (var row in RowsOf(data, "invoiceFields"))
                InvoiceRows.Add(row.Select(ParseField).ToList());
            var cost = BillFields.FirstOrDefault(x => x.Key == "costAmount");
            // This reads the parsed value, so a number stays in its raw JSON text. A missing field
            // or an unparseable value gives 0. Parsing uses the invariant culture, matching JSON
            // number text.
            CostAmount = cost != null && double.TryParse(cost.Value, CultureInfo.InvariantCulture, out var c) ? c : 0d;

            // Parsing assigns Value and ValueLabel through their setters, which marks every field
            // Dirty. Clearing here makes Dirty mean changed since the preview was built.
            foreach (var f in BillFields) f.ResetDirty();
            foreach (var row in DetailRows) foreach (var f in row) f.ResetDirty();
            foreach (var row in InvoiceRows) foreach (var f in row) f.ResetDirty();

            // Applies visibleWhen once so the initial view already hides dependent fields.
            RefreshVisibility();
        }

        /// <summary>
        /// Returns the first bill field with that key, or null.
        /// </summary>
        public FieldVm? Bill(string key) => BillFields.FirstOrDefault(x => x.Key == key);

        /// <summary>基线/依赖可见性重算。</summary>
        public void RefreshVisibility()
        {
            // Only bill and detail fields are recomputed; invoice fields keep Visible = true.
            // Dependencies are resolved only among bill fields, by key.
            foreach (var f in BillFields.Concat(DetailRows.SelectMany(r => r)))
            {
                var vis = f.BaseVisible;
                var vw = f.VisibleWhen;
                if (vw != null)
                {
                    // A missing dependency field counts as "". For example, visibleWhen {field:
                    // payType, op: eq, value: "2"} shows the field only while bill field payType
                    // has Value "2".
                    var depVal = Bill(vw.Field)?.Value ?? "";
                    // For any op other than eq, the condition is not evaluated and the base
                    // visibility stands. For eq, the result replaces BaseVisible, so a match shows
                    // the field even if the schema marked it invisible.
                    var match = vw.Op == "eq" ? (depVal == vw.Value) : vis;
                    vis = match;
                }
                f.Visible = vis;
            }
        }

        private static FieldVm ParseField(JsonElement f)
        {
            // JsonScalarStr keeps numbers as raw text and turns booleans into "true"/"false"; a
            // missing value gives "".
            var vm = new FieldVm
            {
                Key = Str(f, "key"),
                Label = Str(f, "label"),
                Widget = string.IsNullOrEmpty(Str(f, "widget")) ? "text" : Str(f, "widget"),
                Editable = Bool(f, "editable"),
                Required = Bool(f, "required"),
                BaseVisible = Bool(f, "visible", true),
                Value = f.TryGetProperty("value", out var v) ? JsonScalarStr(v) : "",
                ValueLabel = Str(f, "valueLabel"),
            };
            // VisibleWhen is init-only, so when the schema has a usable condition a second FieldVm
            // is built with it instead of changing this one.
            if (f.TryGetProperty("visibleWhen", out var vw) && vw.ValueKind == JsonValueKind.Object)
            {
                var field = vw.TryGetProperty("field", out var fv) ? fv.GetString() ?? "" : "";
                // op defaults to eq when absent, and a missing or empty field name drops the
                // condition entirely.
                var op = vw.TryGetProperty("op", out var ov) ? ov.GetString() ?? "eq" : "eq";
                var val = vw.TryGetProperty("value", out var vvv) ? JsonScalarStr(vvv) : "";
                if (!string.IsNullOrEmpty(field))
                    return CloneWithVisibleWhen(vm, new VisibleWhen(field, op, val), f);
            }
            FillOptions(vm, f);
            return vm;
        }

        /// <summary>
        /// Copies every parsed property into a new instance with VisibleWhen set, then fills
        /// options on the copy. Options are filled only once, on whichever instance is returned.
        /// </summary>
        private static FieldVm CloneWithVisibleWhen(FieldVm src, VisibleWhen vw, JsonElement f)
        {
            var vm = new FieldVm
            {
                Key = src.Key,
                Label = src.Label,
                Widget = src.Widget,
                Editable = src.Editable,
                Required = src.Required,
                BaseVisible = src.BaseVisible,
                VisibleWhen = vw,
                Value = src.Value,
                ValueLabel = src.ValueLabel,
            };
            FillOptions(vm, f);
            return vm;
        }

        private static void FillOptions(FieldVm vm, JsonElement f)
        {
            // Without an options object, no options are added and Remote stays null, so an
            // editable select then counts as a static select with an empty list.
            if (!f.TryGetProperty("options", out var opt) || opt.ValueKind != JsonValueKind.Object) return;
            var type = opt.TryGetProperty("type", out var tv) ? tv.GetString() : null;
            if (type == "static" && opt.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in items.EnumerateArray())
                {
                    var v = it.TryGetProperty("value", out var vv) ? JsonScalarStr(vv) : "";
                    // A missing label falls back to the value, so {value: 3} displays as "3".
                    var l = it.TryGetProperty("label", out var lb) ? lb.GetString() ?? v : v;
                    vm.OptionsStatic.Add(new OptionItem(v, l));
                }
            }
            else if (type == "remote")
            {
                var deps = new List<string>();
                if (opt.TryGetProperty("dependsOn", out var dep) && dep.ValueKind == JsonValueKind.Array)
                    foreach (var p in dep.EnumerateArray()) { var s = p.GetString(); if (s != null) deps.Add(s); }
                string? fetch = null;
                if (opt.TryGetProperty("autofill", out var af) && af.TryGetProperty("fetch", out var fe))
                    fetch = fe.GetString();
                // Remote is init-only, so it is set through reflection after construction. A type
                // other than static or remote leaves the field without options.
                typeof(FieldVm).GetProperty(nameof(FieldVm.Remote))!.SetValue(vm, new RemoteConfig
                {
                    Source = opt.TryGetProperty("source", out var src) ? src.GetString() ?? "" : "",
                    Searchable = opt.TryGetProperty("searchable", out var se) && se.ValueKind == JsonValueKind.True,
                    DependsOn = deps,
                    AutofillFetch = fetch,
                });
            }
        }

        private static List<JsonElement> FieldsOf(JsonElement data, string section)
        {
            // Collects the object entries of sections.<section>.fields. A missing section or
            // non-array fields gives an empty list, and non-object entries are skipped.
            var list = new List<JsonElement>();
            if (data.TryGetProperty("sections", out var sec)
                && sec.TryGetProperty(section, out var s)
                && s.TryGetProperty("fields", out var fs)
                && fs.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in fs.EnumerateArray())
                    if (f.ValueKind == JsonValueKind.Object) list.Add(f);
            }
            return list;
        }

        private static List<List<JsonElement>> RowsOf(JsonElement data, string section)
        {
            // Reads sections.<section>.fields as an array of rows, each an array of field objects.
            // Non-array rows are skipped, but a row with no objects is kept as an empty row.
            var rows = new List<List<JsonElement>>();
            if (data.TryGetProperty("sections", out var sec)
                && sec.TryGetProperty(section, out var s)
                && s.TryGetProperty("fields", out var fs)
                && fs.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in fs.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Array) continue;
                    var cells = new List<JsonElement>();
                    foreach (var c in row.EnumerateArray())
                        if (c.ValueKind == JsonValueKind.Object) cells.Add(c);
                    rows.Add(cells);
                }
            }
            return rows;
        }

        /// <summary>
        /// Strings pass as is, numbers become raw JSON text, booleans become true/false, and
        /// anything else becomes "".
        /// </summary>
        private static string JsonScalarStr(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };

        // -----------------------------------------------------------
        // confirm payload — 可编辑/脏字段 → PatchSchemaValues
        // -----------------------------------------------------------
        public Dictionary<string, object?> ToConfirmPayload()
        {
            // Keyed by field key, so when several fields share a key, such as one column across
            // several detail rows, the last one collected supplies the value written to all of
            // them.
            var edits = new Dictionary<string, (string v, string? l)>();
            void Collect(FieldVm f)
            {
                // Editable fields are sent whether or not they changed, read-only fields only when
                // Dirty; invoice rows are never collected.
                if (!f.Editable && !f.Dirty) return;
                edits[f.Key] = (f.Value, string.IsNullOrEmpty(f.ValueLabel) ? null : f.ValueLabel);
            }

            foreach (var f in BillFields) Collect(f);
            foreach (var row in DetailRows)
                foreach (var f in row) Collect(f);

            // Returns the whole original schema with values patched in, not just the edits.
            return AutoExpenseService.PatchSchemaValues(_root, edits);
        }

        /// <summary>
        /// Unlike the service's Str, it assumes e is an object and turns booleans into text.
        /// </summary>
        private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? JsonScalarStr(v) : "";
        /// <summary>
        /// Only real JSON booleans count; any other kind, such as the string "true", gives the
        /// default.
        /// </summary>
        private static bool Bool(JsonElement e, string k, bool def = false) =>
            e.TryGetProperty(k, out var v) ? v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => def,
            } : def;
    }
}
