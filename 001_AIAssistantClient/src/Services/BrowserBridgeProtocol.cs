/*
 * Frames byte payloads for the browser bridge's named-pipe link as a 4-byte little-endian length
 * followed by the payload, with blocking and async readers and a blocking writer. Readers take
 * exactly four header bytes, decode the length, reject zero or anything above MaxFrameBytes, then
 * read exactly that many payload bytes. Every failure, whether end of stream, I/O error, disposal,
 * cancellation or a bad length, comes back as null from the readers or false from the writer,
 * never as an exception. The pipe name carries the current user's SID so each Windows user gets a
 * separate pipe.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 浏览器桥的帧协议：4 字节小端长度前缀 + 负载。
    /// </summary>
    internal static class BrowserBridgeProtocol
    {
        public const string HostName = "cn.syneren.browser_bridge";

        /// <summary>
        /// Caps a frame at 2 MiB and is checked before the payload buffer is allocated, so a
        /// corrupt header cannot trigger a huge allocation.
        /// </summary>
        public const int MaxFrameBytes = 2097152;

        /// <summary>管道名带上当前用户 SID，只让本用户可见。</summary>
        public static string PipeName()
        {
            string? sid = WindowsIdentity.GetCurrent().User?.Value;
            // Throwing here means no pipe is created at all when the SID cannot be read.
            if (string.IsNullOrEmpty(sid))
                throw new InvalidOperationException("取不到当前用户 SID，拒绝建一条全机可见的管道");
            return "cn.syneren.browser_bridge." + sid;
        }

        public static byte[]? ReadFrame(Stream s)
        {
            byte[]? header = ReadExactly(s, 4);
            if (header == null)
                return null;

            uint length = DecodeLength(header);
            // A header of 10 00 00 00 decodes to 16 and is accepted; 00 00 00 00 or any value
            // above the cap ends the read with null.
            if (length == 0u || length > MaxFrameBytes)
                return null;

            return ReadExactly(s, (int)length);
        }

        private static byte[]? ReadExactly(Stream s, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
            // buffer is full.
            while (read < count)
            {
                int n;
                try
                {
                    n = s.Read(buffer, read, count - read);
                }
                catch (IOException)
                {
                    return null;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }

                // Zero means the peer closed the stream mid-frame; the partial data is dropped.
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public static async Task<byte[]?> ReadFrameAsync(Stream s, CancellationToken ct)
        {
            byte[]? header = await ReadExactlyAsync(s, 4, ct).ConfigureAwait(false);
            if (header == null)
                return null;

            uint length = DecodeLength(header);
            if (length == 0u || length > MaxFrameBytes)
                return null;

            return await ReadExactlyAsync(s, (int)length, ct).ConfigureAwait(false);
        }

        private static async Task<byte[]?> ReadExactlyAsync(Stream s, int count, CancellationToken ct)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n;
                try
                {
                    n = await s.ReadAsync(buffer.AsMemory(read, count - read), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (IOException)
                {
                    return null;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }

                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public static bool WriteFrame(Stream s, byte[] payload)
        {
            try
            {
                var header = new byte[4];
                uint length = (uint)payload.Length;
                // The length is split low byte first: a 300-byte payload (0x12C) gives the header
                // 2C 01 00 00.
                header[0] = (byte)(length & 0xFF);
                header[1] = (byte)((length >> 8) & 0xFF);
                header[2] = (byte)((length >> 16) & 0xFF);
                header[3] = (byte)((length >> 24) & 0xFF);

                s.Write(header, 0, 4);
                s.Write(payload, 0, payload.Length);
                // Flushing pushes the frame out right away so the reader is not left waiting on a
                // buffered header.
                s.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Shifts bind tighter than the ORs, so each byte is moved into its slot before being
        /// combined, the inverse of the split in WriteFrame.
        /// </summary>
        private static uint DecodeLength(byte[] header) =>
            header[0] | (uint)header[1] << 8 | (uint)header[2] << 16 | (uint)header[3] << 24;
    }
}
