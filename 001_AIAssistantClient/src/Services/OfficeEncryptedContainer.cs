using System.IO;
namespace AIAssistantClient.Services;

/// <summary>OLE/CFB 加密容器按 OpenXML Agile 容器的只读格式：FAT、mini FAT、迷你流和目录链都必须能闭合。</summary>
internal static class OfficeEncryptedContainer
{
    /// <summary>
    /// Only the CFB magic is checked; anything further is validated while the chains are read.
    /// </summary>
    internal static bool HasSignature(byte[] bytes) => bytes.Length >= 8 && bytes.Take(8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
    internal static IOException Error() => new("加密 Office 容器损坏或不是支持的 Agile 加密文件");
    private struct Container { public byte[] bytes; public int sector; public List<uint> fat; public byte[] directory; public Dictionary<string, (uint Start, int Size)> found; public byte[] mini; public byte[] miniFat; }
    private static ushort U16(int p, ref Container a) { if (p < 0 || p + 2 > a.bytes.Length) throw Error(); return BitConverter.ToUInt16(a.bytes, p); }
    private static uint U32(int p, ref Container a) { if (p < 0 || p + 4L > a.bytes.Length) throw Error(); return BitConverter.ToUInt32(a.bytes, p); }
    /// <summary>
    /// Sector id n sits at (n+1)*sector because the header takes the first sector slot; a wrapped
    /// product below sector size is rejected.
    /// </summary>
    private static int Off(uint id, ref Container a) { var o = (id + 1L) * a.sector; if (o < a.sector || o + a.sector > a.bytes.Length) throw Error(); return (int)o; }
    /// <summary>
    /// Free slots are skipped; a FAT sector listed twice is corrupt and rejected.
    /// </summary>
    private static void Fat(int p, int count, ref Container a) { for (int i = 0; i < count; i++) { var id = U32(p + i * 4, ref a); if (id != 0xFFFFFFFF) { Off(id, ref a); if (a.fat.Contains(id)) throw Error(); a.fat.Add(id); } } }
    /// <summary>
    /// Each FAT sector holds sector/4 entries, e.g. 128 for 512-byte sectors, so id 300 is entry 44
    /// of FAT sector 2.
    /// </summary>
    private static uint Next(uint id, ref Container a) { var perFat = (uint)(a.sector / 4); long f = id / perFat; if (f >= a.fat.Count) throw Error(); return U32(Off((uint)a.fat[(int)f], ref a) + (int)((long)(ulong)id % perFat) * 4, ref a); }
    private static byte[] Chain(uint first, ref Container a)
    { using var ms = new MemoryStream(); var seen = new HashSet<uint>(); uint id = first; while (id != 0xFFFFFFFE) { if (!seen.Add(id) || seen.Count > a.bytes.Length / a.sector) throw Error(); int off = Off(id, ref a); ms.Write(a.bytes, off, a.sector); if (ms.Length > 50L << 20) throw Error(); id = Next(id, ref a); } return ms.ToArray(); }
    private static uint Field(int p, ref Container a) { if (p < 0 || p + 4 > a.directory.Length) throw Error(); return BitConverter.ToUInt32(a.directory, p); }
    /// <summary>
    /// Streams under 4096 bytes live in 64-byte mini sectors chained through the mini FAT; a mini
    /// chain must end at the end marker exactly when size is reached.
    /// </summary>
    private static byte[] Data(string name, ref Container a)
    { var (start, size) = a.found[name]; if (size >= 4096) { var data = Chain(start, ref a); if (data.Length < size) throw Error(); return data.Take(size).ToArray(); } var output = new byte[size]; uint cur = start; int done = 0; var seen = new HashSet<uint>(); while (done < size) { if (!seen.Add(cur) || (long)cur * 64 + 64 > a.mini.Length || (long)cur * 4 + 4 > a.miniFat.Length) throw Error(); var n = Math.Min(64, size - done); Array.Copy(a.mini, cur * 64L, output, done, n); done += n; cur = BitConverter.ToUInt32(a.miniFat, (int)cur * 4); } if (cur != 0xFFFFFFFE) throw Error(); return output; }
}
