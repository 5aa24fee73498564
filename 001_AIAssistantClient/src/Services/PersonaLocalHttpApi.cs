using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AIAssistantClient.Services;

/// <summary>
/// <see cref="IPersonaLocalApi"/> 走 HTTP：{ApiBaseUrl}/client/persona/local/bindings 下的四个接口。
/// 请求体是 snake_case（同 <see cref="PersonaPlanBody"/>），回复读 code/msg/data 信封或裸体。
/// 失败不抛：HTTP 状态 + 服务端 reason/message 原样交给调用方（binding_not_found 等由同步器判）；
/// 只有调用方自己取消才抛 OperationCanceledException。
/// </summary>
public sealed class PersonaLocalHttpApi : IPersonaLocalApi
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;

    public PersonaLocalHttpApi(HttpClient http, Func<string> baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    private string Bindings => _baseUrl().TrimEnd('/') + "/client/persona/local/bindings";

    public Task<PersonaLocalResult<PersonaBindingsList>> ListBindingsAsync(CancellationToken ct)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, Bindings), ParseList, ct);

    public Task<PersonaLocalResult<PersonaLocalBinding>> CreateBindingAsync(string rootPath, string deviceName, CancellationToken ct)
        => SendAsync(Json(Bindings, JsonSerializer.Serialize(new { root_path = rootPath, device_name = deviceName })),
            ParseBinding, ct);

    public Task<PersonaLocalResult<PersonaPlanResult>> PlanAsync(long bindingId, PersonaPlanBody body, CancellationToken ct)
        => SendAsync(Json($"{Bindings}/{bindingId}/plan", body.ToJson()), PersonaPlanResult.Parse, ct);

    public Task<PersonaLocalResult<bool>> PutFileAsync(long bindingId, string rel, byte[] data, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Put, $"{Bindings}/{bindingId}/files?rel_path={Uri.EscapeDataString(rel)}")
        { Content = new ByteArrayContent(data) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync(req, _ => true, ct);
    }

    private static HttpRequestMessage Json(string url, string json)
        => new(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private async Task<PersonaLocalResult<T>> SendAsync<T>(HttpRequestMessage req, Func<JsonElement, T?> parse, CancellationToken ct)
    {
        int http;
        string text;
        using (req)
        {
            try
            {
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                http = (int)resp.StatusCode;
                text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // HttpClient 超时也是 TaskCanceledException，但不是调用方取消：按连不上处理，下一轮再来。
                return PersonaLocalResult<T>.Fail(0, "network", "连不上服务器：" + e.Message);
            }
        }

        JsonElement root = default;
        try { using var doc = JsonDocument.Parse(text); root = doc.RootElement.Clone(); }
        catch (JsonException) { }
        var isObject = root.ValueKind == JsonValueKind.Object;
        // 信封里 code 非 0 和非 2xx 一样算失败。
        var envelopeFailed = isObject && root.TryGetProperty("code", out var code)
                             && code.ValueKind == JsonValueKind.Number && (!code.TryGetInt32(out var n) || n != 0);
        if (http is < 200 or >= 300 || envelopeFailed)
        {
            // 错误体：reason/message 在根上，或在 detail 对象里；detail 也可能就是一句话。
            var src = isObject && root.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.Object ? det : root;
            var reason = Models.PdJson.Str(src, "reason") ?? Models.PdJson.Str(src, "error") ?? $"http_{http}";
            var message = Models.PdJson.Str(src, "message") ?? Models.PdJson.Str(src, "msg") ?? Models.PdJson.Str(root, "detail") ?? $"服务器拒绝了这次请求（HTTP {http}）";
            return PersonaLocalResult<T>.Fail(http, reason, message);
        }
        var data = isObject && root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : root;
        // 上传成功可以没有回复体（204）：T 是 bool 时 default 也算成功；列表/计划读不出对象就是读不懂。
        var value = data.ValueKind == JsonValueKind.Object ? parse(data) : default;
        return value is not null
            ? new PersonaLocalResult<T> { Ok = true, Value = value, Http = http }
            : PersonaLocalResult<T>.Fail(http, "invalid_response", "服务器的回复读不懂");
    }

    /// <summary>回复：{ bindings: [{ bindingId, rootPath, isThisDevice }], maxFileMb }。</summary>
    private static PersonaBindingsList ParseList(JsonElement data) => new()
    {
        Bindings = data.TryGetProperty("bindings", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(ParseBinding).OfType<PersonaLocalBinding>().ToList()
            : new List<PersonaLocalBinding>(),
        MaxFileMb = data.TryGetProperty("maxFileMb", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out var mb) ? mb : 0,
    };

    /// <summary>没有正整数 bindingId 的不是绑定。</summary>
    private static PersonaLocalBinding? ParseBinding(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("bindingId", out var id)
            || id.ValueKind != JsonValueKind.Number || !id.TryGetInt64(out var bindingId) || bindingId <= 0) return null;
        bool? mine = el.TryGetProperty("isThisDevice", out var d) && d.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? d.GetBoolean() : null;
        return new PersonaLocalBinding(bindingId, Models.PdJson.Str(el, "rootPath") ?? "", mine);
    }
}
