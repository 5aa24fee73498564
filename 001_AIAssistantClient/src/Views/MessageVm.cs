/*
 * Wraps one ChatMessage for display and works out most bound properties from the wrapped message
 * each time they are read. MessageVmCollection shows a changed message by building a new instance,
 * passing the old one as previousVm. The constructor does the costly work once. It splits
 * attachments into decoded thumbnails and file chips, reusing the previous instance's lists when
 * the attachment list object is unchanged. It injects table images into the text, and it hides
 * images the body already shows. Only a few flags change later, and those raise PropertyChanged
 * themselves: arrival, jump highlight, regenerate source, speaking state and streaming status.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AIAssistantClient.Helpers;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views;

public class MessageVm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>流式期间刷新耗时与状态行</summary>
    internal void TickStreamingStatus()
    {
        // ElapsedText and the status line depend on the clock and on the stall tracker, not on a
        // stored field. Nothing else raises change notices for them while a reply streams, so the
        // owner has to call this repeatedly.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ElapsedText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoadingStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasLoadingStatus)));
    }

    private bool _justArrived;
    /// <summary>这条消息刚被追加到会话末尾 → 消息项跑一次滑入动画，老消息不跑。
    /// 出厂 false；Add 末尾附加时置 true，随后清回。改属性不替 VM——替换会重掷折叠动画。</summary>
    public bool JustArrived
    {
        get => _justArrived;
        set { if (_justArrived != value) { _justArrived = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JustArrived))); } }
    }

    private bool _jumpHighlighted;
    /// <summary>定位跳转后的高亮状态</summary>
    public bool IsJumpHighlighted
    {
        get => _jumpHighlighted;
        set { if (_jumpHighlighted != value) { _jumpHighlighted = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsJumpHighlighted))); } }
    }

    public string Id { get; }
    /// <summary>模型显示名解析（如「GPT-5.4」）——由界面接线注入；缺省直接显示模型名。</summary>
    public static Func<string, string>? ModelDisplayNameResolver;

    /// <summary>朗读态探头：判断是否正在朗读指定消息。无探头 → 恒 false。</summary>
    internal Func<string, bool>? SpeakingProbe;
    /// <summary>
    /// IsSpeaking asks the probe on every read. The owner must call this when the spoken message
    /// changes, or bindings keep the old value.
    /// </summary>
    internal void NotifySpeakingChanged() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSpeaking)));

    public ChatMessage Message => _msg;
    /// <summary>
    /// Text is the body after table-image injection, while CopySourceText is the untouched message
    /// text. When text blocks exist, injection happens per block, so Text holds the raw message
    /// text.
    /// </summary>
    public string Text => _injectedText;
    /// <summary>复制/快捷回复取源的原始全文。Text 是渲染路径上注入过的文本</summary>
    public string CopySourceText => _msg.Text;
    public bool IsStreaming => _msg.IsStreaming;
    public bool IsNotStreaming => !_msg.IsStreaming;
    public bool IsUser => _msg.Role == MessageRole.User;
    public bool IsAssistant => _msg.Role == MessageRole.Assistant;
    public bool HasImages => ImageItems.Count > 0;
    public bool HasNonImageFiles => NonImageFiles.Count > 0;
    public bool HasText => !string.IsNullOrWhiteSpace(_msg.Text);
    /// <summary>
    /// Only tool-call steps count, so a message with only other step types reports false.
    /// </summary>
    public bool HasThinkingSteps => _msg.ThinkingSteps.Any(s => s.Type == ThinkingStepType.ToolCall);
    public bool HasContentBlocks => _msg.ContentBlocks.Count > 0;
    public bool HasNoContentBlocks => _msg.ContentBlocks.Count == 0;
    public bool ShowFallbackText => HasNoContentBlocks && HasText;
    public bool StartsWithTool =>
        _msg.ContentBlocks.Count > 0 &&
        (_msg.ContentBlocks[0].Type == ContentBlockType.Tool ||
         _msg.ContentBlocks[0].Type == ContentBlockType.Thinking);
    /// <summary>
    /// True while a reply is streaming but neither a block nor any text has arrived yet.
    /// </summary>
    public bool IsThinkingOnly => IsStreaming && _msg.ContentBlocks.Count == 0 && string.IsNullOrEmpty(_msg.Text);
    public bool HasContentBlocksStreaming => HasContentBlocks && IsStreaming;
    public bool HasContentBlocksNotStreaming => HasContentBlocks && IsNotStreaming;

    /// <summary>
    /// Builds new step view models on every read, from what StepSettling.ForDisplay returns for the
    /// current streaming state.
    /// </summary>
    public List<ThinkingStepVm> ThinkingSteps =>
        StepSettling.ForDisplay(_msg.ThinkingSteps, _msg.IsStreaming)
            .Where(s => s.Type == ThinkingStepType.ToolCall)
            .Select(s => new ThinkingStepVm(s, false))
            .ToList();

    private List<ContentBlock> DisplayBlocks => StepSettling.ForDisplay(_msg.ContentBlocks, _msg.IsStreaming);

    public List<ContentBlockVm> ContentBlocks
    {
        get
        {
            var blocks = DisplayBlocks;
            // Only the last block of a streaming message is flagged as live. Text blocks with an
            // entry in _injectedBlockTexts carry that text, and the others pass null. Example:
            // three blocks while streaming give the flags false, false, true.
            return blocks.Select((b, i) =>
                new ContentBlockVm(b, _msg.IsStreaming && i == blocks.Count - 1,
                    _injectedBlockTexts.TryGetValue(i, out var t) ? t : null)).ToList();
        }
    }

    /// <summary>渲染项：相邻的工具步骤合并成组</summary>
    public List<ContentBlockVm> RenderBlocks => ChatActivityGrouping.Group(
        DisplayBlocks, ContentBlocks, _msg.IsStreaming);

    /// <summary>
    /// Empty after streaming ends or once body text is visible. A running tool call wins and shows
    /// its progress text or the tool's running text. Example: blocks [Tool, Text("")] with no
    /// running step give the thinking placeholder, because the last text block is empty.
    /// </summary>
    public string CurrentPhaseText
    {
        get
        {
            if (!_msg.IsStreaming) return "";

            // 优先运行中的工具步骤；否则：末块是非空文本 → 已在出字；无任何块且有正文 → 已在出字
            var step = _msg.ThinkingSteps.LastOrDefault(s =>
                s.Type == ThinkingStepType.ToolCall && s.Status == ThinkingStepStatus.Running);
            if (step != null)
            {
                if (!string.IsNullOrWhiteSpace(step.ProgressText)) return step.ProgressText;
                return ToolDisplayMapping.Display(step.ToolName).RunningText;
            }
            var last = _msg.ContentBlocks.LastOrDefault();
            if (last?.Type == ContentBlockType.Text && !string.IsNullOrEmpty(last.Text))
                return "";
            if (_msg.ContentBlocks.Count == 0 && !string.IsNullOrEmpty(_msg.Text))
                return "";
            return "正在思考…";
        }
    }

    /// <summary>预计耗时文案（秒）</summary>
    private static string FormatEta(int seconds)
    {
        // Worked range: 150 s gives 150/60 = 2 and (150+59)/60 + 1 = 4, so "2~4"; 90 s gives 1 and
        // 3.
        if (seconds < 45) return "预计 半分钟左右";
        if (seconds < 90) return "预计 1 分钟左右";
        return $"预计 {seconds / 60}~{(seconds + 59) / 60 + 1} 分钟";
    }

    /// <summary>加载状态行：阶段停滞时改为耗时提示</summary>
    public string LoadingStatusText
    {
        get
        {
            // An empty phase means no status line at all, even when the tracker would report a
            // stall.
            var phase = CurrentPhaseText;
            if (string.IsNullOrEmpty(phase)) return "";
            // A stalled phase is replaced by a waiting message. The running tool's ETA is used
            // only when it is set and positive.
            if (LoadingPhaseTracker.IsStalled(phase))
            {
                // 有预计耗时就给出具体说明；无才回落通用句
                var step = _msg.ThinkingSteps.LastOrDefault(x =>
                    x.Type == ThinkingStepType.ToolCall && x.Status == ThinkingStepStatus.Running);
                if (step?.EtaSeconds is { } eta and > 0)
                    return $"还在处理，{FormatEta(eta)}";
                return "还在处理，复杂任务可能需要一点时间…";
            }
            return phase;
        }
    }
    public bool HasLoadingStatus => !string.IsNullOrEmpty(LoadingStatusText);

    /// <summary>本次回复已耗时（流式中）；完成后不显示（见 HasCompletedElapsed）。</summary>
    public string ElapsedText
    {
        get
        {
            if (!_msg.IsStreaming) return "";
            // Measured from the message timestamp against local now. The clamp makes a timestamp
            // slightly in the future show "<1s" rather than a negative value.
            return FormatElapsed(Math.Max(0, (DateTime.Now - _msg.Timestamp).TotalSeconds));
        }
    }

    /// <summary>
    /// Finished replies show the stored ElapsedSeconds instead of the live clock; without that
    /// value no badge appears.
    /// </summary>
    public bool HasCompletedElapsed => IsAssistant && IsNotStreaming && _msg.ElapsedSeconds.HasValue;
    /// <summary>中断的完成态——角标换 ⚠</summary>
    public bool IsTerminalFailure => _msg.IsTerminalFailure;
    public string CompletedGlyph => IsTerminalFailure ? "⚠" : "✓";
    /// <summary>完成角标的耗时文本，区分正常完成与中断</summary>
    public string CompletedElapsedText
    {
        get
        {
            if (_msg.ElapsedSeconds is { } sec)
                return IsTerminalFailure
                    ? "未完成 · 已跑 " + FormatElapsed(sec) + "后中断"
                    : "已完成 · 用时 " + FormatElapsed(sec);
            return "";
        }
    }

    /// <summary>回答由哪个模型完成；只显示已知模型。</summary>
    public bool HasModel => IsAssistant && IsNotStreaming && !string.IsNullOrEmpty(_msg.Model);
    /// <summary>
    /// Falls back to the raw model name when no resolver is set or the resolver returns null.
    /// </summary>
    public string ModelAnsweredText =>
        HasModel ? "由 " + (ModelDisplayNameResolver?.Invoke(_msg.Model!) ?? _msg.Model!) + " 回答" : "";

    public int Rating => _msg.Rating;
    public bool CanRate => _msg.CanRate;
    public bool IsSpeaking => SpeakingProbe?.Invoke(_msg.Id) ?? false;

    /// <summary>「重新生成」用的原问句，由 MessageVmCollection 通过 SetRegenerateSource 注入。</summary>
    public string? RegenerateSourceText => _regenSource;
    /// <summary>
    /// Needs a finished assistant reply plus a non-empty source, and MessageVmCollection gives a
    /// source only to its last item.
    /// </summary>
    public bool CanRegenerate => IsAssistant && IsNotStreaming && !string.IsNullOrEmpty(RegenerateSourceText);
    private string? _regenSource;
    internal void SetRegenerateSource(string? text)
    {
        // Skipping equal values matters because the collection resets the source on every message
        // after each change.
        if (_regenSource == text) return;   // 未改变则不通知
        _regenSource = text;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRegenerate)));
    }


    public bool HasNeedsVerification => IsAssistant && IsNotStreaming && (_msg.Meta?.IsNonPreset ?? false);
    /// <summary>
    /// Empty unless the meta marks the result as non-preset. Only the first query provenance is
    /// described, and each of its fields only when set.
    /// </summary>
    public string FreeformTooltip
    {
        get
        {
            var m = _msg.Meta;
            if (m == null || !m.IsNonPreset) return "";
            var lines = new List<string> { "该结果未经数据部门核对，来自 AI 汇算，仅供参考。" };
            var p = m.QueryProvenances.Count > 0 ? m.QueryProvenances[0] : null;
            if (p != null)
            {
                if (!string.IsNullOrEmpty(p.Caption)) lines.Add("口径：" + p.Caption);
                if (!string.IsNullOrEmpty(p.TimeRange)) lines.Add("时间：" + p.TimeRange);
                if (!string.IsNullOrEmpty(p.Filters)) lines.Add("范围：" + p.Filters);
                if (p.PermEnforced) lines.Add("已按你的数据权限过滤");
            }
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Under a minute it rounds, and from 60 seconds on it truncates. Examples: 59.6 gives "60s",
    /// 125.9 gives "2m5s", 120 gives "2m".
    /// </summary>
    internal static string FormatElapsed(double seconds)
    {
        if (seconds < 1) return "<1s";
        if (seconds < 60) return $"{(int)Math.Round(seconds)}s";
        var m = (int)seconds / 60;
        var s = (int)seconds % 60;
        return s == 0 ? $"{m}m" : $"{m}m{s}s";
    }

    public List<MessageImageVm> ImageItems { get; }
    public List<MessageFileChip> NonImageFiles { get; }

    public string TimeStr
    {
        get
        {
            var t = _msg.Timestamp;
            var today = DateTime.Today;
            // Today shows the time only and yesterday gets a prefix. Anything older shows month
            // and day without a year.
            if (t.Date == today) return t.ToString("HH:mm");
            if (t.Date == today.AddDays(-1)) return "昨天 " + t.ToString("HH:mm");
            return t.ToString("M月d日 HH:mm");
        }
    }

    private readonly ChatMessage _msg;
    private readonly List<MessageImageVm> _allImageItems;
    // 文本块下标 → 注入表格图后的文本
    private readonly Dictionary<int, string> _injectedBlockTexts = new();
    private readonly string _injectedText;

    /// <summary>
    /// Passing previousVm lets a replacement instance take over decoded thumbnails and file chips,
    /// so streaming frames do not decode images again.
    /// </summary>
    public MessageVm(ChatMessage msg, MessageVm? previousVm = null)
    {
        _msg = msg;
        Id = msg.Id;

        // 附件列表未变时复用上一版已解码的图片和附件项
        if (previousVm != null && ReferenceEquals(msg.Images, previousVm._msg.Images))
        {
            // Reuse is by list reference, so a new list holding the same attachments is decoded
            // again.
            _allImageItems = previousVm._allImageItems;
            NonImageFiles = previousVm.NonImageFiles;
        }
        else
        {
            // Attachments are split by MIME type; SVG and other non-image types become file chips.
            var imageSources = msg.Images
                .Where(i => IsImageMime(i.MimeType))
                .ToList();

            var fileAttachments = msg.Images
                .Where(i => !IsImageMime(i.MimeType))
                .ToList();

            // 解码缩略图，解码失败的图跳过
            _allImageItems = imageSources
                .Select(img =>
                {
                    // Images the helper cannot decode return null and are left out entirely, not
                    // turned into chips.
                    var src = ImageDecodeHelper.DecodeThumbnail(img.Data, 512);
                    if (src == null) return null;
                    return new MessageImageVm(img, src);
                })
                .Where(vm => vm != null)
                .Select(vm => vm!)
                .ToList();

            NonImageFiles = fileAttachments.Select(f => new MessageFileChip(f)).ToList();
        }

        // imageIndices holds the positions of text blocks, the blocks table images are injected
        // into.
        var imageIndices = new List<int>();
        for (var i = 0; i < msg.ContentBlocks.Count; i++)
            if (msg.ContentBlocks[i].Type == ContentBlockType.Text) imageIndices.Add(i);

        string visibleText;
        // With text blocks, each is injected separately and stored under its block index. The body
        // used for duplicate-image matching joins the results with blank lines. Without blocks,
        // the whole message text is injected and the first result is used.
        if (imageIndices.Count > 0)
        {
            var r = ChatTableImages.Inject(imageIndices.Select(bi => msg.ContentBlocks[bi].Text).ToList(), msg.Images);
            for (var k = 0; k < imageIndices.Count; k++) _injectedBlockTexts[imageIndices[k]] = r.Texts[k];
            _injectedText = msg.Text;
            visibleText = string.Join("\n\n", r.Texts);
        }
        else
        {
            var r = ChatTableImages.Inject(msg.Text, msg.Images);
            _injectedText = r.Texts[0];
            visibleText = _injectedText;
        }
        // ImageItems is filtered against the injected body. _allImageItems keeps every decoded
        // image so the next instance can reuse them.
        ImageItems = DropImagesAlreadyInBody(_allImageItems, msg, visibleText);
    }

    /// <summary>助手回复正文里已引用的网页图不再在底部重复显示：
    /// 按来源 URL 与正文图片 URL 配对，配上的把字节交给正文渲染，配不上的照旧保留。</summary>
    private static List<MessageImageVm> DropImagesAlreadyInBody(List<MessageImageVm> all, ChatMessage msg, string injectedBody)
    {
        // Checks only assistant messages that have at least one image with a source URL; anything
        // else returns the list unchanged.
        if (msg.Role != MessageRole.Assistant || all.Count == 0 || all.All(v => string.IsNullOrEmpty(v.SourceUrl)))
            return all;
        var bodyUrls = MarkdownHelper.ExtractImageUrls(injectedBody);
        if (bodyUrls.Count == 0) return all;
        // Body URLs are normalized and keyed case-insensitively, and within each group the first
        // body URL receives the bytes. Example: "a.png?x=1" in the body matches a source of
        // "a.png#top".
        var bodyByUrl = bodyUrls.GroupBy(NormalizeImageUrl, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var kept = new List<MessageImageVm>(all.Count);
        foreach (var vm in all)
        {
            // Matched images leave the bottom strip, and their bytes are seeded under the body URL
            // for the body to render.
            if (!string.IsNullOrEmpty(vm.SourceUrl) && bodyByUrl.TryGetValue(NormalizeImageUrl(vm.SourceUrl), out var localPath))
                MarkdownHelper.SeedImageBytes(localPath, vm.Data);   // 正文图直接复用已有字节
            else kept.Add(vm);
        }
        return kept;
    }

    /// <summary>只按 scheme/host/path 配对，丢掉查询串和片段</summary>
    private static string NormalizeImageUrl(string url)
    {
        // Absolute URLs keep scheme, authority and path. Anything else is cut at the first '?' or
        // '#'.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u))
            return u.GetLeftPart(UriPartial.Path);
        var cut = url.IndexOfAny(new[] { '?', '#' });
        return cut < 0 ? url : url[..cut];
    }

    // SVG 没有 WPF 解码器，按附件处理
    internal static bool IsImageMime(string mime) =>
        mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) &&
        mime != "image/svg+xml" && mime != "image/svg" && mime != "image/svgz";
}
