/*
 * Holds a catalogue of design tools, each a record of Id, display name, group, the inputs it needs
 * (two image slots, prompt, video, audio) and beta, coming-soon and 4K flags. Static All is the
 * shared list that Grouped and Merge read; Merge builds new records with `with` and leaves All
 * unchanged. Merge lays a remote name, group, enabled state and 4K flag over a known entry, and
 * such results can be passed to GroupedFrom, which buckets them by group and sorts the buckets
 * into a set order. Instance properties derive accent colour and media category from GroupName,
 * and placeholder, glyph and SVG name from Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIAssistantClient.Models;

/// <summary>
/// 单个设计能力的定义。
/// </summary>
public record DesignCapability(
    string Id,
    string Name,
    string GroupName,
    bool NeedsImage1,
    bool NeedsImage2,
    bool NeedsPrompt,
    bool NeedsVideo = false,   // 是否需要视频上传
    bool NeedsAudio = false,   // 是否需要音频上传
    bool IsComingSoon = false, // 尚未对用户开放；Merge() 由 enabled 取反注入
    bool IsBeta = false,       // 客户端内置标记（Merge 会保留这里的值）
    bool Supports4K = false)   // 是否支持 4K 输出；Merge() 由远端 supports4K 字段注入
{
    /// <summary>
    /// 内置能力列表，也是 Merge 查找已知能力的依据。
    /// </summary>
    public static readonly IReadOnlyList<DesignCapability> All = new List<DesignCapability>
    {
        // ══ 1. 企划设计 ══
        new("virtual_tryon",        "换装",     "企划设计", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("change_pose",          "姿势拓展",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false),
        new("color_change",         "服装换色",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("garment_extraction",   "服装提取",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("studio_photography",   "多视角",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false),
        new("visual_merchandising", "空间陈列",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("fashion_sketch",       "线稿生成",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("sketch_to_garment",    "线稿成款",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("local_restyle",        "局部改款",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("ip_image_generation",  "IP图生成",  "企划设计", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("fashion_with_fabric",  "款式图×面料", "企划设计", NeedsImage1: true, NeedsImage2: true,  NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("fashion_with_print",   "款式图×印花", "企划设计", NeedsImage1: true, NeedsImage2: true,  NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("change_pattern",       "换花型",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("material_transfer",    "材质转换",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("pattern_extraction",   "图案提取",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("accessory_design",     "辅料设计",  "企划设计", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("four_way_repeat",      "无缝平铺",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("face_swap",            "换人",    "企划设计", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("character_customization", "人物定制", "企划设计", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("style_extension",      "款式延展",  "企划设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),

        // ══ 2. 商品图生产 ══
        new("listing_images",            "商品套图",   "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("change_background",         "背景更换",   "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false),
        new("white_background",          "白底图生成", "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("product_retouch",           "商品精修",   "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("multi_angle_views",         "多机位视角", "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false),
        new("product_color_resize",      "产品换色改尺寸", "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("product_replace",           "商品替换",   "商品图生产", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("a_plus_page",               "A+详情页",   "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("product_detail_page",       "商品详情页", "商品图生产", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),

        // ══ 3. 营销设计 ══
        new("text_to_image",        "文案生图", "营销设计", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("poster_design",        "海报",     "营销设计", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("xiaohongshu_set", "社交媒体套图", "营销设计", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("activity_banner",      "活动设计图", "营销设计", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("image_text_edit",      "图片改字", "营销设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("sketch_to_image",      "线稿生图", "营销设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("style_fusion",         "风格融合", "营销设计", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true, NeedsVideo: false, NeedsAudio: false, IsBeta: true),

        // ══ 4. 通用工具 ══
        new("background_removal",   "AI抠图",      "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false),
        new("ai_eraser",            "AI消除",      "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false),
        new("image_enhance",        "AI变清晰",    "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false),
        new("image_superres",       "超清放大",    "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: false),
        new("image_outpainting",    "AI扩图",      "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false),
        new("smart_resize",         "无损改尺寸",  "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false),
        new("image_inpaint",        "局部重绘",    "通用工具", NeedsImage1: true, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false),

        // ══ 5. 视频生成 ══
        new("video_from_image",    "视频生成",   "视频生成", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: true,  IsBeta: true),
        new("video_decompose",     "分解动画",   "视频生成", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, IsBeta: true),
        new("video_product_closeup","产品特写",  "视频生成", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  IsBeta: true),
        new("video_360",           "360°展示",   "视频生成", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: false, IsBeta: true),
        new("video_from_video",    "视频参考生成",  "视频生成", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true, IsBeta: true),
        new("video_ad",            "创意广告",    "视频生成", NeedsImage1: true,  NeedsImage2: true,  NeedsPrompt: true,  NeedsVideo: true,  NeedsAudio: true, IsBeta: true),
        new("video_remake",        "主体替换",    "视频生成", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true, IsBeta: true),
        new("video_edit_object",   "对象增删改",  "视频生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true, IsBeta: true),
        new("video_edit_repaint",  "局部重绘",    "视频生成", NeedsImage1: true,  NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true, IsBeta: true),
        new("video_extend",        "视频延长",    "视频生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true,  NeedsAudio: true, IsBeta: true),
        new("video_prequel",       "前序生成",    "视频生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true, IsBeta: true),
        new("video_complete",      "轨道补全",    "视频生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: true, IsBeta: true),

        // ══ 6. 音频生成 ══
        new("music_from_text",     "文字生成音乐", "音乐生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
        new("music_cover",         "参考翻唱",     "音乐生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: false, NeedsVideo: false, NeedsAudio: true, IsBeta: true),
        new("audio_generation",    "音频生成",     "音频生成", NeedsImage1: false, NeedsImage2: false, NeedsPrompt: true,  NeedsVideo: false, NeedsAudio: false, IsBeta: true),
    };

    /// <summary>
    /// 支持的设计面板 Id 列表；SupportedDesignPanelsHeader 以逗号连接后输出。
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedDesignPanels = new[]
    {
        "product_detail_page",
    };

    /// <summary>
    /// Recomputed on each access by joining the list with bare commas and no spaces. With the
    /// single entry above, the result is just "product_detail_page". Adding "a_plus_page" after it
    /// would give "product_detail_page,a_plus_page". The order inside the header always follows the
    /// order of SupportedDesignPanels.
    /// </summary>
    public static string SupportedDesignPanelsHeader => string.Join(",", SupportedDesignPanels);

    /// <summary>内置能力列表按 GroupName 归类后的结果。</summary>
    public static IReadOnlyList<(string Group, List<DesignCapability> Items)> Grouped => GroupedFrom(All);

    /// <summary>
    /// 把扁平能力列表按 GroupName 归类，并按固定的分组展示顺序排序。
    /// </summary>
    public static IReadOnlyList<(string Group, List<DesignCapability> Items)> GroupedFrom(IReadOnlyList<DesignCapability> caps)
    {
        // 局部重绘 在「企划设计」分组中也展示一份；该分组中已有时不重复添加。
        var items = new List<DesignCapability>(caps);
        // Only the first entry with this exact, case-sensitive Id is taken; in All that is the one
        // in 通用工具. If caps has no image_inpaint at all, expand is null and no extra entry is made,
        // so a list without the tool shows it in no group.
        var expand = caps.FirstOrDefault(c => c.Id == "image_inpaint");
        // The second test prevents a double entry when the input already holds image_inpaint in
        // 企划设计, for example after Merge moved it there with a remote group. Otherwise a copy
        // regrouped to 企划设计 is appended after every input item, so it lands last in that bucket:
        // for All, 企划设计 then holds its 20 own entries plus this copy, 21 in total. The copy keeps
        // Id image_inpaint, so the result contains two items with that Id in different groups, and
        // any lookup by Id over the grouped result meets both.
        if (expand != null && !caps.Any(c => c.Id == "image_inpaint" && c.GroupName == "企划设计"))
            items.Add(expand with { GroupName = "企划设计" });

        // Buckets are kept in a list, in the order each group name is first met, so the later sort
        // starts from a definite order that the dictionary alone would not give. Because Grouped
        // calls this method on each access, every caller gets new lists; adding to an Items list
        // changes neither All nor any later result.
        var list = new List<(string Group, List<DesignCapability> Items)>();
        // Maps a group name to its bucket's position in list, so each item is placed with one
        // lookup instead of a scan over the buckets. Keys compare by ordinal string equality, so
        // group names that differ only in spacing or character width form separate buckets.
        var groupIndex = new Dictionary<string, int>();
        foreach (var cap in items)
        {
            // An existing bucket receives the item in input order. list[i] yields a copy of the
            // tuple, but Items is a reference to the same List, so Add changes the stored bucket.
            if (groupIndex.TryGetValue(cap.GroupName, out var i))
                list[i].Items.Add(cap);
            else
            {
                // The index is recorded before the Add, so list.Count here is exactly the position
                // the new bucket is about to take: the first group gets 0, the second 1, and so
                // on.
                groupIndex[cap.GroupName] = list.Count;
                // A new bucket starts with its first item already inside, so no bucket is ever
                // empty, and an empty caps gives an empty result.
                list.Add((cap.GroupName, new List<DesignCapability>{ cap }));
            }
        }
        // 分组展示顺序；未列出的分组排在最后。
        string[] order = { "企划设计", "商品图生产", "营销设计", "通用工具", "视频生成", "音乐生成", "音频生成" };
        // Listed groups rank by their position in order, and any other group gets order.Length,
        // which is 7, placing it after all listed ones. For example 视频生成 ranks 4, 音频生成 ranks 6,
        // and a remote group missing from the array ranks 7. Matching is exact, so a group name
        // with an extra space counts as unlisted.
        int rank(string g) { var i = Array.IndexOf(order, g); return i >= 0 ? i : order.Length; }
        // OrderBy is a stable sort, so unlisted groups, which all share rank 7, stay in the order
        // they were first met, and each bucket keeps its items in input order. For All, the seven
        // groups come out in the array's order, with 音乐生成 and 音频生成 as two separate buckets because
        // the music tools and audio_generation carry different group names.
        return list.OrderBy(r => rank(r.Group)).ToList();
    }

    /// <summary>以远端的名称、分组、可用性和 4K 标记覆盖已知能力；未知 Id 返回 null。
    /// 已知项的 NeedsImage1/Image2/NeedsPrompt 与 IsBeta 保持本地 All 的现值。</summary>
    public static DesignCapability? Merge(
        string remoteId,
        string remoteName,
        string remoteGroup,
        bool enabled,
        bool supports4K = false)
    {
        // Finds the built-in entry by exact, case-sensitive Id. Each Id appears once in All, so
        // the match is unique; the search is linear over All on every call. Worked example:
        // Merge("ai_eraser", "", "视频生成", false) keeps Name AI消除, sets GroupName 视频生成, IsComingSoon
        // true and Supports4K false, so IsVideoCapability becomes true and the accent turns
        // #007AFF, while NeedsImage1 and NeedsPrompt stay true from All.
        var local = All.FirstOrDefault(c => c.Id == remoteId);
        // An Id that All lacks gives null rather than a new capability, since none of the Needs
        // flags or IsBeta come from the remote side, and such an entry would have nothing to drive
        // its inputs. Callers must handle the null.
        if (local == null) return null;
        // The remote group replaces the local one. GroupAccentHex, IsVideoCapability,
        // IsMusicCapability and IsAudioCapability all switch on GroupName, so a regrouped tool
        // changes colour and upload handling while its Needs flags stay local. A disabled tool is
        // kept but marked IsComingSoon. Supports4K defaults to false, so a caller that omits it
        // clears any 4K flag. IsBeta, NeedsVideo and NeedsAudio are copied from All unchanged.
        // An empty remote name or group keeps the local one.
        return local with { Name = remoteName is { Length: > 0 } ? remoteName : local.Name,
            GroupName = remoteGroup is { Length: > 0 } ? remoteGroup : local.GroupName, IsComingSoon = !enabled, Supports4K = supports4K };
    }

    /// <summary>
    /// 根据分组名返回对应的强调色（hex字符串）。供聊天工具栏按钮动态着色使用。
    /// </summary>
    public string GroupAccentHex => GroupName switch
    {
        "通用工具"   => "#5856D6",
        "商品图生产" => "#FF9500",
        "企划设计"  => "#FF2D55",
        "营销设计"  => "#34C759",
        "视频生成"   => "#007AFF",
        "音乐生成"   => "#FF6B35",
        "音频生成"   => "#AF52DE",
        _           => "#07C160"
    };

    /// <summary>是否为视频生成类能力（需要处理视频上传）</summary>
    public bool IsVideoCapability => GroupName == "视频生成";

    /// <summary>是否为音乐生成类能力（纯文本输入）</summary>
    public bool IsMusicCapability => GroupName == "音乐生成";

    /// <summary>是否为音频生成类能力（需要处理音频上传）</summary>
    public bool IsAudioCapability => GroupName == "音频生成";

    /// <summary>针对每个功能的输入框占位文字，提升引导性</summary>
    public string PromptPlaceholder => Id switch
    {
        "image_outpainting"         => "例：向右延伸，补全完整场景；拖动滑块控制扩展幅度",
        "ai_eraser"                 => "例：去掉左侧路人，自然补全背景",
        "smart_resize"              => "例：改为16:9横版，主体居中不变形",
        "image_inpaint"             => "例：将包包改成红色皮质，保留原有形态和光影",
        "change_background"         => "例：简洁白色影棚，柔光，高端商业感",
        "color_change"              => "例：改为莫兰迪色系，保留款式结构",
        "poster_design"             => "例：618大促，高端时尚，红色系；传了素材可输入 @ 引用某张素材图",
        "image_text_edit"           => "例：将「618」改成「双11」，保持字体风格",
        "text_to_image"             => "可选，自由描述创作要求，输入@ 可引用参考图",
        "sketch_to_image"           => "例：森系清新风格，橙绿配色",
        "style_fusion"              => "例：复古胶片风格，低饱和度",
        "activity_banner"           => "例：618大促活动，高端大气",
        // 商品图生产
        "product_color_resize"      => "例：改为天蓝色，保留纹理和光影",
        "listing_images"            => "例：美式复古风，搭配棕色系配件",
        "a_plus_page"               => "例：品牌故事 + 工艺亮点 + 使用场景",
        "product_detail_page"       => "商品名称：如品牌名 + 商品名\n核心卖点：3~5 个想突出的亮点\n适用人群：商品的目标人群\n使用场景：如商务出行、旅游度假\n规格参数：如颜色、外观、尺寸、容量",
        // 企划设计
        "change_pose"               => "例：改为自然行走姿态，保持原有服饰细节",
        "fashion_sketch"            => "例：简洁线条，时尚都市风",
        "sketch_to_garment"         => "请重点描述面料质感，例：藏青色、领口白边、呢绒面料，绒面感、微光泽",
        "change_pattern"            => "例：改为碎花图案，保持款式轮廓",
        "material_transfer"         => "例：改为丝绸材质，保留版型结构",
        "visual_merchandising"      => "可选：补充陈列要求，如 衣服间距均匀、加绿植和暖光点缀",
        "studio_photography"        => "可选：补充背景/光影要求，如 纯白背景、柔和自然光；拍摄视角在下方勾选",
        "ip_image_generation"      => "请描述IP创意风格",
        "accessory_design"          => "请描述辅料效果要求",
        "video_product_closeup"     => "例：产品慢镜头特写，柔和工作室灯光，突出材质细节",
        "video_from_image"          => "例：人物从左走向右，自然光，城市街道背景",
        "video_from_video"          => "例：保持原视频的动作节奏，替换为科幻风格场景",
        "video_ad"                  => "例：第一人称视角，手持产品走进咖啡馆，温暖色调，背景轻音乐",
        "video_remake"              => "例：将视频中的瓶子替换为图片中的新产品，动作和运镜不变",
        "video_edit_object"         => "例：在桌面上添加一杯咖啡，保持原有光照风格",
        "video_edit_repaint"        => "例：将背景中的广告牌修复为纯白色",
        "video_extend"              => "例：向后自然延伸，保持人物继续行走，场景逐渐开阔",
        "video_prequel"             => "例：生成开场镜头，镜头从远处拉近到当前画面",
        "video_complete"            => "例：填补中间断点，保持动作和场景连贯性",
        "music_from_text"           => "例：轻快爵士风，适合咖啡馆午后，中等节奏，钢琴主导",
        "music_cover"              => "例：改编为轻电子风格，保留原曲旋律",
        "audio_generation"          => "例：你好，欢迎光临！配上温暖的问候语气；或输入多角色对白，用 @音频1 引用参考音频",
        "character_customization" => "可选：补充外貌/气质/妆容描述，如 温柔气质、自然妆容、微笑",
        _                           => "请描述您想要的效果…",
    };

    /// <summary>
    /// 返回 Segoe MDL2 图标字体中对应的码位字符。
    /// 各图标语义参考 Segoe MDL2 Assets 官方字符表（https://learn.microsoft.com/en-us/windows/apps/design/style/segoe-ui-symbol-font）。
    /// </summary>
    public string Icon => Id switch
    {
        "background_removal"    => "\uE7A8", // 剪刀
        "image_outpainting"     => "\uE8A3", // 全屏（扩图）
        "ai_eraser"             => "\uEDC6", // 橡皮擦
        "image_enhance"         => "\uE70B", // 编辑（增强清晰度）
        "image_superres"        => "\uE71D", // 放大
        "smart_resize"          => "\uE91B", // 缩放（改尺寸）
        "image_inpaint"         => "\uE771", // 画笔（局部重绘）
        "change_background"     => "\uE8B9", // 图片（背景）
        "product_color_resize"  => "\uE70F", // 铅笔（改色调）
        "white_background"      => "\uE8CB", // 筛选（纯色填充）
        "product_replace"       => "\uE8AB", // 复制（替换）
        "listing_images"        => "\uE8EC", // 图片
        "a_plus_page"           => "\uE8A5", // 文档
        "product_detail_page"   => "\uE8A1", // 链接/页面
        "virtual_tryon"         => "\uE77B", // 试穿
        "color_change"          => "\uE7C8", // 调色板
        "change_pose"           => "\uE8B3", // 人形
        "fashion_sketch"        => "\uE70F", // 编辑（线稿）
        "sketch_to_garment"     => "\uE8F1", // 理发师/画笔
        "local_restyle"         => "\uE70F", // 编辑
        "ip_image_generation"  => "\uE771", // 画笔
        "fashion_with_fabric"   => "\uE8D2", // 成分
        "fashion_with_print"    => "\uE7C8", // 调色板
        "change_pattern"        => "\uE72C", // 刷新（重复）
        "material_transfer"     => "\uE81E", // 地球/材质
        "garment_extraction"    => "\uE7A8", // 剪刀
        "studio_photography"    => "\uE722", // 相机
        "visual_merchandising"  => "\uE8EC", // 图片
        "pattern_extraction"    => "\uE71D", // 放大
        "accessory_design"      => "\uE71B", // 画笔/工具
        "four_way_repeat"       => "\uE72C", // 刷新
        "face_swap"             => "\uE8D4", // 朋友
        "character_customization" => "\uE77B", // 试穿（生成穿戴）
        "poster_design"         => "\uE789", // 显示器（海报）
        "image_text_edit"       => "\uE8D2", // 文字
        "text_to_image"         => "\uE8BD", // 图片（文生图）
        "sketch_to_image"       => "\uE70F", // 编辑（图生图）
        "style_fusion"          => "\uE70B", // 編輯（风格迁移）
        "activity_banner"       => "\uE789", // 显示器
        // 视频生成
        "video_product_closeup"  => "\uE8B2", // 视频
        "video_360"             => "\uE8AD", // 旋转
        "video_from_image"      => "\uEB9F", // 视频
        "video_from_video"      => "\uE8B2", // 视频
        "video_ad"              => "\uE786", // 影院（广告/视频）
        "video_remake"          => "\uE8D4", // 朋友（换人/主体）
        "video_edit_object"     => "\uE70F", // 编辑
        "video_edit_repaint"    => "\uE771", // 画笔
        "video_extend"          => "\uEA3A", // 箭头（延长）
        "video_prequel"         => "\uE76B", // 撤回（前序）
        "video_complete"        => "\uE930", // 图章/仪表
        // 音频生成
        "music_from_text"       => "\uE8D6", // 音乐音符（文字生成音乐）
        "music_cover"           => "\uE8D6", // 音乐音符（参考翻唱）
        "audio_generation"      => "\uE720", // 麦克风
        _                       => "\uE8E9", // 默认六角星
    };

    /// <summary>
    /// 自定义 SVG 图标的文件名（不含路径和后缀），为空则回退到 Segoe MDL2 Icon。
    /// </summary>
    public string? SvgIcon => Id switch
    {
        "background_removal"  => "aiCutout",
        "image_outpainting"   => "imageOutpainting",
        "ai_eraser"           => "aiEraser",
        "image_enhance"       => "imageEnhance",
        "smart_resize"        => "smartResize",
        "image_inpaint"       => "localRedraw",
        "change_background"   => "changeBackground",
        "white_background"    => "whiteBackground",
        "listing_images"      => "productSet",
        "virtual_tryon" => "modelChange",
        "change_pose" => "poseExtend",
        "color_change" => "clothingColorChange",
        "fashion_sketch" => "lineArt",
        "garment_extraction" => "garmentExtraction",
        "visual_merchandising" => "visualMerchandising",
        "poster_design" => "posterDesign",
        "text_to_image" => "textImage",
        "video_from_image" => "aiVideo",
        "accessory_design" => "accessoryDesign",

        _ => null,   // null 表示走默认 Segoe MDL2 图标
    };

}
