/*
 * Turns a backend tool name into the icon glyph, running text, done text and parameter labels
 * shown in the activity panel. It resolves each name through three layers in order: a replaceable
 * overlay dictionary, the built-in Table, then Fallback. The overlay is the only mutable shared
 * state. LoadCache fills it from a JSON file and RefreshAsync fills it from an HTTP endpoint, both
 * through ParseOverlay, and each swaps in a whole new dictionary. Lookups never touch disk or
 * network, so Display and IsRegistered read only in-memory dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AIAssistantClient.Services;

/// <summary>
/// 工具展示映射：後端 tool_name → 活動欄顯示資訊。
///
/// **這個檔是「後端拉取 + 本機快取 + 兜底 fallback」**：
///   1. 啟動後盡快呼叫 <c>RefreshAsync</c> 拉取後端 JSON（失敗就靜默略過，不影響啟動）。
///   2. 拉得到 → 寫到本機快取檔（<see cref="CacheFilePath"/>）+ 寫入記憶體 _overlay。
///   3. 啟動時 <see cref="LoadCache"/>（在刷新前先跑）→ 用快取做記憶體 overlay，
///      後端還沒拉到前，UI 顯示舊映射，之後一刷新就會更新。
///   4. <see cref="Display"/> 先查 overlay，再查本地 <see cref="Table"/>，最後 <see cref="Fallback"/>。
///
/// **客戶端永遠不顯示原始 tool_name**（鐵律）：未知 / 加密 / 拉不到映射，兜底顯示泛化文案
///   「正在处理…」/「完成了一个步骤」(即 <see cref="Fallback"/>)；機密資料一律不落原始欄位名，只取參數中文標籤或泛化文案。
///
/// **靜默不阻斷啟動**：RefreshAsync 內部 catch 任何異常只記 Warn；LoadCache/ParseOverlay 也各自兜底。
/// </summary>
public static class ToolDisplayMapping
{
    /// <summary>
    /// Shared empty label map given to Fallback, so an unmapped tool offers no parameter labels.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyParams = new Dictionary<string, string>();

    /// <summary>
    /// Base labels merged into every Table entry by Params. This field must stay declared above
    /// Table, because static initializers run in textual order and BuildTable calls Params, which
    /// copies this dictionary. Moved below, it would still be null at that point, the Dictionary
    /// constructor would throw, and the class would fail to initialize.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CommonParams = new Dictionary<string, string>
    {
        ["query"] = "搜索内容",
        ["keyword"] = "关键词",
        ["keywords"] = "关键词",
        ["path"] = "路径",
        ["file_path"] = "文件路径",
        ["filename"] = "文件名",
        ["content"] = "内容",
        ["text"] = "文本",
        ["url"] = "网址",
        ["name"] = "名称",
        ["title"] = "标题",
        ["command"] = "命令",
        ["cmd"] = "命令",
    };

    /// <summary>兜底：未匹配到任何工具條目時給的圖標 + 文案。</summary>
    public static readonly ToolDisplay Fallback = new("\uE713", "正在处理…", "完成了一个步骤", EmptyParams);
    /// <summary>
    /// Glyph used when a server icon key is blank or not in SemanticGlyph; it is the same string as
    /// the Fallback icon.
    /// </summary>
    private const string GearGlyph = "\uE713";

    /// <summary>
    /// Prefix passed to every AppLogger call in this class so its entries can be filtered together.
    /// </summary>
    private const string LogTag = "[ToolDisplayMapping]";

    // ── 客戶端本地兜底 fallback 表 ──
    private static readonly IReadOnlyDictionary<string, ToolDisplay> Table = BuildTable();

    /// <summary>
    /// 服务端覆盖层（memory）：key 为 023 的 name_key（和 <see cref="Table"/> 的 snake_case 键一致）。null → 仅用本地 Table。
    /// 层级：overlay → Table → Fallback。<see cref="LoadCache"/> / <see cref="RefreshAsync"/> 写入；*主线程任意线程* 读取。
    /// volatile 写入替换后，读侧见到的永远是完整的一份字典（整字典替换，无并发半状态）。
    /// </summary>
    private static volatile IReadOnlyDictionary<string, ToolDisplay> _overlay;

    // ──────────────────────────────────────────────
    // 查表
    // ──────────────────────────────────────────────

    /// <summary>按 tool_name 查表；任何未知 / 为空 / 解析不出 都返回 <see cref="Fallback"/>（绝不返回原始 tool_name）。</summary>
    public static ToolDisplay Display(string toolName)
    {
        // Null, empty and whitespace-only names return here before Trim runs, so there is no null
        // dereference and no lookup of an empty key.
        if (string.IsNullOrWhiteSpace(toolName)) return Fallback;

        // Table uses the default case-sensitive comparer, so the key is lower-cased to match its
        // snake_case entries; for example '  Read_File ' becomes 'read_file' and hits the
        // file-read entry.
        var key = toolName.Trim().ToLowerInvariant();
        var overlay = _overlay; // 读取快照（刷新替换是整字典替换，不会撕裂）
        // A tool absent from the overlay still falls through to Table, so a server list covering
        // only some tools leaves the rest on local text.
        if (overlay is not null && overlay.TryGetValue(key, out var o)) return o;
        return Table.TryGetValue(key, out var d) ? d : Fallback;
    }

    /// <summary>判断某个 tool_name 是否在映射里（覆盖层或本地 Table；供诊断/测试判断"是否已做中文映射"，避免硬编码业务表）。</summary>
    public static bool IsRegistered(string toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return false;
        // Same normalization and layer order as Display, so true here means Display returns an
        // entry other than Fallback for this name.
        var key = toolName.Trim().ToLowerInvariant();
        var overlay = _overlay;
        if (overlay is not null && overlay.ContainsKey(key)) return true;
        return Table.ContainsKey(key);
    }

    // ──────────────────────────────────────────────
    // helpers：表参数映射（参数名 → 中文标签，前端拿到后会再过敏感过滤）
    // ──────────────────────────────────────────────
    private static IReadOnlyDictionary<string, string> Params(IDictionary<string, string> extra = null)
    {
        // Starts from a fresh copy of the common labels so each entry owns its own dictionary, and
        // keys in extra overwrite same-named common keys. For example file_move ends with the 13
        // common labels plus src, dest and destination, 16 in all.
        var d = new Dictionary<string, string>(CommonParams);
        if (extra is not null)
            foreach (var kv in extra) d[kv.Key] = kv.Value;
        return d;
    }

    // ──────────────────────────────────────────────
    // 內建基線表（fallback 種子，與後端 002 種子一致）
    // 設計哲學：白名單精準條目 + 兜底 Fallback，絕不臆測未知 tool_name 的業務語義。
    // ──────────────────────────────────────────────
    private static Dictionary<string, ToolDisplay> BuildTable()
    {
        // Keys are lower-case snake_case to match the lower-cased lookup in Display, and aliases
        // such as read_file, file_read and read carry equal entries so each backend spelling
        // resolves. A repeated key in this initializer would throw during type initialization,
        // because collection initializers call Add.
        var t = new Dictionary<string, ToolDisplay>
        {
            // ── 文件類 ──
            ["file_search"] = new("\uE721", "🔍 正在搜索文件…", "搜索了文件",
                Params(new Dictionary<string, string> { ["dir"] = "目录", ["ext"] = "文件类型" })),
            ["search_files"] = new("\uE721", "🔍 正在搜索文件…", "搜索了文件",
                Params(new Dictionary<string, string> { ["dir"] = "目录", ["ext"] = "文件类型" })),
            ["file_read"] = new("\uE8A5", "正在读取文件…", "读取了文件", Params()),
            ["read_file"] = new("\uE8A5", "正在读取文件…", "读取了文件", Params()),
            ["read"] = new("\uE8A5", "正在读取文件…", "读取了文件", Params()),
            ["file_write"] = new("\uE70F", "正在写入文件…", "写入了文件", Params()),
            ["write_file"] = new("\uE70F", "正在写入文件…", "写入了文件", Params()),
            ["write"] = new("\uE70F", "正在写入文件…", "写入了文件", Params()),
            ["file_edit"] = new("\uE70F", "正在修改文件…", "修改了文件", Params()),
            ["file_create"] = new("\uE8A5", "正在创建文件…", "创建了文件", Params()),
            ["edit"] = new("\uE70F", "正在修改文件…", "修改了文件", Params()),
            ["file_list"] = new("\uE8FD", "正在查看文件夹…", "查看了文件夹",
                Params(new Dictionary<string, string> { ["dir"] = "目录" })),
            ["list_files"] = new("\uE8FD", "正在查看文件夹…", "查看了文件夹",
                Params(new Dictionary<string, string> { ["dir"] = "目录" })),
            ["glob"] = new("\uE7C1", "正在匹配文件…", "匹配了文件",
                Params(new Dictionary<string, string> { ["pattern"] = "匹配规则" })),
            ["file_move"] = new("\uE8B7", "正在移动文件…", "整理了文件",
                Params(new Dictionary<string, string> { ["src"] = "源路径", ["dest"] = "目标路径", ["destination"] = "目标路径" })),
            ["file_delete"] = new("\uE74D", "正在删除文件…", "删除了文件", Params()),
            ["dir_create"] = new("\uE8F4", "正在创建文件夹…", "创建了文件夹", Params()),
            ["read_excel"] = new("\uE80A", "正在读取表格…", "读取了表格",
                Params(new Dictionary<string, string> { ["sheet"] = "工作表" })),
            ["read_spreadsheet"] = new("\uE80A", "正在读取表格…", "读取了表格",
                Params(new Dictionary<string, string> { ["sheet"] = "工作表" })),
            ["write_excel"] = new("\uE80A", "正在编辑表格…", "编辑了表格",
                Params(new Dictionary<string, string> { ["sheet"] = "工作表" })),
            ["write_spreadsheet"] = new("\uE80A", "正在编辑表格…", "编辑了表格",
                Params(new Dictionary<string, string> { ["sheet"] = "工作表" })),
            ["append_spreadsheet"] = new("\uE80A", "正在追加表格数据…", "追加了表格数据",
                Params(new Dictionary<string, string> { ["sheet"] = "工作表" })),

            // ── 系统类 ──
            ["shell_exec"] = new("\uE756", "正在执行操作…", "执行了操作", Params()),
            ["exec"] = new("\uE756", "正在执行操作…", "执行了操作", Params()),
            ["bash"] = new("\uE756", "正在执行操作…", "执行了操作", Params()),
            ["process"] = new("\uE950", "正在管理进程…", "管理了进程", Params()),
            ["app_launch"] = new("\uECAA", "正在打开应用…", "打开了应用",
                Params(new Dictionary<string, string> { ["app"] = "应用", ["bundle_id"] = "应用" })),

            // ── 检索 ──
            ["grep"] = new("\uE721", "正在检索内容…", "检索了内容",
                Params(new Dictionary<string, string> { ["pattern"] = "匹配规则" })),

            // ── 屏幕与输入 ──
            ["screenshot"] = new("\uE722", "正在截屏…", "截取了屏幕", Params()),
            ["get_screen_info"] = new("\uE7F4", "正在获取屏幕信息…", "获取了屏幕信息", Params()),
            ["screen_record"] = new("\uE7C8", "正在录制屏幕…", "录制了屏幕", Params()),
            ["mouse_click"] = new("\uE8B0", "正在操作鼠标…", "操作了鼠标",
                Params(new Dictionary<string, string> { ["x"] = "横坐标", ["y"] = "纵坐标" })),
            ["mouse_move"] = new("\uE8B0", "正在操作鼠标…", "操作了鼠标",
                Params(new Dictionary<string, string> { ["x"] = "横坐标", ["y"] = "纵坐标" })),
            ["mouse_drag"] = new("\uE8B0", "正在操作鼠标…", "操作了鼠标",
                Params(new Dictionary<string, string> { ["x"] = "横坐标", ["y"] = "纵坐标" })),
            ["scroll"] = new("\uE8CB", "正在滚动页面…", "滚动了页面", Params()),
            ["key_press"] = new("\uE765", "正在输入…", "完成了输入", Params()),
            ["type_text"] = new("\uE765", "正在输入…", "完成了输入", Params()),
            ["clipboard_get"] = new("\uE77F", "正在读取剪贴板…", "读取了剪贴板", Params()),

            // ── 通知与位置 ──
            ["notify"] = new("\uEA8F", "正在发送通知…", "发送了通知",
                Params(new Dictionary<string, string> { ["message"] = "内容" })),
            ["location_get"] = new("\uE81D", "正在获取位置…", "获取了位置", Params()),

            // ── 网络类 ──
            ["ping"] = new("\uE704", "正在检测连接…", "检测了连接", Params()),

            // ── 摄像头类 ──
            ["camera_snap"] = new("\uE722", "正在拍照…", "拍了照片", Params()),
            ["camera_clip"] = new("\uE714", "正在录制视频…", "录制了视频", Params()),

            // ── 浏览器类 ──
            ["browser"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),
            ["advanced_browser"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),
            ["webview_navigate"] = new("\uE774", "正在打开网页…", "打开了网页", Params()),
            ["webview_eval"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),
            ["webview_screenshot"] = new("\uE722", "正在截取网页…", "截取了网页", Params()),
            ["webview_call_tool"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),
            ["webview_get_hints"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),
            ["webview_url"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),
            ["webview_debug_tools"] = new("\uE774", "正在操作浏览器…", "操作了浏览器", Params()),

            // ── Web & 文件理解类 ──
            ["web_search"] = new("\uE721", "🔍 正在联网搜索…", "联网搜索了一下", Params()),
            ["search_internet"] = new("\uE721", "🔍 正在联网搜索…", "联网搜索了一下", Params()),
            ["search"] = new("\uE721", "🔍 正在联网搜索…", "联网搜索了一下", Params()),
            ["web_fetch"] = new("\uE896", "正在获取网页内容…", "获取了网页内容", Params()),
            ["image"] = new("\uEB9F", "正在分析图片…", "分析了图片", Params()),
            ["pdf"] = new("\uE8A5", "正在分析 PDF…", "分析了 PDF", Params()),

            // ── 辦公工具類 ──
            ["feishu_call"] = new("\uE8BD", "正在操作飞书…", "完成了飞书操作",
                Params(new Dictionary<string, string> { ["service"] = "功能", ["subcommand"] = "操作" })),
            ["feishu"] = new("\uE8BD", "正在操作飞书…", "完成了飞书操作",
                Params(new Dictionary<string, string> { ["service"] = "功能", ["subcommand"] = "操作" })),
            ["feishu_update"] = new("\uE8BD", "正在操作飞书…", "完成了飞书操作",
                Params(new Dictionary<string, string> { ["service"] = "功能", ["subcommand"] = "操作" })),
            ["feishu_lark_cli_docs"] = new("\uE82D", "正在查阅飞书文档…", "查阅了飞书文档", Params()),
            ["read_document"] = new("\uE8A5", "正在读取飞书文档…", "读取了飞书文档", Params()),
            ["generate_document"] = new("\uE8A5", "正在生成飞书文档…", "生成了飞书文档", Params()),
            ["append_document"] = new("\uE8A5", "正在补充飞书文档…", "补充了飞书文档", Params()),
            ["get_recent_files"] = new("\uE823", "正在查看最近文件…", "查看了最近文件", Params()),
            ["save_url"] = new("\uE71B", "正在保存链接…", "保存了链接", Params()),
            ["query_bitable"] = new("\uE80A", "正在查询多维表格…", "查询了多维表格", Params()),
            ["list_bitable_tables"] = new("\uE80A", "正在查看表格列表…", "查看了表格列表", Params()),
            ["create_bitable"] = new("\uE710", "正在创建多维表格…", "创建了多维表格", Params()),
            ["create_bitable_record"] = new("\uE80A", "正在更新表格记录…", "更新了表格记录", Params()),
            ["update_bitable_record"] = new("\uE80A", "正在更新表格记录…", "更新了表格记录", Params()),
            ["delete_bitable_record"] = new("\uE80A", "正在更新表格记录…", "更新了表格记录", Params()),
            ["batch_create_bitable_records"] = new("\uE80A", "正在更新表格记录…", "更新了表格记录", Params()),
            ["list_calendar_events"] = new("\uE787", "正在查看日程…", "查看了日程", Params()),
            ["get_calendar_event"] = new("\uE787", "正在查看日程…", "查看了日程", Params()),
            ["create_calendar_event"] = new("\uE787", "正在处理日程…", "处理了日程",
                Params(new Dictionary<string, string> { ["summary"] = "标题", ["start"] = "开始时间", ["end"] = "结束时间" })),
            ["update_calendar_event"] = new("\uE787", "正在处理日程…", "处理了日程",
                Params(new Dictionary<string, string> { ["summary"] = "标题", ["start"] = "开始时间", ["end"] = "结束时间" })),
            ["delete_calendar_event"] = new("\uE787", "正在处理日程…", "处理了日程",
                Params(new Dictionary<string, string> { ["summary"] = "标题", ["start"] = "开始时间", ["end"] = "结束时间" })),
            ["list_tasks"] = new("\uE9D5", "正在查看任务…", "查看了任务", Params()),
            ["create_task"] = new("\uE930", "正在处理任务…", "处理了任务", Params()),
            ["complete_task"] = new("\uE930", "正在处理任务…", "处理了任务", Params()),
            ["update_task"] = new("\uE930", "正在处理任务…", "处理了任务", Params()),
            ["list_my_chats"] = new("\uE716", "正在查看群聊…", "查看了群聊", Params()),
            ["get_group_messages"] = new("\uE8BD", "正在读取群消息…", "读取了群消息", Params()),
            ["get_group_info"] = new("\uE902", "正在查看群信息…", "查看了群信息", Params()),
            ["add_group_member"] = new("\uE8FA", "正在调整群成员…", "调整了群成员", Params()),
            ["remove_group_member"] = new("\uE8FA", "正在调整群成员…", "调整了群成员", Params()),
            ["add_reaction"] = new("\uE76E", "正在处理表情回应…", "处理了表情回应", Params()),
            ["remove_reaction"] = new("\uE76E", "正在处理表情回应…", "处理了表情回应", Params()),
            ["list_reactions"] = new("\uE76E", "正在处理表情回应…", "处理了表情回应", Params()),
            ["query_attendance"] = new("\uE823", "正在查询考勤…", "查询了考勤", Params()),
            ["reminder"] = new("\uE919", "正在设置提醒…", "设置了提醒",
                Params(new Dictionary<string, string> { ["time"] = "时间", ["action"] = "操作" })),
            ["cron"] = new("\uE895", "正在设置定时任务…", "设置了定时任务", Params()),
            ["fliggy_fast_search"] = new("\uE709", "正在搜索行程…", "搜索了行程",
                Params(new Dictionary<string, string> { ["from"] = "出发地", ["to"] = "目的地", ["date"] = "日期" })),
            ["fliggy_ai_search"] = new("\uE709", "正在搜索行程…", "搜索了行程",
                Params(new Dictionary<string, string> { ["from"] = "出发地", ["to"] = "目的地", ["date"] = "日期" })),
            ["search_flight"] = new("\uE709", "正在搜索航班…", "搜索了航班",
                Params(new Dictionary<string, string> { ["from"] = "出发地", ["to"] = "目的地", ["date"] = "日期" })),
            ["search_hotel"] = new("\uE825", "正在搜索酒店…", "搜索了酒店",
                Params(new Dictionary<string, string> { ["from"] = "出发地", ["to"] = "目的地", ["date"] = "日期" })),
            ["search_train"] = new("\uEC48", "正在搜索火车票…", "搜索了火车票",
                Params(new Dictionary<string, string> { ["from"] = "出发地", ["to"] = "目的地", ["date"] = "日期" })),
            ["search_poi"] = new("\uE81D", "正在搜索地点…", "搜索了地点", Params()),
            ["bfp_workflow"] = new("\uE9D9", "正在执行工作流…", "执行了工作流", Params()),

            // ── Windows 本機操作 ──
            ["swork_native"] = new("\uE7C4", "正在操作 Windows…", "完成了 Windows 操作",
                Params(new Dictionary<string, string> { ["action"] = "操作" })),
        };
        return t;
    }

    /// <summary>本機快取檔：%AppData%\AIAssistantClient\tool_display_mapping.json（已是後端 snake_case 契約格式）。</summary>
    private static string CacheFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AIAssistantClient", "tool_display_mapping.json");

    /// <summary>icon key（後端 004 的語義 key，如 file_search / terminal）→ Segoe MDL2 字元；未知 key 兜底齒輪。</summary>
    private static string GlyphForSemanticKey(string semanticKey)
        => !string.IsNullOrWhiteSpace(semanticKey) && SemanticGlyph.TryGetValue(semanticKey.Trim(), out var g) ? g : GearGlyph;

    /// <summary>
    /// 平台規範：客戶端是 Windows 程式，統一按 Windows 呈現工具文案。
    /// UI 顯示層統一把「macOS」/「Mac」整詞（前後不接英文字母）正規化成「Windows」。僅顯示文字，不影響任務執行與路由推薦。
    /// </summary>
    internal static string NormalizePlatformText(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, "(?<![A-Za-z])mac(os)?(?![A-Za-z])", "Windows",
               System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // ──────────────────────────────────────────────
    // 後端拉取 + 本機快取
    // ──────────────────────────────────────────────

    /// <summary>解析後端 JSON（<c>{code:0, data:{version, tools:{name_key:{icon,running_text,done_text,param_labels}}}}</c>）成 ToolDisplay 表。失敗 null。</summary>
    private static IReadOnlyDictionary<string, ToolDisplay> ParseOverlay(string json)
    {
        // Every failure path below returns null, and both callers treat null as keep the current
        // overlay, so a bad payload never clears mappings already in use.
        try
        {
            // Field names come from the JsonPropertyName attributes. A literal null payload
            // deserializes to null and is rejected on the next line, while empty or malformed text
            // throws JsonException and lands in the catch.
            var env = JsonSerializer.Deserialize<ServerEnvelope>(json, JsonOpts);
            // A nonzero code, missing data, a missing tools object or an empty one all count as no
            // mapping.
            if (env is null || env.Code != 0 || env.Data?.Tools is null || env.Data.Tools.Count == 0)
                return null;

            var map = new Dictionary<string, ToolDisplay>(StringComparer.OrdinalIgnoreCase);
            foreach (var (rawKey, st) in env.Data.Tools)
            {
                // The null-conditional guards a null key; entries with a blank key or a null body
                // are skipped individually instead of failing the whole parse.
                var key = rawKey?.Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(key) || st is null) continue;

                // 兜底：服務端某欄缺失/為空 → 退回本地 Table 同名條目（無則 Fallback）
                var local = Table.TryGetValue(key, out var d) ? d : Fallback;
                // Each text falls back to the local entry when blank, or to Fallback's text for a
                // tool unknown to Table. It then goes through NormalizePlatformText, which
                // replaces whole-word mac or macos in any case with Windows. So 'macOS 截图' becomes
                // 'Windows 截图', while 'MacBook' or 'iMac' stay unchanged because a letter touches
                // the match.
                var running = NormalizePlatformText(string.IsNullOrWhiteSpace(st.RunningText) ? local.RunningText : st.RunningText);
                var done = NormalizePlatformText(string.IsNullOrWhiteSpace(st.DoneText) ? local.DoneText : st.DoneText);
                // param_labels 缺省 → 退回本地條目的參數標籤
                IReadOnlyDictionary<string, string> paramLabels = st.ParamLabels is { Count: > 0 } pl
                    ? new Dictionary<string, string>(pl)
                    : local.ParamLabels;

                // The icon does not fall back to the local entry: a missing or unknown icon key
                // yields GearGlyph even when Table has a glyph for this tool. Server keys that
                // normalize to the same string overwrite one another through the indexer.
                map[key] = new ToolDisplay(
                    GlyphForSemanticKey(st.Icon),
                    running,
                    done,
                    paramLabels);
            }
            // If every entry was skipped, null is returned instead of an empty map, so callers
            // never install an overlay that holds nothing.
            return map.Count > 0 ? map : null;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the payload.
            AppLogger.Warn(LogTag, "解析工具展示映射 JSON 失败", new Dictionary<string, string> { ["error"] = ex.Message });
            return null;
        }
    }

    /// <summary>
    /// 讀取本機快取（啟動時 <see cref="RefreshAsync"/> 之前先做）：快取存在就用它做 overlay，
    /// 後端還沒拉到前 UI 也是動態文案。快取檔不存在 / 解析失敗 → 靜默仍用本地 <see cref="Table"/>。
    /// 注意：整個過程都靜默不阻斷啟動（檔案讀失敗視為「無快取」）。
    /// </summary>
    public static void LoadCache()
    {
        try
        {
            var file = CacheFilePath;
            // A missing file is the normal first-run case and returns without logging anything.
            if (!File.Exists(file)) return;

            // A read error such as a locked file goes to the outer catch, and unparseable content
            // makes ParseOverlay return null; either way _overlay keeps its current value.
            var overlay = ParseOverlay(File.ReadAllText(file));
            if (overlay is not null)
            {
                // Whole-dictionary swap: a concurrent Display sees either the previous map or this
                // one, never a mix.
                _overlay = overlay;
                AppLogger.Info(LogTag, "已加载工具展示映射缓存", new Dictionary<string, string> { ["count"] = overlay.Count.ToString() });
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn(LogTag, "读取工具展示映射缓存失败", new Dictionary<string, string> { ["error"] = ex.Message });
        }
    }

    /// <summary>
    /// 啟動後盡快呼叫（不阻塞啟動關鍵路徑）：
    /// 拉 <c>baseUrl + /client/tool-display-mapping</c>（無鑑權）→ 解析 → 切換記憶體 overlay → 寫入本機快取檔。
    /// 失敗（無網路 / 解析不出）→ 只記 Warn，<see cref="_overlay"/> 保持不變（快取 / Table 兜底）。吞掉一切異常。
    /// </summary>
    public static async Task RefreshAsync(string apiBaseUrl, HttpClient http = null)
    {
        // A blank base URL returns before any HttpClient is created, so there is nothing to
        // dispose.
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            AppLogger.Warn(LogTag, "刷新工具展示映射跳过：apiBaseUrl 为空");
            return;
        }

        // A trailing slash is stripped so 'base/' and 'base' both produce
        // 'base/client/tool-display-mapping'.
        var url = apiBaseUrl.TrimEnd('/') + "/client/tool-display-mapping";
        // Only a client created here is disposed in the finally block; a caller's client stays
        // open and keeps its own Timeout.
        var ownClient = http is null;
        // When the 15-second timeout expires, the request throws TaskCanceledException, which the
        // outer catch logs like any other network failure.
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        try
        {
            // GetStringAsync throws on a non-success status code, so an error body is never
            // parsed. ConfigureAwait(false) may resume on a pool thread, which is why _overlay is
            // volatile and nothing below touches UI objects.
            var json = await http.GetStringAsync(url).ConfigureAwait(false);
            var overlay = ParseOverlay(json);
            // An empty parse keeps whatever LoadCache or an earlier refresh installed, and the
            // cache file is not overwritten.
            if (overlay is null)
            {
                AppLogger.Warn(LogTag, "服务端工具展示映射解析为空，保持本地兜底");
                return;
            }

            // The overlay switches before the cache write, so a failing write below still leaves
            // this session on the fresh mapping.
            _overlay = overlay;
            AppLogger.Info(LogTag, "已刷新工具展示映射（服务端）", new Dictionary<string, string> { ["count"] = overlay.Count.ToString() });

            // 寫入本機快取（原始 JSON，已是後端 snake_case 格式 → 下次啟動直接 LoadCache 解析）
            try
            {
                var file = CacheFilePath;
                // CreateDirectory does nothing when the folder already exists, and it is needed on
                // first run before WriteAllText.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The raw JSON is stored rather than the parsed map, so the next LoadCache
                // reparses it with the Table and glyph rules in force at that time.
                File.WriteAllText(file, json);
            }
            catch (Exception ex)
            {
                // Kept in its own catch so a disk error is not logged as a refresh failure and the
                // new overlay stays in place.
                AppLogger.Warn(LogTag, "写入工具展示映射缓存失败", new Dictionary<string, string> { ["error"] = ex.Message });
            }
        }
        catch (Exception ex)
        {
            // Covers network errors, timeouts and non-success statuses; the URL is logged with the
            // message so the failing endpoint is visible.
            AppLogger.Warn(LogTag, "刷新工具展示映射失败（网络/解析），保持本地兜底", new Dictionary<string, string>
            {
                ["url"] = url,
                ["error"] = ex.Message,
            });
        }
        finally
        {
            // Runs on every exit path, including the early return after an empty parse.
            if (ownClient) http.Dispose();
        }
    }

    // ── 语义 icon key → MDL2 字符映射（与后端 004 seed 的 icon key 对齐，统一维护在此） ──
    private static readonly IReadOnlyDictionary<string, string> SemanticGlyph = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["file_search"]  = "\uE721",
        ["file"]         = "\uE8A5",
        ["edit"]         = "\uE70F",
        ["file_add"]     = "\uE8A5",
        ["list"]         = "\uE8FD",
        ["list_indent"]  = "\uE71D",
        ["folder_move"]  = "\uE8B7",
        ["trash"]        = "\uE74D",
        ["folder_add"]   = "\uE8F4",
        ["table"]        = "\uE80A",
        ["table_edit"]   = "\uE80A",
        ["terminal"]     = "\uE756",
        ["cpu"]          = "\uE950",
        ["app"]          = "\uECAA",
        ["search"]       = "\uE721",
        ["screenshot"]   = "\uE722",
        ["display"]      = "\uE7F4",
        ["record"]       = "\uE7C8",
        ["cursor"]       = "\uE8B0",
        ["scroll"]       = "\uE8CB",
        ["keyboard"]     = "\uE765",
        ["clipboard"]    = "\uE77F",
        ["bell"]         = "\uEA8F",
        ["location"]     = "\uE81D",
        ["signal"]       = "\uE704",
        ["camera"]       = "\uE722",
        ["video"]        = "\uE714",
        ["globe"]        = "\uE774",
        ["browser"]      = "\uE774",
        ["web_search"]   = "\uE721",
        ["download"]     = "\uE896",
        ["image"]        = "\uEB9F",
        ["pdf"]          = "\uE8A5",
        ["chat"]         = "\uE8BD",
        ["book"]         = "\uE82D",
        ["doc_append"]   = "\uE8A5",
        ["recent"]       = "\uE823",
        ["link_add"]     = "\uE71B",
        ["table_add"]    = "\uE710",
        ["calendar"]     = "\uE787",
        ["calendar_add"] = "\uE787",
        ["checklist"]    = "\uE9D5",
        ["check"]        = "\uE930",
        ["people"]       = "\uE716",
        ["group"]        = "\uE902",
        ["person_add"]   = "\uE8FA",
        ["emoji"]        = "\uE76E",
        ["attendance"]   = "\uE823",
        ["alarm"]        = "\uE919",
        ["cron"]         = "\uE895",
        ["flight"]       = "\uE709",
        ["hotel"]        = "\uE825",
        ["train"]        = "\uEC48",
        ["location_pin"] = "\uE81D",
        ["workflow"]     = "\uE9D9",
        ["mac"]          = "\uE7C4",
    };

    /// <summary>
    /// Like SemanticGlyph, this field is initialized after Table but read only inside ParseOverlay,
    /// which runs after type initialization, so it is set before first use. With the option on, a
    /// differently cased name such as RUNNING_TEXT still binds to the attributed property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// ParseOverlay accepts data only when code is 0. A payload with no code field also
    /// deserializes to 0, because that is the int default.
    /// </summary>
    private sealed class ServerEnvelope { [System.Text.Json.Serialization.JsonPropertyName("code")] public int Code { get; set; } [System.Text.Json.Serialization.JsonPropertyName("data")] public ServerData Data { get; set; } }
    /// <summary>
    /// Tools maps each name_key to its entry using the default comparer, so keys that differ only
    /// in case arrive as separate entries until ParseOverlay lower-cases them.
    /// </summary>
    private sealed class ServerData { [System.Text.Json.Serialization.JsonPropertyName("version")] public int Version { get; set; } [System.Text.Json.Serialization.JsonPropertyName("tools")] public System.Collections.Generic.Dictionary<string, ServerTool> Tools { get; set; } }
    /// <summary>
    /// Any field may be null or absent. ParseOverlay substitutes local values for blank texts and
    /// empty labels, and GearGlyph for an unusable icon.
    /// </summary>
    private sealed class ServerTool
    {
        [System.Text.Json.Serialization.JsonPropertyName("icon")] public string Icon { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("running_text")] public string RunningText { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("done_text")] public string DoneText { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("param_labels")] public System.Collections.Generic.Dictionary<string, string> ParamLabels { get; set; }
    }
}
