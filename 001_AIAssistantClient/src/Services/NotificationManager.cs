/*
 * Shows tray balloon notifications through a NotifyIcon and routes a balloon click to an optional
 * one-shot callback. Every public send goes through Show, which stores the callback before
 * displaying the balloon. The click handler wired in the constructor takes and clears that
 * callback, and closing the balloon also clears it. Heartbeat alerts are deduplicated by
 * remembering the last failure count reported, which ResetHeartbeatNotificationCount sets back to
 * 0. With a null NotifyIcon nothing is displayed, but the send methods still log.
 */
using System;
using System.Windows.Forms;

namespace AIAssistantClient.Services;

/// <summary>
/// 系统通知管理器
/// 负责托盘气泡通知
/// </summary>
public class NotificationManager
{
    private readonly NotifyIcon? _notifyIcon;
    private int _lastHeartbeatNotificationCount = 0;
    /// <summary>
    /// Holds only the callback for the most recent balloon; each Show overwrites it, even with
    /// null.
    /// </summary>
    private Action? _pendingBalloonClick;

    public NotificationManager(NotifyIcon? notifyIcon)
    {
        _notifyIcon = notifyIcon;
        if (_notifyIcon != null)
        {
            // 气泡点击回调：一次性，点击后即清，避免滞留旧回调误触新气泡。
            _notifyIcon.BalloonTipClicked += (_, _) =>
            {
                // The field is cleared before the callback runs, so a callback that shows a new
                // balloon keeps that balloon's callback. Exceptions from the callback are logged
                // instead of escaping the event.
                var cb = _pendingBalloonClick;
                _pendingBalloonClick = null;
                try { cb?.Invoke(); }
                catch (Exception ex) { Logger.Warn("[Notification] 气泡点击回调异常: " + ex.Message); }
            };
            _notifyIcon.BalloonTipClosed += (_, _) => _pendingBalloonClick = null;
        }
    }

    /// <summary>发送账号授权成功通知</summary>
    public void SendAuthSuccessNotification(string? deviceId)
    {
        var body = deviceId != null ? "设备已绑定，AI 助手已就绪" : "账号已授权";
        Show("授权成功", body, ToolTipIcon.Info);
        Logger.Info("[Notification] 已发送授权成功通知");
    }

    /// <summary>
    /// 发送心跳失败告警通知（连续失败达到阈值时调用）
    /// </summary>
    public void SendHeartbeatFailureNotification(int consecutiveFailures)
    {
        // 只有在达到阈值时才发送（默认 3 次）
        if (consecutiveFailures < 3) return;

        // 避免重复发送相同次数的通知
        if (consecutiveFailures == _lastHeartbeatNotificationCount) return;
        // Only equality with the last count is checked. Failures 3, 3, 4 notify at 3 and 4, and a
        // later 3 notifies again.
        _lastHeartbeatNotificationCount = consecutiveFailures;

        Show("心跳异常警告", $"连续失败 {consecutiveFailures} 次，请检查网络连接和服务状态", ToolTipIcon.Warning);
        Logger.Info($"[Notification] 已发送心跳失败通知（失败次数：{consecutiveFailures}）");
    }

    /// <summary>
    /// 重置心跳失败通知计数（成功连接后调用）
    /// </summary>
    public void ResetHeartbeatNotificationCount()
        => _lastHeartbeatNotificationCount = 0;

    /// <summary>发送任务完成（成功）通知</summary>
    public void SendTaskCompletionNotification(string result)
    {
        // 截取结果前 80 字符作为通知正文
        var summary = result.Length > 80 ? result[..80] + "…" : result;
        Show("任务完成", summary, ToolTipIcon.Info);
        Logger.Info("[Notification] 已发送任务完成通知");
    }

    /// <summary>发送任务执行失败通知</summary>
    public void SendTaskFailureNotification(string reason)
    {
        Show("任务失败", reason, ToolTipIcon.Error);
        Logger.Info($"[Notification] 已发送任务失败通知: {reason}");
    }

    /// <summary>发送自定义通知</summary>
    public void SendCustomNotification(string title, string body, ToolTipIcon icon = ToolTipIcon.Info, Action? onClick = null)
        => Show(title, body, icon, onClick);

    private void Show(string title, string body, ToolTipIcon icon, Action? onClick = null)
    {
        if (_notifyIcon == null) return;
        try
        {
            // 点击回调只对这一次气泡有效。
            _pendingBalloonClick = onClick;
            // 4000 is the timeout argument in milliseconds. The callback is stored before this
            // call so a click cannot arrive ahead of it.
            _notifyIcon.ShowBalloonTip(4000, title, body, icon);
        }
        catch (Exception ex)
        {
            // Dropping the callback on failure keeps a later, unrelated balloon click from firing
            // it.
            _pendingBalloonClick = null;
            Logger.Warn("[Notification] 显示通知失败: " + ex.Message);
        }
    }
}
