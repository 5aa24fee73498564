using System.Net;
using System.Net.WebSockets;
using System.Text;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

/// <summary>
/// Each test gets its own temp directory, deleted when the test is disposed.
/// </summary>
public class ServicesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("svctest").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>每个请求交给 respond；记下收到的请求（方法 + 路径与查询）。</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<string> Seen { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Locked because the client may send requests from several threads.
            lock (Seen) Seen.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
            return Task.FromResult(respond(request));
        }
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private ConfigManager Config()
    {
        var cfg = new ConfigManager(Path.Combine(_dir, "cfg"), Path.Combine(_dir, "none.json"));
        cfg.Set("api_base_url", "http://127.0.0.1:1");
        return cfg;
    }

    /// <summary>Starts <paramref name="listener"/> on a free 127.0.0.1 port and names it as the settings' API base.</summary>
    private ConfigManager ServeApi(HttpListener listener)
    {
        var port = ChatServiceTests.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var cfg = Config();
        cfg.Set("api_base_url", $"http://127.0.0.1:{port}");
        return cfg;
    }

    // ── 更新 ──

    [Fact]
    public async Task Update_check_stages_a_newer_version_and_install_aborts_once_it_is_withdrawn()
    {
        // Version 99.0.0 keeps the feed newer than the running build. The package URL is served by
        // the handler as 1000 zero bytes.
        var feed = """{"code":0,"data":{"version":"99.0.0","notes":"- 修复","url":"http://127.0.0.1:1/pkg/setup-99.exe"}}""";
        var handler = new Handler(r => r.RequestUri!.AbsolutePath == "/pkg/setup-99.exe"
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1000]) }
            : Json(feed));
        var svc = new UpdateCheckService(Config(), new HttpClient(handler), Path.Combine(_dir, "updates"));

        await svc.CheckAsync();
        // With no feed URL set, the default path is used and the current version is sent as a
        // query.
        Assert.StartsWith("GET /client/update/latest?current=", handler.Seen[0]);
        Assert.True(svc.UpdateAvailable);
        Assert.True(svc.UpdateReady);
        Assert.Equal("99.0.0", svc.StagedVersion);
        Assert.True(File.Exists(Path.Combine(_dir, "updates", "99.0.0", "setup-99.exe")));

        // 安装前重验：服务端已不再给这个版本 → 撤回，不装。
        feed = """{"code":0,"data":{"version":""}}""";
        await svc.InstallAsync(explicitUserAction: true);
        Assert.False(svc.UpdateReady);
        Assert.Null(svc.StagedVersion);
        Assert.Contains("撤回", svc.UpdateError);
        Assert.False(svc.InstallBusy);
    }

    [Fact]
    public async Task Update_check_reports_a_failed_feed_and_a_failed_download()
    {
        // The handler captures status: the first check gets 500, and after the change below the
        // feed works but /pkg/ answers 404.
        var status = HttpStatusCode.InternalServerError;
        var handler = new Handler(r => r.RequestUri!.AbsolutePath.StartsWith("/pkg/")
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : Json("""{"version":"99.0.0","url":"http://127.0.0.1:1/pkg/setup.exe"}""", status));
        var cfg = Config();
        // FeedUrlKey replaces the default feed path.
        cfg.Set(UpdateCheckService.FeedUrlKey, "http://127.0.0.1:1/feed.json");
        var svc = new UpdateCheckService(cfg, new HttpClient(handler), Path.Combine(_dir, "updates"));

        await svc.CheckAsync();
        Assert.StartsWith("GET /feed.json?current=", handler.Seen[0]);
        Assert.StartsWith("检查更新失败", svc.UpdateError);
        Assert.False(svc.UpdateAvailable);

        status = HttpStatusCode.OK;
        await svc.CheckAsync();
        Assert.StartsWith("下载更新失败", svc.UpdateError);
        // A failed download still leaves the update known as available, but not ready and not
        // downloading.
        Assert.True(svc.UpdateAvailable);
        Assert.False(svc.UpdateReady);
        Assert.False(svc.IsDownloading);
    }

    // ── 语音 ──

    [Fact]
    public async Task Voice_transcription_goes_out_authless_with_no_sign_in_headers()
    {
        using var listener = new HttpListener();
        var cfg = ServeApi(listener);
        cfg.DeviceId = "dev1";
        // ApiHttp is set up with a device id, so a missing X-Device-ID header shows the
        // transcription call leaves it out.
        ApiHttp.Init(cfg, new CredentialManager());

        // Started before the listener waits for a context and awaited only after the response is
        // written. Awaiting first would deadlock.
        var transcribing = new VoiceService(cfg, new CredentialManager(), null!).TranscribeAsync(new byte[] { 1, 2 });
        var ctx = await listener.GetContextAsync();
        var headers = ctx.Request.Headers;
        var body = Encoding.UTF8.GetBytes("{\"text\":\"你好\"}");
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();

        Assert.Equal("你好", await transcribing);
        Assert.Equal("/api/native/voice/transcribe", ctx.Request.Url!.AbsolutePath);
        Assert.Null(headers["Authorization"]);
        Assert.Null(headers["X-Device-ID"]);
    }

    [Fact]
    public async Task Voice_stream_ended_before_the_handshake_sends_its_end_marker_after_the_audio()
    {
        using var listener = new HttpListener();
        var cfg = ServeApi(listener);
        var final = new TaskCompletionSource<string>();
        var voice = new VoiceService(cfg, new CredentialManager(), null!);
        // Start, one chunk and End all happen before the server accepts. The server must still see
        // the audio frame first and the end marker after it.
        voice.StartTranscribeStream(_ => { }, t => final.TrySetResult(t), () => final.TrySetResult("error"));
        // The user stops speaking while the server has not yet accepted the connection.
        voice.SendAudioChunk(new byte[] { 1, 2 });
        voice.EndTranscribeStream();

        var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[256];
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
        Assert.Equal(WebSocketMessageType.Binary, (await socket.ReceiveAsync(buffer, timeout)).MessageType);
        var end = await socket.ReceiveAsync(buffer, timeout);
        Assert.Equal("{\"op\":\"asr_end\"}", Encoding.UTF8.GetString(buffer, 0, end.Count));
        await socket.SendAsync(Encoding.UTF8.GetBytes("{\"ev\":\"asr_final\",\"text\":\"你好\"}"), WebSocketMessageType.Text, true, default);
        Assert.Equal("你好", await final.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    // ── 专家 ──

    [Fact]
    public async Task Experts_list_loads_from_the_manifest_and_a_failed_reload_keeps_it()
    {
        var fail = false;
        // The entry without agent_id is dropped. Capability "x" is not a boolean and is dropped, "
        // m1 " is trimmed, and sensitivity "high" marks the expert as high-sensitivity.
        var handler = new Handler(_ => fail
            ? Json("""{"detail":"boom"}""", HttpStatusCode.InternalServerError)
            : Json("""
                {"code":0,"data":{"agents":[
                {"agent_id":"a1","name":"策略官","ui":{"icon":"compass"},"sensitivity":"high",
                 "capabilities":{"expert_model_picker":true,"x":"no"},"suggested_questions":["怎么定价？"],"default_model":" m1 "},
                {"name":"没有 id"}]}}
                """));
        var http = new HttpClient(handler);
        var svc = new ExpertService(new ServerlessAPIClient(Config(), new CredentialManager(), http), null, http);
        var changed = 0;
        svc.ExpertsChanged += (_, _) => changed++;

        await svc.LoadExpertsAsync();
        Assert.Equal("GET /api/native/agent_manifest/list", handler.Seen.Single());
        var e = Assert.Single(svc.Experts);
        Assert.Equal(("a1", "策略官", "m1", true), (e.ExpertId, e.Name, e.DefaultModel, e.IsHighSensitivity));
        Assert.True(e.Capabilities["expert_model_picker"]);
        Assert.False(e.Capabilities.ContainsKey("x"));
        Assert.Equal((1, 1, false), (svc.LoadedGeneration, changed, svc.IsLoading));

        fail = true;
        // Seen grows from 1 to 3, so the failed reload made two requests. The old list and
        // generation 1 are kept.
        await svc.LoadExpertsAsync(2);
        Assert.Equal(3, handler.Seen.Count);
        Assert.Single(svc.Experts);
        Assert.Equal(1, svc.LoadedGeneration);

        svc.Reset();
        Assert.Empty(svc.Experts);
        // Reset clears the list and raises the tenant generation from 0 to 1.
        Assert.Equal(1, svc.TenantGeneration);
    }

    // ── 文档对话附件 / 工具文案 ──

    [Fact]
    public async Task A_document_chat_attachment_downloads_as_ok_to_a_file_under_its_url_name()
    {
        var port = ChatServiceTests.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request.
        var server = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync("PK-bytes"u8.ToArray());
            ctx.Response.Close();
        });
        var cfg = Config();
        var assets = new AssetLibraryService(new ServerlessAPIClient(cfg, new CredentialManager()), cfg);
        var request = new AssetFilePreviewRequest($"http://127.0.0.1:{port}/f/plan.docx", "Q3 plan", "file", "r1");

        var download = await assets.DownloadForPreviewAsync(request.ToAssetItem(), request.Url);
        await server;
        Assert.Equal(PreviewDownloadOutcome.Ok, download.Outcome);
        // The file is named after the last URL segment, not the title "Q3 plan".
        Assert.Equal(("plan.docx", "PK-bytes"), (Path.GetFileName(download.Path), File.ReadAllText(download.Path!)));
        // The download's folder is deleted here.
        Directory.Delete(Path.GetDirectoryName(download.Path)!, true);
    }

    [Fact]
    public void Tool_texts_say_Windows_for_the_words_Mac_and_macOS_only()
        => Assert.Equal("在Windows上打开 machine.log 和 emacs，Windows 终端",
            ToolDisplayMapping.NormalizePlatformText("在Mac上打开 machine.log 和 emacs，macOS 终端"));

    // ── 公司项目 ──

    [Fact]
    public async Task Company_projects_and_overdue_todos_load_and_failures_come_back_as_failed_and_null()
    {
        var fail = false;
        var handler = new Handler(r => fail
            ? Json("""{"detail":"后端维护中"}""", HttpStatusCode.ServiceUnavailable)
            : r.RequestUri!.AbsolutePath.EndsWith("/todos")
                ? Json("""{"code":0,"data":{"overdue":3}}""")
                : Json("""{"items":[{"id":"p1","status":"ok","title":"增长"},{"id":"","status":"ok"}]}"""));
        var http = new HttpClient(handler);
        var svc = new CompanyProjectsService(new ServerlessAPIClient(Config(), new CredentialManager(), http), http);

        var r = await svc.LoadAsync(CancellationToken.None);
        Assert.Equal(CompanyProjectsOutcome.Ok, r.Outcome);
        Assert.Equal("p1", Assert.Single(r.Items).Id);
        Assert.Equal(3, await svc.LoadOverdueTodosAsync(CancellationToken.None));
        Assert.Equal(new[] { "GET /client/projects/my", "GET /client/projects/my/todos" }, handler.Seen);

        fail = true;
        r = await svc.LoadAsync(CancellationToken.None);
        // The error text comes from the "detail" field of the failed reply.
        Assert.Equal((CompanyProjectsOutcome.Failed, "后端维护中"), (r.Outcome, r.Error));
        Assert.Empty(r.Items);
        Assert.Null(await svc.LoadOverdueTodosAsync(CancellationToken.None));
    }

    // ── 本机义体文件夹同步 ──

    [Fact]
    public async Task Persona_folder_sync_plans_and_uploads_the_files_of_this_devices_binding()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "persona")).FullName;
        var rootJson = System.Text.Json.JsonSerializer.Serialize(root);
        var file = Path.Combine(root, "notes.md");
        File.WriteAllText(file, "hello");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
        string? plan = null;
        byte[]? uploaded = null;
        var handler = new Handler(r =>
        {
            var path = r.RequestUri!.AbsolutePath;
            if (r.Method == HttpMethod.Get)
                return Json($$$"""
                    {"code":0,"data":{"maxFileMb":20,"bindings":[{"bindingId":7,"rootPath":{{{rootJson}}},"isThisDevice":true},
                    {"bindingId":8,"rootPath":"/elsewhere","isThisDevice":false}]}}
                    """);
            if (path.EndsWith("/plan"))
            {
                plan = r.Content!.ReadAsStringAsync().Result;
                return Json("""{"code":0,"data":{"status":"active","upload":[{"rel_path":"notes.md","reason":"new"}]}}""");
            }
            uploaded = r.Content!.ReadAsByteArrayAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        });
        var events = new List<string>();
        using var syncer = new PersonaFolderSyncer(new PersonaLocalHttpApi(new HttpClient(handler), () => "http://127.0.0.1:1/"),
            null, (_, _) => { }, "test-pc");
        syncer.Changed += e => { lock (events) events.Add(e.Kind); };

        await syncer.StartAsync("login");

        Assert.Equal(new long[] { 7 }, syncer.Watching);
        Assert.Equal(new[] { "GET /client/persona/local/bindings", "POST /client/persona/local/bindings/7/plan",
            "PUT /client/persona/local/bindings/7/files?rel_path=notes.md" }, handler.Seen);
        Assert.Contains("\"rel_path\":\"notes.md\"", plan);
        Assert.Equal("hello", Encoding.UTF8.GetString(uploaded!));
        Assert.Contains("synced", events);
    }

    [Fact]
    public async Task Persona_folder_linked_again_to_another_folder_stops_watching_the_first()
    {
        var first = Directory.CreateDirectory(Path.Combine(_dir, "first")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(_dir, "second")).FullName;
        var root = first;
        var handler = new Handler(r => r.RequestUri!.AbsolutePath.EndsWith("/plan")
            ? Json("""{"code":0,"data":{"status":"active","upload":[]}}""")
            : Json($$$"""{"code":0,"data":{"bindingId":7,"rootPath":{{{System.Text.Json.JsonSerializer.Serialize(root)}}}}}"""));
        using var syncer = new PersonaFolderSyncer(new PersonaLocalHttpApi(new HttpClient(handler), () => "http://127.0.0.1:1"),
            null, (_, _) => { }, "test-pc");

        await syncer.BindAsync(first);
        // Reaches the private _watches field by reflection, so renaming that field breaks this
        // test.
        var watches = (Dictionary<long, PersonaBindingSync>)typeof(PersonaFolderSyncer)
            .GetField("_watches", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(syncer)!;
        var old = watches[7];
        // Waits up to 100 × 50 ms = 5 s for the first watcher to start.
        for (var i = 0; i < 100 && !old.WatcherAlive; i++) await Task.Delay(50);
        Assert.True(old.WatcherAlive);
        // The handler captures root, so the second bind answers with the second folder.
        root = second;
        await syncer.BindAsync(second);

        Assert.Equal(second, watches[7].Root);
        Assert.False(old.WatcherAlive);
    }

    [Fact]
    public async Task Persona_folder_sync_drops_a_binding_the_server_no_longer_knows_and_reports_a_dead_server()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "persona")).FullName;
        var rootJson = System.Text.Json.JsonSerializer.Serialize(root);
        var down = false;
        // While down, every request throws. Otherwise the plan call gets 404 binding_not_found,
        // which drops the binding and surfaces its message.
        var handler = new Handler(r => down
            ? throw new HttpRequestException("connection refused")
            : r.Method == HttpMethod.Get
                ? Json($$$"""{"bindings":[{"bindingId":7,"rootPath":{{{rootJson}}},"isThisDevice":true}]}""")
                : Json("""{"detail":{"reason":"binding_not_found","message":"关联已解除"}}""", HttpStatusCode.NotFound));
        var api = new PersonaLocalHttpApi(new HttpClient(handler), () => "http://127.0.0.1:1");
        var errors = new List<string?>();
        using var syncer = new PersonaFolderSyncer(api, null, (_, _) => { }, "test-pc");
        syncer.Changed += e => { lock (errors) if (e.Kind == "error") errors.Add(e.Message); };

        await syncer.StartAsync("login");
        Assert.Empty(syncer.Watching);
        Assert.Equal("关联已解除", Assert.Single(errors));

        down = true;
        var r = await api.ListBindingsAsync(CancellationToken.None);
        // A thrown request comes back as Ok false, Http 0 and Reason "network" rather than an
        // exception.
        Assert.Equal((false, 0, "network"), (r.Ok, r.Http, r.Reason));
        Assert.False(await syncer.RefreshBindingsAsync("network", fullAll: true));
    }

    // ── 瑞士风 PPT：引擎页的桥命令 ──

    [Fact]
    public async Task Swiss_engine_bridge_answers_the_page_keeps_the_decks_page_count_and_resumes_from_the_checkpoint()
    {
        var cfg = Config();
        // A fresh tenant code gives this test its own checkpoint folder, which finally deletes.
        cfg.TenantCode = "t" + Guid.NewGuid().ToString("N");
        var store = new PPTSessionStore();
        var evals = new List<string>();
        SwissPptService Service() => new(new ServerlessAPIClient(cfg, new CredentialManager(), new HttpClient()), store, cfg)
            { EvalJs = js => { lock (evals) evals.Add(js); } };
        static System.Text.Json.JsonElement Args(string json) => System.Text.Json.JsonDocument.Parse(json).RootElement.Clone();
        // The reply for a request is the last evaluated script that carries its reqId.
        string Reply(string reqId) { lock (evals) return evals.LastOrDefault(e => e.Contains($"\"reqId\":\"{reqId}\"")) ?? ""; }
        async Task<string> AwaitReply(string reqId, string part)
        {
            // Polls up to 200 × 25 ms = 5 s for the reply to contain part.
            for (var i = 0; i < 200 && !Reply(reqId).Contains(part); i++) await Task.Delay(25);
            return Reply(reqId);
        }
        var sid = Guid.NewGuid();
        try
        {
            var svc = Service();
            svc.RequestGenerate("# Q3 report\n- revenue", "Q3", sid, targetPages: 2);
            svc.WebViewDidFinishLoad();
            Assert.Contains(evals, e => e.StartsWith("window.__swissGenerate&&") && e.Contains("\"targetPages\":2"));
            svc.HandleBridge("r1", "read_file", Args("{}"));
            Assert.Contains("\"ok\":true,\"p\":\"# Q3 report\\n- revenue\"", Reply("r1"));
            // 模型不通（127.0.0.1:1 没有服务）：页面拿到失败，而不是一直等。
            svc.HandleBridge("r2", "ask_llm", Args("""{"system":"s","prompt":"p"}"""));
            Assert.Contains("\"ok\":false", await AwaitReply("r2", "ok"));

            svc.HandleBridge("r3", "ckpt_save", Args("""{"json":"{\"title\":\"Q3\",\"doneCount\":1,\"totalCount\":2,\"name\":\"Q3\",\"markdown\":\"# Q3 report\\n- revenue\",\"pages\":[\"a\"]}"}"""));
            Assert.Equal("《Q3》已完成 1/2 页", svc.ResumableInfo);
            const string deck = "<!doctype html><html><body><section class=\"bslide\">a</section><section class=\"bslide\">b</section></body></html>";
            var writeDeck = Args(System.Text.Json.JsonSerializer.Serialize(new { name = "Q3.html", content = deck }));
            svc.HandleBridge("r4", "write_file", writeDeck);
            // The deck has two section.bslide elements, so the session records 2 slides.
            Assert.Equal(2, store.LoadAll().Single(s => s.Id == sid).SlideCount);
            string? exported = null;
            svc.ExportDeckHandler = (_, html) => { exported = html; return Task.FromResult(true); };
            // Empty content makes the export use the deck last written.
            svc.HandleBridge("r5", "export_pdf", Args("""{"name":"Q3","content":""}"""));
            Assert.Equal(deck, exported);
            svc.HandleBridge("r6", "export_pptx", Args("""{"name":"Q3"}"""));
            Assert.Contains("\"ok\":false", Reply("r6"));
            svc.HandleBridge("", "__generate_done", Args("""{"ok":false}"""));
            Assert.Equal((false, "生成失败，请重试"), (svc.IsGenerating, svc.Status));

            // 重开客户端：断点还在，续生成把它连同会话 id 交回引擎页；完成后清掉。
            svc.HandleBridge("r7", "ckpt_load", Args("{}"));
            Assert.Contains("doneCount", await AwaitReply("r7", "doneCount"));
            // A new service for the same tenant sees the checkpoint, so it outlives the instance
            // that saved it.
            var again = Service();
            Assert.True(again.HasResumableGeneration);
            again.RequestResume();
            again.WebViewDidFinishLoad();
            Assert.Equal(sid, again.CurrentSessionId);
            Assert.Contains(evals, e => e.StartsWith("window.__swissResumeGenerate && window.__swissResumeGenerate({") && e.Contains(sid.ToString()));
            // 续生成的成稿仍以输入稿命名会话，而不是「输入」。
            again.HandleBridge("r8", "write_file", writeDeck);
            var resumed = store.Load(sid)!;
            Assert.Equal(("Q3 report", "# Q3 report\n- revenue"), (resumed.Title, resumed.Messages[0].Text));
            again.HandleBridge("r9", "ckpt_clear", Args("{}"));
            Assert.False(Service().HasResumableGeneration);
        }
        finally
        {
            store.Delete(sid);
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AIAssistantClient", "swiss_ppt_ckpt", cfg.TenantCode!), true);
        }
    }

    [Fact]
    public void An_ordinal_page_in_the_request_is_not_read_as_the_page_count()
    {
        // "12 页" is the count. The ordinal "第十三页" must not replace it.
        Assert.Equal(12, SwissPptService.ExtractTargetPages("做 12 页，第十三页放总结"));
    }

    [Fact]
    public void A_crash_is_reported_once_with_its_stack_trimmed_and_the_font_folder_state()
    {
        // The message is three times StackLimit long, so trimming must happen.
        var ex = new InvalidOperationException(new string('x', 3 * CrashReportShaping.StackLimit));
        var body = CrashReporter.Report("dispatcher", ex)!;
        Assert.StartsWith("source=dispatcher\nfonts=dir=MISSING(", body);
        Assert.Contains("InvalidOperationException", body);                 // the head keeps the type,
        Assert.Contains("中间省略", body);                                     // the middle is left out,
        Assert.EndsWith(ex.ToString()[^50..], body);                          // the end stays
        Assert.True(body.Length < ex.ToString().Length);
        Assert.Null(CrashReporter.Report("domain", ex));                     // the same crash reaching AppDomain writes nothing
    }

    [Fact]
    public async Task Persona_folder_sync_starts_at_sign_in_and_stops_at_sign_out()
    {
        var root = Directory.CreateDirectory(Path.Combine(_dir, "persona")).FullName;
        var rootJson = System.Text.Json.JsonSerializer.Serialize(root);
        var handler = new Handler(r => r.Method == HttpMethod.Get
            ? Json($$$"""{"bindings":[{"bindingId":7,"rootPath":{{{rootJson}}},"isThisDevice":true}]}""")
            : Json("""{"code":0,"data":{"status":"active","upload":[]}}"""));
        using var syncer = new PersonaFolderSyncer(new PersonaLocalHttpApi(new HttpClient(handler), () => "http://127.0.0.1:1"),
            null, (_, _) => { }, "test-pc");
        var state = new AppState();
        PersonaFolderSyncLifecycle.FollowSignIn(syncer, Config(), state);
        // Before sign-in a refresh does nothing and returns false.
        Assert.False(await syncer.RefreshBindingsAsync("periodic", fullAll: true));   // 没登入：不同步

        state.IsAuthenticated = true;
        // Sign-in starts syncing without being awaited here, so this polls up to 5 s.
        for (var i = 0; i < 100 && syncer.Watching.Count == 0; i++) await Task.Delay(50);
        Assert.Equal(new long[] { 7 }, syncer.Watching);

        state.IsAuthenticated = false;
        // Sign-out stops watching at once, with no wait before the check.
        Assert.Empty(syncer.Watching);
        Assert.False(await syncer.RefreshBindingsAsync("periodic", fullAll: true));
    }
}
