/*
 * Frames messages with a 4-byte little-endian length header followed by the payload, over a pipe
 * named after the current user's SID. The sync and async readers decode the same header. They
 * return null alike for end of stream, a zero or over-limit length, I/O or disposal errors and, in
 * the async case, cancellation, so callers treat every failure as a disconnect. The writer reports
 * the same condition by returning false.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;

namespace AIAssistantClient.Services;

/// <summary>
/// 浏览器桥接协议：管道名与长度前缀分帧。
/// </summary>
internal static class BrowserBridgeProtocol
{
    public const string HostName = "cn.syneren.browser_bridge";

    /// <summary>单帧载荷上限，单位：字节。读到 0 或超过此界的长度视作断线。</summary>
    public const int MaxFrameBytes = 2097152;

    /// <summary>管道名：HostName + "." + 当前用户 SID。</summary>
    public static string PipeName()
    {
        // User can be null, and the ?. turns that into a null SID, which the next line rejects.
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        if (string.IsNullOrEmpty(sid)) throw new InvalidOperationException("取不到当前用户 SID，拒绝建一条全机可见的管道");
        return HostName + "." + sid;
    }

    /// <summary>读一帧。连接断了 / 对端发的是 0 或超上限的长度 → 返回 null（契约：线没了是断线语义）。</summary>
    public static byte[]? ReadFrame(Stream s)
    {
        var hdr = ReadExactly(s, 4);
        if (hdr is null) return null;
        // hdr[3] is widened to uint before shifting so the top byte cannot make the value
        // negative; bytes 10 01 00 00 decode to 0x0110 = 272.
        uint len = (uint)(hdr[0] | hdr[1] << 8 | hdr[2] << 16) | ((uint)hdr[3] << 24);
        // Checking the length before allocating keeps a bad header from forcing a huge buffer, and
        // it keeps the (int) cast in range.
        if (len == 0 || len > MaxFrameBytes) return null;
        return ReadExactly(s, (int)len);
    }

    private static byte[]? ReadExactly(Stream s, int count)
    {
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            int k;
            try { k = s.Read(buf, got, count - got); }
            // 管道端异常关了（IOException）和流已释放（ObjectDisposedException）
            // 都归到"线没了"这条路径，返回 null。
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            // Read may return fewer bytes than asked for, so the loop keeps going until count
            // bytes arrive; zero means the peer closed.
            if (k <= 0) return null;
            got += k;
        }
        return buf;
    }

    /// <summary>异步读一帧，CancellationToken 贯穿每次物理读取。连接断了 / 对端发的是 0 或超上限的长度 / 取消 → 返回 null（契约：线没了是断线语义）。</summary>
    public static async Task<byte[]?> ReadFrameAsync(Stream s, CancellationToken ct)
    {
        var hdr = await ReadExactlyAsync(s, 4, ct).ConfigureAwait(false);
        if (hdr is null) return null;
        uint len = (uint)(hdr[0] | hdr[1] << 8 | hdr[2] << 16) | ((uint)hdr[3] << 24);
        if (len == 0 || len > MaxFrameBytes) return null;
        return await ReadExactlyAsync(s, (int)len, ct).ConfigureAwait(false);
    }

    /// <summary>异步读满 count 字节（内部凑数循环）。</summary>
    private static async Task<byte[]?> ReadExactlyAsync(Stream s, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            int k;
            try { k = await s.ReadAsync(buf.AsMemory(got, count - got), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return null; }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            if (k <= 0) return null;
            got += k;
        }
        return buf;
    }

    /// <summary>写一帧：小端 u32 长度 + 载荷。</summary>
    /// <remarks>
    /// 返回值说明"发出去了没有"：写不进去（对端断了 / 流已释放）→ 返回 false，调用方据此结束转发。
    /// </remarks>
    public static bool WriteFrame(Stream s, byte[] payload)
    {
        try
        {
            var hdr = new byte[4];
            uint n = (uint)payload.Length;
            // A length of 300 is written as 2C 01 00 00.
            hdr[0] = (byte)(n & 0xFF); hdr[1] = (byte)(n >> 8 & 0xFF); hdr[2] = (byte)(n >> 16 & 0xFF); hdr[3] = (byte)(n >> 24);
            s.Write(hdr, 0, 4);
            s.Write(payload, 0, payload.Length);
            // Flushing pushes the whole frame out before returning, so the peer is not left
            // waiting on buffered bytes.
            s.Flush();
            return true;
        }
        catch (IOException) { return false; }
        catch (ObjectDisposedException) { return false; }
    }
}
