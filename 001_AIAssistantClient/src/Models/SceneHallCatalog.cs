using System.Collections.Generic;

namespace AIAssistantClient.Models;

/// <summary>
/// 场景大厅顶层数据。
///
/// 保存以下信息：
/// 1. 分类列表；
/// 2. 单页条目列表；
/// 3. 下一页游标；
/// 4. 条目总数。
/// </summary>
public sealed record SceneHallCatalog(
    IReadOnlyList<SceneHallCategory> Categories,
    IReadOnlyList<SceneHallItem> Items,
    int? NextCursor,
    int Total = 0);
