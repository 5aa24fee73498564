/*
 * Keeps up to 8 captured selections, each stored with the instance, document and revision it came
 * from and a capture time. All stored items share one such stamp: Add drops the whole list when
 * the first item's stamp differs, so checking the first item stands for all of them. Snapshot
 * returns copies of only the selection payloads and leaves the list intact. Take returns full
 * copies of the matching items and then empties the list. RemoveRanges drops items on a sheet
 * whose range overlaps a given range, and Changed is raised after each mutation that removes or
 * adds something.
 */
using System.Text.Json.Nodes;

namespace AIAssistantClient.Services;

internal sealed class OfficeSelectionReferences
{
    private readonly List<JsonObject> _items = [];
    internal int Count => _items.Count;
    internal event Action? Changed;
    internal void Clear()
    {
        // Returning early keeps Changed from firing when nothing was removed.
        if (_items.Count == 0) return;
        _items.Clear();
        Changed?.Invoke();
    }
    internal void Invalidate(string instance, string document, int revision)
    {
        if (_items.Count > 0 && !Matches(_items[0], instance, document, revision)) Clear();
    }
    /// <summary>
    /// Each selection is round-tripped through JSON text, so callers get independent nodes that are
    /// not attached to the stored items.
    /// </summary>
    internal JsonArray Snapshot(string instance, string document, int revision) => new([.. _items.Where(i => Matches(i, instance, document, revision)).Select(i => JsonNode.Parse(i["selection"]!.ToJsonString()))]);

    internal void RemoveRanges(string sheet, string range)
    {
        (int c, int r, int right, int bottom) = Bounds(range);
        if (_items.RemoveAll(i =>
            (i["selection"] as JsonObject)?["sheetId"]?.GetValue<string>() == sheet
            && (i["selection"] as JsonObject)?["range"]?.GetValue<string>() is { } text
            && Overlaps(Bounds(text), (c, r, right, bottom))) > 0) Changed?.Invoke();
    }

    private static (int c, int r, int right, int bottom) Bounds(string range)
    {
        // Letters are read as a base-26 number with no zero digit, so "A" is 1, "Z" is 26 and "AA"
        // is 27.
        static int Col(string s) { int n = 0; foreach (char ch in s) n = n * 26 + ch - 'A' + 1; return n; }
        var m = System.Text.RegularExpressions.Regex.Match(range, @"^([A-Z]{1,3})([1-9][0-9]*)(?::([A-Z]{1,3})([1-9][0-9]*))?$");
        if (!m.Success) throw new InvalidOperationException("引用区域无效");
        int c = Col(m.Groups[1].Value), r = int.Parse(m.Groups[2].Value), rc = m.Groups[3].Success ? Col(m.Groups[3].Value) : c, rr = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : r;
        if (c > 16384 || rc > 16384 || r > 1048576 || rr > 1048576) throw new InvalidOperationException("引用区域超出表格范围");
        // Corners are normalised, so "B3:A1" gives columns 1 to 2 and rows 1 to 3, the same as
        // "A1:B3"; a single cell such as "C5" gives (3,5,3,5).
        return (Math.Min(c, rc), Math.Min(r, rr), Math.Max(c, rc), Math.Max(r, rr));
    }
    /// <summary>
    /// The test is an inclusive rectangle intersection: A1:B2 and B2:C3 overlap because they share
    /// B2, while A1:A2 and B1:B2 do not.
    /// </summary>
    private static bool Overlaps((int c, int r, int right, int bottom) a, (int c, int r, int right, int bottom) b) => a.c <= b.right && a.right >= b.c && a.r <= b.bottom && a.bottom >= b.r;

    internal void Add(string instance, string document, int revision, JsonObject selection)
    {
        // This clear raises no event of its own; Changed fires below unless the call returns or
        // throws.
        if (_items.Count > 0 && !Matches(_items[0], instance, document, revision)) _items.Clear();
        // Duplicates are compared by the JSON text of sheetId and range, so an existing selection
        // is ignored silently even when the list is full. A selection missing either field is
        // never treated as a duplicate.
        if (selection["sheetId"] is JsonValue sheet && selection["range"] is JsonValue range &&
            _items.Any(i => i["selection"]?["sheetId"]?.ToJsonString() == sheet.ToJsonString()
                         && i["selection"]?["range"]?.ToJsonString() == range.ToJsonString())) return;
        if (_items.Count >= 8) throw new InvalidOperationException("一次最多引用 8 处选区，请先发送或清除引用");
        _items.Add(new JsonObject { ["instanceId"] = instance, ["documentKey"] = document, ["revision"] = revision,
            ["capturedAt"] = DateTime.UtcNow.ToString("O"), ["selection"] = JsonNode.Parse(selection.ToJsonString()) });
        Changed?.Invoke();
    }
    private static bool Matches(JsonObject value, string instance, string document, int revision) =>
        value["instanceId"]?.GetValue<string>() == instance && value["documentKey"]?.GetValue<string>() == document && value["revision"]?.GetValue<int>() == revision;
    internal JsonArray Take(string instance, string document, int revision)
    {
        var result = new JsonArray();
        foreach (var item in _items) if (Matches(item, instance, document, revision)) result.Add(JsonNode.Parse(item.ToJsonString()));
        // This also discards items with a different stamp.
        Clear();
        return result;
    }
}
