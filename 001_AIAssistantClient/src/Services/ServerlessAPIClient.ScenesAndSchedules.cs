/*
 * Fetches scene-hall skills, workflow panel options, PPT outlines, scheduled tasks and this
 * device's pending-task count from the cloud HTTP API, and turns the JSON replies into model
 * objects. Each public method builds a URL from _config.ApiBaseUrl, attaches headers through
 * AddAuthHeaders and sends through the shared _http client. Toggling and deleting a schedule go
 * through PostJsonAsync, which adds timing, structured logging and error reporting. Parsing is
 * lenient: missing or wrongly typed fields become empty strings, zero, false or fixed defaults,
 * and malformed entries are skipped without failing the whole list. Most methods turn failures
 * into an empty or default result, while the strict modes of the schedule and queue queries throw
 * so a caller can tell failure from an empty answer.
 */
using AIAssistantClient.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;

using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Serverless API 客户端
    /// 对接 Cloud Function HTTP API
    /// </summary>
    public partial class ServerlessAPIClient
    {
        /// <summary>
        /// Returns expert skills for one agent under the configured tenant, served from
        /// _expertSkillsCache while the entry is younger than AllScenesTtl. A missing tenant code
        /// or agent id returns an empty list without sending a request. Every failure path also
        /// yields an empty list: HTTP error, nonzero code, missing data or an exception.
        /// </summary>
        public async Task<List<SceneHallItem>> FetchExpertSkillsAsync(string agentId)
        {
            var tenantId = _config.TenantCode ?? "";
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(agentId))
                return new List<SceneHallItem>();
            // The key joins tenant and agent with a pipe, e.g. tenant "t1" and agent "a9" give
            // "t1|a9", so the same agent under another tenant gets its own cache entry.
            var cacheKey = tenantId + "|" + agentId;
            if (_expertSkillsCache.TryGetValue(cacheKey, out var cached) &&
                DateTime.Now - cached.Item1 < AllScenesTtl)
                return cached.Item2;
            var url = $"{_config.ApiBaseUrl}/client/scene-hall/expert-skills"
                     + $"?tenant_id={tenantId}&agent_id={Uri.EscapeDataString(agentId)}";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            try {
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return new List<SceneHallItem>();
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // The reply must carry code 0. A code that is not a JSON number makes GetInt32
                // throw, and the catch below turns that into an empty list.
                if (!root.TryGetProperty("code", out var cd) || cd.GetInt32() != 0)
                    return new List<SceneHallItem>();
                if (!root.TryGetProperty("data", out var dd))
                    return new List<SceneHallItem>();
                var items = ParseSceneItems(dd);
                // Empty lists are never stored, so after an empty answer the next call asks the
                // server again instead of serving an empty entry for the whole TTL.
                if (items.Count > 0)
                    _expertSkillsCache[cacheKey] = (DateTime.Now, items);
                return items;
            } catch (Exception ex) {
                Logger.Warn("[SceneHall] expert-skills 拉取失败 agent=" + agentId + ": " + ex.Message);
                return new List<SceneHallItem>();
            }
        }

        /// <summary>拉取工作流主页可选项（GET /client/workflow/panel-options）。
        /// 返回 (options dict, defaults dict, needsLogin)：
        ///   options["resolution"/"aselective"/"action"] = 选项列表；
        ///   defaults["resolution"/...] = 模型上次选过的值（字符串，"" 表示无记忆）；
        ///   needsLogin=true 表示 Agent 未维持登录态 / 积分不足，options 为空。
        /// 拉取失败返回空 dict + needsLogin=false（调用方兜底用静态值）。</summary>
        public async Task<(Dictionary<string, List<SceneParamOption>> options, Dictionary<string, string> defaults, bool needsLogin)>
            FetchWorkflowPanelOptionsAsync(string workflowType)
        {
            // All three results start empty or false and are returned as they stand on any early
            // exit or exception. needsLogin is set from the reply before options are read, so it
            // can be true while options stay empty.
            var options = new Dictionary<string, List<SceneParamOption>>();
            var defaults = new Dictionary<string, string>();
            var needsLogin = false;
            try
            {
                var url = _config.ApiBaseUrl + "/client/workflow/panel-options?workflow_type=" + Uri.EscapeDataString(workflowType);
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Sends Cache-Control: no-cache so the remembered defaults are not taken from a
                // stale cached response.
                req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                AddAuthHeaders(req);
                // The 20-second token covers both the send and the body read. On timeout the
                // OperationCanceledException lands in the catch, is logged, and the empty results
                // are returned.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var resp = await _http.SendAsync(req, cts.Token);
                if (!resp.IsSuccessStatusCode) return (options, defaults, needsLogin);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
                var root = doc.RootElement;
                if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                    return (options, defaults, needsLogin);
                // Only a JSON true counts; a string "true" or the number 1 leaves needsLogin
                // false.
                needsLogin = data.TryGetProperty("needsLogin", out var nl) && nl.ValueKind == JsonValueKind.True;
                if (data.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Object)
                {
                    // Each property of options is one dimension, such as resolution. A dimension
                    // whose value is not an array is skipped.
                    foreach (var dim in opts.EnumerateObject())
                    {
                        if (dim.Value.ValueKind != JsonValueKind.Array) continue;
                        var list = new List<SceneParamOption>();
                        foreach (var o in dim.Value.EnumerateArray())
                        {
                            if (o.ValueKind != JsonValueKind.Object) continue;
                            // OptionText also accepts numbers and booleans, so {"value":1080}
                            // yields "1080", and with no label the label falls back to "1080".
                            // Entries without a usable value are dropped.
                            var v = OptionText(o, "value"); if (string.IsNullOrEmpty(v)) continue;
                            var l = OptionText(o, "label"); list.Add(new SceneParamOption(v, string.IsNullOrEmpty(l) ? v : l));
                        }
                        // A dimension whose entries were all dropped is left out of the dictionary
                        // rather than mapped to an empty list.
                        if (list.Count > 0) options[dim.Name] = list;
                    }
                }
                // Only non-empty string defaults are kept. An empty string or a number means no
                // remembered value, and the key is simply absent from defaults.
                if (data.TryGetProperty("defaults", out var dflt) && dflt.ValueKind == JsonValueKind.Object)
                    foreach (var dim in dflt.EnumerateObject())
                        if (dim.Value.ValueKind == JsonValueKind.String && (dim.Value.GetString() ?? "").Length > 0)
                            defaults[dim.Name] = dim.Value.GetString();
            }
            catch (Exception ex) { Logger.Warn("[SceneHall] panel-options 拉取失败 workflow=" + workflowType + ": " + ex.Message); }
            return (options, defaults, needsLogin);
        }

        /// <summary>解析分类 tag 列表：categories[] [{key,label,count}]</summary>
        private static List<SceneHallCategory> ParseSceneCategories(JsonElement data)
        {
            // Entries lacking either key or label are skipped. count falls back to 0 unless it is
            // a JSON number, and color falls back to an empty string when it is absent or null.
            var cats = new List<SceneHallCategory>();
            if (!data.TryGetProperty("categories", out var arr) || arr.ValueKind != JsonValueKind.Array) return cats;
            foreach (var c in arr.EnumerateArray())
            {
                var key = c.TryGetProperty("key", out var k) ? k.GetString() : null;
                var label = c.TryGetProperty("label", out var l) ? l.GetString() : null;
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(label)) continue;
                int cnt = c.TryGetProperty("count", out var cj) && cj.ValueKind == JsonValueKind.Number ? cj.GetInt32() : 0;
                var color = c.TryGetProperty("color", out var cj2) ? (cj2.GetString() ?? "") : "";
                cats.Add(new SceneHallCategory(key, label, cnt, color));
            }
            return cats;
        }

        /// <summary>解析技能素材库场景列表（后台新字段全量透传）</summary>
        private static List<SceneHallItem> ParseSceneItems(JsonElement data)
        {
            // 取 JSON 字符串，缺省为空串（简化解析）
            static string Str(JsonElement el, string key) =>
                el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // Bool is true only for a literal JSON true. Int gives 0 for anything that is not a
            // JSON number.
            static bool Bool(JsonElement el, string key) =>
                el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
            static int Int(JsonElement el, string key) =>
                el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

            var items = new List<SceneHallItem>();
            // A data object without an items array yields an empty list, which
            // FetchExpertSkillsAsync then leaves out of its cache.
            if (!data.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return items;

            foreach (var e in arr.EnumerateArray())
            {
                var id = Str(e, "id");
                var name = Str(e, "name");
                // An item needs both an id and a name; otherwise it is skipped along with its
                // inputs, params and slots.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) continue;

                var inputs = new List<SceneInput>();
                if (e.TryGetProperty("inputs", out var ia) && ia.ValueKind == JsonValueKind.Array)
                    foreach (var inp in ia.EnumerateArray())
                    {
                        var lbl = Str(inp, "label");
                        // Inputs without a label are dropped, and required is true only when the
                        // field is JSON true.
                        if (string.IsNullOrEmpty(lbl)) continue;
                        var req = inp.TryGetProperty("required", out var rq) && rq.ValueKind == JsonValueKind.True;
                        inputs.Add(new SceneInput(lbl, req));
                    }

                // The fallback to usage30d happens whenever usage reads as 0: when it is absent,
                // when it is not a number, or when it really is 0.
                var usage = Int(e, "usage");
                if (usage == 0) usage = Int(e, "usage30d"); // 兼容后端旧字段名
                var usageDays = Int(e, "usageDays");        // 动态统计窗口（≤0 用 90）
                if (usageDays <= 0) usageDays = 90;

                // 参数契约（上架配置 params）；未知 control 直接丢弃
                var parms = new List<SceneParam>();
                if (e.TryGetProperty("params", out var pa) && pa.ValueKind == JsonValueKind.Array)
                    foreach (var p in pa.EnumerateArray())
                    {
                        var pk = Str(p, "key");
                        var pc = Str(p, "control");
                        // A param is kept only with a non-empty key and a control accepted by
                        // SceneParamControls.IsSupported. Everything parsed below belongs to a
                        // kept param.
                        if (string.IsNullOrEmpty(pk) || !SceneParamControls.IsSupported(pc)) continue;
                        var opts = new List<SceneParamOption>();
                        if (p.TryGetProperty("options", out var op) && op.ValueKind == JsonValueKind.Array)
                            foreach (var o in op.EnumerateArray())
                            {
                                var ov = Str(o, "value");
                                if (string.IsNullOrEmpty(ov)) continue;
                                var ol = Str(o, "label");
                                // An option's label falls back to its value, e.g. {"value":"16:9"}
                                // gives label "16:9". Unlike the panel-options parser, Str reads
                                // strings only, so {"value":1080} is dropped here.
                                opts.Add(new SceneParamOption(ov, string.IsNullOrEmpty(ol) ? ov : ol));
                            }
                        var pLabel = Str(p, "label");
                        // Only an explicit JSON false turns this off; null or the string "false"
                        // keep it true.
                        var pInSentence = !p.TryGetProperty("inSentence", out var isen) || isen.ValueKind != JsonValueKind.False; // 默认 true
                        // accept：拖入扩展名白名单（files 多文件；省略/空 = 沿用 files 默认全拒绝）
                        var pAccept = new List<string>();
                        if (p.TryGetProperty("accept", out var acc) && acc.ValueKind == JsonValueKind.Array)
                            foreach (var ao in acc.EnumerateArray())
                            {
                                var ae = ao.ValueKind == JsonValueKind.String ? ao.GetString() : null;
                                // Extensions are trimmed, and blank or non-string entries are
                                // skipped, e.g. [" .png ", "", 3] gives [".png"].
                                if (!string.IsNullOrWhiteSpace(ae)) pAccept.Add(ae.Trim());
                            }
                        // visibleWhen：这槽在另一参数取某些值时才显示（省略=常显）。
                        // 整个条件无效（缺 key 或候选值为空）→ 整体视为常显（降级不致青回填凌乱）。
                        SceneParamVisibleWhen pVisibleWhen = null;
                        if (p.TryGetProperty("visibleWhen", out var vw) && vw.ValueKind == JsonValueKind.Object)
                        {
                            var vwKey = Str(vw, "key");
                            var vwVals = new List<string>();
                            if (vw.TryGetProperty("in", out var vin) && vin.ValueKind == JsonValueKind.Array)
                                foreach (var v in vin.EnumerateArray())
                                {
                                    var ve = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                                    if (!string.IsNullOrWhiteSpace(ve)) vwVals.Add(ve);
                                }
                            // Both a key and at least one value are required, or pVisibleWhen
                            // stays null. Values are kept untrimmed, unlike accept entries.
                            if (!string.IsNullOrEmpty(vwKey) && vwVals.Count > 0)
                                pVisibleWhen = new SceneParamVisibleWhen(vwKey, vwVals);
                        }
                        // inline：Row 对齐缝隙直接填值（兼容 prompt / phrase 命名）
                        var pInline = Str(p, "inline");
                        // inline wins when it is non-empty; phrase is read only as a fallback.
                        if (string.IsNullOrEmpty(pInline)) pInline = Str(p, "phrase");
                        // The label falls back to the key. required and wide follow the JSON-true
                        // rule of Bool, and default and placeholder become empty strings when
                        // absent.
                        parms.Add(new SceneParam(pk, string.IsNullOrEmpty(pLabel) ? pk : pLabel, pc,
                            Bool(p, "required"), Str(p, "default"), Str(p, "placeholder"),
                            Phrase: pInline,
                            Options: opts, InSentence: pInSentence, Wide: Bool(p, "wide"),
                            Accept: pAccept, VisibleWhen: pVisibleWhen));
                    }

                // 素材槽位（旧格式；技能场景走 params 不读）
                var slots = new List<SceneSlot>();
                if (e.TryGetProperty("sourceSlots", out var sa) && sa.ValueKind == JsonValueKind.Array)
                    foreach (var s in sa.EnumerateArray())
                    {
                        var sk = Str(s, "key");
                        var sl = Str(s, "label");
                        if (string.IsNullOrEmpty(sk) || string.IsNullOrEmpty(sl)) continue;
                        // Slots need both a key and a label. required is true unless the field is
                        // literally false, which is the opposite default from the required flags
                        // on inputs and params.
                        var sreq = !s.TryGetProperty("required", out var sr) || sr.ValueKind != JsonValueKind.False; // 默认 true
                        slots.Add(new SceneSlot(sk, sl, sreq, Str(s, "hint")));
                    }

                // IsExpert is set either by the isExpert flag or by a source equal to
                // "open_capability", and Source is also passed through unchanged. Examples are
                // parsed from the same item element by SceneExamples.Parse.
                items.Add(new SceneHallItem(
                    Id: id,
                    Skill: Str(e, "skill"),
                    Name: name,
                    Category: Str(e, "category"),
                    Description: Str(e, "description"),
                    Example: Str(e, "example"),
                    Output: Str(e, "output"),
                    Icon: Str(e, "icon"),
                    IsExpert: Bool(e, "isExpert") || Str(e, "source") == "open_capability",
                    PostAction: Bool(e, "postAction"),
                    Usage: usage,
                    UsageDays: usageDays,
                    Inputs: inputs,
                    Locked: Bool(e, "locked"),
                    Expert: Str(e, "expert"),
                    ExpertScope: Str(e, "expertScope"),
                    Source: Str(e, "source"),
                    CapabilityId: Str(e, "capabilityId"),
                    IconUrl: Str(e, "iconUrl"),
                    Params: parms,
                    ParamsLead: Str(e, "paramsLead"),
                    SourceImage: Str(e, "sourceImage"),
                    PromptHint: Str(e, "promptHint"),
                    PromptRequired: Bool(e, "promptRequired"),
                    SourceSlots: slots,
                    DescriptionFull: Str(e, "descriptionFull"),
                    Examples: SceneExamples.Parse(e)));
            }
            return items;
        }

        /// <summary>
        /// Returns the outline text for a token, or null when the token is empty, the request
        /// fails, code is not 0, data or outline is missing, the outline is empty, or anything
        /// throws. Callers cannot tell these cases apart.
        /// </summary>
        public async Task<string?> FetchPptOutlineAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            // The token is appended to the path as given.
            var url = _config.ApiBaseUrl + "/api/native/ppt/outline/" + token;
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);
            try
            {
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (!root.TryGetProperty("code", out var c) || c.GetInt32() != 0) return null;
                if (!root.TryGetProperty("data", out var d) || !d.TryGetProperty("outline", out var o)) return null;
                // GetString throws for an outline that is neither a string nor null, and that too
                // ends in the catch as null.
                var outline = o.GetString();
                return string.IsNullOrEmpty(outline) ? null : outline;
            }
            catch { return null; }
        }

        /// <summary>
        /// 查询定时任务列表（统一 ASP.NET）。
        /// strict=false（默认，兼容调用）保持原行为：失败返回空列表，不抛异常。
        /// strict=true（托盘小票据依据）：查询失败/HTTP 非 2xx/响应不合法一律抛异常，
        /// 绝不返回假的空成功——否则小票会把"查询失败"画成"0 个"。
        /// </summary>
        public async Task<List<ScheduleItem>> FetchSchedulesAsync(bool strict = false)
        {
            // The action is chosen by the query string, and the request body is an empty JSON
            // object.
            var url = _config.ApiBaseUrl + "?action=reminders_list";
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            AddAuthHeaders(req);

            try
            {
                // The strict-mode IOExceptions thrown in this try are not swallowed, because the
                // catch filter applies only when strict is false.
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    if (strict)
                        throw new System.IO.IOException($"任务查询失败（HTTP {(int)resp.StatusCode}）");
                    return new List<ScheduleItem>();
                }

                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // GetProperty throws when code is absent. In non-strict mode the filtered catch
                // turns that into an empty list; in strict mode the exception propagates.
                var code = root.GetProperty("code").GetInt32();
                if (code != 0)
                {
                    if (strict)
                        throw new System.IO.IOException("任务服务拒绝查询");
                    return new List<ScheduleItem>();
                }

                var data = root.GetProperty("data");
                // data may be the array itself or an object holding schedules. Any other shape is
                // passed on as it is, and EnumerateArray then throws, which gives an empty list
                // or, when strict, an exception.
                JsonElement arr = data.ValueKind == JsonValueKind.Array ? data : (data.TryGetProperty("schedules", out var sched) ? sched : data);

                // Id accepts a number or a string, e.g. 42 becomes "42". Missing task_type,
                // execution_target and miss_policy default to "reminder", "server" and "skip".
                // trigger_config keeps its raw JSON text, and is_active is true only for JSON
                // true.
                return arr.EnumerateArray().Select(e => new ScheduleItem
                {
                    Id = e.TryGetProperty("id", out var id) ? (id.ValueKind == JsonValueKind.Number ? id.GetInt64().ToString() : id.GetString() ?? "") : "",
                    JobId = e.TryGetProperty("job_id", out var jid) ? jid.GetString() ?? "" : "",
                    TaskType = e.TryGetProperty("task_type", out var tt) ? tt.GetString() ?? "reminder" : "reminder",
                    Description = e.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "",
                    TriggerType = e.TryGetProperty("trigger_type", out var trig) ? trig.GetString() ?? "" : "",
                    TriggerConfig = e.TryGetProperty("trigger_config", out var tc) ? tc.GetRawText() : null,
                    NextRunTime = e.TryGetProperty("next_run_time", out var nrt) ? nrt.GetString() : null,
                    IsActive = e.TryGetProperty("is_active", out var ia) && ia.ValueKind == JsonValueKind.True,
                    ExecutionCount = e.TryGetProperty("execution_count", out var ec) && ec.ValueKind == JsonValueKind.Number ? ec.GetInt32() : 0,
                    // None = 响应未带 execution_count；request 层判定它"少"必须看到这个 null，
                    // 否则服务端刚回写 next_run_time 的合法情况会被误判为把 count 置 0。
                    KnownExecutionCount = e.TryGetProperty("execution_count", out var ecnt) && ecnt.ValueKind == System.Text.Json.JsonValueKind.Number ? ecnt.GetInt32() : null,
                    LastStatus = e.TryGetProperty("last_status", out var ls) ? ls.GetString() : null,
                    ExecutionTarget = e.TryGetProperty("execution_target", out var et) ? et.GetString() ?? "server" : "server",
                    DeviceId = e.TryGetProperty("device_id", out var did) ? did.GetString() : null,
                    MissPolicy = e.TryGetProperty("miss_policy", out var mp) ? mp.GetString() ?? "skip" : "skip",
                }).ToList();
            }
            catch when (!strict)
            {
                // Without strict, any exception from the network, the JSON or the mapping above
                // gives an empty list. With strict, the filter is false and the exception reaches
                // the caller.
                return new List<ScheduleItem>();
            }
        }

        /// <summary>切换任务暂停/启用</summary>
        public async Task<bool> ToggleScheduleAsync(string scheduleId, bool isActive)
        {
            // Returns true only when the reply has code 0. PostJsonAsync gives null on an HTTP
            // failure or an exception, and that maps to false. A non-null body that is not JSON or
            // lacks code throws to the caller.
            var url = _config.ApiBaseUrl + "?action=reminder_toggle";
            var payload = new { schedule_id = scheduleId, is_active = isActive };
            var body = await PostJsonAsync(url, payload, true);
            if (body == null) return false;
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("code").GetInt32() == 0;
        }

        /// <summary>删除任务</summary>
        public async Task<bool> DeleteScheduleAsync(string scheduleId)
        {
            // Handles the reply the same way as ToggleScheduleAsync: a null body is false and code
            // 0 is true.
            var url = _config.ApiBaseUrl + "?action=reminder_delete";
            var payload = new { schedule_id = scheduleId };
            var body = await PostJsonAsync(url, payload, true);
            if (body == null) return false;
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("code").GetInt32() == 0;
        }

        /// <summary>
        /// 查询本设备当前统计口径下的积压任务数（统一 ASP.NET count_only）。
        /// strict=false（默认，兼容调用）保持原行为：失败返回 0。
        /// strict=true（托盘小票据依据）：查询失败/响应不合法一律抛异常——
        /// 小票会同时给出"查询失败"提示与下方的等价回退入口，绝不把失败画成 0 个任务或空成功。
        /// </summary>
        public async Task<int> FetchQueuedTaskCountAsync(bool strict = false)
        {
            // Both identity values must be non-null. This check runs before the try, so in strict
            // mode its InvalidOperationException reaches the caller regardless of the catch
            // filter.
            var deviceId = _config.DeviceId;
            var unionId = _config.UserUnionId;
            if (deviceId == null || unionId == null)
            {
                if (strict)
                    throw new System.InvalidOperationException("设备身份未就绪");
                return 0;
            }

            // count_only=1 asks for a count instead of the task list. Both ids are escaped into
            // the query.
            var url = $"{_config.ApiBaseUrl}/api/native/pending_tasks?device_id={Uri.EscapeDataString(deviceId)}&union_id={Uri.EscapeDataString(unionId)}&count_only=1";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(req);

            try
            {
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    if (strict)
                        throw new System.IO.IOException($"本设备队列查询失败（HTTP {(int)resp.StatusCode}）");
                    return 0;
                }
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A bare array reply is also accepted and counted, e.g. an array of three elements
                // gives 3.
                if (root.ValueKind == JsonValueKind.Array) return root.GetArrayLength();

                if (root.GetProperty("code").GetInt32() != 0)
                {
                    if (strict)
                        throw new System.IO.IOException("本设备队列服务拒绝查询");
                    return 0;
                }
                var data = root.GetProperty("data");
                // A count that is present but not a number makes GetInt32 throw. Non-strict mode
                // returns 0 for this through the catch; strict mode passes the exception on.
                if (data.TryGetProperty("count", out var countNode))
                    return countNode.GetInt32();
                if (strict)
                    throw new System.IO.IOException("本设备队列响应缺少 count");
                return 0;
            }
            catch when (!strict)
            {
                // Non-strict mode turns any exception into 0, so a 0 result may mean either an
                // empty queue or a failed query.
                return 0;
            }
        }

        // ─── 私有方法 ────────────────────────────────────────────

        /// <summary>取选项值的文本：字符串原样，数字/布尔取原始文本；缺失或 null 返回 null。</summary>
        private static string? OptionText(JsonElement el, string key)
        {
            // A missing key returns null. Strings come back as their value, and numbers or
            // booleans as raw JSON text, e.g. 1.5 gives "1.5" and true gives "true". null, arrays
            // and objects give null.
            if (!el.TryGetProperty(key, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
                _ => null,
            };
        }

        /// <summary>
        /// Posts the payload serialized as JSON and returns the reply body on a 2xx status, or null
        /// on a non-2xx status or any exception. The operation id, API name, route and elapsed time
        /// appear in each log entry, so a start entry can be matched with its outcome.
        /// </summary>
        private async Task<string?> PostJsonAsync(string url, object payload, bool authenticated = true)
        {
            var operationId = DiagnosticContextService.Shared.CreateOperationId("api");
            var apiName = GetApiName(url);
            var route = GetRoutePath(url);
            var startedAt = Stopwatch.StartNew();
            AppLogger.Debug("API", "请求开始", new Dictionary<string, string>
            {
                ["api_name"] = apiName,
                ["route"] = route,
                ["method"] = "POST",
                ["operation_id"] = operationId,
            });
            try
            {
                var json = JsonSerializer.Serialize(payload);
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // With authenticated set to false, the request is sent without the headers from
                // AddAuthHeaders.
                if (authenticated) AddAuthHeaders(req);

                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    var errBody = await resp.Content.ReadAsStringAsync();
                    // The log line keeps at most 200 characters of the error body and the report
                    // at most 500, e.g. a 1,000-character body is cut to 200 and to 500.
                    Logger.Error($"[ServerlessAPI] HTTP {(int)resp.StatusCode} {url} body={errBody.Substring(0, Math.Min(200, errBody.Length))}");
                    var fields = new Dictionary<string, string>
                    {
                        ["api_name"] = apiName,
                        ["route"] = route,
                        ["method"] = "POST",
                        ["status"] = ((int)resp.StatusCode).ToString(),
                        ["elapsed_ms"] = startedAt.ElapsedMilliseconds.ToString(),
                        ["operation_id"] = operationId,
                    };
                    AppLogger.Error("API", "请求失败: " + apiName, fields);
                    ErrorReporter.Instance.ReportAsync(
                        "api_http_error",
                        $"HTTP {(int)resp.StatusCode}",
                        errBody.Substring(0, Math.Min(500, errBody.Length)),
                        fields);
                    return null;
                }
                AppLogger.Info("API", "请求成功: " + apiName, new Dictionary<string, string>
                {
                    ["api_name"] = apiName,
                    ["route"] = route,
                    ["method"] = "POST",
                    ["status"] = ((int)resp.StatusCode).ToString(),
                    ["elapsed_ms"] = startedAt.ElapsedMilliseconds.ToString(),
                    ["operation_id"] = operationId,
                });
                // The body is returned as text without checking its code field; callers such as
                // ToggleScheduleAsync read code themselves.
                return await resp.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"[ServerlessAPI] 请求异常 {url}: {ex.GetType().Name}: {ex.Message}");
                // Cancellations, which include HttpClient timeouts, return null after the plain
                // log line but skip the structured error log and the error report.
                if (ex is OperationCanceledException)
                    return null;
                var fields = new Dictionary<string, string>
                {
                    ["api_name"] = apiName,
                    ["route"] = route,
                    ["method"] = "POST",
                    ["exception_type"] = ex.GetType().Name,
                    ["elapsed_ms"] = startedAt.ElapsedMilliseconds.ToString(),
                    ["operation_id"] = operationId,
                };
                AppLogger.Error("API", "请求异常: " + apiName, fields);
                // Other exceptions are reported with their type, message and stack trace, tagged
                // with the same fields as the structured log entry.
                ErrorReporter.Instance.ReportAsync(
                    "api_error",
                    ex.GetType().Name + ": " + ex.Message,
                    ex.StackTrace,
                    fields);
                return null;
            }
        }
    }
}
