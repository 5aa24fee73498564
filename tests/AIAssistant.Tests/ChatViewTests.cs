using System.Text.Json;
using AIAssistantClient.Models;
using AIAssistantClient.Views;
using Xunit;

namespace AIAssistant.Tests;

public class ChatViewTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("chatview").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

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

        // The empty-label action and the non-object "junk" entry are dropped. The remaining
        // actions keep their order.
        Assert.Equal(new[] { "确认", "取消" }, card.Actions.Select(a => a.Label));
        Assert.True(card.Actions[0].Remember);
        // Style falls back to "default" when an action gives none.
        Assert.Equal("default", card.Actions[0].Style);
        Assert.Equal("danger", card.Actions[1].Style);
        // The card sends no layout, so Layout is "bar".
        Assert.Equal("bar", card.Layout);
        // ConfirmHandleId comes from the action whose kind is "confirm".
        Assert.Equal("h1", card.ConfirmHandleId);
        Assert.Equal(30, card.RemainingSeconds(card.ReceivedAt));
        Assert.False(card.IsExpired(card.ReceivedAt.AddSeconds(29)));
        // At 29 s one second is left. At 29.5 s the remaining 0.5 floors to 0, which counts as
        // expired.
        Assert.True(card.IsExpired(card.ReceivedAt.AddSeconds(29.5)));   // 余秒向下取整，0 即过期

        // 没有可用按钮就不成卡；轮询状态只有 resolved 算已处理
        using var empty = JsonDocument.Parse("""{"title":"x","actions":[{"label":"ok"}]}""");
        // An action with only a label is not usable, so a card whose only action is like that
        // yields null.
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
        // y = 2 lies above the first band, in the reserved top strip, so it hits nothing.
        Assert.Equal(-1, ChatRailGeometry.HitIndex(2, 10, height, true));
        // 太多条时夹到最小带宽，从 Inset 开始排
        Assert.Equal(ChatRailGeometry.MinBand, ChatRailGeometry.Band(100, height));
        // 100 ticks don't fit at a centred layout, so they start at Inset instead.
        Assert.Equal(ChatRailGeometry.Inset + 2, ChatRailGeometry.Center(0, 100, height, false));

        Assert.Equal(ChatRailGeometry.MaxW, ChatRailGeometry.WidthAt(50, 50));
        // The pointer is 26 px from the tick, so the width is 9.75, between BaseW and MaxW and
        // below the focus threshold (284).
        Assert.Equal(9.75, ChatRailGeometry.WidthAt(76, 50));
        Assert.Equal(ChatRailGeometry.BaseW, ChatRailGeometry.WidthAt(null, 50));
        Assert.True(ChatRailGeometry.IsFocused(ChatRailGeometry.WidthAt(55, 50)));
        Assert.False(ChatRailGeometry.IsFocused(9.75));

        // Blank and whitespace-only lines are skipped; the first line with text wins.
        Assert.Equal("第二行", ChatRailGeometry.Preview("\n  \n第二行\n第三行", false));
        Assert.Equal("（图片）", ChatRailGeometry.Preview("", true));
        // Text longer than PreviewMaxChars is cut to that length plus one extra character.
        Assert.Equal(ChatRailGeometry.PreviewMaxChars + 1, ChatRailGeometry.Preview(new string('a', 300), false).Length);
        Assert.Equal(0, ChatRailGeometry.CardTop(10, 80, 400));
        // The card top is clamped to the range 0 to 400 − 80 = 320.
        Assert.Equal(320, ChatRailGeometry.CardTop(390, 80, 400));
    }

    [Fact]
    public void Tool_steps_and_thinking_between_them_fold_into_one_log_and_only_the_trailing_log_is_live()
    {
        ThinkingStep Tool(string name) => new() { Type = ThinkingStepType.ToolCall, ToolName = name, Status = ThinkingStepStatus.Completed };
        var blocks = new List<ContentBlock>
        {
            new() { Type = ContentBlockType.Thinking, Text = "先查一下" },
            new() { Type = ContentBlockType.Tool, ToolStep = Tool("read_file") },
            new() { Type = ContentBlockType.Thinking, Text = "   " },
            new() { Type = ContentBlockType.Text, Text = "结论" },
            new() { Type = ContentBlockType.Tool, ToolStep = Tool("write_file") },
        };
        // One view model per block at the same index. Group hands back a text block's own view
        // model (313).
        var rendered = blocks.Select(b => new ContentBlockVm(b)).ToList();

        var grouped = ChatActivityGrouping.Group(blocks, rendered, isStreaming: true);

        // 5 blocks become 3 entries: thinking + tool track, text, trailing tool track. The
        // whitespace-only thinking block counts for nothing.
        Assert.Equal(3, grouped.Count);
        Assert.True(grouped[0].IsTrack);
        Assert.Equal(2, grouped[0].Track!.Items.Count);     // 思考片段 + 工具；空白片段不算
        Assert.False(grouped[0].Track!.IsLive);             // 被正文截断的组已结束
        Assert.Same(rendered[3], grouped[1]);
        Assert.True(grouped[2].Track!.IsLive);
        Assert.False(ChatActivityGrouping.Group(blocks, rendered, isStreaming: false)[2].Track!.IsLive);
    }

    [Fact]
    public async Task Input_assist_posts_the_draft_and_reads_missing_and_filled_fields()
    {
        var port = ChatServiceTests.FreePort();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var cfg = new AIAssistantClient.Services.ConfigManager(_dir);
        cfg.Set("api_base_url", $"http://127.0.0.1:{port}/");
        cfg.TenantCode = "t1";
        var conv = new AIAssistantClient.Services.ConversationService(cfg, new AIAssistantClient.Services.CredentialManager(), null!, new AppState(), null!);

        string? body = null, action = null;
        // One reply per request. The whitespace call at 364 sends nothing, so the loop ends after
        // two.
        var replies = new Queue<string>(new[]
        {
            """{"code":0,"data":{"intent":"报销","question":"还差金额","missing_fields":[{"name":"金额","label":""},{}],"filled_fields":[{"name":"reason","label":"事由","value":"出差"}],"panel":{"skill":"exp","prefilled":{"amount":300,"x":true}}}}""",
            """{"code":1001,"data":{}}""",
        });
        var server = Task.Run(async () =>
        {
            while (replies.Count > 0)
            {
                var ctx = await listener.GetContextAsync();
                action = ctx.Request.QueryString["action"];
                // action and body keep only the latest request; the first call's values are
                // asserted before the second call.
                body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var bytes = System.Text.Encoding.UTF8.GetBytes(replies.Dequeue());
                await ctx.Response.OutputStream.WriteAsync(bytes);
                // Closing the response ends it, so the client's read completes.
                ctx.Response.Close();
            }
        });

        var r = await conv.RequestInputAssistAsync("帮我报销", "s1");

        Assert.Equal("native_input_assist", action);
        using (var sent = JsonDocument.Parse(body!))
        {
            Assert.Equal("帮我报销", sent.RootElement.GetProperty("text").GetString());
            Assert.Equal("s1", sent.RootElement.GetProperty("session_id").GetString());
            Assert.Equal("t1", sent.RootElement.GetProperty("tenant_code").GetString());
            Assert.Equal("param_panel", sent.RootElement.GetProperty("client_caps")[0].GetString());
        }
        Assert.Equal(new MissingField("金额", "金额"), Assert.Single(r!.MissingFields));   // 空 label 回退到 name，空项丢弃
        Assert.Equal(new FilledField("reason", "事由", "出差"), Assert.Single(r.FilledFields));
        // Only the number survives from prefilled, as the string "300"; the boolean entry "x" is
        // dropped.
        Assert.Equal("300", Assert.Single(r.Panel!.Prefilled).Value);

        Assert.Null(await conv.RequestInputAssistAsync("帮我报销"));   // 业务码非 0
        Assert.Null(await conv.RequestInputAssistAsync("  "));        // 空白不发请求
        // Also surfaces any exception thrown by the listener loop.
        await server;
    }
}
