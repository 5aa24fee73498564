using AIAssistantClient.Models;
using AIAssistantClient.Views;
using Xunit;

namespace AIAssistant.Tests;

public class ViewModelsTests
{
    private static ContentBlock Tool(string name, ThinkingStepStatus status) => new()
    {
        Type = ContentBlockType.Tool,
        ToolStep = new ThinkingStep { Type = ThinkingStepType.ToolCall, ToolName = name, Status = status },
    };

    private static ContentBlock Block(ContentBlockType type, string text) => new() { Type = type, Text = text };

    [Fact]
    public void Streaming_reply_groups_tool_steps_and_thinking_into_tracks_split_by_text_and_only_the_tail_is_live()
    {
        var msg = new ChatMessage
        {
            Role = MessageRole.Assistant,
            IsStreaming = true,
            ContentBlocks =
            {
                Block(ContentBlockType.Thinking, "先看看文件"),
                Tool("read_file", ThinkingStepStatus.Completed),
                Block(ContentBlockType.Text, "结果如下"),
                Block(ContentBlockType.Thinking, "  "),
                Tool("write_file", ThinkingStepStatus.Running),
            },
        };

        var blocks = new MessageVm(msg).RenderBlocks;

        Assert.Equal(3, blocks.Count);
        var first = blocks[0].Track!;
        Assert.Equal(2, first.Items.Count);          // 思考片段 + 工具
        Assert.Single(first.Steps);                  // 计数只算工具
        Assert.False(first.IsLive);                  // 被正文截断的组已结束
        Assert.True(blocks[1].IsText);
        Assert.Equal("结果如下", blocks[1].Text);
        var tail = blocks[2].Track!;
        Assert.Single(tail.Items);                   // 空白思考不入组
        Assert.True(tail.IsLive);
    }

    [Fact]
    public void Finished_reply_shows_a_tool_left_running_as_failed_without_touching_the_stored_step()
    {
        var running = Tool("shell", ThinkingStepStatus.Running);
        var msg = new ChatMessage { Role = MessageRole.Assistant, IsStreaming = false, ContentBlocks = { running } };

        var track = Assert.Single(new MessageVm(msg).RenderBlocks).Track!;

        Assert.False(track.IsLive);
        Assert.Equal(1, track.FailedCount);
        Assert.True(track.Steps[0].IsFailed);
        Assert.Equal(ThinkingStepStatus.Running, running.ToolStep!.Status);
    }
}
