using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class ModelsTests
{
    [Fact]
    public void Team_canvas_lays_folder_files_inside_their_card_and_loose_files_in_a_head_card()
    {
        var nodes = new Dictionary<string, ViewNode>
        {
            ["f"] = new() { Id = "f", Type = ViewNodeType.Folder, Title = "素材", SortOrder = 1 },
            ["a"] = new() { Id = "a", ParentId = "f", Type = ViewNodeType.Image, Width = 1920, Height = 1080 },
            ["b"] = new() { Id = "b", Type = ViewNodeType.Image, Width = 512, Height = 512 },
        };

        // Loose file b goes into a head card titled 团队空间. Folder f gets its own card holding a.
        var cards = TeamCanvasLayout.BuildCards(TeamCanvasLayout.BuildTreeNodes(nodes), "");
        var (w, h) = TeamCanvasLayout.PackCards(cards);

        Assert.Equal(2, cards.Count);
        Assert.Equal("团队空间", cards[0].Title);
        var folder = cards[1];
        Assert.True(folder.IsCard);
        Assert.Equal(("f", 1), (folder.NodeId, folder.Count));
        var file = Assert.Single(folder.Children);
        // The 1920×1080 image keeps its ratio at width 338: 338 × 1080 / 1920 ≈ 190.1, shown as
        // 190.
        Assert.Equal(("file", "f", 338.0, 190.0), (file.Kind, file.ParentNodeId, file.W, file.H));
        Assert.Equal(folder.AbsX + file.X, file.AbsX);
        Assert.Equal(folder.AbsY + file.Y, file.AbsY);
        Assert.True(cards.All(c => c.AbsX >= 70 && c.AbsX + c.W <= w && c.AbsY + c.H <= h));
    }

    [Fact]
    public void Design_deep_link_parses_into_a_nav_target_and_a_link_without_destination_gives_none()
    {
        Assert.True(DeepLinkService.TryParseDesignWeb(
            "swork://designWeb?capability=tryon&taskId=t%201&resultIndex=2&page=&id=x", out var t));
        Assert.Equal(new DesignNavTarget(Capability: "tryon", TaskId: "t 1", ResultIndex: 2, Id: "x"), t);

        // A designWeb link without a capability still parses but gives no target. Another host
        // fails to parse.
        Assert.True(DeepLinkService.TryParseDesignWeb("swork://designWeb?id=x&resultIndex=1", out var none));
        Assert.Null(none);
        Assert.False(DeepLinkService.TryParseDesignWeb("swork://chat?text=a", out _));
    }
}
