using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

/// <summary>The side panel, its navigation policy, file preview kinds and the sidebar layout: the logic behind the views.</summary>
public class ViewsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder for store
    /// files, and Dispose removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("views-tests").FullName;

    private sealed class Host : ISidePanelHost
    {
        public string? CurrentSessionId { get; set; }
        public PanelOwner? CurrentOwner { get; set; }
        public string? ContextFolder { get; set; }
        public List<string> Logs { get; } = new();
        public void Log(string message, bool warn = false) => Logs.Add(message);
    }

    /// <summary>
    /// Forces the side panel feature on for these tests. Dispose sets it back to null.
    /// </summary>
    public ViewsTests() => SidePanelFeature.TestOverride = true;

    public void Dispose()
    {
        SidePanelFeature.TestOverride = null;
        // The router is static, so its store and host are cleared to keep one test's state out of
        // the next.
        SidePanelRouter.Configure(null!, null!);
        Directory.Delete(_root, true);
    }

    private SidePanelStore NewStore() =>
        new(Path.Combine(_root, "panels.json"), Path.Combine(_root, "h5.json"), () => "t1");

    [Fact]
    public async Task Opening_a_working_folder_file_puts_a_file_tab_in_the_session_panel_and_closing_without_a_path_closes_it()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "work")).FullName;
        var file = Path.Combine(folder, "notes.md");
        File.WriteAllText(file, "# hi");
        var host = new Host { CurrentSessionId = "s1", CurrentOwner = PanelOwner.Session("s1"), ContextFolder = folder };
        var store = NewStore();
        SidePanelRouter.Configure(store, host);

        Assert.True(SidePanelRouter.OpenFile(file));
        var tab = store.State(PanelOwner.Session("s1")).ActiveTab;
        Assert.Equal(SidePanelKind.File, tab!.Kind);
        Assert.Equal("notes.md", tab.DisplayTitle);
        Assert.True(SidePanelRouter.IsPreviewing(file));

        SidePanelRouter.CloseFile();
        // Closing may finish later, so the test polls up to 50 times 20 ms (about one second)
        // before asserting.
        for (var i = 0; i < 50 && store.State(PanelOwner.Session("s1")).ActiveTab != null; i++) await Task.Delay(20);
        Assert.Null(store.State(PanelOwner.Session("s1")).ActiveTab);
    }

    [Fact]
    public void A_file_outside_the_working_folder_or_with_no_owner_is_not_opened()
    {
        var host = new Host { CurrentOwner = PanelOwner.Session("s1"), ContextFolder = Path.Combine(_root, "work") };
        var store = NewStore();
        SidePanelRouter.Configure(store, host);

        // Refused because the path lies outside ContextFolder. The next call is refused for having
        // no owner, and each refusal logs one line, hence two.
        Assert.False(SidePanelRouter.OpenFile(Path.Combine(_root, "elsewhere", "a.md")));
        host.CurrentOwner = null;
        Assert.False(SidePanelRouter.OpenFile(Path.Combine(_root, "work", "a.md")));
        Assert.Equal(2, host.Logs.Count);
        // Neither refusal leaves anything in the session's panel.
        Assert.True(store.State(PanelOwner.Session("s1")).IsEmpty);
    }

    [Fact]
    public void An_open_tab_request_needs_a_kind_prefixed_key_a_dispatchable_kind_and_a_trusted_origin()
    {
        const string api = "https://api.example.test";
        static Dictionary<string, System.Text.Json.JsonElement> P(string key, string kind, string url) => new()
        {
            ["key"] = System.Text.Json.JsonSerializer.SerializeToElement(key),
            ["kind"] = System.Text.Json.JsonSerializer.SerializeToElement(kind),
            ["url"] = System.Text.Json.JsonSerializer.SerializeToElement(url),
        };

        // Accepted because the key prefix matches the kind and the URL is under the API base. The
        // payload has no activate field, yet Activate comes back true.
        var (ok, refusal) = SidePanelProtocol.ParseOpenTab(P("report:r1", "report", api + "/r/abcd1234"), api);
        Assert.Null(refusal);
        Assert.Equal(SidePanelKind.Report, ok.Kind);
        Assert.True(ok.Activate);

        // The key prefix "web" doesn't match the kind "report".
        Assert.Equal(SidePanelProtocol.Reason.InvalidPayload, SidePanelProtocol.ParseOpenTab(P("web:x", "report", api + "/r/abcd1234"), api).refusal);
        // A prefix that matches isn't enough, because file tabs can't be opened through this
        // request.
        Assert.Equal(SidePanelProtocol.Reason.UnsupportedKind, SidePanelProtocol.ParseOpenTab(P("file:x", "file", api + "/r/abcd1234"), api).refusal);
        // A web URL on a host other than the API base is refused.
        Assert.Equal(SidePanelProtocol.Reason.UntrustedOrigin, SidePanelProtocol.ParseOpenTab(P("web:1", "web", "https://evil.test/"), api).refusal);
    }

    [Fact]
    public void Panel_pages_leave_their_origin_only_in_an_isolated_tab_and_never_to_other_schemes()
    {
        const string api = "https://api.example.test";
        var own = PanelOriginTier.OwnReport;
        // A page of the same origin tier continues in its tab (the value the panel view lets through).
        Assert.Equal(PanelNavigationVerdict.Allow,
            PanelNavigationPolicy.DecideForTab(SidePanelKind.Report, own, api + "/r/abcd5678", true, api).Verdict);
        // A main-frame navigation to a file: URL is cancelled outright.
        Assert.Equal(PanelNavigationVerdict.Cancel,
            PanelNavigationPolicy.Decide(own, "file:///c:/secret.txt", true, api).Verdict);
        // A main-frame navigation to another https origin goes to an isolated tab instead of
        // replacing this page.
        Assert.Equal(PanelNavigationVerdict.OpenIsolated,
            PanelNavigationPolicy.Decide(own, "https://elsewhere.test/page", true, api).Verdict);
        // Subframes and tiers without a bridge are not guarded.
        Assert.Equal(PanelNavigationVerdict.Allow,
            PanelNavigationPolicy.Decide(own, "https://elsewhere.test/page", false, api).Verdict);
        Assert.Equal(PanelNavigationVerdict.Allow,
            PanelNavigationPolicy.Decide(PanelOriginTier.ThirdParty, "javascript:alert(1)", true, api).Verdict);
    }

    [Fact]
    public void File_preview_kind_follows_the_extension()
    {
        // Extension matching ignores case ("a.MD" is Markdown). The third value says whether that
        // kind has a plain-text form.
        foreach (var (name, kind, text) in new[]
        {
            ("a.MD", FilePreviewKind.Markdown, true),
            ("b.xlsx", FilePreviewKind.Sheet, true),
            ("c.doc", FilePreviewKind.LegacyOffice, false),
            ("d.pdf", FilePreviewKind.Pdf, false),
            ("e.bin", FilePreviewKind.Unsupported, false),
        })
        {
            Assert.Equal(kind, FilePreviewContent.KindOf(name));
            Assert.Equal(text, FilePreviewContent.HasPlainText(kind));
        }
    }

    [Fact]
    public void Sidebar_drag_clamps_its_width_compacts_past_the_threshold_and_a_cancel_restores_it()
    {
        var s = new SidebarLayoutState();
        Assert.Equal(SidebarMode.Expanded, s.Mode);   // the sidebar starts expanded
        s.BeginDrag(280);
        s.DragTo(600);
        // Dragging to 600 is clamped to MaxWidth.
        Assert.Equal(SidebarLayoutState.MaxWidth, s.Width);
        s.EndDrag();

        s.BeginDrag(460);
        s.DragTo(280);                                   // back to the minimum width
        s.DragTo(280 - SidebarLayoutState.Threshold - 1); // then past the threshold
        Assert.Equal(SidebarMode.Icons, s.Mode);
        // A canceled drag restores the mode and width that were in place when the drag began.
        s.EndDrag(canceled: true);
        Assert.Equal(SidebarMode.Expanded, s.Mode);
        Assert.Equal(SidebarLayoutState.MaxWidth, s.Width);

        // Opening a module compacts automatically; leaving it expands again.
        s.ObserveContext(new object(), false);
        Assert.Equal(SidebarMode.Icons, s.Mode);
        s.ObserveContext(null, false);
        Assert.Equal(SidebarMode.Expanded, s.Mode);
    }

    [Fact]
    public async Task A_page_task_action_reaches_the_whale_service_and_the_reply_carries_its_request_id()
    {
        // The fake server listens on a free loopback port, and the client's API base is pointed at
        // it through config.
        var port = ChatServiceTests.FreePort();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var cfg = new ConfigManager(Path.Combine(_root, "cfg"), Path.Combine(_root, "none.json"));
        cfg.Set("api_base_url", $"http://127.0.0.1:{port}");
        var tasks = new WhaleTasksService(new ServerlessAPIClient(cfg, new CredentialManager()));
        string? path = null, body = null;
        // Handles exactly one request, records its path and body, and answers with code 0 and
        // data.ok = true.
        var server = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            path = ctx.Request.Url!.AbsolutePath;
            body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            await ctx.Response.OutputStream.WriteAsync("""{"code":0,"data":{"ok":true}}"""u8.ToArray());
            ctx.Response.Close();
        });
        using var page = System.Text.Json.JsonDocument.Parse("""{"requestId":"r1","taskId":"t9","action":"approve","extra":{"n":2}}""");

        // taskId and the nested extra object reach the request body, and requestId comes back in
        // the reply payload.
        var served = await AIAssistantClient.Views.DesignWebBridge.ServeAsync("tasks.action", page.RootElement, tasks, null);
        var reply = AIAssistantClient.Views.DesignWebBridge.Reply(1, "h1", "tasks.action", NativeAPIServer.Flatten(page.RootElement), served!);
        await server;

        Assert.Equal("/client/tasks/action", path);
        Assert.Contains("\"taskId\":\"t9\"", body);
        Assert.Contains("\"n\":2", body);
        using var sent = System.Text.Json.JsonDocument.Parse(reply!);
        Assert.Equal("tasks.action.result", sent.RootElement.GetProperty("type").GetString());
        var payload = sent.RootElement.GetProperty("payload");
        Assert.Equal("r1", payload.GetProperty("requestId").GetString());
        Assert.True(payload.GetProperty("ok").GetBoolean());
        // With no tasks service, ServeAsync returns null instead of sending anything.
        Assert.Null(await AIAssistantClient.Views.DesignWebBridge.ServeAsync("tasks.action", page.RootElement, null, null));
    }
}
