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
        /// <summary>详情页生成宽度（PRODUCT_DETAIL_PAGE §3.2）：默认 750，可选 850/1080/1200/1500/1920/2160。
        /// 仅生图模型（qwen-vl-max / qwen3.6-max-preview）使用，禁止作用于电商视觉模型（会导致原图拉伸）。</summary>
        private int _detailWidth = 750;
        /// <summary>当前图1产品的 productInfo（POST /api/ai/detail-plan 返回），用于构造 backgroundInfo（§3.4#2）。</summary>
        private Dictionary<string, object>? _detailProductInfo;

        /// <summary>
        /// One service instance per control, shared by every request this page makes.
        /// </summary>
        private readonly DesignService _design = new();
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
        private const int VmMaxGarments = 15; // 虚拟试衣外部参考图片上限（PRD R01）

        /// <summary>风格迁移 display group：参考风格图 Panel（共用构建，显隐编排见 pages.md）。</summary>
        private bool _showsStyleCategory;
        private static readonly string[] _styleCategoryOptions = { "通用", "首饰", "杯子", "包" };
        private static readonly string[] _accessoryCategoryOptions = { "项链", "戒指", "耳饰", "手链" };
        /// <summary>
        /// Matches the four entries in _accessoryCategoryOptions, one image per accessory category.
        /// </summary>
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

        // inpainting · B 手绘蒙版（P3.5）：画笔 vs 橡皮 / 是否正在执行 Redo / 当前底图宽高比（图_writes / m_floatings 假蒙版）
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

        /// <summary>
        /// One client shared by every instance of this control, so sockets are reused instead of
        /// opening a new HttpClient per request. The 120-second timeout applies to every call made
        /// through it, so a slow generation or upload longer than that fails with a cancellation
        /// rather than hanging.
        /// </summary>
        private static readonly System.Net.Http.HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(120) };

        // ── @图N 词库 ──
        // 词库抽屉预设：按「生图能力 category」绑定。图1-6 为通用槽位位置（@图1=参考图1 … @图6=参考图6），
        // 仅图像编辑模型支持「按位置」反推图片；生图 / 线上 / 其他能力只用 example（填入提示词时 @图N→自然语言）。
        private static readonly Dictionary<string, Dictionary<string, string[]>> _lexiconPresetsByCapability =
            new(StringComparer.Ordinal)
            {
                // ── 图像编辑：按位置（@图1=参考图N）──
                ["image_edit"] = new()
                {
                    ["动作姿势"] = new[] { "穿@图4和@图5相同风格、颜色、款式的连衣裙，然后带上这个@图1项链，脚上搭配@图2口红色高跟鞋", "图一主体穿着图二衣服" },
                    ["背景场景"] = new[] { "图三人物手持图一衣服，放在图二店铺的展示柜里，给出店铺中的图片，图片中是摆在柜子上的一排在展示柜子上的衣服" },
                    ["风格艺术"] = new[] { "图片中人物换成日系动漫风格", "短发换成齐刘海长发" },
                },
                // ── 线上风格复刻：按位置（@图1..@图6=6 张风格参考图，其余同图像编辑）──
                ["style_transfer"] = new()
                {
                    ["动作姿势"] = new[] { "穿@图4和@图5相同风格、颜色、款式的连衣裙，然后带上这个@图1项链，脚上搭配@图2口红色高跟鞋", "图一主体穿着图二衣服" },
                    ["背景场景"] = new[] { "图三人物手持图一衣服，放在图二店铺的展示柜里，给出店铺中的图片，图片中是摆在柜子上的一排在展示柜子上的衣服" },
                    ["风格艺术"] = new[] { "图片中人物换成日系动漫风格", "短发换成齐刘海长发" },
                },
                ["multiangle_pan"] = new()
                {
                    ["动作姿势"] = new[] { "图一主体穿着图二衣服" },
                    ["背景场景"] = new[] { "图三人物手持图一衣服，放在图二店铺的展示柜里，给出店铺中的图片，图片中是摆在柜子上的一排在展示柜子上的衣服" },
                    ["风格艺术"] = new[] { "图片中人物换成日系动漫风格", "短发换成齐刘海长发" },
                },
                // ── 电商与视觉生成：示例词条各一条 ──
                ["color_change"] = new()
                {
                    ["动作姿势"] = new[] { "模特脱下商品外套置于背景左侧的白色置物架上，模特穿上图二中模特的长袖衬衫" },
                    ["背景场景"] = new[] { "将商品放置于为图二的产品广告中，仿照图二的效果图，产品的大小参照图二产品的比例来定" },
                    ["风格艺术"] = new[] { "将图一中的产品的颜色变为图二中的产品颜色" },
                },
                ["outfit_default"] = new()
                {
                    ["动作姿势"] = new[] { "模特脱下商品外套置于背景左侧的白色置物架上，模特穿上图二中模特的长袖衬衫" },
                    ["背景场景"] = new[] { "将商品放置于为图二的产品广告中，仿照图二的效果图，产品的大小参照图二产品的比例来定" },
                    ["风格艺术"] = new[] { "将图一中的产品的颜色变为图二中的产品颜色" },
                },
                ["outfit_anyone"] = new()
                {
                    ["动作姿势"] = new[] { "模特脱下商品外套置于背景左侧的白色置物架上，模特穿上图二中模特的长袖衬衫" },
                    ["背景场景"] = new[] { "将商品放置于为图二的产品广告中，仿照图二的效果图，产品的大小参照图二产品的比例来定" },
                    ["风格艺术"] = new[] { "将图一中的产品的颜色变为图二中的产品颜色" },
                },
                ["scene_transfer"] = new()
                {
                    ["动作姿势"] = new[] { "模特脱下商品外套置于背景左侧的白色置物架上，模特穿上图二中模特的长袖衬衫" },
                    ["背景场景"] = new[] { "将商品放置于为图二的产品广告中，仿照图二的效果图，产品的大小参照图二产品的比例来定" },
                    ["风格艺术"] = new[] { "将图一中的产品的颜色变为图二中的产品颜色" },
                },
                ["super_resolution"] = new()
                {
                    ["动作姿势"] = new[] { "模特脱下商品外套置于背景左侧的白色置物架上，模特穿上图二中模特的长袖衬衫" },
                    ["背景场景"] = new[] { "将商品放置于为图二的产品广告中，仿照图二的效果图，产品的大小参照图二产品的比例来定" },
                    ["风格艺术"] = new[] { "将图一中的产品的颜色变为图二中的产品颜色" },
                },
                // ── 视频（i2v / r2v ：按位置，@图N=图生视频首/尾帧、参考生视频输出视频）──
                ["video_i2v"] = new()
                {
                    ["动作姿势"] = new[] { "图中女孩身穿图片消失连衣裙跳舞，周围是热闹街道" },
                    ["背景场景"] = new[] { "参考图1的动作" },
                },
                ["video_r2v"] = new()
                {
                    ["动作姿势"] = new[] { "参考图中的主体，站在少女的身边", "提取图1衣服的材质和颜色，给图2的模特换上", "提取图2衣服的材质和颜色，给图3的模特换上" },
                    ["转场"] = new[] {
                        "@Image1 然后 @Image2 然后 @Image3",
                        "@Image1 缓慢变换至 @Image2 并转变为 @Image3",
                        "@Image1 的衣饰材质细节平滑过渡到 @Image2，然后再次变化到 @Image3",
                        "产品从 @Image1 转换为 @Image2 转换为 @Image3",
                        "@Image1, transitions to @Image2 then to @Image3 と、静かに切り替わる" },
                    ["管理指令"] = new[] { "视频中第9秒，暂停3秒" },
                },
            };

        // VmLexiconPopup hover 桥当前编辑的类别（一次只编辑一个类别）
        private string? _vmLexiconEditingCategory;

        // ── 智能视频 OSS 上传（复刻得到的原视频 / 自定义视频出图素材 / 定制最后一帧参考图）──
        // 模式（对应 PRD F-01/F-04/F-05 的 OSS 上传）：输出本地视频文件 → 先上传 OSS 拿 URL 才可生成；
        // 定制数字人 → 最后一帧参考图上传 OSS 拿 URL 再进接口（MD §8.2）；
        // 复刻得到的原视频可在 OSS 直接拿 URL，接口优先用 OSS URL（MD §8.1）。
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
        /// <summary>字幕分段联动定时器（visual-chain.md）。</summary>
        private System.Windows.Threading.DispatcherTimer? _subtitleTimer;
        /// <summary>播放条进度拖拽中：暂停联动定时器。</summary>
        private bool _audioSeekDragging;
        /// <summary>历史播放按钮路径播放状态。</summary>
        private bool _audioIsPlaying;
        // ── 上下文 Toast 队列（Phase G，visual-chain.md）──
        private System.Windows.Threading.DispatcherTimer? _toastTimer;
        /// <summary>
        /// Separate from _toastTimer so a feed toast and a contextual toast can time out
        /// independently.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _feedToastTimer;
        private bool _feedDragActive;

        // ── inpainting · A 工具栏选项（item-data.m_inpaintingTool）──
        private int _countIndex;                 // 0=单张（生成张数，2026-08-29 重命名 InpaintingTool→CountTool）
        /// <summary>
        /// _countIndex indexes this array (0 = single, 1 = 3x3, 2 = 4x4), so reordering entries
        /// changes which count an index selects.
        /// </summary>
        private static readonly string[] _countOptions = { "单张", "3x3", "4x4" };
        /// <summary>
        /// Indexes _extractionModeOptions; keep both in the same order.
        /// </summary>
        private int _extractionModeIndex;        // 0=直接分割 1=组件分割
        private static readonly string[] _extractionModeOptions = { "直接分割", "组件分割" };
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

        // 色彩变换预设（PRODUCT_DETAIL_PAGE.md §3.4 #6）。色彩 hex 按行业可由配置接口覆盖。
        private static readonly string[] DefaultColorSwatches = { "#E8763B", "#D4A08A", "#8B5A3C", "#8A9B7A", "#98A8C4", "#2E8B8B", "#7B68EE", "#C97B9D", "#B8864A", "#C47A3A", "#5C7A3C", "#6B9E8A" };

        /// <summary>优化提示词进行中（防重入 + 按钮 Loading）。</summary>
        private bool _isOptimizingPrompt;
        /// <summary>
        /// Holds the category and name awaiting delete confirmation; null means no delete is
        /// pending, so a second click can be matched against it.
        /// </summary>
        private (string Category, string Name)? _vmLexiconPendingDelete;
        /// <summary>
        /// Pairs of code and display label. The code is the value sent, the label is only shown, so
        /// renaming a label does not change the stored value.
        /// </summary>
        private static readonly (string, string)[] _ccRegionAsian =
        {
            ("EA_CN", "东亚·中国"),
            ("EA_JP", "东亚·日本"),
            ("EA_KR", "东亚·韩国"),
            ("SEA_TH", "东南亚·泰国"),
            ("SEA_VN", "东南亚·越南"),
            ("SEA_MY", "东南亚·马来西亚"),
            ("SEA_ID", "东南亚·印度尼西亚"),
            ("SEA_PH", "东南亚·菲律宾"),
        };
        private static readonly (string, string)[] _ccRegionBlack =
        {
            ("BLACK_WEST", "黑人·欧美黑人"),
            ("BLACK_AFR", "黑人·非洲黑人"),
        };
        private static readonly (string, string)[] _ccRegionWestern =
        {
            ("WEST_NW", "欧美·北欧"),
            ("WEST_WE", "欧美·西欧"),
            ("WEST_EE", "欧美·东欧"),
            ("WEST_MED", "欧美·地中海"),
            ("WEST_AF", "欧美·非洲"),
            ("WEST_CA", "欧美·加勒比"),
            ("WEST_SA", "欧美·南亚·印度"),
            ("WEST_EA", "欧美·东亚·日韩"),
            ("WEST_SEA", "欧美·东南亚·越南"),
            ("WEST_AU", "欧美·澳洲"),
        };
        /// <summary>
        /// Kept apart from _ccRegionWestern even though its code carries the same WEST_ prefix.
        /// </summary>
        private static readonly (string, string)[] _ccRegionOther = { ("WEST_ME", "欧美·中东") };

        // ── 社媒发布：全部10比例，按平台动态展示 ──
        private static readonly (string, string)[] _allRatios = {
            ("1:1","1:1 - 正方"), ("2:1","2:1 - 平台图4:2"), ("2:3","3:2 竖"), ("3:2","3:2 横"), ("3:3","3:3 - 正方"),
            ("2:4","1:2 长图 - 平台图9:18图7:16"), ("3:4","3:4 - 平台图3:5图3:4"),
            ("9:16","9:16 - 竖屏抖音/快手"), ("16:9","16:9 - 平台图顶部"), ("21:9","21:9 - 平台图底图"),
        };

        // 后端可能返回"步骤 1/3：校准本体系数"风格的编号——仅刷新辅助标签，不得进入文案（写回链路）。
        private static readonly System.Text.RegularExpressions.Regex StepPrefixRe =
            new(@"^(?:[:：-]\s*)?(?:步骤\s*\d+(?:\s*/\s*\d+)?|Step\s*\d+(?:\s*/\s*\d+)?)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // ── 推荐直接输入 ──
        private static readonly string[] _poseRecommendations = { "一键脱衣", "改变动作", "改变表情", "衣服上身效果", "移除遮挡", "光影变化" };
        /// <summary>
        /// Quick-fill suggestions for their input boxes. Each entry is inserted as it stands.
        /// </summary>
        private static readonly string[] _colorRecommendations = { "深棕", "可可棕", "奶茶色", "冰川青", "极光绿", "莓果粉", "复古粉" };
        private static readonly string[] _tryonRecommendations = { "优雅知性", "时尚复古", "适合检视版型，简单百搭" };
        private static readonly string[] _inpaintRecommendations = { "换成格子裙", "换成法式长裙，近距离", "前面加条红丝巾" };

        // ── 论文 §3.1.3：实时预估成本（防抖 + 取消） ──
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
        /// Static and read-only, but with no initializer here, so it has to be assigned in a static
        /// constructor before first use.
        /// </summary>
        private static readonly Dictionary<string, string[]> SceneCapabilities;
        /// <summary>
        /// Resize timer that settles feed relayout; _cachedFeedWidth holds the last width laid out,
        /// so a resize that leaves the width unchanged can skip the relayout.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _feedResizeTimer;
        private double _cachedFeedWidth;

        // ── 图片输入预览浮层（方案见 docs/ui/image-input-preview.md §4.3）──
        // 图1/图2 输入卡片：悬停触发区时弹出方便预览小窗（参考 QT 版 ImagePreview 的 mouseEnter/leaveEvent）
        private int _inputPreviewToken;                          // 防异步覆盖：换图后忽略旧的解码结果
        /// <summary>
        /// A local path or an http URL; the prefix decides how the preview is loaded.
        /// </summary>
        private string? _textEditImageUrl;                       // 当前预览对应的 URL（路径=本地，http=网络；标识与输入）
        // 防抖取消（§4.5）：cursor 离开时 cancel；新估算进来时 cancel 前一个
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
        private const int MusicLyricsMax = 3500;    // pages.md §3 用户歌词上限
        private const int MusicCoverLyricsMax = 1000;
        /// <summary>
        /// Reference audio is limited to these two extensions; the comparison against a file's
        /// extension must match this casing.
        /// </summary>
        private static readonly string[] MusicRefAudioExts = { ".mp3", ".wav" };
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes. The long literal keeps the product out of int
        /// arithmetic.
        /// </summary>
        private const long MusicRefAudioMaxBytes = 50L * 1024 * 1024;

        /// <summary>
        /// Maps a group name to the shorter label shown in the jump bar; a group missing from this
        /// map has no short name here.
        /// </summary>
        private static readonly Dictionary<string, string> GroupShortNames = new()
        {
            ["创作"] = "创作",
            ["精修"] = "精修",
            ["视频生成"] = "视频",
            ["运营"] = "运营",
            ["上传原始素材"] = "上传素材",
        };
        /// <summary>
        /// Drag state for the group jump bar: scroll offset and pointer position at drag start,
        /// used to turn pointer movement into a scroll distance.
        /// </summary>
        private bool _groupJumpDragging;
        private Point _groupJumpDragStart;
        private double _groupJumpScrollStart;
    }
}
