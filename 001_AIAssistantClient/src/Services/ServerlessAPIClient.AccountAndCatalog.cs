using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

public partial class ServerlessAPIClient
{
    /// <summary>
    /// POST ?action=my_enterprises — 拉当前用户可用的企业账号列表。
    /// 失败/解析异常返回空列表。
    /// </summary>
    public async Task<List<EnterpriseAccount>> GetMyEnterprisesAsync()
    {
        var result = new List<EnterpriseAccount>();
        var body = await PostJsonAsync($"{_config.ApiBaseUrl}?action=my_enterprises", new { }, true);
        if (body == null) return result;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing "code" counts as success; only an explicit non-zero code aborts. GetInt32
            // throws on a non-numeric code, which the catch turns into an empty list.
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0) return result;
            if (!root.TryGetProperty("data", out var data)
                || !data.TryGetProperty("enterprises", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var appId = e.TryGetProperty("app_id", out var a) ? a.GetString() : null;
                // Accounts without an app_id are dropped entirely; the other fields fall back to
                // empty strings instead.
                if (string.IsNullOrEmpty(appId)) continue;
                var brand = e.TryGetProperty("brand", out var b) ? b.GetString() ?? "" : "";
                var name = e.TryGetProperty("enterprise_name", out var n) ? n.GetString() ?? "" : "";
                var representative = e.TryGetProperty("representative_tenant_code", out var r) ? r.GetString() ?? "" : "";
                var codes = new List<string>();
                if (e.TryGetProperty("tenant_codes", out var tc) && tc.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in tc.EnumerateArray())
                    {
                        // Non-string and empty entries in tenant_codes are skipped, so the list
                        // may be shorter than the array or empty.
                        if (t.ValueKind != JsonValueKind.String) continue;
                        var s = t.GetString();
                        if (!string.IsNullOrEmpty(s)) codes.Add(s);
                    }
                }
                result.Add(new EnterpriseAccount(appId, brand, name, representative, codes));
            }
        }
        catch (Exception ex) { Logger.Warn($"[ServerlessAPI] my_enterprises 解析失败: {ex.Message}"); }
        return result;
    }

    /// <summary>
    /// 拉场景大厅目录: 分类 + 卡片 + 分页游标。
    ///
    /// GET /client/scene-hall/catalog?tenant_id={t}&amp;cursor={c}&amp;limit={n} (可选 category/q 筛选)
    /// 响应 data:
    /// {
    ///   "categories": [...],
    ///   "items": [SceneHallItem...],
    ///   "nextCursor": 20  或  null,
    ///   "total": 128
    /// }
    /// 失败返回 null。
    /// </summary>
    public async Task<SceneHallCatalog?> GetSceneHallCatalogAsync(int limit = 20, int cursor = 0, string? category = null, string? q = null, bool forceReload = false)
    {
        var tenant = _config.TenantCode;
        if (string.IsNullOrEmpty(tenant)) return null;
        // Clamps the page size to the range 1 to 200, so limit 0 becomes 1 and limit 500 becomes
        // 200. The cursor is passed through unchecked.
        if (limit < 1) limit = 1; if (limit > 200) limit = 200;
        // The tenant code is inserted without escaping, unlike category and q.
        var url = $"{_config.ApiBaseUrl}/client/scene-hall/catalog?tenant_id={tenant}&cursor={cursor}&limit={limit}";
        // "all" is the catch-all category and adds no filter; other values are escaped before
        // being appended.
        if (!string.IsNullOrEmpty(category) && category != "all") url += $"&category={Uri.EscapeDataString(category!)}";
        var kw = (q ?? "").Trim();
        if (kw.Length > 0) url += $"&q={Uri.EscapeDataString(kw)}";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(request);
        // A forced reload asks caches not to serve or keep this response, so a refreshed catalog
        // reflects the server.
        if (forceReload) request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        try
        {
            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Unlike the other calls, a missing "code" is treated as failure, not as success.
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.GetInt32() != 0) return null;
            if (!root.TryGetProperty("data", out var data)) return null;
            var cats = ParseSceneCategories(data);
            var items = ParseSceneItems(data);
            int? nextCursor = null;
            // A null or absent nextCursor leaves it null, which marks the last page.
            if (data.TryGetProperty("nextCursor", out var nc) && nc.ValueKind == JsonValueKind.Number) nextCursor = nc.GetInt32();
            // If the server omits total, the count of items on this page is used instead, for
            // example 20.
            int total = items.Count;
            if (data.TryGetProperty("total", out var ttl) && ttl.ValueKind == JsonValueKind.Number) total = ttl.GetInt32();
            return new SceneHallCatalog(cats, items, nextCursor, total);
        }
        catch { return null; }
    }

    // POST ?action=user_memory_get —— 拉云端 user_memory → 按 category 分组的事实
    // 返回 { "core_facts": ["..."], "preferences": ["..."], ... }
    // 失败/离线返回 null → 调用方保留本地数据
    public async Task<Dictionary<string, List<MemoryFact>>?> GetUserMemoryGroupedAsync()
    {
        var url = $"{_config.ApiBaseUrl}?action=user_memory_get";
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
        AddAuthHeaders(request);
        try
        {
            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // GetProperty throws if "code" or "data" is absent, and the catch turns that into
            // null, so local memory is kept.
            var code = root.GetProperty("code").GetInt32();
            if (code != 0) return null;
            var data = root.GetProperty("data");
            // data 直接就是 { category: [facts] } 或者包裹在 core_facts 里
            var node = data.TryGetProperty("core_facts", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : data;
            var groups = new Dictionary<string, List<MemoryFact>>();
            foreach (var prop in node.EnumerateObject())
            {
                var items = new List<MemoryFact>();
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var v in prop.Value.EnumerateArray())
                    {
                        if (v.ValueKind == JsonValueKind.String)
                        {
                            var s = v.GetString();
                            // Plain string facts carry no id, source or timestamp, so those fields
                            // are empty strings.
                            if (!string.IsNullOrEmpty(s)) items.Add(new MemoryFact("", s, "", ""));
                        }
                        else if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("fact", out var f0))
                        {
                            var s = f0.GetString();
                            if (!string.IsNullOrEmpty(s))
                            {
                                items.Add(new MemoryFact(
                                    JsonRead.Str(v, "id"), s, JsonRead.Str(v, "source"), JsonRead.Str(v, "updated_at")));
                            }
                        }
                    }
                }
                else if (prop.Value.ValueKind == JsonValueKind.Object)
                {
                    // preferences 这类以 KV 形式存储: { "键": "值" }
                    var lines = new List<string>();
                    foreach (var kv in prop.Value.EnumerateObject())
                        lines.Add($"{kv.Name}: {kv.Value}");
                    // Sorted so the KV lines come out in a stable order whatever order the server
                    // used.
                    lines.Sort();
                    foreach (var l in lines) items.Add(new MemoryFact("", l, "", ""));
                }
                // Every category is kept even if no facts survive, so a group may map to an empty
                // list.
                groups[prop.Name] = items;
            }
            return groups;
        }
        catch { return null; }
    }

    /// <summary>
    /// POST ?action=user_profile — 拉 user_name + avatar_url。
    /// tenantCode 为空或失败返回 (null, null).
    /// </summary>
    public async Task<(string? UserName, string? AvatarUrl)> GetUserProfileAsync(string? tenantCode = null)
    {
        // No request is sent without a tenant code.
        if (string.IsNullOrEmpty(tenantCode)) return (null, null);
        var json = await PostJsonAsync($"{_config.ApiBaseUrl}?action=user_profile", new { tenant_code = tenantCode }, true);
        if (json == null) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "code" is accepted as success here too; only a non-zero code yields (null,
            // null).
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0) return (null, null);
            if (!root.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object) return (null, null);
            // Either field may be null independently, so callers get partial profiles, such as a
            // name with no avatar.
            string? un = d.TryGetProperty("user_name", out var u) ? u.GetString() : null;
            string? au = d.TryGetProperty("avatar_url", out var a) ? a.GetString() : null;
            return (un, au);
        }
        catch (Exception ex) { Logger.Warn($"[ServerlessAPI] user_profile 解析失败: {ex.Message}"); }
        return (null, null);
    }

    /// <summary>
    /// GET /client/creation/audio/voices?keyword=xxx — 音色列表。
    /// 失败返回空列表。
    /// </summary>
    public async Task<List<VoiceItem>> GetAudioVoicesAsync(string keyword = "")
    {
        var url = $"{_config.ApiBaseUrl}/client/creation/audio/voices";
        if (!string.IsNullOrEmpty(keyword))
            url += "?keyword=" + Uri.EscapeDataString(keyword);
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(request);
        try
        {
            var response = await _http.SendAsync(request);
            // The HTTP status is not checked, so an error body is parsed as-is and usually ends in
            // the empty list through the code check or the catch.
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0)
                return new List<VoiceItem>();
            if (!root.TryGetProperty("data", out var data))
                return new List<VoiceItem>();
            if (!data.TryGetProperty("voices", out var vArr) || vArr.ValueKind != JsonValueKind.Array)
                return new List<VoiceItem>();
            var list = new List<VoiceItem>();
            foreach (var v in vArr.EnumerateArray())
            {
                var item = VoiceItem.FromJson(v);
                // Entries that VoiceItem.FromJson rejects are skipped rather than failing the
                // whole list.
                if (item != null) list.Add(item);
            }
            return list;
        }
        catch (Exception ex)
        {
            Logger.Error($"[Audio] voices 失败: {ex.Message}");
            return new List<VoiceItem>();
        }
    }
}
