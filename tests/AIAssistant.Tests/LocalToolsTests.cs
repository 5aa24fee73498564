using System.Net;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using Xunit;

namespace AIAssistant.Tests;

/// <summary>
/// Runs a real NativeAPIServer on a free loopback port and posts tool calls to it as JSON.
/// </summary>
public class LocalToolsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("localtools").FullName;
    private readonly NativeAPIServer _server;
    private readonly HttpClient _http = new();
    private readonly string _base;

    public LocalToolsTests()
    {
        var port = ChatServiceTests.FreePort();
        _base = $"http://127.0.0.1:{port}/";
        var folder = Path.Combine(_root, "session");
        Directory.CreateDirectory(folder);
        // Only session "s1" maps to a folder. Every other session id, unless registered as
        // scheduled, has no folder.
        _server = new NativeAPIServer(port)
        {
            ConversationFolderOf = sid => sid == "s1" ? ConversationFolder.Of(folder) : null,
        };
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_root, true);
    }

    private async Task<JsonElement> CallAsync(object input, string? session)
    {
        var content = new StringContent(JsonSerializer.Serialize(input), Encoding.UTF8, "application/json");
        // With a null session no session header is sent at all.
        if (session != null) content.Headers.Add("X-SWork-Session-Id", session);
        var resp = await _http.PostAsync(_base, content);
        return JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Tool_call_reads_and_writes_in_the_session_folder_and_is_refused_outside()
    {
        var written = await CallAsync(new { action = "file_write", path = "notes/a.txt", content = "hello" }, "s1");
        Assert.True(written.GetProperty("ok").GetBoolean());
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_root, "session", "notes", "a.txt")));

        var read = await CallAsync(new { action = "file_read", path = "notes/a.txt" }, "s1");
        Assert.Equal("hello", read.GetProperty("content").GetString());

        var outside = Path.Combine(_root, "outside.txt");
        File.WriteAllText(outside, "secret");
        // An absolute path outside the session folder is refused with path_denied even though the
        // file exists.
        var refused = await CallAsync(new { action = "file_read", path = outside }, "s1");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("path_denied", refused.GetProperty("code").GetString());
        // A relative path that climbs out with ".." is refused, and nothing is created outside.
        var escaped = await CallAsync(new { action = "file_write", path = "../escape.txt", content = "x" }, "s1");
        Assert.False(escaped.GetProperty("ok").GetBoolean());
        Assert.False(File.Exists(Path.Combine(_root, "escape.txt")));
    }

    [Fact]
    public void A_relative_path_outside_a_folder_session_is_refused_in_a_protected_folder()
    {
        var work = Path.Combine(_root, "work");
        // With no session folder the relative path resolves under work. It is refused because it
        // falls under a blocked root, and the resolved path is still reported.
        var r = PathClamp.Resolve("locked/a.txt", PathIntent.Write, null, work, agentWriteBlockedRoots: new[] { Path.Combine(work, "locked") });
        Assert.Equal((false, Path.Combine(work, "locked", "a.txt")), (r.Allowed, r.Resolved));
    }

    [Fact]
    public async Task File_actions_without_a_known_session_folder_are_refused_and_unknown_tools_answer_ok_false()
    {
        // "(none)" and "s-unknown" both have no folder, so file actions fail with
        // session_folder_unresolved.
        var noSession = await CallAsync(new { action = "file_list" }, "(none)");
        Assert.Equal("session_folder_unresolved", noSession.GetProperty("code").GetString());
        var otherSession = await CallAsync(new { action = "file_read", path = "a.txt" }, "s-unknown");
        Assert.Equal("session_folder_unresolved", otherSession.GetProperty("code").GetString());

        var unknown = await CallAsync(new { action = "teleport" }, "s1");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("unsupported_action", unknown.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Search_edit_and_commands_run_in_the_session_folder_and_not_outside()
    {
        var folder = Path.Combine(_root, "session");
        File.WriteAllText(Path.Combine(folder, "plan.md"), "draft v1");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "docs")).FullName, "plan-old.md"), "");
        // The search is limited to "docs", so plan.md at the top is not found. Paths come back
        // absolute.
        var found = await CallAsync(new { action = "file_search", query = "plan", path = "docs" }, "s1");
        Assert.Equal(Path.Combine(folder, "docs", "plan-old.md"), Assert.Single(found.GetProperty("files").EnumerateArray()).GetProperty("path").GetString());

        // An edit without new_string is refused and leaves the file as it was.
        var unedited = await CallAsync(new { action = "file_edit", path = "plan.md", old_string = "v1" }, "s1");
        Assert.Equal("bad_input", unedited.GetProperty("code").GetString());
        Assert.Equal("draft v1", File.ReadAllText(Path.Combine(folder, "plan.md")));
        var edited = await CallAsync(new { action = "file_edit", path = "plan.md", old_string = "v1", new_string = "v2" }, "s1");
        Assert.True(edited.GetProperty("ok").GetBoolean());
        Assert.Equal("draft v2", File.ReadAllText(Path.Combine(folder, "plan.md")));

        // The command runs with the session folder as its working directory, which is where
        // out.txt lands.
        var ran = await CallAsync(new { action = "shell_exec", command = "echo done> out.txt" }, "s1");
        Assert.Equal(0, ran.GetProperty("exit_code").GetInt32());
        Assert.True(File.Exists(Path.Combine(folder, "out.txt")));
        // A dir outside the session folder is refused before anything runs, so no file appears
        // there.
        var outside = await CallAsync(new { action = "shell_exec", command = "echo x> out.txt", dir = _root }, "s1");
        Assert.Equal("path_denied", outside.GetProperty("code").GetString());
        Assert.False(File.Exists(Path.Combine(_root, "out.txt")));
    }

    [Fact]
    public async Task Scheduled_session_uses_its_registered_folder()
    {
        var folder = Path.Combine(_root, "scheduled");
        Directory.CreateDirectory(folder);
        // Shared is process-wide, so the registration is always released in finally. After release
        // the same id no longer resolves.
        ScheduledTaskFolders.Shared.Register("sched-1", folder);
        try
        {
            var written = await CallAsync(new { action = "file_write", path = "r.txt", content = "done" }, "sched-1");
            Assert.True(written.GetProperty("ok").GetBoolean());
            Assert.True(File.Exists(Path.Combine(folder, "r.txt")));
        }
        finally { ScheduledTaskFolders.Shared.Release("sched-1"); }
        var after = await CallAsync(new { action = "file_write", path = "r.txt", content = "late" }, "sched-1");
        Assert.Equal("session_folder_unresolved", after.GetProperty("code").GetString());
    }

    /// <summary>
    /// Row 1 is a header that mixes a shared string and an inline string. Data rows run from 2 to
    /// dataRows + 1 with qty equal to the row number, so 5 data rows give 6 rows and qty 2 through
    /// 6.
    /// </summary>
    private static string MakeWorkbook(string path, int dataRows)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook();
        var ws = wb.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        var shared = wb.AddNewPart<SharedStringTablePart>();
        shared.SharedStringTable = new SharedStringTable(new SharedStringItem(new Text("name")), new SharedStringItem(new Text("apple")));
        data.Append(new Row(new Cell { CellReference = "A1", DataType = CellValues.SharedString, CellValue = new CellValue("0") },
            new Cell { CellReference = "B1", DataType = CellValues.InlineString, InlineString = new InlineString(new Text("qty")) }) { RowIndex = 1 });
        for (uint r = 2; r < 2 + dataRows; r++)
            data.Append(new Row(new Cell { CellReference = "A" + r, DataType = CellValues.SharedString, CellValue = new CellValue("1") },
                new Cell { CellReference = "B" + r, CellValue = new CellValue(r.ToString()) }) { RowIndex = r });
        ws.Worksheet = new Worksheet(data);
        wb.Workbook.AppendChild(new Sheets(new Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Stock" }));
        return path;
    }

    [Fact]
    public void Workbook_previews_as_markdown_and_long_sheets_are_cut()
    {
        var path = MakeWorkbook(Path.Combine(_root, "book.xlsx"), 5);
        var md = FilePreviewContent.Load(path).Text;
        Assert.Contains("## Stock", md);
        Assert.Contains("| name | qty |", md);
        Assert.Contains("| apple | 2 |", md);

        // With a limit of 2 only data rows 2 and 3 (qty 2, 3) appear. The total "共 6 行" counts the
        // header plus all 5 data rows.
        var cut = NativeAPIServer.ReadXlsxToMarkdownForPreview(path, null, 2);
        Assert.Contains("| apple | 3 |", cut);
        Assert.DoesNotContain("| apple | 4 |", cut);
        Assert.Contains("共 6 行", cut);
    }

    [Fact]
    public async Task Excel_panel_writes_a_cell_and_reads_it_back()
    {
        var path = MakeWorkbook(Path.Combine(_root, "panel.xlsx"), 1);
        var q = "?path=" + Uri.EscapeDataString(path);
        // Column C has no cells yet, so the write has to add one. Row index 1 in the reply is
        // sheet row 2, and row[2] is column C.
        var write = JsonSerializer.Deserialize<JsonElement>(await _http.GetStringAsync(_base + "v1/excel/write" + q + "&cell=C2&value=fresh"));
        Assert.True(write.GetProperty("ok").GetBoolean());
        var read = JsonSerializer.Deserialize<JsonElement>(await _http.GetStringAsync(_base + "v1/excel/read" + q));
        var row = read.GetProperty("sheets")[0].GetProperty("rows")[1];
        Assert.Equal("apple", row[0].GetString());
        Assert.Equal("fresh", row[2].GetString());
    }
    [Fact]
    public async Task New_office_files_are_real_documents_and_never_overwrite_an_existing_file()
    {
        foreach (var (name, create) in new (string, Func<string, string?, Task>)[] {
            ("a.docx", OfficeWorkspaceFiles.CreateWordAsync), ("b.xlsx", OfficeWorkspaceFiles.CreateWorkbookAsync), ("c.pptx", OfficeWorkspaceFiles.CreatePresentationAsync) })
        {
            var path = Path.Combine(_root, name);
            // The baseline passed in at creation is what a later read reports. Creating again on
            // the same path must throw IOException rather than overwrite.
            await create(path, OfficeWorkspaceFiles.CreateBaseline(path));
            var snapshot = await OfficeLocalFile.ReadAsync(path);
            Assert.Equal(OfficeWorkspaceFiles.CreateBaseline(path), snapshot.Baseline);
            await Assert.ThrowsAsync<IOException>(() => create(path, null));
        }
        Assert.Contains("第 1 页", FilePreviewContent.PptxToMarkdown(Path.Combine(_root, "c.pptx")));
    }

    [Fact]
    public void Slides_are_previewed_in_presentation_order()
    {
        var path = Path.Combine(_root, "order.pptx");
        using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
        {
            var pres = doc.AddPresentationPart();
            string Slide(string text)
            {
                var part = pres.AddNewPart<SlidePart>();
                part.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(
                    new P.TextBody(new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text(text))))))));
                return pres.GetIdOfPart(part);
            }
            // The second slide's part is created first, so part order differs from the SlideIdList
            // order. The preview must follow the list.
            var second = Slide("second");
            pres.Presentation = new P.Presentation(new P.SlideIdList(
                new P.SlideId { Id = 256U, RelationshipId = Slide("first") }, new P.SlideId { Id = 257U, RelationshipId = second }));
        }
        var items = FilePreviewContent.PptxToMarkdown(path).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- "));
        Assert.Equal(new[] { "- first", "- second" }, items);
    }

    [Fact]
    public void Recent_files_are_kept_per_account_newest_first()
    {
        var history = Path.Combine(_root, "recent.json");
        var a = Path.Combine(_root, "a.md");
        var b = Path.Combine(_root, "b.md");
        File.WriteAllText(a, "");
        File.WriteAllText(b, "");
        OfficeWorkspaceFiles.Remember(history, "me", a);
        OfficeWorkspaceFiles.Remember(history, "me", b);
        // Remembering a again moves it back to the front. The entry for "other" is never listed
        // under "me".
        OfficeWorkspaceFiles.Remember(history, "me", a);
        OfficeWorkspaceFiles.Remember(history, "other", b);
        Assert.Equal(new[] { a, b }, OfficeWorkspaceFiles.List(history, "me").Select(r => r.Path));
        // A file that no longer exists drops out of the list.
        File.Delete(a);
        Assert.Equal(new[] { b }, OfficeWorkspaceFiles.List(history, "me").Select(r => r.Path));
    }

    [Fact]
    public void Clipboard_snapshots_are_per_account_and_the_oldest_is_dropped()
    {
        // After the third Put for the same account, k1 is gone. A different account never reads
        // another's key, and a 51-character value is refused with IOException.
        var store = new OfficeClipboardStore(100, 1000, 2);
        store.Put("t", "u", "k1", "one");
        Assert.Null(store.Read("t", "other", "k1"));
        store.Put("t", "u", "k2", "two");
        store.Put("t", "u", "k3", "three");
        Assert.Null(store.Read("t", "u", "k1"));
        Assert.Equal("three", store.Read("t", "u", "k3"));
        Assert.Throws<IOException>(() => store.Put("t", "u", "big", new string('x', 51)));
    }

    [Fact]
    public void An_agile_encrypted_container_is_accepted_and_one_whose_chain_loops_is_refused()
    {
        // CFB with 512-byte sectors: 0 FAT, 1 directory, 2-9 EncryptionInfo, 10-17 EncryptedPackage (4096 bytes each, no mini stream).
        var bytes = new byte[512 * 19];
        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(bytes, 0);
        void U16(int p, int v) => BitConverter.GetBytes((ushort)v).CopyTo(bytes, p);
        void U32(int p, uint v) => BitConverter.GetBytes(v).CopyTo(bytes, p);
        U16(0x1E, 9); U16(0x20, 6); U32(0x2C, 1); U32(0x30, 1); U32(0x3C, 0xFFFFFFFE); U32(0x44, 0xFFFFFFFE);
        for (var i = 1; i < 109; i++) U32(0x4C + i * 4, 0xFFFFFFFF);
        // Sector 0 is marked as a FAT sector and the directory chain ends at sector 1. Each
        // stream's sectors link to the next, ending at 9 and 17.
        U32(512, 0xFFFFFFFD); U32(516, 0xFFFFFFFE);
        for (var s = 2; s < 18; s++) U32(512 + s * 4, s is 9 or 17 ? 0xFFFFFFFE : (uint)s + 1);
        void Entry(int i, string name, byte type, uint start, uint size)
        {
            Encoding.Unicode.GetBytes(name).CopyTo(bytes, 1024 + i * 128);
            U16(1024 + i * 128 + 0x40, (name.Length + 1) * 2); bytes[1024 + i * 128 + 0x42] = type;
            U32(1024 + i * 128 + 0x74, start); U32(1024 + i * 128 + 0x78, size);
        }
        Entry(0, "Root Entry", 5, 0xFFFFFFFE, 0);
        Entry(1, "EncryptionInfo", 2, 2, 4096);
        Entry(2, "EncryptedPackage", 2, 10, 4096);
        U16(1536, 4); U16(1538, 4); U32(1540, 0x40);
        U32(5632, 100);
        OfficeLocalFile.Validate("locked.xlsx", bytes);

        U32(516, 1);   // the directory sector now points at itself
        // Validation has to notice the cycle and throw IOException instead of following the chain
        // for ever.
        Assert.Throws<IOException>(() => OfficeLocalFile.Validate("locked.xlsx", bytes));
    }
    private sealed class StubHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request);
    }

    /// <summary>
    /// Requests to the chat events path go to the given delegate. Every other request is recorded
    /// as a report and answered with code 0.
    /// </summary>
    private (TaskExecutor, List<(string Url, string Body)>) Executor(Func<HttpRequestMessage, HttpResponseMessage> chat)
    {
        var config = new ConfigManager(Path.Combine(_root, "cfg"), Path.Combine(_root, "no-servers.json"));
        config.Set("api_base_url", "http://api.test");
        var reports = new List<(string, string)>();
        var http = new HttpClient(new StubHandler(async req =>
        {
            if (req.RequestUri!.AbsolutePath == "/api/native/chat/events") return chat(req);
            reports.Add((req.RequestUri.PathAndQuery, await req.Content!.ReadAsStringAsync()));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"code\":0}") };
        }));
        return (new TaskExecutor(new ServerlessAPIClient(config, new CredentialManager(), http), config, http), reports);
    }

    [Fact]
    public async Task Scheduled_task_runs_in_its_session_folder_and_its_result_is_reported()
    {
        var folder = Path.Combine(_root, "session");
        (bool, string?) seen = default;
        string chatBody = "";
        var (executor, reports) = Executor(req =>
        {
            // Captured during the chat call to show the folder is registered while the task runs.
            // It is checked again as released once the task ends.
            seen = ScheduledTaskFolders.Shared.Lookup("sched-9");
            chatBody = req.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(
                "data: {\"type\":\"chunk\",\"content\":\"report \"}\n\ndata: {\"type\":\"chunk\",\"content\":\"ready\"}\n\ndata: {\"type\":\"done\"}\n\n") };
        });
        await executor.ExecuteScheduledTaskAsync(42, "weekly", "write the weekly report", "sched-9", folder);

        Assert.Equal((true, folder), seen);
        Assert.Contains("\"session_id\":\"sched-9\"", chatBody);
        var (url, body) = Assert.Single(reports);
        Assert.Contains("action=task_result&task_id=42", url);
        // The two chunks are joined in order: "report " + "ready".
        Assert.Contains("\"text\":\"report ready\"", body);
        Assert.Contains("\"status\":\"completed\"", body);
        Assert.False(ScheduledTaskFolders.Shared.Lookup("sched-9").Known);
    }

    [Fact]
    public async Task A_failed_feishu_task_is_answered_on_its_feishu_message()
    {
        // The chat call returns 500. The failure still has to reach the feishu result, carrying
        // the loading message id and "HTTP 500".
        var (executor, reports) = Executor(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        await executor.ExecuteAsync("chat", "hi", "", new List<string>(), "t-1", sessionId: "s1",
            extra: new { source = "feishu", chat_id = "c", union_id = "u", loading_message_id = "lm-1" });
        var (url, body) = Assert.Single(reports);
        Assert.Contains("feishu_task_result", url);
        Assert.Contains("\"loading_message_id\":\"lm-1\"", body);
        Assert.Contains("HTTP 500", body);
    }
}
