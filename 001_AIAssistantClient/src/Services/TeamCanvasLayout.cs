/*
 * Turns a dictionary of view nodes into nested, absolutely positioned boxes for a canvas, using
 * fixed pixel constants. BuildTreeNodes links nodes to their parents and orders siblings by
 * SortOrder. BuildCards makes one head card from loose root files and one card per root folder,
 * and LayoutRegion lays each folder out recursively. Sizes are worked out bottom-up: FileSize
 * sizes each file, and folders measure their rows with RowMaxWidth and place children with
 * WrapItems. Child coordinates stay relative to their parent until PackCards scatters the cards
 * and runs Accumulate, so PackCards must run after BuildCards.
 */
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 文件视图通用布局算法 — TEAM.md 布局器算法精确移植。
/// 纯计算，不依赖 UI 或数据库。
/// </summary>
public static class TeamCanvasLayout
{
    // ── 常量（TEAM.md 精确保留）──
    private const int SIZE_SCALE = 2;
    private const double THUMB_H = 180;
    /// <summary>
    /// FitFileSize scales a file's natural long side by RENDER_REF_LONG / SIZE_REF_LONG (180/1024)
    /// and clamps the result to the FILE_LONG_MIN..FILE_LONG_MAX range of 90 to 360.
    /// </summary>
    private const double SIZE_REF_LONG = 1024;
    private const double RENDER_REF_LONG = 180;
    private const double FILE_LONG_MIN = 90;
    private const double FILE_LONG_MAX = 360;
    /// <summary>
    /// Children sit at REGION_PAD_L + REGION_BORDER = 9 from a region's left edge. The bottom adds
    /// REGION_PAD_B + REGION_BORDER = 9. REGION_PAD (20) is added to the content width.
    /// </summary>
    private const double REGION_PAD_T = 6, REGION_PAD_B = 8, REGION_PAD_L = 8, REGION_BORDER = 1;
    private const double REGION_PAD = 20;
    private const double HEAD_MB = 7;
    /// <summary>
    /// Header line height is the font size times this ratio, rounded: 17 gives 24, 13 gives 18 and
    /// 12 gives 17.
    /// </summary>
    private const double HEAD_LINE_RATIO = 1.4;
    private const double BODY_GAP = 16;
    private const double FILE_GAP = 10;
    private const double SUB_GAP = 20;
    /// <summary>
    /// Each title character is estimated at 13 pixels, and COUNT_W reserves 48 more when the folder
    /// holds any files.
    /// </summary>
    private const double TEXT_W = 13, COUNT_W = 48;
    private const double EMPTY_W = 160, EMPTY_H = 139;
    /// <summary>
    /// These are only caps: the real column count is ceil(sqrt(n)) limited by them, so 7 files at
    /// level 1 give 3 columns.
    /// </summary>
    private const int MAXCOLS_FILES_L1 = 5;
    private const int MAXCOLS_FILES_SUB = 3;
    private const int MAXCOLS_SUBS = 2;
    private const int MAXCOLS_HEADCARD = 5;
    private const double PACK_GAP = 20;
    private const double PACK_PAD = 70;
    private const int FONT_L1 = 17, FONT_L2 = 13, FONT_L3 = 12;
    /// <summary>
    /// Aspect pairs for files without a metadata size. One is picked by hash and then doubled by
    /// SIZE_SCALE.
    /// </summary>
    private static readonly (double w, double h)[] Ratios =
    {
        (64, 86), (60, 90), (72, 72), (94, 62), (80, 100), (54, 108), (100, 58)
    };

    // ── 文件尺寸（TEAM.md fileSize）──
    public static (double w, double h) FileSize(ViewNode node)
    {
        // 优先用元数据尺寸
        if (node.Width > 0 && node.Height > 0)
            return FitFileSize(node.Width, node.Height);

        // 视频默认 16:9
        if (node.Type == ViewNodeType.Video)
            return FitFileSize(1280, 720);

        // 随机比例
        var idx = (int)(HashStr(node.Id ?? node.Title ?? "x") % (uint)Ratios.Length);
        // The same Id (or Title when Id is null) always yields the same index, so an unsized file
        // keeps its shape between layouts; for example (64, 86) becomes 128 x 172.
        var rat = Ratios[idx];
        return (rat.w * SIZE_SCALE, rat.h * SIZE_SCALE);
    }

    /// <summary>
    /// Keeps orientation while scaling. For 1280 x 720 the long side is 180*1280/1024 = 225, which
    /// lies within 90..360. The short side is Math.Round(126.5), which rounds to even and gives
    /// 126. The result is (225, 126).
    /// </summary>
    private static (double, double) FitFileSize(double nw, double nh)
    {
        var natLong = Math.Max(nw, nh);
        var natShort = Math.Min(nw, nh);
        if (natLong == 0 || natShort == 0) return (FILE_LONG_MIN, FILE_LONG_MIN);
        double rendLong = Math.Round(Math.Max(FILE_LONG_MIN, Math.Min(FILE_LONG_MAX, RENDER_REF_LONG * natLong / SIZE_REF_LONG)));
        // Max(1, …) keeps a very thin image at least one pixel wide on its short side.
        double rendShort = Math.Max(1, Math.Round(rendLong * natShort / natLong));
        return (nw >= nh) ? (rendLong, rendShort) : (rendShort, rendLong);
    }

    /// <summary>
    /// Polynomial hash that multiplies the running value by 31 before adding each character code,
    /// so the result depends on character order.
    /// </summary>
    private static uint HashStr(string s)
    {
        uint h = 0;
        foreach (char c in s) h = h * 31 + c;
        return h;
    }

    // ── 树构建 ──
    public static List<TcTreeNode> BuildTreeNodes(Dictionary<string, ViewNode> nodes)
    {
        // A wrapper exists for every node before linking, so a child can attach to its parent
        // whichever of the two is enumerated first.
        var map = new Dictionary<string, TcTreeNode>();
        foreach (var n in nodes.Values)
            map[n.Id] = new TcTreeNode { Node = n };

        var roots = new List<TcTreeNode>();
        foreach (var n in nodes.Values.OrderBy(n => n.SortOrder))
        {
            var item = map[n.Id];
            // A node whose ParentId is empty or names no node in the dictionary becomes a root.
            if (!string.IsNullOrEmpty(n.ParentId) && map.TryGetValue(n.ParentId, out var parent))
                parent.Children.Add(item);
            else
                roots.Add(item);
        }
        // Sorts siblings by SortOrder at every depth, not only among the roots.
        SortChildren(roots);
        return roots;
    }

    private static void SortChildren(List<TcTreeNode> items)
    {
        items.Sort((a, b) => a.Node.SortOrder.CompareTo(b.Node.SortOrder));
        foreach (var item in items) SortChildren(item.Children);
    }

    // ── 统计后代文件总数 ──
    private static int CountFiles(TcTreeNode item) =>
        item.Children.Sum(c => c.Node.Type == ViewNodeType.Folder ? CountFiles(c) : 1);

    // ── flowRowMaxWidth（TEAM.md）──
    private static double RowMaxWidth(IReadOnlyList<double> widths, double gap, int maxCols)
    {
        // Predicts the widest row that WrapItems will produce, using the same column formula. For
        // example, widths [100,120,80,90] with gap 10 and maxCols 5 give cols = ceil(sqrt 4) = 2.
        // The rows measure 100+10+120 = 230 and 80+10+90 = 180, so the result is 230.
        int n = widths.Count;
        if (n == 0) return 0;
        int cols = Math.Max(1, Math.Min(maxCols, (int)Math.Ceiling(Math.Sqrt(n))));
        double maxW = 0;
        for (int r = 0; r < n; r += cols)
        {
            double rowW = 0;
            for (int c = r; c < Math.Min(r + cols, n); c++)
                rowW += widths[c] + gap;
            maxW = Math.Max(maxW, rowW - gap);
        }
        return maxW;
    }

    // ── 波浪行排布 wrapItems（TEAM.md）──
    private static (double usedW, double usedH) WrapItems(
        List<TcLayoutNode> items, double gap, int maxCols, bool alignEnd,
        double sx, double sy)
    {
        // Writes X and Y onto each item in the same frame as sx and sy. An empty list runs no rows
        // and returns (0, 0).
        int n = items.Count;
        int cols = Math.Max(1, Math.Min(maxCols, (int)Math.Ceiling(Math.Sqrt(n))));
        double y = sy, rowW = 0, usedH = 0;
        int rowCount = 0;
        for (int rStart = 0; rStart < n; rStart += cols)
        {
            int rEnd = Math.Min(rStart + cols, n);
            double rowH = 0;
            for (int c = rStart; c < rEnd; c++) rowH = Math.Max(rowH, items[c].H);
            double x = sx;
            double curW = 0;
            for (int c = rStart; c < rEnd; c++)
            {
                var item = items[c];
                item.X = x;
                // With alignEnd, items in a row share a bottom edge: a 100-high item in a row
                // whose tallest item is 172 is moved down by 72.
                item.Y = alignEnd ? y + rowH - item.H : y;
                x += item.W + gap;
                curW += item.W + gap;
            }
            rowW = Math.Max(rowW, curW - gap);
            y += rowH + gap;
            usedH += rowH;
            rowCount++;
        }
        // Height is the sum of row heights plus one gap between each pair of rows. The callers
        // here use only the height.
        return (rowW, usedH + gap * Math.Max(0, rowCount - 1));
    }

    // ── 文件节点叶子构建（TEAM.md fileNode）──
    private static TcLayoutNode BuildFileNode(ViewNode node)
    {
        var (w, h) = FileSize(node);
        return new TcLayoutNode
        {
            Kind = "file", W = w, H = h,
            ThumbSrc = node.Type == ViewNodeType.Video
                ? (node.ThumbnailUrl ?? "")
                : (node.ThumbnailUrl ?? node.FullUrl ?? ""),
            FileNode = node,
            ParentNodeId = string.IsNullOrEmpty(node.ParentId) ? null : node.ParentId,
        };
    }

    // ── 目录区域递归布局（TEAM.md layoutRegion 精确移植）──
    private static TcLayoutNode LayoutRegion(TcTreeNode item, int level)
    {
        // Files are split from subfolders so files always fill the top block and subfolders go
        // below, each group keeping SortOrder.
        var childFiles = item.Children.Where(c => c.Node.Type != ViewNodeType.Folder).ToList();
        var childSubs = item.Children.Where(c => c.Node.Type == ViewNodeType.Folder).ToList();
        // ParentNodeId is pointed at this folder so each file leaf names the region that contains
        // it.
        var fileItems = childFiles.Select(f => { var n = BuildFileNode(f.Node); n.ParentNodeId = item.Node.Id; return n; }).ToList();
        // Recursing first sizes the subregions, because their widths feed this region's width.
        var subRegions = childSubs.Select(f => LayoutRegion(f, level + 1)).ToList();

        var title = item.Node.Title ?? "未命名";
        var count = CountFiles(item);
        // For example, a 4-character title over files gives 4*13 + 48 = 100.
        var titleWUncapped = title.Length * TEXT_W + (count > 0 ? COUNT_W : 0);

        double innerW;
        if (fileItems.Count == 0 && subRegions.Count == 0)
        {
            innerW = Math.Max(titleWUncapped, EMPTY_W);
        }
        else
        {
            int maxColsF = (level == 1) ? MAXCOLS_FILES_L1 : MAXCOLS_FILES_SUB;
            double innerContentW = RowMaxWidth(fileItems.Select(n => n.W).ToArray(), FILE_GAP, maxColsF);
            double subContentW = RowMaxWidth(subRegions.Select(n => n.W).ToArray(), SUB_GAP, MAXCOLS_SUBS);
            // The region is as wide as the largest of the title estimate, the widest file row and
            // the widest subregion row.
            innerW = Math.Max(titleWUncapped, Math.Max(innerContentW, subContentW));
        }
        double headerW = Math.Ceiling(innerW) + REGION_PAD;

        // Levels deeper than 2 all use font size 12.
        double fs = level == 1 ? FONT_L1 : level == 2 ? FONT_L2 : FONT_L3;
        double lineH_t = Math.Round(fs * HEAD_LINE_RATIO);
        double childX = REGION_PAD_L + REGION_BORDER;
        // Children start below the header: at level 1 this is 7 + 24 + 7 = 38.
        double childY = HEAD_MB + lineH_t + HEAD_MB;

        var children = new List<TcLayoutNode>();
        double bodyH = childY;
        double usedH = 0;
        int bodyRows = 0;

        // 内层文件 flex wrap
        if (fileItems.Count > 0)
        {
            int maxCols = (level == 1) ? MAXCOLS_FILES_L1 : MAXCOLS_FILES_SUB;
            var (_, fh) = WrapItems(fileItems, FILE_GAP, maxCols, true, childX, bodyH);
            children.AddRange(fileItems);
            usedH += fh; bodyRows++;
            // Subregions start BODY_GAP below the files. The trailing gap added to bodyH never
            // reaches the height, because height comes from usedH.
            bodyH += fh + BODY_GAP;
        }

        // 子目录排布
        if (subRegions.Count > 0)
        {
            var (_, sh) = WrapItems(subRegions, SUB_GAP, MAXCOLS_SUBS, false, childX, bodyH);
            children.AddRange(subRegions);
            usedH += sh; bodyRows++;
            bodyH += sh + BODY_GAP;
        }

        // 空目录占位
        if (fileItems.Count == 0 && subRegions.Count == 0)
        {
            children.Add(new TcLayoutNode
            {
                Kind = "empty", X = childX, Y = childY,
                W = EMPTY_W, H = EMPTY_H,
            });
            usedH = EMPTY_H; bodyRows = 1;
        }

        // Adds one BODY_GAP between the file block and the subfolder block, matching the gap that
        // bodyH inserted.
        if (bodyRows > 1) usedH += BODY_GAP * (bodyRows - 1);

        // An empty level-1 folder is 7 + 24 + 7 + 139 + 8 + 1 = 186 high.
        double totalH = HEAD_MB + lineH_t + HEAD_MB + usedH + REGION_PAD_B + REGION_BORDER;

        var region = new TcLayoutNode
        {
            Kind = "region", W = headerW, H = totalH,
            NodeId = item.Node.Id,
            ParentNodeId = string.IsNullOrEmpty(item.Node.ParentId) ? null : item.Node.ParentId,
            Level = level, Title = title, Count = count,
        };
        // Children keep X and Y relative to this region's top-left corner.
        foreach (var c in children) region.Children.Add(c);
        return region;
    }

    // ── buildHeadCard（TEAM.md 首行卡片）──
    private static TcLayoutNode BuildHeadCard(string name, List<TcTreeNode> looseFiles, int count)
    {
        // These files keep their own ParentId, which becomes null when it is empty.
        var fileNodes = looseFiles.Select(f => BuildFileNode(f.Node)).ToList();
        double innerW = fileNodes.Count > 0
            ? Math.Ceiling(RowMaxWidth(fileNodes.Select(n => n.W).ToArray(), FILE_GAP, MAXCOLS_HEADCARD))
            : Math.Ceiling(name.Length * TEXT_W + (count > 0 ? COUNT_W : 0));
        double headerW = innerW + REGION_PAD;

        // The head card always uses the level-1 font, whatever its contents.
        double lineH_t = Math.Round(FONT_L1 * HEAD_LINE_RATIO);
        double childX = REGION_PAD_L + REGION_BORDER;
        double childY = HEAD_MB + lineH_t + HEAD_MB;

        double bodyH = childY, usedH = 0;
        if (fileNodes.Count > 0)
            usedH = WrapItems(fileNodes, FILE_GAP, MAXCOLS_HEADCARD, true, childX, bodyH).usedH;

        double totalH = HEAD_MB + lineH_t + HEAD_MB + usedH + REGION_PAD_B + REGION_BORDER;

        // Has no NodeId, so it stands for no single ViewNode.
        var card = new TcLayoutNode
        {
            Kind = "region", W = headerW, H = totalH,
            Level = 1, Title = name, Count = count, IsCard = true,
        };
        foreach (var n in fileNodes) card.Children.Add(n);
        return card;
    }

    // ── 构建顶层卡片 ──
    public static List<TcLayoutNode> BuildCards(List<TcTreeNode> roots, string viewName)
    {
        var cards = new List<TcLayoutNode>();

        var looseFiles = roots.Where(r => r.Node.Type != ViewNodeType.Folder).ToList();
        var folders    = roots.Where(r => r.Node.Type == ViewNodeType.Folder).ToList();

        // 首行
        if (looseFiles.Count > 0)
        {
            // There is at most one head card, and it comes first, so PackCards centres it on the
            // origin.
            cards.Add(BuildHeadCard(
                viewName.Length > 0 ? viewName : "团队空间",
                looseFiles, looseFiles.Count));
        }

        // 各目录卡片
        foreach (var folder in folders)
        {
            // Every root folder is laid out at level 1 and flagged as a card.
            var card = LayoutRegion(folder, 1);
            card.IsCard = true;
            cards.Add(card);
        }

        return cards;
    }

    // ── 散点式打包（TEAM.md packCards 贪心算法）──
    public static (double totalW, double totalH) PackCards(List<TcLayoutNode> cards)
    {
        // An empty list still reports a non-zero canvas size.
        if (cards.Count == 0) return (1, 1);

        var placed = new List<(double x, double y, double w, double h, TcLayoutNode m)>();

        // Boxes are inflated by PACK_GAP with strict comparisons, so a spacing of exactly 20
        // counts as free.
        bool Hit(double x, double y, double w, double h)
        {
            foreach (var p in placed)
                if (x < p.x + p.w + PACK_GAP && x + w + PACK_GAP > p.x
                 && y < p.y + p.h + PACK_GAP && y + h + PACK_GAP > p.y) return true;
            return false;
        }

        foreach (var m in cards)
        {
            double w = m.W, h = m.H;
            if (placed.Count == 0)
            {
                // The first card is centred on (0, 0), the point every later candidate is measured
                // from.
                placed.Add((-w / 2, -h / 2, w, h, m));
                continue;
            }

            // 候选位置：各卡片四角外侧
            var cand = new List<(double x, double y)>();
            foreach (var p in placed)
            {
                // Each placed card offers eight spots 20 away. Left and right spots align to its
                // top or bottom edge; above and below spots align to its left or right edge.
                cand.Add((p.x + p.w + PACK_GAP, p.y));
                cand.Add((p.x + p.w + PACK_GAP, p.y + p.h - h));
                cand.Add((p.x - w - PACK_GAP,  p.y));
                cand.Add((p.x - w - PACK_GAP,  p.y + p.h - h));
                cand.Add((p.x, p.y + p.h + PACK_GAP));
                cand.Add((p.x + p.w - w, p.y + p.h + PACK_GAP));
                cand.Add((p.x, p.y - h - PACK_GAP));
                cand.Add((p.x + p.w - w, p.y - h - PACK_GAP));
            }

            // Keeps the free candidate whose centre has the smallest squared distance to the
            // origin. Because the comparison is strict, the earlier candidate wins a tie.
            double bx = 0, by = 0, bd = double.MaxValue;
            foreach (var (x, y) in cand)
            {
                if (Hit(x, y, w, h)) continue;
                double cx = x + w / 2, cy = y + h / 2;
                double d = cx * cx + cy * cy;
                if (d < bd) { bd = d; bx = x; by = y; }
            }
            placed.Add((bx, by, w, h, m));
        }

        // 归一化边界
        double minX = placed.Min(p => p.x);
        // Shifts all cards so the leftmost and topmost edges land at PACK_PAD (70).
        double minY = placed.Min(p => p.y);
        double maxX = 0, maxY = 0;
        foreach (var p in placed)
        {
            double nx = p.x - minX + PACK_PAD;
            double ny = p.y - minY + PACK_PAD;
            p.m.X = nx; p.m.Y = ny;
            if (nx + p.w > maxX) maxX = nx + p.w;
            if (ny + p.h > maxY) maxY = ny + p.h;
        }

        // 计算绝对坐标
        foreach (var m in cards)
            Accumulate(m, 0, 0);

        // Padding appears on all sides. A single 200 x 100 card goes to (-100, -50), normalizes to
        // (70, 70), and the canvas is (340, 240).
        return (maxX + PACK_PAD, maxY + PACK_PAD);
    }

    /// <summary>
    /// Absolute position is the parent's absolute position plus the node's own offset. Cards pass
    /// (0, 0), so their Abs values equal X and Y.
    /// </summary>
    private static void Accumulate(TcLayoutNode node, double px, double py)
    {
        node.AbsX = px + node.X;
        node.AbsY = py + node.Y;
        foreach (var child in node.Children)
            Accumulate(child, node.AbsX, node.AbsY);
    }
}
