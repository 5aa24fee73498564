/*
 * Turns one file on disk into renderable text for a preview. Load reads the file's size and
 * modification time, then uses KindOf to choose a path by extension. Plain-text kinds go through
 * ReadWindowTolerant, which reads the whole file or only a newline-aligned head window and decodes
 * it as UTF-8 or GB18030. CSV text is then turned into a Markdown table, and docx and pptx files
 * are walked with the OpenXML SDK. TryDecodeLossless, WriteAllTextAs, CountLossMarks and
 * LossMarkContext handle an edit-and-save round trip, and WriteAllTextAs should only receive the
 * encoding and BOM flag that TryDecodeLossless reported.
 */
using System.IO;
using System.Text;

namespace AIAssistantClient.Services;

/// <summary>
/// 文件预览的纯逻辑层：只管「单个文件怎么变成一段可渲染的文本」。
/// </summary>
public static class FilePreviewContent
{
    /// <summary>一次整载的上限。50GB 的日志绝不能整读进内存。</summary>
    public const long FullLoadLimit = 1 * 1024 * 1024;    // 1MB：超了走头窗口
    /// <summary>超大文件只读这么多——头部 256KB，换算成一本书也远超一屏。</summary>
    public const int WindowBytes = 256 * 1024;
    /// <summary>头窗口对齐换行时，最多往回找这么多字节。</summary>
    private const int TailScanBytes = 8 * 1024;
    /// <summary>markdown 转 HTML 的单次上限。</summary>
    public const int MarkdownRenderLimit = 128 * 1024;
    /// <summary>表格类文件只取开头几行：一屏看结构，不是拿来统计。</summary>
    public const int MaxRows = 200;

    /// <summary>markdown 转完整 HTML 的准入门槛（UTF-8 字节数）。</summary>
    public static bool ExceedsMarkdownRenderLimit(string text)
        => text != null && Encoding.UTF8.GetByteCount(text) > MarkdownRenderLimit;

    /// OLE2/CFB 复合文档头。老 Office 97-2003 格式的固定起首指纹，见 MS-CFB §2.2.4。
    /// 新格式（xlsx/docx/pptx）是 zip 包，只能靠后缀分辨；老格式自报签名，不需要猜。
    private static readonly byte[] Ole2Magic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>该后缀名应当装着 zip/OOXML，但实际是 OLE2/CFB 复合文档头（97-2003
    /// 老格式）？读 8 字节，读不到 → false（交给常规解析去报）。
    /// </summary>
    public static bool LooksLikeLegacyOffice(string path)
    {
        // Any open or read failure returns false, so Load falls through to normal parsing, which
        // reports the real error.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var head = new byte[Ole2Magic.Length];
            int total = 0;
            // Read may return fewer bytes than requested, so it loops until 8 bytes arrive or the
            // stream ends; a file shorter than 8 bytes can never match.
            while (total < head.Length)
            {
                int read = fs.Read(head, total, head.Length - total);
                if (read <= 0) break;
                total += read;
            }
            if (total < head.Length) return false;
            for (int i = 0; i < head.Length; i++)
                if (head[i] != Ole2Magic[i]) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// 怎么打开这个文件。按后缀判定——和 UI 要渲染什么强相关。
    /// </summary>
    public static FilePreviewKind KindOf(string path)
    {
        // A null path becomes an empty extension and maps to Unsupported; the extension is
        // lower-cased, so "Report.XLSX" is treated as Sheet.
        var ext = Path.GetExtension(path ?? "").TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "md" or "markdown" or "mdown" => FilePreviewKind.Markdown,
            "html" or "htm"               => FilePreviewKind.Html,
            "csv" or "tsv"                => FilePreviewKind.Csv,
            // 结构化格式必须走对应解析器，不能当 CSV 按逗号拆。
            "xlsx" or "xlsm"              => FilePreviewKind.Sheet,
            "docx"                        => FilePreviewKind.Word,
            "pptx"                        => FilePreviewKind.Slides,
            // 97-2003 老格式是 OLE2/CFB 二进制，不是 zip，不能交给 OpenXML SDK。
            // xls/doc/ppt 这三种后缀本身就是老格式的铁证，无需字节嗅探。
            "xls" or "doc" or "ppt"       => FilePreviewKind.LegacyOffice,
            "pdf"                         => FilePreviewKind.Pdf,
            "png" or "jpg" or "jpeg" or "gif" or "webp" or "bmp" or "tiff" => FilePreviewKind.Image,
            "txt" or "log" or "json" or "xml" or "yml" or "yaml" or "toml" or "ini" or "conf"
                or "srt" or "vtt" or "sql"
                or "cs" or "js" or "ts" or "py" or "java" or "go" or "rs" or "rb" or "sh" or "ps1" or "css"
                                          => FilePreviewKind.Text,
            _                             => FilePreviewKind.Unsupported,
        };
    }

    /// <summary>能转成文本预览的种类：纯文本类，以及表格、Word、PPT。</summary>
    public static bool HasPlainText(FilePreviewKind kind) =>
        kind is FilePreviewKind.Markdown or FilePreviewKind.Html or FilePreviewKind.Csv or FilePreviewKind.Text
            or FilePreviewKind.Sheet or FilePreviewKind.Word or FilePreviewKind.Slides;

    /// <summary>
    /// 把一个文件读成可渲染的文本。永不抛异常——真实机器上坏文件太多，一次解析失败不能把整个预览打挂。
    /// 解析失败时 <see cref="Loaded.Text"/> 为空、<see cref="Loaded.Error"/> 带消息，调用方自己决定怎么展示。
    /// </summary>
    public static Loaded Load(string path)
    {
        // The size and modification time are filled in before parsing, so every later error result
        // still reports them; a missing file or a failed stat reports 0 and null.
        long size = 0;
        DateTime? mtime = null;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return new Loaded("", "文件已被移动或删除", 0, null);
            size = fi.Length;
            mtime = fi.LastWriteTime;
        }
        catch (Exception ex)
        {
            return new Loaded("", "读取失败：" + ex.Message, 0, null);
        }

        var kind = KindOf(path);

        // 后缀为新格式（zip/OOXML），字节头却是老格式（OLE2/CFB）＝被直接改后缀，
        // 交给 OpenXML 只会解析失败，先给出明确提示。
        if ((kind == FilePreviewKind.Sheet || kind is FilePreviewKind.Word or FilePreviewKind.Slides)
            && LooksLikeLegacyOffice(path))
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return new Loaded("", $"这个文件后缀是 {ext}，内容却是 97-2003 老格式（多半是直接改了后缀）。"
                + "用系统程序打开就能看；要在这里预览，请用 Excel/Word/PowerPoint 另存为新格式。", size, mtime);
        }

        // Every parser exception is turned into a Loaded with an Error message, which is how Load
        // keeps its promise never to throw.
        try
        {
            switch (kind)
            {
                case FilePreviewKind.Markdown:
                case FilePreviewKind.Html:
                case FilePreviewKind.Text:
                {
                    var (text, truncated) = ReadWindowTolerant(path, size);
                    return new Loaded(text, null, size, mtime) { Truncated = truncated };
                }
                case FilePreviewKind.Csv:
                {
                    var (text, truncated) = ReadWindowTolerant(path, size);
                    // The CSV path reuses the same windowed read, so a CSV over 1 MB only has its
                    // first 256 KB of lines tabulated, with Truncated set.
                    return new Loaded(CsvToMarkdown(text), null, size, mtime) { Truncated = truncated };
                }
                case FilePreviewKind.Sheet:
                {
                    // The sheet reader is given MaxRows as its row cap; Truncated stays false on
                    // this path and on the Word and Slides paths.
                    var md = NativeAPIServer.ReadXlsxToMarkdownForPreview(path, null, MaxRows);
                    return new Loaded(md, null, size, mtime);
                }
                case FilePreviewKind.Word:
                    return new Loaded(DocxToMarkdown(path), null, size, mtime);
                case FilePreviewKind.Slides:
                    return new Loaded(PptxToMarkdown(path), null, size, mtime);
                default:
                    // Unsupported, Pdf, Image and LegacyOffice all succeed with empty text, which
                    // leaves the caller to render them some other way.
                    return new Loaded("", null, size, mtime);
            }
        }
        catch (Exception ex)
        {
            return new Loaded("", "解析失败：" + ex.Message, size, mtime);
        }
    }

    /// <summary>
    /// 读文本的唯一通道：容错解码 + 超大文件走头窗口。
    /// </summary>
    public static (string Text, bool Truncated) ReadWindowTolerant(string path, long size)
    {
        // ≤1MB 整读，超过只读头窗口
        if (size <= FullLoadLimit)
            return (ReadAllTextTolerant(path), false);
        // Example: a 3 MB log reads at most 262144 bytes, cut back to the last newline, and is
        // always marked Truncated even if the decode needs no trimming.
        return (DecodeTolerant(ReadHeadBytes(path, WindowBytes), maybeCut: true), true);
    }

    /// 头窗口读取：在 limit 内按最后一个换行对齐，不留半行乱码。
    public static byte[] ReadHeadBytes(string path, int limit)
    {
        var buf = new byte[limit];
        int total = 0;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            while (total < limit)
            {
                int read = fs.Read(buf, total, limit - total);
                if (read <= 0) break;
                total += read;
            }
        }
        // The search for a newline only looks at the last 8 KB; if none is found there, the window
        // keeps every byte it read and may end mid-line.
        int scan = Math.Min(total, TailScanBytes);
        for (int i = total - 1; i >= total - scan; i--)
        {
            // Example: with 262144 bytes read and the last '\n' at index 262100, total becomes
            // 262101, so the window ends just after that newline.
            if (buf[i] == (byte)'\n') { total = i + 1; break; }
        }
        var window = new byte[total];
        Array.Copy(buf, window, total);
        return window;
    }

    /// <summary>
    /// 无损解码：尝试严格 UTF-8，合法则返回并原样记下有没有 BOM。
    ///
    /// ⚠️ 非 UTF-8 时退到 GB18030，但必须再比一次往返：编回去的字节和原始字节完全一样才算无损。
    /// </summary>
    public static bool TryDecodeLossless(byte[] raw, out string text, out Encoding encoding, out bool hadBom)
    {
        // The BOM is only stripped for the strict UTF-8 attempt; the GB18030 attempt decodes and
        // compares the full raw bytes and reports no BOM.
        hadBom = raw.Length >= 3 && raw[0] == Utf8Bom[0] && raw[1] == Utf8Bom[1] && raw[2] == Utf8Bom[2];
        var payload = hadBom ? raw[3..] : raw;
        // Because this encoder throws on invalid bytes, a successful decode proves the bytes were
        // valid UTF-8, and writing them back with this encoding gives the same payload.
        var u8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        try
        {
            text = u8.GetString(payload);
            encoding = u8;
            return true;
        }
        catch (DecoderFallbackException) { }

        // 非 UTF-8：GB18030 是中文 Windows 上的常见编码——用户编辑再保存不能把汉字变成问号。
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var gb = Encoding.GetEncoding("GB18030");
            var s = gb.GetString(raw);
            var back = gb.GetBytes(s);
            // 必须逐字节比回去：往返不一致说明解码有损
            if (back.Length == raw.Length)
            {
                bool same = true;
                for (int i = 0; i < back.Length; i++) if (back[i] != raw[i]) { same = false; break; }
                if (same)
                {
                    text = s; encoding = gb; hadBom = false;
                    return true;
                }
            }
        }
        catch { }

        // 两边都往返不回来 → 交给调用方进只读降级
        text = ""; encoding = u8;
        return false;
    }

    /// <summary>按原编码写回。调用前务必先调 TryDecodeLossless 拿到真实编码——写错编码是静默损坏。</summary>
    public static void WriteAllTextAs(string path, string text, Encoding encoding, bool bom)
    {
        var body = encoding.GetBytes(text);
        // When bom is true, the three UTF-8 BOM bytes are written before the body whatever the
        // encoding, which matches TryDecodeLossless only reporting a BOM in the UTF-8 case.
        if (!bom) { File.WriteAllBytes(path, body); return; }
        var all = new byte[Utf8Bom.Length + body.Length];
        Utf8Bom.CopyTo(all, 0);
        body.CopyTo(all, Utf8Bom.Length);
        File.WriteAllBytes(path, all);
    }

    /// <summary>
    /// 解码损坏标记的个数（U+FFFD 与落单的代理字符），并回填首个出现的 UTF-16 下标。
    ///
    /// 代理对：高代理紧跟低代理是一对合法码位（例 U+1F600），绝不误判。
    /// </summary>
    public static int CountLossMarks(string s, out int firstIndex)
    {
        firstIndex = -1;
        if (string.IsNullOrEmpty(s)) return 0;
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            bool mark;
            if (c == '\uFFFD') { mark = true; }
            else if (char.IsHighSurrogate(c))
            {
                // A valid high-low pair skips both halves, so an emoji such as U+1F600 counts as
                // zero marks, while a lone half at either position counts as one.
                if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { i++; continue; }
                mark = true;
            }
            else if (char.IsLowSurrogate(c)) { mark = true; }
            else { continue; }
            // firstIndex is the UTF-16 index of the first mark, which can be passed straight to
            // LossMarkContext.
            if (firstIndex < 0) firstIndex = i;
            count++;
        }
        return count;
    }

    /// <summary>
    /// 损坏标记前后各 <paramref name="span"/> 个 UTF-16 单位的原文上下文（默认 12）。
    ///
    /// 不给用户看就是盲改——界面只告诉用户「无法保存」却没指出哪儿，等于逼他重跑定位。
    /// </summary>
    public static string LossMarkContext(string s, int index, int span = 12)
    {
        if (string.IsNullOrEmpty(s) || index < 0 || index >= s.Length) return "";
        // Example: index 5, span 12 in a 100-char string gives start 0 and end 18, so up to
        // 2*span+1 units around the mark.
        var start = Math.Max(0, index - span);
        var end = Math.Min(s.Length, index + span + 1);
        // Newlines become a visible return symbol and carriage returns are dropped, so the context
        // fits on one line of UI text.
        return s.Substring(start, end - start).Replace("\n", "⏎").Replace("\r", "");
    }

    /// <summary>整读文件并容错解码。</summary>
    public static string ReadAllTextTolerant(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return DecodeTolerant(bytes);
    }

    /// <summary>
    /// Decodes bytes that may be UTF-8 or GB18030 without throwing; maybeCut allows for a head
    /// window that ends partway through a multi-byte UTF-8 character.
    /// </summary>
    public static string DecodeTolerant(byte[] bytes, bool maybeCut = false)
    {
        // maybeCut 用于超大文件的头窗口：截断处可能切开一个多字节字符，最多从尾部退 4 字节重试。
        var strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
        int maxCut = maybeCut ? 4 : 0;
        // Example: a window ending with 2 of the 3 bytes of a CJK character fails at cut 0 and 1
        // and succeeds at cut 2, dropping the partial character.
        for (int cut = 0; cut <= maxCut && cut <= bytes.Length; cut++)
        {
            try { return strict.GetString(bytes, 0, bytes.Length - cut); }
            catch (DecoderFallbackException) { /* 往前退一格再试 */ }
        }
        // 退到底还是不行——不是 UTF-8。GB18030 是中文 Windows 的默认编码，绝大多数「乱码」就是它
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // This fallback decodes all the bytes and never trims, so a cut multi-byte sequence in
            // a GB18030 window may decode to a stray character.
            return Encoding.GetEncoding("GB18030").GetString(bytes);
        }
        catch { return Encoding.UTF8.GetString(bytes); }
    }

    // ───────────────────────── 表格类 → Markdown ─────────────────────────

    /// <summary>
    /// 把一行 CSV 拆成单元格。处理双引号包裹 + 转义双引号，够渲染一个表格了。
    ///
    /// 分隔符按行判定：有制表符且没有逗号才按制表符拆，否则按逗号。
    /// </summary>
    public static List<string> SplitCsvLine(string line)
    {
        // The separator is chosen per line, so a TSV line whose cell contains a comma is split on
        // commas instead.
        char sep = line.Contains('\t') && !line.Contains(',') ? '\t' : ',';
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Example: the line a,"b,""c""" gives two cells, a and b,"c", because quoted
                // commas are kept and a doubled quote inside quotes becomes one quote.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == sep && !quoted) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last cell is always added, so an empty line yields one empty cell and a trailing
        // comma yields a trailing empty cell.
        cells.Add(sb.ToString());
        return cells;
    }

    public static string CsvToMarkdown(string raw)
    {
        // Blank and whitespace-only lines are dropped before counting, so they neither become rows
        // nor count toward the truncation note.
        var lines = raw.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) return "（空表）";

        // MaxRows + 1 rows are taken, so the header plus up to 200 data rows are rendered.
        var rows = lines.Take(MaxRows + 1).Select(SplitCsvLine).ToList();
        // Ragged rows are padded with empty cells up to the widest row, because a Markdown table
        // needs the same column count on every line.
        int cols = rows.Max(r => r.Count);
        var sb = new StringBuilder();
        for (int r = 0; r < rows.Count; r++)
        {
            var cells = Enumerable.Range(0, cols).Select(c => c < rows[r].Count ? EscapeCell(rows[r][c]) : "");
            sb.Append("| ").Append(string.Join(" | ", cells)).AppendLine(" |");
            // The separator row is written after the first row only, which makes the first CSV
            // line the table header.
            if (r == 0) sb.Append("| ").Append(string.Join(" | ", Enumerable.Repeat("---", cols))).AppendLine(" |");
        }
        if (lines.Count > MaxRows + 1) sb.AppendLine().AppendLine($"> 共 {lines.Count} 行，只渲染前 {MaxRows} 行。");
        return sb.ToString();
    }

    /// <summary>
    /// Pipes are escaped and newlines flattened so cell text cannot break the Markdown table row it
    /// sits in.
    /// </summary>
    private static string EscapeCell(string s) => s.Replace("|", "\\|").Replace("\n", " ").Trim();

    // ───────────────────────── Word / PPT → Markdown ─────────────────────────

    /// <summary>
    /// docx：以 Body 的直接子元素为单位遍历（段落 / 表格）。标题样式转成 # 标题，表格转成 Markdown 表格。
    /// </summary>
    public static string DocxToMarkdown(string path)
    {
        // The document is opened read-only, and the using declaration disposes the package when
        // the method returns.
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) return "（这个文档是空的）";

        var sb = new StringBuilder();
        int blocks = 0;
        foreach (var child in body.ChildElements)
        {
            // Only emitted paragraphs and tables are counted, so output stops after 2001 non-empty
            // blocks.
            if (blocks > 2000) { sb.AppendLine().AppendLine("> 内容较长，已截断。"); break; }

            if (child is DocumentFormat.OpenXml.Wordprocessing.Paragraph p)
            {
                var text = p.InnerText?.Trim();
                if (string.IsNullOrEmpty(text)) continue;
                var style = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
                // Example: style "Heading2" gives level 2, "Heading7" is clamped to 4, and
                // "Heading" alone fails to parse and stays plain text.
                int level = style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
                            && int.TryParse(style.Substring(7), out var n) ? Math.Clamp(n, 1, 4) : 0;
                if (level > 0) sb.AppendLine().AppendLine(new string('#', level) + " " + text);
                else sb.AppendLine().AppendLine(text);
                blocks++;
            }
            else if (child is DocumentFormat.OpenXml.Wordprocessing.Table t)
            {
                // Each Word table is capped at MaxRows rows, and its header separator width comes
                // from the first row's cell count.
                var rows = t.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().Take(MaxRows).ToList();
                for (int r = 0; r < rows.Count; r++)
                {
                    var cells = rows[r].Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>()
                                       .Select(c => EscapeCell(c.InnerText ?? "")).ToList();
                    if (cells.Count == 0) continue;
                    sb.Append("| ").Append(string.Join(" | ", cells)).AppendLine(" |");
                    if (r == 0) sb.Append("| ").Append(string.Join(" | ", Enumerable.Repeat("---", cells.Count))).AppendLine(" |");
                }
                sb.AppendLine();
                blocks++;
            }
        }
        var out_ = sb.ToString().Trim();
        return out_.Length == 0 ? "（这个文档没有可提取的文字）" : out_;
    }

    /// <summary>
    /// Converts a pptx into one "##" section per slide with a bullet for each non-empty text run,
    /// stopping after MaxRows slides.
    /// </summary>
    public static string PptxToMarkdown(string path)
    {
        using var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(path, false);
        var pres = doc.PresentationPart;
        if (pres == null) return "（这个演示文稿是空的）";
        var sb = new StringBuilder();
        int slide = 0;
        // Slides follow the SlideIdList order, which is the presentation order; when that list is
        // missing, it falls back to the package's SlideParts.
        foreach (var sp in pres.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                     .Select(id => pres.GetPartById(id.RelationshipId!.Value!))
                     .OfType<DocumentFormat.OpenXml.Packaging.SlidePart>() ?? pres.SlideParts)
        {
            slide++;
            sb.AppendLine($"## 第 {slide} 页").AppendLine();
            var texts = sp.Slide?.Descendants<DocumentFormat.OpenXml.Drawing.Text>()
                         .Select(t => t.Text?.Trim() ?? "").Where(t => t.Length > 0).ToList() ?? new();
            // A slide with no text still gets its heading and a placeholder line, so slide
            // numbering stays continuous.
            if (texts.Count == 0) sb.AppendLine("（本页无文字，可能是纯图片）").AppendLine();
            else
            {
                foreach (var t in texts) sb.AppendLine("- " + t.Replace("\n", " "));
                sb.AppendLine();
            }
            if (slide >= MaxRows) { sb.AppendLine("> 页数较多，已截断。"); break; }
        }
        // With no slides at all the counter stays 0, and a fixed message is returned instead of an
        // empty string.
        return slide == 0 ? "（这个演示文稿没有幻灯片）" : sb.ToString().Trim();
    }

    /// <summary>UTF-8 BOM 字节。</summary>
    public static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };

    /// <summary>
    /// 一次解析的结果。Error 为 null 表示成功。
    /// </summary>
    public sealed record Loaded(string Text, string? Error, long Size, DateTime? Mtime)
    {
        /// <summary>没有错误即成功。</summary>
        public bool Ok => Error == null;
        /// <summary>超大文件只读了头窗口时为 true。</summary>
        public bool Truncated { get; init; }
    }
}
