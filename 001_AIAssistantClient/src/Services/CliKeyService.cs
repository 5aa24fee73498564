/*
 * Manages CLI access keys for the selected tenant over an HTTP API. Each public operation takes an
 * identity snapshot (generation counter, device token, tenant) and sends it through CallAsync. It
 * drops the result if the snapshot no longer matches when the response arrives. Responses are
 * unwrapped by ParseEnvelope, and list responses go through ParseList, which also pushes the scope
 * catalog, grid and presets into static holders on CliKeyScope, CliKeyScopeGrid and
 * CliKeyScopePreset. Mutations end with RefreshAsync so Live and Revoked follow the server, while
 * ResetForTenantSwitch bumps all generations so in-flight work is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

/// <summary>
/// 访问密钥管理：按当前租户拉取列表、生成、撤销、改名、改权限与重新启用。
/// 每次请求都绑定发起时的身份快照（身份代际、设备令牌、租户），身份变化后晚到的响应一律丢弃。
/// 新生成的明文只在 <see cref="JustCreated"/> 持有一份，关闭抽屉或切换身份即清空。
/// </summary>
public class CliKeyService
{
    /// <summary>
    /// Prefix for the info log lines below; the list-failure warning writes the same text
    /// literally.
    /// </summary>
    private const string Tag = "CliKey";

    private readonly ConfigManager _config;
    private readonly CredentialManager _credentials;
    /// <summary>
    /// Bumped only by ResetForTenantSwitch and part of every snapshot, so even an unchanged token
    /// and tenant compare unequal after a reset.
    /// </summary>
    private long _identityGeneration;
    /// <summary>
    /// Incremented by each RefreshAsync call and by reset; only the newest refresh may write the
    /// list, so an older response that arrives late is dropped.
    /// </summary>
    private long _refreshGeneration;
    /// <summary>
    /// CreateAsync compares against this before storing or keeping plaintext; DismissCreated and
    /// reset bump it.
    /// </summary>
    private long _revealGeneration;
    /// <summary>同一操作的请求与回执复核共享一次采样的身份快照：代际、设备令牌、租户。</summary>
    private (long Tag, string Token, string Tenant) Identity() =>
        (_identityGeneration, _credentials.LoadDeviceToken(), _config.TenantCode);

    /// <summary>
    /// Replaced wholesale on each successful refresh and never mutated in place by this service.
    /// </summary>
    public List<CliAccessKey> Live { get; private set; } = new();
    public List<CliAccessKey> Revoked { get; private set; } = new();

    /// <summary>已撤销密钥的总数；<see cref="Revoked"/> 可能只是其中一部分。</summary>
    public int RevokedTotal { get; private set; }

    /// <summary>
    /// True only when the list response carried a literal JSON true in partial.
    /// </summary>
    public bool ListMaybeIncomplete { get; private set; }

    /// <summary>列表归属的租户。</summary>
    public string ListedTenant { get; private set; } = "";

    /// <summary>
    /// Set by a failed refresh, cleared by a successful refresh or by reset.
    /// </summary>
    public string? LoadError { get; private set; }
    /// <summary>
    /// Set by mutations on local validation or server failure, cleared when one of them succeeds.
    /// </summary>
    public string? ActionError { get; private set; }

    /// <summary>刚生成的明文密钥只在这里持有一份；关闭抽屉或切换身份即清空。</summary>
    public CliKeyPlaintext? JustCreated { get; private set; }

    /// <summary>
    /// Becomes true after the first successful refresh for the current identity; reset sets it back
    /// to false.
    /// </summary>
    public bool Loaded { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Handlers run synchronously on the calling thread, which after an await is wherever the
    /// continuation resumed.
    /// </summary>
    private void Notify() => Changed?.Invoke();

    public CliKeyService(ConfigManager config, CredentialManager credentials, AppState? appState = null)
    {
        _config = config;
        _credentials = credentials;
        // 租户切换、会话切换与重新认证都会使当前列表与明文失效。
        _config.TenantCodeChanged += ResetForTenantSwitch;
        // Without an app state only tenant changes trigger a reset.
        if (appState != null)
        {
            appState.AuthenticationChanged += (_, _) => ResetForTenantSwitch();
            appState.AccountReauthenticated += (_, _) => ResetForTenantSwitch();
        }
    }

    /// <summary>列表记下的租户与当前选中的租户不同，就认定当前不是在查自己这一栏。
    /// 两者都不空才算数。</summary>
    public static bool TenantMismatch(string listed, string current) =>
        !string.IsNullOrEmpty(listed) && !string.IsNullOrEmpty(current) && listed != current;

    /// <summary>发请求前说明为什么做不了。</summary>
    public static string? BlockedReason(string token, string tenant)
    {
        // Token is checked first, so with neither token nor tenant the login message is returned.
        if (string.IsNullOrEmpty(token)) return "还没登录，先登录再来生成密钥";
        if (string.IsNullOrEmpty(tenant)) return "当前没有选中的租户，先在左上角切一个";
        return null;
    }

    /// <summary>CLI 接口的通用响应信封。</summary>
    public readonly record struct Envelope(JsonElement? Data, string? Error)
    {
        /// <summary>
        /// Ok depends solely on Error; every success path in ParseEnvelope also sets Data.
        /// </summary>
        public bool Ok => Error == null;
    }

    /// <summary>解析 CLI 的通用响应信封。不看 HTTP 状态码，
    /// 只看信封里的 `code`/`msg`。</summary>
    public static Envelope ParseEnvelope(string? body, int status, Exception? transportError)
    {
        // Transport failures take precedence over any body; CallAsync passes a null body and
        // status 0 for them.
        if (transportError != null)
            return new Envelope(null, $"\u7f51\u7edc\u8bf7\u6c42\u5931\u8d25\uff1a{transportError.Message}");
        // A whitespace-only body counts as empty.
        if (string.IsNullOrWhiteSpace(body))
            return new Envelope(null, $"\u670d\u52a1\u7aef\u6ca1\u6709\u8fd4\u56de\u5185\u5bb9\uff08HTTP {status}\uff09");

        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { return new Envelope(null, $"\u670d\u52a1\u7aef\u8fd4\u56de\u7684\u4e0d\u662f JSON\uff08HTTP {status}\uff09"); }

        using (doc)
        {
            var root = doc.RootElement;
            // A missing or non-numeric code becomes -1, so an envelope like {"data":1} without a
            // code is treated as a failure.
            var code = root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number
                ? codeEl.GetInt32() : -1;
            var msg = root.TryGetProperty("msg", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                ? msgEl.GetString() : null;
            // A non-blank msg replaces the generic text, so the server's message reaches the user
            // verbatim.
            if (code != 0)
                return new Envelope(null,
                    string.IsNullOrWhiteSpace(msg) ? $"\u670d\u52a1\u7aef\u62d2\u7edd\u4e86\u8fd9\u6b21\u8bf7\u6c42\uff08code={code}, HTTP {status}\uff09" : msg);
            // Only presence is checked; a data value of any kind, including JSON null, passes.
            if (!root.TryGetProperty("data", out var data))
                return new Envelope(null, "服务端说成功了，却没给 data");
            // Clone is required because doc is disposed when this block exits, and an uncloned
            // element would point into freed memory.
            return new Envelope(data.Clone(), null);
        }
    }

    /// <summary>解析密钥列表，同时应用服务端下发的 scope 目录、网格与预设。
    /// `list` 里已撤销的行归入已撤销一栏。</summary>
    public static (List<CliAccessKey> Live, List<CliAccessKey> Revoked, int RevokedTotal, bool ListMaybeIncomplete, string Tenant) ParseList(
        JsonElement data)
    {
        // Non-array input yields an empty list rather than an error.
        static List<CliAccessKey> Rows(JsonElement arr)
        {
            var list = new List<CliAccessKey>();
            if (arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var row in arr.EnumerateArray())
            {
                // 无法识别的行直接丢弃。
                var key = CliAccessKey.FromJson(row);
                if (key != null) list.Add(key);
            }
            return list;
        }

        var catalog = new List<CliKeyScope>();
        if (data.TryGetProperty("scopeCatalog", out var catalogEl) && catalogEl.ValueKind == JsonValueKind.Array)
            foreach (var c in catalogEl.EnumerateArray())
            {
                var scope = CliKeyScope.FromCatalogJson(c);
                if (scope != null) catalog.Add(scope);
            }
        // Called even when scopeCatalog is missing or not an array, in which case it receives an
        // empty list.
        CliKeyScope.ApplyCatalog(catalog);
        // A missing scopeGrid passes null to Apply, the same value ResetForTenantSwitch uses.
        CliKeyScopeGrid.Apply(data.TryGetProperty("scopeGrid", out var gridEl)
            ? CliKeyScopeGrid.FromJson(gridEl)
            : null);
        var presets = new List<CliKeyScopePreset>();
        if (data.TryGetProperty("scopePresets", out var preEl) && preEl.ValueKind == JsonValueKind.Array)
            foreach (var p in preEl.EnumerateArray())
            {
                var preset = CliKeyScopePreset.FromJson(p);
                if (preset != null) presets.Add(preset);
            }
        // Called with an empty list when scopePresets is absent.
        CliKeyScopePreset.Apply(presets);

        // A missing or non-string tenantCode leaves the tenant empty, and TenantMismatch never
        // reports a mismatch for an empty value.
        var tenant = data.TryGetProperty("tenantCode", out var tEl) && tEl.ValueKind == JsonValueKind.String
            ? tEl.GetString() ?? "" : "";

        var live = new List<CliAccessKey>();
        var revoked = new List<CliAccessKey>();
        // Revoked rows found in list come first in Revoked, ahead of rows from the separate
        // revoked array.
        if (data.TryGetProperty("list", out var listEl))
            foreach (var k in Rows(listEl))
            {
                // 按状态归类。
                if (k.Status.IsRevoked) revoked.Add(k);
                else live.Add(k);
            }
        if (data.TryGetProperty("revoked", out var revEl))
            revoked.AddRange(Rows(revEl));
        // Without a numeric revokedTotal, the number of collected revoked rows is used.
        var revokedTotal = data.TryGetProperty("revokedTotal", out var totalEl) && totalEl.ValueKind == JsonValueKind.Number
            ? totalEl.GetInt32() : revoked.Count;
        // Only a literal JSON true sets partial; a string "true" does not.
        var partial = data.TryGetProperty("partial", out var partialEl) && partialEl.ValueKind == JsonValueKind.True;
        // 总数不小于当前已拿到的已撤销条数。
        return (live, revoked, Math.Max(revokedTotal, revoked.Count), partial, tenant);
    }

    /// <summary>新建密钥的默认备注名：工具名 + 本机名。</summary>
    public static string DefaultLabel(string tool = "Claude Code", string? host = null)
    {
        // A blank host falls back to the tool name alone, e.g. host "  " gives "Claude Code" and
        // host "dev01" gives "Claude Code · dev01"; a null host uses the machine name.
        var h = (host ?? Environment.MachineName).Trim();
        return h.Length == 0 ? tool : $"{tool} · {h}";
    }

    /// <summary>备注名最长字符数（按去掉首尾空白后的长度计）。</summary>
    public const int MaxLabelChars = 128;

    /// <summary>说明为什么这枚密钥不能重新启用。</summary>
    public static string? NotRenewableReason(CliKeyStatus status) =>
        status.IsRevoked ? "\u8fd9\u679a\u5bc6\u94a5\u5df2\u64a4\u9500\u3002\u64a4\u9500\u662f\u5355\u5411\u7684\uff0c\u8bf7\u751f\u6210\u4e00\u679a\u65b0\u7684"
        : status.IsActive ? "\u8fd9\u679a\u5bc6\u94a5\u8fd8\u5728\u53ef\u7528\u72b6\u6001\uff0c\u4e0d\u9700\u8981\u91cd\u65b0\u542f\u7528"
        : $"\u670d\u52a1\u7aef\u8bf4\u8fd9\u679a\u5bc6\u94a5\u73b0\u5728\u4e0d\u80fd\u91cd\u65b0\u542f\u7528\uff08\u72b6\u6001\uff1a{status.DisplayText}\uff09";

    /// <summary>创建前在本地先校验备注名与权限。</summary>
    public static string? ValidateCreate(string label, IReadOnlyCollection<string> scopes)
    {
        // Whitespace-only labels fail before the length check. A 130-character label with two
        // trailing spaces passes, because only its trimmed length of 128 is compared.
        if (string.IsNullOrWhiteSpace(label))
            return "\u5907\u6ce8\u540d\u5fc5\u586b";
        if (label.Trim().Length > MaxLabelChars)
            return $"\u5907\u6ce8\u540d\u6700\u957f {MaxLabelChars} \u4e2a\u5b57\u7b26";
        // Scopes are checked only for being non-empty, not against the catalog.
        if (scopes.Count == 0)
            return "至少勾一个权限";
        return null;
    }

    /// <summary>改名前的本地校验。</summary>
    public static string? ValidateLabel(string label) =>
        string.IsNullOrWhiteSpace(label) ? "备注名必填"
        : label.Trim().Length > MaxLabelChars ? $"备注名最长 {MaxLabelChars} 个字符"
        : null;

    /// <summary>
    /// Returns without notifying when a newer refresh or an identity change has superseded it; on
    /// failure it keeps the previous list and only sets LoadError.
    /// </summary>
    public async Task RefreshAsync()
    {
        // 发起时绑定一份身份快照；晚到的响应不得写入已切走的身份或被更新的刷新取代的结果。
        var identity = Identity();
        var refresh = ++_refreshGeneration;
        var result = await CallAsync(HttpMethod.Get, "/api/cli/keys", null, identity);
        // Both checks are needed. The identity check covers a reset, and the refresh check covers
        // two overlapping refreshes under the same identity finishing out of order.
        if (identity != Identity() || refresh != _refreshGeneration) return;
        if (!result.Ok) { LoadError = result.Error; Logger.Warn("[CliKey] \u5217\u8868\u62c9\u53d6\u5931\u8d25\uff1a" + result.Error); Notify(); return; }
        // ParseList replaces the static scope catalog, grid and presets before the instance fields
        // below are assigned.
        var (live, revoked, total, maybeIncomplete, tenant) = ParseList(result.Data!.Value);
        Live = live;
        Revoked = revoked;
        RevokedTotal = total;
        ListMaybeIncomplete = maybeIncomplete;
        ListedTenant = tenant;
        LoadError = null;
        Loaded = true;
        Logger.Info($"[{Tag}] 列表已刷新 tenant={tenant} live={live.Count} " +
                    $"revoked={revoked.Count}/{total} partial={maybeIncomplete} " +
                    $"catalogStale={CliKeyScope.CatalogIsStale} grid={CliKeyScopeGrid.Current != null} presets={CliKeyScopePreset.All.Count}");
        Notify();
    }

    /// <summary>切租户或切换会话：作废进行中的请求，清空列表、scope 目录与明文。</summary>
    public void ResetForTenantSwitch()
    {
        // After this bump every earlier snapshot differs from Identity(), so pending operations
        // drop their results; the other two bumps stop a pending list write and plaintext reveal.
        _identityGeneration++;
        _refreshGeneration++;
        _revealGeneration++;
        // Static scope state is cleared as well because ParseList filled it from the previous
        // identity's response.
        CliKeyScope.ResetCatalog();
        CliKeyScopeGrid.Apply(null);
        CliKeyScopePreset.Apply(Array.Empty<CliKeyScopePreset>());
        Live = new(); Revoked = new(); RevokedTotal = 0; ListMaybeIncomplete = false; ListedTenant = ""; LoadError = null; ActionError = null;
        JustCreated = null;
        Loaded = false;
        Notify();
    }

    /// <summary>关闭一次性抽屉：丢弃明文，进行中的生成也不再展示它的明文。</summary>
    public void DismissCreated()
    {
        // Makes an in-flight CreateAsync skip storing plaintext, or clear it after its refresh.
        _revealGeneration++;
        JustCreated = null;
        Notify();
    }

    /// <summary>
    /// Callers pass the snapshot they took earlier so the request goes out under exactly that
    /// identity.
    /// </summary>
    private async Task<Envelope> CallAsync(HttpMethod method, string path, object? body, (long Tag, string Token, string Tenant)? expectedIdentity = null)
    {
        var identity = expectedIdentity ?? Identity();
        // 调用方采样的快照已过时，就不发送请求。
        if (identity != Identity()) return new Envelope(null, "身份已变化，未发送旧操作");
        var (_, token, tenant) = identity;
        var blocked = BlockedReason(token, tenant);
        if (blocked != null) return new Envelope(null, blocked);
        // Every path passed in begins with a slash and is appended directly to ApiBaseUrl.
        var url = _config.ApiBaseUrl + path;
        try
        {
            // A client is created and disposed per call, with a 20-second timeout.
            using var http = ApiHttp.Create(TimeSpan.FromSeconds(20), true);
            using var req = new HttpRequestMessage(method, url);
            // The same device token is sent both as the bearer credential and in X-Device-Token.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-Device-Token", token);
            if (!string.IsNullOrEmpty(_config.DeviceId))
                req.Headers.TryAddWithoutValidation("X-Device-ID", _config.DeviceId);
            // The tenant comes from the snapshot, not from the config as it is now.
            req.Headers.TryAddWithoutValidation("User-Tenant-Code", tenant);
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            // Non-success status codes do not throw here; the body is still parsed, and only the
            // envelope's code decides success.
            using var resp = await http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            return ParseEnvelope(raw, (int)resp.StatusCode, null);
        }
        catch (Exception ex) { return ParseEnvelope(null, 0, ex); }
    }

    /// <summary>同一时间只允许一个生成请求。</summary>
    private readonly SemaphoreSlim _createGate = new(1, 1);

    /// <summary>生成新密钥。明文只在身份与展示代际都未变化、且视图允许展示时保留。</summary>
    public async Task<bool> CreateAsync(string label, IReadOnlyCollection<string> scopes, Func<bool>? canReveal = null)
    {
        // A zero timeout makes a second create fail at once instead of queueing behind the first.
        if (!await _createGate.WaitAsync(0))
        { ActionError = "已有密钥生成请求进行中，请等待并刷新核对结果"; Notify(); return false; }
        try
        {
            // Identity and reveal generation are sampled before validation and the call, so any
            // change during the request is detected afterwards.
            var identity = Identity();
            var reveal = _revealGeneration;
            var invalid = ValidateCreate(label, scopes);
            if (invalid != null) { ActionError = invalid; Notify(); return false; }

            var r = await CallAsync(HttpMethod.Post, "/api/cli/keys",
                new { label = label.Trim(), scopes = scopes.ToArray() }, identity);
            // After an identity change the result is dropped silently, with no ActionError or
            // notification; reset has already notified.
            if (identity != Identity()) return false;
            if (!r.Ok) { ActionError = r.Error; Notify(); return false; }

            var d = r.Data!.Value;
            var key = CliAccessKey.FromJson(d);
            // The plaintext is read from the key field of the same data object that
            // CliAccessKey.FromJson parsed.
            var plaintextValue = d.TryGetProperty("key", out var kEl) && kEl.ValueKind == JsonValueKind.String
                ? kEl.GetString() : null;
            if (key is null || string.IsNullOrEmpty(plaintextValue))
            { ActionError = "服务端说生成成功了，但没给回密钥本体"; Notify(); return false; }

            // Plaintext is stored only if no dismiss or reset happened during the request and
            // canReveal approves; a null canReveal counts as approval.
            if (reveal == _revealGeneration && (canReveal?.Invoke() ?? true))
                JustCreated = new CliKeyPlaintext(plaintextValue, key);

            ActionError = null;
            Logger.Info($"[{Tag}] 已生成密钥 prefix={key.KeyPrefix} scopes={string.Join("|", key.Scopes)}");
            // The refresh runs while the create gate is still held, so no second create can start
            // until the list is updated.
            await RefreshAsync();
            // Returns false on an identity change here even though the key was created on the
            // server; reset has already cleared JustCreated.
            if (identity != Identity()) return false;
            // 刷新期间抽屉被关闭或视图不再允许展示，明文同样丢弃。
            if (reveal != _revealGeneration || !(canReveal?.Invoke() ?? true))
                JustCreated = null;
            // True means the key exists server-side, even when its plaintext was dropped.
            return true;
        }
        finally { _createGate.Release(); }
    }

    /// <summary>撤销密钥。这一步不可逆。</summary>
    public async Task<bool> RevokeAsync(int keyId)
    {
        // Revoke, scope, label and renew calls have no gate, so several can run at once; the
        // refresh generation makes the newest refresh win.
        var identity = Identity();
        var r = await CallAsync(HttpMethod.Delete, $"/api/cli/keys/{keyId}", null, identity);
        if (identity != Identity()) return false;
        if (!r.Ok) { ActionError = r.Error; Notify(); return false; }
        ActionError = null;
        Logger.Info($"[{Tag}] 已撤销密钥 id={keyId}");
        // No identity check follows the refresh, because RefreshAsync drops a stale result itself.
        await RefreshAsync();
        return true;
    }

    /// <summary>改权限：权限码按序号序排序后提交。</summary>
    public async Task<bool> UpdateScopesAsync(int keyId, IReadOnlyCollection<string> scopes)
    {
        var identity = Identity();
        // Ordinal sorting fixes the submitted order, e.g. {"write","Read"} is sent as
        // ["Read","write"] since uppercase letters sort first.
        var r = await CallAsync(HttpMethod.Patch, $"/api/cli/keys/{keyId}/scopes", new { scopes = scopes.OrderBy(s => s, StringComparer.Ordinal).ToArray() }, identity);
        if (identity != Identity()) return false;
        if (!r.Ok) { ActionError = r.Error; Notify(); return false; }
        ActionError = null;
        Logger.Info($"[{Tag}] 权限已改 id={keyId} after={string.Join("|", scopes.OrderBy(s => s, StringComparer.Ordinal))}");
        await RefreshAsync();
        return true;
    }

    public async Task<bool> UpdateLabelAsync(int keyId, string label)
    {
        // Validation runs before the identity snapshot is taken, whereas CreateAsync samples the
        // snapshot first.
        if (ValidateLabel(label) is { } invalid) { ActionError = invalid; Notify(); return false; }
        var identity = Identity();
        var r = await CallAsync(HttpMethod.Patch, $"/api/cli/keys/{keyId}/label",
            new { label = label.Trim() }, identity);
        if (identity != Identity()) return false;
        if (!r.Ok) { ActionError = r.Error; Notify(); return false; }
        ActionError = null;
        Logger.Info($"[{Tag}] 已改名 id={keyId}");
        await RefreshAsync();
        return true;
    }

    public async Task<bool> RenewAsync(int keyId)
    {
        var identity = Identity();
        // No body is sent, and NotRenewableReason is not consulted, so the server alone decides
        // whether the key can be renewed.
        var r = await CallAsync(HttpMethod.Post, $"/api/cli/keys/{keyId}/renew", null, identity);
        if (identity != Identity()) return false;
        if (!r.Ok) { ActionError = r.Error; Notify(); return false; }
        ActionError = null;
        Logger.Info($"[{Tag}] 已重新启用密钥 id={keyId}");
        await RefreshAsync();
        return true;
    }

    /// <summary>逐行解析密钥数组，丢弃无法识别的行。</summary>
    internal static List<CliAccessKey> ParseRows(JsonElement arr)
    {
        // Same steps as the local Rows helper in ParseList: non-arrays give an empty list, and
        // rows that FromJson rejects are skipped.
        var list = new List<CliAccessKey>();
        if (arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var row in arr.EnumerateArray())
        {
            var key = CliAccessKey.FromJson(row);
            if (key != null) list.Add(key);
        }
        return list;
    }
}
