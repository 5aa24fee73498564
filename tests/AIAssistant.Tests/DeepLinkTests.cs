using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class DeepLinkTests
{
    [Fact]
    public void Each_link_kind_the_router_dispatches_parses_and_a_foreign_scheme_is_rejected()
    {
        // The '&' inside the path must be escaped by GetIngestUrlFromArgs. Otherwise the appended
        // parameters would split it, and the paths would not come back in order.
        var ingest = DeepLinkService.ParseIngest(
            DeepLinkService.GetIngestUrlFromArgs(["--ingest", @"C:\a&b.txt"])! + "&path=C%3A%5Cc.pdf&text=hi");
        Assert.Equal("hi", ingest!.Value.text);
        Assert.Equal([@"C:\a&b.txt", @"C:\c.pdf"], ingest.Value.paths);
        Assert.Null(DeepLinkService.ParseIngest("swork://chat"));

        Assert.Equal(@"C:\x\报告.docx", OfficeFileRoute.Parse(OfficeFileRoute.FromArgs(["--open-office", @"C:\x\报告.docx"])));
        // An .exe path is refused by the office route.
        Assert.Null(OfficeFileRoute.Parse("swork://office?path=C%3A%5Cx.exe"));

        Assert.Equal(("主题", "swiss", true, "o1"), DeepLinkService.ParsePptPrefill("swork://ppt?text=%E4%B8%BB%E9%A2%98&style=swiss&prefill=1&outline_ref=o1"));
        Assert.Equal(("q", false), DeepLinkService.ParseDataPrefill("swork://data?text=q"));
        // Whitespace-only text yields null.
        Assert.Null(DeepLinkService.ParseDataPrefill("swork://data?text=%20"));
        // A doc link without an id still parses, with a null doc.
        Assert.True(DeepLinkService.TryParseCloudDoc("swork://doc", out var noDoc));
        Assert.Null(noDoc);
        // The first id is blank, so the later, non-blank one is used.
        Assert.Equal("s1", DeepLinkService.ParseOpenSession("swork://session?id=%20&id=s1"));
        var handoff = DeepLinkService.ParseHandoff(SelfHostedReport.HandoffUrl(["r1", "r2"], "s1")!);
        Assert.Equal("s1", handoff!.Value.from);
        Assert.Equal(["r1", "r2"], handoff.Value.reportIds);
        // A handoff without the source session is rejected.
        Assert.Null(DeepLinkService.ParseHandoff("swork://handoff?reports=r1"));
        Assert.True(DeepLinkService.TryParseAssets("swork://assets", out var assets));
        Assert.Equal("/assetLibrary", assets);
        // An unknown tab still routes to the persona page and reports the tab it got.
        Assert.Equal(PersonaWebRoute.Path, PersonaWebRoute.FromDeepLink("swork://persona?tab=nope", out var unknownTab));
        Assert.Equal("nope", unknownTab);
        // The tab is read case-insensitively and lowercased, even after a triple slash.
        Assert.Equal("settings", DeepLinkService.ParseTab("swork:///Settings"));

        const string foreign = "https://chat?text=hi&path=C%3A%5Cx.docx";
        Assert.Null(DeepLinkService.GetUrlFromArgs([foreign]));
        Assert.Null(DeepLinkService.ParseIngest(foreign));
        Assert.Null(OfficeFileRoute.Parse(foreign.Replace("chat", "office")));
        Assert.Null(PersonaWebRoute.FromDeepLink("https://persona", out _));
        Assert.Null(DeepLinkService.ParseTab(foreign));
    }

    [Fact]
    public async Task A_second_process_link_reaches_the_running_instance_router_over_the_pipe_and_a_plain_second_start_hands_over()
    {
        const string url = "swork://session?id=s1";
        // With no running instance, the 100 ms attempt fails and this process carries on as the
        // first.
        Assert.False(DeepLinkService.ForwardToRunningInstance(url, 100));   // no instance: carry on as the first
        Assert.False(DeepLinkService.HandOverToRunningInstance(url));       // the first start keeps its link

        var routed = System.Threading.Channels.Channel.CreateUnbounded<string>();
        // InProcessRouter is static; the finally resets it so other tests never see this channel.
        DeepLinkService.InProcessRouter = u => routed.Writer.TryWrite(u);
        try
        {
            DeepLinkService.StartServer(u => DeepLinkService.RouteInProcess(u));
            Assert.True(DeepLinkService.ForwardToRunningInstance(url, 5000));
            Assert.Equal(url, await routed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
            // A second start without a link exits and hands the running client a bare link: it only comes to the front.
            Assert.True(DeepLinkService.HandOverToRunningInstance(null));
            var plain = await routed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("swork://", plain);
            // A bare link opens no tab.
            Assert.Null(DeepLinkService.ParseTab(plain));
        }
        finally { DeepLinkService.InProcessRouter = null; }
    }
}
