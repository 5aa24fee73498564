/*
 * Turns server JSON elements into client models for canvases, tree nodes, layout coordinates and
 * archive locations, and defines a record for images attached to messages. Each parser checks that
 * its required fields are JSON strings and returns null if any is missing or of another kind, so
 * callers must handle null results. Optional fields of the wrong JSON kind become null or 0 rather
 * than stopping the parse. ViewNode has two parsers for two payload shapes: a skeleton for tree
 * structure and a leaf for media details, and each leaves the other's fields at their defaults.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AIAssistantClient.Models;

// 画布及其视图树的数据模型，从服务端 JSON 解析。

/// <summary>画布列表项（不含视图）。</summary>
public record CanvasViewModel(string Id, string Name, string? Description, string? CreatedAt)
{
    /// <summary>
    /// Requires id and name as strings. Description and createdAt fall back to null when they are
    /// absent or not strings, so {"id":"c1","name":"A","description":5} yields a canvas with
    /// Description null instead of failing.
    /// </summary>
    public static CanvasViewModel? From(JsonElement d)
    {
        if (!d.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;
        if (!d.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) return null;
        return new CanvasViewModel(
            id.GetString()!,
            name.GetString()!,
            d.TryGetProperty("description", out var desc) && desc.ValueKind == JsonValueKind.String ? desc.GetString() : null,
            d.TryGetProperty("createdAt", out var ca) && ca.ValueKind == JsonValueKind.String ? ca.GetString() : null);
    }
}

/// <summary>树节点（folder、image 或 video）。FromSkeleton 只取 id/type/父子/排序/标题/溯源；
/// FromLeaf 取 id/type/排序/溯源及叶子专有字段（缩略图、原图、分辨率、时长、extraParams）。</summary>
public class ViewNode
{
    /// <summary>
    /// Defaults to an empty string, so a node created without a parser still has a non-null Id.
    /// </summary>
    public string Id { get; set; } = "";
    public string? ParentId { get; set; }
    public ViewNodeType Type { get; set; }
    public string? Title { get; set; }
    public int SortOrder { get; set; }
    // 叶子字段（skeleton 默认 null/0；FromLeaf 填）
    public string? ThumbnailUrl { get; set; }
    public string? FullUrl { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? SourceTaskId { get; set; }
    public string? SourceTaskType { get; set; }
    public string? CreatedAt { get; set; }
    public string? Capability { get; set; }
    public Dictionary<string, object?>? ExtraParams { get; set; }
    /// <summary>
    /// Nullable so that a missing duration stays distinct from zero, unlike Width and Height, which
    /// fall back to 0.
    /// </summary>
    public double? Duration { get; set; }   // 视频时长（秒）

    /// <summary>
    /// Flattens the extraParams object into a dictionary of plain values. It returns null, not an
    /// empty dictionary, when the property is missing or is not an object, so only an empty object
    /// {} gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?>? ParseExtraParams(JsonElement d)
    {
        if (!d.TryGetProperty("extraParams", out var ep) || ep.ValueKind != JsonValueKind.Object) return null;
        var dict = new Dictionary<string, object?>();
        foreach (var p in ep.EnumerateObject())
        {
            // An integer that fits in 64 bits becomes a long and any other number becomes a
            // double, so 3 is stored as 3L and 2.5 as 2.5. Assignment through the indexer means a
            // repeated key keeps its last value.
            dict[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString(),
                JsonValueKind.Number => p.Value.TryGetInt64(out var i) ? (object)i : p.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null  // null/array/object 透传为 null
            };
        }
        return dict;
    }

    /// <summary>骨架解析：只取 id/type/父子/排序/标题/溯源，不取叶子专有字段（保持 null/0 默认）。</summary>
    public static ViewNode? FromSkeleton(JsonElement d)
    {
        // A node is rejected only when id or type is missing or not a string. Every other field is
        // optional.
        if (!d.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;
        if (!d.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return null;
        // Only "folder" and "video" are recognised. Any other type string, including unknown ones,
        // maps to Image.
        ViewNodeType t = type.GetString() switch { "folder" => ViewNodeType.Folder, "video" => ViewNodeType.Video, _ => ViewNodeType.Image };
        return new ViewNode
        {
            Id = id.GetString()!,
            ParentId = d.TryGetProperty("parentId", out var pid) && pid.ValueKind == JsonValueKind.String ? pid.GetString() : null,
            Type = t,
            Title = d.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String ? title.GetString() : null,
            SortOrder = d.TryGetProperty("sortOrder", out var so) && so.ValueKind == JsonValueKind.Number ? so.GetInt32() : 0,
            SourceTaskId = d.TryGetProperty("sourceTaskId", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : null,
            SourceTaskType = d.TryGetProperty("sourceTaskType", out var stt) && stt.ValueKind == JsonValueKind.String ? stt.GetString() : null,
        };
    }

    /// <summary>
    /// Reads the leaf payload. ParentId and Title are never read here and stay null, so a
    /// leaf-parsed node identifies its node by Id but carries no tree position or title.
    /// </summary>
    public static ViewNode? FromLeaf(JsonElement d)
    {
        if (!d.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;
        if (!d.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return null;
        // Uses the same type mapping as the skeleton parser, so an unknown type is treated as
        // Image.
        ViewNodeType t = type.GetString() switch { "folder" => ViewNodeType.Folder, "video" => ViewNodeType.Video, _ => ViewNodeType.Image };
        return new ViewNode
        {
            Id = id.GetString()!,
            Type = t,
            SortOrder = d.TryGetProperty("sortOrder", out var so) && so.ValueKind == JsonValueKind.Number ? so.GetInt32() : 0,
            ThumbnailUrl = d.TryGetProperty("thumbnailUrl", out var tu) && tu.ValueKind == JsonValueKind.String ? tu.GetString() : null,
            FullUrl = d.TryGetProperty("fullUrl", out var fu) && fu.ValueKind == JsonValueKind.String ? fu.GetString() : null,
            Width = d.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : 0,
            Height = d.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number ? h.GetInt32() : 0,
            SourceTaskId = d.TryGetProperty("sourceTaskId", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : null,
            SourceTaskType = d.TryGetProperty("sourceTaskType", out var stt) && stt.ValueKind == JsonValueKind.String ? stt.GetString() : null,
            CreatedAt = d.TryGetProperty("createdAt", out var ca) && ca.ValueKind == JsonValueKind.String ? ca.GetString() : null,
            Capability = d.TryGetProperty("capability", out var cap) && cap.ValueKind == JsonValueKind.String ? cap.GetString() : null,
            ExtraParams = ParseExtraParams(d),
            Duration = d.TryGetProperty("duration", out var dur) && dur.ValueKind == JsonValueKind.Number ? dur.GetDouble() : null,
        };
    }
}

/// <summary>布局算法产出的坐标节点（按 id 嵌套，无 type），用于绘制。</summary>
public class LayoutNode
{
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Holds child ids rather than LayoutNode objects, so drawing code has to look up each child by
    /// id.
    /// </summary>
    public List<string> Children { get; set; } = new();
}

/// <summary>归档记录的一个位置：节点 id、所属视图及可选的父节点。</summary>
public record ArchiveLocation(string NodeId, string? ViewId, string? ViewName, string? ParentNodeId, string? ParentTitle)
{
    /// <summary>
    /// The record declares ViewId and ViewName as nullable, but this parser rejects any location
    /// that lacks either one as a string. A parsed location therefore always has both, and only the
    /// parent fields may be null.
    /// </summary>
    public static ArchiveLocation? From(JsonElement d)
    {
        if (!d.TryGetProperty("nodeId", out var nodeId) || nodeId.ValueKind != JsonValueKind.String) return null;
        if (!d.TryGetProperty("viewId", out var viewId) || viewId.ValueKind != JsonValueKind.String) return null;
        if (!d.TryGetProperty("viewName", out var viewName) || viewName.ValueKind != JsonValueKind.String) return null;
        // ViewId and ViewName come from elements already checked to be strings above, so they are
        // non-null here even without the null-forgiving operator.
        return new ArchiveLocation(
            nodeId.GetString()!,
            viewId.GetString(),
            viewName.GetString(),
            d.TryGetProperty("parentNodeId", out var pnId) && pnId.ValueKind == JsonValueKind.String ? pnId.GetString() : null,
            d.TryGetProperty("parentTitle", out var pt) && pt.ValueKind == JsonValueKind.String ? pt.GetString() : null);
    }
}

/// <summary>归档状态：是否已归档及其位置列表。</summary>
public record ArchiveStatus(bool Archived, IReadOnlyList<ArchiveLocation> Locations);

/// <summary>消息中的一张图片（或视频）。<see cref="Data"/> 为字节内容；<see cref="SourcePath"/>/<see cref="SourceUrl"/> 记录来源；
/// <see cref="AssetRefKind"/> 与 <see cref="AssetRefId"/> 同时非空时表示对已存资产的引用（见 <see cref="IsAssetRef"/>）。</summary>
public record MessageImage(byte[] Data, string MimeType, string FileName = "",
    string? SourcePath = null, string? SourceUrl = null, int? RemoteSize = null,
    string? AssetRefKind = null, string? AssetRefId = null, IReadOnlyList<string>? RowAnchor = null)
{
    /// <summary>资产引用：Kind 与 ID 均非空。</summary>
    public bool IsAssetRef => !string.IsNullOrEmpty(AssetRefKind) && !string.IsNullOrEmpty(AssetRefId);
}
