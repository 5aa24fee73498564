using System.Net;
using System.Text;
using AIAssistantClient.Services;
using Xunit;

namespace AIAssistant.Tests;

/// <summary>ServerlessAPIClient and the services on it, over a stub HttpMessageHandler (no network).</summary>
public class ApiClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("apitest").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class Handler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, (HttpStatusCode, string)> _reply;
        public readonly List<(HttpMethod Method, string Path, string? Body)> Seen = new();
        public Handler(Func<HttpRequestMessage, (HttpStatusCode, string)> reply) => _reply = reply;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var body = req.Content == null ? null : await req.Content.ReadAsStringAsync(ct);
            Seen.Add((req.Method, req.RequestUri!.PathAndQuery, body));
            var (status, json) = _reply(req);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    private ServerlessAPIClient Client(Handler h, string? tenant = null)
    {
        var cfg = new ConfigManager(_dir);
        if (tenant != null) cfg.TenantCode = tenant;
        return new ServerlessAPIClient(cfg, new CredentialManager(), new HttpClient(h));
    }

    private static string Q(HttpRequestMessage r) => r.RequestUri!.PathAndQuery;

    [Fact]
    public async Task Phone_code_login_returns_the_device_token_and_a_rejected_code_returns_the_server_reason()
    {
        var h = new Handler(r => Q(r).Contains("phone_send_code")
            ? (HttpStatusCode.OK, "{\"code\":0}")
            : Q(r).Contains("phone_verify_login") && r.Content!.ReadAsStringAsync().Result.Contains("\"code\":\"1234\"")
                ? (HttpStatusCode.OK, "{\"code\":0,\"data\":{\"device_id\":\"d1\",\"device_token\":\"dt_x\",\"tenant_name\":\"T\"}}")
                : (HttpStatusCode.BadRequest, "{\"code\":40001,\"msg\":\"验证码错误\"}"));
        var api = Client(h);

        Assert.True((await api.PhoneSendCodeAsync("13800000000")).success);
        var (ok, err) = await api.PhoneVerifyLoginAsync("13800000000", "1234", "fp", "windows", "10", "pc");
        Assert.Equal(("d1", "dt_x", "T", ""), (ok!.DeviceId, ok.DeviceToken, ok.TenantName, err));

        var (bad, reason) = await api.PhoneVerifyLoginAsync("13800000000", "9999", "fp", "windows", "10", "pc");
        Assert.Null(bad);
        Assert.Equal("验证码错误", reason);
    }

    [Fact]
    public async Task Design_generate_status_and_history_build_their_creation_requests()
    {
        var h = new Handler(_ => (HttpStatusCode.OK, "{\"code\":0,\"data\":{}}"));
        var api = Client(h);

        await api.DesignGenerateAsync(new() { ["capability"] = "text_to_image", ["userPrompt"] = "p" });
        await api.VideoTaskStatusAsync("t/1");
        await api.DesignHistoryAsync(2, 20, "text_to_image", true, null, "2026-01-02");

        Assert.Equal(new[]
        {
            (HttpMethod.Post, "/client/creation/generate"),
            (HttpMethod.Get, "/client/creation/video/status/t%2F1"),
            (HttpMethod.Get, "/client/creation/history?current=2&size=20&capability=text_to_image&favorite=true&endDate=2026-01-02"),
        }, h.Seen.Select(s => (s.Method, s.Path)));
        Assert.Equal("{\"capability\":\"text_to_image\",\"userPrompt\":\"p\"}", h.Seen[0].Body);
    }

    [Fact]
    public async Task Pending_creation_results_are_fetched_and_acknowledged_by_task_id()
    {
        var h = new Handler(r => Q(r) == "/client/creation/pending-results"
            ? (HttpStatusCode.OK, "{\"code\":0,\"data\":{\"taskIds\":[\"a\",\"\",\"b\"]}}")
            : (HttpStatusCode.OK, "{\"code\":0,\"data\":{}}"));
        var api = Client(h);

        var ids = await api.FetchPendingCreationResultsAsync();
        await api.AckPendingCreationResultsAsync(ids);

        Assert.Equal(new[] { "a", "b" }, ids);
        Assert.Equal((HttpMethod.Post, "/client/creation/pending-results/ack"), (h.Seen[1].Method, h.Seen[1].Path));
        Assert.Contains("\"taskIds\":[\"a\",\"b\"]", h.Seen[1].Body);
    }

    [Fact]
    public async Task Design_errors_become_quota_and_api_exceptions_on_submit_and_null_on_status()
    {
        var reply = (HttpStatusCode.TooManyRequests, "{\"error\":\"quota_exceeded\",\"detail\":\"额度不足\"}");
        var api = Client(new Handler(_ => reply));

        var quota = await Assert.ThrowsAsync<QuotaExceededException>(() => api.DesignGenerateAsync(new()));
        Assert.Equal("额度不足", quota.Message);
        Assert.Null(await api.MusicTaskStatusAsync("t1"));

        reply = (HttpStatusCode.BadRequest, "{\"detail\":\"提示词违规\"}");
        var ex = await Assert.ThrowsAsync<DesignApiException>(() => api.VideoGenerateAsync(new()));
        Assert.IsNotType<QuotaExceededException>(ex);
        Assert.Equal("提示词违规", ex.Message);

        reply = (HttpStatusCode.BadGateway, "<html>bad gateway</html>");
        Assert.Null(await api.AudioGenerateAsync(new()));
    }

    [Fact]
    public async Task Usage_centre_reads_todays_usage_calls_and_history_and_an_http_error_gives_no_usage()
    {
        var status = HttpStatusCode.OK;
        var h = new Handler(r => (status, r.RequestUri!.AbsolutePath switch
        {
            "/api/v2/balance/today_usage" => "{\"data\":{\"today_force_used\":120,\"daily_force_limit\":1000,\"daily_force_remaining\":880}}",
            "/api/v2/balance/transactions" => "{\"data\":{\"detailEnabled\":true,\"records\":[{\"calledAt\":\"2024-05-01 09:00:00\",\"detailLabel\":\"写周报\",\"forceCost\":40},{\"forceCost\":1}]}}",
            _ => "{\"data\":{\"days\":[{\"date\":\"2024-05-01\",\"force\":50,\"cny\":\"0.5\",\"call_count\":2},{\"force\":1}]}}",
        }));
        var api = Client(h);

        var stats = await api.GetTokenUsageAsync("u1");
        Assert.Equal((120, 1000, true), (stats!.TodayForceUsed, stats.DailyForceLimit, stats.HasDailyLimit));
        var (detail, calls) = await api.GetTodayCallsAsync("u1");
        Assert.True(detail);
        Assert.Equal("写周报", Assert.Single(calls).DisplayName);
        var day = Assert.Single(await api.GetUsageHistoryAsync("u1", 30));
        Assert.Equal((50, 0.5, 2), (day.Force, day.Cny, day.CallCount));
        Assert.EndsWith("usage_history?days=30", h.Seen[2].Path);

        status = HttpStatusCode.Unauthorized;
        Assert.Null(await api.GetTokenUsageAsync("u1"));
    }

    [Fact]
    public async Task Scene_hall_pages_by_cursor_and_the_first_page_skips_caches()
    {
        var h = new Handler(r =>
        {
            var first = Q(r).Contains("cursor=0&");
            Assert.Equal(first, r.Headers.CacheControl?.NoCache == true);
            return (HttpStatusCode.OK, "{\"code\":0,\"data\":{\"items\":[{\"id\":\"" + (first ? "s1" : "s2") + "\",\"name\":\"N\",\"usage30d\":7," +
                "\"params\":[{\"key\":\"k\",\"control\":\"text\",\"phrase\":\"写{value}\"}]}],\"nextCursor\":" + (first ? "20" : "null") + "}}");
        });
        var api = Client(h, tenant: "scene-tenant");

        var page = await api.GetSceneHallCatalogAsync(20, 0, forceReload: true);
        Assert.Equal(("s1", 7, 20), (Assert.Single(page!.Items).Id, page.Items[0].Usage, page.NextCursor));
        page = await api.GetSceneHallCatalogAsync(20, page.NextCursor!.Value);
        Assert.Equal(("s2", null), (Assert.Single(page!.Items).Id, page.NextCursor));
        Assert.All(h.Seen, s => Assert.Contains("limit=20", s.Path));
    }

    [Fact]
    public async Task A_failed_task_poll_comes_back_as_null_so_the_worker_polls_again_and_reads_the_next_task()
    {
        var replies = new Queue<Func<(HttpStatusCode, string)>>(new Func<(HttpStatusCode, string)>[]
        {
            () => throw new HttpRequestException("unreachable"),
            () => (HttpStatusCode.OK, "<html>gateway</html>"),
            () => (HttpStatusCode.OK, "{\"code\":0,\"data\":{\"has_task\":\"yes\"}}"),
            () => (HttpStatusCode.OK, "{\"code\":0,\"data\":{\"has_task\":true,\"task\":{\"task_id\":\"t1\",\"user_input\":\"hi\"}}}"),
        });
        var api = Client(new Handler(_ => replies.Dequeue()()));

        for (var i = 0; i < 3; i++) Assert.Null(await api.PollTaskAsync("d1"));
        var task = await api.PollTaskAsync("d1");
        Assert.Equal((true, "t1", "hi"), (task!.HasTask, task.TaskId, task.UserInput));
    }

    [Fact]
    public async Task Expense_bill_preview_is_built_for_the_selected_invoices_and_a_server_refusal_shows_its_message()
    {
        var refuse = false;
        var h = new Handler(r => Q(r) switch
        {
            "/client/expense/invoices" => (HttpStatusCode.OK,
                "{\"code\":0,\"data\":[{\"invoiceId\":\"i1\",\"invoiceNumber\":\"N1\",\"totalAmount\":\"88\"},{\"invoiceId\":\"i2\"}]}"),
            "/client/expense/bill/build-bill" when refuse => (HttpStatusCode.OK, "{\"code\":5001,\"msg\":\"发票已报销\"}"),
            "/client/expense/bill/build-bill" => (HttpStatusCode.OK,
                "{\"code\":0,\"data\":{\"sections\":{\"billFields\":{\"fields\":[{\"key\":\"costAmount\",\"value\":\"88\"}]}," +
                "\"invoiceFields\":{\"fields\":[[{\"key\":\"invoiceNumber\",\"value\":\"N1\"}]]}}}}"),
            _ => (HttpStatusCode.NotFound, "{}"),
        });
        var expense = new AutoExpenseService(Client(h));
        BillPreview? preview = null;
        expense.PreviewReady += p => preview = p;

        await expense.RefreshListAsync();
        expense.SelectedIds.Add("i1");
        await expense.StartBillForSelectionAsync();

        Assert.Equal((1, 88d), (preview!.InvoiceCount, preview.CostAmount));
        Assert.Contains("\"invoiceIds\":[\"i1\"]", h.Seen.Last().Body);

        refuse = true;
        preview = null;
        await expense.StartBillForSelectionAsync();
        Assert.Null(preview);
        Assert.Equal("发票已报销", expense.ErrorMessage);
    }

    [Fact]
    public async Task An_invoice_file_gone_before_upload_is_skipped_and_a_later_upload_is_not_refused()
    {
        var expense = new AutoExpenseService(Client(new Handler(_ => (HttpStatusCode.NotFound, "{}"))));

        await expense.UploadAndOcrAsync(new[] { Path.Combine(_dir, "gone.pdf") });

        Assert.False(expense.IsUploading);
        Assert.Contains(expense.Messages, m => m.Text.StartsWith("· gone.pdf 上传失败"));
    }

    [Fact]
    public async Task Expense_cost_amount_with_a_decimal_dot_reads_the_same_under_a_comma_decimal_culture()
    {
        var h = new Handler(r => Q(r) switch
        {
            "/client/expense/invoices" => (HttpStatusCode.OK, "{\"code\":0,\"data\":[{\"invoiceId\":\"i1\"}]}"),
            _ => (HttpStatusCode.OK, "{\"code\":0,\"data\":{\"sections\":{\"billFields\":{\"fields\":[{\"key\":\"costAmount\",\"value\":12.5}]}}}}"),
        });
        var expense = new AutoExpenseService(Client(h));
        BillPreview? preview = null;
        expense.PreviewReady += p => preview = p;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            await expense.RefreshListAsync();
            expense.SelectedIds.Add("i1");
            await expense.StartBillForSelectionAsync();
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        Assert.Equal(12.5, preview!.CostAmount);
    }

    [Fact]
    public async Task A_schedule_without_an_execution_count_still_lists_with_the_others()
    {
        var api = Client(new Handler(_ => (HttpStatusCode.OK, "{\"code\":0,\"data\":[{\"id\":1,\"is_active\":true,\"execution_count\":3}," +
            "{\"id\":2,\"is_active\":null,\"execution_count\":null}]}")));

        var list = await api.FetchSchedulesAsync(strict: true);
        Assert.Equal(new[] { ("1", true, 3), ("2", false, 0) }, list.Select(s => (s.Id, s.IsActive, s.ExecutionCount)));
    }

    [Fact]
    public async Task Cloud_memory_grouped_with_a_core_facts_list_reads_every_category()
    {
        var api = Client(new Handler(_ => (HttpStatusCode.OK,
            "{\"code\":0,\"data\":{\"core_facts\":[\"住在杭州\"],\"preferences\":{\"语气\":\"简洁\"}}}")));

        var memory = await api.FetchUserMemoryAsync();
        Assert.Equal("住在杭州", Assert.Single(memory!["core_facts"]));
        Assert.Equal("语气: 简洁", Assert.Single(memory["preferences"]));
    }
}
