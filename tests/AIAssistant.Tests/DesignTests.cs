using System.Net;
using System.Text;
using AIAssistantClient.Models;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

public class DesignTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("designtest").FullName;
    private readonly string _tenant = "t" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SWork", "design-capabilities", $"caps-{_tenant}.json");
        if (File.Exists(cache)) File.Delete(cache);
    }

    /// <summary>每个请求交给 respond，记下「方法 路径」和请求体。</summary>
    private sealed class Handler(Func<HttpRequestMessage, string> respond) : HttpMessageHandler
    {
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
              {"id":"not_in_client","name":"新工具","group":"通用工具"}]}}
            """);
        var caps = await Api(handler).FetchDesignCapabilitiesAsync(_tenant);

        Assert.Equal($"GET /client/design/capabilities?tenant_id={_tenant}", handler.Seen[0]);
        Assert.NotNull(caps);
        // 客户端不认识的能力丢弃；远端名称与 4K 覆盖本地，本地的输入需求保留。
        Assert.Equal(new[] { "virtual_tryon", "image_text_edit", "video_extend" }, caps!.Select(c => c.Id));
        Assert.Equal(("AI 试衣", true, true, false), (caps[0].Name, caps[0].Supports4K, caps[0].NeedsImage2, caps[0].IsComingSoon));
        Assert.True(caps[2].IsComingSoon);

        // 功能开关：未下发的键默认开，默认关清单里的除外；下发了就照下发的。
        Assert.Equal(new[] { "virtual_tryon", "video_extend" },
            caps.Where(c => FeatureConfig.Default.IsDesignCapabilityEnabled(c.Id)).Select(c => c.Id));
        var flags = new FeatureConfig(new Dictionary<string, bool> { ["design_image_text_edit"] = true, ["design_virtual_tryon"] = false });
        Assert.Equal(new[] { "image_text_edit", "video_extend" },
            caps.Where(c => flags.IsDesignCapabilityEnabled(c.Id)).Select(c => c.Id));

        // 分组按固定顺序；快照整份替换，空清单不覆盖上次快照。
        Assert.Equal(new[] { "企划设计", "营销设计", "视频生成" }, DesignCapability.GroupedFrom(caps).Select(g => g.Group));
        DesignCapabilityCache.Save(_tenant, caps.Select(c => c.Id));
        DesignCapabilityCache.Save(_tenant, Array.Empty<string>());
        Assert.Equal(caps.Select(c => c.Id).ToHashSet(), DesignCapabilityCache.Load(_tenant));
    }

    [Fact]
    public void Grouping_adds_the_inpaint_tool_to_planning_once_and_ranks_unknown_groups_last()
    {
        var all = DesignCapability.GroupedFrom(DesignCapability.All);
        Assert.Equal(new[] { "企划设计", "商品图生产", "营销设计", "通用工具", "视频生成", "音乐生成", "音频生成" }, all.Select(g => g.Group));
        Assert.Equal(1, all[0].Items.Count(c => c.Id == "image_inpaint"));
        Assert.Contains(all.Single(g => g.Group == "通用工具").Items, c => c.Id == "image_inpaint");

        var merged = DesignCapability.Merge("image_inpaint", "局部重绘", "企划设计", true)!;
        var custom = DesignCapability.Merge("background_removal", "抠图", "新分组", true)!;
        var grouped = DesignCapability.GroupedFrom(new[] { custom, merged });
        Assert.Equal(new[] { "企划设计", "新分组" }, grouped.Select(g => g.Group));
        Assert.Single(grouped[0].Items);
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
        Assert.Equal("""{"resolution":"2K","count":4,"hasSourceImage":true,"sourceImageCount":2,"capability":"virtual_tryon"}""", handler.Bodies[0]);
        // 没给折扣 = 不打折；没给 estimable = 可预估。
        Assert.Equal(new CostEstimate(120, 1.0, true, "per_second", 8, "0.8"), est);

        // 没有分辨率时不发张数；时长与模型单独发。
        await api.EstimateImageCostAsync(null, 3, false, 0, 10, "seedance-2.5");
        Assert.Equal("""{"durationSeconds":10,"model":"seedance-2.5"}""", handler.Bodies[1]);
    }

    [Fact]
    public async Task Cost_estimate_is_null_without_data_or_with_a_fractional_force()
    {
        var body = """{"code":1}""";
        var api = Api(new Handler(_ => body));
        Assert.Null(await api.EstimateImageCostAsync("1K", 1, false, 0));
        body = """{"data":{"estimatedForce":12.5}}""";
        Assert.Null(await api.EstimateImageCostAsync("1K", 1, false, 0));
        body = """{"data":{"estimable":false,"userDiscount":0.8}}""";
        Assert.Equal(new CostEstimate(null, 0.8, false, null, null, null), await api.EstimateImageCostAsync("1K", 1, false, 0));
    }

    // ── 视频选项 ──

    [Fact]
    public void Video_options_map_combo_tags_to_api_values_and_clamp_30s_to_models_that_allow_it()
    {
        // 下拉的 Tag（秒数、模型串）→ 枚举 → 接口串，与面板取值同一路径。
        var fast = VideoModelExtensions.ModelFromApiString("seedance-2.0-fast");
        var best = VideoModelExtensions.ModelFromApiString("seedance-2.5");
        var thirty = VideoModelExtensions.DurationFromSeconds(30);

        Assert.Equal("15", thirty.ClampTo(fast).ToApiString());
        Assert.Equal("30", thirty.ClampTo(best).ToApiString());
        Assert.Equal("5", VideoModelExtensions.DurationFromSeconds(7).ToApiString());
        Assert.Equal(("seedance-2.0-fast", "seedance-2.5", "standard"),
            (fast.ToApiString(), best.ToApiString(), VideoModelExtensions.ModelFromApiString("").ToApiString()));
        Assert.Equal("9:16", VideoModelExtensions.RatioFromApiString("9:16").ToApiString());
        Assert.Equal("16:9", VideoModelExtensions.RatioFromApiString("4:3").ToApiString());
        Assert.Equal("1080P", VideoModelExtensions.ResolutionFromApiString("1080P").ToApiString());
        Assert.Equal("720P", VideoModelExtensions.ResolutionFromApiString("").ToApiString());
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

        Assert.Equal(1, DesignService.FindHistoryIndexByResultUrl(items, "https://x/b1.png?s=2"));
        Assert.Equal(0, DesignService.FindHistoryIndexByResultUrl(items, "https://x/a.png"));
        // 缩略图只在记录内定位时算数。
        Assert.Equal(-1, DesignService.FindHistoryIndexByResultUrl(items, "https://x/b-thumb.png"));
        Assert.Equal(-1, DesignService.FindHistoryIndexByResultUrl(items, " "));

        Assert.Equal(1, DesignService.FindResultIndexInItem(items[1], "https://x/b1.png?s=9"));
        Assert.Equal(2, DesignService.FindResultIndexInItem(items[1], "https://x/b-thumb.png"));
        Assert.Equal(-1, DesignService.FindResultIndexInItem(items[1], "https://x/zzz.png"));
    }
}
