/*
 * Keeps a badge count for the persona delegate board and turns pushed persona frames into tray
 * notifications, forwards to the persona web page, or log lines. Push frames enter through
 * HandlePush, and the PersonaFrameRouter built in the constructor dispatches them to the private
 * handlers. The draft and tab-notice handlers first check the frame's tenant against the client's
 * current tenant, and the draft handler also drops repeats through a bounded window of draft ids.
 * Badge reads go through GetAsync, which unwraps the response envelope; SetBadge stores the result
 * in Total and raises BadgeChanged. ResetForTenantSwitch clears the dedup window and sets the
 * badge back to null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 「我的分身」这条线在客户端的逻辑。
    ///
    /// 它干三件事：
    ///   ① 角标 —— GET /client/persona/delegate/board/badge，拿统一 total，通过 BadgeChanged 通知订阅者。
    ///   ② 通知 —— persona_draft 帧到了就弹托盘通知；用户一点，打开到对应 matter 的分身网页。
    ///   ③ 转发 —— persona_changed 等帧通过 WebChanged 转给分身网页。
    ///
    /// 信封在这里就剥掉——调用方拿到的是返回的 data，不是整个信封。
    /// </summary>
    public sealed class PersonaDelegateService
    {
        private readonly ServerlessAPIClient _api;
        private readonly PersonaFrameRouter _frames;

        /// <summary>幂等窗口：同一 draft 重刷了，只弹一次通知。</summary>
        private const int NoticedCap = 200;

        /// <summary>
        /// One HttpClient per service instance is reused for every badge request, with a 30-second
        /// timeout.
        /// </summary>
        private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromSeconds(30), true);

        /// <summary>
        /// The set answers "seen already?" and the queue keeps insertion order so the oldest id can
        /// be evicted; both are guarded by locking the set.
        /// </summary>
        private readonly HashSet<string> _noticedDrafts = new();
        private readonly Queue<string> _noticedOrder = new();

        public PersonaDelegateService(ServerlessAPIClient api)
        {
            _api = api;
            // The badge refresh task is discarded, so the router's caller does not wait on the
            // network; GetAsync turns failures other than cancellation into a failed result, so
            // they end as a null badge plus a log line.
            _frames = new PersonaFrameRouter(
                onDraft: HandleDraftPush,
                refreshBadge: () => _ = RefreshBadgeAsync(),
                onOther: HandleOtherPush,
                onChanged: ForwardToWeb,
                onTabNotice: HandleTabNoticePush);
        }

        private string BaseUrl => $"{_api.ApiBaseUrl}/client/persona/delegate";

        /// <summary>最近一次拿到的统一角标；null = 没拿到过。</summary>
        public int? Total { get; private set; }

        /// <summary>角标变了。</summary>
        public event Action? BadgeChanged;

        // ─── ① 角标 ───

        public async Task RefreshBadgeAsync()
        {
            var r = await GetAsync(_http, _api, $"{BaseUrl}/board/badge", "PersonaDelegate");
            // total is null both when the request failed and when the data has no "total" field;
            // each case then reaches SetBadge(null).
            var total = r.Ok ? PdJson.Int(r.Value, "total") : null;
            if (!r.Ok)
            {
                // 读不到时角标置为 null（「还没读出来」），而不是显示 0（「真的没事」）。
                Logger.Warn($"[PersonaDelegate] 角标没拿到：{r.Error}");
            }
            else if (total == null)
            {
                Logger.Warn("[PersonaDelegate] /board/badge 回了但没有 total 这一格（有一半没数出来）");
            }
            // SetBadge runs in every branch, so a failed read replaces an earlier number with null
            // instead of keeping a stale count.
            SetBadge(total);
        }

        private void SetBadge(int? n)
        {
            Total = n;
            // A throwing subscriber is logged and swallowed, so it cannot break a refresh or
            // ResetForTenantSwitch.
            try { BadgeChanged?.Invoke(); }
            catch (Exception ex) { Logger.Warn($"[PersonaDelegate] 角标回调异常：{ex.Message}"); }
        }

        // ─── 打开分身网页 ───

        /// <summary>用户点了通知后，由订阅者接住打开分身网页。</summary>
        public event Action<string>? OpenWebRequested;

        /// <summary>
        /// 请求打开 path 指向的分身网页；from 只用于日志。
        /// </summary>
        public void RequestOpenWeb(string path, string from)
        {
            Logger.Info($"[PersonaDelegate] 打开分身网页 path={path} from={from}");
            OpenWebRequested?.Invoke(path);
        }

        // ─── 推送处理 ───

        /// <summary>供 ServerlessAPIClient 的推送分发调用。</summary>
        public bool HandlePush(string type, JsonElement json)
            => _frames.Route(type, json);

        /// <summary>
        /// 路由器认得 persona_ 前缀、但不认识的帧：不弹、不转发，只把类型和帧里带的业务 id、
        /// 已知状态/原因落下来——null 也照写，缺字段本身就是判断依据。
        /// </summary>
        private void HandleOtherPush(PersonaOtherFrame f)
        {
            Logger.Info($"[PersonaDelegate] 不认识的分身帧 type={f.Type} matter={f.MatterId ?? "-"} draft={f.DraftId ?? "-"} " +
                          $"status={f.Status ?? "-"} reason={f.Reason ?? "-"}，只刷新角标");
        }

        /// <summary>带 tab 的通知帧：属于当前租户就弹通知，点开打开帧里的网页路径。</summary>
        private void HandleTabNoticePush(PersonaTabNoticeFrame f)
        {
            if (f.TabFellBack)
            {
                Logger.Warn($"[PersonaDelegate] {f.Type} 帧的 tab 缺席或认不出来，点开落默认页签 {f.Tab}");
            }
            var cur = _api.TenantCode;
            if (!PersonaDraftFrame.IsForCurrentTenant(f.TenantCode, cur))
            {
                Logger.Warn($"[PersonaDelegate] {f.Type} 帧不属于当前租户，不弹通知、只刷新角标 帧租户={f.TenantCode ?? "-"} " +
                              $"当前租户={(cur.Length > 0 ? cur : "-")}");
                return;
            }
            // The path is copied into a local so the click callback opens the page from this
            // frame.
            var path = f.Path;
            ToastService.ShowPersonaTalk(f.Title, f.Body, () => RequestOpenWeb(path, "notification"));
            Logger.Info($"[PersonaDelegate] {f.Type}: tab={f.Tab} title={f.Title}");
        }

        /// <summary>转发给分身网页的入口。</summary>
        public event Action<PersonaChangedMessage>? WebChanged;

        private void ForwardToWeb(PersonaChangedMessage m)
        {
            Logger.Info($"[PersonaDelegate] 转给分身网页 persona.changed kind={m.Kind} matter={m.MatterId ?? "-"} draft={m.DraftId ?? "-"}");
            try { WebChanged?.Invoke(m); }
            catch (Exception ex) { Logger.Warn($"[PersonaDelegate] persona.changed 转发回调异常：{ex.Message}"); }
        }

        public void HandleDraftPush(PersonaDraftFrame f)
        {
            var cur = _api.TenantCode;
            var isCurrent = PersonaDraftFrame.IsForCurrentTenant(f.TenantCode, cur);
            // Because of &&, ClaimDraft runs only for current-tenant frames, so a foreign-tenant
            // frame never takes a slot in the dedup window and the same draft can still notify
            // later under the right tenant.
            var action = PersonaDraftFrame.Decide(isCurrent, isCurrent && ClaimDraft(f.DraftId));
            if (action == PersonaDraftFrameAction.Duplicate)
            {
                Logger.Info($"[PersonaDelegate] persona_draft 重复帧 draft={f.DraftId}");
                // Duplicates return before the badge refresh, so a re-sent draft causes neither a
                // notification nor a request.
                return;
            }
            var matterId = f.MatterId;
            if (action == PersonaDraftFrameAction.RefreshOnly)
            {
                // 不属于当前租户的草稿不弹通知，只刷新角标。
                Logger.Warn($"[PersonaDelegate] persona_draft 帧不属于当前租户，不弹通知、只刷新角标 帧租户={f.TenantCode ?? "-"} " +
                              $"当前租户={(cur.Length > 0 ? cur : "-")} draft={f.DraftId ?? "-"}");
                _ = RefreshBadgeAsync();
                return;
            }

            // 标题与正文由帧自己拼。
            var (title, body) = f.ComposeNotice();

            // 整条通知一个跳转：打开该事项的分身网页详情。
            ToastService.ShowPersonaDraft(title, body, f.DraftId, () => RequestOpenWeb(PersonaWebRoute.ForMatter(matterId), "notification"));
            Logger.Info($"[PersonaDelegate] persona_draft: draft={f.DraftId ?? "-"} matter={matterId ?? "-"} kind={f.Kind ?? "-"}");

            // The refresh follows the notification, so the badge catches up with the new draft
            // without delaying the toast.
            _ = RefreshBadgeAsync();
        }

        /// <summary>同一 draft 只弹一次；窗口有界。</summary>
        private bool ClaimDraft(string? draftId)
        {
            // A frame with a null or empty draft id is always claimed, so such frames notify every
            // time and are not stored.
            if (string.IsNullOrEmpty(draftId)) return true;
            lock (_noticedDrafts)
            {
                if (!_noticedDrafts.Add(draftId)) return false;
                _noticedOrder.Enqueue(draftId);
                // Eviction keeps the window at 200 ids: the 201st distinct id dequeues the first,
                // which could then notify again if it arrives once more.
                if (_noticedOrder.Count > NoticedCap)
                {
                    _noticedDrafts.Remove(_noticedOrder.Dequeue());
                }
                return true;
            }
        }

        /// <summary>换租户时清角标与通知去重，不让上一家的待办数串到这一家。</summary>
        public void ResetForTenantSwitch()
        {
            // The same lock as ClaimDraft keeps a claim running on another thread from seeing the
            // set and queue half cleared.
            lock (_noticedDrafts) { _noticedDrafts.Clear(); _noticedOrder.Clear(); }
            SetBadge(null);
        }

        /// <summary>带登录身份的 GET，返回已解好信封的 data（专家目录、公司项目也走这里）。</summary>
        internal static async Task<PersonaApiResult<JsonElement>> GetAsync(HttpClient http, ServerlessAPIClient api, string url, string tag, CancellationToken ct = default)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Auth headers are added per request, so a later login or tenant change applies to
                // the next call.
                api.ApplyAuthHeaders(req);
                using var resp = await http.SendAsync(req, ct);
                var code = (int)resp.StatusCode;
                // The body is read for any status code, because Unwrap judges success from both
                // the HTTP code and the envelope.
                var body = await resp.Content.ReadAsStringAsync(ct);
                var r = PersonaDelegateEnvelope.Unwrap(code, body);
                // Failures are logged here with the caller's tag, so callers such as
                // RefreshBadgeAsync only add context.
                if (!r.Ok) Logger.Warn($"[{tag}] GET {url} → {r.HttpCode?.ToString() ?? "-"} {r.Error}");
                return r;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Logger.Warn($"[{tag}] GET {url} 网络错误：{ex.Message}");
                // Network and parse exceptions become a failed result with no HTTP code, so
                // callers only check Ok; only a cancellation through ct is thrown.
                return PersonaApiResult<JsonElement>.Fail($"网络错误：{ex.Message}", null, false);
            }
        }
    }
}
