/*
 * Keeps in-memory cloud PC window state per view token: the current controller, tokens with a
 * switch in progress, tokens known to be closed, and tokens shown enlarged. A switch goes
 * TryBegin, then the request, then End with the returned controller or null. While a switch is in
 * flight, Apply ignores controller reports from the state endpoint so a stale answer does not
 * overwrite it. Methods raise Changed when they alter something, and subscriber exceptions are
 * swallowed.
 */
namespace AIAssistantClient.Services;

/// <summary>云电脑窗标记（H5 viewToken）当前的控制者 —— 进程内缓存。
///
/// 作用域：只在本进程内有效并无持久化 —— 冷启把控制者复位成 AI。它**不是**持久授权，
/// 别被它的位置骗了以为能跨会话记住。</summary>
public sealed class CloudPcControlState
{
    public static CloudPcControlState Shared { get; } = new();

    /// <summary>任一标记的控制者或进行中集合发生了变化。订阅者必须自己回到正确线程。</summary>
    public event Action? Changed;

    private readonly Dictionary<string, CloudPcController> _controller = new(StringComparer.Ordinal);
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
    private readonly HashSet<string> _closed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _enlarged = new(StringComparer.Ordinal);

    public CloudPcController Current(string? viewToken)
    {
        // A null or unknown token reads as Ai, the same value every token has after Clear or a
        // fresh start.
        return viewToken is not null && _controller.TryGetValue(viewToken, out var c) ? c : CloudPcController.Ai;
    }

    /// <summary>切换飞行中：容器上有毛玻璃等待态（层①②）。</summary>
    public bool InFlight(string? viewToken)
    {
        return viewToken is not null && _inFlight.Contains(viewToken);
    }

    /// <summary>标记进入切换，返回 false＝同一标记上已有切换在飞（重入 no-op）。</summary>
    public bool TryBegin(string? viewToken)
    {
        if (!_inFlight.Add(viewToken!)) return false;
        Raise();
        return true;
    }

    /// <summary>切换结束；got 有值才改缓存（失败保持原状），无论成败都退出飞行。</summary>
    public void End(string? viewToken, CloudPcController? got)
    {
        _inFlight.Remove(viewToken!);
        // A null got keeps the previous controller, so a failed switch leaves the shown owner
        // unchanged.
        if (got is { } c) _controller[viewToken!] = c;
        Raise();
    }

    /// <summary>竖向放大态 —— 按标记记，切进/出云电脑页不重置。那个 JS 标志会随页面创建重置
    /// （WebState.InstallStateTrackingScript），值得信任的是这里。只在本进程有效并无持久化 ——
    /// 同 controller 的口径；Clear 才清。</summary>
    public bool IsEnlarged(string? viewToken)
    {
        return viewToken is not null && _enlarged.Contains(viewToken);
    }

    public void SetEnlarged(string? viewToken, bool on)
    {
        // HashSet Add and Remove report whether anything changed, so setting the same value again
        // raises nothing.
        var changed = on ? _enlarged.Add(viewToken!) : _enlarged.Remove(viewToken!);
        if (changed) Raise();
    }

    public bool IsClosed(string? viewToken)
    {
        return viewToken is not null && _closed.Contains(viewToken);
    }

    /// <summary>状态端点的答复反哺缓存（首屏/切面板）。closed 打关闭标记，新打上时返回 true ——
    /// **就地**打码是调用方的事（SidePanelWebView 心跳）。在请求飞行中收到 running＝不改
    /// controller（下一次应答会带正确的）。</summary>
    public bool Apply(string? viewToken, CloudPcControl.StateAnswer answer)
    {
        if (answer.Closed)
        {
            // Closed is sticky: a later running answer does not remove the token from _closed;
            // only Clear does.
            if (!_closed.Add(viewToken!)) return false;
            Raise();
            return true;
        }
        if (answer.Controller is { } c && !_inFlight.Contains(viewToken!))
        {
            // Raises only on a real change: with Ai cached, an Ai report stays silent, while a
            // User report updates the cache and raises.
            if (!_controller.TryGetValue(viewToken!, out var old) || old != c)
            {
                _controller[viewToken!] = c;
                Raise();
            }
        }
        return false;
    }

    /// <summary>AppStateReset 等"开一个干净的会话"时整包清（controller + inFlight + closed + enlarged）。</summary>
    public void Clear()
    {
        _controller.Clear();
        _inFlight.Clear();
        _closed.Clear();
        _enlarged.Clear();
        Raise();
    }

    /// <summary>订阅者异常（重入挂载等）绝不能把启动路径炸了。</summary>
    private void Raise()
    {
        try { Changed?.Invoke(); } catch { }
    }
}
