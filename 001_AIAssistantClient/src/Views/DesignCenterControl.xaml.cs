using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AIAssistantClient.Models;
using AIAssistantClient.Services;

namespace AIAssistantClient.Views
{
    /// <summary>
    /// 设计中心页面 —— 三栏：左侧能力列表 / 右侧操作面板 / 结果 + 历史。
    /// </summary>
    public partial class DesignCenterControl : UserControl
    {
        // ── Win32 interop（详情页模块图全局跟随鼠标 tooltip）──────────────────────
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>当前选中能力是否为详情页生成（决定右侧控件面板的渲染方式）。</summary>
        private bool IsProductDetail => _selectedCap?.Id == "product_detail_page";

        /// <summary>行业 tab 切换时缓存详情页配置，避免重复拉取。</summary>
        private JsonElement? _detailConfig;
        /// <summary>
        /// Guards against starting a second detail-config fetch while one is still in flight;
        /// _detailConfig stays null until the first fetch lands.
        /// </summary>
        private bool _detailConfigLoading;
        /// <summary>详情页生成宽度：默认 750，可选 850/1080/1200/1500/1920/2160。
        /// 仅生图模型（qwen-vl-max / qwen3.6-max-preview）使用，禁止作用于电商视觉模型（会导致原图拉伸）。</summary>
        private int _detailWidth = 750;
        /// <summary>当前图1产品的 productInfo（POST /api/ai/detail-plan 返回），用于构造 backgroundInfo。</summary>
        private Dictionary<string, object>? _detailProductInfo;

        /// <summary>
        /// The app's one DesignService (made in App), shared with the other views that open design tasks.
        /// </summary>
        private readonly DesignService _design;
        /// <summary>
        /// Null until a capability is picked, and IsProductDetail is false while it is null.
        /// </summary>
        private DesignCapability? _selectedCap;
        /// <summary>
        /// JPEG bytes of the current inputs; null means that slot is empty.
        /// </summary>
        private byte[]? _image1Jpeg;
        private byte[]? _image2Jpeg;
        private byte[]? _referenceImageJpeg;
        private byte[]? _inpaintRefJpeg;
        /// <summary>
        /// The previous character spec is reused for same-style outfit changes, so it must survive
        /// a fresh prompt; null means there is nothing to reuse.
        /// </summary>
        private Dictionary<string, object?>? _lastCharacterSpec; // 上次生成的角色设定（用于同款换装）
        /// <summary>
        /// Set only when the advanced fields actually received input, so opening and closing the
        /// panel alone does not count as a change.
        /// </summary>
        private bool _ccAdvancedUsed;                            // [角色定制] 高级调整是否真的被输入过（防"打开再关=有效"）

        /// <summary>智能视频（视频复刻）参考图上限：9 张图（同款换装场景）。</summary>
        private const int VideoMaxRefImages = 9;
        /// <summary>
        /// Upper bound on external garment images for virtual try-on; more are rejected rather than
        /// sent.
        /// </summary>
        private const int VmMaxGarments = 15; // 虚拟试衣外部参考图片上限

        /// <summary>风格迁移 display group：参考风格图 Panel（共用构建）。</summary>
        private bool _showsStyleCategory;
        private const int AccessoryMax = 4;
        /// <summary>
        /// Fifteen source images in total: one subject plus fourteen outfit images.
        /// </summary>
        private const int SourceMax = 15; // 原图最大数（1 主体 + 14 换装）
        private bool _tryonAccessoryMode;

        // ── 输出图/视频右键菜单 ──
        private string? _lastOutputUrl;

        // ── 历史区 tab ──
        private enum HistoryFilterKind { All, Image, Video, Music, Audio }
        /// <summary>
        /// The main history list and the full-history view keep separate filters, so changing one
        /// leaves the other as it is.
        /// </summary>
        private HistoryFilterKind _historyFilter = HistoryFilterKind.All;

        // inpainting · B 手绘蒙版：画笔 vs 橡皮 / 是否正在执行 Redo / 当前底图宽高比（图_writes / m_floatings 假蒙版）
        private bool _maskIsEraser;
        /// <summary>
        /// Set while a redo replays strokes, so the replay does not clear the redo stack the way a
        /// fresh stroke would.
        /// </summary>
        private bool _maskSuppressRedoReset;
        /// <summary>
        /// Aspect ratio and pixel size of the current base image. Mask strokes are scaled to these,
        /// so they must be refreshed whenever the base image changes.
        /// </summary>
        private double _maskImageAspect;
        private int _maskImagePixelWidth;
        private int _maskImagePixelHeight;

        // VmLexiconPopup hover 桥当前编辑的类别（一次只编辑一个类别）
        private string? _vmLexiconEditingCategory;

        // ── 智能视频 OSS 上传（复刻得到的原视频 / 自定义视频出图素材 / 定制最后一帧参考图）──
        // 模式：输出本地视频文件 → 先上传 OSS 拿 URL 才可生成；
        // 定制数字人 → 最后一帧参考图上传 OSS 拿 URL 再进接口；
        // 复刻得到的原视频可在 OSS 直接拿 URL，接口优先用 OSS URL。
        private string? _videoOSSUrl;            // 复刻视频或 OSS/文件上传视频的 OSS URL
        /// <summary>
        /// Each URL stays null until its upload succeeds. The matching _isUploading flag covers the
        /// time in between, so generation can wait for an upload still in progress.
        /// </summary>
        private string? _audioOSSUrl;            // 定制声音：Step1 上传用音频的 OSS URL
        private string? _customLastFrameOSSUrl;  // 定制数字人：最后一帧参考图的 OSS URL
        /// <summary>
        /// True as soon as a local file is picked, even if its upload later fails, so the selection
        /// stays visible while _customLastFrameOSSUrl may still be null.
        /// </summary>
        private bool _customLastFrameSelected;   // 是否选定了本地文件（即使上传失败也显示）
        private bool _isUploadingVideo;
        private bool _isUploadingAudio;
        private enum AudioInputKind { Voice, RefAudio, RefImage }
        private AudioInputKind _audioInputMode = AudioInputKind.Voice;
        private string? _audioRefImageUrl;       // 形象定制：参考图本地路径（任务开始时上传）
        private bool _isUploadingAudioRef;
        /// <summary>
        /// At most three reference items in audio mode.
        /// </summary>
        private const int AudioMaxRefs = 3;
        /// <summary>字幕分段联动定时器。</summary>
        private System.Windows.Threading.DispatcherTimer? _subtitleTimer;
        /// <summary>播放条进度拖拽中：暂停联动定时器。</summary>
        private bool _audioSeekDragging;
        /// <summary>历史播放按钮路径播放状态。</summary>
        private bool _audioIsPlaying;
        // ── 上下文 Toast 队列 ──
        private System.Windows.Threading.DispatcherTimer? _toastTimer;
        /// <summary>
        /// Separate from _toastTimer so a feed toast and a contextual toast can time out
        /// independently.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _feedToastTimer;
        private bool _feedDragActive;

        // ── inpainting · A 工具栏选项（item-data.m_inpaintingTool）──
        private int _countIndex;                 // 0=1张（生成张数，2026-08-29 重命名 InpaintingTool→CountTool）
        /// <summary>
        /// Indexes _extractionModeOptions; keep both in the same order.
        /// </summary>
        private int _extractionModeIndex;        // 0=图案 1=印花
        /// <summary>
        /// Thumb borders and their transforms for the sliding segment selectors. They are null
        /// until the panel is built, so callers must check them first.
        /// </summary>
        private Border? _extractionModeThumb;
        private TranslateTransform? _extractionModeThumbTransform;
        private Border? _countThumb;
        private TranslateTransform? _countThumbTransform;
        private TextBlock? _eitherOrTip;
        /// <summary>
        /// Start point and tracking flag for a drag gesture. Movement is measured from _dragStart
        /// only while _dragTracking is set.
        /// </summary>
        private Point _dragStart;
        private bool _dragTracking;

        /// <summary>优化提示词进行中（防重入 + 按钮 Loading）。</summary>
        private bool _isOptimizingPrompt;
        /// <summary>
        /// Holds the category and name awaiting delete confirmation; null means no delete is
        /// pending, so a second click can be matched against it.
        /// </summary>
        private (string Category, string Name)? _vmLexiconPendingDelete;

        // ── 实时预估成本（防抖 + 取消） ──
        private CancellationTokenSource? _estimateCts;

        /// <summary>
        /// Set while category controls are updated from code, so their change handlers do not treat
        /// the sync as a user edit and write back.
        /// </summary>
        private bool _accessoryCategorySyncing;
        /// <summary>
        /// Makes sure the person-in-image alert is shown only once, not on every change.
        /// </summary>
        private bool _lastDecomposePersonAlertShown;
        /// <summary>
        /// Stops the feed from being fetched automatically more than once; later loads must be
        /// asked for.
        /// </summary>
        private bool _feedAutoFetched;
        private bool _feedFavoriteOnly;
        private bool _feedTeamSpace;
        private string? _feedTimeKey;
        private List<TeamProject> _teamProjects = new();
        private bool _teamSpaceLoading;
        private string? _teamSpaceError;
        /// <summary>
        /// Incremented per team-space load; a response carrying an older id is ignored, so a slow
        /// earlier request cannot overwrite the list from a later one.
        /// </summary>
        private int _teamSpaceRequestId;
        private bool _teamCanvasOpen;
        private CanvasDetailControl? _teamCanvas;
        private const int TeamPreviewLimit = 8;
        /// <summary>
        /// Resize timer that settles feed relayout; _cachedFeedWidth holds the last width laid out,
        /// so a resize that leaves the width unchanged can skip the relayout.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _feedResizeTimer;
        private double _cachedFeedWidth;

        // ── 图片输入预览浮层 ──
        // 图1/图2 输入卡片：悬停触发区时弹出方便预览小窗（参考 QT 版 ImagePreview 的 mouseEnter/leaveEvent）
        private int _inputPreviewToken;                          // 防异步覆盖：换图后忽略旧的解码结果
        /// <summary>
        /// A local path or an http URL; the prefix decides how the preview is loaded.
        /// </summary>
        private string? _textEditImageUrl;                       // 当前预览对应的 URL（路径=本地，http=网络；标识与输入）
        // 防抖取消：cursor 离开时 cancel；新估算进来时 cancel 前一个
        private CancellationTokenSource? _textEditEstimateCts;

        /// <summary>
        /// Same guard for the output image: a result whose captured token is stale is discarded
        /// instead of overwriting a newer output.
        /// </summary>
        private int _outputImageToken;

        /// <summary>
        /// The highlighted history card. It is replaced, not added to, so at most one card shows as
        /// selected at a time.
        /// </summary>
        private Border? _selectedHistoryCard;
        private HistoryFilterKind _fullHistoryFilter = HistoryFilterKind.All;

        /// <summary>
        /// Character caps for music input: 2000 for the prompt, 300 for the cover prompt, 3500 for
        /// lyrics and 1000 for cover lyrics.
        /// </summary>
        private const int MusicPromptMax = 2000;
        private const int MusicCoverPromptMax = 300;
        private const int MusicLyricsMax = 3500;    // 用户歌词上限
        private const int MusicCoverLyricsMax = 1000;
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes. The long literal keeps the product out of int
        /// arithmetic.
        /// </summary>
        private const long MusicRefAudioMaxBytes = 50L * 1024 * 1024;

        /// <summary>
        /// Drag state for the group jump bar: scroll offset and pointer position at drag start,
        /// used to turn pointer movement into a scroll distance.
        /// </summary>
        private bool _groupJumpDragging;
        private Point _groupJumpDragStart;
        private double _groupJumpScrollStart;
    }
}
