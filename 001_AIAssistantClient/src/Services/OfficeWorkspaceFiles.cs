using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AIAssistantClient.Services;

/// <summary>
/// 文件菜单的工作区：按账号分区的「最近打开」清单，以及新建空白 Word / Excel / PPT 文件
/// （经 OfficeLocalFile 的条件写入落盘，不覆盖对话框打开后被改过的文件）。
/// </summary>
internal static class OfficeWorkspaceFiles
{
    /// <summary>
    /// This limit applies per scope. Other scopes are not counted against it.
    /// </summary>
    private const int MaxRecent = 20;
    private static readonly object Gate = new();

    internal sealed record Recent(string Scope, string Path, DateTime OpenedUtc);

    private static List<Recent> Load(string file)
        => File.Exists(file) ? JsonSerializer.Deserialize<List<Recent>>(File.ReadAllText(file)) ?? new() : new();

    /// <summary>最近打开的、仍在磁盘上的文件，新的在前。</summary>
    internal static IReadOnlyList<Recent> List(string file, string scope)
    {
        // Order is as stored, which Remember keeps newest-first. Entries whose file is gone are
        // hidden but not removed.
        lock (Gate) return Load(file).Where(r => r.Scope == scope && File.Exists(r.Path)).ToList();
    }

    /// <summary>记住一次打开：同一路径只留最新一条，每个账号最多 20 条。</summary>
    internal static void Remember(string file, string scope, string path)
    {
        path = System.IO.Path.GetFullPath(path);
        lock (Gate)
        {
            // Paths are compared case-insensitively, and only within this scope.
            var rows = Load(file).Where(r => r.Scope != scope || !r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList();
            rows.Insert(0, new Recent(scope, path, DateTime.UtcNow));
            // Other scopes are kept whole. This scope is cut to 20 newest, then everything is
            // re-sorted by time, newest first.
            var kept = rows.Where(r => r.Scope != scope).Concat(rows.Where(r => r.Scope == scope).Take(MaxRecent)).OrderByDescending(r => r.OpenedUtc).ToList();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The list is written to a temp file and moved over, so a reader never sees a
            // half-written list. The finally block removes the temp file if the move failed.
            try { File.WriteAllText(temp, JsonSerializer.Serialize(kept)); File.Move(temp, file, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>目标文件此刻的基线（内容哈希）；不存在时为 null，表示只能新建。</summary>
    internal static string? CreateBaseline(string path)
    {
        if (!File.Exists(path)) return null;
        // The size cap is checked before ReadAllBytes, so a huge file is never loaded.
        if (new FileInfo(path).Length > OfficeLocalFile.MaxBytes) throw new IOException("目标文件超过 50 MB，请选择其他文件名");
        // SaveAsync gets this as the expected current content. A change made after the dialog then
        // fails the write instead of being overwritten.
        return OfficeLocalFile.Hash(File.ReadAllBytes(path));
    }

    internal static Task CreateWordAsync(string path, string? baseline) => SaveAsync(path, baseline, "/word/document.xml", stream =>
    {
        using var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph()));
    });

    internal static Task CreateWorkbookAsync(string path, string? baseline) => SaveAsync(path, baseline, "/xl/workbook.xml", stream =>
    {
        using var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        var workbook = doc.AddWorkbookPart();
        workbook.Workbook = new S.Workbook();
        var sheet = workbook.AddNewPart<WorksheetPart>();
        sheet.Worksheet = new S.Worksheet(new S.SheetData());
        // The sheet reaches its WorksheetPart through the relationship id. SheetId 1 is its
        // workbook-level number.
        workbook.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" }));
    });

    /// <summary>一页空白幻灯片：演示文稿 → 母版 → 版式 → 主题，幻灯片挂在版式上。</summary>
    internal static Task CreatePresentationAsync(string path, string? baseline) => SaveAsync(path, baseline, "/ppt/presentation.xml", stream =>
    {
        using var doc = PresentationDocument.Create(stream, PresentationDocumentType.Presentation);
        var presentation = doc.AddPresentationPart();
        var master = presentation.AddNewPart<SlideMasterPart>();
        var layout = master.AddNewPart<SlideLayoutPart>();
        // The layout links back to its master. The theme is shared by master and presentation, and
        // the slide links to its layout.
        layout.AddPart(master);
        var theme = master.AddNewPart<ThemePart>();
        presentation.AddPart(theme);
        var slide = presentation.AddNewPart<SlidePart>();
        slide.AddPart(layout);
        Feed(theme, "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office\"><a:themeElements>"
            + "<a:clrScheme name=\"Office\"><a:dk1><a:sysClr val=\"windowText\" lastClr=\"000000\"/></a:dk1><a:lt1><a:sysClr val=\"window\" lastClr=\"FFFFFF\"/></a:lt1>"
            + string.Concat(new[] { ("dk2", "44546A"), ("lt2", "E7E6E6"), ("accent1", "4472C4"), ("accent2", "ED7D31"), ("accent3", "A5A5A5"), ("accent4", "FFC000"), ("accent5", "5B9BD5"), ("accent6", "70AD47"), ("hlink", "0563C1"), ("folHlink", "954F72") }
                .Select(c => $"<a:{c.Item1}><a:srgbClr val=\"{c.Item2}\"/></a:{c.Item1}>"))
            + "</a:clrScheme><a:fontScheme name=\"Office\"><a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>"
            + "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme><a:fmtScheme name=\"Office\">"
            + "<a:fillStyleLst>" + string.Concat(Enumerable.Repeat("<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>", 3)) + "</a:fillStyleLst>"
            + "<a:lnStyleLst>" + string.Concat(Enumerable.Repeat("<a:ln w=\"6350\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>", 3)) + "</a:lnStyleLst>"
            + "<a:effectStyleLst>" + string.Concat(Enumerable.Repeat("<a:effectStyle><a:effectLst/></a:effectStyle>", 3)) + "</a:effectStyleLst>"
            + "<a:bgFillStyleLst>" + string.Concat(Enumerable.Repeat("<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>", 3)) + "</a:bgFillStyleLst>"
            + "</a:fmtScheme></a:themeElements></a:theme>");
        // Every slide, layout and master needs a root group shape with id 1.
        const string Tree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>";
        const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        Feed(layout, $"<p:sldLayout {Ns} type=\"blank\">{Tree}<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
        Feed(master, $"<p:sldMaster {Ns}>{Tree}<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
            + $"<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"{master.GetIdOfPart(layout)}\"/></p:sldLayoutIdLst></p:sldMaster>");
        Feed(slide, $"<p:sld {Ns}>{Tree}<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
        presentation.Presentation = new P.Presentation(
            new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648U, RelationshipId = presentation.GetIdOfPart(master) }),
            new P.SlideIdList(new P.SlideId { Id = 256U, RelationshipId = presentation.GetIdOfPart(slide) }),
            new P.SlideSize { Cx = 12192000, Cy = 6858000 },
            new P.NotesSize { Cx = 6858000, Cy = 9144000 });
    });

    private static void Feed(OpenXmlPart part, string xml)
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
        part.FeedData(stream);
    }

    /// <summary>
    /// The SDK declares the main part through the "xml" Default; Office files (and
    /// OfficeLocalFile.Validate) declare it with an Override, so the package is rewritten that way.
    /// </summary>
    private static async Task SaveAsync(string path, string? baseline, string mainPart, Action<Stream> build)
    {
        using var stream = new MemoryStream();
        build(stream);
        // leaveOpen keeps the MemoryStream usable. The archive must be disposed, writing its
        // directory, before ToArray reads the bytes.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
        {
            var entry = zip.GetEntry("[Content_Types].xml")!;
            XDocument types;
            using (var read = entry.Open()) types = XDocument.Load(read);
            XNamespace ns = "http://schemas.openxmlformats.org/package/2006/content-types";
            // This throws if the package has no "xml" Default.
            var xml = types.Root!.Elements(ns + "Default").First(d => (string?)d.Attribute("Extension") == "xml");
            types.Root.Add(new XElement(ns + "Override", new XAttribute("PartName", mainPart), new XAttribute("ContentType", (string)xml.Attribute("ContentType")!)));
            // Once the main part has its own Override, the Default falls back to generic
            // application/xml for the other .xml parts.
            xml.SetAttributeValue("ContentType", "application/xml");
            // The entry is deleted and recreated rather than written in place. Writing in place
            // would leave old bytes behind when the new XML is shorter.
            entry.Delete();
            using var write = zip.CreateEntry("[Content_Types].xml").Open();
            types.Save(write);
        }
        await OfficeLocalFile.SaveAsync(path, stream.ToArray(), baseline);
    }
}
