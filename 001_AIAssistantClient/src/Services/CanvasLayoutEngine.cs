/*
 * Computes left-to-right tree positions for view nodes. Parent links are grouped into sorted child
 * lists, each root tree is stacked below the previous one, and AssignPositions recursively centers
 * a node within the height SubtreeHeight reports for it. Children sit one column to the right,
 * either in a compact grid or stacked vertically. The gap and cell constants are repeated in
 * GridSize, SubtreeHeight and AssignPositions and must stay in step.
 */
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// Deterministic layout engine — positions nodes from parent relationships
/// and sibling index. Parents are vertically centered within their subtree.
/// </summary>
public static class CanvasLayoutEngine
{
    public static Dictionary<string, LayoutNode> Layout(Dictionary<string, ViewNode> nodes)
    {
        if (nodes.Count == 0) return new Dictionary<string, LayoutNode>();

        // A node is a root only when its ParentId is null or empty, so a node whose ParentId names
        // no entry in nodes is never reached and its LayoutNode is never positioned.
        var roots = nodes.Values.Where(n => string.IsNullOrEmpty(n.ParentId)).OrderBy(n => n.SortOrder).Select(n => n.Id).ToList();
        var childrenMap = new Dictionary<string, List<string>>();

        foreach (var node in nodes.Values)
        {
            if (!string.IsNullOrEmpty(node.ParentId))
            {
                if (!childrenMap.ContainsKey(node.ParentId))
                    childrenMap[node.ParentId] = [];
                childrenMap[node.ParentId].Add(node.Id);
            }
        }

        foreach (var key in childrenMap.Keys.ToList())
            childrenMap[key] = childrenMap[key].OrderBy(id => nodes.TryGetValue(id, out var n) ? n.SortOrder : 0).ToList();

        const double VGap = 20;

        var layout = new Dictionary<string, LayoutNode>();
        foreach (var (id, _) in nodes)
            layout[id] = new LayoutNode { Id = id, Children = childrenMap.TryGetValue(id, out var c) ? c : [] };

        double yPos = 0;
        foreach (var rootId in roots)
        {
            var subtreeH = SubtreeHeight(rootId, layout, nodes, childrenMap);
            AssignPositions(rootId, 0, yPos, layout, nodes, childrenMap);
            // Separate root trees are spaced by twice VGap (40 units), while siblings inside a
            // tree use 20.
            yPos += subtreeH + VGap * 2;
        }

        return layout;
    }

    /// <summary>
    /// A child group counts as a grid only with more than one child, each present in nodes, not
    /// of Grid type and without children of its own.
    /// </summary>
    private static bool IsLeafGrid(List<string> kids, Dictionary<string, ViewNode> nodes, Dictionary<string, List<string>> children) =>
        kids.Count > 1 && kids.All(id => nodes.TryGetValue(id, out var n) && n.Type != ViewNodeType.Grid && !children.ContainsKey(id));

    /// <summary>
    /// Columns are the ceiling of the square root, so 5 children give 3 columns and 2 rows; Max
    /// keeps a count of 0 from yielding 0 columns.
    /// </summary>
    private static int GridCols(int count) => Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));

    private static (double W, double H) GridSize(int count)
    {
        var cols = GridCols(count);
        var rows = (int)Math.Ceiling((double)count / cols);
        const double gap = 12;
        const double cw = 120, ch = 120;
        // For 5 children this is 3*120+2*12 = 384 wide and 2*120+12 = 252 tall.
        return (cols * cw + (cols - 1) * gap, rows * ch + (rows - 1) * gap);
    }

    private static double SubtreeHeight(string id, Dictionary<string, LayoutNode> layout, Dictionary<string, ViewNode> nodes, Dictionary<string, List<string>> children)
    {
        var thisH = NodeHeight(nodes.TryGetValue(id, out var n) ? n : null);
        var kids = children.TryGetValue(id, out var c) ? c : [];

        if (kids.Count == 0)
            return thisH;

        if (IsLeafGrid(kids, nodes, children))
            return Math.Max(thisH, GridSize(kids.Count).H);

        double sum = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            sum += SubtreeHeight(kids[i], layout, nodes, children);
            // This 20-unit sibling gap must match the one AssignPositions adds, or stacked
            // children would overrun the height reserved here.
            if (i < kids.Count - 1) sum += 20;
        }
        return Math.Max(thisH, sum);
    }

    private static void AssignPositions(string id, double x, double y, Dictionary<string, LayoutNode> layout, Dictionary<string, ViewNode> nodes, Dictionary<string, List<string>> children)
    {
        nodes.TryGetValue(id, out var node);
        var thisH = NodeHeight(node);
        var kids = children.TryGetValue(id, out var c) ? c : [];

        var subtreeH = SubtreeHeight(id, layout, nodes, children);

        // Center this node vertically within its subtree
        var posY = y + subtreeH / 2 - thisH / 2;
        if (layout.TryGetValue(id, out var pos)) { pos.X = x; pos.Y = posY; }

        if (kids.Count == 0)
            return;

        // Children start one parent width plus a 60-unit gap to the right.
        var childX = x + NodeWidth(node) + 60;

        // Leaf grid: place children in compact grid, vertically centered with parent
        if (IsLeafGrid(kids, nodes, children))
        {
            const double gap = 12, cw = 120, ch = 120;
            var cols = GridCols(kids.Count);
            var (_, gridH) = GridSize(kids.Count);
            // For a Grid parent (80 tall) over five leaf children, subtreeH is 252, so the parent
            // sits at y+86 and the grid starts at y.
            var gridY = y + subtreeH / 2 - gridH / 2;
            for (int i = 0; i < kids.Count; i++)
            {
                if (layout.TryGetValue(kids[i], out var pos2))
                {
                    // Cells fill row by row: i % cols picks the column and i / cols the row, 132
                    // units apart.
                    pos2.X = childX + (i % cols) * (cw + gap);
                    pos2.Y = gridY + (i / cols) * (ch + gap);
                }
            }
            return;
        }

        // Mixed / non-Grid children: lay out in a vertical stack, top-aligned at parent
        var childY = y;
        foreach (var childId in kids)
        {
            var childH = SubtreeHeight(childId, layout, nodes, children);
            AssignPositions(childId, childX, childY, layout, nodes, children);
            // Each child advances by its full subtree height, so the stack matches the sum
            // SubtreeHeight computed.
            childY += childH + 20;
        }
    }

    /// <summary>
    /// A null node gets the non-Grid size of 120 by 120.
    /// </summary>
    public static double NodeHeight(ViewNode? node) =>
        node?.Type == ViewNodeType.Grid ? 80.0 : 120.0;

    public static double NodeWidth(ViewNode? node) =>
        node?.Type == ViewNodeType.Grid ? 160.0 : 120.0;
}
