/*
 * These methods call serverless endpoints for confirmation cards, Feishu IM messages, document and
 * web fetches, tenant data, feature config and scenes, and turn each JSON reply into a plain
 * result for the caller. Most of them post through PostJsonAsync and map its null reply to their
 * own failure value, such as false, null, an empty list or a fallback tuple. PostReproposeAsync
 * and TryFetchFeatureConfigAsync build their own HttpRequestMessage, so each calls AddAuthHeaders
 * before sending. FetchAllScenesAsync pages through GetSceneHallCatalogAsync and keeps a single
 * tenant-checked copy in _allScenesCache, which persists across calls.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// Serverless AI 助手 API 客户端。
/// </summary>
public partial class ServerlessAPIClient
{
    /// <summary>
    /// Returns either a renderable card with an empty message, or null with a user-facing message.
    /// Send and parse failures inside the try become a message rather than an exception, and an
    /// empty handle returns before any request is built.
    /// </summary>
    public async Task<(ActionCardData? card, string failMsg)> PostReproposeAsync(string handleId, string? sessionId)
    {
        if (string.IsNullOrEmpty(handleId))
            return (null, "确认句柄缺失，无法重新发起");

        var url = _config.ApiBaseUrl + "/api/native/confirm_action/repropose";
        var body = new Dictionary<string, object?> { ["handle_id"] = handleId };
        // session_id is sent only when it is non-empty, so otherwise the body carries only
        // handle_id.
        if (!string.IsNullOrEmpty(sessionId)) body["session_id"] = sessionId;

        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json"),
        };
        // This request does not go through PostJsonAsync, so auth headers must be added here.
        AddAuthHeaders(request);

        try
        {
            // 这一跳用独立的超时 CTS，放到 60s。
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // The token limits only this call. HttpClient's own Timeout still applies, so
            // whichever of the two is shorter ends the request.
            var resp = await _http.SendAsync(request, cts.Token);
            // The body is read and parsed whatever the HTTP status, so an error reply with a JSON
            // body still yields its text. A non-JSON body throws in Parse and ends in the catch.
            var raw = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Only a literal JSON true counts as success. A reply such as "ok": 1 or "ok": "true"
            // takes the failure branch.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                if (root.TryGetProperty("card", out var card) && card.ValueKind == JsonValueKind.Object)
                {
                    // FromJson can return null for an object it cannot render. That case, a
                    // missing card and a non-object card all fall through to the warning below.
                    var data = ActionCardData.FromJson(card);
                    if (data != null) return (data, "");
                }
                Logger.Warn($"[ServerlessAPI] repropose ok=true 但 card 不可渲染");
                return (null, "已重新发起，但这张新卡没能显示出来，请重说一遍该操作");
            }
            // The string error field takes precedence over the string msg field; with neither, the
            // result is empty. For example, {"ok":false,"msg":"expired"} yields "expired".
            var msg = root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String
                ? err.GetString() ?? ""
                : (root.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() ?? ""
                    : "");
            // With no usable text the status code fills in, so a 502 reply with {} gives
            // "重新发起失败（HTTP 502）".
            if (string.IsNullOrEmpty(msg))
                msg = $"重新发起失败（HTTP {(int)resp.StatusCode}）";
            return (null, msg);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[ServerlessAPI] PostRepropose 失败: {ex.Message}");
            // A timeout from the 60-second token also lands here, and its exception message is
            // shown after the prefix.
            return (null, "网络异常：" + ex.Message);
        }
    }

    /// <summary>
    /// 把成功结果里的 data 抽成一句可读摘要：
    /// 字符串原样返回，数组给出条数，对象取 message / msg 字段，其余给通用成功提示。
    /// </summary>
    private static string SummarizeConfirmResult(JsonElement root)
    {
        // The method only summarizes and does not judge success, so a root without data still gets
        // the generic success text.
        if (!root.TryGetProperty("data", out var data))
            return "操作已执行成功";
        switch (data.ValueKind)
        {
            case JsonValueKind.String:
                var text = data.GetString();
                // A null or empty string falls back to the generic text.
                return string.IsNullOrEmpty(text) ? "操作已执行成功" : text;
            case JsonValueKind.Array:
                // For example, a data array of three elements gives "操作已执行成功（3 条结果）".
                return $"操作已执行成功（{data.GetArrayLength()} 条结果）";
            case JsonValueKind.Object:
                // message is tried before msg. Non-string or empty values are skipped, so
                // {"message":"","msg":"done"} returns "done".
                foreach (var key in new[] { "message", "msg" })
                {
                    if (data.TryGetProperty(key, out var v)
                        && v.ValueKind == JsonValueKind.String
                        && !string.IsNullOrEmpty(v.GetString()))
                        return v.GetString()!;
                }
                return "操作已执行成功";
            // Numbers, booleans and null all get the generic text.
            default:
                return "操作已执行成功";
        }
    }

    /// <summary>飞书 IM HTTP 出站（send_message / send_message_card / send_image / update_message）
    /// 统一经 feishu_proxy 代理。</summary>
    public async Task<bool> SendFeishuTextAsync(string userId, string content)
    {
        // An empty user id returns false without sending a request.
        if (string.IsNullOrEmpty(userId)) return false;
        // The request goes to TaskApiBaseUrl rather than ApiBaseUrl. The payload's own action
        // field selects which IM call the proxy makes.
        string url = _config.TaskApiBaseUrl + "?action=feishu_proxy";
        var payload = new Dictionary<string, object>
        {
            ["action"] = "send_message",
            ["params"] = new Dictionary<string, string>
            {
                ["receive_id"] = userId,
                ["receive_id_type"] = "union_id",
                ["content"] = content,
                ["msg_type"] = "text",
            },
        };
        var raw = await PostJsonAsync(url, payload);
        // A null reply means PostJsonAsync produced no usable response.
        if (raw == null) return false;
        using var doc = JsonDocument.Parse(raw);
        // Success means code equals 0. Parse and GetProperty are not inside a try here, so a
        // non-JSON body or a missing code throws to the caller.
        return doc.RootElement.GetProperty("code").GetInt32() == 0;
    }

    /// <summary>
    /// Sends content as a card, with no msg_type field, and returns the new message_id, the same
    /// kind of id that UpdateFeishuMessageAsync takes.
    /// </summary>
    public async Task<string?> SendFeishuTextReturningIdAsync(string userId, string content)
    {
        if (string.IsNullOrEmpty(userId)) return null;
        string url = _config.TaskApiBaseUrl + "?action=feishu_proxy";
        var payload = new Dictionary<string, object>
        {
            ["action"] = "send_message_card",
            ["params"] = new Dictionary<string, string>
            {
                ["receive_id"] = userId,
                ["receive_id_type"] = "union_id",
                ["content"] = content,
            },
        };
        var raw = await PostJsonAsync(url, payload);
        if (raw == null) return null;
        using var doc = JsonDocument.Parse(raw);
        if (doc.RootElement.GetProperty("code").GetInt32() != 0) return null;
        // A successful reply that lacks data.message_id also returns null, so the caller cannot
        // tell it apart from a failed send.
        if (doc.RootElement.TryGetProperty("data", out var d) && d.TryGetProperty("message_id", out var m))
            return m.GetString();
        return null;
    }

    public async Task<bool> UpdateFeishuMessageAsync(string messageId, string content)
    {
        // An update targets an existing message by id, so no receive_id_type is sent.
        if (string.IsNullOrEmpty(messageId)) return false;
        string url = _config.TaskApiBaseUrl + "?action=feishu_proxy";
        var payload = new Dictionary<string, object>
        {
            ["action"] = "update_message",
            ["params"] = new Dictionary<string, string>
            {
                ["message_id"] = messageId,
                ["content"] = content,
            },
        };
        var raw = await PostJsonAsync(url, payload);
        if (raw == null) return false;
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.GetProperty("code").GetInt32() == 0;
    }

    public async Task<bool> SendFeishuImageAsync(string userId, string imageKey)
    {
        // Only userId is checked. An empty imageKey is still sent to the proxy.
        if (string.IsNullOrEmpty(userId)) return false;
        string url = _config.TaskApiBaseUrl + "?action=feishu_proxy";
        var payload = new Dictionary<string, object>
        {
            ["action"] = "send_image",
            ["params"] = new Dictionary<string, string>
            {
                ["receive_id"] = userId,
                ["receive_id_type"] = "union_id",
                ["image_key"] = imageKey,
            },
        };
        var raw = await PostJsonAsync(url, payload);
        if (raw == null) return false;
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.GetProperty("code").GetInt32() == 0;
    }

    // ══════════════════════════════════════════════════════════════
    // SLS 工具调用 — 飞书文档拉取
    // ══════════════════════════════════════════════════════════════

    /// <summary>通过 serverless 原生通道读飞书文档内容。</summary>
    public async Task<FeishuDocResult?> FetchFeishuDocContentAsync(string docUrl)
    {
        // This posts to the same native_service action as FetchWebContentAsync. The payload key,
        // doc_url here versus web_url there, is what tells the two requests apart.
        string url = _config.ApiBaseUrl + "?action=native_service";
        var payload = new Dictionary<string, object> { ["doc_url"] = docUrl };
        var raw = await PostJsonAsync(url, payload);
        if (raw == null) return null;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A missing code counts as success, and only a non-zero code fails. A non-numeric code
            // throws in GetInt32 and is caught below.
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0)
            {
                var msg = root.TryGetProperty("msg", out var m) ? m.GetString() : "未知错误";
                Logger.Warn($"[SLS] FetchFeishuDocContent failed: {msg}");
                return null;
            }
            // Without a data envelope the root itself is read, so both {"data":{...}} and flat
            // replies parse.
            var data = root.TryGetProperty("data", out var d) ? d : root;
            string docContent = data.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";
            string title = data.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "未知文档" : "未知文档";
            // char_count is used when present, otherwise the content length. For example, content
            // "abc" with no char_count gives 3. A missing title becomes "未知文档".
            int charCount = data.TryGetProperty("char_count", out var ccEl) ? ccEl.GetInt32() : docContent.Length;
            return new FeishuDocResult(docContent, title, charCount);
        }
        catch (Exception ex)
        {
            Logger.Error($"[SLS] FetchFeishuDocContent parse error: {ex.Message}");
            return null;
        }
    }

    public async Task<WebDocResult?> FetchWebContentAsync(string webUrl)
    {
        string url = _config.ApiBaseUrl + "?action=native_service";
        // Parsing matches FetchFeishuDocContentAsync except for the payload key and the default
        // title "网页内容".
        var payload = new Dictionary<string, object> { ["web_url"] = webUrl };
        var raw = await PostJsonAsync(url, payload);
        if (raw == null) return null;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("code", out var c) && c.GetInt32() != 0)
            {
                var msg = root.TryGetProperty("msg", out var m) ? m.GetString() : "未知错误";
                Logger.Warn($"[SLS] FetchWebContent failed: {msg}");
                return null;
            }
            var data = root.TryGetProperty("data", out var d) ? d : root;
            string docContent = data.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";
            string title = data.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "网页内容" : "网页内容";
            int charCount = data.TryGetProperty("char_count", out var ccEl) ? ccEl.GetInt32() : docContent.Length;
            return new WebDocResult(docContent, title, charCount);
        }
        catch (Exception ex)
        {
            Logger.Error($"[SLS] FetchWebContent parse error: {ex.Message}");
            return null;
        }
    }

    // ══════════════════════════════════════════════════════════════
    // AEC User Memory — 用户长期记忆
    // ══════════════════════════════════════════════════════════════
    /// <summary>获取用户结构化记忆。返回 fact 文本字典（向后兼容旧 caller）。</summary>
    public async Task<Dictionary<string, List<string>>?> FetchUserMemoryAsync()
    {
        // Keeps the group keys and the order of facts within each group, and drops everything but
        // each fact's Text. A null from GetUserMemoryGroupedAsync stays null.
        var facts = await GetUserMemoryGroupedAsync();
        return facts?.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(f => f.Text).ToList()
        );
    }

    /// <summary>按 tenantCode 获取企业名称。失败返回 null。</summary>
    public async Task<string?> FetchTenantNameAsync(string tenantCode)
    {
        if (string.IsNullOrEmpty(tenantCode)) return null;
        string url = _config.ApiBaseUrl + "?action=tenant_info";
        var body = new { tenant_code = tenantCode };
        var raw = await PostJsonAsync(url, body);
        if (raw == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A non-zero code returns null. A missing code is treated as success.
            if (root.TryGetProperty("code", out var code) && code.GetInt32() != 0) return null;
            if (root.TryGetProperty("data", out var data) &&
                data.TryGetProperty("tenant_name", out var name))
                return name.GetString();
        }
        catch { }
        // Reached when data.tenant_name is absent, and also, without logging, after any parse
        // exception caught by the empty catch.
        return null;
    }

    /// <summary>轻量拉取当前租户的飞书授权状态，供发送按钮前置判断复用通道是否已授权。
    /// 返回 (authorized, feishuAvailable)。拉取失败（网络 / 解析异常 / 字段缺失）返回 (false, true)
    /// 保留原弹窗兜底 — 宁可多弹不可漏拦。</summary>
    public async Task<(bool authorized, bool feishuAvailable)> FetchFeishuAuthStatusAsync()
    {
        var tenant = _config.TenantCode ?? "";
        // Without a tenant the method returns the same (false, true) fallback as every other
        // failure, so the caller keeps its authorization prompt.
        if (string.IsNullOrEmpty(tenant)) return (false, true);
        var url = _config.ApiBaseUrl + "?action=feishu_auth_status";
        var raw = await PostJsonAsync(url, new { tenant_code = tenant });
        if (raw == null) return (false, true);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("code", out var code) && code.GetInt32() != 0)
                return (false, true);
            // authorized must be a real JSON bool. Any other kind skips to the fallback at the
            // end.
            if (root.TryGetProperty("data", out var data)
                && data.TryGetProperty("authorized", out var a)
                && (a.ValueKind == JsonValueKind.True || a.ValueKind == JsonValueKind.False))
            {
                // feishu_available 缺失/非 bool 时按"可发"处理。
                bool feishuAvailable = !data.TryGetProperty("feishu_available", out var fa)
                    || (fa.ValueKind != JsonValueKind.True && fa.ValueKind != JsonValueKind.False)
                    || fa.GetBoolean();
                // For example, {"code":0,"data":{"authorized":true,"feishu_available":false}}
                // gives (true, false).
                return (a.GetBoolean(), feishuAvailable);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[ServerlessAPI] feishu_auth_status 解析失败: {ex.Message}");
        }
        return (false, true);
    }
    /// <summary>获取已配置租户列表。返回 (tenantCode, tenantName) 列表。</summary>
    public async Task<List<(string code, string name)>> FetchTenantListAsync()
    {
        // Never returns null. Every failure path returns this list, which is empty unless entries
        // were already added.
        var result = new List<(string code, string name)>();
        string url = _config.ApiBaseUrl + "?action=tenant_list";
        // The endpoint is called with an empty JSON object as its body.
        var raw = await PostJsonAsync(url, new { });
        if (raw == null) return result;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("code", out var code) && code.GetInt32() != 0) return result;
            if (!root.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("tenants", out var tenants) ||
                tenants.ValueKind != JsonValueKind.Array) return result;
            foreach (var item in tenants.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A non-string tenant_code or tenant_name makes GetString throw. That leaves the
                // loop, and entries collected before it are still returned.
                string? tc = item.TryGetProperty("tenant_code", out var tcEl) ? tcEl.GetString() : null;
                string? tn = item.TryGetProperty("tenant_name", out var tnEl) ? tnEl.GetString() : null;
                // Entries without a code are skipped, and a missing name falls back to the code,
                // so {"tenant_code":"t1"} adds ("t1","t1").
                if (!string.IsNullOrEmpty(tc))
                    result.Add((tc, string.IsNullOrEmpty(tn) ? tc : tn));
            }
        }
        catch (Exception ex) { Logger.Warn($"[ServerlessAPI] tenant_list 解析失败: {ex.Message}"); }
        return result;
    }

    /// <summary>租户级个性化配置：feature_flags 覆盖 Default 兜底；
    /// starter_suggestions 是开场示例问题。失败/超时回退 Default + 空示例。</summary>
    public async Task<FeatureConfig> FetchFeatureConfigAsync(string tenantCode)
        => (await TryFetchFeatureConfigAsync(tenantCode)).config;

    /// <summary>同 FetchFeatureConfigAsync，并带"是否真的拿到了服务端配置"（fetched）。</summary>
    public async Task<(FeatureConfig config, bool fetched)> TryFetchFeatureConfigAsync(string tenantCode)
    {
        if (string.IsNullOrEmpty(tenantCode))
            return (FeatureConfig.Default, false);
        // The tenant id goes in the query of a GET request, and no body is sent.
        var url = _config.ApiBaseUrl + "/client/feature-config?tenant_id=" + tenantCode;
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(request);
        try
        {
            // No per-call token is passed here, so only the HttpClient's own timeout bounds this
            // request.
            var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return (FeatureConfig.Default, false);
            var raw = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Unlike the other methods, code and data are required. A missing field throws in
            // GetProperty and the catch returns Default with fetched false.
            if (root.GetProperty("code").GetInt32() != 0)
                return (FeatureConfig.Default, false);
            var data = root.GetProperty("data");

            // 只取 bool 值的 flag，其余忽略。
            var flags = new Dictionary<string, bool>();
            // Every bool-valued property of data becomes a flag and other kinds are dropped, so
            // {"a":true,"b":"x"} gives only a=true.
            foreach (var prop in data.EnumerateObject())
            {
                if (prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    flags[prop.Name] = prop.Value.GetBoolean();
            }

            var starters = new List<string>();
            // starter_suggestions is read from the root, not from data. Empty strings and
            // non-string entries are skipped.
            if (root.TryGetProperty("starter_suggestions", out var sugEl)
                && sugEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in sugEl.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(item.GetString()))
                        starters.Add(item.GetString()!);
            }
            // fetched is true even when data has no bool flags and the suggestion list is empty.
            return (new FeatureConfig(flags, starters), true);
        }
        catch { return (FeatureConfig.Default, false); }
    }

    /// <summary>当前租户全量场景：翻页拉平（最多 8 页，每页 200 条）。
    /// 仅内存缓存一份，按租户校验，TTL 内直接复用。</summary>
    public async Task<List<SceneHallItem>> FetchAllScenesAsync(bool forceReload = false)
    {
        var tenant = _config.TenantCode ?? "";
        // A cache hit needs the same tenant and an age under AllScenesTtl, measured with local
        // DateTime.Now. forceReload skips the check but still overwrites the cache afterwards.
        if (!forceReload
            && _allScenesCache is { } cached
            && cached.Item1 == tenant
            && DateTime.Now - cached.Item2 < AllScenesTtl)
        {
            // This returns the cached list instance itself, so a caller that modifies it also
            // changes the cache.
            return cached.Item3;
        }
        var all = new List<SceneHallItem>();
        int cursor = 0;
        // At most 8 pages of 200 items are fetched, so no more than 1,600 items per load.
        for (int hops = 0; hops < 8; hops++)
        {
            var page = await GetSceneHallCatalogAsync(200, cursor);
            if (page is null) break;   // 拉取失败即停止翻页
            all.AddRange(page.Items);
            // Paging stops when there is no next cursor or the cursor does not advance, which
            // prevents looping on a repeated cursor. For example, cursors 0, 200 and 400 followed
            // by a null cursor give three pages.
            if (page.NextCursor is not { } nc || nc <= cursor) break;
            cursor = nc;
        }
        // 只缓存非空（空 = 供给失败；缓存空会把"取不到"固化成"没有"再放大一个 TTL）。
        if (all.Count > 0) _allScenesCache = (tenant, DateTime.Now, all);
        // If a page fails partway through, the items already fetched are still returned and, if
        // there are any, cached.
        return all;
    }
}
