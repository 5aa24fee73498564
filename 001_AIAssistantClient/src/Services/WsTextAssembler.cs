using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// Accumulates WebSocket text fragments into a complete UTF-8 message.
/// A WS frame can be split mid-character; decoding each fragment on its own breaks any split
/// multi-byte char (e.g. a CJK char cut off between frames). The shared Decoder
/// instead buffers <=3 trailing incomplete bytes across Append calls, so joins are lossless.
/// </summary>
public sealed class WsTextAssembler
{
    /// <summary>
    /// throwOnInvalidBytes makes malformed input raise an exception instead of being silently
    /// replaced with U+FFFD.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    private readonly Decoder _decoder = StrictUtf8.GetDecoder();
    private readonly StringBuilder _sb = new();

    public void Append(byte[] buffer, int count, bool endOfMessage)
    {
        if (count < 0) count = 0;
        // The decoder may emit a character built from bytes carried over from the previous call,
        // so the output can exceed count; the extra 4 slots cover that.
        var chars = new char[count + 4]; // room for a carried-in decoder remainder
        // Passing endOfMessage as flush makes the decoder give up held bytes at message end; with
        // the strict encoding, an incomplete trailing sequence then throws.
        var n = _decoder.GetChars(buffer, 0, count, chars, 0, endOfMessage);
        _sb.Append(chars, 0, n);
    }

    /// <summary>Returns the assembled text and resets for the next message.</summary>
    public string Take()
    {
        var text = _sb.ToString();
        Reset();
        return text;
    }

    public void Reset()
    {
        _sb.Clear();
        // Drops any bytes the decoder holds, so a half-received character cannot leak into the
        // next message.
        _decoder.Reset();
    }
}
