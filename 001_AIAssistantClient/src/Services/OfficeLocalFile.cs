/*
 * Recognises local documents by extension, checks that their bytes match that format, reads them
 * into size-bounded snapshots tagged with a SHA-256 baseline, and writes them back only while the
 * file on disk still hashes to that baseline. ReadAsync and SaveAsync both run Validate, so
 * anything loaded or saved in place passes the same format checks. SaveAsync refuses DOC, DOTX and
 * XLS targets and then hands off to SaveCopyAsync, which checks only size and can also be called
 * directly. All saves to one full path in the process queue on a shared per-path semaphore, and
 * each save returns the baseline for the next one.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// 本地文档的格式识别、校验、读取与原子保存。
/// 旧二进制 DOC 与 XLS 仅验证官方文件头，不能覆盖保存，只能另存为 DOCX / XLSX 副本。
/// </summary>
internal static class OfficeLocalFile
{
    /// <summary>按路径串行化保存，避免同一文件的并发写入。</summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 52,428,800 bytes; the same cap is applied when reading, validating and writing copies.
    /// </summary>
    internal const int MaxBytes = 50 * 1024 * 1024;
    internal const string OpenFilter =
        "本地文档|*.docx;*.doc;*.dotx;*.pdf;*.pptx;*.xlsx;*.xlsm;*.xls;*.csv;*.md;*.markdown;*.html;*.htm";
    /// <summary>
    /// Every entry maps to a non-null Format result, so this list and OpenFilter name the same
    /// thirteen extensions.
    /// </summary>
    internal static readonly string[] Extensions = new[] { ".docx", ".doc", ".dotx", ".pdf", ".pptx", ".xlsx", ".xlsm", ".xls", ".csv", ".md", ".markdown", ".html", ".htm" };

    /// <summary>
    /// Matching ignores case. DOC and DOTX share the "docx" family and XLS and XLSM share "xlsx",
    /// so Validate tells them apart again by extension. Unknown or missing extensions give null.
    /// </summary>
    internal static string? Format(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".docx" or ".dotx" or ".doc" => "docx",
            ".pdf" => "pdf",
            ".pptx" => "pptx",
            ".xlsx" or ".xlsm" or ".xls" => "xlsx",
            ".csv" => "csv",
            ".md" or ".markdown" => "markdown",
            ".html" or ".htm" => "html",
            _ => null
        };
    }

    internal static bool IsLegacySpreadsheet(string path) =>
        Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are the Word forms that SaveAsync will not overwrite.
    /// </summary>
    internal static bool IsWordCopy(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".doc" or ".dotx";
    }

    /// <summary>
    /// For example, "report.doc" gives ".docx" and "book.XLS" gives ".xlsx", while "deck.PPTX" is
    /// returned as ".PPTX" with its casing kept.
    /// </summary>
    internal static string SaveExtension(string path)
    {
        if (IsWordCopy(path)) return ".docx";
        if (IsLegacySpreadsheet(path)) return ".xlsx";
        return Path.GetExtension(path);
    }

    internal static bool Supports(string path) => Format(path) is not null;

    internal sealed record Snapshot(byte[] Bytes, string Baseline);

    /// <summary>
    /// Tenant, user and the upper-cased full path are joined with newlines and hashed, so relative
    /// paths or different casing for one file give the same key for a given tenant and user.
    /// </summary>
    internal static string Key(string tenant, string user, string path)
        => Hash(Encoding.UTF8.GetBytes(tenant + "\n" + user + "\n" + Path.GetFullPath(path).ToUpperInvariant()));

    internal static string Hash(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Probes by opening the file read-write and closing it at once; IO and access errors become
    /// false, and any other exception propagates.
    /// </summary>
    internal static Task<bool> CanWriteAsync(string path) => Task.Run(() =>
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    });

    internal static Task<Snapshot> ReadAsync(string path) => Task.Run(() =>
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // The size is checked before allocating, and because MaxBytes is far below int.MaxValue,
        // the cast to int cannot overflow.
        if (stream.Length is < 0 or > MaxBytes)
            throw new IOException("文件为空或超过 50 MB");
        var bytes = new byte[(int)stream.Length];
        var read = 0;
        // Read may return fewer bytes than asked for, so the loop continues until the buffer is
        // full; a zero return before that means the file shrank after Length was taken.
        while (read < bytes.Length)
        {
            var n = stream.Read(bytes, read, bytes.Length - read);
            if (n == 0) throw new IOException("读取期间文件已变化");
            read += n;
        }
        // A further byte means the file grew during the read; either change rejects the read
        // instead of returning a mixed snapshot.
        if (stream.ReadByte() != -1) throw new IOException("读取期间文件已变化");
        Validate(path, bytes);
        // The baseline uses the same lowercase hex SHA-256 form that SaveCopyAsync computes from
        // disk, so an untouched file compares equal.
        return new Snapshot(bytes, Hash(bytes));
    });

    internal static void Validate(string path, byte[] bytes)
    {
        if (Format(path) is not { } format || bytes.Length > MaxBytes)
            throw new IOException("仅支持 50 MB 以内的 DOCX/PDF/PPTX/XLSX/XLSM/XLS/CSV 和 5 MB 以内的 UTF-8 Markdown/HTML");
        // CSV is limited only by MaxBytes and is not decoded. Markdown and HTML must be at most 5
        // MB and strict UTF-8.
        if (format is "markdown" or "html" or "csv")
        {
            if (format != "csv" && bytes.Length > 5 * 1024 * 1024) throw new IOException("文本文件超过 5 MB");
            if (format == "csv") return;
            string text;
            // The second constructor argument makes invalid byte sequences throw instead of being
            // replaced.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new IOException("文本文件不是有效 UTF-8，请转换编码后再打开"); }
            // 只拒绝 NUL；其余字符按 UTF-8 原样接收。
            if (text.Contains('\0')) throw new IOException("文本文件包含 NUL 字符");
            return;
        }
        // Only the non-text formats reject empty input; empty CSV, Markdown and HTML have already
        // returned.
        if (bytes.Length == 0) throw new IOException("文件为空");
        if (format == "pdf")
        {
            // PDF is checked only for its five-character ASCII header.
            if (bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
                throw new IOException("不是有效 PDF");
            return;
        }
        // 官方二进制 DOC：仅允许 0xD0CF11E0 官方头且只进入复制路径。
        if (Path.GetExtension(path).Equals(".doc", StringComparison.OrdinalIgnoreCase))
        {
            // DOC is accepted on this eight-byte header and a minimum of 512 bytes, without
            // further parsing.
            var expected = new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1 };
            if (bytes.Length < 512 || !bytes.AsSpan(0, 8).SequenceEqual(expected))
                throw new IOException("不是二进制 DOC，请勿只改扩展名");
            return;
        }
        // 官方二进制 XLS：只允许官方头且只进入另存为 XLSX 的复制路径。
        if (IsLegacySpreadsheet(path))
        {
            // XLS uses the same header and minimum length as DOC, compared byte by byte.
            var expected = new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1 };
            if (bytes.Length < 512) throw new IOException("不是有效二进制 XLS");
            for (var i = 0; i < expected.Length; i++)
                if (bytes[i] != expected[i]) throw new IOException("不是有效二进制 XLS，请勿只改扩展名");
            return;
        }
        // Only XLSX and XLSM remain in the "xlsx" family here; a buffer with the
        // encrypted-container signature is checked by that class and skips the package checks.
        if (format == "xlsx" && OfficeEncryptedContainer.HasSignature(bytes))
        {
            OfficeEncryptedContainer.Validate(bytes);
            return;
        }
        var macroEnabled = Path.GetExtension(path).Equals(".xlsm", StringComparison.OrdinalIgnoreCase);
        // What remains must be an OOXML zip package: PPTX, XLSX, XLSM, DOCX or DOTX.
        using var signatureZip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        // Each format is paired with the path of its main part and the content type that part must
        // declare; XLSM expects the macro-enabled type.
        var packagePair = format switch
        {
            "pptx" => ("ppt/presentation.xml", "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml"),
            "xlsx" => ("xl/workbook.xml", macroEnabled ? "application/vnd.ms-excel.sheet.macroEnabled.main+xml" : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
            _ => ("word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")
        };
        var types = signatureZip.GetEntry("[Content_Types].xml")
            ?? throw new IOException("缺少 Office 文件类型声明");
        // The declared entry size is capped before anything is read, and MaxCharactersInDocument
        // caps the parsed text again.
        if (types.Length > 1024 * 1024) throw new IOException("文件类型描述过大");
        string container;
        using (var sr = new StreamReader(types.Open())) container = sr.ReadToEnd();
        // Resolvers are set to null and DTDs are prohibited, so the content-types XML is parsed
        // without fetching anything outside the buffer.
        var xml = new System.Xml.XmlDocument { XmlResolver = null };
        try
        {
            using var textReader = new StringReader(container);
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 1024 * 1024
            };
            using var xmlReader = System.Xml.XmlReader.Create(textReader, settings);
            xml.Load(xmlReader);
        }
        catch (System.Xml.XmlException) { throw new IOException("Office 类型声明无效"); }
        var correctType = false;
        // 同扩展名 Word 模板虽然正文名称相同，却会改变“保存”为“另存为”
        // 的语义和模板附加数据，因此不能按 DOCX 处理。
        var expectedType = Path.GetExtension(path).Equals(".dotx", StringComparison.OrdinalIgnoreCase)
            ? "application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml"
            : packagePair.Item2;
        // A match requires an Override element whose PartName is "/" plus the main part path and
        // whose ContentType is exactly the expected one. For a DOCX that is "/word/document.xml";
        // Default entries do not count.
        foreach (System.Xml.XmlNode node in xml.GetElementsByTagName("Override", "http://schemas.openxmlformats.org/package/2006/content-types"))
        {
            if (node.Attributes?["PartName"]?.Value == "/" + packagePair.Item1 &&
                node.Attributes?["ContentType"]?.Value == expectedType)
                correctType = true;
        }
        // The main part must also exist in the zip, not only be declared.
        if (!correctType || signatureZip.GetEntry(packagePair.Item1) is null)
            throw new IOException("文件内容与扩展名不一致，不支持模板、宏或加密格式");
        // Outside XLSM, any mention of macroEnabled or vbaProject in the content-types text, or
        // any entry name containing vbaProject, rejects the file. XLSM skips both checks.
        if (!macroEnabled && (container.Contains("macroEnabled", StringComparison.OrdinalIgnoreCase) ||
            container.Contains("vbaProject", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("不支持宏文档");
        foreach (var entry in signatureZip.Entries)
            if (!macroEnabled && entry.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase))
                throw new IOException("不支持宏文档");
    }

    /// <summary>原子提交本地文档，并返回刷新后的基线。</summary>
    internal static async Task<string> SaveAsync(string path, byte[] bytes, string? expectedBaseline)
    {
        // The path is normalised so the refusal checks, validation and the save gate all use the
        // same full path.
        path = Path.GetFullPath(path);
        if (IsWordCopy(path))
            throw new IOException("DOC/DOTX 必须另存为 DOCX 副本，不能覆盖原件");
        if (IsLegacySpreadsheet(path))
            throw new IOException("旧 XLS 不能覆盖保存，请另存为 XLSX 副本");
        Validate(path, bytes);
        return await SaveCopyAsync(path, bytes, expectedBaseline);
    }

    internal static async Task<string> SaveCopyAsync(string path, byte[] bytes, string? expectedBaseline)
    {
        path = Path.GetFullPath(path);
        // Copies are checked only for size; format validation happens in SaveAsync or in the
        // caller.
        if (bytes.Length > MaxBytes) throw new IOException("副本超过 50 MB");
        // Gates uses a case-insensitive comparer, so two saves to one file queue here even if
        // their paths differ in casing.
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                // Returns null when the file is absent, otherwise its lowercase hex SHA-256, the
                // same form that Hash and ReadAsync produce.
                static string? Current(string p)
                {
                    if (!File.Exists(p)) return null;
                    using var check = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (check.Length > MaxBytes) throw new IOException("目标文件已变为超大文件，取消覆盖");
                    using var hash = SHA256.Create();
                    return Convert.ToHexString(hash.ComputeHash(check)).ToLowerInvariant();
                }
                // A null baseline means the target must not exist yet; otherwise its hash must
                // still equal the one from the last read or save. If another program edited the
                // file, the hashes differ and nothing is written.
                if (Current(path) != expectedBaseline)
                    throw new IOException("磁盘文件已被其他程序修改，请重新载入或另存为");
                var folder = Path.GetDirectoryName(path)!;
                // The temp file sits in the target folder so the later Move or Replace stays on
                // one volume; CreateNew and a GUID name prevent overwriting another file.
                var temp = Path.Combine(folder, ".swork-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        // Flush(true) pushes the data to disk before the target is swapped.
                        stream.Flush(true);
                    }
                    // The target is checked again after the possibly slow write, which narrows the
                    // window for an outside change.
                    if (Current(path) != expectedBaseline)
                        throw new IOException("写入前检测到外部改动，已取消覆盖");
                    if (expectedBaseline is null)
                    {
                        // File.Move without overwrite throws if something has created the target
                        // since the check.
                        File.Move(temp, path);
                    }
                    else
                    {
                        // The previous contents are kept under .swork-backups beside the file. The
                        // file name, UTC time to the millisecond and a GUID are combined so that
                        // repeated saves never reuse a name.
                        var backups = Path.Combine(folder, ".swork-backups");
                        Directory.CreateDirectory(backups);
                        var backup = Path.Combine(backups,
                            Path.GetFileName(path) + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." +
                            Guid.NewGuid().ToString("N") + ".bak");
                        // Replace never deletes the previous target in this call.
                        File.Replace(temp, path, backup);
                    }
                    // The hash of the written bytes becomes the caller's next expectedBaseline.
                    return Hash(bytes);
                }
                finally
                {
                    // After a successful move or replace the temp file is gone; after a failure it
                    // is deleted here.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            });
        }
        finally
        {
            // The gate is released even when the check or the write throws, so later saves to the
            // path are not blocked.
            gate.Release();
        }
    }
}
