/*
 * Parses the core's JSON into asset-library models: items, category chips, per-category byte
 * usage, totals and folders. Each From factory returns null for an element that lacks its required
 * fields, so the caller can skip it. Missing optional fields become empty strings, null, false or
 * zero. AssetKinds supplies fallback labels, glyphs and untitled names that several models share.
 * AssetOpenPolicy decides how a clicked asset is previewed, and it checks whether the asset can be
 * opened before it picks a route. A folder-filter value type and layout and sort key constants
 * round out the library's view state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIAssistantClient.Models;

/// <summary>
/// 一件资产。字段对应核心返回的 camelCase 有线格式。
/// </summary>
public class AssetItem
{
    public int Id { get; init; }
    public string Kind { get; init; } = "";
    public string Category { get; init; } = "";   // 核心没给时沿用 kind
    public string RefId { get; init; } = "";
    public string Title { get; init; } = "";
    public string? ThumbUrl { get; init; }   // 可为 null
    public string? OutputUrl { get; init; }
    public string Source { get; init; } = "";
    public string? FolderId { get; init; }
    public string CreatedAt { get; init; } = "";
    /// <summary>
    /// These are true only when the JSON holds the literal true. Missing values, strings and
    /// numbers all read as false.
    /// </summary>
    public bool Attachable { get; init; }
    public bool Deletable { get; init; }
    public int LiveLinks { get; init; }

    /// <summary>
    /// Whitespace-only titles count as untitled. For example, "  " with category "doc" displays as
    /// "无标题文档", and with category "video" displays as "未命名视频".
    /// </summary>
    public bool IsUntitled => string.IsNullOrWhiteSpace(Title);
    public string DisplayTitle => IsUntitled ? AssetKinds.Untitled(Category) : Title;

    /// <summary>
    /// Returns null for a non-object, for a missing or non-number id, or for a kind or refId that
    /// is missing, non-string or empty. Category falls back to kind when it is absent or empty.
    /// LiveLinks defaults to 0.
    /// </summary>
    public static AssetItem? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        // id/kind/refId 缺一条就整行丢掉
        if (!el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number) return null;
        var kind = Str(el, "kind"); var refId = Str(el, "refId");
        if (kind.Length == 0 || refId.Length == 0) return null;
        return new AssetItem
        {
            Id = idEl.GetInt32(),
            Kind = kind,
            Category = Str(el, "category") is { Length: > 0 } c ? c : kind,
            RefId = refId,
            Title = Str(el, "title"),
            ThumbUrl = StrOrNull(el, "thumbUrl"),
            OutputUrl = StrOrNull(el, "outputUrl"),
            Source = Str(el, "source"),
            FolderId = StrOrNull(el, "folderId"),
            CreatedAt = Str(el, "createdAt"),
            Attachable = Bool(el, "attachable"),
            Deletable = Bool(el, "deletable"),
            LiveLinks = el.TryGetProperty("liveLinks", out var ll) && ll.ValueKind == JsonValueKind.Number ? ll.GetInt32() : 0,
        };
    }

    /// <summary>
    /// Missing, null or non-string values give "". StrOrNull instead keeps the difference between
    /// absent and present by returning null.
    /// </summary>
    static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    static string? StrOrNull(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static bool Bool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>分类 chip 的一格。核心给了 label 就用，没给时走兜底映射。</summary>
public class AssetCategory
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public int Count { get; set; }

    /// <summary>
    /// A chip needs a non-empty string key. When label is missing, AssetKinds.Label is used, so an
    /// unknown key shows itself. Count defaults to 0.
    /// </summary>
    public static AssetCategory? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty("key", out var k) || k.ValueKind != JsonValueKind.String) return null;
        var key = k.GetString() ?? "";
        if (key.Length == 0) return null;
        return new AssetCategory
        {
            Key = key,
            Label = el.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? (l.GetString() ?? key) : AssetKinds.Label(key),
            Count = el.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0,
        };
    }
}

/// <summary>种类的兜底映射 - 未知种类原样显示 key。</summary>
public static class AssetKinds
{
    /// <summary>
    /// An unknown kind is returned unchanged, so Untitled("foo") gives "未命名foo".
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        "image" => "图片", "video" => "视频", "music" => "音乐", "audio" => "配音",
        "doc" => "云文档", "ppt" => "PPT", "canvas" => "画布", "report" => "报告页",
        "clip" => "闪念", "file" => "我上传的", _ => kind,
    };

    /// <summary>种类的图标字形（Segoe MDL2 Assets）。</summary>
    public static string Glyph(string kind) => kind switch
    {
        "image" => "\uE8B9", // photo
        "video" => "\uE714", // video
        "music" => "\uE8D6", // music
        "audio" => "\uE720", // microphone
        "doc" => "\uE8A5", // document
        "ppt" => "\uE786", // slideshow
        "canvas" => "\uE80A", // table grid
        "report" => "\uE9D2", // report document
        "clip" => "\uE945", // pencil
        "file" => "\uE8E5", // open file
        _ => "\uE8A5", // document
    };

    /// <summary>空标题占位。doc 显示"无标题文档"，其它显示"未命名"加种类名。</summary>
    public static string Untitled(string kind) => kind == "doc" ? "无标题文档" : $"未命名{Label(kind)}";

    /// <summary>
    /// An image always shows as a picture. An uploaded file shows as one only when it has a
    /// non-empty thumbnail URL.
    /// </summary>
    public static bool ShowsAsImage(string kind, string? thumbUrl) =>
        kind == "image" || (kind == "file" && !string.IsNullOrEmpty(thumbUrl));
}

/// <summary>
/// In PreviewRoute, Refusal is non-null only together with the Refuse route.
/// </summary>
public readonly record struct AssetOpenPlan(AssetPreviewRoute Route, string? Refusal);

/// <summary>下载预览文件的结果：成功带路径，失败带原因，超出上限带体积。</summary>
public readonly record struct PreviewDownload(
    string? Path, PreviewDownloadOutcome Outcome, string? Message, long Bytes)
{
    /// <summary>
    /// Bytes is meaningful only for TooBig, and the other outcomes carry 0.
    /// </summary>
    public static PreviewDownload Ok(string path) => new(path, PreviewDownloadOutcome.Ok, null, 0);
    public static PreviewDownload Failed(string message) => new(null, PreviewDownloadOutcome.Failed, message, 0);
    /// <summary>文件超出上限 - 体积是这条分叉的载荷。</summary>
    public static PreviewDownload TooBigFor(long bytes) => new(null, PreviewDownloadOutcome.TooBig, null, bytes);
}

public static class AssetOpenPolicy
{
    public static readonly IReadOnlyCollection<string> DirectLinkKinds = new HashSet<string> { "image", "video", "music", "audio", "file" };

    /// <summary>打不开的原因；doc/report/canvas 总能打开，其它种类没有输出文件就打不开。</summary>
    public static string? CannotOpenReason(string kind, string? outputUrl) =>
        kind == "doc" || kind == "report" || kind == "canvas" ? null
        : string.IsNullOrEmpty(outputUrl) ? "这件产物没有可打开的文件" : null;

    /// <summary>点一件资产时在预览窗里走哪条路。</summary>
    public static AssetOpenPlan PreviewRoute(string kind, string? thumbUrl, string? outputUrl)
    {
        // The refusal check runs before the kind switch. For example, a video with no outputUrl is
        // refused and never reaches the Stream route.
        var reason = CannotOpenReason(kind, outputUrl);
        if (reason != null) return new AssetOpenPlan(AssetPreviewRoute.Refuse, reason);

        // Cases are matched in order. For example, an image with an output gives DynamicLink, a
        // file with a thumbnail gives DynamicLink, a file without one gives OpenInBrowser, and a
        // clip with an output gives OpenInBrowser.
        return kind switch
        {
            "doc" => new AssetOpenPlan(AssetPreviewRoute.CloudDoc, null),
            "report" => new AssetOpenPlan(AssetPreviewRoute.Report, null),
            "canvas" => new AssetOpenPlan(AssetPreviewRoute.TeamCanvas, null),
            "video" or "music" or "audio" => new AssetOpenPlan(AssetPreviewRoute.Stream, null),
            _ when AssetKinds.ShowsAsImage(kind, thumbUrl) => new AssetOpenPlan(AssetPreviewRoute.DynamicLink, null),
            _ => new AssetOpenPlan(AssetPreviewRoute.OpenInBrowser, null),
        };
    }
}

/// <summary>持有量：已用字节、配额（可为 null）、未计量数和按分类的字节数。</summary>
public sealed class AssetUsage
{
    public long UsedBytes { get; init; }
    public long? QuotaBytes { get; init; }
    public int UnmeasuredCount { get; init; }
    public IReadOnlyList<AssetCategoryBytes> ByCategory { get; init; } = new List<AssetCategoryBytes>();

    /// <summary>
    /// Ratio is null when there is no quota or the quota is zero. For example, 512 MB used of a 1
    /// GB quota gives 0.5.
    /// </summary>
    public double? Ratio => QuotaBytes is > 0
        ? (double)UsedBytes / QuotaBytes.Value
        : null;

    /// <summary>
    /// A zero quota still counts, so any positive usage against a quota of 0 is over even though
    /// Ratio is null. No quota means never over.
    /// </summary>
    public bool IsOver => QuotaBytes is >= 0 && UsedBytes > QuotaBytes.Value;

    public static AssetUsage? From(JsonElement data)
    {
        // Only usedBytes is required, and without it the whole usage is null. Invalid category
        // entries are dropped one by one, and the rest are kept.
        if (!data.TryGetProperty("usedBytes", out var used) || used.ValueKind != JsonValueKind.Number) return null;
        long? quota = data.TryGetProperty("quotaBytes", out var q) && q.ValueKind == JsonValueKind.Number ? q.GetInt64() : null;
        var cats = new List<AssetCategoryBytes>();
        if (data.TryGetProperty("byCategoryBytes", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray()) if (AssetCategoryBytes.From(el) is { } c) cats.Add(c);
        return new AssetUsage
        {
            UsedBytes = used.GetInt64(),
            QuotaBytes = quota,
            UnmeasuredCount = data.TryGetProperty("unmeasuredCount", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt32() : 0,
            ByCategory = cats,
        };
    }
}

public sealed class AssetCategoryBytes
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public long Bytes { get; init; }

    public static AssetCategoryBytes? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty("key", out var k) || k.ValueKind != JsonValueKind.String) return null;
        // An empty key string is kept here, unlike in AssetCategory.From. A missing label falls
        // back to AssetKinds.Label.
        var key = k.GetString() ?? "";
        return new AssetCategoryBytes
        {
            Key = key,
            Label = el.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? (l.GetString() ?? AssetKinds.Label(key)) : AssetKinds.Label(key),
            Bytes = el.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : 0,
        };
    }
}

/// <summary>字节数的短写，带单位。</summary>
public static class ByteFormat
{
    /// <summary>
    /// The largest unit that fits is chosen. Values of 100 or more drop the decimal. For example,
    /// 1536 gives "1.5 KB", 157286400 gives "150 MB", and 500 gives "500 B".
    /// </summary>
    public static string Short(long bytes)
    {
        (double N, string U)[] units = { (1024.0*1024*1024, "GB"), (1024.0*1024, "MB"), (1024.0, "KB") };
        foreach (var (n, u) in units)
            if (bytes >= n)
            {
                var v = bytes / n;
                return v >= 100 ? $"{v:0} {u}" : $"{v:0.0} {u}";
            }
        return $"{bytes} B";
    }
}

/// <summary>
/// Name and Count raise PropertyChanged so a bound view updates after a rename or a count change.
/// The other fields are init-only.
/// </summary>
public class AssetFolder : System.ComponentModel.INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    private string _name = "";
    /// <summary>
    /// The event fires on every set, even when the value is unchanged.
    /// </summary>
    public string Name { get => _name; set { _name = value; OnPropChanged(nameof(Name)); } }
    private int _count;
    public int Count { get => _count; set { _count = value; OnPropChanged(nameof(Count)); } }
    public string CreatedAt { get; init; } = "";

    /// <summary>
    /// Both id and name must be strings, or the folder is rejected. Count defaults to 0 and
    /// CreatedAt defaults to "".
    /// </summary>
    public static AssetFolder? From(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;
        if (!el.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String) return null;
        return new AssetFolder
        {
            Id = id.GetString() ?? "",
            Name = n.GetString() ?? "",
            Count = el.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0,
            CreatedAt = el.TryGetProperty("createdAt", out var ca) && ca.ValueKind == JsonValueKind.String ? (ca.GetString() ?? "") : "",
        };
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropChanged(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

/// <summary>资产库按文件夹筛选 - 全部 / 未归档 / 某个文件夹三态用一个类型表示。
/// 未归档的哨兵是字面量 "none"。</summary>
public readonly struct AssetFolderFilter : IEquatable<AssetFolderFilter>
{
    /// <summary>
    /// A default-constructed filter also has null here, so it equals All.
    /// </summary>
    private readonly string? _value;   // null = 全部, UnfiledSentinel = 未归档, 其它 = folder id
    private AssetFolderFilter(string? v) => _value = v;

    public static AssetFolderFilter All => new(null);
    public static AssetFolderFilter Unfiled => new(UnfiledSentinel);
    /// <summary>
    /// Folder("none") stores the sentinel and so becomes equal to Unfiled, with a null FolderId.
    /// </summary>
    public static AssetFolderFilter Folder(string id) => new(id);

    public const string UnfiledSentinel = "none";

    /// <summary>传给核心的 folderId 查询参数值：null = 全部, "none" = 未归档, 其它 = 真实 folder id。</summary>
    public string? Query => _value;
    /// <summary>是否为"全部"。</summary>
    public bool IsAll => _value == null;
    /// <summary>真实 folder id，非未归档也非全部。</summary>
    public string? FolderId => _value != null && _value != UnfiledSentinel ? _value : null;

    /// <summary>
    /// Equality is ordinal string equality on the stored value, and the hash matches it: 0 for All.
    /// </summary>
    public bool Equals(AssetFolderFilter other) => _value == other._value;
    public override bool Equals(object? o) => o is AssetFolderFilter f && Equals(f);
    public override int GetHashCode() => _value?.GetHashCode() ?? 0;
    public static bool operator ==(AssetFolderFilter a, AssetFolderFilter b) => a.Equals(b);
    public static bool operator !=(AssetFolderFilter a, AssetFolderFilter b) => !a.Equals(b);
}

/// <summary>视图偏好：网格或列表。图片要大图看，文档要一行一件扫过去。</summary>
public static class AssetLayouts
{
    /// <summary>
    /// Preferred returns one of these. For example, "ppt" gives List, while "image" or an unknown
    /// category gives Grid.
    /// </summary>
    public const string Grid = "grid";
    public const string List = "list";

    /// <summary>种类的自然布局；用户没碰过视图按钮时用它。</summary>
    public static string Preferred(string category) => category switch
    {
        "doc" or "report" or "ppt" or "audio" or "music" => List,
        _ => Grid, // image/video/canvas/clip/...
    };
}

/// <summary>排序偏好。</summary>
public static class AssetSort
{
    /// <summary>
    /// Label treats any key other than Oldest or Title, including Recent and unknown keys, as
    /// newest-first.
    /// </summary>
    public const string Recent = "recent";
    public const string Oldest = "oldest";
    public const string Title = "title";

    /// <summary>按钮上的中文 - 不暴露键名。</summary>
    public static string Label(string key) => key switch
    {
        Oldest => "最早在前",
        Title => "按名称",
        _ => "最新在前",
    };
}
