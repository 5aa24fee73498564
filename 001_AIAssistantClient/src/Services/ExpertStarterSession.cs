namespace AIAssistantClient.Services;

/// <summary>
/// 专家欢迎页起始建议：有题池时每个「会话 + 专家」从池里抽一次并进程内缓存，
/// 同一会话重绘时建议不跳；没有题池用专家的固定建议，再没有用兜底句。
/// Applied=false 表示和上次给出的一样，调用方保留现有按钮。
/// </summary>
public sealed class ExpertStarterSession
{
    private const int Count = 4;
    private readonly Dictionary<string, IReadOnlyList<string>> _drawn = new();
    private readonly Random _rng = new();
    private IReadOnlyList<string>? _shown;

    public (IReadOnlyList<string> Starters, bool Applied) Resolve(string? sessionId, string? expertId,
        IReadOnlyList<string>? pool, IReadOnlyList<string>? suggested, string[] fallback)
    {
        IReadOnlyList<string> starters;
        if (pool is { Count: > 0 })
        {
            var key = (sessionId ?? "") + "\n" + (expertId ?? "");
            if (!_drawn.TryGetValue(key, out starters!))
                _drawn[key] = starters = pool.OrderBy(_ => _rng.Next()).Take(Count).ToList();
        }
        else starters = suggested is { Count: > 0 } ? suggested : fallback;

        var applied = _shown == null || !_shown.SequenceEqual(starters);
        _shown = starters;
        return (starters, applied);
    }
}
