/*
 * Checks a compound file without decrypting it, requiring every sector id, allocation table and
 * stream to be in range and free of cycles. Validate fills one Container step by step and passes
 * it by ref. The FAT sector list comes first because every Chain and Next call reads it, then the
 * directory, then the mini stream and mini FAT, which Data needs for small streams. Every failure
 * throws the same IOException from Error.
 */
using System.IO;
namespace AIAssistantClient.Services;

/// <summary>OLE/CFB 加密容器按 OpenXML Agile 容器的只读格式：FAT、mini FAT、迷你流和目录链都必须能闭合。</summary>
internal static class OfficeEncryptedContainer
{
    internal static bool HasSignature(byte[] bytes) => bytes.Length >= 8 && bytes.Take(8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
    internal static IOException Error() => new("加密 Office 容器损坏或不是支持的 Agile 加密文件");
    private struct Container { public byte[] bytes; public int sector; public List<uint> fat; public byte[] directory; public Dictionary<string, (uint Start, int Size)> found; public byte[] mini; public byte[] miniFat; }
    private static ushort U16(int p, ref Container a) { if (p < 0 || p + 2 > a.bytes.Length) throw Error(); return BitConverter.ToUInt16(a.bytes, p); }
    private static uint U32(int p, ref Container a) { if (p < 0 || p + 4L > a.bytes.Length) throw Error(); return BitConverter.ToUInt32(a.bytes, p); }
    /// <summary>
    /// Sector ids count from just after a one-sector header, so with 512-byte sectors id 0 is at
    /// offset 512 and id 3 is at 2048. The whole sector must lie inside the array.
    /// </summary>
    private static int Off(uint id, ref Container a) { var o = (id + 1L) * a.sector; if (o < a.sector || o + a.sector > a.bytes.Length) throw Error(); return (int)o; }
    private static void Fat(int p, int count, ref Container a) { for (int i = 0; i < count; i++) { var id = U32(p + i * 4, ref a); if (id != 0xFFFFFFFF) { Off(id, ref a); if (a.fat.Contains(id)) throw Error(); a.fat.Add(id); } } }
    /// <summary>
    /// Each FAT sector holds sector/4 entries, so with 512-byte sectors id 300 is entry 44 of the
    /// third listed FAT sector.
    /// </summary>
    private static uint Next(uint id, ref Container a) { var perFat = (uint)(a.sector / 4); long f = id / perFat; if (f >= a.fat.Count) throw Error(); return U32(Off(a.fat[(int)f], ref a) + (int)((long)id % perFat) * 4, ref a); }
    /// <summary>
    /// Reads whole sectors until the end-of-chain marker. A repeated id, more links than the file
    /// has sectors, or more than 50 MiB throws.
    /// </summary>
    private static byte[] Chain(uint first, ref Container a)
    { using var ms = new MemoryStream(); var seen = new HashSet<uint>(); uint id = first; while (id != 0xFFFFFFFE) { if (!seen.Add(id) || seen.Count > a.bytes.Length / a.sector) throw Error(); int off = Off(id, ref a); ms.Write(a.bytes, off, a.sector); if (ms.Length > 50L << 20) throw Error(); id = Next(id, ref a); } return ms.ToArray(); }
    private static uint Field(int p, ref Container a) { if (p < 0 || p + 4 > a.directory.Length) throw Error(); return BitConverter.ToUInt32(a.directory, p); }
    /// <summary>
    /// Streams of 4096 bytes or more are read through the regular FAT and cut to their declared
    /// size. Smaller ones are copied 64 bytes at a time from the mini stream by following the mini
    /// FAT, and the chain must end exactly when the size is reached.
    /// </summary>
    private static byte[] Data(string name, ref Container a)
    { var (start, size) = a.found[name]; if (size >= 4096) { var data = Chain(start, ref a); if (data.Length < size) throw Error(); return data.Take(size).ToArray(); } var output = new byte[size]; uint cur = start; int done = 0; var seen = new HashSet<uint>(); while (done < size) { if (!seen.Add(cur) || (long)cur * 64 + 64 > a.mini.Length || (long)cur * 4 + 4 > a.miniFat.Length) throw Error(); var n = Math.Min(64, size - done); Array.Copy(a.mini, cur * 64L, output, done, n); done += n; cur = BitConverter.ToUInt32(a.miniFat, (int)cur * 4); } if (cur != 0xFFFFFFFE) throw Error(); return output; }
    /// <summary>
    /// Walks the header DIFAT and its chain, the directory, the mini FAT and mini stream, then
    /// requires an Agile EncryptionInfo (version 4.4, reserved 0x40) and an EncryptedPackage whose
    /// declared size fits in the stream. Any chain that does not close throws <see cref="Error"/>.
    /// </summary>
    internal static void Validate(byte[] bytes)
    {
        if (!HasSignature(bytes)) throw Error();
        var a = new Container { bytes = bytes, fat = new(), found = new(StringComparer.Ordinal) };
        // Only 512- or 4096-byte sectors are accepted, and only 64-byte mini sectors, which
        // matches the 64 used in Data.
        var shift = U16(0x1E, ref a); if (shift is not (9 or 12) || U16(0x20, ref a) != 6) throw Error();
        a.sector = 1 << shift;
        Fat(0x4C, 109, ref a);
        uint dif = U32(0x44, ref a); var difSeen = new HashSet<uint>();
        // Each extra DIFAT sector holds sector/4 − 1 FAT ids and ends with the id of the next
        // DIFAT sector. The loop stops at the header's count or at the end marker.
        for (uint n = U32(0x48, ref a); n > 0 && dif != 0xFFFFFFFE; n--) { if (!difSeen.Add(dif)) throw Error(); var off = Off(dif, ref a); Fat(off, a.sector / 4 - 1, ref a); dif = U32(off + a.sector - 4, ref a); }
        if (a.fat.Count != U32(0x2C, ref a)) throw Error();
        a.directory = Chain(U32(0x30, ref a), ref a);
        uint rootStart = 0xFFFFFFFE; int rootSize = 0;
        for (int e = 0; e + 128 <= a.directory.Length; e += 128)
        {
            // Each directory entry is 128 bytes. The low 16 bits at 0x40 are the name length in
            // bytes, terminator included, and the next byte is the entry type.
            var head = Field(e + 0x40, ref a); int nameLength = (int)(head & 0xFFFF), type = (int)((head >> 16) & 0xFF);
            if (type == 0) continue;
            if (nameLength < 2 || nameLength > 64 || nameLength % 2 != 0) throw Error();
            var start = Field(e + 0x74, ref a); var size = Field(e + 0x78, ref a);
            if (Field(e + 0x7C, ref a) != 0 || size > 50u << 20) throw Error();
            // Type 5 is the root entry, whose chain is the mini stream. Type 2 entries are streams
            // keyed by their name without the two-byte terminator, and a later duplicate name
            // replaces an earlier one.
            if (type == 5) { rootStart = start; rootSize = (int)size; }
            else if (type == 2) a.found[System.Text.Encoding.Unicode.GetString(a.directory, e, nameLength - 2)] = (start, (int)size);
        }
        a.mini = rootSize > 0 ? Chain(rootStart, ref a) : Array.Empty<byte>();
        var miniFatStart = U32(0x3C, ref a);
        a.miniFat = miniFatStart == 0xFFFFFFFE ? Array.Empty<byte>() : Chain(miniFatStart, ref a);
        if (!a.found.ContainsKey("EncryptionInfo") || !a.found.ContainsKey("EncryptedPackage")) throw Error();
        var info = Data("EncryptionInfo", ref a);
        if (info.Length < 8 || BitConverter.ToUInt16(info, 0) != 4 || BitConverter.ToUInt16(info, 2) != 4 || BitConverter.ToUInt32(info, 4) != 0x40) throw Error();
        var package = Data("EncryptedPackage", ref a);
        if (package.Length < 8 || BitConverter.ToUInt64(package, 0) > (ulong)(package.Length - 8)) throw Error();
    }
}
