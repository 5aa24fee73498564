/*
 * Holds at most one pending skill intent registered on the client and answers a web page's peek
 * and ack requests for it, replying with string dictionaries that carry ok, requestId and either
 * error or intent JSON. A selection generation counter lets callers check whether a selection they
 * began is still the latest one; BeginSelection, CancelSelection and Clear all bump it. Peek
 * returns the pending intent as JSON and records a snapshot of its draft. A later ack for the same
 * intent drops the pending intent and may clear the native draft. One lock guards all state, and
 * Changed is raised outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AIAssistantClient.Models;

/// <summary>在客户端选中的技能交给 Web 会话：登记一条待接收的意图，并响应页面的 peek / ack 请求。</summary>
public sealed class WebChatSkillHandoff
{
    public const string Capability = "chat.skillIntent";
    public const string RequestType = "chat.skillIntent";
    public const string ResultType = "chat.skill.result";
    public const string ChangedType = "chat.skill.changed";

    public const string ErrorScope = "会话或身份已变化，请重新选择技能";
    public const string ErrorStale = "客户端技能选择已更新，请重新接收";
    public const string ErrorUnreadable = "客户端技能状态无法读取";
    public const string ErrorAction = "不支持的技能操作";

    private readonly object _gate = new();
    private Intent? _pending;
    /// <summary>
    /// Bumped by BeginSelection, CancelSelection and Clear, so any generation a caller held earlier
    /// makes IsCurrentSelection return false.
    /// </summary>
    private long _selectionGeneration;
    /// <summary>
    /// Set by a successful peek to what the page was shown; Register, Clear and ack reset it, so
    /// ack only compares against a draft shown for that same intent.
    /// </summary>
    private (string IntentId, string? Draft)? _draftSnapshot;

    public long BeginSelection()
    {
        // Returns the new value, e.g. the first call on a fresh instance returns 1.
        lock (_gate) { return ++_selectionGeneration; }
    }

    public void CancelSelection()
    {
        lock (_gate) { _selectionGeneration++; }
    }

    public bool IsCurrentSelection(long generation)
    {
        lock (_gate) { return generation == _selectionGeneration; }
    }

    public event Action? Changed;

    public Intent? Pending
    {
        get { lock (_gate) return _pending; }
    }

    public Intent Register(string sessionId, string skillId, string name, string? draft,
        IReadOnlyDictionary<string, string>? prefilled = null)
    {
        if (string.IsNullOrEmpty(sessionId)) throw new ArgumentException("sessionId 不能为空", nameof(sessionId));
        if (string.IsNullOrEmpty(skillId)) throw new ArgumentException("skillId 不能为空", nameof(skillId));
        // Each registration gets a fresh GUID id, so an ack carrying an earlier intentId fails as
        // stale; an empty draft is stored as null.
        var h = new Intent(Guid.NewGuid().ToString(), sessionId, skillId, name ?? "",
            prefilled ?? new Dictionary<string, string>(), string.IsNullOrEmpty(draft) ? null : draft);
        lock (_gate)
        {
            // Replaces any earlier pending intent, since only one is held at a time.
            _pending = h;
            // An ack for the new intent cannot clear the native draft until the page has peeked
            // it.
            _draftSnapshot = null;
        }
        Changed?.Invoke();
        return h;
    }

    public void Clear()
    {
        bool had;
        lock (_gate)
        {
            // Clear also invalidates any selection still in progress.
            _selectionGeneration++;
            had = _pending != null;
            _pending = null;
            _draftSnapshot = null;
        }
        // Raised only when an intent was actually removed.
        if (had) Changed?.Invoke();
    }

    public Dictionary<string, string> Handle(IReadOnlyDictionary<string, string> payload, HostState host)
    {
        string rid = Get(payload, "requestId") ?? "";
        string sid = Get(payload, "sessionId") ?? "";
        // A payload with no action is treated as peek.
        string action = Get(payload, "action") ?? "peek";
        // Every action first needs a declared capability, authentication, and a non-empty session
        // id equal to the host's current session; otherwise the reply is ErrorScope.
        if (!host.CapabilityDeclared || !host.Authenticated || sid.Length == 0 || host.CurrentSessionId != sid)
            return Fail(rid, ErrorScope);
        if (action == "ack")
        {
            lock (_gate)
            {
                var pending = _pending;
                // Ack is stale when nothing is pending, or when the session or intentId differs
                // from the pending intent.
                if (pending == null || pending.SessionId != sid || Get(payload, "intentId") != pending.IntentId)
                    return Fail(rid, ErrorStale);
                // The native draft is cleared only if the page adopted it and it still equals the
                // draft captured at peek, with null and empty treated alike, so edits made after
                // the peek survive.
                if (Get(payload, "draftAdopted") == "true" && _draftSnapshot is { IntentId: var snapshotIntentId, Draft: var snap } && snapshotIntentId == pending.IntentId
                    && NullIfEmpty(host.ReadNativeDraft()) == NullIfEmpty(snap))
                    host.ClearNativeDraft();
                _draftSnapshot = null;
                _pending = null;
            }
            // A valid ack always drops the pending intent, even when draftAdopted is absent or not
            // "true".
            Changed?.Invoke();
            return Ok(rid);
        }
        if (action == "peek")
        {
            lock (_gate)
            {
                var pending = _pending;
                if (pending == null || pending.SessionId != sid)
                {
                    var none = Ok(rid);
                    // No pending intent for this session still counts as success, with the literal
                    // text null as the intent.
                    none["intent"] = "null";
                    return none;
                }
                string intentJson;
                try { intentJson = SerializeIntent(pending); }
                // 序列化失败时只报告本次意图不可读，保留登记状态不变。
                catch (Exception) { return Fail(rid, ErrorUnreadable); }
                // Records what the page saw so that a later ack can compare against it.
                _draftSnapshot = (pending.IntentId, pending.Draft);
                var ok = Ok(rid);
                ok["intent"] = intentJson;
                return ok;
            }
        }
        // Reached for any action other than peek or ack.
        return Fail(rid, ErrorAction);
    }

    /// <summary>宿主声明了能力却拿不到本次 token 授权的会话身份。</summary>
    public static Dictionary<string, string> Unavailable(IReadOnlyDictionary<string, string> payload)
        => Fail(Get(payload, "requestId") ?? "", ErrorScope);

    /// <summary>
    /// Uses snake_case keys and copies prefilled into a new dictionary; the draft key is omitted
    /// when the draft is empty.
    /// </summary>
    public static string SerializeIntent(Intent intent)
    {
        var d = new Dictionary<string, object?>
        {
            ["intent_id"] = intent.IntentId,
            ["session_id"] = intent.SessionId,
            ["skill_id"] = intent.SkillId,
            ["name"] = intent.Name,
            ["prefilled"] = new Dictionary<string, string>(intent.Prefilled),
        };
        if (!string.IsNullOrEmpty(intent.Draft)) d["draft"] = intent.Draft;
        return JsonSerializer.Serialize(d);
    }

    private static string? Get(IReadOnlyDictionary<string, string> p, string key)
        => p.TryGetValue(key, out var v) ? v : null;

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private static Dictionary<string, string> Ok(string rid)
        => new() { ["ok"] = "true", ["requestId"] = rid };

    private static Dictionary<string, string> Fail(string rid, string error)
        => new() { ["ok"] = "false", ["error"] = error, ["requestId"] = rid };

    public sealed record Intent(
        string IntentId,
        string SessionId,
        string SkillId,
        string Name,
        IReadOnlyDictionary<string, string> Prefilled,
        string? Draft);

    /// <summary>
    /// ReadNativeDraft and ClearNativeDraft are called while the lock is held during an ack.
    /// </summary>
    public sealed record HostState(
        bool CapabilityDeclared,
        bool Authenticated,
        string? CurrentSessionId,
        Func<string?> ReadNativeDraft,
        Action ClearNativeDraft);
}
