/*
 * Classifies a 409 "round in flight" reply from its response headers, and maps that result plus a
 * reconciliation outcome to the client's next step. Each send gets a fresh GUID request id from
 * NewSendRequestId, which ApplyRequestId attaches to the request. Classify reads the X-Round-*
 * headers through a caller-supplied accessor, and Decide picks the RoundRejectionNext.
 */
using System;
using System.Net.Http;

namespace AIAssistantClient.Services;

/// <summary>
/// 发送请求遇到 409「回合进行中」时的判定。
/// </summary>
public enum RoundRejectionKind
{
    /// <summary>非 409 / 无 X-Round-In-Flight 头。</summary>
    NotInFlight,

    /// <summary>409 + X-Round-Duplicate：这次发送是重复的。</summary>
    Duplicate,

    /// <summary>409 + X-Round-In-Flight 但无 Duplicate：会话锁被占用。</summary>
    LockBusy,
}

public enum RoundRejectionNext
{
    PullPriorKeepUnaccepted,

    PullAnswer,

    ShowFailure,

    ShowReply,

    ShowHint,
}

/// <summary>
/// DuplicateKind and DuplicateMsg are set only for Duplicate. IsReplay is true only when
/// X-Round-Replay trims to "1".
/// </summary>
public sealed record RoundRejection(
    RoundRejectionKind Kind,
    string? DuplicateKind,   // user | assistant
    string? DuplicateMsg,
    bool IsReplay);

public static class NativeChatRoundRejection
{
    /// <summary>客户端生成的 UUID，每次发送 = 一个 id。</summary>
    public const string RequestIdHeader = "X-Request-Id";

    /// <summary>为一次发送生成新的请求 id。</summary>
    public static string? NewSendRequestId()
    {
        return Guid.NewGuid().ToString();
    }

    /// <summary>唯一的头注入点 —— 把「上一次请求残留的头」也覆盖掉。</summary>
    public static void ApplyRequestId(HttpRequestMessage req, string? sendRequestId)
    {
        // Removing first ensures that a request message being reused carries a single id.
        // TryAddWithoutValidation skips header format checks.
        req.Headers.Remove(RequestIdHeader);
        req.Headers.TryAddWithoutValidation(RequestIdHeader, sendRequestId);
    }

    /// <param name="header">响应头取值（null = 不存在）。</param>
    public static RoundRejection Classify(int status, Func<string, string?> header)
    {
        // Both conditions are required. For example, status 409 with X-Round-In-Flight " 1 " is in
        // flight, while 409 with the header missing, or any other status, is NotInFlight.
        if (status != 409 || header("X-Round-In-Flight")?.Trim() != "1")
            return new RoundRejection(RoundRejectionKind.NotInFlight, null, null, false);

        // A blank duplicate header counts as absent, which gives LockBusy.
        var duplicateKind = NullIfBlank(header("X-Round-Duplicate"));
        return new RoundRejection(
            duplicateKind != null ? RoundRejectionKind.Duplicate : RoundRejectionKind.LockBusy,
            duplicateKind,
            NullIfBlank(header("X-Round-Duplicate-Msg")),
            header("X-Round-Replay")?.Trim() == "1");
    }

    /// <summary>按拒绝类型与对齐结果决定下一步。</summary>
    public static RoundRejectionNext Decide(RoundRejectionKind kind, ReconcileOutcome outcome)
    {
        // 取不到真值：就地提示，永不原样重发。
        if (outcome == ReconcileOutcome.Unknown) return RoundRejectionNext.ShowHint;
        // Order matters: Unknown wins over kind, and LockBusy ignores any other outcome. For
        // Duplicate, Done gives PullAnswer and any other known outcome gives ShowFailure.
        if (kind == RoundRejectionKind.LockBusy) return RoundRejectionNext.PullPriorKeepUnaccepted;
        if (outcome != ReconcileOutcome.Done) return RoundRejectionNext.ShowFailure;
        return RoundRejectionNext.PullAnswer;
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
