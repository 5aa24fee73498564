extern alias host;
using System.Text;
using System.Text.Json;
using host::AIAssistantClient.Services;
using Xunit;
using ChunkAssembler = host::ChunkAssembler;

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

    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0, 1 })]            // zero length
    [InlineData(new byte[] { 1, 0, 0x20, 0, 1 })]         // 2 MiB + 1
    [InlineData(new byte[] { 5, 0, 0, 0, 1, 2 })]         // cut off after 2 of 5 bytes
    [InlineData(new byte[] { 5, 0 })]                     // cut off inside the prefix
    public void Bad_or_cut_off_frame_reads_as_disconnect(byte[] wire)
    {
        Assert.Null(BrowserBridgeProtocol.ReadFrame(new MemoryStream(wire)));
    }

    private static JsonElement Chunk(int seq, int total, string payload, string id = "r1") =>
        JsonSerializer.Deserialize<JsonElement>(
            $"{{\"type\":\"result_chunk\",\"request_id\":\"{id}\",\"seq\":{seq},\"total\":{total},\"payload\":\"{payload}\"}}");

    [Fact]
    public void Chunks_out_of_order_join_with_the_first_chunks_total()
    {
        var asm = new ChunkAssembler();
        Assert.Null(asm.Feed(Chunk(2, 3, "c")));
        Assert.Null(asm.Feed(Chunk(0, 9, "a")));   // later total ignored
        Assert.Equal("abc", Encoding.UTF8.GetString(asm.Feed(Chunk(1, 3, "b"))!));
    }

    [Fact]
    public void A_seq_past_the_first_chunks_total_is_dropped_and_the_set_still_completes()
    {
        var asm = new ChunkAssembler();
        Assert.Null(asm.Feed(Chunk(0, 2, "a")));
        Assert.Null(asm.Feed(Chunk(3, 5, "x")));
        Assert.Equal("ab", Encoding.UTF8.GetString(asm.Feed(Chunk(1, 2, "b"))!));
    }

    [Fact]
    public void Repeated_seq_overwrites_and_does_not_count()
    {
        var asm = new ChunkAssembler();
        Assert.Null(asm.Feed(Chunk(0, 2, "x")));
        Assert.Null(asm.Feed(Chunk(0, 2, "a")));
        Assert.Equal("ab", Encoding.UTF8.GetString(asm.Feed(Chunk(1, 2, "b"))!));
    }

    [Theory]
    [InlineData("{\"request_id\":1,\"seq\":0,\"total\":1,\"payload\":\"a\"}")]
    [InlineData("{\"request_id\":\"r1\",\"seq\":\"0\",\"total\":1,\"payload\":\"a\"}")]
    [InlineData("{\"request_id\":\"r1\",\"seq\":0,\"total\":0,\"payload\":\"a\"}")]
    [InlineData("{\"request_id\":\"r1\",\"seq\":1,\"total\":1,\"payload\":\"a\"}")]
    [InlineData("{\"request_id\":\"r1\",\"seq\":0,\"total\":1}")]
    public void Malformed_chunk_is_dropped(string json)
    {
        var asm = new ChunkAssembler();
        Assert.Null(asm.Feed(JsonSerializer.Deserialize<JsonElement>(json)));
        Assert.Equal("z", Encoding.UTF8.GetString(asm.Feed(Chunk(0, 1, "z"))!));
    }
}
