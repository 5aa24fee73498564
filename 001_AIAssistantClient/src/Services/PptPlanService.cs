/*
 * Drives the right-hand PPT panel: a requirements chat with an AI, then deck generation.
 * PptChatMessage is one observable chat bubble, and PptPlanService holds the ordered Messages list
 * that the UI, API requests, generation context and persistence all read. SendMessage routes each
 * input by Phase. In Planning, a Feishu or web link is fetched first, a generate request goes
 * straight to GenerateSwiss, and any other text streams a reply through
 * ChatAboutRequirementsAsync. In Reviewing, the filtered history is regenerated.
 * _enrichedFirstUserMessage replaces the first user message wherever history is rebuilt,
 * CurrentSessionId ties persistence to generation, and OnUi marshals stream callbacks onto the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using AIAssistantClient.Models;

namespace AIAssistantClient.Services
{
    // ──────────────────────────────────────────────────────────────────────────
    // PPT 页面右栏 ViewModel：需求对话 + 主题选择 + 生成
    // ──────────────────────────────────────────────────────────────────────────

    // 对话消息（右栏专用，参考 PlanExecuteService.ChatMessage）
    public sealed class PptChatMessage : INotifyPropertyChanged
    {
        /// <summary>
        /// A new Guid is made for each instance, so bubbles rebuilt by AdoptSession get fresh ids
        /// rather than saved ones.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public bool IsUser { get; init; }
        /// <summary>
        /// System progress bubbles also count as assistant here, so callers that want real replies
        /// must also check IsSystem, as ShowConfirmButton does.
        /// </summary>
        public bool IsAssistant => !IsUser;
        public bool IsSystem { get; set; }   // 系统进度消息（助手样式但非对话内容）
        public bool IsInitialGeneration { get; set; }  // 起始生成气泡：不进后续生成的上下文
        private string _text = "";
        private bool _isStreaming;

        public string Text
        {
            get => _text;
            // Notifies on every set, with no equality check, so each streamed chunk appended with
            // Text += chunk refreshes the bound bubble.
            set { _text = value; OnPropChanged(); }
        }
        public bool IsStreaming
        {
            get => _isStreaming;
            set { _isStreaming = value; OnPropChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // 右栏 ViewModel：state machine 驱动「Planning → Chatting → Reviewing」
    public sealed class PptPlanService : INotifyPropertyChanged
    {
        private readonly ServerlessAPIClient _sls;
        private readonly SwissPptService _swiss;
        private readonly ServerPptService _server;   // module-structured 服务端生成
        private readonly PPTSessionStore _store;

        // 首条用户消息的富化版本（用户消息 + 文档/网页原文）
        private string? _enrichedFirstUserMessage;
        /// <summary>
        /// Only one streaming chat is tracked: each new chat cancels the previous source, and
        /// Cancel, Reset and AdoptSession cancel it too.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Bubbles are added directly by SendMessage and the fetch paths, and changed through OnUi
        /// from stream callbacks.
        /// </summary>
        public ObservableCollection<PptChatMessage> Messages { get; } = new();

        // 自适应对话系统提示词（不提供固定选项菜单，让 AI 自然反问）
        // 重要：不要询问风格、配色、主题——用户已在界面的主题选择器中选择，无需重复询问
        private const string PlanningSystemPrompt =
            "你是 PPT 创作助手，帮助用户明确演示文稿的主题、结构和内容。\r\n" +
            "用简短对话（每次不超过 120 字）了解用户需求。\r\n" +
            "不要生成 HTML 或代码，只进行需求确认。\r\n" +
            "⚠\uFE0F 不要询问风格、配色或主题——用户已在界面的主题选择器中选定，无需再问。\r\n" +
            "当了解到足够信息后，主动总结需求并提示用户点击「确认生成」按钮。";

        private PptPhase _phase;
        public PptPhase Phase
        {
            get => _phase;
            // Also raises IsBusy, because IsBusy is computed from Phase and would otherwise look
            // stale to bindings.
            private set { if (_phase == value) return; _phase = value; OnPropChanged(); OnPropChanged(nameof(IsBusy)); }
        }

        // 是否切到「PPT模式」布局
        private bool _isSwissActive;
        public bool IsSwissActive
        {
            get => _isSwissActive;
            private set { if (_isSwissActive == value) return; _isSwissActive = value; OnPropChanged(); }
        }

        private PptEngineTheme _selectedTheme = PptEngineTheme.Swiss;   // 单一收敛后默认 Swiss（卡片销毁，见 StyleBar）
        public PptEngineTheme SelectedTheme
        {
            get => _selectedTheme;
            set { if (_selectedTheme == value) return; _selectedTheme = value; OnPropChanged(); }
        }

        private string _errorMessage = "";
        public string ErrorMessage
        {
            get => _errorMessage;
            set { if (_errorMessage == value) return; _errorMessage = value; OnPropChanged(); }
        }

        /// <summary>
        /// Runs the action synchronously through Dispatcher.Invoke when called off the UI thread;
        /// otherwise it runs inline. With no current Application, the null-conditional comparison
        /// is false, so the action runs inline.
        /// </summary>
        private static void OnUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current;
            if (dispatcher?.Dispatcher.CheckAccess() == false)
                dispatcher.Dispatcher.Invoke(action);
            else
                action();
        }

        public string? SessionTitle { get; private set; }
        // 当前 planning 会话 ID：决定内容写入哪个 .md 文件（与 SwissPptService.CurrentSessionId 绑定）
        public Guid CurrentSessionId { get; private set; } = Guid.NewGuid();

        public PptPlanService(ServerlessAPIClient sls, SwissPptService swiss, ServerPptService server, PPTSessionStore store)
        {
            _sls = sls;
            _swiss = swiss;
            _server = server;
            _store = store;

            // 服务端 PPT 任务的提交层失败（提示词预检 500 递归 / 上传失败）：回到计划阶段让用户重试
            // （已有内容不丢）；守卫：正在显示本地 HTML 结果 或 已离开 Reviewing 则不打断。
            _server.SubmitFailed += why => OnUi(() =>
            {
                if (Phase != PptPhase.Reviewing || _swiss.LastHtml != null) return;
                Phase = PptPhase.Planning;
                IsSwissActive = false;
                ErrorMessage = why;
            });
        }

        /// <summary>
        /// True while a chat stream or link fetch runs (both set Chatting), or while either
        /// generator reports it is running. SendMessage ignores input in that state.
        /// </summary>
        public bool IsBusy => Phase == PptPhase.Chatting || _swiss.IsGenerating || _server.IsRunning;

        public bool ShowConfirmButton
        {
            get
            {
                if (Phase != PptPhase.Planning) return false;
                // Needs at least one non-system assistant bubble with text, so the panel shows no
                // confirm button until the AI has replied at least once.
                bool hasAssistantContent = Messages.Any(m => m.IsAssistant && !m.IsSystem && m.Text.Length > 0);
                return hasAssistantContent && !IsBusy;
            }
        }

        public string InputPlaceholder => Phase switch
        {
            PptPhase.Chatting => "AI 正在回复...",
            PptPhase.Reviewing => "对话修改全局风格；输入【重新生成】可重做...",
            _ => "描述主题和需求...",
        };

        // ── 发送消息 ──────────────────────────────────────────────────────────

        public void SendMessage(string text)
        {
            // Input during a chat or generation is dropped silently; nothing is queued.
            if (IsBusy) return;
            // Null becomes empty, and text that is only whitespace is rejected before any bubble
            // is added.
            string trimmed = text is null ? "" : text.Trim();
            if (trimmed.Length == 0) return;
            ErrorMessage = "";

            // The user bubble is added before routing, so every branch below finds it already in
            // Messages.
            Messages.Add(new PptChatMessage { IsUser = true, Text = trimmed });

            if (Phase == PptPhase.Planning)
            {
                var feishuUrl = DetectFeishuDocUrl(trimmed);
                // Fire-and-forget: the returned task is discarded, and the fetch method resets
                // Phase itself on the paths it handles.
                if (feishuUrl != null) { _ = FetchAndInjectDocAsync(feishuUrl, trimmed); return; }

                // 博客 / 网页 URL：读取文章原文作为 PPT 的一手素材（自媒体分发）
                var webUrl = DetectGenericWebUrl(trimmed);
                if (webUrl != null) { _ = FetchAndInjectWebAsync(webUrl, trimmed); return; }

                if (IsGenerateIntent(trimmed))
                {
                    // The user message added just above is excluded with Take(Count - 1) so a bare
                    // "生成" request does not become part of the generation context; with no earlier
                    // history the message itself is used as the context.
                    var histCtx = BuildGenerationContext(Messages.Take(Messages.Count - 1));
                    if (string.IsNullOrWhiteSpace(histCtx))
                        histCtx = BuildGenerationContext(Messages);
                    // The page count is read from all user messages, including the one just added.
                    GenerateSwiss(histCtx, ExtractTargetPages(Messages));
                    return;
                }

                _ = ChatAboutRequirementsAsync(trimmed);
            }
            else
            {
                // Reviewing：对话调整 → 重新生成
                // 排除起始生成气泡（IsInitialGeneration）：它并不是用户真实需求，
                // 混进后续生成的上下文会消耗大量 token 且无谓干扰 AI。
                var followUpMsgs = Messages
                    .Where(m => !m.IsSystem && !m.IsInitialGeneration && !m.Text.StartsWith("❌"))
                    .ToList();
                // The page target comes from the same filtered list, so it reflects only the user
                // messages kept for the follow-up.
                GenerateSwiss(BuildGenerationContext(followUpMsgs), ExtractTargetPages(followUpMsgs));
            }
        }

        // ── 确认需求 → 生成 ───────────────────────────────────────────────────

        public void ConfirmAndGenerate()
        {
            // Uses the full history; the guard keeps it from firing mid-chat or during Reviewing.
            if (IsBusy || Phase != PptPhase.Planning) return;
            GenerateSwiss(BuildGenerationContext(Messages), ExtractTargetPages(Messages));
        }

        // ── 取消对话 ──────────────────────────────────────────────────────────

        public void Cancel()
        {
            // Cancels the chat stream, removes an empty streaming bubble, or freezes a partial one
            // with its text kept.
            _cts?.Cancel();
            var last = Messages.LastOrDefault();
            if (last?.IsStreaming == true && last.Text.Length == 0)
                Messages.Remove(last);
            else if (last?.IsStreaming == true)
                last.IsStreaming = false;

            // Only Chatting reverts; this method does not stop a running SwissPptService or
            // ServerPptService generation.
            if (Phase == PptPhase.Chatting)
                Phase = PptPhase.Planning;
        }

        // 换会话/重置为 planning 初始态
        public void Reset()
        {
            // Reset gives a new session id, so the next PersistPlanning writes a new plan instead
            // of overwriting the old one.
            _cts?.Cancel();
            Messages.Clear();
            Phase = PptPhase.Planning;
            IsSwissActive = false;
            SelectedTheme = PptEngineTheme.Swiss;   // 单一收敛后默认 Swiss（卡片销毁，见 StyleBar）
            ErrorMessage = "";
            SessionTitle = null;
            _enrichedFirstUserMessage = null;
            CurrentSessionId = Guid.NewGuid();
        }

        // ── 需求对话 ──────────────────────────────────────────────────────────

        private async Task ChatAboutRequirementsAsync(string userText, string? systemHint = null)
        {
            // Sets Chatting first, so IsBusy blocks further input while the reply streams.
            Phase = PptPhase.Chatting;
            // History is built before the empty assistant bubble is added; its last user entry is
            // replaced by userText, which on the fetch paths is the enriched text.
            var apiMessages = BuildApiMessages(userText);
            string systemPrompt = string.IsNullOrEmpty(systemHint)
                ? PlanningSystemPrompt
                : PlanningSystemPrompt + "\n\n[本次说明] " + systemHint;

            var assistant = new PptChatMessage { IsUser = false, IsStreaming = true };
            Messages.Add(assistant);

            // Cancels any earlier stream so that two replies never append to the transcript at
            // once.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            try
            {
                // Chunks are appended on the UI thread. The completion callback and the error
                // callback each clear IsStreaming and return Phase to Planning.
                await _sls.StreamNativeChatAsync(systemPrompt, apiMessages, 2048, "ppt",
                    chunk => OnUi(() => assistant.Text += chunk),
                    () => OnUi(() =>
                    {
                        assistant.IsStreaming = false;
                        // An empty completed reply is treated as a failure: it becomes an error
                        // bubble and nothing is persisted.
                        if (assistant.Text.Length == 0)
                        {
                            assistant.Text = "❌ 服务无响应，请稍后重试";
                            Phase = PptPhase.Planning;
                            return;
                        }
                        Phase = PptPhase.Planning;
                        // Saves only after a non-empty reply, so the stored plan always ends with
                        // a complete assistant turn.
                        PersistPlanning();
                    }),
                    err => OnUi(() =>
                    {
                        assistant.IsStreaming = false;
                        assistant.Text = "❌ " + FriendlyError(err);
                        Phase = PptPhase.Planning;
                        ErrorMessage = FriendlyError(err);
                    }),
                    token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the call itself, as opposed to errors reported through the
                // error callback, only mark the bubble; ErrorMessage is left unchanged.
                OnUi(() =>
                {
                    assistant.IsStreaming = false;
                    assistant.Text = "❌ " + FriendlyError(ex.Message);
                    Phase = PptPhase.Planning;
                });
            }
            finally
            {
                // Whatever path ended the stream, Phase is never left at Chatting.
                OnUi(() =>
                {
                    if (Phase == PptPhase.Chatting)
                        Phase = PptPhase.Planning;
                });
            }
        }

        // 对话历史 → API 消息：跳过系统/失败消息，首条用户消息替换为富化版本，同角色相邻消息合并
        private List<object> BuildApiMessages(string lastUserText)
        {
            // Merges neighbouring entries with the same role. For example, user "A", a skipped ❌
            // bubble, then user "B" become one user entry "A\nB", which keeps the roles
            // alternating.
            var merged = new List<Dictionary<string, string>>();
            bool firstUserSeen = false;
            foreach (var msg in Messages)
            {
                // Empty, system and ❌ failure bubbles never reach the model.
                if (msg.Text.Length == 0 || msg.IsSystem || msg.Text.StartsWith("❌")) continue;
                string role = msg.IsUser ? "user" : "assistant";
                string content = msg.Text;
                if (role == "user" && !firstUserSeen)
                {
                    firstUserSeen = true;
                    // On the first user turn, the enriched text (message plus document or web
                    // source) replaces the short message the user typed.
                    if (_enrichedFirstUserMessage != null) content = _enrichedFirstUserMessage;
                }
                if (merged.Count > 0 && merged[merged.Count - 1]["role"] == role)
                    merged[merged.Count - 1]["content"] = merged[merged.Count - 1]["content"] + "\n" + content;
                else
                    merged.Add(new Dictionary<string, string> { ["role"] = role, ["content"] = content });
            }

            // The last user entry is overwritten entirely with lastUserText. In the merge example
            // above, "A\nB" becomes lastUserText.
            int lastUserIndex = merged.FindLastIndex(m => m["role"] == "user");
            if (lastUserIndex >= 0)
                merged[lastUserIndex]["content"] = lastUserText;

            // Converted to anonymous role/content objects that match the chat API's message shape.
            return merged.Select(m => (object)new { role = m["role"], content = m["content"] }).ToList();
        }

        // 对话历史 → 生成上下文（「用户：…」/「助手：…」逐行拼接）
        private string BuildGenerationContext(IEnumerable<PptChatMessage> msgs)
        {
            // Output is one line per kept bubble, such as "用户：…\n助手：…". The first-user flag is
            // local, so each call re-applies the enriched text to whatever first user message the
            // given subset contains.
            bool firstUserSeen = false;
            var lines = new List<string>();
            foreach (var msg in msgs)
            {
                if (msg.Text.Length == 0 || msg.IsSystem || msg.Text.StartsWith("❌")) continue;
                string speaker = msg.IsUser ? "用户" : "助手";
                if (msg.IsUser && !firstUserSeen)
                {
                    firstUserSeen = true;
                    if (_enrichedFirstUserMessage != null)
                    {
                        lines.Add(speaker + "：" + _enrichedFirstUserMessage);
                        continue;
                    }
                }
                lines.Add(speaker + "：" + msg.Text);
            }
            return string.Join("\n", lines);
        }

        // 用户是否明确要求直接生成（否定说法优先）
        public static bool IsGenerateIntent(string text)
        {
            // Negations win: "先别生成" contains "先别" and returns false, even though it also contains
            // "生成".
            if (new[] { "不要", "别生", "别做", "别出来", "先别", "暂时不", "不用" }.Any(text.Contains))
                return false;
            // Plain substring matching, so "生成" anywhere in the text counts as a request to
            // generate.
            if (new[] { "生成", "开始生成", "直接生成", "帮我生成", "先生成", "做出来", "做一下", "做一份", "出来看看", "生成看看" }.Any(text.Contains))
                return true;
            return text.IndexOf("生成ppt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only user messages are scanned, so a page count mentioned in an assistant reply is
        /// ignored.
        /// </summary>
        private static int? ExtractTargetPages(IEnumerable<PptChatMessage> msgs)
            => SwissPptService.ExtractTargetPages(string.Join("\n", msgs.Where(m => m.IsUser).Select(m => m.Text)));

        // ── 生成 PPT ──────────────────────────────────────────────────────────

        private void GenerateSwiss(string context, int? targetPages)
        {
            // With empty context, nothing happens: Phase and IsSwissActive stay unchanged.
            if (string.IsNullOrWhiteSpace(context)) return;
            IsSwissActive = true;
            // Phase moves to Reviewing before submitting, so a SubmitFailed raised later finds
            // Reviewing and can roll back to Planning.
            Phase = PptPhase.Reviewing;  // Swiss completion is handled by OnGenerationCompleted
            ErrorMessage = ""; // 开始生成：清除上轮失败的残留错误提示，否则会挡住「停止/重试」控件
            // 会话标题：优先用已有 SessionTitle（接了网页/文档时为文章标题），
            // 否则取用户首条消息的首行（最多 20 字）。

            string? title = SessionTitle;
            if (string.IsNullOrEmpty(title))
            {
                // Title fallback: a first user message "季度汇报\n细节" gives "季度汇报"; with no user
                // message the title is "PPT"; anything longer is cut to 20 characters.
                string first = Messages.FirstOrDefault(m => m.IsUser)?.Text.Trim().Split('\n').FirstOrDefault()?.Trim() ?? "PPT";
                title = first.Length > 20 ? first[..20] : first;
            }
            // 用 CurrentSessionId 保证基于特定 planning 会话内容生成
            if (_server.IsEnabled)
            {
                // 服务端 module-structured 生成（保真 bullets / 设计系统 / 真实图片）
                _swiss.AdoptServerSession(CurrentSessionId, context, title);
                // AdoptServerSession runs before Submit, so SwissPptService already holds the
                // session id, context and title when the server job starts.
                _server.Submit(context, title, CurrentSessionId,
                    SelectedTheme.EngineStyle, SelectedTheme.EngineVariant, "ikb",
                    targetPages);
            }
            else
            {
                _swiss.RequestGenerate(context, title, CurrentSessionId,
                    SelectedTheme.EngineStyle, SelectedTheme.EngineVariant,
                    targetPages);
            }
        }

        // 从指定会话续跑 Reviewing：生成了一半退出后读取 PPTAssets 续接（快照 + Skeleton）
        public void ResumeSwissGeneration()
        {
            // Switches to Reviewing unconditionally; whether there is anything to resume is left
            // to SwissPptService.
            IsSwissActive = true;
            Phase = PptPhase.Reviewing;
            _swiss.RequestResume();
            // After the resume request, this view model takes SwissPptService's session id, so
            // later persistence targets the resumed session.
            if (_swiss.CurrentSessionId is {} sid)
                CurrentSessionId = sid;
        }

        // 切到已保存会话（筛选打开 / 侧栏直接点）：重建 Planning 对话：恢复历史 + 识别已上传附件
        public void AdoptSession(Guid sessionId, string? title,
            IEnumerable<PPTMessageRecord> messages, string? engineStyle, bool hasDeck,
            string? inputMarkdown)
        {
            // Stops any running chat stream before the transcript is replaced.
            _cts?.Cancel();
            CurrentSessionId = sessionId;
            SessionTitle = string.IsNullOrWhiteSpace(title) ? null : title;
            ErrorMessage = "";
            Messages.Clear();
            // Any role other than exactly "user" is restored as an assistant bubble. System
            // bubbles are never persisted, so none come back.
            foreach (var m in messages ?? Enumerable.Empty<PPTMessageRecord>())
                Messages.Add(new PptChatMessage { IsUser = m.Role == "user", Text = m.Text });

            // input.md 即首轮 enriched（用户消息 + 文档/博客原文）：有它就还原编辑上下文，
            // 否则改一两个字续聊时 conversationHistory[0] 只剩用户短消息、文档丢失
            _enrichedFirstUserMessage = string.IsNullOrEmpty(inputMarkdown) ? null : inputMarkdown;
            // Maps the saved engine style back to a theme picker value.
            SelectedTheme = PptEngineTheme.ForEngineStyle(engineStyle);   // classic/module → 单一 Swiss/KiB
            IsSwissActive = hasDeck;
            // A session with a saved deck reopens in Reviewing; one without a deck reopens in
            // Planning.
            Phase = hasDeck ? PptPhase.Reviewing : PptPhase.Planning;
        }

        // ── 文档 URL 识别 + 飞书注入 ─────────────────────────────────────────────

        // 飞书文档链接（支持知识空间文档 /wiki/TOKEN）
        private static readonly Regex FeishuDocRegex =
            new(@"https?://[^\s/]*\.feishu\.cn/(docx|doc|wiki)/([A-Za-z0-9_-]+)", RegexOptions.Compiled);

        public static string? DetectFeishuDocUrl(string text)
        {
            var m = FeishuDocRegex.Match(text);
            return m.Success ? m.Value : null;
        }

        // 通用网页/博客链接 URL 检测（http(s)，排除中文全角字符；飞书链接由 DetectFeishuDocUrl 单独处理）。
        // 让自媒体博客文章链接直接作为 PPT 素材，而不只是飞书文档。
        private static readonly Regex GenericWebUrlRegex =
            new(@"https?://[^\s<>""'　-〿＀-￯\p{IsCJKUnifiedIdeographs}]+", RegexOptions.Compiled);

        /// <summary>
        /// Returns the first non-Feishu match. A URL followed directly by Chinese text ends at the
        /// first CJK or full-width character.
        /// </summary>
        public static string? DetectGenericWebUrl(string text)
        {
            foreach (Match m in GenericWebUrlRegex.Matches(text))
            {
                if (m.Value.Contains("feishu.cn", StringComparison.OrdinalIgnoreCase)) continue;
                string trimmed = m.Value.Trim('。', '，', ',', '.', ';', '；', ')', '）', '】');
                if (trimmed.Length > 0) return trimmed;
            }
            return null;
        }

        // 博客 / 网页链接注入（自媒体发 PPT 的一手素材通道）：抓取文章原文增强首条消息。
        private async Task FetchAndInjectWebAsync(string webUrl, string userText)
        {
            // Chatting is set before the network call, so IsBusy blocks input during the fetch as
            // well as during the reply.
            Phase = PptPhase.Chatting;

            var progress = new PptChatMessage
            {
                IsUser = false,
                IsSystem = true,
                Text = "🔗 检测到网页链接，正在读取内容...",
            };
            Messages.Add(progress);

            WebDocResult? doc = null;
            // A fetch exception is logged and then handled like an empty result.
            try { doc = await _sls.FetchWebContentAsync(webUrl); }
            catch (Exception ex) { Logger.Warn("[PptPlan] FetchWebContent failed: " + ex.Message); }

            // An empty or failed fetch does not block the user: their message stays, and the chat
            // can continue as plain text.
            if (doc == null || doc.Content.Length == 0)
            {
                // 抓不到不阻断：退回纯文本确认流程
                OnUi(() =>
                {
                    progress.Text = "❌ 这个链接暂时读不了，你可以把要点贴进来，或描述 PPT 的主题和需求。";
                    Phase = PptPhase.Planning;
                });
                return;
            }

            // OnUi runs synchronously, either inline or through Invoke, so enriched is already
            // filled in when the await below uses it.
            string enriched = "";
            OnUi(() =>
            {
                progress.Text = $"✅ 已读取《{doc.Title}》，共 {doc.CharCount} 字。正在理解内容...";
                SessionTitle = string.IsNullOrEmpty(doc.Title) ? null : "《" + doc.Title + "》PPT";
                // Runs before enriched is assigned; the persisted records hold the user's typed
                // text, and the title now comes from the page.
                PersistPlanning();
                enriched = userText + "\n\n---\n【网页原文（请基于此内容制作 PPT）】\n" + doc.Content;
                _enrichedFirstUserMessage = enriched;   // 持久化：续聊重建会话时还原文档
            });
            // The enriched text becomes the last user entry sent to the model, and the extra
            // system hint steers the first reply.
            await ChatAboutRequirementsAsync(enriched,
                "用户提供了网页《" + doc.Title + "》作为 PPT 内容来源。请先用 1-2 句话确认你理解了页面主题，"
                + "再提一个最关键的问题（如受众、场景或页数），不要一次列出所有问题。");
        }

        /// <summary>
        /// Follows the same progress-bubble, fetch, enrich and chat sequence as
        /// FetchAndInjectWebAsync, but for Feishu documents.
        /// </summary>
        private async Task FetchAndInjectDocAsync(string docUrl, string userText)
        {
            Phase = PptPhase.Chatting;

            var progress = new PptChatMessage
            {
                IsUser = false,
                IsSystem = true,
                Text = "📄 检测到飞书云文档，正在读取内容...",
            };
            Messages.Add(progress);

            // This fetch is not wrapped in try/catch as the web fetch is; a null result or empty
            // content takes the fallback below.
            var doc = await _sls.FetchFeishuDocContentAsync(docUrl);

            if (doc == null || doc.Content.Length == 0)
            {
                OnUi(() =>
                {
                    progress.Text = "❌ 文档读取失败。你可以直接粘贴文档内容，或描述 PPT 的主题和需求。";
                    Phase = PptPhase.Planning;
                });
                return;
            }

            string enriched = "";
            OnUi(() =>
            {
                progress.Text = $"✅ 已读取《{doc.Title}》，共 {doc.CharCount} 字。正在理解内容...";
                SessionTitle = string.IsNullOrEmpty(doc.Title) ? null : "《" + doc.Title + "》PPT";
                PersistPlanning();  // 立即落盘，编辑器可读到连接信息
                enriched = userText + "\n\n---\n【文档原文（请基于此内容制作 PPT）】\n" + doc.Content;
                _enrichedFirstUserMessage = enriched;   // 持久化：续聊重建时还原文档
            });
            await ChatAboutRequirementsAsync(enriched,
                "用户提供了飞书文档《" + doc.Title + "》作为 PPT 内容来源。请先用 1-2 句话确认你理解了文档主题，再提一个最关键的问题（如受众、场景或页数），不要一次列出所有问题。");
        }

        // ── Planning 对话记忆化（参考 PlanExecuteService.PersistPlanning）──────────

        private void PersistPlanning()
        {
            // Title priority is SessionTitle first, then the first line of the first user message,
            // then "未命名 PPT", cut to 30 characters.
            if (Messages.Count == 0) return;
            string? title = SessionTitle;
            if (title == null)
            {
                var firstUser = Messages.FirstOrDefault(m => m.IsUser)?.Text.Trim();
                title = firstUser?.Split('\n').FirstOrDefault()?.Trim();
            }
            if (string.IsNullOrWhiteSpace(title)) title = "未命名 PPT";
            if (title.Length > 30) title = title[..30];

            // Only system and empty bubbles are dropped, so ❌ failure bubbles are saved too. Each
            // saved text is capped at 2000 characters.
            var records = Messages
                .Where(m => !m.IsSystem && m.Text.Length > 0)
                .Select(m => new PPTMessageRecord(
                    m.IsUser ? "user" : "assistant",
                    m.Text.Length > 2000 ? m.Text[..2000] : m.Text))
                .ToList();

            // Saves under CurrentSessionId, so repeated calls in one session update the same plan.
            _store.UpsertPlan(CurrentSessionId, title, records);
        }

        // 配额耗尽类错误替换成友好提示
        public static string FriendlyError(string raw)
        {
            // Matches the Chinese quota message or "quota_exceeded" in any letter case; any other
            // text is returned unchanged.
            if (raw.Contains("配额已用完")
                || raw.IndexOf("quota_exceeded", StringComparison.OrdinalIgnoreCase) >= 0)
                return "今日 AI Token 配额已用完，PPT 生成需要消耗 Token，请明日再试（PPT 剩余次数不受影响）";
            return raw;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
