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

    [Fact]
    public void Finished_reply_shows_a_tool_left_running_as_failed_without_touching_the_stored_step()
    {
        var running = Tool("shell", ThinkingStepStatus.Running);
        var msg = new ChatMessage { Role = MessageRole.Assistant, IsStreaming = false, ContentBlocks = { running } };

        // A step left Running in a finished reply is shown as failed on the view model's side,
        // while the stored block keeps Running.
        var track = Assert.Single(new MessageVm(msg).RenderBlocks).Track!;

        Assert.False(track.IsLive);
        Assert.Equal(1, track.FailedCount);
        Assert.True(track.Steps[0].IsFailed);
        Assert.Equal(ThinkingStepStatus.Running, running.ToolStep!.Status);
    }
}
