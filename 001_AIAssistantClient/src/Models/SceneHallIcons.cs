/*
 * Maps a dotted symbol name to a short icon name, and stores the vector path data drawn for each
 * short name. SceneIconMap.For tries the whole name against Exact, then each dot-separated segment
 * against Roots, then falls back to the category's icon from SceneHallCategoryMeta.Icon. With the
 * tables as written, every name it can return is a key of SceneIconPaths' table.
 * SceneIconPaths.Get turns that name into stroke and fill path strings on a 24-unit canvas, and
 * substitutes the "grid" entry for names it lacks. All three tables are filled once at type
 * initialization and compare keys ignoring case.
 */
namespace AIAssistantClient.Models;

/// <summary>
/// SF Symbol → Lucide 图标名。对齐 mac SceneIconMap(落地页卡片左栏图标与 mac 同一套 SF 名)。
/// 先精确匹配,再走词根规则;都未命中回退 categoryKey 的分类图标。
/// </summary>
public static class SceneIconMap
{
    /// <summary>
    /// Picks an icon name in three steps, and the first match wins. Example: "text.bubble" is in
    /// Exact and gives "chat". "person.fill" misses Exact, and its first segment "person" gives
    /// "person" from Roots. "xmark.seal" misses Exact as a whole and neither of its segments is in
    /// Roots, so the category icon is used.
    /// </summary>
    public static string For(string sfSymbol, string categoryKey)
    {
        // A null symbol is treated as empty, and surrounding whitespace is dropped so that padded
        // names still match Exact.
        var name = (sfSymbol ?? string.Empty).Trim();
        // A blank name skips both tables and goes straight to the category icon.
        if (name.Length > 0)
        {
            // Exact runs first because a whole name can need a different icon from the one its
            // segments give. "text.bubble" must become "chat", while its first segment "text"
            // alone maps to "list". Likewise "person.2" becomes "people" rather than "person", and
            // "wifi.slash" becomes "wifi_slash" rather than "globe".
            if (Exact.TryGetValue(name, out var e))
                return e;

            // Segments are tried left to right and the first hit wins, so
            // "doc.text.magnifyingglass" yields "doc" even though "text" and "magnifyingglass"
            // also have entries. Empty segments, from doubled, leading or trailing dots, are
            // skipped. Every value in Roots is also a key of SceneIconPaths' table.
            foreach (var root in name.Split('.'))
                if (root.Length > 0 && Roots.TryGetValue(root, out var hit))
                    return hit;
        }

        // 都未命中:回退到分类图标,分类图标为空时用 "grid"。
        var fb = SceneHallCategoryMeta.Icon(categoryKey);
        // SceneHallCategoryMeta.Icon returns "grid" for a category it does not know, so an
        // unmatched symbol with an unknown category also ends at "grid".
        return fb.Length > 0 ? fb : "grid";
    }

    /// <summary>
    /// Full names matched before segment lookup. Some have no segment entry at all, such as
    /// "square.grid.2x2", "arrow.clockwise" and "xmark". Others would get a different icon from
    /// segments, such as "gearshape.2", which gives "flow" here but "gear" through Roots. Every
    /// value here is a key of SceneIconPaths' table.
    /// </summary>
    private static readonly Dictionary<string, string> Exact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["square.grid.2x2"] = "grid", ["square.grid.3x3"] = "grid",
        ["square.and.pencil"] = "pencil", ["square.and.arrow.down"] = "download",
        ["square.and.arrow.up"] = "share",
        ["text.bubble"] = "chat", ["bubble.left"] = "chat",
        ["arrow.down.doc"] = "doc_arrow_down", ["arrow.down.doc.fill"] = "doc_arrow_down",
        ["wifi.slash"] = "wifi_slash", ["xmark.circle"] = "xmark_circle",
        ["xmark.circle.fill"] = "xmark_circle",
        ["arrow.up.doc"] = "doc", ["arrow.clockwise"] = "refresh",
        ["arrow.triangle.2.circlepath"] = "refresh", ["arrow.triangle.branch"] = "flow",
        ["wand.and.stars"] = "wand", ["gearshape.2"] = "flow",
        ["person.2"] = "people", ["person.3"] = "people",
        ["person.badge.plus"] = "person_add", ["person.crop.circle.badge.plus"] = "person_add",
        ["xmark"] = "close",
    };

    // 词根 → 图标(对齐 mac SceneIconMap.roots)
    private static readonly Dictionary<string, string> Roots = new(StringComparer.OrdinalIgnoreCase)
    {
        ["doc"] = "doc", ["note"] = "doc",
        ["newspaper"] = "newspaper",
        ["book"] = "book", ["books"] = "book", ["graduationcap"] = "book",
        ["text"] = "list", ["textformat"] = "list", ["list"] = "list",
        ["pencil"] = "pencil", ["signature"] = "pencil",
        ["quote"] = "quote",
        ["highlighter"] = "brush",
        ["magnifyingglass"] = "search",
        ["chart"] = "chart", ["percent"] = "chart", ["function"] = "chart",
        ["tablecells"] = "table",
        ["checklist"] = "checklist", ["checkmark"] = "check",
        ["person"] = "person", ["persons"] = "people", ["figure"] = "person",
        ["building"] = "building", ["house"] = "building",
        ["calendar"] = "calendar",
        ["clock"] = "clock", ["timer"] = "clock", ["alarm"] = "alarm",
        ["stopwatch"] = "clock", ["hourglass"] = "clock",
        ["photo"] = "photo",
        ["camera"] = "camera",
        ["video"] = "video", ["film"] = "video", ["movieclapper"] = "video",
        ["play"] = "play",
        ["mic"] = "mic",
        ["waveform"] = "music", ["music"] = "music", ["speaker"] = "music",
        ["paintbrush"] = "brush", ["paintpalette"] = "palette", ["eyedropper"] = "palette",
        ["scissors"] = "crop", ["crop"] = "crop",
        ["eraser"] = "eraser",
        ["wand"] = "wand",
        ["sparkle"] = "sparkles",
        ["cloud"] = "weather", ["sun"] = "weather", ["umbrella"] = "weather",
        ["sparkles"] = "sparkles", ["bolt"] = "sparkles",
        ["tshirt"] = "tshirt",
        ["cart"] = "cart", ["bag"] = "cart", ["storefront"] = "cart",
        ["shippingbox"] = "box", ["cube"] = "box",
        ["archivebox"] = "archive",
        ["folder"] = "folder", ["tray"] = "folder",
        ["flowchart"] = "flow",
        ["envelope"] = "envelope",
        ["message"] = "chat", ["bubble"] = "chat",
        ["globe"] = "globe", ["network"] = "globe", ["wifi"] = "globe", ["antenna"] = "globe",
        ["link"] = "link",
        ["bell"] = "bell",
        ["gearshape"] = "gear", ["gear"] = "gear",
        ["terminal"] = "terminal",
        ["mappin"] = "pin", ["map"] = "pin", ["location"] = "pin",
        ["airplane"] = "airplane",
        ["car"] = "car", ["bus"] = "car", ["tram"] = "car",
        ["lock"] = "lock", ["shield"] = "shield", ["flame"] = "flame",
    };
}

/// <summary>
/// Lucide 风格 SVG 路径(24×24 画布)。
/// S = 纯描边,F = 纯填充,SF = 复合图标:描边路径加带实底的填充路径,同色同大小。
/// 未知名字回退到 Fallback。
/// </summary>
public static class SceneIconPaths
{
    /// <summary>
    /// Side length of the square coordinate space the path strings are written in, so drawing an
    /// icon at size N means scaling by N / 24, for example by 2 for a 48-unit icon.
    /// </summary>
    public const double Canvas = 24;
    /// <summary>
    /// Key used by Get for unknown names. It must stay a key of Map, because Get indexes Map with
    /// it directly and the indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public const string Fallback = "grid";

    /// <summary>
    /// Two SVG path data strings for one icon. An empty Stroke or Fill means that layer has no
    /// path, and the helpers below set exactly one layer, or both for composite icons.
    /// </summary>
    public readonly record struct Icon(string Stroke, string Fill);
    private static Icon S(string d) => new(d, "");                    // 纯描边路径
    private static Icon F(string d) => new("", d);                    // 纯填充路径
    /// <summary>
    /// Builds an icon with both layers set, as the "checklist", "wand", "weather" and
    /// "doc_arrow_down" entries use.
    /// </summary>
    private static Icon SF(string stroke, string fill) => new(stroke, fill);

    /// <summary>
    /// Membership test ignoring case that, unlike Get, applies no fallback. It lets a caller tell
    /// an unknown name apart from one that really maps to "grid".
    /// </summary>
    public static bool Has(string name) => Map.ContainsKey(name);

    /// <summary>
    /// Example: Get("Doc") returns the "doc" entry because keys ignore case, while Get("unknown")
    /// returns the "grid" entry instead of failing.
    /// </summary>
    public static Icon Get(string name) => Map.TryGetValue(name, out var p) ? p : Map[Fallback];

    /// <summary>
    /// Exposes the dictionary's key collection directly. Its enumeration order is whatever
    /// Dictionary yields and is not sorted.
    /// </summary>
    public static IReadOnlyCollection<string> Names => Map.Keys;

    /// <summary>
    /// Icon name to path layers, compared ignoring case. The keys cover every name that
    /// SceneIconMap.For can return from Exact, Roots and the built-in category icons. They also
    /// include "spinner", "chevron_left" and "chevron_right", which For never produces, so those
    /// are reached only by asking Get for them by name.
    /// </summary>
    private static readonly Dictionary<string, Icon> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["doc"] = S("M10.6 2.7H5.7a2.1 2.1 0 0 0-2.1 2.1v14.4c0 1.2.9 2.1 2.1 2.1h11.3a2.1 2.1 0 0 0 2.1-2.1V8"),
        ["book"] = S("M3.9 5.3c0-.8.6-1.4 1.4-1.4h5.8a3.1 3.1 0 0 1 3.1 3.1v10.3a2.4 2.4 0 0 0-2.4-2.4H3.9zm16.2 0c0-.8-.6-1.4-1.4-1.4h-5.8a3.1 3.1 0 0 0-3.1 3.1v10.3a2.4 2.4 0 0 1 2.4-2.4h6z"),
        ["list"] = S("M3.5 6h1.3M11.5 6h8.8M3.5 12h1.3M11.5 12h8.8M3.5 18h1.3M11.5 18h8.8"),
        ["pencil"] = S("M13.5 5.9L18.1 10.5M4.6 19.4L2.5 21.5 3.4 17.7 16.2 4.9A1.7 1.7 0 0 1 18.6 7.3z"),
        ["brush"] = S("M13.9 5.6L18.4 10.1M4.6 19.4a5 5 0 0 1-2.1-2.1 14 14 0 0 1 4.1-2.3c3-1.1 4.7-3.1 6.4-6.1l4 4c-2.9 1.7-4.9 3.4-6 6.4a14 14 0 0 1-2.4 4.1"),
        ["search"] = S("M16.9 10.5a6.4 6.4 0 1 1-12.8 0 6.4 6.4 0 0 1 12.8 0zm-2.4 7.2l4 4"),
        ["chart"] = S("M2.3 12.8A9.7 9.7 0 1 1 11.2 21.7 9.7 9.7 0 0 1 2.3 12.8zm8.9 0V2.3M12 12h9.8"),
        ["table"] = S("M3.5 4.9c0-.9.7-1.6 1.6-1.6h13.8c.9 0 1.6.7 1.6 1.6v14.2c0 .9-.7 1.6-1.6 1.6H5.1c-.9 0-1.6-.7-1.6-1.6zm7 1.8v15.6m-6.4-10h14.8"),
        ["checklist"] = SF("M6.2 14.4a3 3 0 1 0 0 6 3 3 0 0 0 0-6zM11.5 6.6h8M11.5 17.4h8",
                           "M6.2 3.6a3 3 0 1 0 0 6 3 3 0 0 0 0-6zM4.582 7.018L5.877 8.078L7.955 5.676L7.245 5.124L5.823 7.222L5.218 6.382Z"),
        ["check"] = S("M4.2 12.5l4.6 4.6 11-11"),
        ["person"] = S("M18.4 20.6v-1.8a3.8 3.8 0 0 0-3.8-3.8H9.4a3.8 3.8 0 0 0-3.8 3.8v1.8M16.9 7.3a4.5 4.5 0 1 1-9 0 4.5 4.5 0 0 1 9 0z"),
        ["people"] = S("M13.9 20.6v-1.4a3.2 3.2 0 0 0-3.2-3.2H5.9A3.2 3.2 0 0 0 2.7 19.2v1.4M16.4 4.1a3.8 3.8 0 0 1 0 7.3M10.7 6.9a3.8 3.8 0 1 1-7.6 0 3.8 3.8 0 0 1 7.6 0M21.3 20.6v-1.4a3.2 3.2 0 0 0-2.4-3.1"),
        ["person_add"] = S("M18.9 9.1v6.8m-3.3-3.4h6.8M13.9 20.6v-1.4a3.2 3.2 0 0 0-3.2-3.2H5.9A3.2 3.2 0 0 0 2.7 19.2v1.4M10.7 6.9a3.8 3.8 0 1 1-7.6 0 3.8 3.8 0 0 1 7.6 0"),
        ["building"] = S("M18.4 20.6V8A2.8 2.8 0 0 0 15.6 5.2H8.4A2.8 2.8 0 0 0 5.6 8v12.6M2.7 20.6h18.6M12 20.6v-3.4h3V20.6M8.4 9.1h.5m-.5 3.2h.5m.9-3.2h.5m-.5 3.2h.5m2.5 0h.5m-.5-3.2h.5"),
        ["calendar"] = S("M3.9 7.7a3 3 0 0 1 3-3h10.2a3 3 0 0 1 3 3v9.6a3 3 0 0 1-3 3H6.9a3 3 0 0 1-3-3zm4.8-6.3v2.2m6.4-2.2v2.2M2.9 8.4h18.2"),
        ["clock"] = S("M2.3 12.1a9.7 9.7 0 1 1 19.4 0V12a9.7 9.7 0 1 1-19.4 0zm9.7-4.4V12l4.2 2.2"),
        ["alarm"] = S("M2.3 7.4a9.6 9.6 0 0 1 2.7-6.3l3.8 3.8M21.7 7.4a9.6 9.6 0 0 0-2.7-6.3l-3.8 3.8M12 17.5V7.9m0 9.7a9.6 9.6 0 1 0 0-19.2 9.6 9.6 0 0 0 0 19.2M9.5 22.2h5"),
        ["photo"] = S("M4.3 5.6c0-.9.7-1.6 1.6-1.6h11.8c.9 0 1.6.7 1.6 1.6v12.8c0 .9-.7 1.6-1.6 1.6H5.9c-.9 0-1.6-.7-1.6-1.6zm4.3 3.4a2.1 2.1 0 1 0 0 4.2 2.1 2.1 0 0 0 0-4.2zm11.2 10.6l-5-5-6 6M2.3 15.2l2.8-2.8 3.2 3.2"),
        ["camera"] = S("M2.3 7.6a1.5 1.5 0 0 1 1.5-1.5h2.9L8.8 4h6.4l2.1 2.1h2.9a1.5 1.5 0 0 1 1.5 1.5v11.5a1.5 1.5 0 0 1-1.5 1.5H3.8a1.5 1.5 0 0 1-1.5-1.5zm9.7 3.4a4 4 0 1 0 0 7.9 4 4 0 0 0 0-7.9z"),
        ["video"] = S("M3.9 5.3c0-.8.6-1.4 1.4-1.4h11.4c.8 0 1.4.6 1.4 1.4v13.4c0 .8-.6 1.4-1.4 1.4H5.3c-.8 0-1.4-.6-1.4-1.4zm12.2 5.2l5-2.3v10.2l-5-2.3"),
        ["play"] = F("M2.3 4.6c0-.7.7-1.1 1.3-.8L20.6 11.2c.6.3.6 1.2 0 1.5L3.6 20.2c-.6.3-1.3-.1-1.3-.8z"),
        ["mic"] = S("M2.7 10.1v2.4m4.2-4.8v7.2m4.8-9.3v11.5m4.9-9.4v7.6m4.8-5.4v3.3M21.3 10.1v2.4"),
        ["music"] = S("M8.2 17.6c0 1.5-1.5 2.8-3.3 2.8S1.6 19 1.6 17.6 3.1 14.8 4.9 14.8a4.4 4.4 0 0 1 1 .1V4.6l11-2v12.9c0 1.5-1.5 2.8-3.3 2.8s-3.3-1.2-3.3-2.8 1.5-2.8 3.3-2.8a4 4 0 0 1 .9.1V5.3l-6.8 1.2z"),
        ["palette"] = S("M18.7 8.3c-.8-.8-2.1-.8-2.9 0l-1.9 1.9a1.8 1.8 0 0 1-2.5 0 1.8 1.8 0 0 1 0-2.5l3-3a1.8 1.8 0 0 1 2.5 0 1.8 1.8 0 0 0 2.5 0 1.8 1.8 0 0 0 0-2.5 5.2 5.2 0 0 0-7.4 0l-5.1 5.1a4.8 4.8 0 0 0 0 6.7 4.8 4.8 0 0 0 6.7 0l2-2C15.5 12.4 19.5 11.1 18.7 8.3zM11.7 15.3a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zM6.1 12.4a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.8a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.9a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.8a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.9a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.8a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.8a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0zm.9 3.9a.8.8 0 1 1-1.6 0 .8.8 0 0 1 1.6 0z"),
        ["crop"] = S("M7.1 2.6V17a4.4 4.4 0 0 0 4.4 4.4h9.9M2.6 7.1H17A4.4 4.4 0 0 1 21.4 11.4v.4"),
        ["eraser"] = S("M3.7 13.3L11.7 5.3a2.1 2.1 0 0 1 2.9 0L20.3 11a2.1 2.1 0 0 1 0 2.9L11.9 22.3H8.1m-6.6-5.3h9"),
        ["sparkles"] = F("M3 12l1.5-4.5L9 6l-4.5 1.5zm14-4l.8 2.4 2.4.8-2.4.8-.8 2.4-.8-2.4-2.4-.8 2.4-.8zm.7 11.3l.5 1.5 1.5.5-1.5.5-.5 1.5-.5-1.5-1.5-.5 1.5-.5z"),
        ["wand"] = SF("M5.10 9.50A1.55 1.55 0 0 1 7.30 7.30L17.60 17.60A1.55 1.55 0 0 1 15.40 19.80Z",
                      "M17 2.7C17 5.142 17.858 6 20.3 6C17.858 6 17 6.858 17 9.3C17 6.858 16.142 6 13.7 6C16.142 6 17 5.142 17 2.7ZM4.9 11.6C4.9 13.08 5.42 13.6 6.9 13.6C5.42 13.6 4.9 14.12 4.9 15.6C4.9 14.12 4.38 13.6 2.9 13.6C4.38 13.6 4.9 13.08 4.9 11.6ZM7.8 16.8C7.8 17.984 8.216 18.4 9.4 18.4C8.216 18.4 7.8 18.816 7.8 20C7.8 18.816 7.384 18.4 6.2 18.4C7.384 18.4 7.8 17.984 7.8 16.8Z"),
        ["tshirt"] = S("M6.4 5.8L2.3 9.9a1.2 1.2 0 0 0 .8 2.1h2.3v8.5c0 .8.6 1.4 1.4 1.4h11c.8 0 1.4-.6 1.4-1.4V12H21a1.2 1.2 0 0 0 .8-2.1l-4.1-4.1H6.4zM9.4 8.7a2.8 2.8 0 0 0 5.2 0"),
        ["cart"] = S("M1.3 2.3h2.8l1.1 3.9 1.6 8.1h12.8l1.7-9.1H6.9m1.4 11.7a2.1 2.1 0 1 0 0 4.2 2.1 2.1 0 0 0 0-4.2zm9.7 0a2.1 2.1 0 1 0 0 4.2 2.1 2.1 0 0 0 0-4.2z"),
        ["box"] = S("M20.5 8.2l-8 4.5v8.8M20.5 8.2L12.5 3.7 4.5 8.2M20.5 8.2V17l-8 4.5M4.5 8.2l8 4.5m-8-4.5V17l8 4.5M13.4 4.7l-8 4.5"),
        ["archive"] = S("M2.3 4.4c0-1.1.9-2 2-2h15.4c1.1 0 2 .9 2 2v2.4c0 1.1-.9 2-2 2H4.3c-1.1 0-2-.9-2-2zm2.5 6v9c0 1.2 1 2.2 2.2 2.2h10.6c1.2 0 2.2-1 2.2-2.2v-9m-4.2 2.1H10.6"),
        ["folder"] = S("M3.6 6.6c0-1.1.9-2 2-2h4.3l2.2 2.1h4.9c1.1 0 2 .9 2 2v8.7c0 1.1-.9 2-2 2H5.6c-1.1 0-2-.9-2-2z"),
        ["flow"] = S("M6.8 5.7a3.4 3.4 0 1 0 0 6.8 3.4 3.4 0 0 0 0-6.8zm9.9 6.3a3.9 3.9 0 1 0 0 7.8 3.9 3.9 0 0 0 0-7.8zm-3.4 5.2c5 0 8.8-4.2 8.8-9.2v-1.1"),
        ["envelope"] = S("M2.3 5.8c0-.8.6-1.4 1.4-1.4h16.6c.8 0 1.4.6 1.4 1.4v12.4c0 .8-.6 1.4-1.4 1.4H3.7c-.8 0-1.4-.6-1.4-1.4zm1.8 1l8.6 6.3 8.6-6.3"),
        ["chat"] = S("M20.3 10.3c0 4.1-3.8 7.1-8.3 7.1a9 9 0 0 1-2.3-.3L3.7 20.7l1.5-4.1a5.2 5.2 0 0 1-1.7-4c0-4.1 3.8-7.1 8.3-7.1s8.3 3 8.3 7.1z"),
        ["globe"] = S("M2.3 12.1a9.7 9.7 0 1 1 19.4 0V12a9.7 9.7 0 1 1-19.4 0zm19.1-2.3H2.6m16.8 0c0 4.2-1.7 7-3.6 7s-3.6-2.8-3.6-7 1.7-7 3.6-7 3.6 2.8 3.6 7zM12 2.5v18.8"),
        ["link"] = S("M10.2 13.8a4.2 4.2 0 0 0 5.2.6l2.7-2.7a4.2 4.2 0 0 0-5.9-5.9l-1.5 1.5m-3.1 2a4.2 4.2 0 0 0-.6 5.2 4.2 4.2 0 0 0 5.9 0L11.3 18"),
        ["bell"] = S("M5.9 16.1l-1.5 1.5V18.9h19.2v-1.3l-1.5-1.5v-4.8A7.2 7.2 0 0 0 12 3.9a7.2 7.2 0 0 0-7.2 7.2v4.8zm4.6 3.5a1.7 1.7 0 1 0 3.4 0"),
        ["gear"] = S("M11.9 8.6a3.4 3.4 0 1 1 0 6.8 3.4 3.4 0 0 1 0-6.8zm7.6-1.8a8.6 8.6 0 0 0-2-1V3.4h-3.5 0l-1 2.5c-.7.3-1.4.7-2 1L7 5.8 4.4 8.4l1.3 2.4c-.4.6-.8 1.3-1 2L2.3 13.7v3.6l2.4 1c.2.7.6 1.4 1 2l-1.3 2.4L7 25 9.4 23.7c.6.4 1.3.8 2 1l1 2.3h3.6 0l1-2.3c.7-.3 1.4-.7 2-1L22 25l2.6-2.6-1.3-2.4c.4-.6.7-1.3 1-2l2.4-1v-3.6 0l-2.5-1.1c-.3-.7-.7-1.4-1-2L22 5.8l-2.6-2.6z"),
        ["terminal"] = S("M3.7 4.6c0-.8.6-1.4 1.4-1.4h13.7c.8 0 1.4.6 1.4 1.4v14.8c0 .8-.6 1.4-1.4 1.4H5.1c-.8 0-1.4-.6-1.4-1.4zm4.3 5.1l3.1 3.1-3.1 3.1m5.1 3.1h4.8"),
        ["pin"] = F("M19.54 10.38C19.45 15.83 15 20.44 9.53 20.44C4.13 20.44 -0.27 16.04 -0.27 10.64C-0.27 5.52 4.96 -0.02 9.59 -0.02C14.20 -0.02 19.25 5.39 19.54 10.38Z"),
        ["airplane"] = S("M20.9 11.7l-7.2.2L9.2 21l-1.9-.1.8-8.7L2.6 9.6 1.1 8.2 3.3 7.6l7.4.3 4.7-7.2 1.9.2-.9 8.7 6.6 2.3z"),
        ["car"] = S("M3.7 16.4V11.8c0-1.2.6-2.4 1.5-3.1l2.1-1.7c.5-.4 1.2-.7 1.9-.7h7c.7 0 1.3.3 1.9.7l2.1 1.7c.8.7 1.3 1.8 1.3 3v4.7m-18 0c0 .8.6 1.4 1.4 1.4h1.4c.8 0 1.4-.6 1.4-1.4v-1.4h11.1v1.4c0 .8.6 1.4 1.4 1.4h1.4c.8 0 1.4-.6 1.4-1.4m-18 0H2.3m19.1 0h-.9M6.8 10.9h9.1l1.4-2.1H5.4z"),
        ["grid"] = S("M2.6 2.9h5.6v5.6H2.6zm13.1 0h5.6v5.6h-5.6zM2.6 15.5h5.6v5.6H2.6zm13.1 0h5.6v5.6h-5.6z"),
        ["download"] = S("M19.3 13.5v3.9a1.8 1.8 0 0 1-1.8 1.8H6.6a1.8 1.8 0 0 1-1.8-1.8v-3.8M6.3 9.2l5.9 5.9-5.7-5.9m5.7 5.9l6-6M13.7 3.5v9.5"),
        ["refresh"] = S("M3.9 7.4A8.4 8.4 0 0 1 18.3 6l2.3 2.3m-2.3-2.3H16.1m4.5 0v-4.5M20.4 14.4a8.4 8.4 0 0 1-14.4 1.4l-2.3-2.3m2.3 2.3h4.5m-4.5 0v4.5"),
        ["flame"] = F("M20.4 11.4c-2.9 1.3-3.3 3.8-4.3 3.3 -1.5-.8.6-5.8-2.6-7.3 .5 2-.5 4.2-2 5.3 -1.8 1.3-3.1 3.6-3.1 6.3 0 3.8 3 6.6 6.6 6.6C17 25.6 20 21.9 20.4 18 20.6 15.9 21.2 12.8 20.4 11.4ZM12.5 25.4c-1.9 0-3.4-1.3-3.4-3.1 0-3.4 3.3-2.8 2.9-7.1 3.2 2.2 3.1 7.1 3.1 7.1 .1 1.1-.9 1.9-2 2Z"),
        ["shield"] = S("M12 2.6L20.4 6v6.2C20.4 17.4 16.6 22 12 23.4 7.4 22 3.6 17.4 3.6 12.2V6zM8.8 12.3l2.2 2.2 4.2-4.2"),
        ["lock"] = S("M4.6 11.2c0-.8.6-1.4 1.4-1.4h11.9c.8 0 1.4.6 1.4 1.4v9.5c0 .8-.6 1.4-1.4 1.4H6c-.8 0-1.4-.6-1.4-1.4zm3.8 0V8.2a3.8 3.8 0 0 1 7.6 0v2.9"),
        ["close"] = S("M5.6 5.6l12.8 12.8M18.4 5.6L5.6 18.4"),
        ["newspaper"] = S("M19 21.5H5C3.61 21.5 2.5 20.39 2.5 19V5C2.5 3.61 3.61 2.5 5 2.5H14.1L17.5 5.89V11M14.7 2.7V5.19C14.7 5.87 15.25 6.42 15.93 6.42H18.42M7.07 8.35H13.67M7.24 11.35H10.44M7.07 15.35H10.67M7.25 18.35H10.67M14.84 12.5H20.5V15.5C20.5 18.27 18.27 20.5 15.5 20.5C18.27 20.5 20.5 18.27 20.5 15.5V12.5M18.67 12.5V15.5C18.67 17.26 17.26 18.67 15.5 18.67C17.26 18.67 18.67 17.26 18.67 15.5V12.5M14.04 12.5H20.5"),
        ["weather"] = SF("M9.6 20.6h7.5a3.4 3.4 0 0 0 .3-6.8 4.6 4.6 0 0 0-8.7-1.2 3.5 3.5 0 0 0 .9 8z",
                         "M9 5.3a2.7 2.7 0 1 0 0 5.4 2.7 2.7 0 0 0 0-5.4z"),
        ["xmark_circle"] = S("M9 9l6 6m0-6l-6 6m4.5 7.5a7.5 7.5 0 1 1 0-15 7.5 7.5 0 0 1 0 15z"),
        ["wifi_slash"] = S("M3.5 3.5L20.5 20.5M8.6 8.6A3.6 3.6 0 0 0 6.2 11.4 6.2 6.2 0 0 0 2.1 8.8 9.4 9.4 0 0 1 6.8 6.4 M19.9 8.8A9.4 9.4 0 0 0 10.4 4 M12 20h0"),
        ["spinner"] = S("M12 2.3v2.3 M6.3 4.8l1.6 1.6 M2.3 12h2.3 M6.3 19.2l1.6-1.6 M12 21.7v-2.3 M17.7 19.2l-1.6-1.6 M21.7 12h-2.3 M17.7 4.8l-1.6 1.6"),
        ["doc_arrow_down"] = SF("M12.7 3H6.85a1.6 1.6 0 0 0-1.6 1.6v14.8a1.6 1.6 0 0 0 1.6 1.6h10.3a1.6 1.6 0 0 0 1.6-1.6V8.9zM12.7 3v4.3a1.6 1.6 0 0 0 1.6 1.6h4.45",
                                "M11 9.6h2V13.8H15.3L12 17.6 8.7 13.8h2.3z"),
        ["quote"] = S("M16.8 8.3C14.1 9.2 12.4 11.9 12.4 16.7V20.6H20.3C20.8 20.6 21.2 20.2 21.2 19.7V14.4H15.1C15.3 12.5 15.9 10.9 16.8 9.9L16.8 8.3zM6.9 8.3C4.2 9.2 2.5 11.9 2.5 16.7V20.6H10.4C10.9 20.6 11.3 20.2 11.3 19.7V14.4H5.2C5.4 12.5 6.0 10.9 6.9 9.9L6.9 8.3z"),
        ["chevron_left"] = S("M15 18l-6-6 6-6"),
        ["chevron_right"] = S("M9 18l6-6-6-6"),
        ["share"] = S("M3.7 16.1v2.4c0 .8.6 1.4 1.4 1.4h13.8c.8 0 1.4-.6 1.4-1.4v-2.4M16.6 7.1L12 2.4 7.4 7.1M12 3v13.2"),
    };
}
