/*
 * Runs a chat-then-generate workflow that turns a user's conversation into one or more
 * self-contained HTML "blueprint" pages, plus an optional single-image poster version. Each user
 * input lands in Messages, and SendMessage picks one path from the current Phase: a feishu.cn
 * document link is fetched and folded into the first user message, a pending image goes straight
 * to generation, a finished session regenerates, and anything else gets a short planning reply.
 * Every model call goes through StreamGoAgentRawAsync, which posts to the server's chat events
 * endpoint on a worker thread and hands streamed chunks, completion and errors to callbacks that
 * marshal back onto the WPF dispatcher. Phase is the shared gate: Chatting and Generating make
 * IsGenerating true, which blocks new sends, and callbacks or finally blocks move it back to
 * Planning or on to Done. Completed replies and generations are persisted through
 * BlueprintSessionStore, and SessionUpdated is raised afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// Exposes its state to bindings through INotifyPropertyChanged; setters of properties that
    /// feed a computed property (HasPages, IsGenerating, HasSelectedImage, HasImageVersion) also
    /// raise the change for that computed name.
    /// </summary>
    public class BlueprintService : INotifyPropertyChanged
    {
        /// <summary>
        /// Persistence for sessions: SaveSession upserts the whole service state under
        /// CurrentSessionId, and RestoreSession reads pages back through LoadPages.
        /// </summary>
        private readonly BlueprintSessionStore _store;
        /// <summary>
        /// Supplies the API base URL and bearer token for streaming, and also performs the document
        /// fetch and the poster image generation.
        /// </summary>
        private readonly ServerlessAPIClient _serverlessApi;
        /// <summary>
        /// The transcript is both what the UI shows and the source for every request; entries that
        /// start with ❌, or are flagged IsSystem, are kept for display and filtered out when
        /// requests are built.
        /// </summary>
        public ObservableCollection<BlueprintChatMessage> Messages { get; } = new();
        /// <summary>
        /// Key for SaveSession; a regeneration from Done and Reset replace it with a fresh Guid, so
        /// the next save is keyed separately from the earlier one.
        /// </summary>
        public Guid CurrentSessionId { get; private set; } = Guid.NewGuid();

        private List<string> _htmlPages = new();
        /// <summary>
        /// Change notification fires only when a new list is assigned, which is why every caller
        /// replaces the list instead of editing it.
        /// </summary>
        public List<string> HtmlPages { get => _htmlPages; private set { _htmlPages = value; OnPropChanged(); OnPropChanged(nameof(HasPages)); } }
        public bool HasPages => _htmlPages.Count > 0;

        private BlueprintPhase _phase = BlueprintPhase.Planning;
        /// <summary>
        /// IsGenerating is true for Chatting and Generating; SendMessage, ConfirmAndGenerate and
        /// GenerateImageVersionAsync all return early while it holds.
        /// </summary>
        public BlueprintPhase Phase { get => _phase; private set { _phase = value; OnPropChanged(); OnPropChanged(nameof(IsGenerating)); } }
        public bool IsGenerating => _phase is BlueprintPhase.Chatting or BlueprintPhase.Generating;

        /// <summary>
        /// Replaced on every streaming call, so Cancel, Reset and RestoreSession cancel whichever
        /// request started most recently.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// When a document has been fetched, this text stands in for the first user message in both
        /// BuildApiMessages and BuildContextFromMessages, and it is also the first choice for the
        /// poster topic.
        /// </summary>
        private string? _enrichedFirstUserMessage;

        /// <summary>
        /// Running totals across every streaming call in the session, fed by "usage" events; only
        /// Reset zeroes them.
        /// </summary>
        private int _sessionInputTokens;
        public int SessionInputTokens { get => _sessionInputTokens; private set { _sessionInputTokens = value; OnPropChanged(); } }

        private int _sessionOutputTokens;
        public int SessionOutputTokens { get => _sessionOutputTokens; private set { _sessionOutputTokens = value; OnPropChanged(); } }

        /// <summary>
        /// A pending attachment; it is cleared as soon as it is actually sent, by GenerateAsync or
        /// by BuildApiMessagesWithImage.
        /// </summary>
        private byte[]? _selectedImageBytes;
        public byte[]? SelectedImageBytes { get => _selectedImageBytes; set { _selectedImageBytes = value; OnPropChanged(); OnPropChanged(nameof(HasSelectedImage)); } }

        private string _selectedImageName = "";
        public string SelectedImageName { get => _selectedImageName; set { _selectedImageName = value; OnPropChanged(); } }

        public bool HasSelectedImage => _selectedImageBytes != null;

        /// <summary>
        /// The long timeout covers generation streams that may run up to 32000 output tokens.
        /// </summary>
        private readonly HttpClient _http = ApiHttp.Create(TimeSpan.FromMinutes(10), true);

        // ── Image Version ─────────────────────────────────────────────────────
        private bool _isGeneratingImageVersion;
        /// <summary>
        /// Poster state is tracked apart from Phase, so a poster request can run while the chat is
        /// idle; this flag alone blocks a second poster request.
        /// </summary>
        public bool IsGeneratingImageVersion { get => _isGeneratingImageVersion; private set { _isGeneratingImageVersion = value; OnPropChanged(); } }

        private string? _imageVersionOssUrl;
        public string? ImageVersionOssUrl { get => _imageVersionOssUrl; private set { _imageVersionOssUrl = value; OnPropChanged(); OnPropChanged(nameof(HasImageVersion)); } }

        private byte[]? _imageVersionBytes;
        public byte[]? ImageVersionBytes { get => _imageVersionBytes; private set { _imageVersionBytes = value; OnPropChanged(); OnPropChanged(nameof(HasImageVersion)); } }
        /// <summary>
        /// True when the poster came back either as a stored URL or as raw bytes; both setters
        /// notify this name.
        /// </summary>
        public bool HasImageVersion => _imageVersionOssUrl != null || _imageVersionBytes != null;

        private string? _imageVersionErrorMessage;
        public string? ImageVersionErrorMessage { get => _imageVersionErrorMessage; private set { _imageVersionErrorMessage = value; OnPropChanged(); } }

        /// <summary>
        /// Raised after each save so that listeners can reload the session list.
        /// </summary>
        public event EventHandler? SessionUpdated;

        /// <summary>
        /// Sent as extra_context for both planning replies (plain and document-enriched), each
        /// capped at 1024 tokens; it asks for a one- or two-sentence confirmation and a single
        /// follow-up question.
        /// </summary>
        private const string PlanningPrompt = @"你是一位资深视觉设计师，专注于将文字内容转化为精美的可视化蓝图。
现在正在与用户聊他们想要蓝图的内容。
你的任务是用 1-2 句话确认你理解了核心主题，然后提 1 个最关键的问题（如内容用途、受众、侧重点）。
不要一次列出所有问题。语气简洁专业。";

        /// <summary>
        /// Requires each page to be wrapped in a blueprint-page tag; ParseHtmlPages depends on that
        /// tag format and GenerateAsync counts its opening tags for progress, so renaming the tag
        /// means changing all three places.
        /// </summary>
        private const string GenerationPrompt = @"你是一位顶级信息可视化设计师。将用户内容转化为精美 HTML 蓝图。

【页数原则】默认 1 页。内容维度明显超过单页承载时才拆多页（最多 3 页），宁可紧凑一页，不随意拆分。

【输出格式】每页用 <blueprint-page> 标签包裹，直接输出 HTML：

<blueprint-page filename=""page_01.html"">
<!DOCTYPE html>
<html lang=""zh"">
...完整独立的 HTML...
</html>
</blueprint-page>

【HTML 基础规范】
- body 固定：width:1280px; height:720px; overflow:hidden; margin:0; padding:0
- 禁止加载任何外部资源（CDN/Google Fonts 等），确保离线可用
- 主字体：font-family: 'Source Han Sans SC', sans-serif（统一写在 body 上）
- 图标：全部使用内联 SVG，viewBox=""0 0 24 24""，自绘简洁路径，禁用 emoji
- 允许使用：backdrop-filter、blur()、clip-path、CSS Grid/Flex、@keyframes
- 禁止：外部图片文件、JS 库、任何外部资源（包括 CDN 字体）

【CSS Design Token — 每页 <style> 开头必须定义】
:root {
  --bg: ;       /* 主背景 */
  --surface: ;  /* 卡片背景，通常为半透明 */
  --surface-2: ;/* 次级面板 */
  --primary: ;  /* 品牌主色 */
  --accent: ;   /* 点缀高亮 */
  --text: ;     /* 主文字 */
  --muted: ;    /* 次级说明 */
  --border: ;   /* 边框/分隔线 */
  --radius: 12px;
}
*, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }
body { font-family: 'Source Han Sans SC', sans-serif; background: var(--bg); color: var(--text); width: 1280px; height: 720px; overflow: hidden; }

【配色方案（根据内容语义选一套填入 :root）】
科技/AI：  --bg:#060D1F; --surface:rgba(255,255,255,.07); --surface-2:rgba(255,255,255,.04); --primary:#3B82F6; --accent:#06B6D4; --text:#F1F5F9; --muted:#94A3B8; --border:rgba(255,255,255,.1)
商业/增长：--bg:#051A0F; --surface:rgba(255,255,255,.06); --surface-2:rgba(255,255,255,.03); --primary:#10B981; --accent:#F59E0B; --text:#F0FDF4; --muted:#86EFAC; --border:rgba(255,255,255,.1)
战略/品牌：--bg:#0F0A1E; --surface:rgba(255,255,255,.07); --surface-2:rgba(255,255,255,.04); --primary:#8B5CF6; --accent:#EC4899; --text:#FAF5FF; --muted:#C4B5FD; --border:rgba(255,255,255,.12)
数据/报告：--bg:#0D1117; --surface:rgba(255,255,255,.07); --surface-2:rgba(255,255,255,.04); --primary:#F97316; --accent:#FBBF24; --text:#F8FAFC; --muted:#94A3B8; --border:rgba(255,255,255,.1)
浅色清爽：  --bg:#F0F4FF; --surface:#FFFFFF; --surface-2:#F8FAFF; --primary:#2563EB; --accent:#7C3AED; --text:#0F172A; --muted:#64748B; --border:#E2E8F0

【五种布局模式（选最契合内容的一种）】

❶ 封面型 — 全屏视觉冲击，适合主题介绍
结构：左侧大标题+副标题，右侧几何装饰；或居中全屏
主标题 font-size:72-80px font-weight:900 letter-spacing:-3px
背景装饰：position:absolute 大圆光晕（border-radius:50% opacity:.08 filter:blur(60px)）

❷ 卡片网格型 — 并列 3-4 个信息模块
外层：display:grid; grid-template-rows:auto 1fr; gap:36px; padding:52px 64px
卡片格：display:grid; grid-template-columns:repeat(3,1fr); gap:20px
单卡片：background:var(--surface); border:1px solid var(--border); border-radius:var(--radius); padding:28px; backdrop-filter:blur(12px)
卡片内：44px 圆角图标块 + 标题（18px 700）+ 说明（14px var(--muted) line-height:1.65）

❸ 流程型 — 横向步骤节点，3-5 个
节点：48px 实心圆 background:var(--primary) 白色数字
连线：flex:1; height:2px; background:var(--border)（最后一个节点不加）
节点下方居中：标题 16px 600 + 说明 13px var(--muted)

❹ 左右分栏型 — 对比 / 图文并排
display:grid; grid-template-columns:1fr 1fr; height:100%
左栏：padding:64px 56px; 垂直居中
右栏：padding:64px 56px; background:var(--surface-2); 垂直居中

❺ 数据型 — 核心指标大字突出
主指标：font-size:80-96px font-weight:900 letter-spacing:-4px color:var(--primary)
辅指标：font-size:44-56px，flex 并排，均用 surface 卡片包裹 backdrop-filter:blur(12px)

【字体层级（严格遵守）】
- 页面主标题：64-80px, weight:900, letter-spacing:-2px 至 -3px
- 模块标题：  28-40px, weight:700-800
- 卡片标题：  16-20px, weight:600-700
- 说明正文：  13-15px, weight:400, line-height:1.65, color:var(--muted)
- 数据高亮：  56-96px, weight:900, letter-spacing:-3px 至 -4px
- 标签/角标：  11-13px, weight:500, letter-spacing:.05em

【SVG 图标参考（按语义选用，stroke 风格写法）】
外层统一：<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round"" width=""X"" height=""X"">
上升趋势：<polyline points=""23 6 13.5 15.5 8.5 10.5 1 18""/><polyline points=""17 6 23 6 23 12""/>
闪电效率：<polygon points=""13 2 3 14 12 14 11 22 21 10 12 10 13 2""/>
完成勾选：<path d=""M22 11.08V12a10 10 0 1 1-5.93-9.14""/><polyline points=""22 4 12 14.01 9 11.01""/>
用户团队：<path d=""M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2""/><circle cx=""9"" cy=""7"" r=""4""/>
目标靶心：<circle cx=""12"" cy=""12"" r=""10""/><circle cx=""12"" cy=""12"" r=""6""/><circle cx=""12"" cy=""12"" r=""2""/>
柱状图表：<line x1=""18"" y1=""20"" x2=""18"" y2=""10""/><line x1=""12"" y1=""20"" x2=""12"" y2=""4""/><line x1=""6"" y1=""20"" x2=""6"" y2=""14""/>
箭头右进：<line x1=""5"" y1=""12"" x2=""19"" y2=""12""/><polyline points=""12 5 19 12 12 19""/>
星形重要：<polygon points=""12 2 15.09 8.26 22 9.27 17 14.14 18.18 21.02 12 17.77 5.82 21.02 7 14.14 2 9.27 8.91 8.26""/>

【背景装饰技法（按需选用）】
大圆光晕：position:absolute; width:600-800px; height:600-800px; border-radius:50%; background:var(--primary); opacity:.06-.1; filter:blur(80px)
网格背景：background-image:linear-gradient(rgba(255,255,255,.04) 1px,transparent 1px),linear-gradient(90deg,rgba(255,255,255,.04) 1px,transparent 1px); background-size:40px 40px
顶部光带：position:absolute; top:0; left:0; right:0; height:1px; background:linear-gradient(90deg,transparent,var(--primary),transparent)

【质量红线（必须遵守）】
1. SVG 图标路径必须可见，不能是空标签
2. 每个卡片/面板必须有明确 background（不能完全透明漂浮）
3. backdrop-filter 必须搭配半透明 background，否则无效
4. 内容区外层 padding ≥ 48px，卡片内 padding ≥ 24px
5. 每页信息点 ≤ 5 个，拒绝堆砌
6. 文字不得溢出（overflow:hidden 或 max-width 须设置）";

        public BlueprintService(BlueprintSessionStore store, ServerlessAPIClient serverlessApi)
        {
            _store = store;
            _serverlessApi = serverlessApi;
        }

        /// <summary>
        /// Returns the same store instance the service writes to, so callers see what SaveSession
        /// has upserted.
        /// </summary>
        public BlueprintSessionStore GetStore() => _store;

        // ── 发送消息 ──────────────────────────────────────────────────────────
        public void SendMessage(string text)
        {
            // Input is ignored while a request is in flight, and whitespace-only text is dropped.
            // The branch order below decides the path: document link first, then image shortcut,
            // then regeneration from Done, and planning chat otherwise.
            if (IsGenerating) return;
            text = text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            var msg = new BlueprintChatMessage { IsUser = true, Text = text };
            // The image is stored on the transcript entry so that later regeneration and the
            // poster prompt can still find it; SelectedImageBytes itself stays set until the
            // sending step clears it.
            if (SelectedImageBytes != null) msg.ImageBytes = SelectedImageBytes;
            // The user-message count reaches 1 only for the first user message, so the session is
            // saved once here; later saves come from finished replies.
            Messages.Add(msg);
            // 第一条用户消息确定后立即保存会话，防止侧边栏抽搐和数据丢失
            if (Messages.Count(m => m.IsUser) == 1) SaveSession();

            // 检测飞书云文档 URL（仅在 Planning 阶段触发）
            if (Phase == BlueprintPhase.Planning)
            {
                // The link check runs only in Planning. Returning early means no planning chat or
                // generation starts here, because FetchAndInjectDocContentAsync produces its own
                // planning reply; it runs unawaited and handles its own failures.
                var docUrl = DetectFeishuDocUrl(text);
                if (docUrl != null)
                {
                    _ = FetchAndInjectDocContentAsync(docUrl, text);
                    return;
                }
            }

            // 用户上传了图片且是新会话（Planning 阶段），直接生成，不走 planning 对话
            if (Phase == BlueprintPhase.Planning && SelectedImageBytes != null)
            {
                // The context is built after the new message was added, so it includes it; the
                // pending image is picked up and cleared inside GenerateAsync.
                string context = BuildContextFromMessages();
                _ = GenerateAsync(context);
                return;
            }
            // Done 阶段用户继续输入 → 基于全部上下文重新生成
            if (Phase == BlueprintPhase.Done)
            {
                // The context is taken before the pages are cleared. With no new attachment, the
                // first image from any earlier user message is reused, and a fresh session id keys
                // the regenerated result.
                string context = BuildContextFromMessages();
                // 如果本次用户没有新附图，从历史消息中取第一张图片（用于修改指令）
                if (SelectedImageBytes == null)
                    SelectedImageBytes = Messages.FirstOrDefault(m => m.IsUser && m.ImageBytes != null)?.ImageBytes;
                // 重置页面，开启新一轮生成
                HtmlPages = new List<string>();
                CurrentSessionId = Guid.NewGuid();
                _ = GenerateAsync(context);
                return;
            }
            // Only Planning reaches here: the busy phases returned at the top, and Done returned
            // above.
            _ = ChatAboutRequirementsAsync();
        }

        public void ConfirmAndGenerate()
        {
            // Works only from an idle Planning state; unlike regeneration from Done, it keeps the
            // current pages and session id.
            if (IsGenerating || Phase != BlueprintPhase.Planning) return;
            string context = BuildContextFromMessages();
            _ = GenerateAsync(context);
        }

        public void Cancel()
        {
            _cts?.Cancel();
            // Without pages the session falls back to Planning; with pages it returns to Done and
            // keeps them. The streaming callbacks check the token before completing, so a
            // cancelled stream does not overwrite this state.
            Phase = HtmlPages.Count == 0 ? BlueprintPhase.Planning : BlueprintPhase.Done;
            var last = Messages.LastOrDefault();
            // Only the trailing streaming placeholder is removed; a 🎨 marker added before it
            // stays, and BuildContextFromMessages skips such markers.
            if (last != null && last.IsStreaming) Messages.Remove(last);
        }

        public void Reset()
        {
            // Cancels any request and clears every per-session value, including the poster state
            // and token counters; a new id means the next save is not keyed to the old session.
            _cts?.Cancel();
            Messages.Clear();
            HtmlPages = new List<string>();
            Phase = BlueprintPhase.Planning;
            CurrentSessionId = Guid.NewGuid();
            _enrichedFirstUserMessage = null;
            SessionInputTokens = 0;
            SessionOutputTokens = 0;
            SelectedImageBytes = null;
            SelectedImageName = "";
            IsGeneratingImageVersion = false;
            ImageVersionOssUrl = null;
            ImageVersionBytes = null;
            ImageVersionErrorMessage = null;
        }

        public void RestoreSession(BlueprintSessionSummary summary)
        {
            // The in-flight request is cancelled before the transcript is swapped, so late chunks
            // are not appended to the restored messages.
            _cts?.Cancel();
            CurrentSessionId = summary.Id;
            _enrichedFirstUserMessage = null;
            SelectedImageBytes = null;
            SelectedImageName = "";
            ImageVersionOssUrl = null;
            ImageVersionBytes = null;
            ImageVersionErrorMessage = null;
            Messages.Clear();
            foreach (var r in summary.Messages)
            {
                // A role of "user" becomes a user message and any other role becomes an assistant
                // message; Convert.FromBase64String throws FormatException on malformed stored
                // data.
                byte[]? imgBytes = r.ImageBase64 != null ? Convert.FromBase64String(r.ImageBase64) : null;
                Messages.Add(new BlueprintChatMessage { IsUser = r.Role == "user", Text = r.Text, ImageBytes = imgBytes });
            }
            // A null result from LoadPages is treated as no pages, which keeps HasPages false and
            // selects Planning below.
            HtmlPages = _store.LoadPages(summary.Id) ?? new List<string>();
            // pages == 0 且没有遗留消息 → 新会话，保持 Planning；
            // pages == 0 但有遗留消息 → 上次 Chatting 中断，回 Planning 让用户继续；
            // pages > 0 → 已完成，直接 Done。
            Phase = HtmlPages.Count > 0 ? BlueprintPhase.Done
                  : BlueprintPhase.Planning;
        }

        // ── 需求对话 ──────────────────────────────────────────────────────────
        private async Task ChatAboutRequirementsAsync()
        {
            // Phase is set to Chatting first so further sends are rejected; building the message
            // list also consumes any pending image.
            Phase = BlueprintPhase.Chatting;
            var conv = BuildApiMessagesWithImage();

            // An empty placeholder receives chunks as they arrive; if it is still empty at
            // completion, it is turned into a no-response error.
            var assistantMsg = new BlueprintChatMessage { IsUser = false, IsStreaming = true };
            Messages.Add(assistantMsg);

            try
            {
                // Dispatcher.Invoke is synchronous, so each chunk is appended on the UI thread
                // before the worker reads the next line, which keeps the text in order.
                await StreamGoAgentRawAsync(PlanningPrompt, conv, 1024,
                    chunk => Application.Current.Dispatcher.Invoke(() => assistantMsg.Text += chunk),
                    () => Application.Current.Dispatcher.Invoke(() =>
                    {
                        assistantMsg.IsStreaming = false;
                        if (string.IsNullOrEmpty(assistantMsg.Text))
                            assistantMsg.Text = "❌ 服务无响应，请检查 Go-Agent 是否运行";
                        Phase = BlueprintPhase.Planning;
                        SaveSession();
                    }),
                    err => Application.Current.Dispatcher.Invoke(() =>
                    {
                        assistantMsg.IsStreaming = false;
                        assistantMsg.Text = "❌ " + err;
                        Phase = BlueprintPhase.Planning;
                    })
                );
            }
            finally
            {
                // Covers endings that call neither callback, such as cancellation or an "error"
                // event with no content: in those cases Phase would otherwise stay Chatting and
                // block all input. After Cancel, Phase is already Planning or Done, so this does
                // nothing.
                Application.Current.Dispatcher.Invoke(() =>
                    { if (Phase == BlueprintPhase.Chatting) Phase = BlueprintPhase.Planning; });
            }
        }

        // ── 生成 HTML 蓝图 ────────────────────────────────────────────────────
        private async Task GenerateAsync(string context)
        {
            // Adds a 🎨 user marker and a placeholder flagged IsInitialGeneration;
            // BuildContextFromMessages and the poster prompt skip both, so the status text from
            // this run never becomes input to the next one.
            Phase = BlueprintPhase.Generating;

            Messages.Add(new BlueprintChatMessage { IsUser = true, Text = "🎨 开始生成蓝图..." });
            var assistantMsg = new BlueprintChatMessage { IsUser = false, IsStreaming = true, IsInitialGeneration = true };
            Messages.Add(assistantMsg);

            // Generation sends a single user turn: the whole conversation is flattened into this
            // text instead of being sent as multi-turn history.
            string userPrompt = "根据以下内容生成可视化蓝图：\n\n" + context;
            object userContent;
            // The image block goes before the text block, and the attachment is cleared so a later
            // request does not send it again.
            if (SelectedImageBytes != null)
            {
                string imgBase64 = Convert.ToBase64String(SelectedImageBytes);
                userContent = new object[]
                {
                    new { type = "image", source = new { type = "base64", media_type = "image/png", data = imgBase64 } },
                    new { type = "text", text = userPrompt }
                };
                // 生成后清除图片，避免下一次意外携带
                SelectedImageBytes = null;
                SelectedImageName = "";
            }
            else
            {
                userContent = userPrompt;
            }
            var genMessages = new List<object> { new { role = "user", content = userContent } };

            // The chunk callback runs on the worker thread and updates these locals; the UI thread
            // only reads them through the progress lambda.
            var accumulated = new StringBuilder();
            int bpPageCount = 0;
            var genStartTime = DateTime.Now;
            int chunkCount = 0;
            try
            {
                await StreamGoAgentRawAsync(GenerationPrompt, genMessages, 32000,
                    chunk => {
                        accumulated.Append(chunk);
                        chunkCount++;
                        // Counts opening tags in each chunk to keep a running total of pages
                        // started, which the progress text shows.
                        bpPageCount += System.Text.RegularExpressions.Regex.Matches(chunk, "<blueprint-page").Count;
                        // 每 15 个 chunk 更新一次进度（每 chunk 都更新会导致 UI 闪烁）
                        if (chunkCount % 15 == 0)
                        {
                            // Elapsed time is shown as seconds under a minute and as m:ss after
                            // that; for example, 45 gives "45s" and 125 gives "2:05".
                            int elapsed = (int)(DateTime.Now - genStartTime).TotalSeconds;
                            string elapsedStr = elapsed < 60 ? $"{elapsed}s" : $"{elapsed / 60}:{elapsed % 60:D2}";
                            // InvokeAsync does not block, so the worker keeps reading while the
                            // cosmetic progress text updates, and only every 15th chunk posts an
                            // update.
                            Application.Current.Dispatcher.InvokeAsync(() =>
                                assistantMsg.Text = bpPageCount > 0
                                    ? $"⏳ 已生成 {bpPageCount} 页，继续生成中... ({elapsedStr})"
                                    : "⏳ 生成中... (" + elapsedStr + ")");
                        }
                    },
                    () => Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Parsing waits for completion because a page is usable only once its
                        // closing tag has arrived. No pages returns the session to Planning with
                        // one of two errors: an empty buffer means the service sent nothing,
                        // otherwise the parse failed. Found pages move the session to Done and it
                        // is saved.
                        var pages = ParseHtmlPages(accumulated.ToString());
                        assistantMsg.IsStreaming = false;
                        if (pages.Count == 0)
                        {
                            assistantMsg.Text = accumulated.Length == 0
                                ? "❌ 服务无响应，请检查 Go-Agent 是否运行"
                                : "❌ 蓝图解析失败，请重试";
                            Phase = BlueprintPhase.Planning;
                        }
                        else
                        {
                            HtmlPages = pages;
                            assistantMsg.Text = $"✅ 蓝图已生成（{pages.Count} 页），请在右侧查看。";
                            Phase = BlueprintPhase.Done;
                            SaveSession();
                        }
                    }),
                    err => Application.Current.Dispatcher.Invoke(() =>
                    {
                        assistantMsg.IsStreaming = false;
                        assistantMsg.Text = "❌ 生成失败：" + err;
                        Phase = BlueprintPhase.Planning;
                    })
                );
            }
            finally
            {
                // Same fallback as the planning reply: a stream that ends without calling either
                // callback must not leave Phase stuck at Generating.
                Application.Current.Dispatcher.Invoke(() =>
                    { if (Phase == BlueprintPhase.Generating) Phase = BlueprintPhase.Planning; });
            }
        }

        // ── 解析 blueprint-page 标签 ───────────────────────────────────────────
        private static List<string> ParseHtmlPages(string raw)
        {
            // The lazy capture stops at the nearest closing tag, and the opening tag may carry any
            // attributes. For example, a tag with a filename attribute, a newline, then
            // <html>…</html> and a newline before the closing tag yields the single page
            // "<html>…</html>"; pages that are empty after trimming are dropped.
            var matches = Regex.Matches(raw, @"<blueprint-page[^>]*>\s*([\s\S]*?)\s*</blueprint-page>");
            var pages = new List<string>();
            foreach (Match m in matches)
            {
                string html = m.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(html)) pages.Add(html);
            }
            // The untagged fallback below runs only when no tagged page was found.
            if (pages.Count > 0) return pages;

            // fallback: 直接提取完整 HTML 文档
            var fallback = new List<string>();
            // Each pass finds a doctype, or failing that an opening html tag, then the next
            // closing html tag after it, and resumes on the text after that closing tag; a
            // document without a closing tag ends the scan and is left out.
            string search = raw;
            while (true)
            {
                int start = search.IndexOf("<!DOCTYPE html>", StringComparison.OrdinalIgnoreCase);
                if (start < 0) start = search.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
                if (start < 0) break;
                int end = search.IndexOf("</html>", start + 1, StringComparison.OrdinalIgnoreCase);
                if (end < 0) break;
                // The 7 is the length of "</html>"; with start 10 and end 100, the substring
                // length is 97 and it covers characters 10 through 106, closing tag included.
                fallback.Add(search.Substring(start, end + 7 - start));
                search = search.Substring(end + 7);
            }
            return fallback;
        }

        // ── 构建 API 消息列表 ─────────────────────────────────────────────────
        private List<Dictionary<string, string>> BuildApiMessages()
        {
            // Skips empty, ❌-prefixed and system entries, maps IsUser to "user" and everything
            // else to "assistant", and substitutes the enriched text for the first user message.
            var result = new List<Dictionary<string, string>>();
            // The flag makes sure only the first user message is replaced, even when the enriched
            // text is null.
            bool firstUser = false;
            foreach (var m in Messages)
            {
                if (string.IsNullOrEmpty(m.Text)) continue;
                if (m.Text.StartsWith("❌")) continue;
                if (m.IsSystem) continue; // 系统进度消息（如"正在读取文档"）不进 API 上下文
                string role = m.IsUser ? "user" : "assistant";
                string content = m.Text;
                // 第一条用户消息：用充实后的内容（含文档内容）替换，用于 API 传递
                if (role == "user" && !firstUser)
                {
                    if (_enrichedFirstUserMessage != null)
                        content = _enrichedFirstUserMessage;
                    firstUser = true;
                }
                // 合并连续同角色消息，满足 Claude API 交替格式要求
                if (result.Count > 0 && result[result.Count - 1]["role"] == role)
                    result[result.Count - 1]["content"] += "\n" + content;
                else
                    result.Add(new Dictionary<string, string> { ["role"] = role, ["content"] = content });
            }
            // Consecutive same-role entries have been merged, including neighbours left next to
            // each other by skipped error lines; for example, user "A", user "B", assistant "C"
            // becomes user "A\nB" followed by assistant "C".
            return result;
        }

        // ── 构建包含图片的 API 消息列表（用于 planning 对话）─────────────────
        private List<object> BuildApiMessagesWithImage()
        {
            // Without a pending image, the role and content pairs are returned unchanged as
            // objects.
            var result = BuildApiMessages();
            var img = SelectedImageBytes;

            if (img == null || img.Length == 0)
                return result.Select(m => (object)new { role = m["role"], content = m["content"] }).ToList();

            // 将最后一条 user 消息改为多模态格式（图片 + 文本）
            var objs = new List<object>();
            for (int i = 0; i < result.Count; i++)
            {
                var m = result[i];
                bool isLast = i == result.Count - 1;
                // Only a final user entry is made multimodal, with the image first and the text
                // second, and the image is cleared only here; if the last entry is an assistant
                // reply, the image is neither sent nor cleared.
                if (isLast && m["role"] == "user")
                {
                    string b64 = Convert.ToBase64String(img);
                    objs.Add(new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "image", source = new { type = "base64", media_type = "image/png", data = b64 } },
                            new { type = "text", text = m["content"] }
                        }
                    });
                    // 清除已发送的图片
                    SelectedImageBytes = null;
                    SelectedImageName = "";
                }
                else
                {
                    objs.Add(new { role = m["role"], content = m["content"] });
                }
            }
            return objs;
        }

        // ── 构建生成 context ──────────────────────────────────────────────────
        private string BuildContextFromMessages()
        {
            // Builds a plain-text transcript with one line per message, prefixed 用户： or 助手：.
            // Compared with BuildApiMessages it also skips 🎨 markers and initial-generation
            // placeholders, and it does not merge same-role messages.
            bool firstUser = false;
            var parts = new List<string>();
            foreach (var m in Messages)
            {
                if (string.IsNullOrEmpty(m.Text)) continue;
                if (m.Text.StartsWith("❌") || m.Text.StartsWith("🎨")) continue;
                if (m.IsSystem) continue;
                if (m.IsAssistant && m.IsInitialGeneration) continue;
                string text = m.Text;
                if (m.IsUser && !firstUser)
                {
                    firstUser = true;
                    if (_enrichedFirstUserMessage != null)
                        text = _enrichedFirstUserMessage;
                }
                parts.Add(m.IsUser ? "用户：" + text : "助手：" + text);
            }
            return string.Join("\n", parts);
        }

        // ── 图片版本生成 ──────────────────────────────────────────────────────
        public async Task GenerateImageVersionAsync()
        {
            // Returns while a chat, a generation or another poster request is running, and an
            // empty transcript is reported through the error property. A previous poster is
            // replaced only when the new result succeeds.
            if (IsGenerating || IsGeneratingImageVersion) return;
            if (Messages.Count == 0) { ImageVersionErrorMessage = "请先生成蓝图内容"; return; }

            IsGeneratingImageVersion = true;
            ImageVersionErrorMessage = null;

            var prompt = BuildImageVersionPrompt();
            // The prompt is built before the await, so it reflects the transcript at the moment
            // the request is made.
            var result = await _serverlessApi.GenerateImageAsync(prompt);

            // A null result and a result carrying ErrorMessage both end with an error shown and
            // nothing stored; only a clean result sets the URL and bytes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsGeneratingImageVersion = false;
                if (result == null)
                {
                    ImageVersionErrorMessage = "图片生成失败，请重试";
                    return;
                }
                if (result.ErrorMessage != null)
                {
                    ImageVersionErrorMessage = result.ErrorMessage;
                    return;
                }
                ImageVersionOssUrl = result.OssUrl;
                ImageVersionBytes = result.ImageData;
            });
        }

        private string BuildImageVersionPrompt()
        {
            // Applies the same filters as BuildContextFromMessages; this list is used only for the
            // topic fallback and for the source-image check.
            var historyMessages = Messages
                .Where(m => !m.IsSystem && !m.Text.StartsWith("❌") && !m.Text.StartsWith("🎨"))
                .Where(m => !(m.IsAssistant && m.IsInitialGeneration))
                .ToList();

            string context = BuildContextFromMessages();
            // The topic prefers the enriched text, then the first user message, then a default,
            // and keeps only the first line. Enriched text starts with the user's own text, so its
            // first line is what the user typed.
            string topic = _enrichedFirstUserMessage ??
                           historyMessages.FirstOrDefault(m => m.IsUser)?.Text ?? "信息蓝图";
            topic = topic.Trim().Split('\n')[0]; // 取第一行作为主题

            // Several pages ask for a condensed single image; one page asks for a more striking
            // single image.
            string pageNote = HtmlPages.Count > 1
                ? $"当前蓝图为 {HtmlPages.Count} 页，请压缩提炼成一张图。"
                : "当前蓝图为单页，请生成更具视觉冲击力的一张图。";

            // Looks for an image on any earlier user message, not only the pending one, since sent
            // images are already cleared from SelectedImageBytes.
            bool hasSourceImage = historyMessages.Any(m => m.IsUser && m.ImageBytes != null);
            string sourceNote = hasSourceImage
                ? "The original blueprint discussion referenced an image; keep the visual theme coherent if relevant."
                : "No source image is required; focus on information design and layout quality.";

            // Caps the conversation at 2200 characters so a long fetched document does not take
            // over the image prompt.
            string clip = ClipText(context, 2200);

            return $@"You are an expert infographic and information-poster designer.

Transform the source blueprint content into one polished image-based infographic poster.

Requirements:
- Create a single premium infographic poster, not an illustration.
- 16:9 composition preferred.
- Strong hierarchy: one large title, 3-5 structured content blocks, clear visual grouping.
- Keep visible text short and minimal. Use keywords, short labels, numbers, arrows, icons, simple charts, and modular cards.
- Avoid long paragraphs and tiny unreadable text.
- Use a modern, high-end, presentation-ready visual style.
- Prefer dark background with elegant contrast unless the content clearly suggests otherwise.
- Make it suitable for management review, strategic report, or keynote-style presentation.
- If the content is process-oriented, render it as a roadmap / flow infographic.
- If the content is comparative, render it as a split comparison infographic.
- If the content is analytical, render it as an executive summary infographic.

Topic:
{topic}

Notes:
- {pageNote}
- {sourceNote}

Source blueprint conversation:
{clip}";
        }

        /// <summary>
        /// Text of 2200 characters or fewer is returned unchanged; a 3000-character text keeps its
        /// first 2200 characters followed by a newline and a truncation marker.
        /// </summary>
        private static string ClipText(string text, int maxLength) =>
            text.Length <= maxLength ? text : text[..maxLength] + "\n...[内容已截断]";

        // ── 飞书云文档链接检测 ────────────────────────────────────────────────
        private static string? DetectFeishuDocUrl(string text)
        {
            // Matches http or https, a host ending in .feishu.cn, a docx, doc or wiki path segment
            // and an id made of letters, digits, underscores or hyphens. Only the matched part is
            // returned, so a query string or text after the id is dropped.
            var m = Regex.Match(text, @"https?://[^\s/]*\.feishu\.cn/(docx|doc|wiki)/([A-Za-z0-9_-]+)");
            return m.Success ? m.Value : null;
        }

        /// <summary>
        /// Phase goes to Chatting before the fetch so input is blocked throughout. A system-flagged
        /// progress message reports status and is kept out of every request; failures rewrite that
        /// message as an error and return to Planning.
        /// </summary>
        private async Task FetchAndInjectDocContentAsync(string docUrl, string userText)
        {
            Phase = BlueprintPhase.Chatting;

            var progMsg = new BlueprintChatMessage
            {
                IsUser = false,
                IsSystem = true,
                Text = "📄 检测到飞书云文档，正在读取..."
            };
            Application.Current.Dispatcher.Invoke(() => Messages.Add(progMsg));

            try
            {
                var result = await _serverlessApi.FetchFeishuDocContentAsync(docUrl);
                if (result == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        progMsg.Text = "❌ 文档读取失败，请检查链接或权限";
                        Phase = BlueprintPhase.Planning;
                    });
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                    progMsg.Text = $"✅ 已读取《{result.Title}》，共 {result.CharCount} 字。");

                // 将文档内容注入首条用户消息，供后续 API 调用使用
                string enriched = userText + "\n\n---\n【文档内容（请基于此生成蓝图）】\n" + result.Content;
                // Stored before the reply so that later request builders substitute it for the
                // first user message, whose transcript text holds only what the user typed.
                _enrichedFirstUserMessage = enriched; // 供 BuildApiMessages 在下一次对话时注入

                // 直接发送充实版本（不再进入 ChatAboutRequirementsAsync，避免重新读文档）
                await ChatAboutRequirementsWithEnrichedAsync(enriched);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    progMsg.Text = "❌ 文档读取失败：" + ex.Message;
                    Phase = BlueprintPhase.Planning;
                });
            }
        }

        private async Task ChatAboutRequirementsWithEnrichedAsync(string enrichedText)
        {
            // Sends only the enriched text as a single user turn, without earlier history or the
            // pending image; Phase is still Chatting from the caller, and the finally block below
            // resets it.
            var conv = new List<object> { new { role = "user", content = enrichedText } };
            var assistantMsg = new BlueprintChatMessage { IsUser = false, IsStreaming = true };
            Application.Current.Dispatcher.Invoke(() => Messages.Add(assistantMsg));
            try
            {
                await StreamGoAgentRawAsync(PlanningPrompt, conv, 1024,
                    chunk => Application.Current.Dispatcher.Invoke(() => assistantMsg.Text += chunk),
                    () => Application.Current.Dispatcher.Invoke(() =>
                    {
                        assistantMsg.IsStreaming = false;
                        if (string.IsNullOrEmpty(assistantMsg.Text))
                            assistantMsg.Text = "❌ 服务无响应，请检查 Go-Agent 是否运行";
                        Phase = BlueprintPhase.Planning;
                        SaveSession();
                    }),
                    err => Application.Current.Dispatcher.Invoke(() =>
                    {
                        assistantMsg.IsStreaming = false;
                        assistantMsg.Text = "❌ " + err;
                        Phase = BlueprintPhase.Planning;
                    }));
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(() =>
                    { if (Phase == BlueprintPhase.Chatting) Phase = BlueprintPhase.Planning; });
            }
        }

        // ── 核心：流式调用 Go-Agent vision API ───────────────────────────────
        private async Task StreamGoAgentAsync(
            string systemPrompt,
            List<Dictionary<string, string>> messages,
            int maxTokens,
            Action<string> onChunk,
            Action onComplete,
            Action<string> onError)
        {
            // Converts string-dictionary messages to the object form; content is cast to object so
            // it serializes as a plain string, just as a multimodal array would serialize in its
            // place.
            var apiMsgs = messages.Select(m => (object)new { role = m["role"], content = (object)m["content"] }).ToList();
            await StreamGoAgentRawAsync(systemPrompt, apiMsgs, maxTokens, onChunk, onComplete, onError);
        }

        private async Task StreamGoAgentRawAsync(
            string systemPrompt,
            List<object> messages,
            int maxTokens,
            Action<string> onChunk,
            Action onComplete,
            Action<string> onError)
        {
            // The system prompt travels as extra_context rather than as a system-role message, and
            // the flags switch off tool use and saving on the server side.
            var url = $"{_serverlessApi.ApiBaseUrl}/api/native/chat/events";
            var body = new Dictionary<string, object>
            {
                ["messages"] = messages,
                ["max_tokens"] = maxTokens,
                ["extra_context"] = systemPrompt,
                ["no_tools"] = true,  // 蓝图生成不需要工具调用
                ["no_save"] = true,   // 不保存到补充包
                ["business_module"] = "blueprint",  // 标记为蓝图功能，不保存 meta
            };

            // A new source for each call; earlier sources are only overwritten, so Cancel always
            // targets the latest request.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // The whole exchange runs on the thread pool, which is why every callback caller
            // marshals onto the dispatcher. Awaiting it makes the callers' finally blocks run only
            // after the stream has ended.
            await Task.Run(async () =>
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                    };
                    string token = _serverlessApi.GetCurrentToken();
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    req.Headers.TryAddWithoutValidation("X-Client-OS", "windows");

                    // ResponseHeadersRead lets the body be read line by line as it arrives instead
                    // of buffered; a non-success status is reported as, for example, "HTTP 500",
                    // and onComplete is not called.
                    using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!resp.IsSuccessStatusCode)
                    { onError($"HTTP {(int)resp.StatusCode}"); return; }

                    using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var reader = new StreamReader(stream);
                    // Reading stops at the end of the stream or on cancellation; lines without the
                    // data prefix, such as blank separators, are ignored.
                    while (!reader.EndOfStream && !ct.IsCancellationRequested)
                    {
                        string? line = await reader.ReadLineAsync();
                        if (line == null) break;
                        if (!line.StartsWith("data: ")) continue;
                        // Strips the 6-character "data: " prefix; "[DONE]" and empty payloads
                        // carry no event and are skipped.
                        string json = line[6..];
                        if (json is "[DONE]" or "") continue;
                        try
                        {
                            // Each payload must be a JSON object with a "type" field; unknown
                            // types are ignored, and the empty catch below discards exceptions
                            // from parsing or from a chunk callback so reading continues with the
                            // next line.
                            using var doc = JsonDocument.Parse(json);
                            var root = doc.RootElement;
                            if (!root.TryGetProperty("type", out var typeEl)) continue;
                            switch (typeEl.GetString())
                            {
                                case "chunk":
                                    if (root.TryGetProperty("content", out var c))
                                        onChunk(c.GetString() ?? "");
                                    break;
                                // Cache reads and cache creation count toward input; for example,
                                // input 100, cache_read 900 and cache_creation 0 add 1000 to
                                // input, and output 50 adds 50 to output.
                                case "usage":
                                    if (root.TryGetProperty("input_tokens", out var inTok))
                                        SessionInputTokens += inTok.GetInt32();
                                    if (root.TryGetProperty("cache_read_tokens", out var cacheReadTok))
                                        SessionInputTokens += cacheReadTok.GetInt32();
                                    if (root.TryGetProperty("cache_creation_tokens", out var cacheCreateTok))
                                        SessionInputTokens += cacheCreateTok.GetInt32();
                                    if (root.TryGetProperty("output_tokens", out var outTok))
                                        SessionOutputTokens += outTok.GetInt32();
                                    break;
                                // Returns right after completing, so the completion call after the
                                // loop does not fire a second time.
                                case "done":
                                    if (!ct.IsCancellationRequested) onComplete();
                                    return;
                                // Returns even when "content" is missing, in which case neither
                                // callback runs and the caller's finally block restores Phase.
                                case "error":
                                    if (root.TryGetProperty("content", out var e))
                                        onError(e.GetString() ?? "未知错误");
                                    return;
                            }
                        }
                        catch { }
                    }
                    // A stream that ends without a "done" event still counts as complete, so the
                    // caller parses whatever arrived.
                    if (!ct.IsCancellationRequested) onComplete();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Cancellation ends the call silently; other failures are reported only if the
                    // request was not cancelled.
                    if (!ct.IsCancellationRequested) onError(ex.Message);
                }
            }).ConfigureAwait(false);
        }

        // ── 会话保存 ──────────────────────────────────────────────────────────
        private void SaveSession()
        {
            // Passes the service itself, so the store reads the live transcript, pages and state
            // at the moment of the call.
            _store.Upsert(CurrentSessionId, this);
            SessionUpdated?.Invoke(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name when called from a setter; dependent names
        /// are passed explicitly with nameof.
        /// </summary>
        private void OnPropChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
