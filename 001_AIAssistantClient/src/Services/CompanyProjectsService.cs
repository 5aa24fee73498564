using System.Net.Http;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 公司端「我的项目」：最近动过的我的项目（/my）和我的待办里逾期的总数（/my/todos）。
/// GET {ApiBaseUrl}/client/projects/my → { items: [项目...] }；
/// GET {ApiBaseUrl}/client/projects/my/todos → { overdue: n }；均可带 code/msg/data 信封。
/// 网络异常成失败结果；取消照常抛给调用方（MyProjectsCenterControl 自己分开处理）。
/// </summary>
public sealed class CompanyProjectsService
{
    private readonly ServerlessAPIClient _api;
    private readonly HttpClient _http;

    public CompanyProjectsService(ServerlessAPIClient api) : this(api, ApiHttp.Create(TimeSpan.FromSeconds(30))) { }

    internal CompanyProjectsService(ServerlessAPIClient api, HttpClient http)
    {
        _api = api;
        _http = http;
    }

    public async Task<CompanyProjectsResult> LoadAsync(CancellationToken ct)
    {
        var r = await GetAsync("/client/projects/my", ct);
        if (!r.Ok) return CompanyProjectsResult.Fail(r.Error ?? "公司项目暂时查不到");
        if (!r.Value.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return CompanyProjectsResult.Fail("返回体不是预期结构");
        // 缺 id/status 的条目跳过，不让一条坏数据拖垮整张列表。
        var list = items.EnumerateArray().Select(CompanyProject.From).OfType<CompanyProject>().ToList();
        return new CompanyProjectsResult(CompanyProjectsOutcome.Ok, list, null);
    }

    /// <returns>逾期待办数；失败或没给数时为 null（界面静默隐藏）。</returns>
    public async Task<int?> LoadOverdueTodosAsync(CancellationToken ct)
    {
        var r = await GetAsync("/client/projects/my/todos", ct);
        return r.Ok && r.Value.TryGetProperty("overdue", out var n)
               && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var count) ? count : null;
    }

    private Task<PersonaApiResult<JsonElement>> GetAsync(string path, CancellationToken ct)
        => PersonaDelegateService.GetAsync(_http, _api, _api.ApiBaseUrl + path, "CompanyProjects", ct);
}
