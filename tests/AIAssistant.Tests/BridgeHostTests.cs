extern alias host;
using host::AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class BridgeHostTests
{
    [Fact]
    public void Frame_round_trips_with_its_length_prefix()
    {
        var ms = new MemoryStream();
        Assert.True(BrowserBridgeProtocol.WriteFrame(ms, "{\"a\":1}"u8.ToArray()));
        Assert.Equal(new byte[] { 7, 0, 0, 0 }, ms.ToArray()[..4]);
        ms.Position = 0;
        Assert.Equal("{\"a\":1}"u8.ToArray(), BrowserBridgeProtocol.ReadFrame(ms));
    }
}
