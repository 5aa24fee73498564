/*
 * Fetches a menu tree from the API's menu endpoint, caches it for five minutes, and tracks a bfp
 * token that callers can wait on. GetMenuGroupsAsync serves the cached list while it is fresh.
 * Otherwise it sends an optionally authorized GET, reads the login flag and token, and builds
 * groups through ParseGroup, ParseSubGroup and ParseItems. Every failure path falls back to the
 * last cached list. Token changes go through SetBfpToken, which stores the token in the config and
 * fires each queued waiter once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 菜单服务 — 从 API /api/menu 拉取菜单（4 级：大类 → 小类 → 二级小类 → 菜单项）
/// </summary>
public record MenuEntry(string Id, string Name, string Icon, string Url);
public record MenuSubSubGroup(string Id, string Name, List<MenuEntry> Items);
/// <summary>
/// SubSubGroups is set only when a second-level entry has non-empty third-level subgroups, and
/// Items is then an empty list.
/// </summary>
public record MenuSubGroup(string Id, string Name, List<MenuEntry> Items, List<MenuSubSubGroup>? SubSubGroups = null);

public record MenuGroup(string Id, string Name, List<MenuSubGroup> SubGroups);  // 4 级时

public class MenuService
{
    private readonly ServerlessAPIClient _api;
    private readonly ConfigManager _config;
    private readonly System.Net.Http.HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(8), true);

    private List<MenuGroup> _cachedGroups = new();
    /// <summary>
    /// MinValue makes the first call miss the cache, and InvalidateCache resets it to the same
    /// value to force a refetch.
    /// </summary>
    private DateTime _cachedAt = DateTime.MinValue;
    private static readonly TimeSpan CacheTTL = TimeSpan.FromMinutes(5);

    /// <summary>后台登录灯是否熄灭（未登录）。</summary>
    public bool NeedsBfpLogin { get; private set; }

    /// <summary>本地已保存的 bfp_token，供菜单项点击时注入。</summary>
    public string? BfpToken { get; private set; }

    // 等待 token 的回调（登录成功后批量通知）
    private readonly List<Action<string>> _tokenWaiters = new();

    /// <summary>注册 token 就绪回调，若已有 token 立即触发。</summary>
    public void WaitForToken(Action<string> callback)
    {
        // When a token is already held, the callback runs synchronously on the caller's thread and
        // is never queued.
        if (!string.IsNullOrEmpty(BfpToken))
        {
            callback(BfpToken);
            return;
        }
        // Queued callbacks wait until SetBfpToken runs, and each fires at most once.
        _tokenWaiters.Add(callback);
    }

    public MenuService(ServerlessAPIClient api, ConfigManager config)
    {
        _api = api;
        _config = config;
        BfpToken = _config.BfpToken;  // 兜底：启动时从 config 读已保存 token
    }

    /// <summary>
    /// 拉取菜单分组。
    /// 兼容两种格式：
    ///   1. 旧 3 级格式：[{name, id, items: []}]
    ///   2. 4 级格式：   [{name, id, subgroups: [{name, items: []}]}]
    /// 同时从响应中提取 bfp_token 供客户端「后台登录」使用。
    /// </summary>
    public async Task<List<MenuGroup>> GetMenuGroupsAsync()
    {
        // A hit needs both a fresh timestamp and a non-empty list. For example, a fetch three
        // minutes ago that yielded two groups is served from cache, while an empty result is
        // refetched on every call.
        if (DateTime.UtcNow - _cachedAt < CacheTTL && _cachedGroups.Count > 0)
        {
            // 缓存命中时也顺手刷新一次 token（后台任务，失败不影响菜单）
            _ = Task.Run(FetchAndSetBfpTokenAsync);
            return _cachedGroups;
        }

        try
        {
            var url = $"{_config.ApiBaseUrl}/api/menu";
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            var token = _api.GetCurrentToken();
            // The Bearer header is added only when the API client holds a token; otherwise the
            // request is sent without it.
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _http.SendAsync(request);
            // A non-success status returns the previous cache without touching _cachedAt,
            // NeedsBfpLogin or the token.
            if (!response.IsSuccessStatusCode) return _cachedGroups;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // ── 后端要求登录 ──────────────────────────────
            if (root.TryGetProperty("need_bfp_login", out var needLogin) && needLogin.GetBoolean())
            {
                // A login-required response leaves the cache and token untouched. GetBoolean
                // throws on a non-boolean flag, and the catch turns that into a cached-list
                // return.
                NeedsBfpLogin = true;
                return _cachedGroups;
            }
            NeedsBfpLogin = false;

            // ── 抽取 bfp_token ───────────────────────
            if (root.TryGetProperty("bfp_token", out var tokenEl))
            {
                var t = tokenEl.GetString();
                if (!string.IsNullOrEmpty(t))
                    SetBfpToken(t);
            }

            // ── 解析分组 ─────────────────────────────
            if (!root.TryGetProperty("groups", out var groupsEl))
                return _cachedGroups;

            var groups = new List<MenuGroup>();
            foreach (var g in groupsEl.EnumerateArray())
            {
                var group = ParseGroup(g);
                if (group != null) groups.Add(group);
            }

            // The list is replaced as a whole even when every group was dropped. The resulting
            // empty list makes the next call miss the cache.
            _cachedGroups = groups;
            _cachedAt = DateTime.UtcNow;
            Logger.Info($"[MenuService] ✓ 菜单加载 {groups.Count} 组");
            return _cachedGroups;
        }
        catch (Exception ex)
        {
            Logger.Error($"[MenuService] 拉取菜单失败: {ex.Message}");
            return _cachedGroups;
        }
    }

    /// <summary>强制使下次 GetMenuGroupsAsync 重新拉取</summary>
    public void InvalidateCache()
    {
        _cachedAt = DateTime.MinValue;
    }

    private void SetBfpToken(string token)
    {
        BfpToken = token;
        _config.BfpToken = token;  // 持久层同步
        // 通知等待中的回调
        var waiters = _tokenWaiters.ToList();
        _tokenWaiters.Clear();
        foreach (var w in waiters) w(token);
    }

    /// <summary>公开别名：供外部（如登录成功后）直接更新 token</summary>
    public void UpdateBfpToken(string token) => SetBfpToken(token);

    private async Task FetchAndSetBfpTokenAsync()
    {
        var token = await _api.FetchBfpTokenAsync();
        if (!string.IsNullOrEmpty(token))
            SetBfpToken(token);
    }

    // ════════════════════════════════════════════════════════════
    // JSON 解析辅助
    // ════════════════════════════════════════════════════════════

    private static MenuGroup? ParseGroup(JsonElement g)
    {
        if (!g.TryGetProperty("name", out var nameEl)) return null;
        var name = nameEl.GetString() ?? "";
        // The id falls back to the name when it is absent or null.
        var id = g.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? name) : name;

        // 4 级：含 subgroups
        if (g.TryGetProperty("subgroups", out var subGroupsEl) && subGroupsEl.ValueKind == JsonValueKind.Array)
        {
            var subGroups = new List<MenuSubGroup>();
            foreach (var sg in subGroupsEl.EnumerateArray())
            {
                var subGroup = ParseSubGroup(sg);
                if (subGroup != null) subGroups.Add(subGroup);
            }
            // A group whose subgroups all parse empty is dropped outright; it does not fall
            // through to the items branch.
            if (subGroups.Count == 0) return null;
            return new MenuGroup(id, name, subGroups);
        }

        // 3 级兼容：直接含 items
        if (g.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            var items = ParseItems(itemsEl);
            if (items.Count == 0) return null;
            // The flat three-level format is wrapped in one unnamed subgroup so consumers always
            // see the same shape. For example, id "tools" yields the subgroup id "tools_default".
            return new MenuGroup(id, name, new List<MenuSubGroup>
            {
                new MenuSubGroup(id + "_default", "", items)
            });
        }

        return null;
    }

    private static MenuSubGroup? ParseSubGroup(JsonElement sg)
    {
        var sgName = sg.TryGetProperty("name", out var sgNameEl) ? (sgNameEl.GetString() ?? "") : "";
        // An unnamed subgroup gets a fresh GUID on every parse, so its id changes between fetches.
        // A named subgroup uses its name as its id.
        var sgId = string.IsNullOrEmpty(sgName) ? Guid.NewGuid().ToString() : sgName;

        // 5 级检测：第二级是否有 subgroups（即第三级小类）
        if (sg.TryGetProperty("subgroups", out var sg3El) && sg3El.ValueKind == JsonValueKind.Array)
        {
            var subSubGroups = new List<MenuSubSubGroup>();
            foreach (var sg3 in sg3El.EnumerateArray())
            {
                var sg3Name = sg3.TryGetProperty("name", out var sg3NameEl) ? (sg3NameEl.GetString() ?? "") : "";
                // A third-level entry without items, or with none that parse, is skipped.
                if (sg3.TryGetProperty("items", out var ss3Items))
                {
                    var items3 = ParseItems(ss3Items);
                    if (items3.Count > 0)
                    {
                        var id3 = string.IsNullOrEmpty(sg3Name) ? Guid.NewGuid().ToString() : sg3Name;
                        subSubGroups.Add(new MenuSubSubGroup(id3, sg3Name, items3));
                    }
                }
            }
            // When no third-level entry produced items, parsing falls through to this subgroup's
            // own items array.
            if (subSubGroups.Count > 0)
                return new MenuSubGroup(sgId, sgName, new List<MenuEntry>(), subSubGroups);
        }

        if (!sg.TryGetProperty("items", out var sgItems)) return null;
        var items = ParseItems(sgItems);
        if (items.Count == 0) return null;
        return new MenuSubGroup(sgId, sgName, items);
    }

    private static List<MenuEntry> ParseItems(JsonElement arr)
    {
        var list = new List<MenuEntry>();
        foreach (var item in arr.EnumerateArray())
        {
            // Entries lacking id, name or url are skipped silently. The icon defaults to "link"
            // when it is absent or null.
            if (item.TryGetProperty("id", out var iid) &&
                item.TryGetProperty("name", out var iname) &&
                item.TryGetProperty("url", out var iurl))
            {
                var ico = item.TryGetProperty("icon", out var iIco) ? (iIco.GetString() ?? "link") : "link";
                list.Add(new MenuEntry(iid.GetString() ?? "", iname.GetString() ?? "", ico, iurl.GetString() ?? ""));
            }
        }
        return list;
    }

}
