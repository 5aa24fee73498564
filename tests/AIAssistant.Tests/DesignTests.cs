using System.Net;
using System.Text;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class DesignTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("designtest").FullName;
    /// <summary>
    /// A unique tenant per test, so the capability cache file under LocalApplicationData collides
    /// with no other test.
    /// </summary>
    private readonly string _tenant = "t" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        // The cache lives outside _dir, so it needs its own cleanup.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SWork", "design-capabilities", $"caps-{_tenant}.json");
        if (File.Exists(cache)) File.Delete(cache);
    }

    /// <summary>每个请求交给 respond，记下「方法 路径」和请求体。</summary>
    private sealed class Handler(Func<HttpRequestMessage, string> respond) : HttpMessageHandler
    {
        /// <summary>
        /// Seen and Bodies share indices in request order.
        /// </summary>
        public List<string> Seen { get; } = new();
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
            Bodies.Add(request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct));
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(respond(request), Encoding.UTF8, "application/json")
            };
        }
    }

    private ServerlessAPIClient Api(Handler handler)
    {
        var cfg = new ConfigManager(Path.Combine(_dir, "cfg"), Path.Combine(_dir, "none.json"));
        // The handler answers every request, so this address is never dialled.
        cfg.Set("api_base_url", "http://127.0.0.1:1");
        return new ServerlessAPIClient(cfg, new CredentialManager(), new HttpClient(handler));
    }

    // ── 能力清单：远端清单 + 功能开关 + 本地快照 ──

    [Fact]
    public async Task Remote_capabilities_merge_into_known_tools_filter_by_flags_and_survive_as_a_snapshot()
    {
        var handler = new Handler(_ => """
            {"code":0,"data":{"capabilities":[
              {"id":"virtual_tryon","name":"AI 试衣","group":"企划设计","supports4K":true},
              {"id":"image_text_edit","name":"图片改字","group":"营销设计"},
              {"id":"video_extend","name":"视频延长","group":"视频生成","enabled":false},
              {"id":"change_pose"},
              {"id":"not_in_client","name":"新工具","group":"通用工具"}]}}
            """);
        var caps = await Api(handler).FetchDesignCapabilitiesAsync(_tenant);

        Assert.Equal($"GET /client/design/capabilities?tenant_id={_tenant}", handler.Seen[0]);
        Assert.NotNull(caps);
        // 客户端不认识的能力丢弃；远端名称与 4K 覆盖本地，本地的输入需求保留。
        Assert.Equal(new[] { "virtual_tryon", "image_text_edit", "video_extend", "change_pose" }, caps!.Select(c => c.Id));
        // NeedsImage2 comes from the local definition, since the remote entry doesn't carry it.
        Assert.Equal(("AI 试衣", true, true, false), (caps[0].Name, caps[0].Supports4K, caps[0].NeedsImage2, caps[0].IsComingSoon));
        // "enabled": false turns into IsComingSoon rather than removal.
        Assert.True(caps[2].IsComingSoon);
        // 没下发名称与分组的保留本地的。
        Assert.Equal(("姿势拓展", "企划设计"), (caps[3].Name, caps[3].GroupName));

        // 功能开关：未下发的键默认开，默认关清单里的除外；下发了就照下发的。
        Assert.Equal(new[] { "virtual_tryon", "video_extend", "change_pose" },
            caps.Where(c => FeatureConfig.Default.IsDesignCapabilityEnabled(c.Id)).Select(c => c.Id));
        // Flags that are sent override the defaults both ways: image_text_edit on, virtual_tryon
        // off.
        var flags = new FeatureConfig(new Dictionary<string, bool> { ["design_image_text_edit"] = true, ["design_virtual_tryon"] = false });
        Assert.Equal(new[] { "image_text_edit", "video_extend", "change_pose" },
            caps.Where(c => flags.IsDesignCapabilityEnabled(c.Id)).Select(c => c.Id));

        // 分组按固定顺序；快照整份替换，空清单不覆盖上次快照。
        Assert.Equal(new[] { "企划设计", "营销设计", "视频生成" }, DesignCapability.GroupedFrom(caps).Select(g => g.Group));
        DesignCapabilityCache.Save(_tenant, caps.Select(c => c.Id));
        // An empty list is ignored, so Load still returns the first snapshot.
        DesignCapabilityCache.Save(_tenant, Array.Empty<string>());
        Assert.Equal(caps.Select(c => c.Id).ToHashSet(), DesignCapabilityCache.Load(_tenant));
    }

    [Fact]
    public void Grouping_adds_the_inpaint_tool_to_planning_once_and_ranks_unknown_groups_last()
    {
        var all = DesignCapability.GroupedFrom(DesignCapability.All);
        Assert.Equal(new[] { "企划设计", "商品图生产", "营销设计", "通用工具", "视频生成", "音乐生成", "音频生成" }, all.Select(g => g.Group));
        // image_inpaint is listed once under the planning group, and also stays in its own group
        // (594).
        Assert.Equal(1, all[0].Items.Count(c => c.Id == "image_inpaint"));
        Assert.Contains(all.Single(g => g.Group == "通用工具").Items, c => c.Id == "image_inpaint");

        var merged = DesignCapability.Merge("image_inpaint", "局部重绘", "企划设计", true)!;
        var custom = DesignCapability.Merge("background_removal", "抠图", "新分组", true)!;
        var grouped = DesignCapability.GroupedFrom(new[] { custom, merged });
        // An unknown group ranks after all known ones. The merged inpaint tool appears once in
        // planning (600).
        Assert.Equal(new[] { "企划设计", "新分组" }, grouped.Select(g => g.Group));
        Assert.Single(grouped[0].Items);
        // Ids the client has no definition for merge to null.
        Assert.Null(DesignCapability.Merge("nope", "x", "y", true));
    }

    // ── 预估消耗 ──

    [Fact]
    public async Task Cost_estimate_sends_only_the_given_fields_and_reads_defaults_for_missing_ones()
    {
        var handler = new Handler(_ => """{"data":{"estimatedForce":120,"billingMode":"per_second","perSecondForce":8,"perSecondCny":"0.8"}}""");
        var api = Api(handler);

        var est = await api.EstimateImageCostAsync("2K", 4, true, 2, capability: "virtual_tryon");
        Assert.Equal("POST /api/native/estimateImageCost", handler.Seen[0]);
        // The body holds exactly the given fields in this order.
        Assert.Equal("""{"resolution":"2K","count":4,"hasSourceImage":true,"sourceImageCount":2,"capability":"virtual_tryon"}""", handler.Bodies[0]);
        // 没给折扣 = 不打折；没给 estimable = 可预估。
        Assert.Equal(new CostEstimate(120, 1.0, true, "per_second", 8, "0.8"), est);

        // 没有分辨率时不发张数；时长与模型单独发。
        await api.EstimateImageCostAsync(null, 3, false, 0, 10, "seedance-2.5");
        Assert.Equal("""{"durationSeconds":10,"model":"seedance-2.5"}""", handler.Bodies[1]);
    }

    // ── 视频选项 ──

    [Fact]
    public void Video_options_map_combo_tags_to_api_values_and_clamp_30s_to_models_that_allow_it()
    {
        // 下拉的 Tag（模型串、秒数、画幅、分辨率）→ 枚举，与面板 ResolveVideo* 同一路径；不认识的值落到默认档。
        Assert.Equal(new[] { VideoModel.Seedance20, VideoModel.Seedance20Fast, VideoModel.Seedance25, VideoModel.Seedance20 },
            new[] { "standard", "seedance-2.0-fast", "seedance-2.5", "" }.Select(VideoModelExtensions.ModelFromApiString));
        Assert.Equal(new[] { VideoDuration.Medium, VideoDuration.Short },
            new[] { 10, 7 }.Select(VideoModelExtensions.DurationFromSeconds));
        Assert.Equal((VideoRatio.Portrait, VideoRatio.Landscape),
            (VideoModelExtensions.RatioFromApiString("9:16"), VideoModelExtensions.RatioFromApiString("4:3")));
        Assert.Equal((VideoResolution.FHD, VideoResolution.HD),
            (VideoModelExtensions.ResolutionFromApiString("1080P"), VideoModelExtensions.ResolutionFromApiString("")));

        // 30 秒只有 2.5 可选，其余模型退到 15 秒；接口收的是秒数与模型串。
        var thirty = VideoModelExtensions.DurationFromSeconds(30);
        // 30 s drops to Long (15 s) for 2.0 Fast and stays Extended for 2.5.
        Assert.Equal((VideoDuration.Long, VideoDuration.Extended), (thirty.ClampTo(VideoModel.Seedance20Fast), thirty.ClampTo(VideoModel.Seedance25)));
        Assert.Equal(("30", "standard"), (VideoDuration.Extended.ToApiString(), VideoModel.Seedance20.ToApiString()));
    }

    // ── 历史：按结果 URL 定位 ──

    private static DesignHistoryItem Item(string id, string url, IReadOnlyList<string>? urls = null, string? thumb = null)
        => new(id, "virtual_tryon", "换装", url, urls, thumb, DateTime.Now);

    [Fact]
    public void History_lookups_match_result_urls_without_their_signature_query()
    {
        var items = new[]
        {
            Item("a", "https://x/a.png?sig=1"),
            Item("b", "https://x/b0.png", new[] { "https://x/b0.png?s=1", "https://x/b1.png?s=1" }, "https://x/b-thumb.png"),
        };

        // Query strings are ignored: b1 with a different signature still finds item b at index 1.
        Assert.Equal(1, DesignService.FindHistoryIndexByResultUrl(items, "https://x/b1.png?s=2"));
        Assert.Equal(0, DesignService.FindHistoryIndexByResultUrl(items, "https://x/a.png"));
        // 缩略图只在记录内定位时算数。
        Assert.Equal(-1, DesignService.FindHistoryIndexByResultUrl(items, "https://x/b-thumb.png"));
        // A blank URL matches nothing.
        Assert.Equal(-1, DesignService.FindHistoryIndexByResultUrl(items, " "));

        Assert.Equal(1, DesignService.FindResultIndexInItem(items[1], "https://x/b1.png?s=9"));
        // Inside an item the thumbnail counts, at the index after the two results.
        Assert.Equal(2, DesignService.FindResultIndexInItem(items[1], "https://x/b-thumb.png"));
        Assert.Equal(-1, DesignService.FindResultIndexInItem(items[1], "https://x/zzz.png"));
    }
}
