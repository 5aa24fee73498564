/*
 * Turns a PPT canvas selection into a reference. The selection is checked against the object and
 * text listings taken for it, and the result is a copy of the selection with a text field listing
 * each object and its text.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace AIAssistantClient.Services;

internal static class OfficePptxReference
{
    internal static JsonObject Capture(JsonObject selected, JsonObject objects, JsonObject texts)
    {
        var kind = selected["kind"]?.GetValue<string>();
        if (kind is not ("objects" or "design") || string.IsNullOrWhiteSpace(selected["slideId"]?.GetValue<string>()))
            throw new IOException("请先在 PPT 画布选择对象后引用");
        if (kind == "design" && string.IsNullOrWhiteSpace(selected["part"]?.GetValue<string>()))
            throw new IOException("母版选区来源缺失");
        // The ids must be 1 to 100 distinct, non-empty strings of digits.
        if (selected["ids"] is not JsonArray ids || ids.Count is 0 or > 100)
            throw new IOException("一次请选择 1–100 个 PPT 对象");
        var values = ids.Select(n => n?.GetValue<string>() ?? "").ToArray();
        if (values.Any(v => v.Length == 0 || !v.All(char.IsDigit)) || values.Distinct().Count() != values.Length)
            throw new IOException("PPT 对象身份无效");
        // Each total must equal its array length, so a listing that was cut short is rejected.
        if (objects["objects"] is not JsonArray objs || texts["texts"] is not JsonArray txt ||
            (objects["total"]?.GetValue<int>() != objs.Count) || (texts["total"]?.GetValue<int>() != txt.Count))
            throw new IOException("选区内容过长，请缩小 PPT 选区");
        var found = objs.Select(n => n?["id"]?.GetValue<string>() ?? "").ToHashSet();
        // Every selected id must be listed. For "objects" the listing may contain nothing else,
        // while a "design" selection may list extra objects.
        if (values.Any(v => !found.Contains(v)) || (kind == "objects" && found.Any(v => !values.Contains(v))))
            throw new IOException("PPT 选区已变化，请重新选择");
        var text = new StringBuilder();
        foreach (var o in objs) text.AppendLine($"对象 {o?["id"]}: {o?["name"]} ({o?["kind"]})");
        foreach (var t in txt)
        {
            if (t?["truncated"]?.GetValue<bool>() == true) throw new IOException("选区文字被截断，请缩小 PPT 选区");
            text.AppendLine(t?["text"]?.GetValue<string>() ?? "");
        }
        // The limit counts StringBuilder characters, including line breaks.
        if (text.Length > 16000) throw new IOException("单处引用最多 16000 字，请缩小 PPT 选区");
        // The selection is serialised and parsed again to get a detached copy, so adding text does
        // not change the caller's object.
        var result = JsonNode.Parse(selected.ToJsonString())!.AsObject();
        result["text"] = text.ToString();
        return result;
    }
}
