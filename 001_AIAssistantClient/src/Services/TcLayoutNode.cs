using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// TeamCanvasLayout 的布局节点：Kind 为 "region" / "file" / "empty"。
/// X/Y 相对父节点，AbsX/AbsY 由 PackCards 累加为画布绝对坐标。
/// </summary>
public class TcLayoutNode
{
    public string Kind { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double AbsX { get; set; }
    public double AbsY { get; set; }

    // region
    public string? NodeId { get; set; }
    public string? ParentNodeId { get; set; }
    public int Level { get; set; }
    public string? Title { get; set; }
    public int Count { get; set; }
    public bool IsCard { get; set; }
    public List<TcLayoutNode> Children { get; } = new();

    // file
    public string ThumbSrc { get; set; } = "";
    public ViewNode? FileNode { get; set; }
}

/// <summary>由 ViewNode 的 ParentId 建成的树节点（BuildTreeNodes）。</summary>
public class TcTreeNode
{
    public ViewNode Node { get; set; } = null!;
    public List<TcTreeNode> Children { get; } = new();
}
