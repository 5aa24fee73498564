using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace AIAssistantClient.Services;

/// <summary>
/// 本机工具服务（127.0.0.1:9123）：聊天的 tool_invoke 经 POST / 转来（带会话头），
/// Excel 面板经 GET /v1/excel/* 读写工作簿。本机文件/命令动作先按 NativeCallScope 判会话文件夹，
/// 再按 PathClamp 判路径（命令在会话文件夹里跑）；截屏、键鼠输入与 webview_* 页面工具也在这里执行；
/// 不认识的动作回 ok=false。
/// </summary>
public sealed class NativeAPIServer
{
    public const int DefaultPort = 9123;

    private TcpListener? _listener;
    private readonly int _port;

    /// <summary>按会话 id 查它的工作文件夹；本机查不到这个会话时返回 null。</summary>
    public Func<string, ConversationFolder?> ConversationFolderOf { get; set; } = _ => null;
    /// <summary>当前会话 id 与它的交互文件夹。</summary>
    public Func<string?> CurrentSessionId { get; set; } = () => null;
    public Func<string?> InteractiveFolder { get; set; } = () => null;
    /// <summary>office_editor 交给打开着这个文件的编辑器（工具输入、会话 id、文件夹绑定 → 回复）。</summary>
    public Func<string, string, FolderBinding, Task<string>>? OfficeEditorTool { get; set; }
    /// <summary>webview_* 页面工具交侧边面板执行（动作名、工具输入 → 回执，落点判不出的由它回绝）。</summary>
    public Func<string, IReadOnlyDictionary<string, JsonElement>, Task<object>>? WebviewTool { get; set; }
    /// <summary>oss_upload 与截图走聊天附件的上传链接；未设时上传失败。</summary>
    public ServerlessAPIClient? Api { get; set; }
    public IScreenCaptureService ScreenCapture { get; set; } = new ScreenCaptureService();
    /// <summary>screen_control 只操作这里放行的应用（进程名，AppState.IsAppAuthorized）。</summary>
    public Func<string, bool> AppAuthorized { get; set; } = _ => false;
    /// <summary>普通聊天（无文件夹）下相对路径的落点。</summary>
    public string WorkspaceDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SWork");

    public NativeAPIServer(int port = DefaultPort) => _port = port;

    /// <summary>
    /// 只监听回环地址。用 TcpListener 而非 HttpListener：后者在 Windows 上绑 127.0.0.1 需要管理员
    /// 预留 URL。请求只有两种：带 Content-Length 的 POST /，和 GET /v1/excel/*；每个连接答一次即关。
    /// 端口被占时返回 false（本地服务异常），不抛出。
    /// </summary>
    public bool Start()
    {
        if (_listener != null) return true;
        var listener = new TcpListener(IPAddress.Loopback, _port);
        try { listener.Start(); }
        catch (SocketException ex)
        {
            Logger.Warn($"[NativeAPI] 本机工具服务启动失败 127.0.0.1:{_port}：{ex.Message}");
            return false;
        }
        _listener = listener;
        Logger.Info($"[NativeAPI] 本机工具服务已启动 127.0.0.1:{_port}");
        _ = Task.Run(() => AcceptLoopAsync(listener));
        return true;
    }

    public void Stop()
    {
        if (_listener == null) return;
        _listener.Stop();
        _listener = null;
        Logger.Info("[NativeAPI] 本机工具服务已停止");
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using var connection = client;
        var stream = connection.GetStream();
        string body;
        try
        {
            // 请求头读到空行为止，正文按 Content-Length 补足。
            var buffer = new List<byte>();
            var chunk = new byte[8192];
            int headerEnd;
            while ((headerEnd = IndexOfBlankLine(buffer)) < 0)
            {
                var n = await stream.ReadAsync(chunk);
                if (n == 0 || buffer.Count > 64 * 1024) return;
                buffer.AddRange(chunk.AsSpan(0, n).ToArray());
            }
            var lines = Encoding.ASCII.GetString(buffer.GetRange(0, headerEnd).ToArray()).Split("\r\n");
            var requestLine = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            var length = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var len) ? len : 0;
            var content = buffer.Skip(headerEnd + 4).ToList();
            while (content.Count < length)
            {
                var n = await stream.ReadAsync(chunk);
                if (n == 0) return;
                content.AddRange(chunk.AsSpan(0, n).ToArray());
            }
            var method = requestLine[0];
            var target = new Uri("http://127.0.0.1" + (requestLine.Length > 1 ? requestLine[1] : "/"));
            if (method == "GET" && target.AbsolutePath.StartsWith("/v1/excel/", StringComparison.Ordinal))
                body = Excel(target.AbsolutePath["/v1/excel/".Length..], System.Web.HttpUtility.ParseQueryString(target.Query));
            else if (method == "POST" && target.AbsolutePath == "/")
                body = await InvokeAsync(Encoding.UTF8.GetString(content.ToArray()), headers.GetValueOrDefault(NativeCallScope.SessionHeader));
            else body = Error("not_found", "未知接口：" + method + " " + target.AbsolutePath);
        }
        catch (Exception ex)
        {
            Logger.Warn("[NativeAPI] 请求失败：" + ex.Message);
            body = Error("exception", ex.Message);
        }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(bytes);
        }
        catch (Exception ex) { Logger.Warn("[NativeAPI] 回写失败：" + ex.Message); }
    }

    private static int IndexOfBlankLine(List<byte> b)
    {
        for (int i = 0; i + 3 < b.Count; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    private static string Ok(object extra)
    {
        var d = JsonSerializer.SerializeToNode(extra)!.AsObject();
        d["ok"] = true;
        return d.ToJsonString(CriteriaExtractor.RequestJson);
    }

    private static string Error(string code, string message)
        => JsonSerializer.Serialize(new { ok = false, code, error = message }, CriteriaExtractor.RequestJson);

    /// <summary>一次工具调用：会话 → 文件夹绑定 → 拒绝判定 → 路径判定 → 执行。</summary>
    internal async Task<string> InvokeAsync(string toolInputJson, string? sessionId)
    {
        JsonElement input;
        try { input = JsonSerializer.Deserialize<JsonElement>(toolInputJson); }
        catch (JsonException ex) { return Error("bad_input", "参数解析失败：" + ex.Message); }
        if (input.ValueKind != JsonValueKind.Object) return Error("bad_input", "参数必须是 JSON 对象");
        var action = JsonRead.StrOrNull(input, "action") ?? "";
        var sid = (sessionId ?? "").Trim();
        var binding = NativeCallScope.Resolve(sid, ScheduledTaskFolders.Shared.Lookup(sid),
            ConversationFolderOf(sid)!, CurrentSessionId(), InteractiveFolder());
        // 编辑器托管的文档由编辑器一侧按它的会话归属判定。
        if (action == "office_editor" && OfficeEditorTool != null) return await OfficeEditorTool(toolInputJson, sid, binding);
        if (NativeCallScope.DenyReason(action, binding) is { } deny)
        {
            Logger.Warn($"[NativeAPI] 拒绝 {action}：{deny}");
            return Error("session_folder_unresolved", deny);
        }
        var folderRoot = binding.Kind == FolderBindingKind.Folder ? binding.Folder : null;
        string? Resolve(string? requested, PathIntent intent, out string? denied)
        {
            denied = null;
            if (string.IsNullOrEmpty(requested)) { denied = "缺少 path"; return null; }
            var r = PathClamp.Resolve(requested, intent, folderRoot, WorkspaceDir);
            if (r.Allowed) return r.Resolved;
            Logger.Warn("[NativeAPI] " + r.DenyLog);
            denied = r.DenyMessage;
            return null;
        }
        var pathArg = JsonRead.StrOrNull(input, "path") ?? JsonRead.StrOrNull(input, "file_path");
        try
        {
            switch (action)
            {
                case "file_read" or "read_file":
                {
                    var p = Resolve(pathArg, PathIntent.Read, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    return Ok(new { path = p, content = File.ReadAllText(p) });
                }
                case "file_write" or "write_file":
                {
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                    File.WriteAllText(p, JsonRead.StrOrNull(input, "content") ?? "");
                    return Ok(new { path = p });
                }
                case "file_list" or "list_files":
                {
                    var p = Resolve(JsonRead.StrOrNull(input, "dir") ?? pathArg ?? folderRoot ?? WorkspaceDir, PathIntent.Read, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    var entries = new DirectoryInfo(p).EnumerateFileSystemInfos()
                        .Select(e => new { name = e.Name, is_dir = e is DirectoryInfo, size = (e as FileInfo)?.Length }).ToList();
                    return Ok(new { path = p, entries });
                }
                case "file_delete" or "delete_file":
                {
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    File.Delete(p);
                    return Ok(new { path = p });
                }
                case "dir_create":
                {
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    Directory.CreateDirectory(p);
                    return Ok(new { path = p });
                }
                case "file_move" or "move_file":
                {
                    var src = Resolve(JsonRead.StrOrNull(input, "src") ?? pathArg, PathIntent.Write, out var denied);
                    if (src == null) return Error("path_denied", denied!);
                    var dest = Resolve(JsonRead.StrOrNull(input, "dest") ?? JsonRead.StrOrNull(input, "destination"), PathIntent.Write, out denied);
                    if (dest == null) return Error("path_denied", denied!);
                    File.Move(src, dest);
                    return Ok(new { src, dest });
                }
                case "read_excel":
                {
                    var p = Resolve(pathArg, PathIntent.Read, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    return ReadWorkbook(p, JsonRead.StrOrNull(input, "sheet"));
                }
                case "write_excel":
                {
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    return WriteWorkbook(p, JsonRead.StrOrNull(input, "sheet"), Flatten(input.TryGetProperty("cells", out var c) ? c : default));
                }
                case "file_edit":
                {
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    if (JsonRead.StrOrNull(input, "new_string") is not { } replacement) return Error("bad_input", "缺少 new_string");
                    var text = File.ReadAllText(p);
                    var old = JsonRead.StrOrNull(input, "old_string") ?? "";
                    var at = old.Length == 0 ? -1 : text.IndexOf(old, StringComparison.Ordinal);
                    if (at < 0) return Error("no_match", "文件里找不到 old_string：" + p);
                    File.WriteAllText(p, text[..at] + replacement + text[(at + old.Length)..]);
                    return Ok(new { path = p });
                }
                // file_scan 是不带条件的 file_search：整理文件夹前列出其中全部文件。
                case "file_search" or "file_scan":
                {
                    var p = Resolve(JsonRead.StrOrNull(input, "dir") ?? pathArg ?? folderRoot ?? WorkspaceDir, PathIntent.Read, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    var query = JsonRead.StrOrNull(input, "query") ?? "";
                    var ext = JsonRead.StrOrNull(input, "ext")?.TrimStart('.');
                    var files = new DirectoryInfo(p).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true })
                        .Where(f => f.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                    && (ext == null || f.Extension.Equals("." + ext, StringComparison.OrdinalIgnoreCase)))
                        .Take(500).Select(f => new { path = f.FullName, size = f.Length, modified = f.LastWriteTime }).ToList();
                    return Ok(new { dir = p, files });
                }
                // 先判完全部路径再动：有一条越界就一个都不移动。
                case "file_organize_apply":
                {
                    var plan = new List<(string Src, string Dest)>();
                    foreach (var m in Items(input, "moves"))
                    {
                        var src = Resolve(JsonRead.StrOrNull(m, "src"), PathIntent.Write, out var denied);
                        var dest = src == null ? null : Resolve(JsonRead.StrOrNull(m, "dest"), PathIntent.Write, out denied);
                        if (dest == null) return Error("path_denied", denied!);
                        plan.Add((src!, dest));
                    }
                    foreach (var (src, dest) in plan)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Move(src, dest);
                    }
                    return Ok(new { moved = plan.Count });
                }
                case "shell_exec":
                {
                    if (JsonRead.StrOrNull(input, "command") is not { } command) return Error("bad_input", "缺少 command");
                    var cwd = Resolve(JsonRead.StrOrNull(input, "dir") ?? folderRoot ?? WorkspaceDir, PathIntent.Write, out var denied);
                    if (cwd == null) return Error("path_denied", denied!);
                    Directory.CreateDirectory(cwd);
                    // cmd 先切到 UTF-8 代码页，输出才按 UTF-8 读得对。
                    return Run(OperatingSystem.IsWindows() ? new ProcessStartInfo("cmd.exe", $"/s /c \"chcp 65001>nul & {command}\"")
                        : new ProcessStartInfo("/bin/sh", new[] { "-c", command }), cwd);
                }
                // officecli <command> <文件> [args…]：文件按 PathClamp 判过再交给它。
                case "officecli":
                {
                    if (ResolveOfficeCliExe() is not { } exe) return Error("officecli_missing", "本机没有装 OfficeCLI");
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    var args = new[] { JsonRead.StrOrNull(input, "command") ?? "view", p }.Concat(Items(input, "args").Select(a => a.ToString()));
                    return Run(CriteriaExtractorHost.OfficeCli(exe, args), Path.GetDirectoryName(p)!);
                }
                case "oss_upload":
                {
                    var p = Resolve(pathArg, PathIntent.Read, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    var up = await UploadAsync(p);
                    return up.OssUrl != null ? Ok(new { path = p, url = up.OssUrl })
                        : Error("upload_failed", up.QuotaMessage ?? up.FailureReason ?? "上传失败");
                }
                case "file_download":
                {
                    var p = Resolve(pathArg, PathIntent.Write, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(50) };
                    var bytes = await http.GetByteArrayAsync(JsonRead.StrOrNull(input, "url"));
                    Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                    await File.WriteAllBytesAsync(p, bytes);
                    return Ok(new { path = p, size = bytes.Length });
                }
                case "project_memory_append":
                {
                    if (folderRoot == null) return Error("no_folder", "这个会话没有项目文件夹，记不了项目记忆");
                    ProjectMemoryStore.AppendNote(folderRoot, JsonRead.StrOrNull(input, "text") ?? "");
                    return Ok(new { path = ProjectMemoryBoard.MemoryPath(folderRoot) });
                }
                case "open_file" or "reveal_file":
                {
                    var p = Resolve(pathArg, PathIntent.Read, out var denied);
                    if (p == null) return Error("path_denied", denied!);
                    Process.Start(action == "open_file" ? new ProcessStartInfo(p) { UseShellExecute = true }
                        : new ProcessStartInfo("explorer.exe", $"/select,\"{p}\""));
                    return Ok(new { path = p });
                }
                case "screen_capture":
                {
                    var (shot, resolution) = await ScreenCapture.CaptureScreenAsync();
                    if (shot == null) return Error("capture_failed", "截屏失败");
                    return Ok(new { path = shot, resolution, url = (await UploadAsync(shot)).OssUrl });
                }
                case "screen_control":
                    return ScreenInput.Run(JsonRead.StrOrNull(input, "operation") ?? "", input, AppAuthorized) is { } refused
                        ? Error("app_not_authorized", refused) : Ok(new { });
                case var _ when action.StartsWith("webview_", StringComparison.Ordinal) && WebviewTool != null:
                    return await WebviewAsync(action, input);
                default:
                    return Error("unsupported_action", "本机不支持这个动作：" + action);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OpenXmlPackageException or InvalidDataException)
        {
            return Error("io_error", ex.Message);
        }
    }

    private static IEnumerable<JsonElement> Items(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>跑一个命令行程序，最多等 50 秒（转发工具调用的一方只等 58 秒），回退出码与输出。</summary>
    private static string Run(ProcessStartInfo psi, string workingDirectory)
    {
        psi.WorkingDirectory = workingDirectory;
        return CriteriaExtractorHost.RunTool(psi, 50) is { } r ? Ok(new { exit_code = r.ExitCode, stdout = r.Stdout, stderr = r.Stderr })
            : Error("timed_out", "命令 50 秒内没有结束，已终止");
    }

    /// <summary>本机文件传到对象存储（聊天附件的上传链接），回公开地址或失败原因。</summary>
    private async Task<ServerlessAPIClient.ChatAttachmentUploadResult> UploadAsync(string path)
        => Api == null ? new ServerlessAPIClient.ChatAttachmentUploadResult { FailureReason = "未登录" }
            : await Api.ChatAttachmentUploadAsync(await File.ReadAllBytesAsync(path), Path.GetFileName(path), AutoExpenseService.MimeOf(path));

    /// <summary>
    /// webview_* 页面工具交侧边面板执行（它按 tab_id 判落点并回绝判不出的），网页截图传上去给模型看。
    /// </summary>
    private async Task<string> WebviewAsync(string action, JsonElement input)
    {
        var p = input.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.Clone());
        var result = await WebviewTool!(action, p);
        if (result is Dictionary<string, object> d && d.GetValueOrDefault("path") is string shot) d["url"] = (await UploadAsync(shot)).OssUrl!;
        return JsonSerializer.Serialize(result, CriteriaExtractor.RequestJson);
    }

    /// <summary>JSON 对象摊平成字符串字典：非字符串值取原始 JSON 文本；不是对象时为空。</summary>
    internal static Dictionary<string, string> Flatten(JsonElement o)
        => o.ValueKind == JsonValueKind.Object
            ? o.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ValueKind == JsonValueKind.String ? x.Value.GetString() ?? "" : x.Value.GetRawText())
            : new Dictionary<string, string>();

    /// <summary>Excel 面板：GET /v1/excel/read?path=&amp;sheet= 与 /v1/excel/write?path=&amp;sheet=&amp;cell=&amp;value=。</summary>
    private string Excel(string op, System.Collections.Specialized.NameValueCollection q)
    {
        var intent = op == "write" ? PathIntent.Write : PathIntent.Read;
        var r = PathClamp.Resolve(q["path"] ?? "", intent, null, WorkspaceDir);
        if (!r.Allowed) return Error("path_denied", r.DenyMessage!);
        return op switch
        {
            "read" => ReadWorkbook(r.Resolved, q["sheet"]),
            "write" when q["cell"] is { } cell => WriteWorkbook(r.Resolved, q["sheet"], new Dictionary<string, string> { [cell] = q["value"] ?? "" }),
            _ => Error("not_found", "未知的表格接口：" + op),
        };
    }

    private static string ReadWorkbook(string path, string? sheet)
    {
        var sheets = ReadSheets(path, sheet, int.MaxValue);
        if (sheets.Count == 0) return Error("sheet_not_found", "找不到工作表：" + sheet);
        return Ok(new { path, sheets = sheets.Select(s => new { name = s.Name, rows = s.Rows }) });
    }

    private static string WriteWorkbook(string path, string? sheet, Dictionary<string, string> cells)
    {
        using var doc = SpreadsheetDocument.Open(path, true);
        var wb = doc.WorkbookPart!;
        var s = wb.Workbook.Sheets!.Elements<Sheet>().FirstOrDefault(x => sheet == null || x.Name == sheet);
        if (s == null) return Error("sheet_not_found", "找不到工作表：" + sheet);
        var data = ((WorksheetPart)wb.GetPartById(s.Id!)).Worksheet.GetFirstChild<SheetData>()!;
        foreach (var (reference, value) in cells)
        {
            var (col, rowIndex) = ParseRef(reference);
            var row = data.Elements<Row>().FirstOrDefault(x => x.RowIndex?.Value == rowIndex);
            if (row == null)
            {
                row = new Row { RowIndex = rowIndex };
                data.InsertBefore(row, data.Elements<Row>().FirstOrDefault(x => x.RowIndex?.Value > rowIndex));
            }
            var cellRef = reference.ToUpperInvariant();
            var cell = row.Elements<Cell>().FirstOrDefault(x => x.CellReference?.Value == cellRef);
            if (cell == null)
            {
                cell = new Cell { CellReference = cellRef };
                row.InsertBefore(cell, row.Elements<Cell>().FirstOrDefault(x => ParseRef(x.CellReference!.Value!).Col > col));
            }
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                cell.InlineString = null;
                cell.DataType = null;
                cell.CellValue = new CellValue(value);
            }
            else
            {
                cell.CellValue = null;
                cell.DataType = CellValues.InlineString;
                cell.InlineString = new InlineString(new Text(value));
            }
        }
        doc.Save();
        return Ok(new { path, written = cells.Count });
    }

    /// <summary>"B12" → (2, 12)。</summary>
    private static (int Col, uint Row) ParseRef(string reference)
    {
        int col = 0, i = 0;
        var r = reference.ToUpperInvariant();
        for (; i < r.Length && r[i] is >= 'A' and <= 'Z'; i++) col = col * 26 + r[i] - 'A' + 1;
        if (col == 0 || !uint.TryParse(r[i..], out var row) || row == 0) throw new IOException("单元格地址无效：" + reference);
        return (col, row);
    }

    private sealed record SheetRows(string Name, List<List<string>> Rows, int TotalRows);

    /// <summary>按工作表读出前 maxRows 行的显示文本（共享字符串、内联字符串、布尔值已解出）。</summary>
    private static List<SheetRows> ReadSheets(string path, string? sheet, int maxRows)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart!;
        var shared = wb.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(x => x.InnerText).ToList() ?? new();
        var result = new List<SheetRows>();
        foreach (var s in wb.Workbook.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            if (sheet != null && s.Name != sheet) continue;
            var rows = ((WorksheetPart)wb.GetPartById(s.Id!)).Worksheet.GetFirstChild<SheetData>()?.Elements<Row>().ToList() ?? new();
            var list = new List<List<string>>();
            foreach (var row in rows.Take(maxRows))
            {
                var line = new List<string>();
                foreach (var cell in row.Elements<Cell>())
                {
                    var col = cell.CellReference?.Value is { } cr ? ParseRef(cr).Col : line.Count + 1;
                    while (line.Count < col - 1) line.Add("");
                    var raw = cell.CellValue?.Text ?? "";
                    line.Add(cell.DataType?.Value == CellValues.SharedString && int.TryParse(raw, out var idx) && idx < shared.Count ? shared[idx]
                        : cell.DataType?.Value == CellValues.InlineString ? cell.InlineString?.InnerText ?? ""
                        : cell.DataType?.Value == CellValues.Boolean ? (raw == "1" ? "TRUE" : "FALSE")
                        : raw);
                }
                list.Add(line);
            }
            result.Add(new SheetRows(s.Name?.Value ?? "", list, rows.Count));
        }
        return result;
    }

    /// <summary>文件预览：工作簿转 Markdown 表格，每张表一个小标题，只取前 maxRows 行。</summary>
    public static string ReadXlsxToMarkdownForPreview(string path, string? sheet, int maxRows)
    {
        var sb = new StringBuilder();
        foreach (var s in ReadSheets(path, sheet, maxRows + 1))
        {
            sb.AppendLine("## " + s.Name).AppendLine();
            if (s.Rows.Count == 0) { sb.AppendLine("（空表）").AppendLine(); continue; }
            int cols = Math.Max(1, s.Rows.Max(r => r.Count));
            for (int r = 0; r < s.Rows.Count; r++)
            {
                var cells = Enumerable.Range(0, cols).Select(c => c < s.Rows[r].Count ? s.Rows[r][c].Replace("|", "\\|").Replace("\n", " ").Trim() : "");
                sb.Append("| ").Append(string.Join(" | ", cells)).AppendLine(" |");
                if (r == 0) sb.Append("| ").Append(string.Join(" | ", Enumerable.Repeat("---", cols))).AppendLine(" |");
            }
            if (s.TotalRows > maxRows + 1) sb.AppendLine().AppendLine($"> 共 {s.TotalRows} 行，只渲染前 {maxRows} 行。");
            sb.AppendLine();
        }
        var md = sb.ToString().Trim();
        return md.Length == 0 ? "（这个工作簿没有工作表）" : md;
    }

    /// <summary>OfficeCLI 可执行文件：先找程序目录，再找 PATH；找不到返回 null。</summary>
    public static string? ResolveOfficeCliExe()
    {
        var name = OperatingSystem.IsWindows() ? "officecli.exe" : "officecli";
        var dirs = new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "officecli") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var dir in dirs)
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }
}
