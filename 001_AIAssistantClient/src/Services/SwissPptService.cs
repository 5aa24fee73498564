/*
 * Runs a slide-deck generator whose logic lives in JavaScript inside a WebView. The service pushes
 * markdown and options into the page through EvalJs, and the page calls back into HandleBridge for
 * LLM completions, HTML writes, exports and checkpoint saves; each call is answered by Resolve
 * using the request id it came with. Generation state is exposed through PropertyChanged-backed
 * properties, and work requested before WebViewDidFinishLoad waits in pending fields until the
 * page loads. A round token, a cancellation source and a 300-second watchdog end rounds that are
 * stuck or aborted. Finished HTML is saved to the session store, and per-tenant checkpoint files
 * let an interrupted run resume.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AIAssistantClient.Services;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Bindable properties go through Set, so listeners get PropertyChanged only when a value
    /// actually differs.
    /// </summary>
    public sealed class SwissPptService : INotifyPropertyChanged
    {
        /// <summary>
        /// _sls streams LLM replies and fetches outline drafts, _store receives finished decks, and
        /// _config supplies the tenant code that picks the checkpoint folder.
        /// </summary>
        private readonly ServerlessAPIClient _sls;
        private readonly PPTSessionStore _store;
        private readonly ConfigManager _config;

        private bool _isGenerating;
        private string _status = "";
        private string? _lastHtml;
        private bool _isEditing;
        private bool _hasResumable;
        private string _resumableInfo = "";
        /// <summary>
        /// Source text and name of the current round: read_file hands the markdown to the page, and
        /// Persist uses both for the session title and first message.
        /// </summary>
        private string _inputMarkdown = "";
        private string _inputName = "输入";
        /// <summary>
        /// Forwarded to __swissGenerate; RequestGenerate falls back to swiss and light when given
        /// empty values.
        /// </summary>
        private string _genStyle = "swiss";
        private string _genVariant = "light";

        /// <summary>
        /// 用户要求的 PPT 总页数；从 chat 消息里通过正则抽取，
        /// 在 RunGenerate 时一起塞给 JS。
        /// null = 用户没指定 → JS 端走默认 10~18 页。
        /// </summary>
        private int? _targetPages;

        /// <summary>
        /// _webViewReady only ever changes from false to true. Until then, generate, resume and
        /// deck-load requests are parked in the three fields below.
        /// </summary>
        private bool _webViewReady;
        private bool _pendingGenerate;
        private string? _pendingLoadHtml;      // 历史会话渲染（LoadDeck）— webview ready 后立即回填
        private string? _pendingResumeJson;    // resume generation — webview ready 后立即续生

        // 生成轮次令牌：RequestGenerate 自增；RequestAbort 后旧轮迟到的结果丢弃。
        private int _genToken;
        // 看门狗：连续 300s 没有 LLM 动静（任意 ask_llm 回调）→ 判定卡死
        private int _watchdogTick;

        // 流式取消：RequestAbort / 新一轮 RequestGenerate 时 Cancel，中断正在进行的 SSE
        private CancellationTokenSource? _abortCts;

        /// <summary>
        /// Reads any checkpoint file right away, so HasResumableGeneration is correct before the UI
        /// first binds to it.
        /// </summary>
        public SwissPptService(ServerlessAPIClient sls, PPTSessionStore store, ConfigManager config)
        {
            _sls = sls;
            _store = store;
            _config = config;
            DetectCheckpoint();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsGenerating
        {
            get => _isGenerating;
            private set => Set(ref _isGenerating, value);
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, value);
        }

        public string? LastHtml
        {
            get => _lastHtml;
            private set => Set(ref _lastHtml, value);
        }

        /// <summary>
        /// Plain auto-property, so changing the session id raises no PropertyChanged.
        /// </summary>
        public Guid? CurrentSessionId { get; private set; }

        public bool IsEditing
        {
            get => _isEditing;
            private set => Set(ref _isEditing, value);
        }

        public bool HasResumableGeneration
        {
            get => _hasResumable;
            private set => Set(ref _hasResumable, value);
        }

        public string ResumableInfo
        {
            get => _resumableInfo;
            private set => Set(ref _resumableInfo, value);
        }

        /// <summary>服务器侧全局草稿（text/markdown）。非空时准备页自动 prefill；面板打开后由 GetPendingInputDraft 消费。</summary>
        public string? PendingInputDraft { get; set; }

        /// <summary>prefill 到达事件：ChatWindow 订阅，若 PPT 面板正开着则直接认领。</summary>
        public event Action<string>? PrefillOutlineReady;

        /// <summary>服务器侧 prefill 的最小版：仅拉草稿并通知监听方。</summary>
        public async Task FetchAndFillOutlineAsync(string token)
        {
            // An empty token returns before any network call, and PendingInputDraft stays as it
            // was.
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                string? md = await _sls.FetchPptOutlineAsync(token);
                // An empty or null draft leaves PendingInputDraft untouched and notifies nobody;
                // exceptions are swallowed below.
                if (string.IsNullOrEmpty(md)) return;
                PendingInputDraft = md;
                PrefillOutlineReady?.Invoke(md);
            }
            catch { /* 网络不通不影响 UI */ }
        }

        // ChatWindow 侧注入的 JS 求值回调（WebView2.ExecuteScriptAsync 包装）。
        public Action<string>? EvalJs { get; set; }

        // 导出回调（HandleBridge 预埋了入口）
        public Func<string, string?, Task<(bool Ok, string Error)>>? ExportPptxHandler { get; set; }
        public Func<string, string?, Task<(bool Ok, string Error)>>? ExportPdfHandler { get; set; }

        /// <summary>导出仅 HTML（自包含 PPT）回调 — 供 JS export_deck bridge 调用，弹 SavePath 对话框。</summary>
        public Func<string, string?, Task<bool>>? ExportDeckHandler { get; set; }

        /// <summary>
        /// Each call bumps _watchdogTick and waits 300 s. The timeout acts only if, on waking, the
        /// service is still generating, no newer round started and no later poke happened. Example:
        /// pokes at 0 s and 200 s; the first wakes at 300 s, sees tick 2 instead of 1 and does
        /// nothing; the second ends the round at 500 s if nothing else arrived.
        /// </summary>
        private async void PokeWatchdog()
        {
            if (!IsGenerating) return;
            _watchdogTick++; int tick = _watchdogTick; int token = _genToken;
            // If the delay throws, the watchdog simply gives up for this poke.
            try { await Task.Delay(TimeSpan.FromSeconds(300)); } catch { return; }
            if (IsGenerating && _genToken == token && _watchdogTick == tick)
            {
                Logger.Warn("[SwissPPT] watchdog fired — 连续 300s 无 LLM 活动，判定卡死");
                IsGenerating = false;
                Status = "生成超时，请重试";
            }
        }

        /// <summary>
        /// Whitespace-only or null markdown returns at once and leaves all state from the previous
        /// round in place.
        /// </summary>
        public void RequestGenerate(string markdown, string name, Guid? sessionId = null, string style = "swiss", string variant = "light", int? targetPages = null)
        {
            string md = (markdown ?? "").Trim();
            if (md.Length == 0) return;

            _inputMarkdown = md;
            _inputName = string.IsNullOrEmpty(name) ? "输入" : name;
            _genStyle = string.IsNullOrEmpty(style) ? "swiss" : style;
            _genVariant = string.IsNullOrEmpty(variant) ? "light" : variant;
            // Zero, negative or null page counts become null, which RunGenerate sends as 0.
            // Example: targetPages -3 becomes null, then 0.
            _targetPages = (targetPages is int tp && tp > 0) ? tp : null;
            IsGenerating = true;
            Status = "准备生成…";
            // Reuses the caller's session id when given; otherwise each round gets a fresh one.
            CurrentSessionId = sessionId ?? Guid.NewGuid();
            LastHtml = null;
            IsEditing = false;
            // Bumping the token invalidates pending watchdogs and old results. Cancelling the old
            // source stops any stream that AskLlmAsync started with it, and the new source serves
            // this round's ask_llm calls.
            _genToken++; _abortCts?.Cancel(); _abortCts = new CancellationTokenSource();

            Logger.Info($"[SwissPPT] requestGenerate name={_inputName} len={md.Length} ready={_webViewReady}");
            // Must come after IsGenerating is set, because PokeWatchdog returns early when nothing
            // is generating.
            PokeWatchdog();

            if (_webViewReady) RunGenerate();
            else { _pendingGenerate = true; Logger.Info("[SwissPPT] webview not ready — generation queued"); }
        }

        /// <summary>用服务器返回的会话覆盖本地生成会话。</summary>
        public void AdoptServerSession(Guid sessionId, string markdown, string name)
        {
            // Only replaces session identity and input. IsGenerating, the round token and the
            // watchdog are left as they are.
            CurrentSessionId = sessionId;
            _inputMarkdown = (markdown ?? "").Trim();
            _inputName = string.IsNullOrEmpty(name) ? "输入" : name;
            // 清掉可能被本地调用残留的编辑/历史态
            LastHtml = null;
            IsEditing = false;
        }

        public void WebViewDidFinishLoad()
        {
            _webViewReady = true;
            Logger.Info($"[SwissPPT] engine.html loaded; pendingGenerate={_pendingGenerate}");

            // Only one parked item runs per load. A queued generation takes precedence over a
            // queued resume, which takes precedence over a queued deck load; the others stay in
            // their fields.
            if (_pendingGenerate) { _pendingGenerate = false; RunGenerate(); }
            else if (_pendingResumeJson != null) FlushPendingResume();
            else if (_pendingLoadHtml != null) FlushPendingLoad();
        }

        private void RunGenerate()
        {
            // The markdown is opened before generating, so __swissGenerate works on this round's
            // input.
            EvalJsFn("__swissOpenMarkdown", new { name = _inputName, markdown = _inputMarkdown });
            EvalJsFn("__swissGenerate", new
            {
                style = _genStyle,           // 默认 swiss（变体体系：swiss/swiss-modern/bento/scientific/minimal/neon/technical/japanese/ibm-structured）
                variant = _genVariant,       // 默认 light（可选 dark）
                stream = "ikb",              // 服务器版：ikb 角色
                targetPages = _targetPages ?? 0,  // 用户显式指定页数；0 = 没指定 → JS 走默认 10~18
            });
        }

        // ---- ai://bridge 反向调用（server 版）----
        // JS → window.ppt.callBridge("NAME", payload) → 这里处理 → __swissResolve(reqId, ok, payload)
        public async void HandleBridge(string reqId, string cmd, JsonElement args)
        {
            // Commands that the page awaits must end in Resolve, or the page waits forever.
            // __edit_mode, __js_error and __generate_done are one-way and send no reply.
            switch (cmd)
            {
                case "ask_llm":
                {
                    string system = Str(args, "system");
                    string prompt = Str(args, "prompt");
                    Logger.Info($"[SwissPPT] ask_llm → server (sys={system.Length} prompt={prompt.Length})");
                    // The watchdog is poked when the request starts and again on success or error,
                    // so one slow completion under 300 s does not trip it.
                    PokeWatchdog();
                    await AskLlmAsync(system, prompt,
                        text => { PokeWatchdog(); Resolve(reqId, true, text); },
                        err => { PokeWatchdog(); Resolve(reqId, false, err); });
                    return;
                }
                case "read_file":
                {
                    // Arguments are ignored; the page always reads the markdown of the current
                    // round.
                    Resolve(reqId, true, _inputMarkdown);
                    return;
                }
                case "write_file":
                {
                    string content = Str(args, "content");
                    string lower = content.ToLowerInvariant();
                    // A case-insensitive check means only content that looks like a full HTML
                    // document becomes LastHtml and is persisted. Other content is acknowledged
                    // but dropped.
                    if (lower.Contains("<!doctype html>") || lower.Contains("<html"))
                    {
                        LastHtml = content;
                        Persist(content);
                    }
                    Resolve(reqId, true, "");
                    return;
                }
                case "check_ppt_quality":
                {
                    Resolve(reqId, true, MockQualityReport());
                    return;
                }
                case "__edit_mode":
                {
                    // fire-and-forget，engine 不读响应。
                    IsEditing = args.TryGetProperty("editing", out var e) && e.ValueKind == JsonValueKind.True;
                    Logger.Info($"[SwissPPT] edit mode = {IsEditing}");
                    return;
                }
                // This case writes the self-contained HTML deck through ExportDeckHandler, using
                // the payload content or else LastHtml. It always resolves with ok=true: an empty
                // payload means success, and "cancelled" covers a declined dialog, a missing
                // handler or empty HTML.
                case "export_pdf":
                {
                    // 导出仅 HTML（自包含 PPT）— 用当前 LastHtml 直写 SavePath
                    // payload: { name, content?, format:"pdf" }
                    string nameH = StrOr(args, "name", "presentation");
                    string htmlContent = Str(args, "content");
                    if (string.IsNullOrEmpty(htmlContent)) htmlContent = LastHtml ?? "";
                    bool ok = false;
                    if (ExportDeckHandler != null && !string.IsNullOrEmpty(htmlContent))
                        ok = await ExportDeckHandler(nameH, htmlContent);
                    Resolve(reqId, true, ok ? "" : "cancelled");
                    return;
                }
                case "export_pptx":
                {
                    // 无参导出
                    // payload: { name, format:"pptx" }
                    string nameP = StrOr(args, "name", "presentation");
                    // A null path lets the handler choose where to save. A missing handler is
                    // reported as an error instead of a silent success.
                    if (ExportPptxHandler != null)
                    {
                        var (ok, err) = await ExportPptxHandler(nameP, null);
                        if (ok) Resolve(reqId, true, "");
                        else Resolve(reqId, false, err);
                    }
                    else Resolve(reqId, false, "导出未就绪");
                    return;
                }
                case "export_pdf_render":
                {
                    // 无参导出
                    // payload: { name, format:"pdf" }
                    string nameF = StrOr(args, "name", "presentation");
                    if (ExportPdfHandler != null)
                    {
                        // The handler's error string reaches the page unchanged, including
                        // "cancelled".
                        var (ok, err) = await ExportPdfHandler(nameF, null);
                        if (ok) Resolve(reqId, true, "");
                        else Resolve(reqId, false, err == "cancelled" ? "cancelled" : err);
                    }
                    else Resolve(reqId, false, "导出未就绪");
                    return;
                }
                case "ckpt_save":
                {
                    // 立即落盘续传断点（每完成一页就存），写到 per-tenant 目录
                    SaveCheckpoint(Str(args, "json"));
                    Resolve(reqId, true, "");
                    return;
                }
                case "ckpt_load":
                {
                    // An empty string tells the page that no checkpoint exists.
                    Resolve(reqId, true, LoadCheckpoint() ?? "");
                    return;
                }
                case "ckpt_clear":
                {
                    ClearCheckpoint();
                    Resolve(reqId, true, "");
                    return;
                }
                case "__js_error":
                {
                    Logger.Warn($"[SwissPPT] JS {StrOr(args, "kind", "?")}: {Str(args, "message")} | {Str(args, "extra")}");
                    return;
                }
                case "__generate_done":
                {
                    // The token is bumped so watchdogs ignore this round. The cancellation source
                    // is dropped without cancelling it, and IsGenerating goes false. A failed
                    // round keeps its checkpoint so it can still be resumed; only an abort clears
                    // it.
                    _genToken++; _abortCts = null; IsGenerating = false;
                    bool ok = args.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                    bool aborted = args.TryGetProperty("aborted", out var ab) && ab.ValueKind == JsonValueKind.True;
                    // ok wins over aborted when both are true.
                    Status = ok ? "已生成" : aborted ? "已中止" : "生成失败，请重试";
                    if (aborted) ClearCheckpoint(); // 用户主动中止：清空断点（否则下次打开首页会弹"继续未完成的生成"）
                    Logger.Info($"[SwissPPT] generate done ok={ok} aborted={aborted}");
                    return;
                }
                default:
                {
                    // Unknown commands are still resolved ok with an empty payload, so no JS await
                    // is left hanging.
                    Resolve(reqId, true, "");
                    return;
                }
            }
        }

        /// <summary>
        /// Returns a fixed report of score 100 with zero counts and no issues. Resolve serializes
        /// it into the page.
        /// </summary>
        private static Dictionary<string, object?> MockQualityReport()
        {
            return new Dictionary<string, object?>
            {
                ["score"] = 100,
                ["slideCount"] = 0,
                ["highCount"] = 0,
                ["mediumCount"] = 0,
                ["lowCount"] = 0,
                ["issues"] = Array.Empty<object>(),
                ["visualAi"] = new Dictionary<string, object?>
                {
                    ["status"] = "mock",
                    ["priority"] = "content",
                    ["message"] = "本地质检未接入（MVP）",
                    ["nextSteps"] = Array.Empty<object>(),
                },
            };
        }

        /// <summary>
        /// Sends the system prompt separately, with a single user message. It collects every chunk
        /// and passes the full text to onDone when the stream completes. The token is taken from
        /// _abortCts at call time, so a later RequestAbort or new round cancels this call.
        /// </summary>
        private async Task AskLlmAsync(string system, string user, Action<string> onDone, Action<string> onError)
        {
            var messages = new object[]
            {
                new Dictionary<string, object?>
                {
                    ["role"] = "user",
                    ["content"] = user,
                },
            };

            var sb = new StringBuilder();
            var ct = _abortCts?.Token ?? CancellationToken.None;
            try
            {
                await _sls.StreamNativeChatAsync(
                    systemPrompt: system,
                    messages: messages,
                    maxTokens: 16000,
                    businessModule: "ppt",
                    onChunk: chunk => sb.Append(chunk),
                    onComplete: () => onDone(sb.ToString()),
                    onError: err => onError(err),
                    ct: ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { onError(ex.Message); return; }
            // 用户 RequestAbort 取消：流静默结束、不回调，这里答复失败，引擎页据此结束本轮（否则一直停在「正在生成…」）。
            if (ct.IsCancellationRequested) { Logger.Info("[SwissPPT] ask_llm cancelled by abort request"); onError("已中止"); }
        }

        private void Persist(string html)
        {
            // Without a session id nothing is stored.
            if (CurrentSessionId is not Guid id) return;
            string title = FirstHeading(_inputMarkdown) ?? _inputName;
            var msgs = new List<PPTMessageRecord>
            {
                new("user", _inputMarkdown.Length > 200 ? _inputMarkdown[..200] : _inputMarkdown),
                new("assistant", "✅ 瑞士风 PPT 已生成"),
            };
            // 把会话从「已创建 0 页」推到真实页数 + 存完整 markdown，否则历史侧栏算成
            // 「瑞士 PPT · 0 页」。
            int cards = Regex.Matches(html, "class=\"canvas-card\"").Count;
            int swiss = Regex.Matches(html, "class=\"bslide\\b").Count;
            // Two slide markups are counted and the larger count is used. Example: HTML with 12
            // bslide elements and no canvas-card elements stores 12 pages.
            int pageCount = Math.Max(Math.Max(cards, swiss), 0);
            _store.UpsertSwiss(id, title, html, pageCount, msgs, inputMarkdown: _inputMarkdown);
        }

        /// <summary>打开历史会话时恢复 HTML 到 deck。webview 没 ready 就排队。</summary>
        public void LoadDeck(string html, Guid sessionId)
        {
            CurrentSessionId = sessionId;
            LastHtml = html;
            IsGenerating = false;
            IsEditing = false;
            Status = "已恢复";
            _pendingLoadHtml = html;
            if (_webViewReady) FlushPendingLoad();
            else Logger.Info("[SwissPPT] loadDeck queued — webview not ready");
        }

        /// <summary>webview ready 后把排队的历史 HTML 回填同一个 WebView2（engine.js __swissLoadDeck）。</summary>
        private void FlushPendingLoad()
        {
            if (_pendingLoadHtml == null) return;
            string html = _pendingLoadHtml;
            // The field is cleared before evaluating, so the same deck is pushed only once.
            _pendingLoadHtml = null;
            EvalJsFn("__swissLoadDeck", new { html });
        }

        // ---- 断点续传（per-tenant）----
        private string CkptPath
        {
            get
            {
                // Each tenant has its own folder, with "_default" when the tenant code is empty.
                // Every read of the property creates the folder if it is missing.
                var tenant = string.IsNullOrEmpty(_config.TenantCode) ? "_default" : _config.TenantCode;
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AIAssistantClient", "swiss_ppt_ckpt", tenant);
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "inflight.json");
            }
        }

        /// <summary>
        /// Rewrites the page's JSON so it carries exactly one sessionId, the current one, or a
        /// fresh GUID if no session exists. The summary shown in ResumableInfo is updated straight
        /// away. Invalid or non-object JSON throws, is caught, and nothing is saved.
        /// </summary>
        private void SaveCheckpoint(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var doc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                if (doc == null) return;
                using var ms = new System.IO.MemoryStream();
                using (var writer = new System.Text.Json.Utf8JsonWriter(ms))
                {
                    writer.WriteStartObject();
                    foreach (var kv in doc)
                    {
                        // Any sessionId sent by the page is skipped, so the one written below is
                        // the only copy.
                        if (kv.Key == "sessionId") continue;
                        writer.WritePropertyName(kv.Key);
                        kv.Value.WriteTo(writer);
                    }
                    writer.WriteString("sessionId", CurrentSessionId?.ToString() ?? Guid.NewGuid().ToString());
                    writer.WriteEndObject();
                }
                string outStr = Encoding.UTF8.GetString(ms.ToArray());
                var path = CkptPath;
                // The disk write runs on a thread-pool task, so the bridge reply goes out before
                // the file is on disk, and write failures are ignored.
                _ = Task.Run(() => { try { File.WriteAllText(path, outStr); } catch { /* ignore */ } });
                string title = doc.TryGetValue("title", out var t) && t.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(t.GetString())
                    ? t.GetString()! : "未命名";
                int done = doc.TryGetValue("doneCount", out var d) && d.TryGetInt32(out var di) ? di : 0;
                int total = doc.TryGetValue("totalCount", out var tot) && tot.TryGetInt32(out var toti) ? toti : 0;
                HasResumableGeneration = true;
                // Example: title "Q3", doneCount 4, totalCount 12 gives the "4/12" form. A missing
                // or zero totalCount gives the planning text instead.
                ResumableInfo = total > 0 ? $"《{title}》已完成 {done}/{total} 页" : $"《{title}》规划中…";
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns the raw file text, or null when the file is absent or cannot be read.
        /// </summary>
        private string? LoadCheckpoint()
        {
            try
            {
                var path = CkptPath;
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The flags are reset even if deletion fails.
        /// </summary>
        public void ClearCheckpoint()
        {
            try { File.Delete(CkptPath); } catch { /* ignore */ }
            HasResumableGeneration = false;
            ResumableInfo = "";
        }

        /// <summary>
        /// Builds the same summary as SaveCheckpoint from whatever is on disk. Valid JSON without
        /// the fields still counts as resumable, shown as the untitled planning text; unparsable
        /// text counts as not resumable.
        /// </summary>
        private void DetectCheckpoint()
        {
            var txt = LoadCheckpoint();
            if (string.IsNullOrEmpty(txt)) { HasResumableGeneration = false; ResumableInfo = ""; return; }
            try
            {
                var doc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(txt);
                string title = doc != null && doc.TryGetValue("title", out var t) && t.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(t.GetString())
                    ? t.GetString()! : "未命名";
                int done = doc != null && doc.TryGetValue("doneCount", out var d) && d.TryGetInt32(out var di) ? di : 0;
                int total = doc != null && doc.TryGetValue("totalCount", out var tot) && tot.TryGetInt32(out var toti) ? toti : 0;
                HasResumableGeneration = true;
                ResumableInfo = total > 0 ? $"《{title}》已完成 {done}/{total} 页" : $"《{title}》规划中…";
            }
            catch { HasResumableGeneration = false; ResumableInfo = ""; }
        }

        /// <summary>租户切换：重读当前租户的断点状态。正在生成中不动，避免被切到空 deck 把进行中动画清掉。</summary>
        public void ReloadForTenantSwitch()
        {
            if (IsGenerating) return;
            DetectCheckpoint();
        }

        /// <summary>续传当前断点（引擎侧清除后重新生成）。</summary>
        public void RequestResume()
        {
            var json = LoadCheckpoint();
            if (string.IsNullOrEmpty(json))
            {
                HasResumableGeneration = false;
                return;
            }

            // 从断点恢复会话 ID，确保导出/历史能找到同一会话
            try
            {
                var doc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                if (doc != null && doc.TryGetValue("sessionId", out var sidStr)
                    && sidStr.ValueKind == JsonValueKind.String
                    && Guid.TryParse(sidStr.GetString(), out var sid))
                    CurrentSessionId = sid;
                else
                    CurrentSessionId = Guid.NewGuid();
                // 输入稿与名称也从断点恢复：完成时 Persist 按它们写会话标题与消息。
                string Field(string key) => doc != null && doc.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                _inputMarkdown = Field("markdown");
                _inputName = Field("name") is { Length: > 0 } name ? name : "输入";
            }
            catch { CurrentSessionId = Guid.NewGuid(); }

            // Style, variant and page target are not read here. The whole checkpoint JSON goes to
            // the page instead.
            IsGenerating = true;
            Status = "恢复生成…";
            IsEditing = false;
            // Same order as RequestGenerate: invalidate the old round, then cancel its stream and
            // prepare a new source.
            _genToken++; HasResumableGeneration = false;
            _abortCts?.Cancel(); _abortCts = new CancellationTokenSource();

            _pendingResumeJson = json;
            PokeWatchdog();
            if (_webViewReady) FlushPendingResume();
            else Logger.Info("[SwissPPT] resume queued — webview not ready");
        }

        /// <summary>用户主动中止当前生成。</summary>
        public void RequestAbort()
        {
            // Does nothing unless a round is running. Cancelling makes any pending AskLlmAsync
            // answer the page with an error, and clearing IsGenerating stops the watchdog from
            // firing.
            if (!IsGenerating) return;
            Logger.Info("[SwissPPT] RequestAbort — cancelling current generation");
            _abortCts?.Cancel();
            _abortCts = null;
            _genToken++; // 旧轮（含可能迟到的结果）全部作废
            IsGenerating = false;
            Status = "已中止";
            // 清空断点：否则下次打开首页会弹"✨ 继续未完成的生成"
            ClearCheckpoint();
        }

        /// <summary>webview ready 后把排队的续传 json 回填到 JS（__swissResumeGenerate）。</summary>
        private void FlushPendingResume()
        {
            if (_pendingResumeJson == null) return;
            string json = _pendingResumeJson;
            _pendingResumeJson = null;
            // The checkpoint text is inserted as a raw JS expression rather than serialized the
            // way EvalJsFn does, so it has to be valid JSON as saved.
            EvalJs?.Invoke("window.__swissResumeGenerate && window.__swissResumeGenerate(" + json + ")");
        }

        /// <summary>导出到指定路径 — 单测专用，绕开 Dispatcher.Invoke + SaveFileDialog（后台线程跑时 Dispatcher 缺失会死锁）。</summary>
        public async Task<(bool Ok, string Error)> ExportToPathForTestAsync(string format, string outPath)
        {
            // The format check ignores case; anything other than "pdf" goes to the PPTX handler.
            if (format.ToLowerInvariant() == "pdf")
            {
                if (ExportPdfHandler != null)
                    return await ExportPdfHandler("test", outPath);
                return (false, "导出未就绪");
            }
            if (ExportPptxHandler != null)
                return await ExportPptxHandler("test", outPath);
            return (false, "导出未就绪");
        }

        private void Resolve(string reqId, bool ok, object? payload)
        {
            // 必须带 window.__swissResolve 前缀调用，否则 JS 端 await 永久挂起，生成卡死。
            try
            {
                // The payload is serialized together with reqId and ok, then passed as a literal
                // to a wrapper that calls __swissResolve only if the page defines it. If
                // serialization fails, only a log line is written and the page gets no reply.
                var inner = JsonSerializer.Serialize(new { reqId, ok, p = payload });
                EvalJs?.Invoke(
                    "(function(a){window.__swissResolve&&window.__swissResolve(a.reqId,a.ok,a.p);})(" + inner + ")");
            }
            catch (Exception ex)
            {
                Logger.Warn("[SwissPPT] resolve failed: " + ex.Message);
            }
        }

        private void EvalJsFn(string function, object arg)
        {
            try
            {
                // If EvalJs is null, nothing runs and nothing is logged.
                var json = JsonSerializer.Serialize(arg);
                // 加 window.xxx && 守卫：JS 端引用未定义函数时安全降级 no-op。
                EvalJs?.Invoke($"window.{function}&&window.{function}({json})");
            }
            catch (Exception ex)
            {
                Logger.Warn("[SwissPPT] evalJS failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first line that starts with '#' after trimming, with the hashes removed and
        /// cut to 50 characters. Example: "## Plan\r" gives "Plan". A bare "#" line gives an empty
        /// string rather than null.
        /// </summary>
        private static string? FirstHeading(string md)
        {
            foreach (var line in md.Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith("#"))
                {
                    var h = l.TrimStart('#').Trim();
                    return h.Length <= 50 ? h : h.Substring(0, 50);
                }
            }
            return null;
        }

        /// <summary>
        /// 从用户消息里抽 "N 页 / N張 / N张 / N頁（数字或汉字数字）" 模式，
        /// 返回最后一个匹配的数字（多次提及时取最新指令一般正确）。null = 没指定。
        /// 1~200 范围内才算有效。
        /// </summary>
        public static int? ExtractTargetPages(string text)
        {
            // Example: "先做 12 页，改成十五页" matches "12" and "十五"; the last one gives 15. "第3页" is
            // skipped by the lookbehind, and 300 is rejected as outside 1 to 200.
            if (string.IsNullOrEmpty(text)) return null;
            var matches = TargetPagesRegex.Matches(text);
            if (matches.Count == 0) return null;
            var last = matches[matches.Count - 1];
            if (last.Groups.Count < 2 || !last.Groups[1].Success) return null;
            var n = ParsePageNumber(last.Groups[1].Value);
            if (n is null or <= 0 or > 200) return null;
            return n;
        }

        private static int? ParsePageNumber(string s)
        {
            // Arabic digits are tried first. A mixed run such as "1十" fails both parsers and
            // yields null.
            if (int.TryParse(s, out var asInt)) return asInt;
            return ChineseNumeralToInt(s);
        }

        /// <summary>
        /// total collects finished tens and hundreds; cur holds the last single digit. A bare 十 or
        /// 百 counts as 1 of that unit. Example: "二十五" gives 20, then adds 5, for 25; "十二" gives 12;
        /// "一百零五" gives 105. Two digits in a row keep only the later one, and a result of zero
        /// becomes null.
        /// </summary>
        private static int? ChineseNumeralToInt(string s)
        {
            int total = 0;
            int cur = 0;
            bool any = false;
            foreach (char c in s)
            {
                if (ChineseDigitMap.TryGetValue(c, out int v))
                {
                    cur = v;
                    any = true;
                }
                else if (c == '十')
                {
                    total += (cur == 0 ? 1 : cur) * 10;
                    cur = 0;
                    any = true;
                }
                else if (c == '百')
                {
                    total += (cur == 0 ? 1 : cur) * 100;
                    cur = 0;
                    any = true;
                }
                else
                {
                    // 未知字符 → 中止
                    return null;
                }
            }
            total += cur;
            return any && total > 0 ? total : null;
        }

        // ---- util ----

        private static string Str(JsonElement o, string key)
        {
            return o.ValueKind == JsonValueKind.Object &&
                   o.TryGetProperty(key, out var v) &&
                   v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";
        }

        /// <summary>
        /// An empty string also takes the fallback, not only a missing key.
        /// </summary>
        private static string StrOr(JsonElement o, string key, string fallback)
        {
            var s = Str(o, key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equal values return early, so setting a property to its current value raises no
            // event. The event name is the calling property's name.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The lookbehind makes the capture start at the beginning of a numeral run, never partway
        /// through one, and skips ordinals written with 第. Group 1 holds the number, followed by
        /// optional whitespace and a page or sheet character.
        /// </summary>
        private static readonly Regex TargetPagesRegex = new(
            @"(?<![第0-9一二三四五六七八九十百两])([0-9一二三四五六七八九十百两]+)\s*[页張张頁]",
            RegexOptions.Compiled);

        /// <summary>
        /// 两 is a second form of 2. 零 is a placeholder digit, so "一百零五" parses as 105.
        /// </summary>
        private static readonly Dictionary<char, int> ChineseDigitMap = new()
        {
            ['零'] = 0, ['一'] = 1, ['二'] = 2, ['两'] = 2,
            ['三'] = 3, ['四'] = 4, ['五'] = 5, ['六'] = 6,
            ['七'] = 7, ['八'] = 8, ['九'] = 9,
        };
    }
}
