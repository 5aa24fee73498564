using System.Text.Json;
using AIAssistantClient.Models;
using AIAssistantClient.Views;
using Xunit;

namespace AIAssistant.Tests;

public class ChatViewTests
{
    [Fact]
    public void Action_card_keeps_usable_buttons_and_counts_its_ttl_from_arrival()
    {
        using var doc = JsonDocument.Parse("""
            {"source":"mail","title":"发送邮件","message":"确认发送？","ttl_seconds":30,
             "actions":[{"label":"确认","kind":"confirm","handle_id":"h1","remember":true},
                        {"label":"","kind":"reject"},
                        "junk",
                        {"label":"取消","kind":"reject","style":"danger"}]}
            """);
        var card = ActionCardData.FromJson(doc.RootElement)!;

        Assert.Equal(new[] { "确认", "取消" }, card.Actions.Select(a => a.Label));
        Assert.True(card.Actions[0].Remember);
        Assert.Equal("default", card.Actions[0].Style);
        Assert.Equal("danger", card.Actions[1].Style);
        Assert.Equal("bar", card.Layout);
        Assert.Equal("h1", card.ConfirmHandleId);
        Assert.Equal(30, card.RemainingSeconds(card.ReceivedAt));
        Assert.False(card.IsExpired(card.ReceivedAt.AddSeconds(29)));
        Assert.True(card.IsExpired(card.ReceivedAt.AddSeconds(29.5)));   // 余秒向下取整，0 即过期

        // 没有可用按钮就不成卡；轮询状态只有 resolved 算已处理
        using var empty = JsonDocument.Parse("""{"title":"x","actions":[{"label":"ok"}]}""");
        Assert.Null(ActionCardData.FromJson(empty.RootElement));
        Assert.Equal(ConfirmCardState.Resolved, ConfirmCardStateParser.Parse("resolved"));
        Assert.Equal(ConfirmCardState.Live, ConfirmCardStateParser.Parse("expired"));
    }

    [Fact]
    public void Rail_ticks_are_hit_where_they_are_drawn_and_swell_near_the_pointer()
    {
        const double height = 224;
        // 10 条 → 每条 20px，整体居中；有更早消息时让出顶部 12px
        Assert.Equal(20, ChatRailGeometry.Band(10, height));
        for (var i = 0; i < 10; i++)
            Assert.Equal(i, ChatRailGeometry.HitIndex(ChatRailGeometry.Center(i, 10, height, true), 10, height, true));
        Assert.Equal(-1, ChatRailGeometry.HitIndex(2, 10, height, true));
        // 太多条时夹到最小带宽，从 Inset 开始排
        Assert.Equal(ChatRailGeometry.MinBand, ChatRailGeometry.Band(100, height));
        Assert.Equal(ChatRailGeometry.Inset + 2, ChatRailGeometry.Center(0, 100, height, false));

        Assert.Equal(ChatRailGeometry.MaxW, ChatRailGeometry.WidthAt(50, 50));
        Assert.Equal(9.75, ChatRailGeometry.WidthAt(76, 50));
        Assert.Equal(ChatRailGeometry.BaseW, ChatRailGeometry.WidthAt(null, 50));
        Assert.True(ChatRailGeometry.IsFocused(ChatRailGeometry.WidthAt(55, 50)));
        Assert.False(ChatRailGeometry.IsFocused(9.75));

        Assert.Equal("第二行", ChatRailGeometry.Preview("\n  \n第二行\n第三行", false));
        Assert.Equal("（图片）", ChatRailGeometry.Preview("", true));
        Assert.Equal(ChatRailGeometry.PreviewMaxChars + 1, ChatRailGeometry.Preview(new string('a', 300), false).Length);
        Assert.Equal(0, ChatRailGeometry.CardTop(10, 80, 400));
        Assert.Equal(320, ChatRailGeometry.CardTop(390, 80, 400));
    }
}
