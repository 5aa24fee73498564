/*
 * Coordinates opening the persona page over a request and acknowledgement exchange, and routes
 * incoming persona_* frames. A caller registers a requestId with PersonaOpenInFlight and waits
 * with WaitAsync, while acknowledgements are resolved through TryResolve. PersonaOpenVerdict then
 * turns the acknowledgement into a landed or navigate outcome. PersonaFrameRouter fans each
 * persona frame out to the callbacks it was built with.
 */
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>打开分身页请求的应答：结果类别 + 可选原因</summary>
public readonly record struct PersonaOpenAck(PersonaOpenAckKind Kind, string? Reason = null);

/// <summary>
/// 打开分身页的应答裁决：应答确认即算已打开；否则看页面实际有没有落到分身页，没有才导航。
/// </summary>
public static class PersonaOpenVerdict
{
    /// <param name="landedByReadback">超时/失败后的兜底读数：页面是否已经在分身页上——
    /// 已经打开了就不能再导航一次。</param>
    public static PersonaOpenOutcome Decide(PersonaOpenAck ack, Func<bool> landedByReadback)
    {
        // Busy and TimedOut both fall through to the readback, which is only evaluated in that
        // case.
        if (ack.Kind == PersonaOpenAckKind.Accepted) return PersonaOpenOutcome.LandedByAck;
        return landedByReadback() ? PersonaOpenOutcome.LandedByReadback : PersonaOpenOutcome.Navigate;
    }
}

/// <summary>
/// 打开请求的在途登记：按 requestId 挂起等应答，超时的记入有限长度的过期集，
/// 以便分清迟到的应答和不认识的应答。
/// </summary>
public sealed class PersonaOpenInFlight
{
    /// <summary>
    /// _pending also serves as the lock for _expired and _expiredOrder, so all three change
    /// together.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<PersonaOpenAck>> _pending = new();
    private readonly HashSet<string> _expired = new();
    private readonly Queue<string> _expiredOrder = new();

    public const int ExpiredCap = 32;

    /// <summary>登记一条在途请求，返回等应答的任务</summary>
    public Task<PersonaOpenAck> Register(string requestId)
    {
        // Continuations run asynchronously, so awaiting code does not execute inside the
        // TrySetResult call made by TryResolve.
        var tcs = new TaskCompletionSource<PersonaOpenAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending) _pending[requestId] = tcs;
        return tcs.Task;
    }

    /// <summary>解掉在途请求并返回 true；不在途时，只有已超时过期的迟到应答返回 true</summary>
    public bool TryResolve(string requestId, bool ok, string? reason)
    {
        if (string.IsNullOrEmpty(requestId)) return false;
        TaskCompletionSource<PersonaOpenAck> tcs;
        lock (_pending)
        {
            // Unknown ids return false; an id still held in the expired set returns true on every
            // late acknowledgement, without touching any task.
            if (!_pending.Remove(requestId, out tcs!))
                return _expired.Contains(requestId); // 超时后迟到的应答
        }
        // The result is set outside the lock; ok=false maps to Busy, and an empty reason becomes
        // null.
        tcs.TrySetResult(new PersonaOpenAck(
            ok ? PersonaOpenAckKind.Accepted : PersonaOpenAckKind.Busy,
            string.IsNullOrEmpty(reason) ? null : reason));
        return true;
    }

    /// <summary>在 timeout 内等应答；超时则把请求过期并返回 TimedOut。</summary>
    public async Task<PersonaOpenAck> WaitAsync(
        string requestId, Task<PersonaOpenAck> ack, TimeSpan timeout)
    {
        if (await Task.WhenAny(ack, Task.Delay(timeout)) == ack) return ack.Result;
        // Expire runs before IsCompleted is checked, so an acknowledgement arriving after this
        // point is classed as late by TryResolve.
        Expire(requestId);
        // 应答恰好与超时同时到达时，以应答为准
        return ack.IsCompleted ? ack.Result : new PersonaOpenAck(PersonaOpenAckKind.TimedOut);
    }

    /// <summary>移出在途并记入过期集，过期集最多保留 ExpiredCap 条（先进先出）</summary>
    public void Expire(string requestId)
    {
        lock (_pending)
        {
            _pending.Remove(requestId);
            // Add fails for an already expired id, so repeated expiry enqueues no duplicates; with
            // the cap of 32, the 33rd distinct id evicts the oldest.
            if (_expired.Add(requestId))
            {
                _expiredOrder.Enqueue(requestId);
                if (_expiredOrder.Count > ExpiredCap) _expired.Remove(_expiredOrder.Dequeue());
            }
        }
    }

    /// <summary>该请求是否仍在等应答</summary>
    public bool IsPending(string requestId)
    {
        lock (_pending) return _pending.ContainsKey(requestId);
    }
}

/// <summary>
/// persona_* 实时帧的分发：先发变化消息；草稿帧单独处理；其余帧先刷徽章，
/// 再按页签提醒或其他帧分发。
/// </summary>
public sealed class PersonaFrameRouter
{
    public const string DraftType = "persona_draft";

    private readonly Action<PersonaDraftFrame> _onDraft;
    private readonly Action _refreshBadge;
    private readonly Action<PersonaOtherFrame> _onOther;
    private readonly Action<PersonaChangedMessage> _onChanged;
    private readonly Action<PersonaTabNoticeFrame>? _onTabNotice;

    public PersonaFrameRouter(
        Action<PersonaDraftFrame> onDraft,
        Action refreshBadge,
        Action<PersonaOtherFrame> onOther,
        Action<PersonaChangedMessage> onChanged,
        Action<PersonaTabNoticeFrame>? onTabNotice = null)
    {
        _onDraft = onDraft;
        _refreshBadge = refreshBadge;
        _onOther = onOther;
        _onChanged = onChanged;
        _onTabNotice = onTabNotice;
    }

    public static bool IsPersonaFrame(string? type) =>
        !string.IsNullOrEmpty(type) && type.StartsWith("persona_", StringComparison.Ordinal);

    /// <summary>不是 persona_* 帧返回 false，其余一律处理掉并返回 true</summary>
    public bool Route(string type, JsonElement json)
    {
        if (!IsPersonaFrame(type)) return false;

        // The changed message goes out first, for draft and send_result frames alike.
        var changed = PersonaChangedMessage.FromFrame(type, json);
        if (changed != null) _onChanged(changed);

        // Draft frames return here without a badge refresh.
        if (type == DraftType)
        {
            _onDraft(PersonaDraftFrame.From(json));
            return true;
        }

        // Every non-draft persona frame refreshes the badge, tab notices included.
        _refreshBadge();
        // Without an onTabNotice callback, persona_talk frames are handled as other frames.
        if (_onTabNotice != null && PersonaTabNoticeFrame.From(type, json) is { } notice)
        {
            _onTabNotice(notice);
            return true;
        }

        _onOther(PersonaOtherFrame.From(type, json));
        return true;
    }
}
