/*
 * Turns the server's model catalog JSON into picker rows and vendor groups. Parse reads the rows
 * first, collects their model ids into a set, then keeps only the vendor references found in that
 * set. Str does every string read and gives empty on a miss. It holds no state and does no IO.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>
/// BFP 聊天「模型」下拉的候选表：把服务器下发的模型目录解析成模型行与「供应商 → 模型」分组。
///
/// 纯函数、无状态、无 IO：只做解析/校验，不拉网、不落盘。
/// </summary>
public static class ModelCatalog
{
    /// <summary>下发解析结果：<see cref="Models"/> 只含合法行；<see cref="Vendors"/> 是「供应商 → 模型 model
    /// 列表」的分组，被分组引用且仍在 Models 里的 model 才算数。</summary>
    public sealed record Catalog(List<SelectableModel> Models, List<ModelVendorGroup> Vendors, string DefaultModel);

    /// <summary>
    /// 解析「bfp 模型目录请求」的响应：形如 <c>{ ok, models:[ {model, name, tag, is_default?,
    /// vendor?, thinking_control?} ], vendors?:[ {vendor, name?, models:[model…]} ], default_model }</c>。
    /// <c>vendors</c> 是可选的供应商分组。
    /// 根不是对象或缺 <c>models</c> 数组→null（调用方当没下发处理）。只收带非空 model 的行；name 为空时用 model。
    /// 分组里引用的 model 必须在本次下发行中——不在的引用被丢掉，一个 model 都不剩的分组不留空壳。
    /// </summary>
    public static Catalog? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        // Both checks return null, so the caller treats the catalog as not sent; an empty models
        // array still yields a Catalog with no rows.
        if (!root.TryGetProperty("models", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;

        var rows = new List<SelectableModel>();
        foreach (var m in arr.EnumerateArray())
        {
            if (m.ValueKind != JsonValueKind.Object) continue;
            var model = Str(m, "model");
            // A missing, non-string or empty model skips the row, so no vendor group can reference
            // it.
            if (string.IsNullOrEmpty(model)) continue;
            var name = Str(m, "name");
            // is_default counts only the JSON literal true, so a string "true" or 1 is false. For
            // example, {"model":"m1"} gives name "m1", tag "" and vendor "". Duplicate model ids
            // stay as separate rows.
            rows.Add(new SelectableModel(model, string.IsNullOrEmpty(name) ? model : name, Str(m, "tag"),
                m.TryGetProperty("is_default", out var d) && d.ValueKind == JsonValueKind.True,
                Str(m, "vendor"), ThinkingControlParser.Parse(Str(m, "thinking_control"))));
        }

        // vendors 的引用校验只看本次下发行里真正落行的 model（空白 model 的下发行已被上面跳过）。
        var known = new HashSet<string>(rows.Select(m => m.Model));
        var vendors = new List<ModelVendorGroup>();
        if (root.TryGetProperty("vendors", out var vArr) && vArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in vArr.EnumerateArray())
            {
                if (v.ValueKind != JsonValueKind.Object) continue;
                var vendor = Str(v, "vendor");
                if (string.IsNullOrEmpty(vendor)) continue;
                var models = new List<string>();
                if (v.TryGetProperty("models", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var e in list.EnumerateArray())
                    {
                        if (e.ValueKind != JsonValueKind.String) continue;
                        var model = e.GetString() ?? "";
                        // Unknown references and non-string entries are dropped; an id repeated
                        // within one group is kept twice.
                        if (known.Contains(model)) models.Add(model);
                    }
                // For example, a group listing only ids absent from rows ends with zero models and
                // is not emitted.
                if (models.Count == 0) continue;
                var name = Str(v, "name");
                vendors.Add(new ModelVendorGroup(vendor, string.IsNullOrEmpty(name) ? vendor : name, models));
            }
        }
        // default_model is not checked against rows; a missing or non-string value gives empty.
        return new Catalog(rows, vendors, Str(root, "default_model"));
    }

    private static string Str(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
